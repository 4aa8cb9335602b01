// Stand-in for the ASCOM Platform (ASCOM.Utilities and ASCOM.Astrometry): the trace logger, the
// driver profile store and the two helper objects that a driver creates.
using System;
using System.IO;
using Microsoft.Win32;
using ASCOM.Utilities.Exceptions;

namespace ASCOM.Utilities
{
    /// <summary>
    /// Writes timestamped lines, while Enabled, to a file of its own under the user's documents:
    /// ASCOM/Logs yyyy-MM-dd/ASCOM.type.HHmmss.fff.txt. The file is made at the first line.
    /// </summary>
    public class TraceLogger : IDisposable
    {
        readonly string type;
        readonly object fileLock = new object();
        StreamWriter file;

        public TraceLogger(string type)
        {
            this.type = type;
        }

        public bool Enabled { get; set; }

        /// <summary>
        /// With args, message is a composite format string and is formatted with them.
        /// </summary>
        public void LogMessage(string identifier, string message, params object[] args)
        {
            if (!Enabled)
                return;
            if (args.Length > 0)
                message = string.Format(message, args);
            lock (fileLock)
            {
                if (file == null)
                    file = OpenFile();
                file.WriteLine("{0:HH:mm:ss.fff} {1,-30} {2}", DateTime.Now, identifier, message);
            }
        }

        StreamWriter OpenFile()
        {
            DateTime now = DateTime.Now;
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ASCOM", "Logs " + now.ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(folder);
            // Loggers made in the same millisecond get a number each, so none shares a file.
            string path = Path.Combine(folder, "ASCOM." + type + "." + now.ToString("HHmmss.fff"));
            string name = path + ".txt";
            for (int n = 1; File.Exists(name); n++)
                name = path + "." + n + ".txt";
            return new StreamWriter(name) { AutoFlush = true };
        }

        public void Dispose()
        {
            lock (fileLock)
            {
                if (file != null)
                    file.Dispose();
                file = null;
            }
        }
    }

    /// <summary>
    /// The drivers' settings, kept under CurrentUser\SOFTWARE\ASCOM\&lt;DeviceType&gt; Drivers\&lt;driverId&gt;
    /// in the registry, which Mono keeps on disk, so values last from one process to the next.
    /// </summary>
    public class Profile : IDisposable
    {
        public string DeviceType { get; set; }

        string KeyName(string driverId, string subKey)
        {
            if (string.IsNullOrEmpty(DeviceType))
                throw new ValueNotSetException("DeviceType");
            string name = @"SOFTWARE\ASCOM\" + DeviceType + @" Drivers\" + driverId;
            return string.IsNullOrEmpty(subKey) ? name : name + @"\" + subKey;
        }

        /// <summary>Adds the driver, with its description as the key's default value.</summary>
        public void Register(string driverId, string description)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName(driverId, null)))
                key.SetValue("", description);
        }

        /// <summary>Removes the driver and all of its values; nothing happens if it is not there.</summary>
        public void Unregister(string driverId)
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyName(driverId, null), false);
        }

        public string GetValue(string driverId, string name, string subKey, string defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyName(driverId, subKey)))
                return (key == null ? null : key.GetValue(name) as string) ?? defaultValue;
        }

        public void WriteValue(string driverId, string name, string value, string subKey)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName(driverId, subKey)))
                key.SetValue(name, value);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A driver only creates and disposes it.</summary>
    public class Util : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace ASCOM.Utilities.Exceptions
{
    /// <summary>Raised by Profile when it is used before its DeviceType is set.</summary>
    public class ValueNotSetException : Exception
    {
        public ValueNotSetException(string name) : base(name + " has not been set") { }
    }
}

namespace ASCOM.Astrometry.AstroUtils
{
    /// <summary>A driver only creates and disposes it.</summary>
    public class AstroUtils : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
