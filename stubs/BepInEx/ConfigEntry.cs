// Stand-in for BepInEx's config entries, descriptions and acceptable values: typed settings kept in range, written and parsed invariantly.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>While a value synced from a server holds, the one the .cfg keeps.</summary>
        internal string OwnValue { get; set; }

        public string GetSerializedValue()
        {
            return ToText(BoxedValue);
        }

        public void SetSerializedValue(string value)
        {
            // This stub catches only format, argument and overflow errors and prints the warning
            // to the console. BepInEx catches any exception and logs the warning through its
            // logger.
            try
            {
                BoxedValue = Parse(value);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                System.Console.WriteLine("[Warning:BepInEx] Config value of setting \"" + Definition.Section + "." + Definition.Key
                    + "\" could not be parsed and will be ignored: " + value);
            }
        }

        protected object Clamp(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        internal void WriteTo(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                sb.Append("## ").AppendLine(Description.Description.Replace("\n", "\n## "));
            }
            sb.Append("# Setting type: ").AppendLine(SettingType.Name);
            sb.Append("# Default value: ").AppendLine(ToText(DefaultValue));
            // Enum settings get no list of accepted names here. BepInEx writes an "# Acceptable
            // values:" line for them.
            if (Description.AcceptableValues != null)
            {
                sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
            sb.Append(Definition.Key).Append(" = ").AppendLine(OwnValue ?? GetSerializedValue()).AppendLine();
        }

        private static string ToText(object value)
        {
            return value switch
            {
                bool b => b ? "true" : "false",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value?.ToString() ?? "",
            };
        }

        private object Parse(string text)
        {
            if (SettingType == typeof(string))
            {
                return text;
            }
            if (SettingType == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (SettingType.IsEnum)
            {
                return Enum.Parse(SettingType, text, true);
            }
            if (SettingType == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            return Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = (T)Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = (T)Clamp(value);
                if (Equals(_value, clamped))
                {
                    return;
                }
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty in this stub, unlike BepInEx, which throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("minValue has to be lower than maxValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return MinValue.CompareTo(value) > 0 ? MinValue : value;
        }

        public override string ToDescriptionString()
        {
            return string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
        }
    }
}
