using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PridaLor.DeltaPDF.Settings
{
    /// <summary>
    /// An INI file of "[section]" and "key=value" lines. Every read reads the file as it is on
    /// disk and every write saves it at once, so two readers of one file see each other's writes.
    /// Numbers and booleans are written in the invariant culture, byte arrays as hexadecimal.
    /// </summary>
    public class IniReader
    {
        private readonly string _path;

        public IniReader(string path)
        {
            _path = path;
        }

        public void Write(string section, string key, int value) { Write(section, key, value.ToString(CultureInfo.InvariantCulture)); }

        public void Write(string section, string key, long value) { Write(section, key, value.ToString(CultureInfo.InvariantCulture)); }

        public void Write(string section, string key, bool value) { Write(section, key, value ? "True" : "False"); }

        public void Write(string section, string key, byte[] value) { Write(section, key, string.Concat(value.Select(b => b.ToString("X2")))); }

        public void Write(string section, string key, string value)
        {
            var lines = ReadLines();
            int start = FindSection(lines, section);
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            else
            {
                int index = FindKey(lines, start, key);
                if (index >= 0)
                {
                    lines[index] = key + "=" + value;
                }
                else
                {
                    lines.Insert(SectionEnd(lines, start), key + "=" + value);
                }
            }
            File.WriteAllLines(_path, lines);
        }

        public void DeleteKey(string section, string key)
        {
            var lines = ReadLines();
            int start = FindSection(lines, section);
            int index = start < 0 ? -1 : FindKey(lines, start, key);
            if (index >= 0)
            {
                lines.RemoveAt(index);
                File.WriteAllLines(_path, lines);
            }
        }

        public string ReadString(string section, string key)
        {
            return ReadString(section, key, "");
        }

        public string ReadString(string section, string key, string defaultValue)
        {
            var lines = ReadLines();
            int start = FindSection(lines, section);
            int index = start < 0 ? -1 : FindKey(lines, start, key);
            return index < 0 ? defaultValue : lines[index].Substring(lines[index].IndexOf('=') + 1);
        }

        public int ReadInteger(string section, string key, int defaultValue)
        {
            int value;
            return int.TryParse(ReadString(section, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public long ReadLong(string section, string key, long defaultValue)
        {
            long value;
            return long.TryParse(ReadString(section, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public bool ReadBoolean(string section, string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(ReadString(section, key, null), out value) ? value : defaultValue;
        }

        /// <summary>
        /// Null when the key is absent.
        /// </summary>
        public byte[] ReadByteArray(string section, string key)
        {
            var text = ReadString(section, key, null);
            if (text == null)
            {
                return null;
            }
            return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();
        }

        private List<string> ReadLines()
        {
            return File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();
        }

        private static int FindSection(List<string> lines, string section)
        {
            return lines.FindIndex(l => string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The line after the section's last line.
        /// </summary>
        private static int SectionEnd(List<string> lines, int start)
        {
            int end = start + 1;
            while (end < lines.Count && !lines[end].TrimStart().StartsWith("["))
            {
                end++;
            }
            return end;
        }

        private static int FindKey(List<string> lines, int start, string key)
        {
            int end = SectionEnd(lines, start);
            for (int i = start + 1; i < end; i++)
            {
                int equals = lines[i].IndexOf('=');
                if (equals > 0 && string.Equals(lines[i].Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
