using System;
using System.Linq;
using org.symefen.lumos.Kernel.DMX.Filter;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// DMX channels got new values: DMXValues[i] is the value of channel DMXAddresses[i].
    /// </summary>
    [Serializable]
    public class DMXValuesChangeMessage : AbstractMessage {
        public DMXValuesChangeMessage(int[] addresses, byte[] values, DMXSourceMetadata[] sources) {
            DMXAddresses = addresses;
            DMXValues = values;
            Sources = sources;
        }

        /// <summary>
        /// Values of the channels from startAddress on.
        /// </summary>
        public DMXValuesChangeMessage(int startAddress, byte[] values)
            : this(Enumerable.Range(startAddress, values.Length).ToArray(), values, new DMXSourceMetadata[0]) {
        }

        public int[] DMXAddresses { get; private set; }
        public byte[] DMXValues { get; private set; }
        public DMXSourceMetadata[] Sources { get; private set; }
    }
}
