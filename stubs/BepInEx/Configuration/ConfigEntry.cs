// Stand-in for the BepInEx loader: one bound setting of a config file.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal readonly ConfigFile Owner;

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        /// <summary>bool, int, float, string, an enum or KeyboardShortcut.</summary>
        public Type SettingType { get; }

        public object DefaultValue { get; }

        /// <summary>The current value; setting it works as setting ConfigEntry&lt;T&gt;.Value.</summary>
        public abstract object BoxedValue { get; set; }

        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue,
            ConfigDescription description)
        {
            Owner = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        /// <summary>Sets the value, brought into the acceptable values, without saving or telling anyone; true when it changed.</summary>
        internal abstract bool Apply(object value);

        internal abstract void RaiseSettingChanged();

        internal string Text => ConfigText.Write(BoxedValue, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        /// <summary>Raised after the value changed, by code or by Reload; the file is already written then.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (!Apply(value))
                    return;
                Owner.Save();
                RaiseSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            Apply(defaultValue);
        }

        internal override bool Apply(object value)
        {
            if (Description.AcceptableValues != null)
                value = Description.AcceptableValues.Clamp(value);
            T typed = (T)value;
            if (EqualityComparer<T>.Default.Equals(_value, typed))
                return false;
            _value = typed;
            return true;
        }

        internal override void RaiseSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
