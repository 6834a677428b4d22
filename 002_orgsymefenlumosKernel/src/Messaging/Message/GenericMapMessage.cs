/*
 * Carries any number of named values in one dictionary, keeping the base per-instance UniqueID.
 */
using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A message carrying named values.
    /// </summary>
    [Serializable]
    public class GenericMapMessage : AbstractMessage {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetValue(string key, object value) {
            // The indexer overwrites a value already under the key instead of throwing as Add
            // would.
            values[key] = value;
        }

        public IDictionary<string, object> Values {
            get { return values; }
        }
    }
}
