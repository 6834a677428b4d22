/*
 * Provides the typed base for device properties: it keeps the last PropertyValue<T> accepted for
 * this property, creates new value instances bound to it, and asks the parent beam for the type,
 * the HAL metadata and the current output value. A value is set through setCurrentValue, which
 * stores it and calls afterPropertyValueSet; by default that calls invokeHAL, which pushes the
 * context to the beam, and subclasses can override the hook. Two extra parameters, autoprepare and
 * mixer mode, are added to the generic parameter mechanism, each visible or only serializable
 * depending on what the subclass allows. Disposal also disposes the sub-properties and, at debug
 * level, logs a stack trace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Resource;


namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public abstract class AbstractDeviceProperty<T> : AbstractDevicePropertyBase, IDeviceProperty where T : class, IPropertyType
    {
        private static readonly ILumosLog log = LumosLogger.getInstance("AbstractDeviceProperty");
        /// <summary>
        /// Separate logger: DisposeHook builds and writes its stack trace only when debug is
        /// enabled on this one.
        /// </summary>
        private static readonly ILumosLog disposelog = LumosLogger.getInstance("AbstractDeviceProperty_Dispose");

        /// <summary>
        /// Stays null until setCurrentValue accepts a value; until then CurrentValue hands out a
        /// fresh default instance.
        /// </summary>
        protected PropertyValue<T> actualValue = null;
        /// <summary>
        /// Stored switch only; the public AutoprepareEnabled also requires AutoprepareAllowed, so a
        /// stored true can still read as false.
        /// </summary>
        private bool _autoprepareEnabled = true;
        private readonly WriteOnce<bool> _isGlobal = new WriteOnce<bool>("IsGlobal", false, false);
        /// <summary>
        /// Stored even when HasMixerMode is false, but MixerMode then reads NONE whatever was set
        /// here.
        /// </summary>
        private EMixerMode _mixerMode = EMixerMode.NONE;

        /// <summary>
        /// Each instance passes a newly generated GUID string, together with its beam, to the base
        /// constructor.
        /// </summary>
        protected AbstractDeviceProperty(IDeviceBeam beam) : base(Guid.NewGuid().ToString(), beam)
        {
        }

        /// <summary>
        /// Finalizer path: calls Dispose with disposing set to false.
        /// </summary>
        ~AbstractDeviceProperty()
        {
            Dispose(false);
        }

        /// <summary>
        /// The new value is bound to this property, which is what setCurrentValue later checks by
        /// reference; calling this after disposal throws.
        /// </summary>
        public IPropertyValue getValueInstance()
        {
            if (IsDisposed) throw new ObjectDisposedException(_parentDeviceBackupNameForObjectDisposedException + "-" + ToString());
            return new PropertyValue<T>(this);
        }

        /// <summary>
        /// The raw value goes through the instance's Value setter, so any conversion or checking
        /// happens there.
        /// </summary>
        public IPropertyValue getValueInstance(object value)
        {
            IPropertyValue ret = getValueInstance();
            ret.Value = value;
            return ret;
        }

        public override IDeviceProperty RootDeviceProperty
        {
            get { return this; }
        }

        public virtual bool AutoprepareEnabled
        {
            get { return _autoprepareEnabled && AutoprepareAllowed; }
            private set { _autoprepareEnabled = value; }
        }

        protected virtual bool AutoprepareAllowed
        {
            get { return true; }
        }

        public virtual bool CanHideBeam
        {
            get { return false; }
        }

        public EMixerMode MixerMode
        {
            get { return HasMixerMode ? _mixerMode : EMixerMode.NONE; }
            set { _mixerMode = value; }
        }

        protected virtual bool HasMixerMode
        {
            get { return false; }
        }

        /// <summary>
        /// True only if all four hold: the property can hide the beam, the value is a
        /// PropertyValue&lt;T&gt;, it has no value filter, and the subclass check agrees; a value
        /// of another type parameter gives false.
        /// </summary>
        public bool IsHideValue(IPropertyValue value)
        {
            PropertyValue<T> v = value as PropertyValue<T>;
            return CanHideBeam && v != null && !v.HasValueFilter && IsHideValueInternal(v);
        }

        /// <summary>
        /// Subclass hook, reached only after the checks in IsHideValue have passed; the base never
        /// reports a hide value.
        /// </summary>
        protected virtual bool IsHideValueInternal(PropertyValue<T> value)
        {
            return false;
        }

        public bool IsGlobal
        {
            // Needs an attached beam whose BeamNumber is 1 as well as the stored flag; on any
            // other beam it reads false even if the flag was set to true.
            get { return ParentBeam != null && ((IGUIDeviceBeam) ParentBeam).BeamNumber == 1 && (bool) _isGlobal; }
            set { _isGlobal.Value = value; }
        }

        public HALDevicePropertyMetadata HALMetadata
        {
            get
            {
                if (IsDisposed) throw new ObjectDisposedException(_parentDeviceBackupNameForObjectDisposedException + "-" + ToString());
                // Metadata is looked up by the parent beam; without a beam this throws
                // ArgumentNullException instead of returning null.
                if (ParentBeam != null) return ParentBeam.getHalMetadata(this);
                else
                    throw new ArgumentNullException(
                        "I don't know how you got this DeviceProperty, but it is not attached to a IDeviceBeam!");
            }
        }

        public DevicePropertyID getDevicePropertyID()
        {
            // Pairs this property's ID with the parent device's ID.
            return new DevicePropertyID(ID, ((IGUIDeviceOrGroup) ParentDevice).ID);
        }

        public IPropertyValue CurrentValue
        {
            get
            {
                // The cast to Object makes this a plain reference comparison; before any value is
                // set each call returns a new instance, so callers cannot rely on getting the same
                // object twice.
                if ((Object) actualValue == null)
                {
                    return getValueInstance();
                }
                else return actualValue;
            }
        }

        /// <summary>
        /// Public entry point: always forwards the value to the HAL.
        /// </summary>
        public void setCurrentValue(HALHandleContext ctx)
        {
            setCurrentValue(ctx, true);
        }

        /// <summary>
        /// Values of another PropertyValue type are silently ignored; a matching value created for
        /// a different property throws. actualValue is stored before the hook runs, so the hook and
        /// the HAL see the new value.
        /// </summary>
        protected void setCurrentValue(HALHandleContext ctx, bool invokeHal)
        {
            if (IsDisposed) throw new ObjectDisposedException(_parentDeviceBackupNameForObjectDisposedException + "-" + ToString());
            if (ctx.PropertyValue is PropertyValue<T>)
            {
                var v = (PropertyValue<T>) ctx.PropertyValue;
                if (!ReferenceEquals(v.Property, this)) throw new InvalidOperationException();
                actualValue = v;
                afterPropertyValueSet(ctx, invokeHal);
            }
        }

        protected virtual void afterPropertyValueSet(HALHandleContext ctx, bool invokeHal)
        {
            if (invokeHal) invokeHAL(ctx);
        }

        /// <summary>
        /// Requires a parent beam; the beam receives the whole context, not only the value.
        /// </summary>
        protected void invokeHAL(HALHandleContext ctx)
        {
            ParentBeam.pushPropertyValue(ctx);
        }

        public IGUIPropertyValue CurrentGUIValue
        {
            get { return CurrentValue; }
        }

        public IGUIPropertyType MergedGUIPropertyType
        {
            get { return this.getTypeInstance(); }
        }

        public object CurrentOutputValue
        {
            get
            {
                // Fallback order: the beam's live output value first, then the stored or default
                // value's Value.
                object ret = ParentBeam.getCurrentValue(this);
                if (ret != null) return ret;
                if (CurrentValue != null) return CurrentValue.Value;
                return getValueInstance().Value;
            }
        }

        /// <summary>
        /// Virtual so subclasses can supply their own type; the base delegates to the parent beam
        /// and throws ArgumentNullException without one.
        /// </summary>
        public virtual IPropertyType getTypeInstance()
        {
            if (IsDisposed) throw new ObjectDisposedException(_parentDeviceBackupNameForObjectDisposedException + "-" + ToString());
            if (ParentBeam != null) return ParentBeam.getTypeInstance(this);
            else
                throw new ArgumentNullException(
                    "I don't know how you got this DeviceProperty, but it is not attached to a IDeviceBeam!");
        }

        public PropertyContext FilterContext
        {
            get { return getTypeInstance().FilterContext; }
        }

        /// <summary>
        /// Adds the autoprepare flag and the mixer-mode parameters built from the EMixerMode enum;
        /// each is visible only when the subclass allows it (AutoprepareAllowed, HasMixerMode) and
        /// otherwise only serializable.
        /// </summary>
        protected override IEnumerable<DevicePropertyParameter> ParametersInternal
        {
            get
            {
                return base.ParametersInternal.Append(
                    new DevicePropertyParameter(DevicePropertyParameter.PARA_AUTOPREPARE, typeof(bool),
                        AutoprepareAllowed ? EGenericParameterOptions.VISIBLE : EGenericParameterOptions.SERIALIZABLE),
                    ParameterTools.GetParameterFromEnum<EMixerMode, DevicePropertyParameter>(
                        (name, dpName, paraType, eV) =>
                        {
                            DevicePropertyParameter p = new DevicePropertyParameter(name, paraType,
                                HasMixerMode ? EGenericParameterOptions.VISIBLE : EGenericParameterOptions.SERIALIZABLE, eV);
                            p.DisplayName = dpName;
                            return p;
                        })
                );
            }
        }

        protected override object getParameterInternal(DevicePropertyParameter parameter)
        {
            if (Equals(parameter.Name, DevicePropertyParameter.PARA_AUTOPREPARE))
                return AutoprepareEnabled;
            // Mixer mode is matched by the literal name "MixerMode" and returned wrapped in a
            // value container; names not handled here fall through to the base.
            if (Equals(parameter.Name, "MixerMode")) return ParameterTools.GetValueContainer(MixerMode);
            return base.getParameterInternal(parameter);
        }

        protected override bool setParameterInternal(DevicePropertyParameter parameter, object value)
        {
            if (Equals(parameter.Name, DevicePropertyParameter.PARA_AUTOPREPARE))
            {
                // The direct cast throws for a non-bool value; testParameterInternal is the check
                // that rejects such values.
                AutoprepareEnabled = (bool) value;
                return true;
            }
            if (Equals(parameter.Name, "MixerMode"))
            {
                // Stored even when HasMixerMode is false, in which case the MixerMode getter still
                // reads NONE.
                MixerMode = value.GetValue<EMixerMode>();
                return true;
            }
            return base.setParameterInternal(parameter, value);
        }

        protected override bool testParameterInternal(DevicePropertyParameter parameter, object value)
        {
            if (Equals(parameter.Name, DevicePropertyParameter.PARA_AUTOPREPARE))
                return value is bool;
            if (Equals(parameter.Name, "MixerMode"))
                return value.HasValue<EMixerMode>();
            return base.testParameterInternal(parameter, value);
        }

        public override string ToString()
        {
            return PropertyName;
        }

        /// <summary>
        /// Order: base disposal first, then every sub-property, then the optional debug trace, and
        /// OnDisposed last, after the children are already disposed.
        /// </summary>
        protected override void DisposeHook(bool disposing)
        {
            base.DisposeHook(disposing);
            foreach (var subp in SubProperties)
            {
                subp.Dispose();
            }
            if (disposelog.IsDebugEnabled)
            {
                StackTrace s = new StackTrace(true);
                string pName = GetType().Name;
                disposelog.Debug("DeviceProperty \"{0}\" in Device \"{1}\" disposed. Trace: {2}",
                    pName, _parentDeviceBackupNameForObjectDisposedException, s);
            }
            OnDisposed();
        }

        /// <summary>
        /// The base references no project resources; subclasses override this to report theirs.
        /// </summary>
        public virtual IEnumerable<ResourceReference> ProjectReferences
        {
            get { return Enumerable.Empty<ResourceReference>(); }
        }
    }
}
