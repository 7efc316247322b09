// Stand-in for BepInEx.Configuration.ConfigEntryBase / ConfigEntry<T> (one bound setting of a ConfigFile).
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Parses the text and assigns it (raising change events); unparseable text is logged and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            // Only four exception types are caught, and only while parsing; BepInEx catches any
            // exception from both parsing and assignment and logs a warning.
            if (TryParse(value, out object parsed)) BoxedValue = parsed;
        }

        /// <summary>Assigns a value read from the file while binding, without raising change events.</summary>
        internal void LoadSerializedValue(string value)
        {
            if (TryParse(value, out object parsed)) SetValueSilently(parsed);
        }

        internal abstract void SetValueSilently(object value);

        private bool TryParse(string text, out object parsed)
        {
            try
            {
                parsed = TomlTypeConverter.ConvertToValue(text, SettingType);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored (" +
                    e.Message + "); value: " + text);
                parsed = null;
                return false;
            }
        }

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                // No acceptable-value clamping happens before this check, unlike BepInEx, which
                // first clamps to the description's AcceptableValues.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnEntryChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.RaiseSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = Cast(value);
        }

        internal override void SetValueSilently(object value) => _value = Cast(value);

        private static T Cast(object value)
        {
            if (value is T typed) return typed;
            if (value == null && default(T) == null) return default(T);
            throw new ArgumentException("Value " + (value ?? "null") + " is not of type " + typeof(T).Name, nameof(value));
        }
    }
}
