// Stands in for the game's plug-in host API: InitializationFile, an INI file read from disk.
// Sections and keys are matched without regard to case; lines starting with ';' or '#' are comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Rage
{
    /// <summary>
    /// Looks up a key by reading the whole file again on each call and takes the first matching key
    /// in a matching section. A missing file, a missing key or a value that cannot be parsed gives
    /// the default. The Boolean reader also accepts integers, where non-zero means true.
    /// </summary>
    public sealed class InitializationFile
    {
        private readonly string _path;

        public InitializationFile(string filePath) { _path = filePath; }

        /// <summary>Creates the file (empty) if it does not exist yet.</summary>
        public void Create()
        {
            if (File.Exists(_path)) return;
            string dir = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, string.Empty);
        }

        public string ReadString(string section, string key, string defaultValue = "")
        {
            return TryRead(section, key, out string value) ? value : defaultValue;
        }

        public bool ReadBoolean(string section, string key, bool defaultValue = false)
        {
            if (!TryRead(section, key, out string value)) return defaultValue;
            if (bool.TryParse(value, out bool b)) return b;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return n != 0;
            return defaultValue;
        }

        public double ReadDouble(string section, string key, double defaultValue = 0)
        {
            return TryRead(section, key, out string value)
                && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : defaultValue;
        }

        public T ReadEnum<T>(string section, string key, T defaultValue) where T : struct
        {
            return TryRead(section, key, out string value) && Enum.TryParse(value, true, out T e) ? e : defaultValue;
        }

        private bool TryRead(string section, string key, out string value)
        {
            value = null;
            if (!File.Exists(_path)) return false;
            string current = null;
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0 || !string.Equals(current, section, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) continue;
                value = line.Substring(eq + 1).Trim();
                return true;
            }
            return false;
        }
    }
}
