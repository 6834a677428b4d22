/*
 * Keeps one process-wide registry that maps each device property ID to the list of value filters
 * registered for it. registerFilter creates a list for an ID on first use and appends to it, so
 * adding the same filter twice leaves it in the list twice. deregisterFilter removes one
 * occurrence. getPropertyFilters hands out a copy of the list. Every access locks the dictionary,
 * so callers on different threads see whole updates. As an IManager it forwards initialize and
 * shutdown to the base class and declares DeviceManager as its only dependency.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.HAL.Filter
{
    /// <summary>
    ///     Manager for device Filter.
    /// </summary>
    public sealed class HALFilterManager : AbstractManagerAndService, ILumosManager, IManager
    {
        private static readonly HALFilterManager instance = new HALFilterManager();
        /// <summary>
        /// A key stays here after its last filter is deregistered, so such an ID keeps an empty
        /// list rather than disappearing.
        /// </summary>
        private readonly Dictionary<DevicePropertyID, List<IHALPropertyValueFilter>> devicePropertyFilters = new Dictionary<DevicePropertyID, List<IHALPropertyValueFilter>>();

        private HALFilterManager()
        {
        }

        /// <summary>
        ///     Get Singleton-Instance
        /// </summary>
        public static HALFilterManager getInstance()
        {
            return instance;
        }

        /// <summary>
        ///     Gets all Filters for specific Device
        /// </summary>
        public IEnumerable<IHALPropertyValueFilter> getPropertyFilters(DevicePropertyID devicePropertyId)
        {
            lock (devicePropertyFilters)
            {
                if (devicePropertyFilters.ContainsKey(devicePropertyId))
                    return devicePropertyFilters[devicePropertyId].ToList();
                // Null means no filter was ever registered for this ID and callers must check for
                // it; an ID whose filters were all removed returns an empty sequence instead.
                return null;
            }
        }

        /// <summary>
        ///     Registers the specified filter for the given device-property.
        /// </summary>
        public void registerFilter(DevicePropertyID devicePropertyId, IHALPropertyValueFilter filter)
        {
            lock (devicePropertyFilters)
            {
                if (!devicePropertyFilters.ContainsKey(devicePropertyId))
                    devicePropertyFilters[devicePropertyId] = new List<IHALPropertyValueFilter>();
                devicePropertyFilters[devicePropertyId].Add(filter);
            }
        }

        /// <summary>
        ///     Deregisters the specified filter for the given device-property.
        /// </summary>
        public void deregisterFilter(DevicePropertyID devicePropertyId, IHALPropertyValueFilter filter)
        {
            lock (devicePropertyFilters)
            {
                if (devicePropertyFilters.ContainsKey(devicePropertyId))
                    devicePropertyFilters[devicePropertyId].Remove(filter);
            }
        }

        #region IManager Member
        void IManager.initialize()
        {
            initializeManager();
        }

        void IManager.shutdown()
        {
            shutdownManager();
        }

        ReadOnlyCollection<System.Type> IManager.ManagerDependencies 
        {
            get 
            {
                // A new list is built on every read, so callers can't alter the stored
                // dependencies.
                var managerDependencies = new List<System.Type>();
                managerDependencies.Add(typeof(DeviceManager));
                return managerDependencies.AsReadOnly();
            }
        }

        bool IManager.IsInitialized 
        {
            get 
            {
                return this.IsInitialized;
            }
        }
        
        #endregion
    }
}
