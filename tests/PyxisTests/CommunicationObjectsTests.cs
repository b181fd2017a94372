using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CommunicationObjects;
using Xunit;

namespace PyxisTests
{
    public class CommunicationObjectsTests
    {
        [Fact]
        public void TextFormCarriesACommandAndItsPayload()
        {
            var sent = new CommObj { DriverID = Guid.NewGuid(), TransactionID = 7 };
            sent.Command.CommandStr = "MoveAbsolute";
            sent.Command.Payload = new object[] { true, 12.5f, "Pyxis" };

            string line = Serializer.SerializeObject(sent);
            CommObj received = Serializer.DeSerializeObject<CommObj>(line);

            // The text form must not be markup, since it has to travel as one line.
            Assert.DoesNotContain("<", line);
            Assert.Equal(sent.DriverID, received.DriverID);
            Assert.Equal(7u, received.TransactionID);
            Assert.Equal("MoveAbsolute", received.Command.CommandStr);
            Assert.Equal(new object[] { true, 12.5f, "Pyxis" }, received.Command.Payload);

            // A null payload has to come back as null, not as an empty array.
            sent.Command.Payload = null;
            Assert.Null(Serializer.DeSerializeObject<CommObj>(Serializer.SerializeObject(sent)).Command.Payload);
        }

        [Fact]
        public void FileFormCreatesMissingFoldersAndReadsBack()
        {
            // Neither the GUID folder nor "deeper" exists yet, so writing the file must create
            // both levels.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "deeper", "guids.xml");
            var ids = new ClientGuids(Guid.NewGuid(), Guid.NewGuid());

            Serializer.SerializeObject(ids, path);
            ClientGuids read = Serializer.DeSerializeObjectFromFile<ClientGuids>(path);

            Assert.Equal(ids.ClientId, read.ClientId);
            Assert.Equal(ids.PyxisId, read.PyxisId);
        }

        [Fact]
        public void EmptyInputGivesDefault()
        {
            Assert.Null(Serializer.DeSerializeObject<CommObj>(null));
            Assert.Null(Serializer.DeSerializeObject<CommObj>(""));
            // An empty path gives the default too, rather than an exception.
            Assert.Null(Serializer.DeSerializeObjectFromFile<CommObj>(""));
        }

        [Fact]
        public void ClientIdentitiesMatchOnNameAndInstanceNumber()
        {
            var first = new ClientIdentity("MaxIm", 1);

            Assert.Equal(first, new ClientIdentity("MaxIm", 1));
            Assert.Equal(first.GetHashCode(), new ClientIdentity("MaxIm", 1).GetHashCode());
            Assert.NotEqual(first, new ClientIdentity("MaxIm", 2));
            Assert.NotEqual(first, new ClientIdentity("SkyX", 1));
            Assert.False(first.Equals("MaxIm"));
            // A default identity and one built from null and 0 must hash alike, so a null name
            // must not make GetHashCode throw.
            Assert.Equal(new ClientIdentity().GetHashCode(), new ClientIdentity(null, 0).GetHashCode());
        }

        [Fact]
        public void InstanceNumberPassesOverProcessesThatExitWhileListed()
        {
            Process self = Process.GetCurrentProcess();
            int expected = InstanceMethods.GetProgramInstanceNumber(self.ProcessName, self.Id);
            var stop = DateTime.Now.AddSeconds(3);
            // Short-lived processes start and exit on a second thread for 3 s, so this process's
            // instance number must not change while others come and go. This needs a "true"
            // program on the path.
            var churn = new Thread(() =>
            {
                while (DateTime.Now < stop)
                    Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }).WaitForExit();
            });
            churn.Start();
            try
            {
                while (DateTime.Now < stop)
                    Assert.Equal(expected, InstanceMethods.GetProgramInstanceNumber(self.ProcessName, self.Id));
            }
            finally { churn.Join(); }
        }
    }
}
