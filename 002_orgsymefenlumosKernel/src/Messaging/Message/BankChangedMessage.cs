using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A bank of the input graphs was added, removed or changed.
    /// </summary>
    [Serializable]
    public class BankChangedMessage : AbstractChangedMessage {
        public BankChangedMessage(string bankID, EChangeType type) : base(type) {
            BankID = bankID;
        }

        public string BankID { get; private set; }
    }
}
