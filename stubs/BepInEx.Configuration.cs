// Stand-in for BepInEx.Configuration: a small working replacement of the config file that the
// plugin binds its settings in. Each bound entry is written under its [section], its description
// as a comment above "Key = Value"; enums are written and read by member name, numbers in the
// invariant culture. A saved value that can't be read as the entry's type leaves the default.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Assigning Value here only changes the field and writes nothing, unlike BepInEx, whose
        /// entry saves the file on each set by default.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string Section, string Key), string> saved = new();
        private readonly List<(ConfigDefinition Definition, ConfigDescription Description, Func<object> Value)> bound = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    saved[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (saved.TryGetValue((definition.Section, definition.Key), out var text))
            {
                try
                {
                    entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
                {
                }
            }
            bound.Add((definition, description, () => entry.Value));
            Save();
            return entry;
        }

        /// <summary>
        /// Saved lines that no Bind asked for are dropped when the file is rewritten here, unlike
        /// BepInEx, which keeps them as orphaned entries.
        /// </summary>
        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in bound.GroupBy(entry => entry.Definition.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var entry in section)
                {
                    text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(Convert.ToString(entry.Value(), CultureInfo.InvariantCulture)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }
    }
}
