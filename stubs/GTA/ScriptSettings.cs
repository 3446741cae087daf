// Stand-in for the game's script hook API: settings kept in a real INI file. The game's Windows
// paths (scripts\FlashDealers.ini) are read with this machine's separators; a missing file loads empty.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GTA {
    public sealed class ScriptSettings {
        private readonly string _path;
        private readonly Dictionary<string, Dictionary<string, string>> _sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        private ScriptSettings(string path) { _path = path; }

        public static ScriptSettings Load(string path) {
            var settings = new ScriptSettings(path.Replace('\\', Path.DirectorySeparatorChar));
            if (!File.Exists(settings._path)) return settings;
            Dictionary<string, string> section = null;
            foreach (string raw in File.ReadAllLines(settings._path)) {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    section = settings.Section(line.Substring(1, line.Length - 2).Trim());
                } else if (section != null && line.Contains("=") && !line.StartsWith(";")) {
                    int equals = line.IndexOf('=');
                    section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return settings;
        }

        public T GetValue<T>(string section, string name, T defaultValue) {
            Dictionary<string, string> values;
            string text;
            if (!_sections.TryGetValue(section, out values) || !values.TryGetValue(name, out text)) return defaultValue;
            // An enum type makes Convert.ChangeType throw, so such a setting always gives the
            // default here, whereas ScriptHookVDotNet parses enum names.
            try { return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch { return defaultValue; }
        }

        public void SetValue<T>(string section, string name, T value) {
            Section(section)[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public bool Save() {
            var lines = new List<string>();
            foreach (var section in _sections) {
                lines.Add("[" + section.Key + "]");
                lines.AddRange(section.Value.Select(pair => pair.Key + "=" + pair.Value));
                lines.Add("");
            }
            // A write failure throws instead of returning false as ScriptHookVDotNet's Save does,
            // so this stub returns only true.
            File.WriteAllLines(_path, lines);
            return true;
        }

        private Dictionary<string, string> Section(string name) {
            Dictionary<string, string> values;
            if (!_sections.TryGetValue(name, out values))
                _sections[name] = values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return values;
        }
    }
}
