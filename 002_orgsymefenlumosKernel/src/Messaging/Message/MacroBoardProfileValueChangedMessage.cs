using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A value (e.g. a pressed state or an image) of a key of a macro board profile changed; a
    /// newer value of the same key replaces a waiting one.
    /// </summary>
    [Serializable]
    public class MacroBoardProfileValueChangedMessage : AbstractMessage {
        public MacroBoardProfileValueChangedMessage(string profileID, string valueName, uint x, uint y, object value) {
            ProfileID = profileID;
            ValueName = valueName;
            X = x;
            Y = y;
            Value = value;
        }

        public string ProfileID { get; private set; }
        public string ValueName { get; private set; }
        public uint X { get; private set; }
        public uint Y { get; private set; }
        public object Value { get; private set; }

        public override string UniqueID {
            get { return ProfileID + "/" + ValueName + "/" + X + "/" + Y; }
        }
    }
}
