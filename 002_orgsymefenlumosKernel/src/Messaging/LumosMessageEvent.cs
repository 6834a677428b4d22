using org.symefen.lumos.Kernel.Messaging.Message;

namespace org.symefen.lumos.Kernel.Messaging {
    /// <summary>
    /// The event type of the messages a producer raises; the MessageManager finds them by reflection.
    /// </summary>
    public delegate void LumosMessageEvent(IMessage message);
}
