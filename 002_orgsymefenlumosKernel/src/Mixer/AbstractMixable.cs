/*
 * Base class for mixer inputs: it holds a name, an owning user, a priority, a mixer mode and an
 * optional fade level, and it ties each instance to the global mixer. The constructor asks the
 * mixer for a register timestamp bound to this instance. Disposal runs only once, whether it is
 * called directly or by the finalizer: the subclass hook runs first, then Active turns false, the
 * mixer destroys the mixable, and the Disposed handlers fire a single time before they are
 * cleared.
 */
using System;
using System.Collections.Generic;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Scene;

namespace org.symefen.lumos.Kernel.Mixer
{
    public abstract class AbstractMixable : IMixable, IDisposable
    {
        private readonly string name;
        private readonly IMixerUser user;
        private double? outputFadePercent;
        private RegisterTimestamp _ts;
        private bool registerInMixer = true;

        protected AbstractMixable(String name, IMixerUser user)
        {
            this.name = name;
            this.user = user;
            // This assignment goes through the virtual setter, so the mixer must return a
            // timestamp whose User is this instance, or construction throws.
            Timestamp = SYMEFENMixer.getNewRegisterTimestamp(this);
            Priority = 0;
            MixerMode = EMixerMode.Priority;
            SceneListTimestamp = new RealtimeTimestamp(0);
        }


        /// <summary>
        /// The finalizer passes false, so DisposeHook and destroyMixable can tell this path apart
        /// from an explicit Dispose call.
        /// </summary>
        ~AbstractMixable()
        {
            Dispose(false);
        }

        public String Name
        {
            get { return name; }
        }

        public IMixerUser User
        {
            get { return user; }
        }

        public double? OutputFadePercent
        {
            get { return outputFadePercent; }
            set
            {
                if (value == null)
                    outputFadePercent = null;
                else
                    outputFadePercent = value.Value.Limit(0, 1);
            }
        }

        public virtual RegisterTimestamp Timestamp
        {
            get { return _ts; }
            // A timestamp made for a different mixable is rejected, and the current value stays in
            // place.
            set
            {
                if (value.User != this)
                    throw new ArgumentException("Timestamp was not created for this IMixable");
                _ts = value;
            }
        }

        public abstract bool HasValues { get; }
        public long Priority { get; set; }

        public virtual IRealtimeTimestamp SceneListTimestamp { get; set; }


        public bool ForceOutput { get; set; }

        public bool Active
        {
            get { return registerInMixer; }
        }

        public abstract List<IPropertyValue> getMixedPropertyValues();

        public EMixerMode MixerMode { get; set; }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void DisposeHook(bool disposing) { }

        private void Dispose(bool disposing)
        {
            // Because of this guard, any later call to Dispose does nothing and cannot raise
            // Disposed a second time.
            if (IsDisposed)
                return;

            DisposeHook(disposing);

            // This is cleared before the mixer call, so Active already reads false while the mixer
            // tears the mixable down.
            registerInMixer = false;

            ((IMixerHidden)SYMEFENMixer.getInstance()).destroyMixable(this, disposing);

            IsDisposed = true;
            
            Disposed?.Invoke(this, EventArgs.Empty);
            // Dropping the handlers means the event can never reach its subscribers again after it
            // has fired once.
            Disposed = null;
        }

        public event EventHandler Disposed;
    }
}
