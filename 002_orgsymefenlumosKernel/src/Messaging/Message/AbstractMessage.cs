/*
 * Holds what every kernel message shares: its IDs, its transport type and the sessions it targets.
 * The static helpers build string keys from producer, message ID and UniqueID joined by '|', and
 * split such keys back apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// Base of the kernel's messages. Each message has its own UniqueID unless a message type
    /// names the state it reports.
    /// </summary>
    [Serializable]
    public abstract class AbstractMessage : IMessage {
        private const char KEY_SEPARATOR = '|';
        private readonly List<string> sessionNames = new List<string>();
        /// <summary>
        /// A new GUID per instance, so by default no two messages share a UniqueID and none replace
        /// each other; subclasses override UniqueID to name the state they report.
        /// </summary>
        private readonly string instanceID = Guid.NewGuid().ToString();

        public string MessageID { get; set; }
        public string ProducerID { get; set; }
        public EMessageTransportType TransportType { get; set; }

        public IEnumerable<string> SessionNames {
            get { return sessionNames; }
        }

        public void AddSessionNames(params string[] names) {
            // Null entries are skipped, and names already in the list are not added again.
            if (names != null) sessionNames.AddRange(names.Where(c => c != null && !sessionNames.Contains(c)));
        }

        public virtual string UniqueID {
            get { return instanceID; }
        }

        public virtual string ToDebugString() {
            return string.Format("{0}: Message {1}, Producer {2}, Type {3}, ID {4}", GetType().Name, MessageID, ProducerID, TransportType, UniqueID);
        }

        /// <summary>
        /// The key of a message of a producer.
        /// </summary>
        public static string CreateMessageKey(string messageID, string producerID) {
            // Producer first, e.g. producer "P" and message "M" give "P|M"; CreateUniqueMessageKey
            // appends the UniqueID, as in "P|M|U".
            return producerID + KEY_SEPARATOR + messageID;
        }

        public static string CreateUniqueMessageKey(IMessage message) {
            return CreateMessageKey(message.MessageID, message.ProducerID) + KEY_SEPARATOR + message.UniqueID;
        }

        public static string GetProducerIDFromKey(string key) {
            // The text before the first separator, or the whole key if it has none.
            return key.Split(KEY_SEPARATOR)[0];
        }

        public static string GetMessageIDFromKey(string key) {
            string[] parts = key.Split(KEY_SEPARATOR);
            // For "P|M" or "P|M|U" this is "M"; a key without a separator gives null.
            return parts.Length > 1 ? parts[1] : null;
        }
    }
}
