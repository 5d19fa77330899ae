using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AutoShopWebService
{
    /// <summary>
    /// Reads a Windows ini file: [section] headers and key=value lines, names matched without
    /// regard to case. A missing file reads as empty.
    /// </summary>
    public class IniFileReader
    {
        private readonly string _path;

        public IniFileReader(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The section's "key=value" lines, without blank lines and ; comments.
        /// </summary>
        public string[] GetPrivateProfileSection(string section)
        {
            List<string> lines = new List<string>();
            if (!File.Exists(_path))
                return lines.ToArray();
            bool inSection = false;
            foreach (string rawLine in File.ReadAllLines(_path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("["))
                    inSection = string.Equals(line.TrimStart('[').TrimEnd(']').Trim(), section, StringComparison.OrdinalIgnoreCase);
                else if (inSection && line.Length > 0 && !line.StartsWith(";"))
                    lines.Add(line);
            }
            return lines.ToArray();
        }

        public string ReadSetting(string section, string key, string defaultValue)
        {
            foreach (string line in GetPrivateProfileSection(section))
            {
                int equals = line.IndexOf('=');
                if (equals > 0 && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(equals + 1).Trim();
            }
            return defaultValue;
        }
    }
}
