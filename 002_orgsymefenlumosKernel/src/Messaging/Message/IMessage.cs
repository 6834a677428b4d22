using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A message of a producer, delivered to the listeners (and the GUI sessions) by the
    /// MessageManager. MessageID and ProducerID are set when the message is raised.
    /// </summary>
    public interface IMessage {
        string MessageID { get; set; }
        string ProducerID { get; set; }
        /// <summary>
        /// Which sessions get the message (see SessionNames).
        /// </summary>
        EMessageTransportType TransportType { get; }
        IEnumerable<string> SessionNames { get; }
        /// <summary>
        /// Messages of a producer and message ID with the same UniqueID replace each other while
        /// they wait to be sent.
        /// </summary>
        string UniqueID { get; }

        string ToDebugString();
    }
}
