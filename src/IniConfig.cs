/*
 * Parses an INI-style file stored next to the executing assembly into case-insensitive sections of
 * case-insensitive key/value pairs. The constructor reads the file once, and the getters then
 * answer only from that in-memory copy. Missing sections or keys produce defaults or empty arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

namespace Zenvatra
{
    public class IniConfig
    {
        readonly Dictionary<string, Dictionary<string, string>> ini
          = new Dictionary<string, Dictionary<string, string>>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Lines are split on newline characters and then trimmed, which also strips a trailing
        /// carriage return. Keys that appear before any [section] go into the unnamed "" section. A
        /// repeated section header replaces the earlier section's dictionary, and a repeated key
        /// keeps its last value.
        /// </summary>
        public IniConfig(string file)
        {
            var text = File.ReadAllText(path + file);

            var data = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            ini[""] = data;

            foreach (var line in text
              .Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries)
              .Where(t => !string.IsNullOrWhiteSpace(t))
              .Select(t => t.Trim()))
            {
                if (line.StartsWith(";", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    data = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                    // For [db] the substring starts at index 1 with length LastIndexOf(']') - 1 =
                    // 3 - 1 = 2, which gives db. Spaces inside the brackets are not trimmed.
                    ini[line.Substring(1, line.LastIndexOf("]", StringComparison.Ordinal) - 1)] = data;
                }
                else
                {
                    // Only the first = splits the line, so a=b=c gives key a and value b=c; a line
                    // without = becomes a key with an empty value.
                    var index = line.IndexOf("=", StringComparison.Ordinal);
                    if (index == -1)
                        data[line] = "";
                    else
                        data[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }
        }

        public string GetValue(string key)
        {
            return GetValue(key, "", "");
        }

        public string GetValue(string key, string section)
        {
            return GetValue(key, section, "");
        }

        public string GetValue(string key, string section, string @default)
        {
            if (!ini.ContainsKey(section)) return @default;
            return !ini[section].ContainsKey(key) ? @default : ini[section][key];
        }

        public string[] GetKeys(string section)
        {
            return ini.ContainsKey(section) ? ini[section].Keys.ToArray() : new string[0];
        }

        public string[] GetValues(string section)
        {
            return ini.ContainsKey(section) ? ini[section].Values.ToArray() : new string[0];
        }

        public string[] GetSections()
        {
            // The unnamed section, which holds the keys placed before the first header, is left
            // out.
            return ini.Keys.Where(t => t != "").ToArray();
        }

        static string codebase = Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// This static initializer runs before any constructor, so every file name passed in is
        /// resolved against the assembly's directory.
        /// </summary>
        private static string path = Path.GetDirectoryName(codebase)+"\\";
        static readonly string filename = Path.GetFileName(codebase);
    }
}
