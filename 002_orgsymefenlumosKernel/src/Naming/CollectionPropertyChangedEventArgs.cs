using System;
using System.Collections.Generic;
using System.Linq;

namespace LumosLIB.Tools.Collections {
    /// <summary>
    /// What happened to a collection property.
    /// </summary>
    public enum ECollectionChangeType {
        ADDED,
        REMOVED,
        MOVED,
        CLEARED,
        /// <summary>Several kinds of changes at once (e.g. collected while events were suspended).</summary>
        CHANGED
    }

    /// <summary>
    /// A change of a collection property: the property name and the ids of the added, removed or moved items.
    /// <see cref="org.symefen.lumos.Kernel.Naming.PropertyChangedEventArgs.NewValue"/> holds the ids of the added items.
    /// </summary>
    [Serializable]
    public class CollectionPropertyChangedEventArgs : org.symefen.lumos.Kernel.Naming.PropertyChangedEventArgs {
        private static readonly string[] NONE = new string[0];

        public CollectionPropertyChangedEventArgs(string propertyName, IEnumerable<string> addedIDs, IEnumerable<string> removedIDs)
            : this(propertyName, ECollectionChangeType.CHANGED, addedIDs, removedIDs, null) {
            bool added = AddedIDs.Length > 0, removed = RemovedIDs.Length > 0;
            if (added && !removed)
                ChangeType = ECollectionChangeType.ADDED;
            else if (removed && !added)
                ChangeType = ECollectionChangeType.REMOVED;
        }

        public CollectionPropertyChangedEventArgs(string propertyName, ECollectionChangeType changeType,
            IEnumerable<string> addedIDs, IEnumerable<string> removedIDs, IEnumerable<string> movedIDs)
            : this(propertyName, changeType, ToArray(addedIDs), ToArray(removedIDs), ToArray(movedIDs)) {
        }

        private CollectionPropertyChangedEventArgs(string propertyName, ECollectionChangeType changeType,
            string[] added, string[] removed, string[] moved)
            : base(propertyName, added) {
            ChangeType = changeType;
            AddedIDs = added;
            RemovedIDs = removed;
            MovedIDs = moved;
        }

        private static string[] ToArray(IEnumerable<string> ids) {
            return ids == null ? NONE : ids.ToArray();
        }

        public ECollectionChangeType ChangeType { get; private set; }
        public string[] AddedIDs { get; private set; }
        public string[] RemovedIDs { get; private set; }
        public string[] MovedIDs { get; private set; }

        public override string ToString() {
            return string.Format("{0} {1} (+{2} -{3} ~{4})", PropertyName, ChangeType, AddedIDs.Length, RemovedIDs.Length, MovedIDs.Length);
        }
    }
}
