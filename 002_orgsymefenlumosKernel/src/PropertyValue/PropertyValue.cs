/*
 * Holds the value a device property is set to, and computes the value that is actually handed to a
 * mixer register. The value is kept in one of several forms: a fanned value, a parameter string, a
 * fanned parameter, or the property type instance's own value. An ordered list of filters, each
 * optionally tied to a sub-property context, is applied on top when output is computed. During
 * output, start resets per-run state, then setOutputTime resolves parameters and filters through
 * getPropertyValue and passes the result to the register. Cloning, equality and saving or loading
 * each carry the value form, grouping settings and filters together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using Lumos.GUI.UICustomization;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.PropertyValue.Filter;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Fanning.Parameter;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.PropertyValue
{
    /// <summary>
    /// Fade and delay timing is fixed at zero here and cannot be set. Only the value, its grouping
    /// settings and its filters vary between instances.
    /// </summary>
    public sealed class PropertyValue<TType> : LumosRemoteObject, IPropertyValue where TType : class, IPropertyType
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(IPropertyValue));

        /// <summary>
        /// The typed property type instance holds the plain value and is cloned for every copy, so
        /// copies never share it.
        /// </summary>
        private readonly TType propType;
        private readonly AbstractDeviceProperty<TType> prop;
        /// <summary>
        /// List order is the order in which filters are applied in getPropertyValue.
        /// </summary>
        private readonly List<IPropertyValueFilter> filter = new List<IPropertyValueFilter>();
        /// <summary>
        /// Only filters added with a SubPropertyContext get an entry here. Filters without one fall
        /// back to the property's FilterContext when cloned.
        /// </summary>
        private readonly Dictionary<IPropertyValueFilter, SubPropertyContext> _subPropertyContext = new Dictionary<IPropertyValueFilter, SubPropertyContext>();
        private IFannedValue fannedValue;
        private string parameterValue;
        private FannedParameter fannedParameterValue;
        /// <summary>
        /// Starts at 1 and can never drop below 1, because the setter ignores non-positive values.
        /// </summary>
        private int fanningGroupSize = 1;
        /// <summary>
        /// Set by start so that only the first setOutputTime call of a run notifies the register
        /// through propertyValueSet.
        /// </summary>
        private bool firstOutput = true;
        private readonly long id;

        public PropertyValue(AbstractDeviceProperty<TType> prop) : this(prop, OutputValueIDGenerator.GetID())
        {
        }

        private PropertyValue(AbstractDeviceProperty<TType> prop, IPropertyType propertyType) : this(prop, OutputValueIDGenerator.GetID(), propertyType)
        {
        }

        private PropertyValue(AbstractDeviceProperty<TType> prop, long id) : this(prop, id, prop.getTypeInstance())
        {
        }

        /// <summary>
        /// All constructors end here. A null type instance raises ArgumentNullException, and any
        /// other instance that is not a TType raises WrongValueTypeException.
        /// </summary>
        private PropertyValue(AbstractDeviceProperty<TType> prop, long id, IPropertyType propertyType)
        {
            this.id = id;
            this.prop = prop;
            GUIGroupHandling = EPropertyValueGroupHandling.Undefined;
            if (propertyType is TType) propType = (TType)propertyType;
            else
            {
                if (propertyType == null)
                    throw new ArgumentNullException("propertyType", "No IPropertyType Instance was created by Handlers for Property: " + prop.ToString());
                throw new WrongValueTypeException("The Handler of the Property " + prop.ToString() + " doesn't return the rigth PropertyType Instance: " + propertyType.ToString());
            }
        }

        public long ID => id;
        public double? FadePercent { get; set; }

        public bool IsReadOnly => false;
        /// <summary>
        /// Reads true only if every filter is tagged, which includes the case of no filters at all.
        /// Writing the property sets the tag on every filter.
        /// </summary>
        public bool SavedTag { get {return ValueFilter.All(c => c.SavedTag);} set { foreach (var c in ValueFilter) c.SavedTag = value;} }
        public object Value
        {
            get
            {
                lock (this)
                {
                    // The getter checks fannedValue first, then parameterValue, then the plain
                    // type value. A fannedParameterValue alone is never returned here.
                    if (fannedValue != null) return fannedValue;
                    if (parameterValue != null) return parameterValue;
                    return Type.Value;
                }
            }
            set
            {
                lock (this)
                {
                    try
                    {
                        // The checks run in order: a fanned value or container that the manager
                        // can convert, then a string recognised as a parameter, then a
                        // FannedParameter, and otherwise the value is handed to the type instance.
                        // Any exception is logged and swallowed, so a rejected value leaves the
                        // previous state in place.
                        if ((value is IFannedValue
                             || value is IFannedValueContainer)
                            && FannedValueManager.getInstance().canConvertToValueInstance(value))
                        {
                            // On this path parameterValue and fannedParameterValue are cleared,
                            // so fannedValue is the active source.
                            fannedValue = FannedValueManager.getInstance().convertToValueInstance(value);
                            parameterValue = null;
                            fannedParameterValue = null;
                            return;
                        }
                        var v = value as string;
                        if (v != null && LumosTools.IsParameter(v))
                        {
                            parameterValue = v;
                            fannedValue = null;
                            fannedParameterValue = null;
                            return;
                        }
                        // A fanned parameter clears fannedValue but leaves parameterValue as it
                        // was.
                        if (value is FannedParameter)
                        {
                            fannedParameterValue = (FannedParameter)value;
                            fannedValue = null;
                            return;
                        }
                        // A plain value clears all three alternative forms, so the getter falls
                        // through to Type.Value.
                        Type.Value = value;
                        fannedValue = null;
                        parameterValue = null;
                        fannedParameterValue = null;
                    }
                    catch (Exception e)
                    {
                        PropertyValue<TType>.log.Error(string.Empty, e);
                    }
                }
            }
        }

        public bool IsDynamicValue { get; set; }

        public object GUIValue {
            get {
                var value = Value;
                // Values the fanning manager can wrap are shown to the GUI as a container of the
                // NORMAL UI type. Everything else is returned unchanged.
                if (FannedValueManager.getInstance().canConvertToContainerInstance(value)) return FannedValueManager.getInstance().convertToContainerInstance(value, EUiValueType.NORMAL);
                else return value;
            }
        }

        public EPropertyValueGroupHandling GUIGroupHandling { get; set; }

        public int GUIFanningGroupSize
        {
            get { return fanningGroupSize; }
            set { if (value > 0) fanningGroupSize = value; }
        }

        public string SourceEntryID { get; set; }

        /// <summary>
        /// The timing members below always report zero, false or null. Their setters throw
        /// NotSupportedException.
        /// </summary>
        public long FadeTime { get => 0; set => throw new NotSupportedException(); }

        public long FadeDownTime { get => 0; set => throw new NotSupportedException(); }

        public long? FadeTime2 { get => null; set => throw new NotSupportedException(); }

        public long DelayTime { get => 0; set => throw new NotSupportedException(); }

        public long DelayDownTime { get => 0; set => throw new NotSupportedException(); }

        public long? DelayTime2 { get => 0; set => throw new NotSupportedException(); }

        public bool FadeDown { get => false; set => throw new NotSupportedException(); }

        public long GetDelayTime() => 0;

        public long GetDelayDownTime() => 0;

        public long GetFadeTime() => 0;

        public long GetFadeDownTime() => 0;

        public IDeviceProperty Property => prop;

        public IGUIDeviceProperty GUIProperty => Property;

        public HALTimestamp Timestamp { get; set; }

        public bool HasValueFilter => filter.Count > 0;

        public bool HasParameterValue => parameterValue != null || fannedParameterValue != null;

        public ReadOnlyCollection<IPropertyValueFilter> ValueFilter => filter.AsReadOnly();

        public ReadOnlyCollection<GUIAttachableContext> GUIValueAttachables
        {
            get
            {
                var ret = new List<GUIAttachableContext>();
                foreach (var f in ValueFilter)
                {
                    // Adapter filters are expanded into the attachables they contain, each
                    // labelled with the adapter's own sub-property context name. Plain filters use
                    // this value's context map.
                    var el = f as IPropertyValueFilterAdapter;
                    if (el != null)
                    {
                        foreach (var e in el)
                        {
                            var ctx = el.GetSubPropertyContext(e);
                            ret.Add(new GUIAttachableContext(e, ctx == null ? null : ctx.Name));
                        }
                    }
                    else
                    {
                        var ctx = GetSubPropertyContext(f);
                        ret.Add(new GUIAttachableContext(f, ctx == null ? null : ctx.Name));
                    }
                }
                return ret.AsReadOnly();
            }
        }

        public IPropertyType Type => propType;

        public IGUIPropertyType GUIType => Type;

        /// <summary>
        /// A disposed property yields NONE, and the register is not touched. The FadePercent of the
        /// resolved value is normalised: when it is null, it becomes 1 when fading in and 0 when
        /// fading out; when it is set and fading out, it is inverted, so 0.3 becomes 0.7.
        /// </summary>
        public EOutputResult setOutputTime(long timeInMsAbs, double delayPercent, double fadePercent, bool fadeIn, IMixerRegister register, IProcessable fader)
        {
            if (Property.IsDisposed) return EOutputResult.NONE;
            IPropertyValue val = getPropertyValue(timeInMsAbs);
            if (val.FadePercent == null) val.FadePercent = fadeIn ? 1 : 0;
            else if (!fadeIn) val.FadePercent = 1 - val.FadePercent;
            register.setPropertyValue(val);

            if (firstOutput)
            {
                register.propertyValueSet(fader, Property.getDevicePropertyID());
                firstOutput = false;
            }
            // CONTINUE_OUTPUT asks for further calls whenever the result can change over time: an
            // INT property on a register using intensity, any filter, or any parameter value.
            if ((register.UseIntensity && Property.PropertyType == EPropertyType.INT) || HasValueFilter || HasParameterValue)
                return EOutputResult.VALUE_SET | EOutputResult.CONTINUE_OUTPUT;
            return EOutputResult.VALUE_SET;
        }

        public void start(FadeableContext context, RegisterTimestamp timestamp, ulong halTimestampOffset)
        {
            // Timestamp is replaced by the result of applying the register timestamp and offset to
            // the current one.
            Timestamp = Timestamp.setRegisterTimestampAndOffset(timestamp, halTimestampOffset);
            firstOutput = true;
        }

        /// <summary>
        /// Returns a value that is never this instance. A resolved parameter or any filter produces
        /// a new object, flagged IsDynamicValue; otherwise a base clone is returned.
        /// </summary>
        public IPropertyValue getPropertyValue(long timeInMsAbs)
        {
            var ret = (IPropertyValue) this;
            if (HasParameterValue)
            {
                // A fanned parameter is asked for its "Hz" value first. Only when that yields
                // nothing is the parameter string looked up through ParameterManager.
                object valObj = fannedParameterValue?.GetFannedValue("Hz");
                if (valObj == null)
                {
                    var parameterInstance =
                        ParameterManager.getInstance().GetParameterInstance(parameterValue, true);
                    var parameterValueInstance = parameterInstance?.GetValue("");
                    valObj = parameterValueInstance;
                }

                if (valObj != null)
                {
                    // The resolved parameter value goes into a base clone, so this instance keeps
                    // its parameter reference for later calls.
                    ret = baseClone();
                    ret.Value = valObj;
                }
            }
            var subValueFilter = ValueFilter;
            // Each filter receives the previous filter's output. With two filters A and B, the
            // result is B applied to A applied to the value.
            for (var i = 0; i < subValueFilter.Count; i = i + 1)
                ret = subValueFilter[i].doFilter(ret);
            if (LumosTools.EqualsReferential(ret, this)) ret = ret.baseClone();
            else ret.IsDynamicValue = true;
            return ret;
        }

        public IPropertyValue getPropertyValue()
        {
            return this;
        }

        public PropertyValueID getPropertyValueID()
        {
            return new PropertyValueID(Property.getDevicePropertyID(), ID);
        }

        IOutputValue IOutputValue.clone()
        {
            // Copying through IOutputValue gives the copy a fresh ID and its own clones of every
            // filter.
            return deepClone(true);
        }

        /// <summary>
        /// Shares the same filter instances with the copy and keeps the same ID. deepClone clones
        /// each filter instead.
        /// </summary>
        public IPropertyValue flatClone()
        {
            var ret = clone(false);
            foreach (var f in ValueFilter)
            {
                SubPropertyContext subPropertyContext;
                if(_subPropertyContext.TryGetValue(f, out subPropertyContext))
                    ret.addValueFilter(f, subPropertyContext, true);
                else
                    ret.addValueFilter(f, ret.Property.FilterContext, true);
            }

            return ret;
        }

        public IPropertyValue baseClone()
        {
            return clone(false);
        }

        public IPropertyValue deepClone()
        {
            return deepClone(false);
        }

        private IPropertyValue deepClone(bool newId)
        {
            var ret = clone(newId);
            foreach (var f in ValueFilter)
            {
                SubPropertyContext subPropertyContext;
                if (_subPropertyContext.TryGetValue(f, out subPropertyContext))
                    ret.addValueFilter((IPropertyValueFilter)f.clone(), subPropertyContext, true);
                else
                    ret.addValueFilter((IPropertyValueFilter)f.clone(), ret.Property.FilterContext, true);
            }
            
            return ret;
        }

        /// <summary>
        /// Copies value forms, grouping settings and timestamp, but no filters; callers add filters
        /// afterwards. Without newId the copy keeps this ID, so getPropertyValueID matches the
        /// original.
        /// </summary>
        private PropertyValue<TType> clone(bool newId)
        {
            PropertyValue<TType> ret;
            if (newId)
            {
                ret = new PropertyValue<TType>(prop, propType.clone());
            }
            else
            {
                ret = new PropertyValue<TType>(prop, id, propType.clone());
            }

            ret.fannedValue = fannedValue;
            ret.parameterValue = parameterValue;
            ret.fannedParameterValue = fannedParameterValue;
            ret.GUIFanningGroupSize = GUIFanningGroupSize;
            ret.GUIGroupHandling = GUIGroupHandling;
            ret.Timestamp = Timestamp;
            return ret;
        }

        public bool Equals(IPropertyValue val)
        {
            if (val == null) return false;
            // Equality compares timing, grouping, GUI value and filter count first. Only if those
            // match does it compare the attachables and then the flattened parameter values of all
            // attachables.
            var ret = val.DelayTime == DelayTime
                      && val.FadeTime == FadeTime
                      && val.GUIFanningGroupSize == GUIFanningGroupSize
                      && val.GUIGroupHandling == GUIGroupHandling
                      && Equals(val.GUIValue, GUIValue)
                      && val.ValueFilter.Count == ValueFilter.Count;
            if (ret)
            {
                ret = val.GUIValueAttachables.EqualsContent(GUIValueAttachables);
                if (ret) ret = val.GUIValueAttachables.SelectMany(c => c.Attachable.Parameters.Select(c.Attachable.getParameter)).EqualsContent(GUIValueAttachables.SelectMany(c => c.Attachable.Parameters.Select(c.Attachable.getParameter)));
            }
            return ret;
        }

        public int CompareTo(IPropertyValue val)
        {
            // A null argument sorts below this value. Otherwise ordering is delegated to the
            // property types.
            if (val == null) return 1;
            return Type.CompareTo(val.Type);
        }

        public bool addValueFilter(IPropertyValueFilter filter)
        {
            return addValueFilter(filter, Property.FilterContext, false);
        }

        public bool addValueFilter(IPropertyValueFilter filter, SubPropertyContext ctx)
        {
            return addValueFilter(filter, ctx, false);
        }

        /// <summary>
        /// A filter already in the list is rejected with false, and its context is left unchanged.
        /// onLoadOrClone tells the filter whether it is being restored rather than newly attached.
        /// </summary>
        private bool addValueFilter(IPropertyValueFilter filter, PropertyContext ctx, bool onLoadOrClone)
        {
            if (!this.filter.Contains(filter))
            {
                this.filter.Add(filter);
                if (ctx is SubPropertyContext) _subPropertyContext[filter] = (SubPropertyContext) ctx;
                filter.setUsingPropertyContext(ctx, onLoadOrClone);
                return true;
            }
            return false;
        }

        public bool removeValueFilter(IPropertyValueFilter filter)
        {
            // The context entry is dropped whether or not the filter was in the list.
            _subPropertyContext.Remove(filter);
            return this.filter.Remove(filter);
        }

        private SubPropertyContext GetSubPropertyContext(IPropertyValueFilter filter)
        {
            if (filter == null) return null;
            SubPropertyContext subPropertyContext;
            if (!_subPropertyContext.TryGetValue(filter, out subPropertyContext)) return null;
            return subPropertyContext;
        }

        public override string ToString()
        {
            if (Value == null) return "null";
            return Value.ToString();
        }

        public bool Dirty { get; private set; }

        void ILumosSaveable.loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            // ValueType is required, while GroupHandling and FanningGroupSize are optional and
            // keep their current values when absent. "Normal" loads the Value child into the type
            // instance, "Fanned" assigns the stored fanned value through the Value setter, and any
            // other ValueType fails.
            if (!item.hasValue<string>("ValueType")) throw ItemLoadException.UnableToLoad("ValueType", "PropertyValue");
            if (item.hasValue<EPropertyValueGroupHandling>("GroupHandling")) GUIGroupHandling = item.getValue<EPropertyValueGroupHandling>("GroupHandling");
            if (item.hasValue<int>("FanningGroupSize")) GUIFanningGroupSize = item.getValue<int>("FanningGroupSize");
            string valueType = item.getValue<string>("ValueType");
            switch (valueType)
            {
                case "Normal":
                    if (item.GetChild("Value") == null) throw ItemLoadException.UnableToLoad("Value", "PropertyValue");
                    break;
                case "Fanned":
                    if (!item.hasValue<IFannedValue>("Value")) throw ItemLoadException.UnableToLoad("Value", "PropertyValue");
                    break;
                default:
                    throw new ItemLoadException(LumosLIB.Tools.I18n.Translatable._("Unknown ValueType in PropertyValue: {0}", valueType));
            }
            
            if(valueType == "Normal") Type.loadFromManagedTree(item.GetChild("Value"), context);
            else Value = item.getValue<IFannedValue>("Value");

            // Each Filter child is rebuilt by AttachableManager and must be an
            // IPropertyValueFilter. Its saved FilterContext is used when present, and the
            // property's FilterContext otherwise.
            foreach (var it in item.GetChildren("Filter"))
            {
                PropertyContext ctx;
                if (it.hasValue<SubPropertyContext>("FilterContext")) ctx = it.getValue<SubPropertyContext>("FilterContext");
                else ctx = Property.FilterContext;

                var obj = AttachableManager.getInstance().createSavedInstance(it, context);
                var filterObj = obj as IPropertyValueFilter;
                if (filterObj != null) addValueFilter(filterObj, ctx, true);
                else throw ItemLoadException.UnableToLoad("Filter", "PropertyValue");
            }
        }

        void ILumosSaveable.saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            // The Value child is added in both branches. It stays empty when the value is stored
            // as fanned.
            ManagedTreeItem it = new ManagedTreeItem("Value");
            item.setValue<EPropertyValueGroupHandling>("GroupHandling", GUIGroupHandling);
            item.setValue<int>("FanningGroupSize", GUIFanningGroupSize);
            if (Value is IFannedValue)
            {
                item.setValue<string>("ValueType", "Fanned");
                item.setValue<object>("Value", Value);
            }
            else {
                item.setValue<string>("ValueType", "Normal");
                Type.saveToManagedTree(it, context);
            }
            item.AddChild(it);

            foreach (var val in ValueFilter)
            {
                ManagedTreeItem fil = new ManagedTreeItem("Filter");
                val.saveToManagedTree(fil, context);
                // A context is written only for filters that have a sub-property context, matching
                // the fallback used when loading.
                if (_subPropertyContext.ContainsKey(val)) fil.setValue<SubPropertyContext>("FilterContext", _subPropertyContext[val]);
                item.AddChild(fil);
            }
        }
    }
}
