// Stand-in for Maps.Common.Utils.IniParser: reads INI text and answers a setting by section and key.
using System;
using System.Collections.Generic;
using System.IO;

namespace Maps.Common.Utils
{
    /// <summary>
    /// A line "[Name]" opens a section and a line "Key=Value" sets a key in the section above it; lines starting with ';'
    /// or '#' are comments. Section and key names match regardless of case; spaces around names and values do not count.
    /// When a key is set twice in a section, the later value holds.
    /// </summary>
    public class IniParser
    {
        private readonly Dictionary<string, Dictionary<string, string>> sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public IniParser(TextReader reader)
        {
            Dictionary<string, string> section = null;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    var name = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.TryGetValue(name, out section))
                    {
                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections.Add(name, section);
                    }
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0 && section != null)
                    section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>The value of <paramref name="key"/> in <paramref name="section"/>, or null when it is not set.</summary>
        public string GetSetting(string section, string key)
        {
            Dictionary<string, string> keys;
            string value;
            return sections.TryGetValue(section, out keys) && keys.TryGetValue(key, out value) ? value : null;
        }
    }
}
