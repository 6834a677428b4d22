using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Messaging.Listener;
using org.symefen.lumos.Kernel.Messaging.Producer;

namespace org.symefen.lumos.Kernel.Messaging {
    /// <summary>
    /// Connects message producers and listeners; listeners register for a message (event name) of
    /// a producer ID.
    /// </summary>
    public interface IMessageManager {
        ReadOnlyCollection<string> MessageProducers { get; }
        ReadOnlyCollection<string> getProducersMessages(string producerID);

        void registerMessageListener(IMessageListener listener, string producerID, string messageID);
        void deregisterMessageListener(IMessageListener listener, string producerID, string messageID);
        void setMessageFilter(MessageFilter filter, IMessageListener listener, string producerID, string messageID);
        void removeMessageFilter(IMessageListener listener, string producerID, string messageID);
    }
}
