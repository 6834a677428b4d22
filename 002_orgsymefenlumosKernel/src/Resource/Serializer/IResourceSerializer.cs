using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Resource.Serializer {
    /// <summary>
    /// Turns objects of its SerializableTypes into a ManagedTreeItem and back, so they can be saved
    /// as values of a managed tree.
    /// </summary>
    public interface IResourceSerializer {
        string SerializerName { get; }
        ReadOnlyCollection<Type> SerializableTypes { get; }

        ManagedTreeItem serialize(object o);
        /// <summary>
        /// Problems that don't stop the loading are added to errors.
        /// </summary>
        object deserialize(ManagedTreeItem item, List<IOError> errors);
    }
}
