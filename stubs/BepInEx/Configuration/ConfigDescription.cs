// Stand-in for the BepInEx loader: a setting's description and the values it accepts.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }

        /// <summary>Null when every value of the setting's type is accepted.</summary>
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    /// <summary>The values a setting accepts; a value outside them is brought into them.</summary>
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);

        /// <summary>The comment line the config file shows for these values.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }

        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null || maxValue == null)
                throw new ArgumentNullException(minValue == null ? nameof(minValue) : nameof(maxValue));
            if (minValue.CompareTo(maxValue) > 0)
                throw new ArgumentException("The minimum is greater than the maximum.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            if (MaxValue.CompareTo(value) < 0)
                return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigText.Write(MinValue, typeof(T)) + " to " + ConfigText.Write(MaxValue, typeof(T));
        }
    }
}
