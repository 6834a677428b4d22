using System;
using org.symefen.lumos.Kernel.DMX.Filter;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A DMX channel got a new value; a newer value of the same channel replaces a waiting one.
    /// </summary>
    [Serializable]
    public class DMXValueChangeMessage : AbstractMessage {
        public DMXValueChangeMessage(int address, byte value, DMXSourceMetadata? source) {
            DMXAddress = address;
            DMXValue = value;
            Source = source;
        }

        public int DMXAddress { get; private set; }
        public byte DMXValue { get; private set; }
        public DMXSourceMetadata? Source { get; private set; }

        public override string UniqueID {
            get { return DMXAddress.ToString(); }
        }
    }
}
