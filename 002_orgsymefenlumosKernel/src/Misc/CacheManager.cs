using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Misc
{
    /// <summary>
    /// Manager the cache-using managers (devices, scene lists, effects, filters, audio) start
    /// after. It holds no cache of its own; it only marks that point in the start order.
    /// </summary>
    public sealed class CacheManager : AbstractManagerAndService, ILumosManager, IManager
    {
        private static readonly CacheManager instance = new CacheManager();

        private CacheManager() { }

        public static CacheManager getInstance()
        {
            return instance;
        }

        #region IManager

        void IManager.initialize()
        {
            initializeManager();
        }

        void IManager.shutdown()
        {
            shutdownManager();
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies => new List<Type>().AsReadOnly();

        #endregion
    }
}
