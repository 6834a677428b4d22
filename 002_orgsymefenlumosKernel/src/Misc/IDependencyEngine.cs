using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Misc
{
    /// <summary>
    /// A kind of AUTOLOAD or AUTOWIRE for generic addresses and objects.
    /// </summary>
    public interface IDependencyEngine
    {
        /// <summary>
        /// The unique name of this engine, consisting of prefix symbols.
        /// </summary>
        string EngineID { get; }

        /// <summary>
        /// Get a list of all types which need an address.
        /// </summary>
        IEnumerable<Type> DependendTypes { get; }

        /// <summary>
        /// Get all objects which depend on an address, sleecting them via key and object type.
        /// </summary>
        IEnumerable<T> GetDependendObjects<T, K>(K key);

        /// <summary>
        /// Query metadata about a dependend object.
        /// </summary>
        DependencyMetadata GetDependencyMetadata(object key);

        /// <summary>
        /// Wire a DependencyObject with an object dependend upon a generic key.
        /// </summary>
        void ProcessDependencySolution(DependencyObject obj, object key);
    }
}
