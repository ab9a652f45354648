// Stand-in for part of Paint.NET's plugin API (the host program is not here): the description of
// the settings dialog that the host draws, kept so that a host can show it.
using System.Collections.Generic;
using System.Linq;
using PaintDotNet.PropertySystem;

namespace PaintDotNet.IndirectUI
{
    public enum ControlInfoPropertyNames
    {
        DisplayName,
        Description,
        WindowTitle,
        WindowHelpContentType,
        WindowHelpContent
    }

    public enum PropertyControlType
    {
        Default,
        ColorWheel
    }

    public enum WindowHelpContentType
    {
        None,
        PlainText
    }

    /// <summary>
    /// The dialog: one control a property, in the collection's order.
    /// </summary>
    public class ControlInfo
    {
        public ControlInfo (PropertyCollection props)
        {
            Controls = props.Select (property => new PropertyControlInfo (property)).ToList ();
        }

        public List<PropertyControlInfo> Controls { get; }

        public PropertyControlInfo FindControlForPropertyName (object propertyName)
        {
            return Controls.Single (control => control.Property.Name == propertyName.ToString ());
        }

        public void SetPropertyControlValue (object propertyName, ControlInfoPropertyNames controlPropertyName, object value)
        {
            FindControlForPropertyName (propertyName).ControlValues[controlPropertyName] = value;
        }

        public void SetPropertyControlType (object propertyName, PropertyControlType controlType)
        {
            FindControlForPropertyName (propertyName).ControlType = controlType;
        }
    }

    /// <summary>
    /// One property's control: its label (DisplayName, with the property's name until set), its
    /// Description, its kind, and the names shown for a choice's values.
    /// </summary>
    public class PropertyControlInfo
    {
        public PropertyControlInfo (Property property)
        {
            Property = property;
            ControlValues[ControlInfoPropertyNames.DisplayName] = property.Name;
            ControlValues[ControlInfoPropertyNames.Description] = string.Empty;
        }

        public Property Property { get; }

        public PropertyControlType ControlType { get; set; }

        public Dictionary<ControlInfoPropertyNames, object> ControlValues { get; } =
            new Dictionary<ControlInfoPropertyNames, object> ();

        public Dictionary<object, string> ValueDisplayNames { get; } = new Dictionary<object, string> ();

        public void SetValueDisplayName (object value, string displayName)
        {
            ValueDisplayNames[value] = displayName;
        }
    }
}
