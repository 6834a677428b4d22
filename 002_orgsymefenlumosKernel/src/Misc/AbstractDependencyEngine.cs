using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Misc
{
    /// <summary>
    /// Base of the dependency engines; the engine's ID is its type name.
    /// </summary>
    public abstract class AbstractDependencyEngine : IDependencyEngine
    {
        public string EngineID
        {
            get { return GetType().Name; }
        }

        public abstract IEnumerable<Type> DependendTypes { get; }

        public abstract IEnumerable<T> GetDependendObjects<T, K>(K key);

        public abstract DependencyMetadata GetDependencyMetadata(object key);

        public abstract void ProcessDependencySolution(DependencyObject obj, object key);
    }
}
