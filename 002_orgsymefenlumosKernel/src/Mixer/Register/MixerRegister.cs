using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.PropertyValue.Dimm;
using org.symefen.lumos.Kernel.PropertyValue.Fade;
using org.symefen.lumos.Kernel.Scene.Fade;

namespace org.symefen.lumos.Kernel.Mixer.Register
{
    /// <summary>
    /// A register of the mixer: the processables pushed into it (fades, scene stacks, the
    /// programmer...) run on the scene fade ticker and set property values here; the mixer takes
    /// the values set since its last run (or, without UseHasValues, all of them on every run).
    /// With UseIntensity the values of intensity properties are scaled by the product of the
    /// intensity callbacks (grand master, scene list master...) and the device's intensity (group
    /// masters). Its Priority decides against other registers: the higher one wins. A property
    /// keeps every value set under its own value ID (a scene list's older scene and the next one
    /// fading in), the newer faded over the older as the mixer does between registers.
    /// </summary>
    public class MixerRegister : AbstractMixable, IMixerRegister
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(MixerRegister));

        private readonly object _lock = new object();
        private readonly Dictionary<DevicePropertyID, RegisterMixerObject> _values = new Dictionary<DevicePropertyID, RegisterMixerObject>();
        /// <summary>
        /// Which processable set each property, to remove its values with it.
        /// </summary>
        private readonly Dictionary<DevicePropertyID, IProcessable> _owners = new Dictionary<DevicePropertyID, IProcessable>();
        private readonly HashSet<DevicePropertyID> _pending = new HashSet<DevicePropertyID>();
        private readonly HashSet<DevicePropertyID> _setIDs = new HashSet<DevicePropertyID>();
        private readonly List<IProcessable> _processables = new List<IProcessable>();
        private readonly Dictionary<string, Func<double>> _intensityCallbacks = new Dictionary<string, Func<double>>();
        private readonly Dictionary<Type, IPropertyValueDimmer> _dimmers = new Dictionary<Type, IPropertyValueDimmer>();
        private readonly Dictionary<Type, IPropertyValueFader> _faders = new Dictionary<Type, IPropertyValueFader>();

        public MixerRegister(string name, IMixerUser user) : base(name, user)
        {
            UseHasValues = true;
        }

        public bool UseIntensity { get; set; }

        public bool UseHasValues { get; set; }

        /// <summary>
        /// While blocked the register hands nothing to the mixer.
        /// </summary>
        public bool Blocked { get; set; }

        /// <summary>
        /// The product of all intensity callbacks, within 0..1.
        /// </summary>
        public double Intensity
        {
            get
            {
                Func<double>[] callbacks;
                lock (_intensityCallbacks) callbacks = _intensityCallbacks.Values.ToArray();
                double intensity = 1;
                foreach (Func<double> c in callbacks)
                {
                    try
                    {
                        intensity *= c();
                    }
                    catch (Exception e)
                    {
                        log.Warn("Intensity callback of register {0} failed: {1}", Name, e.Message);
                    }
                }
                return Math.Max(0, Math.Min(1, intensity));
            }
        }

        public void AddIntensityCallback(string id, Func<double> callback)
        {
            lock (_intensityCallbacks) _intensityCallbacks[id] = callback;
        }

        public override bool HasValues
        {
            get
            {
                if (Blocked) return false;
                lock (_lock) return UseHasValues ? _pending.Count > 0 : _values.Count > 0;
            }
        }

        public override List<IPropertyValue> getMixedPropertyValues()
        {
            List<IPropertyValue> result;
            lock (_lock)
            {
                IEnumerable<DevicePropertyID> ids = UseHasValues ? _pending : (IEnumerable<DevicePropertyID>)_values.Keys;
                result = ids.Where(_values.ContainsKey).Select(c => Mix(_values[c])).ToList();
                _pending.Clear();
            }
            if (!UseIntensity) return result;
            double intensity = Intensity;
            for (int i = 0; i < result.Count; i++)
            {
                IPropertyValue v = result[i];
                if (v.Property == null || v.Property.PropertyType != EPropertyType.INT) continue;
                double factor = intensity * (v.Property.ParentDevice?.Intensity ?? 1);
                if (factor > 0.9999 && factor < 1.0001) continue;
                IPropertyValueDimmer dimmer = DimmerFor(v.Value);
                if (dimmer != null) result[i] = dimmer.Dimm(v, factor);
            }
            return result;
        }

        /// <summary>
        /// From the oldest value up, each value still fading in is faded over the mix below it, as
        /// AbstractMixerObject does (RegisterMixerObject.getMixedValue would also scale
        /// intensities, which getMixedPropertyValues does only under UseIntensity).
        /// </summary>
        private IPropertyValue Mix(RegisterMixerObject values)
        {
            IPropertyValue mixed = null;
            double mixedFade = 0;
            foreach (IPropertyValue v in values.getActiveValues().Reverse())
            {
                IPropertyValueFader fader = mixed == null || v.FadePercent >= 1 ? null : FaderFor(v.Value);
                if (fader == null)
                {
                    mixed = v;
                    mixedFade = v.FadePercent.Value;
                    continue;
                }
                mixed = fader.fade(mixed, v, mixedFade, v.FadePercent.Value);
                if (!mixed.FadePercent.HasValue) mixed.FadePercent = 1.0;
                mixedFade = 1.0;
            }
            return mixed;
        }

        private IPropertyValueFader FaderFor(object value)
        {
            if (value == null) return null;
            lock (_faders)
            {
                IPropertyValueFader f;
                if (!_faders.TryGetValue(value.GetType(), out f))
                    _faders[value.GetType()] = f = FaderFactory.CreateFader(value.GetType());
                return f;
            }
        }

        private IPropertyValueDimmer DimmerFor(object value)
        {
            if (value == null) return null;
            lock (_dimmers)
            {
                IPropertyValueDimmer d;
                if (!_dimmers.TryGetValue(value.GetType(), out d))
                    _dimmers[value.GetType()] = d = DimmerFactory.CreateDimmer(value.GetType());
                return d;
            }
        }

        #region values

        /// <summary>
        /// Starts the processable on this register and lets the scene fade ticker run it.
        /// </summary>
        public void pushProcessableValue(IProcessable value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            lock (_lock)
            {
                if (!_processables.Contains(value)) _processables.Add(value);
            }
            value.start(this);
            SceneFadeTicker.getInstance().register(value);
        }

        public void propertyValueSet(IProcessable value, DevicePropertyID id)
        {
            lock (_lock) _owners[id] = value;
        }

        /// <summary>
        /// Stops the processable and withdraws the values it set.
        /// </summary>
        public bool removeProcessableValue(IProcessable value)
        {
            bool known;
            List<DevicePropertyID> ids;
            lock (_lock)
            {
                known = _processables.Remove(value);
                ids = _owners.Where(c => ReferenceEquals(c.Value, value)).Select(c => c.Key).ToList();
            }
            SceneFadeTicker.getInstance().deregister(value);
            foreach (DevicePropertyID id in ids)
                removePropertyValues(id, value);
            return known || ids.Count > 0;
        }

        /// <summary>
        /// Withdraws the value of the property if the source set it and it is the value with that
        /// ID.
        /// </summary>
        public bool removePropertyValue(DevicePropertyID id, IProcessable source, long valueId)
        {
            lock (_lock)
            {
                RegisterMixerObject v;
                if (!_values.TryGetValue(id, out v) || !v.getActiveValues().Any(c => c.ID == valueId)) return false;
                IProcessable owner;
                if (_owners.TryGetValue(id, out owner) && !ReferenceEquals(owner, source)) return false;
                v.removePropertyValue(this, valueId);
                if (v.HasActiveValues())
                {
                    _pending.Add(id);
                    return true;
                }
            }
            return RemoveValue(id);
        }

        public bool removePropertyValues(DevicePropertyID id, IProcessable source)
        {
            lock (_lock)
            {
                IProcessable owner;
                if (_owners.TryGetValue(id, out owner) && !ReferenceEquals(owner, source)) return false;
                if (!_values.ContainsKey(id)) return false;
            }
            return RemoveValue(id);
        }

        private bool RemoveValue(DevicePropertyID id)
        {
            lock (_lock)
            {
                _values.Remove(id);
                _owners.Remove(id);
                _pending.Remove(id);
            }
            SYMEFENMixer.getInstance().removePropertyValue(id, this);
            return true;
        }

        public void setPropertyValue(IPropertyValue value)
        {
            if (value == null || value.Property == null) return;
            DevicePropertyID id = value.Property.getDevicePropertyID();
            lock (_lock)
            {
                RegisterMixerObject values;
                if (!_values.TryGetValue(id, out values)) _values[id] = values = new RegisterMixerObject(value.Property);
                values.pushPropertyValue(value, this);
                _pending.Add(id);
                _setIDs.Add(id);
            }
        }

        public IEnumerable<IPropertyValue> ActiveValues
        {
            get { lock (_lock) return _values.Values.SelectMany(c => c.getActiveValues()).ToList(); }
        }

        public IEnumerable<DevicePropertyID> SetIDs
        {
            get { lock (_lock) return _setIDs.ToList(); }
        }

        public void resetSetIDs()
        {
            lock (_lock) _setIDs.Clear();
        }

        #endregion

        protected override void DisposeHook(bool disposing)
        {
            List<IProcessable> processables;
            lock (_lock)
            {
                processables = _processables.ToList();
                _processables.Clear();
            }
            foreach (IProcessable p in processables)
                SceneFadeTicker.getInstance().deregister(p);
        }

        public override string ToString()
        {
            return "MixerRegister: " + Name + " (Priority " + Priority + ")";
        }
    }
}
