// Stand-in for OpenNETCF.Desktop.Communication.CERegistry / CERegistryKey, the device's registry over ActiveSync.
// The keys live in registry.txt in the device folder (see RAPI): a line [HKEY_CURRENT_USER\path] opens a key,
// the lines name=value below it are its values.
using System;
using System.IO;
using System.Linq;

namespace OpenNETCF.Desktop.Communication
{
    public static class CERegistry
    {
        public static readonly CERegistryKey CurrentUser = new CERegistryKey("HKEY_CURRENT_USER");
    }

    public class CERegistryKey
    {
        readonly string _Name;

        internal CERegistryKey(string name)
        {
            _Name = name;
        }

        string[] Lines(string key)
        {
            string file = Path.Combine(RAPI.DeviceFolder, "registry.txt");
            string[] all = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            int start = Array.FindIndex(all, l => l.Trim().Equals("[" + key + "]", StringComparison.OrdinalIgnoreCase));
            if (start < 0) return null;
            int end = Array.FindIndex(all, start + 1, l => l.StartsWith("["));
            return all.Skip(start + 1).Take((end < 0 ? all.Length : end) - start - 1).ToArray();
        }

        public CERegistryKey OpenSubKey(string name)
        {
            string key = _Name + "\\" + name;
            return Lines(key) == null ? null : new CERegistryKey(key);
        }

        public object GetValue(string name)
        {
            foreach (string line in Lines(_Name) ?? new string[0])
                if (line.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)) return line.Substring(name.Length + 1);
            return null;
        }

        // The stand-in holds no handle between calls: closing a key has nothing to release.
        public void Close()
        {
        }
    }
}
