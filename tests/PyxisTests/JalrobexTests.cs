using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CommunicationObjects;
using Jalrobex;
using PyxisInterface;
using Xunit;

namespace PyxisTests
{
    public class JalrobexTests
    {
        [Fact]
        public void DictionariesRoundTripThroughTheirFiles()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var connections = new SerializableDictionary<ClientIdentity, ClientGuids>();
            connections.TryAdd(new ClientIdentity("MaxIm", 0), new ClientGuids(Guid.NewGuid(), Guid.NewGuid()));
            connections.TryAdd(new ClientIdentity("SkyX", 1), new ClientGuids(Guid.NewGuid(), Guid.Empty));
            var setups = new SerializableDictionary<Guid, PyxisData>();
            Guid id = Guid.NewGuid();
            setups.TryAdd(id, new PyxisData(PyxisTypes.PyxisLE, "LE", id, 12.5, "Default", "LE-1", false, 90));

            // The folder does not exist yet; writing creates it.
            Serializer.SerializeObject(connections, Path.Combine(folder, "ConnectionDictionary.xml"));
            Serializer.SerializeObject(setups, Path.Combine(folder, "PyxisDataDictionary.xml"));
            var readConnections = Serializer.DeSerializeObjectFromFile<SerializableDictionary<ClientIdentity, ClientGuids>>(Path.Combine(folder, "ConnectionDictionary.xml"));
            var readSetups = Serializer.DeSerializeObjectFromFile<SerializableDictionary<Guid, PyxisData>>(Path.Combine(folder, "PyxisDataDictionary.xml"));

            Assert.Equal(2, readConnections.Count);
            foreach (KeyValuePair<ClientIdentity, ClientGuids> pair in connections)
            {
                Assert.Equal(pair.Value.ClientId, readConnections[pair.Key].ClientId);
                Assert.Equal(pair.Value.PyxisId, readConnections[pair.Key].PyxisId);
            }
            PyxisData read = readSetups[id];
            // The expected values carry the property types: 90.0, not 90, because a boxed int
            // never equals a boxed double. The "Default" argument is not compared.
            Assert.Equal(new object[] { PyxisTypes.PyxisLE, "LE", id, 12.5, "LE-1", false, 90.0 },
                new object[] { read.PyxisType, read.Name, read.PyxisInstanceGuid, read.SkyPAOffset, read.ConnectionData, read.HomeOnStart, read.ParkPosition });
        }

        [Fact]
        public void DictionaryTakesUpdatesWhileItIsEnumerated()
        {
            var connections = new SerializableDictionary<ClientIdentity, ClientGuids>();
            for (int i = 0; i < 3; i++)
                connections.TryAdd(new ClientIdentity("Client", i), new ClientGuids(Guid.NewGuid(), Guid.Empty));
            Guid device = Guid.NewGuid();

            // Each update is made against the value the enumeration gave. It must succeed while
            // the enumeration is still running, not throw.
            foreach (KeyValuePair<ClientIdentity, ClientGuids> item in connections)
                Assert.True(connections.TryUpdate(item.Key, new ClientGuids(item.Value.ClientId, device), item.Value));

            Assert.All(connections.Values, ids => Assert.Equal(device, ids.PyxisId));
        }

        [Fact]
        public void LoggerWritesOnlyWhatItsLevelLetsThrough()
        {
            TextWriter console = Console.Out;
            var written = new StringWriter();
            // The logger writes to Console.Out, which is captured here.
            Console.SetOut(written);
            try
            {
                EventLogger.LoggingLevel = TraceLevel.Warning;
                EventLogger.LogMessage("error line", TraceLevel.Error);
                EventLogger.LogMessage("warning line", TraceLevel.Warning);
                EventLogger.LogMessage("info line", TraceLevel.Info);
                EventLogger.LoggingLevel = TraceLevel.Off;
                // An exception is written even at Off.
                EventLogger.LogMessage(new ApplicationException("exception line"));
            }
            finally
            {
                Console.SetOut(console);
                // LoggingLevel is static, so it is reset in finally for the other tests.
                EventLogger.LoggingLevel = TraceLevel.Info;
            }

            string log = written.ToString();
            Assert.Contains("error line", log);
            Assert.Contains("warning line", log);
            Assert.DoesNotContain("info line", log);
            Assert.Contains("exception line", log);
        }

        [Fact]
        public void BindingListKeepsOneValuePerKey()
        {
            var clients = new ExtendedBindingList<string, int>();
            clients.Add(new KeyValuePair<string, int>("MaxIm", 100));
            clients.Add(new KeyValuePair<string, int>("SkyX", 200));
            // A key already present has its value replaced; no second entry is added.
            clients.Add(new KeyValuePair<string, int>("MaxIm", 300));

            Assert.Equal(2, clients.Count);
            Assert.Equal(300, clients.TryGetValue("MaxIm"));
            Assert.Equal(200, clients.TryGetValue("SkyX"));
            // An absent key gives 0, the int default, not an exception.
            Assert.Equal(0, clients.TryGetValue("absent"));
        }
    }
}
