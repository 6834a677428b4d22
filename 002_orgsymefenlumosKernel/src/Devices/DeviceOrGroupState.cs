using System;
using org.symefen.lumos.Kernel.DeviceProperties;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// The state of one property of a device or group in a programmer or cue, as shown by the
    /// GUI: whose property it is, which entry set it and its value.
    /// </summary>
    [Serializable]
    public abstract class DeviceOrGroupState
    {
        protected DeviceOrGroupState(string id, string name, string propertyID, string propertyName, EPropertyType propertyType,
            string entryID, object value, bool savedTag)
        {
            ID = id;
            Name = name;
            PropertyID = propertyID;
            PropertyName = propertyName;
            PropertyType = propertyType;
            EntryID = entryID;
            Value = value;
            SavedTag = savedTag;
        }

        public string ID { get; private set; }

        public string Name { get; private set; }

        public string PropertyID { get; private set; }

        public string PropertyName { get; private set; }

        public EPropertyType PropertyType { get; private set; }

        public string EntryID { get; private set; }

        public object Value { get; private set; }

        public bool SavedTag { get; private set; }

        /// <summary>
        /// The name of the preset the value comes from, or null.
        /// </summary>
        public string FromPreset { get; set; }

        public override string ToString()
        {
            return Name + "." + PropertyName + " = " + Value;
        }
    }
}
