/*
 * Reads one value from an INI-style text file, reading and scanning the whole file again on every
 * call. Section and key names are trimmed and compared case-insensitively, and the first matching
 * key wins.
 */
using System;
using System.IO;

namespace TelreTor
{
    public class IniFile
    {
        private string path;

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// Returns an empty string when no matching key is found. Example: under "[path_test]", the
        /// line "dir = c:\x" with Key "DIR" returns "c:\x".
        /// </summary>
        public string IniReadValue(string Section, string Key)
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                // A line with no '=', or with '=' as its first character, is skipped.
                int pos = line.IndexOf('=');
                if (pos > 0 && string.Equals(section, Section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, pos).Trim(), Key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(pos + 1).Trim();
                }
            }
            return string.Empty;
        }
    }
}
