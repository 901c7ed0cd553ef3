// Stand-in for BepInEx's settings: a "[Section]" / "Key = Value" file whose entries are bound by
// section and key. Values read before anything binds them are kept aside until bound or saved.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> unbound = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            Reload();
            if (saveOnInit) Save();
        }

        /// <summary>While on, each Bind, Remove and value set writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (unbound.Remove(definition, out var stored)) entry.Text = stored;
            entries.Add(definition, entry);
            Changed();
            return entry;
        }

        public void Remove(ConfigDefinition definition)
        {
            entries.Remove(definition);
            Changed();
        }

        /// <summary>Reads the file again; keys it lacks keep their values.</summary>
        public void Reload()
        {
            unbound.Clear();
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadLines(path).Select(text => text.Trim()))
            {
                var split = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (split > 0 && !line.StartsWith('#'))
                {
                    var definition = new ConfigDefinition(section, line[..split].Trim());
                    var text = line[(split + 1)..].Trim();
                    if (entries.TryGetValue(definition, out var entry)) entry.Text = text;
                    else unbound[definition] = text;
                }
            }
        }

        /// <summary>
        /// This stub writes only section headers, an optional "## " description and "Key = Value".
        /// BepInEx also writes a file header and, per entry, comment lines for setting type,
        /// default value and acceptable values.
        /// </summary>
        public void Save()
        {
            var items = entries.Values.Select(entry => (entry.Definition, entry.Text, Note: entry.Description?.Description))
                .Concat(unbound.Select(pair => (Definition: pair.Key, Text: pair.Value, Note: (string)null)));
            var lines = new List<string>();
            foreach (var section in items.GroupBy(item => item.Definition.Section).OrderBy(group => group.Key))
            {
                lines.Add($"[{section.Key}]");
                foreach (var item in section.OrderBy(item => item.Definition.Key))
                {
                    lines.Add("");
                    if (!string.IsNullOrEmpty(item.Note)) lines.Add("## " + item.Note);
                    lines.Add($"{item.Definition.Key} = {item.Text}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
        }

        internal void Changed()
        {
            if (SaveOnConfigSet) Save();
        }
    }

    public sealed record ConfigDefinition(string Section, string Key);

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        /// <summary>
        /// Any bounds are taken here; BepInEx's AcceptableValueRange throws ArgumentException
        /// unless min is below max.
        /// </summary>
        public AcceptableValueRange(T min, T max)
        {
            this.min = min;
            this.max = max;
        }

        internal override object Clamp(object value)
        {
            var typed = (T)value;
            return typed.CompareTo(min) < 0 ? min : typed.CompareTo(max) > 0 ? max : typed;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
        {
            Definition = definition;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }

        /// <summary>The value as the file holds it, in the invariant culture.</summary>
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, description)
        {
            this.file = file;
            value = Accept(defaultValue);
        }

        public T Value
        {
            get => value;
            // This stub saves on every set, even when the clamped value equals the old one, and
            // raises no SettingChanged event. BepInEx returns early on an equal value and raises
            // SettingChanged otherwise.
            set
            {
                this.value = Accept(value);
                file.Changed();
            }
        }

        internal override string Text
        {
            get => Convert.ToString(value, CultureInfo.InvariantCulture);
            set
            {
                try
                {
                    this.value = Accept((T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (Exception error) when (error is FormatException || error is OverflowException)
                {
                    // Text that does not parse leaves the value as it was.
                }
            }
        }

        private T Accept(T candidate)
        {
            return Description?.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(candidate) : candidate;
        }
    }
}
