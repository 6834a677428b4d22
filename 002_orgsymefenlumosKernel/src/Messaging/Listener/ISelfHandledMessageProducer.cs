using org.symefen.lumos.Kernel.Messaging.Producer;

namespace org.symefen.lumos.Kernel.Messaging.Listener {
    /// <summary>
    /// A producer that keeps its own listeners instead of having the MessageManager attach to its
    /// events.
    /// </summary>
    public interface ISelfHandledMessageProducer : IMessageProducer {
        void registerMessageListener(IMessageListener listener, string messageID);
        void deregisterMessageListener(IMessageListener listener, string messageID);
        void setMessageFilter(MessageFilter filter, IMessageListener listener, string messageID);
        void removeMessageFilter(IMessageListener listener, string messageID);
    }
}
