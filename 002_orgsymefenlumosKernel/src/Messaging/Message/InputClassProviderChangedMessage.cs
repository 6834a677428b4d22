using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// An input class provider was added or changed.
    /// </summary>
    [Serializable]
    public class InputClassProviderChangedMessage : AbstractChangedMessage {
        public InputClassProviderChangedMessage(string providerID, EChangeType type) : base(type) {
            ProviderID = providerID;
        }

        public string ProviderID { get; private set; }
    }
}
