// Stand-in for the host's BepInEx configuration: only what src/ calls.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are for " + Description.AcceptableValues.ValueType + ", not " + SettingType, nameof(configDescription));
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal string GetSerializedValue() => ValueText.ToText(BoxedValue, SettingType);

        internal void SetSerializedValue(string text) => BoxedValue = ValueText.FromText(text, SettingType);

        protected object ClampBoxed(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            m_value = (T)ClampBoxed(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                value = (T)ClampBoxed(value);
                if (Equals(m_value, value))
                    return;
                m_value = value;
                // Here the entry's own event fires directly with empty args, even when Bind loads
                // a file value. In BepInEx it is raised from the file's SettingChanged and carries
                // SettingChangedEventArgs.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => m_value;
            set => Value = (T)value;
        }

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }
}
