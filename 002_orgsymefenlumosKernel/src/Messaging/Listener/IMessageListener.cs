using org.symefen.lumos.Kernel.Messaging.Message;

namespace org.symefen.lumos.Kernel.Messaging.Listener {
    /// <summary>
    /// Receives the messages it registered for at the MessageManager.
    /// </summary>
    public interface IMessageListener {
        void onMessage(IMessage message);
    }
}
