using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A named text, e.g. a progress text of a project load.
    /// </summary>
    [Serializable]
    public class GenericStringMessage : AbstractMessage {
        public GenericStringMessage(string key, string value) {
            Key = key;
            Value = value;
        }

        public string Key { get; private set; }
        public string Value { get; private set; }
    }
}
