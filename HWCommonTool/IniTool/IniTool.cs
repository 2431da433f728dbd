using System;
using System.Collections.Generic;
using System.IO;

namespace HWCommonTool.IniTool
{
    /// <summary>
    /// Reads and writes "key=value" lines under "[section]" lines, names compared without case,
    /// as the Windows profile functions do, in managed code.
    /// </summary>
    public class IniTool
    {
        /// <summary>
        /// "" when the file, the section or the key is missing.
        /// </summary>
        public static string GetPrivateProfileString(string section, string key, string path)
        {
            if (!File.Exists(path))
            {
                return "";
            }
            string[] lines = File.ReadAllLines(path);
            int sectionEnd;
            int index = FindKey(lines, section, key, out sectionEnd);
            return index < 0 ? "" : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Replaces the key's value, or adds the key at the end of its section, and the section at
        /// the end of the file when it is missing.
        /// </summary>
        public static void WritePrivateProfileString(string section, string key, string value, string path)
        {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            int sectionEnd;
            int index = FindKey(lines, section, key, out sectionEnd);
            if (index >= 0)
            {
                lines[index] = key + "=" + value;
            }
            else if (sectionEnd >= 0)
            {
                lines.Insert(sectionEnd, key + "=" + value);
            }
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// The key's line, else -1; sectionEnd is the line after the section's last non-empty
        /// line, else -1 when the section is missing.
        /// </summary>
        private static int FindKey(IList<string> lines, string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                    {
                        sectionEnd = i + 1;
                    }
                }
                else if (inSection && line != "")
                {
                    sectionEnd = i + 1;
                    int equals = line.IndexOf('=');
                    if (equals > 0 && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }
    }
}
