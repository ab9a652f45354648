// Stand-in for part of Paint.NET's plugin API (the host program is not here): the effect's
// settings, their ranges, and the rules that make one read-only while another is ticked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PaintDotNet.PropertySystem
{
    /// <summary>
    /// A named setting. Its name is the ToString of the key it is made with, so an enum member and
    /// the string of its name are one property. A read-only property refuses a new value.
    /// </summary>
    public class Property
    {
        private object value;

        public Property (object name, object defaultValue)
        {
            Name = name.ToString ();
            value = defaultValue;
        }

        public string Name { get; }

        public bool ReadOnly { get; set; }

        internal event Action Changed;

        public object Value
        {
            get { return value; }
            set
            {
                if (ReadOnly)
                    throw new InvalidOperationException ($"{Name} is read-only");
                Validate (value);
                this.value = value;
                Changed?.Invoke ();
            }
        }

        protected virtual void Validate (object newValue)
        {
        }
    }

    public class Int32Property : Property
    {
        private readonly int minValue;
        private readonly int maxValue;

        public Int32Property (object name, int defaultValue, int minValue, int maxValue) :
            base (name, defaultValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public new int Value
        {
            get { return (int) base.Value; }
            set { base.Value = value; }
        }

        protected override void Validate (object newValue)
        {
            if ((int) newValue < minValue || (int) newValue > maxValue)
                throw new ArgumentOutOfRangeException (Name, newValue, $"{Name} takes {minValue}..{maxValue}");
        }
    }

    public class BooleanProperty : Property
    {
        public BooleanProperty (object name, bool defaultValue) :
            base (name, defaultValue)
        {
        }

        public new bool Value
        {
            get { return (bool) base.Value; }
            set { base.Value = value; }
        }
    }

    /// <summary>
    /// A choice among fixed values; for an enum, its members in declaration order.
    /// </summary>
    public class StaticListChoiceProperty : Property
    {
        private StaticListChoiceProperty (object name, object[] valueChoices, object defaultValue) :
            base (name, defaultValue)
        {
            ValueChoices = valueChoices;
        }

        public object[] ValueChoices { get; }

        /// <summary>
        /// The choices stay in declaration order: the plug-in asks for no sorting.
        /// </summary>
        public static StaticListChoiceProperty CreateForEnum<T> (object name, T defaultValue, bool sortValueNames)
            where T : struct
        {
            return new StaticListChoiceProperty (name, Enum.GetValues (typeof(T)).Cast<object> ().ToArray (), defaultValue);
        }

        protected override void Validate (object newValue)
        {
            if (!ValueChoices.Contains (newValue))
                throw new ArgumentOutOfRangeException (Name, newValue, $"{Name} takes one of {string.Join (", ", ValueChoices)}");
        }
    }

    public class PropertyCollection : IEnumerable<Property>
    {
        private readonly List<Property> properties;
        private readonly List<PropertyCollectionRule> rules;

        public PropertyCollection (IEnumerable<Property> properties, IEnumerable<PropertyCollectionRule> rules)
        {
            this.properties = properties.ToList ();
            this.rules = rules.ToList ();
            foreach (Property property in this.properties)
                property.Changed += ApplyRules;
            ApplyRules ();
        }

        public Property this[object name]
        {
            get
            {
                Property property = properties.FirstOrDefault (p => p.Name == name.ToString ());
                if (property == null)
                    throw new KeyNotFoundException ($"no setting named {name}");
                return property;
            }
        }

        public IEnumerator<Property> GetEnumerator ()
        {
            return properties.GetEnumerator ();
        }

        IEnumerator IEnumerable.GetEnumerator ()
        {
            return GetEnumerator ();
        }

        private void ApplyRules ()
        {
            foreach (PropertyCollectionRule rule in rules)
                rule.Apply (this);
        }
    }

    public abstract class PropertyCollectionRule
    {
        /// <summary>
        /// Brings the collection in line with the rule; called at its start and after each change.
        /// </summary>
        protected internal abstract void Apply (PropertyCollection properties);
    }

    /// <summary>
    /// The target is read-only while the boolean source is false, or while it is true if inverse.
    /// </summary>
    public class ReadOnlyBoundToBooleanRule : PropertyCollectionRule
    {
        private readonly object targetPropertyName;
        private readonly object sourcePropertyName;
        private readonly bool inverse;

        public ReadOnlyBoundToBooleanRule (object targetPropertyName, object sourcePropertyName, bool inverse)
        {
            this.targetPropertyName = targetPropertyName;
            this.sourcePropertyName = sourcePropertyName;
            this.inverse = inverse;
        }

        protected internal override void Apply (PropertyCollection properties)
        {
            properties[targetPropertyName].ReadOnly = (bool) properties[sourcePropertyName].Value == inverse;
        }
    }
}
