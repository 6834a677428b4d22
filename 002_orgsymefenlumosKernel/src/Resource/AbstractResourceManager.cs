/*
 * Implements the resource manager's data-resource lookup and its registries on top of abstract
 * datastore members that a subclass supplies. A data load first passes through interceptors, which
 * may rewrite the name and the source. It then asks the registered providers in order, then a file
 * beside the program for FileBytestream, then the embedded bundles. Providers, serializers,
 * listeners and interceptors each live in their own list, which is locked while it changes and
 * copied before it is iterated. Serializers are also added and removed as the assembly scan
 * reports IResourceSerializer types.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using org.symefen.lumos.Kernel.AssemblyScan;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource.Interceptor;
using org.symefen.lumos.Kernel.Resource.Listener;
using org.symefen.lumos.Kernel.Resource.Serializer;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// The parts of the resource manager beside its datastore: providers, embedded bundles,
    /// interceptors, serializers (also found by the assembly scan) and listeners.
    /// </summary>
    public abstract class AbstractResourceManager : AbstractManagerAndService, IResourceManager, IAssemblyListener {
        /// <summary>
        /// Each list keeps registration order, which is the order lookups ask in; each list is also
        /// its own lock.
        /// </summary>
        private readonly List<IResourceProvider> providers = new List<IResourceProvider>();
        private readonly List<IResourceSerializer> serializers = new List<IResourceSerializer>();
        private readonly List<IResourceListener> listeners = new List<IResourceListener>();
        private readonly List<AbstractResourceInterceptor> interceptors = new List<AbstractResourceInterceptor>();
        /// <summary>
        /// Filled from ResourceBundles on first use by fromBundles and kept after that.
        /// </summary>
        private List<ResourceBundleBag> bundles;

        /// <summary>
        /// Embedded resources looked into when no provider has a data resource.
        /// </summary>
        protected abstract IEnumerable<ResourceBundleBag> ResourceBundles { get; }
        /// <summary>
        /// The program folder; a FileBytestream name is also looked for relative to it.
        /// </summary>
        protected abstract string StartupPath { get; }
        public abstract int FileHandleBlocksize { get; }
        public abstract string getTempResourceFilepath();

        protected abstract IFileHandle openReadFileHandle(EResourceType type, LumosResourceMetadata name);
        protected abstract IFileHandle openWriteFileHandle(EResourceType type, LumosResourceMetadata name);
        public abstract bool existsResource(EResourceType type, LumosResourceMetadata name);
        public abstract ReadOnlyCollection<LumosResourceMetadata> allResources(EResourceType type);
        public abstract LumosResource loadResource(EResourceAccess access, EResourceType type, ELoadFlags flags, LumosResourceMetadata name);
        protected abstract string saveResourceInternal(EResourceType type, LumosResource data);
        protected abstract IEnumerable<LumosDataMetadata> allResourcesInternal(EResourceDataType type);
        protected abstract IEnumerable<LumosDataMetadata> diffResourcesInternal(EResourceDataType type, bool compareContent);
        protected abstract bool saveResourceInternal(EResourceDataType type, string name, byte[] data);
        public abstract bool deleteResourceReference(EResourceDataType type, string name);

        public string getTempResourceFilename() {
            // Format "N" gives 32 hex digits without dashes, so with ".tmp" the name has 36
            // characters and no folder.
            return Guid.NewGuid().ToString("N") + ".tmp";
        }

        public IFileHandle openFileHandle(EResourceAccess access, EResourceType type, LumosResourceMetadata name) {
            // Any access with the WRITE bit opens for writing, READ_WRITE included; READ,
            // EXCLUSIVE or USER alone open for reading.
            return (access & EResourceAccess.WRITE) != 0 ? openWriteFileHandle(type, name) : openReadFileHandle(type, name);
        }

        public LumosResource loadResource(EResourceAccess access, EResourceType type, LumosResourceMetadata name) {
            return loadResource(access, type, ELoadFlags.Managed, name);
        }

        public string saveResource(EResourceType type, LumosResource data) {
            // Listeners are told only after the datastore call returns; if it throws, no listener
            // runs.
            string result = saveResourceInternal(type, data);
            LumosResourceMetadata meta = new LumosResourceMetadata(data.Name, data.Type);
            foreach (IResourceListener l in copy(listeners)) {
                // A failing listener is logged and skipped, so the others still hear of the change
                // and the result is still returned.
                try {
                    l.resourceChanged(type, meta);
                } catch (Exception e) {
                    log.Error("Error in ResourceListener {0}: {1}", e, l.GetType().Name, e.Message);
                }
            }
            return result;
        }

        public bool existsResource(EResourceDataType type, string name) {
            bool result = existsResourceInternal(type, name);
            // Interceptors see the lookup's result in registration order; the first that returns
            // true decides with its out value, and later ones aren't asked.
            foreach (AbstractResourceInterceptor i in copy(interceptors)) {
                bool intercepted;
                if (i.InterceptExistsResource(type, name, result, out intercepted)) return intercepted;
            }
            return result;
        }

        protected virtual bool existsResourceInternal(EResourceDataType type, string name) {
            // True if any provider has it or a bundle returns data for the name; the bundle check
            // doesn't look at the data type.
            return copy(providers).Any(c => c.existsResource(type, name)) || fromBundles(name) != null;
        }

        public byte[] loadResource(EResourceDataType type, string name) {
            return loadResource(type, EResourceSource.FRONTEND_THEN_BACKEND, name);
        }

        public byte[] loadResource(EResourceDataType type, EResourceSource source, string name) {
            // Only the first interceptor that claims the load rewrites the name and source; the
            // loop stops there.
            foreach (AbstractResourceInterceptor i in copy(interceptors)) {
                string newName;
                EResourceSource newSource;
                if (i.InterceptPreLoadResource(type, name, source, out newName, out newSource)) {
                    name = newName;
                    source = newSource;
                    break;
                }
            }
            return loadResourceInternal(type, source, name);
        }

        protected virtual byte[] loadResourceInternal(EResourceDataType type, EResourceSource source, string name) {
            // A null from a provider means it lacks the resource; the first non-null data wins
            // even if later providers also have it.
            foreach (IResourceProvider p in copy(providers)) {
                byte[] data = p.loadResource(type, name);
                if (data != null) return data;
            }
            // Only a relative name is joined: with StartupPath "C:\App" and name "Gobos\a.png",
            // the file "C:\App\Gobos\a.png" is read if it exists; a rooted name skips this step.
            if (type == EResourceDataType.FileBytestream && !string.IsNullOrEmpty(StartupPath) && !Path.IsPathRooted(name)) {
                string file = Path.Combine(StartupPath, name);
                if (File.Exists(file)) return File.ReadAllBytes(file);
            }
            return fromBundles(name);
        }

        public bool saveResource(EResourceDataType type, string name, byte[] data) {
            // Goes straight to the datastore: no interceptor or listener takes part for data
            // resources.
            return saveResourceInternal(type, name, data);
        }

        public ReadOnlyCollection<LumosDataMetadata> allResources(EResourceDataType type) {
            // A null answer counts as empty. Datastore entries come first; a provider's entry is
            // added only when no equal entry is already in the list.
            List<LumosDataMetadata> list = (allResourcesInternal(type) ?? Enumerable.Empty<LumosDataMetadata>()).ToList();
            foreach (IResourceProvider p in copy(providers))
                list.AddRange((p.allResources(type) ?? Enumerable.Empty<LumosDataMetadata>().ToList().AsReadOnly()).Where(c => !list.Contains(c)));
            return list.AsReadOnly();
        }

        public ReadOnlyCollection<LumosDataMetadata> diffResources(EResourceDataType type, bool compareContent) {
            return (diffResourcesInternal(type, compareContent) ?? Enumerable.Empty<LumosDataMetadata>()).ToList().AsReadOnly();
        }

        private byte[] fromBundles(string name) {
            // ResourceBundles is read once, so later changes to it aren't seen; bundles are asked
            // in order and the first non-null result is used.
            if (bundles == null) bundles = (ResourceBundles ?? Enumerable.Empty<ResourceBundleBag>()).ToList();
            return bundles.Select(c => c.GetResource(name)).FirstOrDefault(c => c != null);
        }

        public void registerResourceProvider(IResourceProvider provider) {
            lock (providers) {
                // A duplicate provider object is rejected with an exception, whereas listeners and
                // interceptors that are already present are silently ignored.
                if (providers.Contains(provider)) throw new AlreadyRegisteredException("ResourceProvider already registered: " + provider.Name);
                providers.Add(provider);
            }
        }

        public void deregisterResourceProvider(IResourceProvider provider) {
            lock (providers) providers.Remove(provider);
        }

        public void registerResourceSerializer(IResourceSerializer serializer) {
            lock (serializers) {
                // Serializers are unique by name, so a different instance with the same
                // SerializerName is rejected.
                if (serializers.Any(c => c.SerializerName == serializer.SerializerName))
                    throw new AlreadyRegisteredException("ResourceSerializer already registered: " + serializer.SerializerName);
                serializers.Add(serializer);
            }
        }

        public void deregisterResourceSerializer(IResourceSerializer serializer) {
            lock (serializers) serializers.Remove(serializer);
        }

        /// <summary>
        /// The serializer for values of the type, or null.
        /// </summary>
        public IResourceSerializer getResourceSerializer(Type type) {
            // IsAssignableFrom lets a serializer declared for a base class or interface match
            // derived types; when several match, the earliest registered wins.
            return copy(serializers).FirstOrDefault(c => c.SerializableTypes.Any(t => t.IsAssignableFrom(type)));
        }

        public IResourceSerializer getResourceSerializer(string serializerName) {
            return copy(serializers).FirstOrDefault(c => c.SerializerName == serializerName);
        }

        public void registerResourceListener(IResourceListener listener) {
            lock (listeners) if (!listeners.Contains(listener)) listeners.Add(listener);
        }

        public void deregisterResourceListener(IResourceListener listener) {
            lock (listeners) listeners.Remove(listener);
        }

        public void registerResourceInterceptor(AbstractResourceInterceptor interceptor) {
            lock (interceptors) if (!interceptors.Contains(interceptor)) interceptors.Add(interceptor);
        }

        private static List<T> copy<T>(List<T> list) {
            // Iterating the snapshot means the lock isn't held during callouts, so callbacks can
            // register or deregister without disturbing the loop.
            lock (list) return list.ToList();
        }

        Type[] IAssemblyListener.ListeningTypes {
            get { return new[] { typeof(IResourceSerializer) }; }
        }

        /// <summary>
        /// Serializers with a public empty constructor are registered when their assembly is
        /// scanned, unless one of that type is registered already.
        /// </summary>
        void IAssemblyListener.scanNewType(Type t, EAssemblyType type) {
            // GetConstructor(Type.EmptyTypes) finds only a public parameterless instance
            // constructor, which Activator.CreateInstance below needs.
            if (t.IsAbstract || t.IsInterface || t.GetConstructor(Type.EmptyTypes) == null) return;
            lock (serializers) {
                // If an instance of exactly this type is already registered, for example by hand,
                // it is kept and no second one is made.
                if (serializers.Any(c => c.GetType() == t)) return;
            }
            try {
                registerResourceSerializer((IResourceSerializer)Activator.CreateInstance(t));
            } catch (AlreadyRegisteredException e) {
                log.Debug(e.Message);
            }
        }

        void IAssemblyListener.typeRemoved(Type t, EAssemblyType type) {
            // Removes every instance whose runtime type is exactly t; instances of subclasses
            // stay.
            lock (serializers) serializers.RemoveAll(c => c.GetType() == t);
        }
    }
}
