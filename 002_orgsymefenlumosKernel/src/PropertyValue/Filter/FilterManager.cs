/*
 * Keeps a singleton registry of filter prototypes, filled by assembly scanning, and exposes it to
 * the attachable, naming and resource systems. initialize registers with those managers before
 * running the base initialisation. Prototypes are used to read metadata and to check
 * attachability. They also serve as templates from which fresh instances are created by name
 * through a parameterless constructor. Image resources named after the prefix plus a filter or
 * preset name are rendered to PNG, optionally with a size prefix and an animation marker. Every
 * access to the registry locks on the list itself.
 */
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.HAL.Lists;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.PropertyValue.Filter.BitmapTransform;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using org.symefen.lumos.Kernel.Misc;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.AssemblyScan;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.Scene.Fanning;
using System.Collections.ObjectModel;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
	public sealed class FilterManager : AbstractManagerAndService, ILumosManager, IManager, IAttachableProvider, IAssemblyListener, IResourceProvider
	{
        #region Instance declaration
        /// <summary>
        /// Created eagerly when the class is first used; the private constructor makes this the
        /// only instance.
        /// </summary>
        private static readonly FilterManager instance = new FilterManager();
        private FilterManager() { }

		public static FilterManager getInstance()
		{
			return instance;
		}
        #endregion

        #region IManager members
        void IManager.initialize()
		{
			// Naming paths under "Filter" are resolved by lookupFilter.
			NamingManager.getInstance().registerMapping("Filter", lookupFilter);
			AssemblyManager.getInstance().registerAssemblyListener(this);
			AttachableManager.getInstance().registerAttachableProvider(this);
			ResourceManager.getInstance().registerResourceProvider(this);

			// Base initialisation runs only after all four registrations are in place.
			initializeManager();
		}

		void IManager.shutdown()
		{
			shutdownManager();
			// Only the naming mapping is removed here; the other registrations made in initialize
			// stay.
			NamingManager.getInstance().deregisterMapping("Filter");
		}
		bool IManager.IsInitialized => base.IsInitialized;

        ReadOnlyCollection<Type> IManager.ManagerDependencies
		{
			get
			{
				// A new list is built on every access, so callers cannot alter the manager's
				// dependencies.
				List<Type> deps = new List<Type>();
				deps.Add(typeof(DeviceManager));
				deps.Add(typeof(CacheManager));
				deps.Add(typeof(NamingManager));
				deps.Add(typeof(AttachableManager));
				deps.Add(typeof(ResourceManager));
                deps.Add(typeof(AssemblyManager));
                deps.Add(typeof(ItemListManager));
                return deps.AsReadOnly();
			}
		}
        #endregion

        #region IAttachableProvider members

        /// <summary>
        /// Image names are this prefix, a dot and the filter name, with a further dot and SavedID
        /// for presets.
        /// </summary>
        private const string FILTER_MANAGER_RESOURCE_PREFIX = "FilterManager.FilterImage";
        /// <summary>
        /// One prototype per type and per name; these objects are never handed out, only read or
        /// used as templates.
        /// </summary>
        private readonly List<IPropertyValueFilter> registeredFilters = new List<IPropertyValueFilter>();
        
        public void registerFilter(IPropertyValueFilter filter)
		{
			if (filter == null) throw new ArgumentNullException("filter");
			lock (registeredFilters)
			{
                foreach (var item in registeredFilters)
                {
                    // A filter is rejected if either its type or its name is already present.
                    if (item.GetType() == filter.GetType() || item.Name.Equals(filter.Name)) throw new AlreadyRegisteredException("A Filter from this Type / Name is already Registered");
                }
                // The parameterless constructor is required because getFilterInstance builds new
                // instances with Activator.
                if (!ReflectionTools.hasEmptyPublicConstructor(filter.GetType())) throw new WrongValueTypeException("Filter doesn't have a public empty Constructor");
                registeredFilters.Add(filter);
			}
		}

		private ReadOnlyCollection<IPropertyValueFilter> RegisteredFilter
		{
			get
			{
				lock (registeredFilters)
				{
					// Only filters with a non-empty AttachableGroup are listed; the result is a
					// copy, so callers can iterate it outside the lock.
					return registeredFilters.Where(c => !string.IsNullOrEmpty(c.AttachableGroup)).ToList().AsReadOnly();
                }
			}
		}

        public IPropertyValueFilter GetFilterByID(ISession session, string groupID, string propID, string filterID)
        {
            // If no property value exists for propID, the lookup retries with the root device
            // property of a matching sub-property.
            IPropertyValue pv = session.SessionProgrammer.getPropertyValue(groupID, propID, null, null, false);
            if (pv == null)
            {
                IDeviceSubProperty subProp = DeviceManager.getInstance().GetDeviceSubPropertyFromGroup(groupID, propID);
                if (subProp != null)
                    pv = session.SessionProgrammer.getPropertyValue(groupID, subProp.RootDeviceProperty.ID, null, null, false);
            }
            if (pv == null || LumosTools.Empty(pv.ValueFilter))
            {
                return null;
            }
            
            // Without a filterID the first filter is used, and if it has fanned children the first
            // child is preferred. A clone is returned rather than the stored filter.
            if (string.IsNullOrEmpty(filterID))
            {
                //We use Default
                IPropertyValueFilter filter = pv.ValueFilter.FirstOrDefault();
                if (filter != null)
                {
                    AbstractFilter f = filter as AbstractFilter;
                    if (f != null)
                    {
                        IPropertyValueFilter fanned = f.FannedChildren.FirstOrDefault();
                        if (fanned != null)
                        {
                            return (IPropertyValueFilter)fanned.clone();
                        }
                    }
                    return (IPropertyValueFilter)filter.clone();
                }
            }
            else
            {
                IPropertyValueFilter filter = pv.ValueFilter.FirstOrDefault(c => c.ID.Equals(filterID));
                if (filter != null)
                    return (IPropertyValueFilter)filter.clone();
            }
            return null;
        }

		private IPropertyValueFilter getFilterInstance(string name)
		{
			//Search Name
			lock (registeredFilters)
			{
				// The name match is exact and case-sensitive. It searches all registered filters,
				// including those without a group. The new instance is a fresh object of the
				// prototype's type; no state is copied from the prototype.
				IPropertyValueFilter filter = registeredFilters.FirstOrDefault(c => c.Name.Equals(name));
				if (filter != null)
				{
					IPropertyValueFilter newInstance = (IPropertyValueFilter)Activator.CreateInstance(filter.GetType());
					return newInstance;
				}
			}
			throw new NotRegisteredException("A Filter for this name is not Registered: " + name);
		}


		IEnumerable<string> IAttachableProvider.AttachableTypeNames
		{
			get
			{
				yield return "Filter";
			}
		}

		IPropertyAttachable IAttachableProvider.createNewInstance(AttachableMetadata data)
		{
			return getFilterInstance(data.Name);
		}

		bool IAttachableProvider.canAttachTo(AttachableMetadata data, AttachableParameterBag bag, IDevicePropertyBase destProperty)
		{
            lock (registeredFilters)
			{
				IPropertyValueFilter filter = registeredFilters.FirstOrDefault(c => c.Name.Equals(data.Name));
				if (filter != null)
				{
					return filter.canFilter(bag, destProperty);
				}
			}
			return false;
		}

		IPropertyAttachable IAttachableProvider.createSavedInstance(ManagedTreeItem item, LumosIOContext context)
		{
			// A saved item without a Name cannot be loaded. Load errors are logged with the filter
			// name and rethrown.
			if (!item.hasValue<String>("Name")) throw ItemLoadException.UnableToLoadIn("Name", "Filter", "FilterManager");
			IPropertyValueFilter inst = getFilterInstance(item.getValue<String>("Name"));
			try
			{
				inst.loadFromManagedTree(item, context);
			}
			catch (ItemLoadException e)
			{
				log.Error("Exception loading Filter {0}: {1}", inst.Name, e.Message);
				throw;
			}
			return inst;
		}

        ReadOnlyCollection<AttachableMetadata> IAttachableProvider.AvailableAttachables
		{
			get
			{
				// A filter is listed but marked disabled when its kernel requirements are not met.
				return RegisteredFilter.Select(e => new AttachableMetadata(e.Name, e.Type, e.AttachableGroup, FILTER_MANAGER_RESOURCE_PREFIX + "." + e.Name)
                {
                    SupportsAnimation = e.SupportsAnimation,
                    Disabled = !AreKernelRequirementsFullfilled(e.KernelRequirements)
                }).ToList().AsReadOnly();
				
			}
		}

		Type IAttachableProvider.getInstanceTypeForAttachable(AttachableMetadata m)
		{
			//Search Name
			lock (registeredFilters)
			{
				IPropertyValueFilter filter = registeredFilters.FirstOrDefault(c => c.Name.Equals(m.Name));
				if (filter != null)
				{
					return filter.GetType();
				}
			}
			return null;
		}

		OperationsMetadata IAttachableProvider.getOperationsData(AttachableMetadata m)
		{
            return new OperationsMetadata(-1);
		}
		IPropertyValueFilterAdapter IAttachableProvider.createAdapter(IPropertyAttachable toAdapt, IDevicePropertyBase destProp)
		{
			return null;
		}
		#endregion

		#region Resource provider

		string IResourceProvider.Name
		{
			get
			{
				return typeof(FilterManager).Name;
			}
		}
		bool IResourceProvider.existsResource(EResourceDataType type, string nameOrID)
		{
			if (type == EResourceDataType.IMAGE)
			{
                // Names may look like "32#FilterManager.FilterImage.Color Chaser+": the size part
                // and trailing '+' are removed before matching.
                if (nameOrID.Contains("#"))
                {
                    nameOrID = nameOrID.Split('#')[1];
                }
                nameOrID = nameOrID.TrimEnd('+');
                return RegisteredFilter.Any(e => nameOrID.Equals(FILTER_MANAGER_RESOURCE_PREFIX + "." + e.Name)) 
                    || AttachableManager.getInstance().AvailableAttachables.OfType<AttachablePresetMetadata>().Any(a => nameOrID.Equals(FILTER_MANAGER_RESOURCE_PREFIX + "." + a.Name + "." + a.SavedID));
			}
			return false;
		}

		ReadOnlyCollection<LumosDataMetadata> IResourceProvider.allResources(EResourceDataType type)
		{
			return null;
		}

		byte[] IResourceProvider.loadResource(EResourceDataType type, string nameOrID) {
			//NameOrID can be the Attachable Name or the ID of an AttachableStore

			if (type == EResourceDataType.IMAGE) {
                // The size defaults to 24 and falls back to 24 when the part before '#' is not an
                // integer.
                int size = 24;
                if (nameOrID.Contains("#"))
                {
                    string[] parts = nameOrID.Split('#');
                    nameOrID = parts[1];
                    if (!LumosTools.TryConvertToInt32(parts[0], out size)) size = 24;
                }
                bool animate = nameOrID.EndsWith("+");
                // TrimEnd removes every trailing '+', not just one.
                if (animate) nameOrID = nameOrID.TrimEnd('+');

                IPropertyValueFilter filter = RegisteredFilter.FirstOrDefault(c => nameOrID.Equals(FILTER_MANAGER_RESOURCE_PREFIX + "." + c.Name));
				if (filter == null)
				{
					AttachableManager m = AttachableManager.getInstance();
					// If no plain filter matches, the name is looked up among saved presets and an
					// instance is created through AttachableManager. A result that is not a filter
					// becomes null.
					filter = m.createNewInstance(m.AvailableAttachables.OfType<AttachablePresetMetadata>().FirstOrDefault(a => nameOrID.Equals(FILTER_MANAGER_RESOURCE_PREFIX + "." + a.Name + "." + a.SavedID))) as IPropertyValueFilter;
				}
				return loadResource(type, filter, size, animate);
			}
			return null;
		}

		private byte[] loadResource(EResourceDataType type, IPropertyValueFilter filter, int iconSize, bool animate) {

			if (filter != null) {
				Bitmap returnBmp = null;
				try {
					// Animated icons use the current UTC time in milliseconds (ticks / 10000).
					// Static icons always render at 1000 ms, so they look the same on every
					// request.
					returnBmp = filter.getPictureData(iconSize, animate ? (DateTime.UtcNow.Ticks / 10000) : 1000);
					using (MemoryStream ms = new MemoryStream()) {
						// A filter that draws no picture produces no resource bytes.
						if (returnBmp == null) return null;
						returnBmp.Save(ms, ImageFormat.Png);
						return ms.ToArray();
					}
				}
				catch (Exception e) {
					// Rendering errors are logged and yield null; the bitmap is disposed in
					// finally either way.
					log.ErrorOrDebug("Unable to create Preview Image for Filter: {0}", e, filter.Name);
				} finally {
					if (returnBmp != null) returnBmp.Dispose();
				}
			}
			return null;
		}
		#endregion

		#region Naming lookup
		private object lookupFilter(string[] parts, int pointer)
		{
			// When the path ends at this level, the whole visible list is returned; otherwise the
			// next part is matched against filter names.
			if (parts.Length == pointer) return RegisteredFilter;

			foreach (IGUIPropertyValueFilter filt in RegisteredFilter)
			{
				if (parts[pointer].Equals(filt.Name)) return filt;
			}

			return null;
		}
		#endregion

		/** IAssemblyListener Implementation **/
		Type[] IAssemblyListener.ListeningTypes
		{
			get
			{
				return new Type[] { typeof(IPropertyValueFilter) };
			}
		}
		void IAssemblyListener.scanNewType(Type t, EAssemblyType type)
		{
			// Only concrete classes that implement IPropertyValueFilter, are not adapters and have
			// a public parameterless constructor are registered. Failures such as duplicates are
			// logged and not propagated.
			if (t.IsClass && !t.IsAbstract && ReflectionTools.implementsInterface(t, typeof(IPropertyValueFilter)) 
                && !ReflectionTools.implementsInterface(t, typeof(IPropertyValueFilterAdapter))
                && ReflectionTools.hasEmptyPublicConstructor(t))
			{
				try
				{
					registerFilter((IPropertyValueFilter)Activator.CreateInstance(t));
					log.Debug("Successfull registered IPropertyValueFilter: {0}", t.Name);
				}
				catch (Exception e)
				{
					log.Error("Error while initializing the Filter: {0}", e, t);
				}
			}
		}
		void IAssemblyListener.typeRemoved(Type t, EAssemblyType type) {}

        private bool AreKernelRequirementsFullfilled(EProcessingRequirements requirements)
        {
            bool fullfilled = true;

            // BitmapTransformation is the only requirement checked, and it is met only when XNA is
            // initialised.
            if ((requirements & EProcessingRequirements.BitmapTransformation) != 0)
                fullfilled &= BitmapTransformationManager.getInstance().IsXNAInitialized;

            return fullfilled;
        }
    }
}
