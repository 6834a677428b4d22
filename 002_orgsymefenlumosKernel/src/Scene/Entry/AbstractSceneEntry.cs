/*
 * Models one entry of a scene: a device group, one device property and a property value, with
 * optional fade and delay timings and per-device overrides of both. getFannedNumericValues and
 * getFannedPropertyValue spread ("fan") a value across the group's usable device properties in
 * slots of GUIFanningGroupSize properties each. insertOutputValues combines the fanned values with
 * the timings from ResolveFannedTimings and writes fade- and delay-wrapped output values into a
 * dictionary shared with other entries. When the entry has no Fade or Delay of its own,
 * getMaxTimes uses the entry container's values instead. loadFromManagedTree and saveToManagedTree
 * persist the entry, and subclasses can switch off parts of that through the SaveAndLoad flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using Lumos.GUI.UICustomization;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.PropertyValue.Filter;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene.Delay;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.Scene.Fade.Curve;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Fanning.Parameter;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.SceneList.ValuesStack;

using LumosRemoteObject = LumosLIB.Kernel.LumosRemoteObject;

namespace org.symefen.lumos.Kernel.Scene.Entry
{
    /// <summary>
    /// Base for concrete scene entries. A subclass must supply CreateClonedInstance for copy, and
    /// may override PropertyValue, Delay, Fade, DeviceGroup, IsValid and the SaveAndLoad flags.
    /// </summary>
    public abstract class AbstractSceneEntry
        : LumosRemoteObject, ISceneEntry
    {
        /// <summary>
        /// One logger shared by all instances, used for read-only and disposed value warnings and
        /// for fatal timing mismatches.
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (AbstractSceneEntry));

        /// <summary>
        /// Fixed at construction. It forms the last part of FQN and is stamped as SourceEntryID on
        /// every output value this entry produces.
        /// </summary>
        private readonly string id;
        /// <summary>
        /// Per-device delay overrides, keyed by device ID string. In ResolveFannedTimings they
        /// replace the fanned entry delay for every property of that device. Writes go through
        /// SetDeviceDelay, which locks this dictionary.
        /// </summary>
        private readonly Dictionary<string, long> _deviceDelay = new Dictionary<string, long>();
        /// <summary>
        /// Per-device fade overrides, keyed by device ID string; used the same way as _deviceDelay,
        /// with writes going through SetDeviceFade under a lock on this dictionary.
        /// </summary>
        private readonly Dictionary<string, long> _deviceFade = new Dictionary<string, long>();
        /// <summary>
        /// The entry's own half of SavedTag; the getter also requires the property value's flag.
        /// </summary>
        private bool savedTag;

        /// <summary>
        /// Entry-level fanned delay. When it is null, getFannedDelay and getFannedDelayDown fall
        /// back to the container, and ResolveFannedTimings leaves the entry delay unset unless a
        /// device override supplies one.
        /// </summary>
        private IFannedValue _delay;

        /// <summary>
        /// Entry-level fanned fade, with the same fallback rules as _delay, applied to fade and
        /// fade-down.
        /// </summary>
        private IFannedValue _fade;
        private readonly ESceneEntryType _type;
        private bool dirty;


        private IFadeCurve _fadeCurve;
        private IPropertyValue _propertyValue;

        /// <summary>
        /// Every entry starts with a LinearCurve. Setting FadeCurve here calls OnEntryChanged,
        /// which does nothing yet because EntryContainer is still null.
        /// </summary>
        protected AbstractSceneEntry(string id, ESceneEntryType type)
        {
            this.id = id;
            _type = type;
            FadeCurve = new LinearCurve();
        }

        /// <summary>
        /// Runs the base class's Dispose(false), which ends in DisposeHook below.
        /// </summary>
        ~AbstractSceneEntry()
        {
            Dispose(false);
        }

        #region ISceneEntry

        public string ID => id;

        /// <summary>
        /// Builds the container's FQN plus "/SceneEntry/" plus ID; for a container FQN "A" and ID
        /// "7" this gives "A/SceneEntry/7". It throws when the entry is not attached to a
        /// container, so it must not be read before EntryContainer is set.
        /// </summary>
        public string FQN
        {
            get
            {
                if (EntryContainer != null)
                    return EntryContainer.FQN + "/SceneEntry/" + ID;
                throw new ArgumentNullException(
                    "I don't know how you got this SceneEntry, but it is not located in a IEntryContainer!");
            }
        }

        public ESceneEntryType Type => _type;

        #endregion

        #region IGUISceneEntry

        public object Tag { get; set; }
        public int EntryIndex { get; set; }

        public bool Dirty
        {
            get { return dirty; }

            protected set { dirty = true; }
        }

        /// <summary>
        /// The getter is true only when both the entry flag and PropertyValue.SavedTag are true, so
        /// it needs a non-null PropertyValue. The setter leaves a read-only property value
        /// untouched, so that value keeps its own flag.
        /// </summary>
        public bool SavedTag
        {
            get { return savedTag && PropertyValue.SavedTag; }
            set
            {
                savedTag = value;
                if (!PropertyValue.IsReadOnly) PropertyValue.SavedTag = value;
            }
        }

        public virtual IDeviceGroup DeviceGroup { get; set; }

        public IGUIDeviceGroup GUIDeviceGroup => DeviceGroup;

        /// <summary>
        /// Each assignment notifies the container through OnEntryChanged, and the curve is passed
        /// to every FadeDecorator built in insertOutputValues.
        /// </summary>
        public IFadeCurve FadeCurve
        {
            get { return _fadeCurve; }

            set
            {
                _fadeCurve = value;
                OnEntryChanged();
            }
        }

        /// <summary>
        /// Derived from the property value by casting it to IOutputValue. The result is null when
        /// PropertyValue is null, and the cast throws when the value is not an IOutputValue.
        /// </summary>
        public IDeviceProperty DeviceProperty => ((IOutputValue) PropertyValue)?.Property;

        public virtual IGUIDeviceProperty GUIDeviceProperty => DeviceProperty;

        /// <summary>
        /// The base class never reports a preset; subclasses that hold presets override this.
        /// </summary>
        public virtual bool containsPreset(Kernel.Scene.Preset.IPreset preset)
        {
            return false;
        }

        public virtual bool IsValid => true;

        /// <summary>
        /// The setter always stores the value. For a read-only value, or one whose property is
        /// already disposed, it only logs a warning with a stack trace. The disposed check casts to
        /// IOutputValue, so a non-null value must implement it.
        /// </summary>
        public virtual IPropertyValue PropertyValue
        {
            get { return _propertyValue; }

            set
            {
                _propertyValue = value;
                if (_propertyValue != null)
                {
                    if (_propertyValue.IsReadOnly)
                        log.Warn("ReadOnlyPropertyValue set: {0}", new StackTrace(true));

                    // Reading .Property through the cast relies on every assigned value being an
                    // IOutputValue, the same assumption DeviceProperty makes.
                    if (((IOutputValue) _propertyValue).Property.IsDisposed)
                        log.Warn("Disposed DeviceProperty set: {0}, {1}", ((IOutputValue) _propertyValue).Property.Name,
                            new StackTrace(true));
                }
            }
        }

        public IGUIPropertyValue GUIPropertyValue => PropertyValue;

        /// <summary>
        /// The base class has no preset type; preset-based subclasses override this.
        /// </summary>
        public virtual Kernel.Scene.Preset.EPresetType? GUIPresetType => null;

        /// <summary>
        /// Set by the owning container. FQN, OnEntryChanged and the timing fallbacks all depend on
        /// it being non-null.
        /// </summary>
        public IEntryContainer EntryContainer { get; set; }

        /// <summary>
        /// Each assignment notifies the container. A null delay makes getFannedDelay use the
        /// container's delay instead.
        /// </summary>
        public virtual IFannedValue Delay
        {
            get { return _delay; }

            set
            {
                _delay = value;
                OnEntryChanged();
            }
        }

        /// <summary>
        /// The getter rebuilds a NumericFannedValue from only the first operator plus the value
        /// array. The setter creates the IFannedValue through FannedValueManager, assigns Delay,
        /// which notifies the container, and then raises PropertyChanged with the GUI value.
        /// </summary>
        public NumericFannedValue GUIDelay
        {
            get
            {
                if (Delay != null)
                {
                    var values = Delay.ToObjectArray();
                    return NumericFannedValue.FromOperatorAndValues(Delay.Operators[0], values);
                }

                return null;
            }
            set
            {
                if (value == null)
                    Delay = null;
                else
                    Delay = FannedValueManager.getInstance()
                        .getValueInstance(value.Operator, value.FanningValues);
                OnPropertyChanged(new PropertyChangedEventArgs("GUIDelay", value));
            }
        }

        /// <summary>
        /// The per-device delay overrides exposed for reading; ResolveFannedTimings and
        /// saveToManagedTree read them here.
        /// </summary>
        public IReadOnlyDictionary<string, long> GUIDeviceDelay => _deviceDelay.AsReadOnly();

        /// <summary>
        /// A null delay removes the device's override, and a non-null one adds or replaces it. It
        /// returns whether anything changed and raises PropertyChanged only then; for example,
        /// setting device "d1" to 200 twice returns true and then false. The event is raised while
        /// the lock is held.
        /// </summary>
        public bool SetDeviceDelay(string deviceID, long? delay)
        {
            if (deviceID == null) throw new ArgumentNullException("deviceID");

            lock (_deviceDelay)
            {
                var changed = false;
                if (delay.HasValue)
                {
                    if (!_deviceDelay.ContainsKey(deviceID) || _deviceDelay[deviceID] != delay.Value)
                    {
                        _deviceDelay[deviceID] = delay.Value;
                        changed = true;
                    }
                }
                else
                {
                    changed = _deviceDelay.Remove(deviceID);
                }

                if (changed)
                    OnPropertyChanged(new PropertyChangedEventArgs("GUIDeviceDelay", GUIDeviceDelay));

                return changed;
            }
        }

        /// <summary>
        /// Prefers the entry's own Delay and otherwise uses the container's. It returns null when
        /// both are absent, which getMaxTimes treats as a fatal state.
        /// </summary>
        private Dictionary<DevicePropertyID, long> getFannedDelay(bool includeDisabledDevices)
        {
            if (Delay != null)
                return getFannedNumericValues(Delay, includeDisabledDevices);
            return EntryContainer != null
                ? getFannedNumericValues(EntryContainer.Delay, includeDisabledDevices)
                : null;
        }

        /// <summary>
        /// An entry-level Delay is used for the down direction too. Only without one does the
        /// container's separate DelayDown apply.
        /// </summary>
        private Dictionary<DevicePropertyID, long> getFannedDelayDown(bool includeDisabledDevices)
        {
            if (Delay != null)
                return getFannedNumericValues(Delay, includeDisabledDevices);
            return EntryContainer != null
                ? getFannedNumericValues(EntryContainer.DelayDown, includeDisabledDevices)
                : null;
        }

        #endregion

        #region ILumosSceneEntry

        /// <summary>
        /// Each assignment notifies the container. A null fade makes getFannedFade and
        /// getFannedFadeDown use the container's values.
        /// </summary>
        public virtual IFannedValue Fade
        {
            get { return _fade; }

            set
            {
                _fade = value;
                OnEntryChanged();
            }
        }

        /// <summary>
        /// The counterpart of GUIDelay for Fade: the getter uses only the first operator, and the
        /// setter builds the value through FannedValueManager and raises PropertyChanged after Fade
        /// is assigned.
        /// </summary>
        public NumericFannedValue GUIFade
        {
            get
            {
                if (Fade != null)
                {
                    var values = Fade.ToObjectArray();
                    return NumericFannedValue.FromOperatorAndValues(Fade.Operators[0], values);
                }

                return null;
            }
            set
            {
                if (value == null)
                    Fade = null;
                else
                    Fade = FannedValueManager.getInstance()
                        .getValueInstance(value.Operator, value.FanningValues);
                OnPropertyChanged(new PropertyChangedEventArgs("GUIFade", value));
            }
        }

        /// <summary>
        /// The per-device fade overrides exposed for reading; ResolveFannedTimings and
        /// saveToManagedTree read them here.
        /// </summary>
        public IReadOnlyDictionary<string, long> GUIDeviceFade => _deviceFade.AsReadOnly();

        /// <summary>
        /// Prefers the entry's own Fade and otherwise uses the container's. It returns null when
        /// both are absent, which getMaxTimes treats as a fatal state.
        /// </summary>
        private Dictionary<DevicePropertyID, long> getFannedFade(bool includeDisabledDevices)
        {
            if (Fade != null)
                return getFannedNumericValues(Fade, includeDisabledDevices);
            return EntryContainer != null
                ? getFannedNumericValues(EntryContainer.Fade, includeDisabledDevices)
                : null;
        }


        /// <summary>
        /// Same contract as SetDeviceDelay: null removes the override, a repeated equal value
        /// returns false, and PropertyChanged fires only on change, inside the lock.
        /// </summary>
        public bool SetDeviceFade(string deviceID, long? fade)
        {
            if (deviceID == null) throw new ArgumentNullException("deviceID");

            lock (_deviceFade)
            {
                var changed = false;
                if (fade.HasValue)
                {
                    if (!_deviceFade.ContainsKey(deviceID) || _deviceFade[deviceID] != fade.Value)
                    {
                        _deviceFade[deviceID] = fade.Value;
                        changed = true;
                    }
                }
                else
                {
                    changed = _deviceFade.Remove(deviceID);
                }

                if (changed)
                    OnPropertyChanged(new PropertyChangedEventArgs("GUIDeviceFade", GUIDeviceFade));
                return changed;
            }
        }

        /// <summary>
        /// An entry-level Fade is used for fade-down as well. Only without one does the container's
        /// FadeDown apply.
        /// </summary>
        private Dictionary<DevicePropertyID, long> getFannedFadeDown(bool includeDisabledDevices)
        {
            if (Fade != null)
                return getFannedNumericValues(Fade, includeDisabledDevices);
            return EntryContainer != null
                ? getFannedNumericValues(EntryContainer.FadeDown, includeDisabledDevices)
                : null;
        }

        /// <summary>
        /// Maps each usable property to a whole number taken from v, or 0 when v is null.
        /// Properties fall into slots of GUIFanningGroupSize, which must be positive because it is
        /// an integer divisor. Any handling other than the three listed gives an empty map. When a
        /// property occurs in several collections, the last assignment wins.
        /// </summary>
        private Dictionary<DevicePropertyID, long> getFannedNumericValues(IFannedValue v, bool includeDisabledDevices)
        {
            var result = new Dictionary<DevicePropertyID, long>();

            if (PropertyValue.GUIGroupHandling == EPropertyValueGroupHandling.INDIVIDUAL ||
                PropertyValue.GUIGroupHandling == EPropertyValueGroupHandling.GROUP_DUPLICATES)
                foreach (
                    var devGroup in GetUsableProperties(false, includeDisabledDevices).Where(c => c.Count > 0))
                {
                    // In per-property modes the fan is sized per collection. With 5 properties and
                    // group size 2, c is 3: properties 0 and 1 take slot 0, properties 2 and 3
                    // take slot 1, and property 4 takes slot 2.
                    var c = (int) Math.Ceiling((double) devGroup.Count/PropertyValue.GUIFanningGroupSize);
                    // Without a fanned value, every property gets the single value 0. The modulo
                    // below also wraps when v returns fewer values than requested.
                    var fv = (v != null && c > 0) ? v.getFannedValues(c) : new object[] {0};
                    var i = 0;
                    foreach (var p in devGroup)
                    {
                        var index = (i/PropertyValue.GUIFanningGroupSize)%fv.Length;
                        result[p.getDevicePropertyID()] = Convert.ToInt64(fv[index]);
                        i++;
                    }
                }
            else if (PropertyValue.GUIGroupHandling == EPropertyValueGroupHandling.WHOLE_GROUP)
            {
                // In WHOLE_GROUP each collection holds one device's matching properties, so slots
                // count devices, not properties, and all properties of a device share one value.
                var propList =
                    GetUsableProperties(false, includeDisabledDevices).Where(c => c.Count > 0).ToList();
                // With 4 device collections and group size 2, groupCount is 2: devices 0 and 1
                // take value 0, and devices 2 and 3 take value 1.
                var groupCount =
                    (int)Math.Ceiling(propList.Count / (double)PropertyValue.GUIFanningGroupSize);
                var fv = (v != null && groupCount > 0) ? v.getFannedValues(groupCount) : new object[] { 0 };
                var i = 0;

                foreach (var propsGroup in propList)
                {
                    var index = (i / PropertyValue.GUIFanningGroupSize) % fv.Length;
                    var value = Convert.ToInt64(fv[index]);

                    foreach (var p in propsGroup) result[p.getDevicePropertyID()] = value;
                    i++;
                }
            }

            return result;
        }

        /// <summary>
        /// A lazy iterator that reads GUIGroupHandling when it is enumerated. The device-based
        /// modes yield one collection per device in the group, filtered to properties matching
        /// DeviceProperty. INDIVIDUAL, the default case, yields one collection with all of this
        /// entry's usable properties.
        /// </summary>
        private IEnumerable<ReadOnlyCollection<IDeviceProperty>> GetUsableProperties(bool includeDuplicates,
            bool includeDisabledDevices)
        {
            switch (PropertyValue.GUIGroupHandling)
            {
                case EPropertyValueGroupHandling.GROUP_DUPLICATES:
                case EPropertyValueGroupHandling.WHOLE_GROUP:
                    foreach (var p in DeviceGroupTools.GetDevicesFromGroup(DeviceGroup, includeDuplicates))
                        yield return p.Right.GetUsableDeviceProperties(DeviceProperty, includeDisabledDevices);

                    break;
                default:
                    yield return this.GetUsableDeviceProperties(includeDisabledDevices);
                    break;
            }
        }

        /// <summary>
        /// The usable properties for this entry, found through the GetUsableDeviceProperties
        /// extension with its default arguments.
        /// </summary>
        public ReadOnlyCollection<IDeviceProperty> UsableDeviceProperties => this.GetUsableDeviceProperties();

        /// <summary>
        /// Builds one property-value instance for each usable property, keyed by DevicePropertyID,
        /// with the entry's value filters attached. Filters are resolved only for a non-null
        /// timestamp at or above zero, so CanInsertOutputValues, which passes null, gets values
        /// without filters. Slot rules match getFannedNumericValues.
        /// </summary>
        public Dictionary<DevicePropertyID, IPropertyValue> getFannedPropertyValue(IRealtimeTimestamp realTimestamp,
            bool includeDisabledDevices = false)
        {
            var result = new Dictionary<DevicePropertyID, IPropertyValue>();

            var groupFilters = PropertyValue.ValueFilter;

            if (PropertyValue.GUIGroupHandling == EPropertyValueGroupHandling.INDIVIDUAL ||
                PropertyValue.GUIGroupHandling == EPropertyValueGroupHandling.GROUP_DUPLICATES)
            {
                foreach (
                    var propList in
                        GetUsableProperties(false, includeDisabledDevices).Where(c => c.Count > 0))
                {
                    // Slot count for this collection, as in getFannedNumericValues:
                    // ceil(properties / group size).
                    var count = (int) Math.Ceiling(propList.Count/(double) PropertyValue.GUIFanningGroupSize);
                    if (count == 0)
                        continue;

                    bool haveParameterValues;
                    // haveParameterValues tells the loop below whether propValues holds one
                    // FannedParameter or plain per-slot values.
                    var propValues = GetPropValues(count, out haveParameterValues);

                    var filters = new List<Pair<PropertyContext, IPropertyValueFilter[]>>();
                    if (realTimestamp != null && realTimestamp.TimestampMilliseconds >= 0)
                    {
                        // get filters
                        for (var i = 0; i < groupFilters.Count; i++)
                        {
                            var filter = groupFilters[i];
                            filter.Timestamp = realTimestamp;
                            filter.setUsingContext(new UsingContextMetadata(propList.Count, i,
                                PropertyValue.GUIFanningGroupSize));
                            var fannedFilters = filter.getFannedChildrenBlock(count);
                            filters.Add(Pair.Create(filter.UsingPropertyContext, fannedFilters));
                        }
                    }

                    for (var i = 0; i < propList.Count; i++)
                    {
                        var realProp = propList[i];
                        var index = i/PropertyValue.GUIFanningGroupSize;

                        IPropertyValue prop;
                        // Plain values are chosen by slot modulo their count, so a single
                        // non-fanned value reaches every property. Parameter values instead take
                        // child number index of the one FannedParameter.
                        if (!haveParameterValues)
                            prop = realProp.getValueInstance(propValues[index%propValues.Length]);
                        else
                        {
                            prop = realProp.getValueInstance();
                            prop.Value = (propValues[0] as FannedParameter).GetChild(index);
                        }

                        // Each filter block adds the filter for this property's slot, wrapping by
                        // modulo. A SubPropertyContext attaches it to that sub-property; any other
                        // context attaches it to the whole value.
                        foreach (var filter in filters)
                        {
                            var filterVal = filter.Right;
                            var sbContext = filter.Left as SubPropertyContext;
                            if (sbContext != null)
                            {
                                prop.addValueFilter(filterVal[index%filterVal.Length], sbContext);
                            }
                            else
                            {
                                prop.addValueFilter(filterVal[index%filterVal.Length]);
                            }
                        }

                        // When a property also appears in a later collection, the later instance
                        // replaces this one.
                        result[realProp.getDevicePropertyID()] = prop;
                    }
                }
            }
            else if (PropertyValue.GUIGroupHandling == EPropertyValueGroupHandling.WHOLE_GROUP)
            {
                // Duplicates are included here, so one device property can arrive in several
                // device collections. The branch below keeps the first value for it and merges
                // later filters into it.
                var propList =
                    GetUsableProperties(true, includeDisabledDevices).Where(c => c.Count > 0).ToList();
                // Slots count device collections; this is the same figure as groupCount in
                // getFannedNumericValues.
                var count = (int) Math.Ceiling(propList.Count/(double) PropertyValue.GUIFanningGroupSize);
                if (count > 0)
                {
                    bool haveParameterValues;
                    var propValues = GetPropValues(count, out haveParameterValues);

                    var filters = new List<Pair<PropertyContext, IPropertyValueFilter[]>>();
                    if (realTimestamp != null && realTimestamp.TimestampMilliseconds >= 0)
                    {
                        // get filters
                        for (var i = 0; i < groupFilters.Count; i++)
                        {
                            var filter = groupFilters[i];
                            filter.Timestamp = realTimestamp;
                            filter.setUsingContext(new UsingContextMetadata(propList.Count, i,
                                PropertyValue.GUIFanningGroupSize));
                            var fannedFilters = filter.getFannedChildrenBlock(count);
                            filters.Add(Pair.Create(filter.UsingPropertyContext, fannedFilters));
                        }
                    }

                    for (var i = 0; i < propList.Count; i++)
                    {
                        var realPropList = propList[i];
                        var index = i/PropertyValue.GUIFanningGroupSize;

                        foreach (var realProp in realPropList)
                        {
                            // Already present means this property came from an earlier device
                            // collection. Its first value is kept, and only filters marked
                            // Mergeable are added to it.
                            var mergeFiltersOnly = result.ContainsKey(realProp.getDevicePropertyID());
                            IPropertyValue prop;
                            if (mergeFiltersOnly)
                                prop = result[realProp.getDevicePropertyID()];
                            else if (!haveParameterValues)
                                prop = realProp.getValueInstance(propValues[index%propValues.Length]);
                            else
                            {
                                prop = realProp.getValueInstance();
                                prop.Value = (propValues[0] as FannedParameter).GetChild(index);
                            }

                            // add filters
                            foreach (
                                var filter in filters.Select(f =>
                                        new {
                                            Filter = f.Right[index%f.Right.Length],
                                            Context = f.Left as SubPropertyContext
                                        })
                                    .Where(c => c.Filter != null)
                                    .Where(c => !mergeFiltersOnly || c.Filter.Mergeable))
                            {
                                if (filter.Context != null)
                                {
                                    prop.addValueFilter(filter.Filter, filter.Context);
                                }
                                else
                                {
                                    prop.addValueFilter(filter.Filter);
                                }
                            }

                            // Only a newly created value is stored; a merged one is already in the
                            // result and was changed in place.
                            if (!mergeFiltersOnly)
                                result[realProp.getDevicePropertyID()] = prop;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the values the slots draw from. If a fanned value holds any parameter entry, the
        /// result is one FannedParameter built from a plain-text container copy of it, and
        /// haveParameterValues is true. A fanned value without parameters gives
        /// getFannedValues(count). Any other value gives a one-element array, which every slot
        /// shares.
        /// </summary>
        private object[] GetPropValues(int count, out bool haveParameterValues)
        {
            haveParameterValues = false;
            object[] result;
            if (PropertyValue.Value is IFannedValue)
            {
                var fannedValue = (IFannedValue) PropertyValue.Value;
                if (fannedValue.ToObjectArray().Any(LumosTools.IsParameter))
                {
                    result = new object[]
                    {
                        new FannedParameter(
                            FannedValueManager.getInstance()
                                .convertToContainerInstance(fannedValue, EUiValueType.PLAIN_TEXT), count)
                    };
                    haveParameterValues = true;
                }
                else
                    result = fannedValue.getFannedValues(count);
            }
            else
                result = new[] {PropertyValue.Value};
            return result;
        }

        /// <summary>
        /// Raises PropertyChanged if anyone subscribes. The GUIDelay/GUIFade setters and
        /// SetDeviceDelay/SetDeviceFade call it.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, args);
        }

        public event PropertyChangedEvent PropertyChanged;

        /// <summary>
        /// Tells the owning container that this entry changed. It does nothing when detached, as
        /// during construction.
        /// </summary>
        protected virtual void OnEntryChanged()
        {
            if (EntryContainer != null)
                EntryContainer.informEntryChanged(this);
        }

        public event EventHandler Disposed;

        /// <summary>
        /// Subscribers are removed before the base teardown, so no PropertyChanged fires during
        /// disposal. Disposed handlers are still called afterwards.
        /// </summary>
        protected override void DisposeHook(bool disposing)
        {
            PropertyChanged = null;

            base.DisposeHook(disposing);
            if (Disposed != null)
                Disposed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Computes, over all usable properties, the longest delay plus fade (up or down), the
        /// longest delay, the longest fade, and the earliest delay before a nonzero fade begins.
        /// Each of the four maps must exist and cover the same property IDs; otherwise it throws
        /// KernelPanicException. With no properties, every result is 0.
        /// </summary>
        public void getMaxTimes(out long maxTime, out long fadeStart, out long maxDelay, out long maxFade,
            bool includeDisabledDevices = false)
        {
            var fadeTimes = getFannedFade(includeDisabledDevices);
            var delayTimes = getFannedDelay(includeDisabledDevices);
            var fadeDownTimes = getFannedFadeDown(includeDisabledDevices);
            var delayDownTimes = getFannedDelayDown(includeDisabledDevices);

            // A null map means neither the entry nor a container provides that timing.
            if (fadeTimes == null) throw new KernelPanicException();
            if (fadeDownTimes == null) throw new KernelPanicException();
            if (delayTimes == null) throw new KernelPanicException();
            if (delayDownTimes == null) throw new KernelPanicException();

            long longestTime = 0, longestDelay = 0, longestFade = 0, earliestFadeStart = long.MaxValue;

            if (fadeTimes.Count != delayTimes.Count ||
                fadeTimes.Count != fadeDownTimes.Count ||
                fadeTimes.Count != delayDownTimes.Count)
            {
                log.Fatal("Delay and Fade have different Sizes in getMaxTimes!");
                throw new KernelPanicException("Delay and Fade have different Sizes in getMaxTimes!");
            }

            foreach (var fade in fadeTimes)
            {
                if (!delayTimes.ContainsKey(fade.Key) ||
                    !fadeDownTimes.ContainsKey(fade.Key) ||
                    !delayDownTimes.ContainsKey(fade.Key))
                {
                    log.Fatal("Delay and Fade have different Keys in getMaxTimes!");
                    throw new KernelPanicException("Delay and Fade have different Keys in getMaxTimes!");
                }

                // Example: fade 500 and delay 200 give 700; fade-down 300 and delay-down 600 give
                // 900, so longestTime is 900.
                longestTime = Math.Max(longestTime, fade.Value + delayTimes[fade.Key]);
                longestTime = Math.Max(longestTime, fadeDownTimes[fade.Key] + delayDownTimes[fade.Key]);
                longestDelay = Math.Max(longestDelay, delayTimes[fade.Key]);
                longestDelay = Math.Max(longestDelay, delayDownTimes[fade.Key]);
                longestFade = Math.Max(longestFade, fadeTimes[fade.Key]);
                longestFade = Math.Max(longestFade, fadeDownTimes[fade.Key]);
                // Only properties that really fade count toward fadeStart. For example, if
                // property A has fade 0 and delay 100 and property B has fade 500 and delay 300,
                // fadeStart is 300.
                if (fade.Value > 0)
                    earliestFadeStart = Math.Min(earliestFadeStart, delayTimes[fade.Key]);
                if (fadeDownTimes[fade.Key] > 0)
                    earliestFadeStart = Math.Min(earliestFadeStart, delayDownTimes[fade.Key]);
            }

            maxTime = longestTime;
            maxDelay = longestDelay;
            maxFade = longestFade;

            // No property fades at all, so the start is reported as 0 rather than long.MaxValue.
            if (earliestFadeStart == long.MaxValue)
                earliestFadeStart = 0;
            fadeStart = earliestFadeStart;
        }

        /// <summary>
        /// The entry's total running time, which is just maxTime from getMaxTimes.
        /// </summary>
        public long getSumTime(bool includeDisabledDevices = false)
        {
            long fadeStart, maxDelay, maxFade;
            long maxTime;
            getMaxTimes(out maxTime, out fadeStart, out maxDelay, out maxFade, includeDisabledDevices);
            return maxTime;
        }

        /// <summary>
        /// Claims property IDs in the shared set: it adds each usable ID not already present and
        /// returns true if it added at least one. An entry that runs later therefore sees those IDs
        /// as taken. It returns false without touching the set when there are no usable properties
        /// or no fanned values.
        /// </summary>
        public virtual bool CanInsertOutputValues(HashSet<DevicePropertyID> values)
        {
            var usableProps = UsableDeviceProperties;
            if (usableProps.Count == 0)
                return false;
            // A null timestamp skips filter resolution, since only the presence of values matters
            // here.
            var fannedValue = getFannedPropertyValue(null);
            if (fannedValue == null || fannedValue.Count == 0)
                return false;
            uint result = 0;
            foreach (var prop in usableProps)
            {
                var id = prop.getDevicePropertyID();
                if (values.Contains(id))
                    continue;
                values.Add(id);
                result++;
            }

            return result != 0;
        }

        /// <summary>
        /// Adds one output value per usable property whose ID is not yet in values, so values
        /// already present win over this entry. It returns how many it added. Each value gets the
        /// timestamp, is wrapped in a FadeDecorator inside a DelayDecorator, and is tagged with
        /// this entry's ID.
        /// </summary>
        public virtual uint insertOutputValues(Dictionary<DevicePropertyID, IOutputValue> values,
            HALTimestamp timestamp, OutputValuesContext context)
        {
            var usableProps = UsableDeviceProperties;
            if (usableProps.Count == 0)
                return 0;
            Dictionary<DevicePropertyID, IPropertyValue> fannedValue = null;
            try
            {
                // The filter timestamp from the context lets time-dependent filters be resolved
                // for this output pass.
                fannedValue = getFannedPropertyValue(context.FilterTimestamp);
            }
            catch (Exception ex)
            {
                log.Error("Error when getting fanned property values: {0}", ex, ex.Message);
            }
            if (fannedValue.Empty())
                return 0;

            // Starts with an empty map, so ResolveFannedTimings fills timings for every usable
            // property.
            var fannedTimings = new Dictionary<DevicePropertyID, EntryFadeDelayTimings>();
            ResolveFannedTimings(fannedTimings, context);

            uint result = 0;

            foreach (var prop in usableProps)
            {
                var id = prop.getDevicePropertyID();
                if (values.ContainsKey(id))
                    continue;
                // Both this lookup and the timing lookup below require an entry for every usable
                // property ID. Otherwise the dictionary indexer throws KeyNotFoundException.
                var val = fannedValue[id];
                val.Timestamp = timestamp;

                var timing = fannedTimings[id];

                // Delay is the outer wrapper and fade the inner one. Each decorator gets the
                // container timings for up and down plus the entry's own timing, which may be
                // null.
                IOutputValue output = new DelayDecorator(
                    new FadeDecorator(val, timing.ContextTimings.Fade.Value, timing.ContextTimings.FadeDown.Value, timing.EntryTimings.Fade, FadeCurve),
                    timing.ContextTimings.Delay.Value, timing.ContextTimings.DelayDown.Value, timing.EntryTimings.Delay);
                output.SourceEntryID = ID;
                values[id] = output;
                result++;
            }

            return result;
        }

        /// <summary>
        /// Fills timings for usable properties not already in the map. Container values come from
        /// the context, and the entry's values come from its own Fade and Delay. A device override
        /// replaces the entry value for every property of that device. For example, with no entry
        /// Delay and an override d1=250, d1's properties get entry delay 250 and all others get
        /// null. Entry timings use one value for both up and down.
        /// </summary>
        public virtual void ResolveFannedTimings(Dictionary<DevicePropertyID, EntryFadeDelayTimings> timings,
            OutputValuesContext context, bool includeDisabledDevices = false)
        {
            var usableProps = this.GetUsableDeviceProperties(includeDisabledDevices);
            if (usableProps.Count == 0)
                return;

            // Container timings are fanned with this entry's slot rules, so every usable property
            // is expected to have a key in each map.
            var contextFade = getFannedNumericValues(context.ContainerFade, includeDisabledDevices);
            var contextFadeDown = getFannedNumericValues(context.ContainerFadeDown, includeDisabledDevices);
            var entryFade = Fade != null ? getFannedNumericValues(Fade, includeDisabledDevices) : null;
            var contextDelay = getFannedNumericValues(context.ContainerDelay, includeDisabledDevices);
            var contextDelayDown = getFannedNumericValues(context.ContainerDelayDown, includeDisabledDevices);
            var entryDelay = Delay != null ? getFannedNumericValues(Delay, includeDisabledDevices) : null;
            var deviceDelay = GUIDeviceDelay;
            var deviceFade = GUIDeviceFade;

            foreach (var prop in usableProps)
            {
                var pId = prop.getDevicePropertyID();
                if (timings.ContainsKey(pId))
                    continue;

                var cFade = Convert.ToInt64(contextFade[pId]);
                var cFadeDown = Convert.ToInt64(contextFadeDown[pId]);
                var cDelay = Convert.ToInt64(contextDelay[pId]);
                var cDelayDown = Convert.ToInt64(contextDelayDown[pId]);
                long? eDelay = entryDelay == null ? (long?) null : Convert.ToInt64(entryDelay[pId]);
                long? eFade = entryFade == null ? (long?) null : Convert.ToInt64(entryFade[pId]);

                if (deviceDelay.ContainsKey(pId.DeviceID))
                    eDelay = deviceDelay[pId.DeviceID];
                if (deviceFade.ContainsKey(pId.DeviceID))
                    eFade = deviceFade[pId.DeviceID];

                timings[pId] = new EntryFadeDelayTimings(
                    new FadeDelayTimings(cFade, cFadeDown, cDelay, cDelayDown),
                    new FadeDelayTimings(eFade, eFade, eDelay, eDelay));
            }
        }

        #endregion

        #region IProjectFileResourceUser

        /// <summary>
        /// Reads timings first, then device overrides, then the group, and then the property. The
        /// property is looked up inside the group, so the group must be loaded first. The property
        /// value is created from the found property. Absent optional keys leave the current values
        /// unchanged.
        /// </summary>
        public virtual void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            if (item.hasValue<IFannedValue>("Delay"))
                Delay = item.getValue<IFannedValue>("Delay");
            if (item.hasValue<IFannedValue>("Fade"))
                Fade = item.getValue<IFannedValue>("Fade");
            if (item.hasValue<string>("FadeCurve"))
                FadeCurve = CurveManager.getInstance().getFadeCurveInstance(item.getValue<string>("FadeCurve"));
            if (item.GetChild("DeviceDelay") != null)
            {
                var deviceDelay = item.GetChild("DeviceDelay");
                foreach (var it in deviceDelay.Attributes)
                    SetDeviceDelay(it.Left, (long) it.Right);
            }
            if (item.GetChild("DeviceFade") != null)
            {
                var deviceFade = item.GetChild("DeviceFade");
                foreach (var it in deviceFade.Attributes)
                    SetDeviceFade(it.Left, (long) it.Right);
            }
            // A group is read only when this subclass loads groups. A "known" group that cannot be
            // found leaves the current DeviceGroup unchanged.
            if (item.GetChild("DeviceGroup") != null && SaveAndLoadDeviceGroup)
            {
                var devGroup = item.GetChild("DeviceGroup");
                if (!devGroup.hasValue<string>("Type"))
                    throw ItemLoadException.UnableToLoadIn("Type", "DeviceGroup", "AbstractSceneEntry");
                var groupType = devGroup.getValue<string>("Type");
                switch (groupType)
                {
                    case "known":
                        if (!devGroup.hasValue<string>("DeviceGroup"))
                            throw ItemLoadException.UnableToLoad("DeviceGroup", "AbstractSceneEntry");
                        var group = DeviceManager.getInstance().GetDeviceGroupByID(devGroup.getValue<string>("DeviceGroup"), context);
                        if (group != null)
                            DeviceGroup = group;
                        break;
                    case "temporary":
                        // A temporary group is stored as exactly one child item holding the full
                        // group.
                        if (devGroup.Children.Count != 1)
                            throw ItemLoadException.UnableToLoadIn("ManagedTreeItem", "SelectedDeviceGroup",
                                "AbstractSceneEntry");
                        var tempGroup = DeviceManager.getInstance().loadSelectedDeviceGroupFromManagedTree(devGroup.Children[0], context);
                        if (tempGroup != null)
                            DeviceGroup = tempGroup;
                        break;
                    default:
                        throw new ItemLoadException(Translatable._("Invalid GroupType in AbstractSceneEntry: {0}", groupType));
                }
            }

            // The property lookup needs DeviceGroup even when this subclass does not load the
            // group itself; without one, loading fails with the error at the end of this block.
            if(SaveAndLoadDeviceProperty)
            {
                if (DeviceGroup != null)
                {
                    var devProp = item.GetChild("DeviceProperty");
                    if (devProp == null)
                        throw ItemLoadException.UnableToLoad("DeviceProperty", "AbstractSceneEntry");
                    IDeviceProperty prop = null;
                    var propName = "Not found";
                    if (!devProp.hasValue<uint>("BeamNumber") && !devProp.hasValue<int>("BeamNumber"))
                        throw ItemLoadException.UnableToLoadIn("BeamNumber", "DeviceProperty", "AbstractSceneEntry");
                    var beamNumber = devProp.getValue<uint>("BeamNumber");
                    if (context.ProjectFileVersion <= 2)
                    {
                        // Fallback for old project files
                        if (!devProp.hasValue<string>("Name"))
                            throw ItemLoadException.UnableToLoadIn("Name", "DeviceProperty", "AbstractSceneEntry");
                        var name = propName = devProp.getValue<string>("Name");
                        var p = DevicePropertyTools.FindPropertyByNameID(DeviceGroup, beamNumber, name,
                            DevicePropertyTools.EFindOptions.STARTS_WITH);
                        if (p is IDeviceProperty)
                            prop = (IDeviceProperty) p;
                        else
                        {
                            var entryCont = context.PeekContext<IEntryContainer>();
                            var songSrc = context.GetContext<ISceneList>();
                            var todo = ProjectTodoFactory.CreateMigrationTodo(string.Format("SubProperty \"{0}\" in Cue \"{1}\" in Cuelist \"{2}\" not loaded!",
                                propName,
                                (entryCont != null ? entryCont.Name : "Unknown"),
                                (songSrc != null ? songSrc.Name : "Unknown")),
                                string.Format("The SubProperty \"{0}\" has not been loaded. You need to check and update the Cue \"{1}\" in Cuelist \"{2}\".",
                                    propName,
                                    (entryCont != null ? entryCont.Name : "Unknown"),
                                    (songSrc != null ? songSrc.Name : "Unknown")));
                            context.AddTodo(todo);

                            var iex = new ItemLoadException(Translatable._(todo.Name));
                            iex.ErrorType = EErrorType.USER_FIXABLE;
                            throw iex;
                        }
                    }
                    else if (context.ProjectFileVersion <= 4)
                    {
                        // Fallback for some project files
                        if (!devProp.hasValue<string>("PropertyName"))
                            throw ItemLoadException.UnableToLoadIn("PropertyName", "DeviceProperty", "AbstractSceneEntry");
                        var name = propName = devProp.getValue<string>("PropertyName");
                        var p = DevicePropertyTools.FindPropertyByPropertyName(DeviceGroup, beamNumber, name);
                        if (p is IDeviceProperty)
                            prop = (IDeviceProperty) p;
                        else
                        {
                            var entryCont = context.PeekContext<IEntryContainer>();
                            var songSrc = context.GetContext<ISceneList>();
                            var todo = ProjectTodoFactory.CreateMigrationTodo(string.Format("SubProperty \"{0}\" in Cue \"{1}\" in Cuelist \"{2}\" not loaded!",
                                propName,
                                (entryCont != null ? entryCont.Name : "Unknown"),
                                (songSrc != null ? songSrc.Name : "Unknown")),
                                string.Format(@"The SubProperty ""{0}"" has not been loaded. You need to check and update the Cue ""{1}"" in Cuelist ""{2}""",
                                    propName,
                                    (entryCont != null ? entryCont.Name : "Unknown"),
                                    (songSrc != null ? songSrc.Name : "Unknown")));
                            context.AddTodo(todo);

                            var iex = new ItemLoadException(Translatable._(todo.Name));
                            iex.ErrorType = EErrorType.USER_FIXABLE;
                            throw iex;
                        }
                    }
                    else
                    {
                        if (!devProp.hasValue<string>("PropertyName"))
                            throw ItemLoadException.UnableToLoadIn("PropertyName", "DeviceProperty", "AbstractSceneEntry");
                        var name = propName = devProp.getValue<string>("PropertyName");
                        prop = DevicePropertyTools.FindPropertyByPropertyName(DeviceGroup, beamNumber, name) as IDeviceProperty;
                    }

                    if (prop != null)
                    {
                        if(SaveAndLoadPropertyValue)
                        {
                            var propertyValueItem = item.GetChild("PropertyValue");
                            if(propertyValueItem == null)
                                throw ItemLoadException.UnableToLoad("PropertyValue", "AbstractSceneEntry");

                            // The value is created from the resolved property and then filled from
                            // its own subtree before it is assigned.
                            var value = prop.getValueInstance();
                            value.loadFromManagedTree(propertyValueItem, context);

                            PropertyValue = value;
                        }
                    }
                    else
                        throw new ItemLoadException(Translatable._("Unable to find matching DeviceProperty {0}/{1} in AbstractSceneEntry", propName, beamNumber));
                }
                else
                    throw new ItemLoadException(Translatable._("No DeviceGroup found for AbstractSceneEntry: {0}", ID));
            }
        }

        /// <summary>
        /// Checks first that the group still contains the property, throwing before anything is
        /// written. It then writes ID, curve name, optional Delay and Fade, and device overrides as
        /// child items with one attribute per device. The group is saved either in full when
        /// temporary or by ID when known. The property is always written in the newest format, as
        /// PropertyName plus BeamNumber.
        /// </summary>
        public virtual void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            if (SaveAndLoadDeviceProperty)
            {
                var exists = DeviceGroup.PropertiesUnion.Contains(DeviceProperty);
                if (!exists)
                {
                    throw new NotExistingException(DeviceProperty.ID, "Group doesn't have that Property");
                }
            }

            item.setValue("ID", ID);
            item.setValue("FadeCurve", FadeCurve.Name);
            if (Delay != null)
                item.setValue("Delay", Delay);
            if (Fade != null)
                item.setValue("Fade", Fade);
            var deviceDelay = GUIDeviceDelay;
            if (deviceDelay.Count > 0)
            {
                var ddc = new ManagedTreeItem("DeviceDelay");
                foreach (var it in deviceDelay)
                    ddc.setValue(it.Key, it.Value);
                item.AddChild(ddc);
            }
            var deviceFade = GUIDeviceFade;
            if (deviceFade.Count > 0)
            {
                var ddc = new ManagedTreeItem("DeviceFade");
                foreach (var it in deviceFade)
                    ddc.setValue(it.Key, it.Value);
                item.AddChild(ddc);
            }
            // Temporary groups are serialized through the device manager because no stored ID
            // could find them again at load time.
            if (SaveAndLoadDeviceGroup)
            {
                var devGroup = new ManagedTreeItem("DeviceGroup");
                if (GUIDeviceGroup.Temporary)
                {
                    devGroup.setValue("Type", "temporary");
                    var subItem = (DeviceManager.getInstance() as IProjectResourceUser<IDeviceGroup>).SaveItem(
                        DeviceGroup, context);
                    devGroup.AddChild(subItem);
                }
                else
                {
                    devGroup.setValue("Type", "known");
                    devGroup.setValue("DeviceGroup", GUIDeviceGroup.ID);
                }

                item.AddChild(devGroup);
            }
            if(SaveAndLoadDeviceProperty)
            {
                var devProp = new ManagedTreeItem("DeviceProperty");
                var propName = DevicePropertyTools.GeneratePropertyNameID(DeviceProperty);
                devProp.setValue("PropertyName", propName);
                devProp.setValue("BeamNumber", DeviceProperty.ParentBeam.BeamNumber);

                item.AddChild(devProp);
            }
            if(SaveAndLoadPropertyValue)
            {
                // A read-only value is logged and rejected with NotSupportedException after the
                // earlier children have already been added to the item.
                if(!PropertyValue.IsReadOnly)
                {
                    var propertyValueItem = new ManagedTreeItem("PropertyValue");
                    PropertyValue.saveToManagedTree(propertyValueItem, context);

                    item.AddChild(propertyValueItem);
                }
                else
                {
                    log.Error("Try to save a PropertyValue that is read only in: {0}, Type {1}", this.ToString(), GetType().Name);
                    throw new NotSupportedException("PropertyValue is Readonly");
                }
            }
        }

        #endregion

        /// <summary>
        /// The copy shares DeviceGroup, FadeCurve, Delay and Fade with this entry but gets its own
        /// deep clone of PropertyValue. This method does not transfer per-device overrides, Tag or
        /// EntryContainer; only what CreateClonedInstance sets comes along.
        /// </summary>
        public virtual ISceneEntry copy()
        {
            var copy = CreateClonedInstance();
            copy.DeviceGroup = DeviceGroup;
            copy.PropertyValue = PropertyValue.deepClone();
            copy.FadeCurve = FadeCurve;
            copy.Delay = Delay;
            copy.Fade = Fade;

            return copy;
        }

        /// <summary>
        /// Returns a new, empty instance of the concrete subclass for copy to fill in.
        /// </summary>
        protected abstract AbstractSceneEntry CreateClonedInstance();

        /// <summary>
        /// Subclasses return false to skip the group, the property or the value in both load and
        /// save.
        /// </summary>
        protected virtual bool SaveAndLoadDeviceGroup => true;
        protected virtual bool SaveAndLoadDeviceProperty => true;
        protected virtual bool SaveAndLoadPropertyValue => true;
    }
}
