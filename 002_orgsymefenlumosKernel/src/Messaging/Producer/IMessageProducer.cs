namespace org.symefen.lumos.Kernel.Messaging.Producer {
    /// <summary>
    /// Raises messages as events of type LumosMessageEvent; the event names are the message IDs.
    /// </summary>
    public interface IMessageProducer {
        string ProducerID { get; }
    }
}
