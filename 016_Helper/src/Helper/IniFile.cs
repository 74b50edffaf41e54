using System;
using System.Collections.Generic;
using System.IO;

namespace Helper
{
    /// <summary>An INI file: IniWriteValue sets key=value in [section], creating the file, the section or the key.</summary>
    public class IniFile
    {
        public string path;

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            List<string> lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
            int section = lines.FindIndex(l => string.Equals(l.Trim(), "[" + Section + "]", StringComparison.OrdinalIgnoreCase));
            if (section < 0)
            {
                lines.Add("[" + Section + "]");
                section = lines.Count - 1;
            }
            int end = lines.FindIndex(section + 1, l => l.TrimStart().StartsWith("["));
            if (end < 0)
                end = lines.Count;
            int key = lines.FindIndex(section + 1, end - section - 1, l => string.Equals(l.Split('=')[0].Trim(), Key, StringComparison.OrdinalIgnoreCase));
            if (key < 0)
                lines.Insert(end, Key + "=" + Value);
            else
                lines[key] = Key + "=" + Value;
            File.WriteAllLines(path, lines.ToArray());
        }
    }
}
