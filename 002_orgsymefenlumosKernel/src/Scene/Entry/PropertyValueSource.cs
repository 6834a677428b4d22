using System;

namespace org.symefen.lumos.Kernel.Scene.Entry
{
    /// <summary>
    /// Where a value of a device group (GroupID, PropertyID) or of one device (DeviceID,
    /// DevicePropertyID) comes from: a cue or preset (ID, Name, Type), and, when that one takes
    /// it from a preset, the Child source it comes from in turn.
    /// </summary>
    [Serializable]
    public class PropertyValueSource
    {
        public PropertyValueSource(string id, string name, EPropertyValueSourceType type, PropertyValueSource child)
        {
            ID = id;
            Name = name;
            Type = type;
            Child = child;
        }

        public string ID { get; private set; }

        public string Name { get; private set; }

        public EPropertyValueSourceType Type { get; private set; }

        public PropertyValueSource Child { get; private set; }

        public string GroupID { get; set; }

        public string PropertyID { get; set; }

        public string DeviceID { get; set; }

        public string DevicePropertyID { get; set; }

        public override string ToString()
        {
            return Type + " " + Name;
        }
    }
}
