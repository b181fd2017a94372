// Stand-in for the ASCOM Platform's utilities (Util, TraceLogger, Profile), written from the
// driver's calls. Profile keeps its store in a plain text file under the user's local
// application data (ASCOM/Profile.txt), one "DeviceType\driverId\subKey\name=value" line each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ASCOM.Utilities
{
    public class Util : IDisposable
    {
        public void Dispose() { }
    }

    public class TraceLogger : IDisposable
    {
        private readonly string path;

        public TraceLogger(string logFileName, string logFileType)
        {
            path = logFileName != "" ? logFileName
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ASCOM", "Logs", logFileType + ".txt");
        }

        public bool Enabled { get; set; }

        public void LogMessage(string identifier, string message)
        {
            if (!Enabled)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.fff") + " " + identifier + " " + message + Environment.NewLine);
        }

        /// <summary>
        /// Empty here; each message opens and appends to the file, so no file is held open.
        /// </summary>
        public void Dispose() { }
    }

    public class Profile : IDisposable
    {
        public static readonly string StorePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ASCOM", "Profile.txt");

        public string DeviceType { get; set; }

        public void Register(string driverId, string description)
        {
            Write(Key(driverId, "", ""), description);
        }

        public void Unregister(string driverId)
        {
            string prefix = DeviceType + "\\" + driverId + "\\";
            Save(Load().Where(entry => !entry.Key.StartsWith(prefix)));
        }

        public string GetValue(string driverId, string name, string subKey, string defaultValue)
        {
            string value;
            return Load().TryGetValue(Key(driverId, name, subKey), out value) ? value : defaultValue;
        }

        public void WriteValue(string driverId, string name, string value)
        {
            Write(Key(driverId, name, ""), value);
        }

        public void Dispose() { }

        private string Key(string driverId, string name, string subKey)
        {
            return DeviceType + "\\" + driverId + "\\" + subKey + "\\" + name;
        }

        private void Write(string key, string value)
        {
            Dictionary<string, string> store = Load();
            store[key] = value;
            Save(store);
        }

        private static Dictionary<string, string> Load()
        {
            var store = new Dictionary<string, string>();
            if (File.Exists(StorePath))
                foreach (string line in File.ReadAllLines(StorePath))
                {
                    int split = line.IndexOf('=');
                    store[line.Substring(0, split)] = line.Substring(split + 1);
                }
            return store;
        }

        private static void Save(IEnumerable<KeyValuePair<string, string>> store)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            File.WriteAllLines(StorePath, store.Select(entry => entry.Key + "=" + entry.Value));
        }
    }
}
