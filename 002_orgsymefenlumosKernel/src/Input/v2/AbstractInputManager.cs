/*
 * Holds three registries (input sources, sinks and input class providers), each a list with its
 * own lock. Registering checks for the ID and adds the item under one lock. The subclass hook then
 * runs outside the lock. Unregistering finds the object by Contains, runs the hook while the item
 * is still listed, then removes it and by default disposes it. Readers get copies, so they never
 * see the lists change under them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Input.v2.Bank;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// Keeps the registered input sources, sinks and input class providers; IDs are unique per
    /// kind. The hooks run after a registration and before a removal.
    /// </summary>
    public abstract class AbstractInputManager : AbstractManagerAndService, IGUIInputManager
    {
        private readonly List<IInputSource> _sources = new List<IInputSource>();
        private readonly List<IInputSink> _sinks = new List<IInputSink>();
        private readonly List<IInputClassProvider> _inputClassProviders = new List<IInputClassProvider>();

        public abstract IEnumerable<NodeMetadata> AvailableNodes { get; }

        public abstract IEnumerable<IGUIBank> RegisteredBanks { get; }

        public IEnumerable<IInputSource> RegisteredSources
        {
            get
            {
                // Returns a copy taken under the lock, so callers can iterate while sources are
                // registered or removed.
                lock (_sources) return _sources.ToList().AsReadOnly();
            }
        }

        public IEnumerable<IInputSink> RegisteredSinks
        {
            get
            {
                lock (_sinks) return _sinks.ToList().AsReadOnly();
            }
        }

        public IEnumerable<IInputClassProvider> RegisteredInputClassProviders
        {
            get
            {
                lock (_inputClassProviders) return _inputClassProviders.ToList().AsReadOnly();
            }
        }

        public IInputSource GetSource(string id)
        {
            // Gives null when no source has that ID.
            lock (_sources) return _sources.FirstOrDefault(c => c.ID == id);
        }

        public IInputSink GetSink(string id)
        {
            lock (_sinks) return _sinks.FirstOrDefault(c => c.ID == id);
        }

        /// <summary>
        /// Returns false when a source with that ID is already registered.
        /// </summary>
        public virtual bool RegisterSource(IInputSource source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            lock (_sources)
            {
                // The ID check and the add share one lock, so two calls with the same ID cannot
                // both be added.
                if (_sources.Any(c => c.ID == source.ID)) return false;
                _sources.Add(source);
            }
            OnSourceRegistering(source);
            return true;
        }

        public virtual bool UnregisterSource(IInputSource source, bool dispose = true)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            lock (_sources)
            {
                // The source is found by Contains, not by ID as in RegisterSource, so a different
                // object with the same ID is not removed.
                if (!_sources.Contains(source)) return false;
            }
            // The hook runs outside the lock while the source can still be found by GetSource.
            OnSourceRemoving(source);
            lock (_sources)
            {
                _sources.Remove(source);
            }
            // dispose is true by default, so a caller that goes on using the source must pass
            // false.
            if (dispose) source.Dispose();
            return true;
        }

        public virtual bool RegisterSink(IInputSink sink)
        {
            if (sink == null) throw new ArgumentNullException(nameof(sink));
            lock (_sinks)
            {
                if (_sinks.Any(c => c.ID == sink.ID)) return false;
                _sinks.Add(sink);
            }
            // The sink is already listed and the lock is released when the hook runs.
            OnSinkRegistering(sink);
            return true;
        }

        public virtual bool UnregisterSink(IInputSink sink, bool dispose = true)
        {
            if (sink == null) throw new ArgumentNullException(nameof(sink));
            lock (_sinks)
            {
                if (!_sinks.Contains(sink)) return false;
            }
            OnSinkRemoving(sink);
            lock (_sinks)
            {
                _sinks.Remove(sink);
            }
            // As for sources, the sink is disposed unless the caller passes false.
            if (dispose) sink.Dispose();
            return true;
        }

        public bool RegisterInputClassProvider(IInputClassProvider provider)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            lock (_inputClassProviders)
            {
                // Providers have no hook, and this class offers no way to unregister them.
                if (_inputClassProviders.Any(c => c.ID == provider.ID)) return false;
                _inputClassProviders.Add(provider);
                return true;
            }
        }

        protected virtual void OnSourceRegistering(IInputSource src)
        {
        }

        protected virtual void OnSourceRemoving(IInputSource src)
        {
        }

        protected virtual void OnSinkRegistering(IInputSink sink)
        {
        }

        protected virtual void OnSinkRemoving(IInputSink sink)
        {
        }
    }
}
