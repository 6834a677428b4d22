using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Messaging.Message;

namespace org.symefen.lumos.Kernel.Messaging.Listener {
    /// <summary>
    /// Lets only messages with one of the given UniqueIDs pass to a listener (all when none is
    /// given).
    /// </summary>
    [Serializable]
    public class MessageFilter {
        private readonly HashSet<string> uniqueIDs;

        public MessageFilter(params string[] uniqueIDs) {
            this.uniqueIDs = new HashSet<string>(uniqueIDs ?? new string[0]);
        }

        public IEnumerable<string> UniqueIDs {
            get { return uniqueIDs.ToList(); }
        }

        public virtual bool CanPass(IMessage message) {
            return uniqueIDs.Count == 0 || uniqueIDs.Contains(message.UniqueID);
        }
    }
}
