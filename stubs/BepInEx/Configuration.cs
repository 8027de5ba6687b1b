// Stand-in for BepInEx 5 configuration: ConfigFile (.cfg text form), entries, definitions, descriptions,
// acceptable values and the TOML-like value converter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        static readonly char[] InvalidConfigChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            CheckInvalidConfigChars(section, nameof(section));
            CheckInvalidConfigChars(key, nameof(key));
            Section = section;
            Key = key;
        }

        static void CheckInvalidConfigChars(string val, string name)
        {
            if (val == null) throw new ArgumentNullException(name);
            if (val != val.Trim()) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            if (val.IndexOfAny(InvalidConfigChars) >= 0) throw new ArgumentException("Cannot use any of the following characters in section and key names: = \\n \\t \\ \" ' [ ]", name);
        }

        public bool Equals(ConfigDefinition other) =>
            other is not null && string.Equals(Key, other.Key) && string.Equals(Section, other.Section);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => ((Key?.GetHashCode() ?? 0) * 397) ^ (Section?.GetHashCode() ?? 0);
        public static bool operator ==(ConfigDefinition left, ConfigDefinition right) => Equals(left, right);
        public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !Equals(left, right);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("", null);

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            AcceptableValues = acceptableValues;
            Tags = tags;
            Description = description ?? throw new ArgumentNullException(nameof(description));
        }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Values outside [MinValue, MaxValue] are clamped to the nearest end.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + Invariant(MinValue) + " to " + Invariant(MaxValue);

        static string Invariant(T v) => v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString();
    }

    /// <summary>A value not in the list is replaced by the first acceptable value (as BepInEx does).</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Parses and sets the value; an unparsable text is logged and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warning, $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;
        T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
            configFile.SettingChanged += (sender, args) =>
            {
                if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args);
            };
        }

        /// <summary>Setting a different value (after clamping) raises SettingChanged here and on the file.</summary>
        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// A plug-in's settings file in BepInEx's text form. Unknown keys read from the file are kept
    /// (orphaned), written back on save and used when that key is bound later.
    /// </summary>
    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        readonly object ioLock = new object();
        bool disableSaving;

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphanedEntries = new Dictionary<ConfigDefinition, string>();

        public BepInPlugin OwnerMetadata { get; }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            OwnerMetadata = ownerMetadata;
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            lock (ioLock)
            {
                orphanedEntries.Clear();
                string currentSection = string.Empty;
                disableSaving = true;
                try
                {
                    foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = rawLine.Trim();
                        if (line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            currentSection = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        string[] split = line.Split(new[] { '=' }, 2);
                        if (split.Length != 2) continue;
                        string key = split[0].Trim();
                        string value = split[1].Trim();
                        ConfigDefinition definition;
                        try { definition = new ConfigDefinition(currentSection, key); }
                        catch (ArgumentException) { continue; }
                        if (Entries.TryGetValue(definition, out ConfigEntryBase entry))
                            entry.SetSerializedValue(value);
                        else
                            orphanedEntries[definition] = value;
                    }
                }
                finally { disableSaving = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (directory != null) Directory.CreateDirectory(directory);
                var all = Entries.Select(x => (Definition: x.Key, Entry: x.Value, Value: x.Value.GetSerializedValue()))
                    .Concat(orphanedEntries.Select(x => (Definition: x.Key, Entry: (ConfigEntryBase)null, Value: x.Value)));
                var text = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
                if (OwnerMetadata != null)
                {
                    text.WriteLine($"## Settings file was created by plugin {OwnerMetadata.Name} v{OwnerMetadata.Version}");
                    text.WriteLine($"## Plugin GUID: {OwnerMetadata.GUID}");
                    text.WriteLine();
                }
                foreach (var section in all.GroupBy(x => x.Definition.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    text.WriteLine("[" + section.Key + "]");
                    foreach (var item in section)
                    {
                        text.WriteLine();
                        item.Entry?.WriteDescription(text);
                        text.WriteLine(item.Definition.Key + " = " + item.Value);
                    }
                    text.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: {string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(x => x.Name))}");
            lock (ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (orphanedEntries.TryGetValue(configDefinition, out string homeless))
                {
                    disableSaving = true;
                    try { entry.SetSerializedValue(homeless); }
                    finally { disableSaving = false; }
                    orphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            if (changedEntryBase == null) throw new ArgumentNullException(nameof(changedEntryBase));
            if (changedEntryBase.ConfigFile != this) throw new ArgumentException("You must use the same ConfigFile that was used to create the entry", nameof(changedEntryBase));
            var args = new SettingChangedEventArgs(changedEntryBase);
            var handlers = SettingChanged;
            if (handlers != null)
            {
                foreach (EventHandler<SettingChangedEventArgs> handler in handlers.GetInvocationList())
                {
                    try { handler(sender, args); }
                    catch (Exception e) { Logger.Log(LogLevel.Error, e); }
                }
            }
            if (!disableSaving && SaveOnConfigSet) Save();
        }

        // IDictionary<ConfigDefinition, ConfigEntryBase>
        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (ioLock) return Entries[key]; }
            set => throw new NotSupportedException("Directly setting a config entry is not supported");
        }

        public ICollection<ConfigDefinition> Keys { get { lock (ioLock) return Entries.Keys.ToArray(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (ioLock) return Entries.Values.ToArray(); } }
        public int Count { get { lock (ioLock) return Entries.Count; } }
        public bool IsReadOnly => false;

        public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return Entries.ContainsKey(key); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (ioLock) return Entries.TryGetValue(key, out value); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Contains(item); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new NotSupportedException("Directly adding a config entry is not supported");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public bool Remove(ConfigDefinition key) { lock (ioLock) return Entries.Remove(key); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Remove(item); }
        public void Clear() { lock (ioLock) Entries.Clear(); }
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) { lock (ioLock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).CopyTo(array, arrayIndex); }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            KeyValuePair<ConfigDefinition, ConfigEntryBase>[] snapshot;
            lock (ioLock) snapshot = Entries.ToArray();
            return ((IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>How a setting type is written to and read from the .cfg text.</summary>
    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Unlike BepInEx 5, whose converter table also covers UnityEngine Color, Vector2, Vector3,
        /// Vector4 and Quaternion and can be extended through AddConverter, this stub knows only
        /// string, bool, the built-in numeric types and enums. Binding a setting of any other type
        /// therefore makes Bind throw an ArgumentException here, even where the real library would
        /// accept it.
        /// </summary>
        static readonly Dictionary<Type, TypeConverter> converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter
            {
                ConvertToString = (obj, type) => Escape((string)obj),
                ConvertToObject = (str, type) => Regex.IsMatch(str, @"^""?\w:\\(?!\\)(?!.+\\\\)") ? str : Unescape(str)
            },
            [typeof(bool)] = new TypeConverter
            {
                ConvertToString = (obj, type) => ((bool)obj).ToString().ToLowerInvariant(),
                ConvertToObject = (str, type) => bool.Parse(str)
            },
            [typeof(byte)] = Numeric(s => byte.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(sbyte)] = Numeric(s => sbyte.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(short)] = Numeric(s => short.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(ushort)] = Numeric(s => ushort.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(int)] = Numeric(s => int.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(uint)] = Numeric(s => uint.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(long)] = Numeric(s => long.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(ulong)] = Numeric(s => ulong.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(float)] = Numeric(s => float.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(double)] = Numeric(s => double.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(decimal)] = Numeric(s => decimal.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(Enum)] = new TypeConverter
            {
                ConvertToString = (obj, type) => obj.ToString(),
                ConvertToObject = (str, type) => Enum.Parse(type, str, true)
            }
        };

        static TypeConverter Numeric(Func<string, object> parse) => new TypeConverter
        {
            ConvertToString = (obj, type) => ((IFormattable)obj).ToString(null, NumberFormatInfo.InvariantInfo),
            ConvertToObject = (str, type) => parse(str)
        };

        public static string ConvertToString(object value, Type valueType)
        {
            var conv = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType);
            return conv.ConvertToString(value, valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            var conv = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            return conv.ConvertToObject(value, valueType);
        }

        public static TypeConverter GetConverter(Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (valueType.IsEnum) return converters[typeof(Enum)];
            converters.TryGetValue(valueType, out TypeConverter result);
            return result;
        }

        public static bool CanConvert(Type type) => GetConverter(type) != null;
        public static IEnumerable<Type> GetSupportedTypes() => converters.Keys;

        static string Escape(string txt)
        {
            if (string.IsNullOrEmpty(txt)) return string.Empty;
            var sb = new StringBuilder(txt.Length + 2);
            foreach (char c in txt)
            {
                switch (c)
                {
                    case '\0': sb.Append(@"\0"); break;
                    case '\a': sb.Append(@"\a"); break;
                    case '\b': sb.Append(@"\b"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\v': sb.Append(@"\v"); break;
                    case '\f': sb.Append(@"\f"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\'': sb.Append(@"\'"); break;
                    case '\\': sb.Append(@"\\"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        static string Unescape(string txt)
        {
            if (string.IsNullOrEmpty(txt)) return txt;
            var sb = new StringBuilder(txt.Length);
            for (int i = 0; i < txt.Length;)
            {
                int j = txt.IndexOf('\\', i);
                if (j < 0 || j == txt.Length - 1) j = txt.Length;
                sb.Append(txt, i, j - i);
                if (j >= txt.Length) break;
                char c = txt[j + 1];
                switch (c)
                {
                    case '0': sb.Append('\0'); break;
                    case 'a': sb.Append('\a'); break;
                    case 'b': sb.Append('\b'); break;
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'v': sb.Append('\v'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'r': sb.Append('\r'); break;
                    case '\'': sb.Append('\''); break;
                    case '\"': sb.Append('\"'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append('\\').Append(c); break;
                }
                i = j + 2;
            }
            return sb.ToString();
        }
    }
}
