/*
 * Holds the process-wide registry of property type converters, keyed by every type a converter
 * lists in SupportedTypes. Converters arrive through the assembly scan: scanNewType builds each
 * concrete converter and hands it to registerConverter, which allows at most one converter per
 * type and cardinality. Lookups try the exact type first. Only when that type has no entry do they
 * fall back to the registered types it inherits from, recursing on each. initialize wires up the
 * naming mapping and the assembly listener, and shutdown removes the mapping.
 */
using Jace;
using log4net;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.AssemblyScan;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Run;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.PropertyType.Converter
{
    public sealed class ConverterManager : AbstractManagerAndService, ILumosManager, ILumosService, IAssemblyListener
    {
        /// <summary>
        /// Created eagerly, so getInstance always returns this one object.
        /// </summary>
        private static readonly ConverterManager instance = new ConverterManager();
        /// <summary>
        /// Maps each supported type to the converters registered for it, at most one per
        /// cardinality. This dictionary is also the lock object for every read and write.
        /// </summary>
        private readonly Dictionary<Type, List<IPropertyTypeConverter>> typeConverters = new Dictionary<Type, List<IPropertyTypeConverter>>();
        /// <summary>
        /// Consulted first by the two default lookups under its own lock. That lock is released
        /// before typeConverters is locked, so the two locks are never held together.
        /// </summary>
        private readonly Dictionary<Type, IPropertyTypeConverter> defaultTypeConverters = new Dictionary<Type, IPropertyTypeConverter>();
        private ConverterManager() { }
        public static ConverterManager getInstance()
        {
            return instance;
        }
        public void registerConverter(IPropertyTypeConverter converter)
        {
            if (converter == null) throw new ArgumentNullException("converter");
            lock (typeConverters)
            {
                // A converter listing several types is added to each of their lists. For example,
                // FullColorConverter is filed under Color, EnumColor and LumosColor.
                foreach (Type type in converter.SupportedTypes)
                {
                    if (!typeConverters.ContainsKey(type)) typeConverters[type] = new List<IPropertyTypeConverter>();
                    foreach (IPropertyTypeConverter c in typeConverters[type])
                    {
                        foreach (Type t in c.SupportedTypes)
                        {
                            // Only the same cardinality clashes. RGBColorConverter (3 slots) and
                            // FullColorConverter (9 slots) can share Color, but a second 3-slot
                            // Color converter is rejected.
                            if (t == type && c.Cardinality == converter.Cardinality) throw new AlreadyRegisteredException("A Converter for this Type and Cardinality is already registered");
                        }
                    }
                    typeConverters[type].Add(converter);
                }
            }
        }
        public ReadOnlyCollection<Type> SupportedTypes
        {
            get
            {
                // Copies the keys under the lock, so later registrations do not change the
                // returned list.
                List<Type> ret = new List<Type>();
                lock (typeConverters)
                {
                    ret.AddRange(typeConverters.Keys);
                }
                return ret.AsReadOnly();
            }
        }
        public IPropertyTypeConverter getConverterInstance(Type t, int cardinality)
        {
            lock (typeConverters)
            {
                // An exact key ends the search. If none of its converters has the requested
                // cardinality, the result is null and base types are not tried.
                if (typeConverters.ContainsKey(t)) return typeConverters[t].FirstOrDefault(c => c.Cardinality == cardinality);

                // Otherwise each registered type that t inherits is tried recursively, and the
                // first non-null hit wins. The lock is reentrant, so the recursive call can take
                // it again.
                foreach (Type tt in typeConverters.Keys.Where(c => t.inherritsType(c)))
                {
                    IPropertyTypeConverter i = getConverterInstance(tt, cardinality);
                    if (i != null) return i;
                }
            }
            return null;
        }
        public bool hasDefaultConverter(Type t)
        {
            lock (defaultTypeConverters)
            {
                if (defaultTypeConverters.ContainsKey(t)) return true;
            }
            lock (typeConverters)
            {
                if (typeConverters.ContainsKey(t)) return true;
                return typeConverters.Keys.Any(c => t.inherritsType(c));
            }
        }
        public bool hasConverter(Type t, int cardinality)
        {
            lock (typeConverters)
            {
                if (typeConverters.ContainsKey(t)) return typeConverters[t].Any(c => c.Cardinality == cardinality);
                // Follows the same rule as getConverterInstance: an exact key without that
                // cardinality gives false.
                return typeConverters.Keys.Where(c => t.inherritsType(c)).Any(c => hasConverter(c, cardinality));
            }
        }
        public HashSet<int> getConverterCardinalities(Type t)
        {
            lock (typeConverters)
            {
                if (typeConverters.ContainsKey(t)) return typeConverters[t].Select(c => c.Cardinality).ToHashSet();
                // Unions the cardinalities found under every registered type that t inherits. If
                // there are none, the set is empty.
                return typeConverters.Keys
                    .Where(c => t.inherritsType(c))
                .SelectMany(c => getConverterCardinalities(c)).ToHashSet();
            }
        }
        public IPropertyTypeConverter getDefaultConverterInstance(Type t)
        {
            lock (defaultTypeConverters)
            {
                if (defaultTypeConverters.ContainsKey(t)) return defaultTypeConverters[t];
            }
            lock (typeConverters)
            {
                // The highest cardinality wins. For Color with converters of 3 and 9 slots, the
                // 9-slot converter is returned.
                if (typeConverters.ContainsKey(t)) return typeConverters[t].OrderByDescending(c => c.Cardinality).First();
                // For an inherited type, each base type's default is found recursively and the one
                // with the highest cardinality is returned. If no base type is registered, the
                // result is null.
                return typeConverters.Keys.Where(c => t.inherritsType(c)).Select(c => getDefaultConverterInstance(c))
                   .OrderByDescending(c => c.Cardinality).FirstOrDefault();
            }
        }
        /// <summary>
        /// Resolves naming paths under the ConverterManager mapping, reading parts from pointer on.
        /// An exhausted path yields the manager itself. Parts Cardinality, Color at pointer 0 yield
        /// the distinct cardinalities of the first registered type named Color, ignoring case.
        /// Anything else yields null.
        /// </summary>
        private object lookupConverter(string[] parts, int pointer)
        {
            if (parts.Length == pointer) return this;
            else if (parts[pointer].EqualsIgnoreCase("Cardinality") && parts.Length > pointer + 1)
            {
                String type = parts[pointer + 1];
                lock (typeConverters)
                {
                    foreach (KeyValuePair<Type, List<IPropertyTypeConverter>> c in typeConverters.Where(c => c.Key.Name.EqualsIgnoreCase(type)))
                    {
                        return c.Value.Select(x => x.Cardinality).Distinct().ToArray();
                    }
                }
            }
            return null;
        }
        #region implementation of IAssemblyListener
        Type[] IAssemblyListener.ListeningTypes
        {
            get { return new Type[] { typeof(IPropertyTypeConverter) }; }
        }
        void IAssemblyListener.scanNewType(Type t, EAssemblyType type)
        {
            // Activator.CreateInstance can only build concrete classes with a public parameterless
            // constructor, so other implementations are skipped.
            if (t.IsClass && !t.IsAbstract && t.implementsInterface(typeof(IPropertyTypeConverter)) && t.hasEmptyPublicConstructor())
            {
                try
                {
                    IPropertyTypeConverter converter = (IPropertyTypeConverter)Activator.CreateInstance(t);
                    registerConverter(converter);
                    log.Debug("Successfull registered IPropertyTypeConverter: {0}", t.Name);
                }
                catch (Exception e)
                {
                    log.Error("Error while initializing the Converter: {0}", e, t);
                }
            }
        }
        void IAssemblyListener.typeRemoved(Type t, EAssemblyType type)
        {

        }
        #endregion
        #region Manager implementation
        void IManager.initialize()
        {
            // Uses the two managers listed in ManagerDependencies.
            NamingManager.getInstance().registerMapping("ConverterManager", new LumosNamingLookup(lookupConverter));
            AssemblyManager.getInstance().registerAssemblyListener(this);
            initializeManager();
        }

        void IManager.shutdown()
        {
            shutdownManager();
            NamingManager.getInstance().deregisterMapping("ConverterManager");
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                var ret = new List<Type>();
                ret.Add(typeof(NamingManager));
                ret.Add(typeof(AssemblyManager));
                return ret.AsReadOnly();
            }
        }
        #endregion
        #region service implementation
        void IService.startService()
        {
            base.startService();
        }

        void IService.stopService()
        {
            base.stopService();
        }
        ReadOnlyCollection<Type> IService.ServiceDependencies
        {
            get
            {
                var ret = new List<Type>();
                ret.Add(typeof(AssemblyManager));
                return ret.AsReadOnly();
            }
        }
        #endregion        
    }
}
