/*
 * Cycles an enum-valued property, or one sub-value of it, through the entries of its context's
 * list. It moves one entry every Pause ms between Start and End, offset by Phase. The enum list
 * arrives from the using context, and Start and End keep cached indices into it that are
 * recomputed when the list changes. In Normal mode the position wraps from End back to Start; in
 * Bounce mode it goes back and forth. Start and End are saved as entry IDs. On load, those IDs are
 * held until the list is available and then resolved, falling back to the first and last entries.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.Scene.Fanning;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IDeviceProperty = org.symefen.lumos.Kernel.DeviceProperties.IDeviceProperty;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public class ListSwitchFilter : AbstractEffectFilter
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ListSwitchFilter));

        private IEnumObject start, end;
        /// <summary>
        /// Positions of start and end in enumObjects, or -1 while there is no list or the value is
        /// not in it. doFilter does nothing while either is -1.
        /// </summary>
        private int startIndex, endIndex;
        private ReadOnlyCollection<IEnumObject> enumObjects;

        /// <summary>
        /// Defaults: no start or end, one step per 1000 ms, no phase, Normal mode.
        /// </summary>
        public ListSwitchFilter() : this(null, null, 1000d, 0d, "Normal")
        {
        }

        /// <summary>
        /// IDs read during deserialization, kept until the enum list exists. They are cleared once
        /// resolved so they apply only once.
        /// </summary>
        private string _loadedStartId = null;
        private string _loadedEndId = null;

        private ListSwitchFilter(IEnumObject start, IEnumObject end, object pause, object phase, string playMode)
        {
            this.Start = start;
            this.End = end;
            this.Pause = pause;
            this.Phase = phase;
            this.PlayMode = playMode;
        }

        [UpdateParameter(true)]
        public IEnumObject Start
        {
            get { return start; }
            set
            {
                // IndexOf gives -1 for a value missing from the list, which turns the filter off.
                start = value;
                if (enumObjects != null && value != null)
                    startIndex = enumObjects.IndexOf(value);
                else
                    startIndex = -1;
            }
        }

        [UpdateParameter(true)]
        public IEnumObject End
        {
            get { return end; }
            set
            {
                end = value;
                if (enumObjects != null && value != null)
                    endIndex = enumObjects.IndexOf(value);
                else
                    endIndex = -1;
            }
        }

        [UpdateParameter(true)]
        public object Pause { get; set; }
        [UpdateParameter(true)]
        public object Phase { get; set; }
        [UpdateParameter(true)]
        public string PlayMode { get; set; }

        public override string Name
        {
            get { return "ListSwitch"; }
        }

        protected override ILumosLog Log
        {
            get { return log; }
        }

        protected override void SetParameterBoundariesFromUsingContext()
        {
            base.SetParameterBoundariesFromUsingContext();

            // A context without enum values cannot be used by this filter and raises an exception.
            if (UsingPropertyContext.HasEnumValues)
            {
                IEnumObject[] enumValues = UsingPropertyContext.EnumValues;
                this.enumObjects = enumValues.NullToEmpty().ToList().AsReadOnly();
                // Re-assigning Start and End recomputes their indices against the new list.
                Start = start;
                End = end;
            }
            else
            {
                throw new ArgumentException("Context must have EnumValues");
            }
        }
        protected override void SetInitialValuesFromUsingContext()
        {
            base.SetInitialValuesFromUsingContext();
            InitStartAndEndValuesFromUsingContext();
        }

        private void InitStartAndEndValuesFromUsingContext()
        {
            if (enumObjects.NotEmpty())
            {
                if (_loadedStartId != null)
                {
                    // A loaded ID that matches no entry gives null, which the fallback below
                    // replaces.
                    Start = enumObjects.FirstOrDefault(c => c.ID.Equals(_loadedStartId));
                    _loadedStartId = null;
                }
                if (Start == null)
                    Start = enumObjects.First();
                if (_loadedEndId != null)
                {
                    End = enumObjects.FirstOrDefault(c => c.ID.Equals(_loadedEndId));
                    _loadedEndId = null;
                }
                if (End == null)
                    End = enumObjects.Last();
            }
        }

        protected override void UsingPropertyContextSetHook(bool onLoadOrClone, bool first)
        {
            base.UsingPropertyContextSetHook(onLoadOrClone, first);
            // Loaded or cloned filters resolve Start and End only the first time a context is set.
            if (onLoadOrClone & first)
                InitStartAndEndValuesFromUsingContext();
        }

        public override bool canFilter(AttachableParameterBag bag, IDevicePropertyBase prop)
        {
            // Accepts a property or sub-property whose filter context offers enum values.
            if (prop is IDeviceProperty && ((IDeviceProperty)prop).FilterContext != null)
            {
                return ((IDeviceProperty)prop).FilterContext.HasEnumValues;
            }
            if (prop is IDeviceSubProperty && ((IDeviceSubProperty) prop).FilterContext != null)
            {
                return ((IDeviceSubProperty)prop).FilterContext.HasEnumValues;
            }
            return false;
        }

        protected override IPropertyValue doFilter(IPropertyValue input, long timeInMs, long delta)
        {
            // Negative pauses are clamped to 0, and a pause of 0 disables switching.
            int pause = LumosTools.Limit(FannedValueManager.ToInt(Pause, "ms"), 0, int.MaxValue);
            if ((startIndex >= 0 && endIndex >= 0) && (startIndex < enumObjects.Count && endIndex < enumObjects.Count) && pause > 0)
            {
                timeInMs += FannedValueManager.ToInt(Phase, "ms");
                // Turns time into a step counter. For example, time 1800 with Phase 250 and Pause
                // 500 gives 2050 / 500 = 4 steps.
                timeInMs /= pause;
                int i = CalculatePosition(timeInMs);
                // Wraps the position into the list's range.
                i = (int) (i%enumObjects.Count);

                // For a sub-property, only the named sub-value is set on a clone. If the value is
                // not an ILumosValue or SetSubValue fails, the input is returned unchanged.
                if (UsingPropertyContext is SubPropertyContext)
                {

                    if (input.Value is ILumosValue)
                    {
                        IPropertyValue output = input.baseClone();
                        ILumosValue lumosName = (ILumosValue)output.Value;
                        if (lumosName.SetSubValue(((SubPropertyContext) UsingPropertyContext).Name, enumObjects[i]))
                            return output;
                    }
                } else
                {
                    // For a whole property, the value is replaced by the selected entry.
                    IPropertyValue output = input.baseClone();
                    output.Value = enumObjects[i];
                    return output;
                }
            }
            return input;
        }

        protected override AbstractFilter cloneAbstractFilter()
        {
            // The new instance has no enum list yet, so its indices stay -1 until a context is
            // set.
            ListSwitchFilter result = new ListSwitchFilter(Start, End, Pause, Phase, PlayMode);
            return result;
        }

        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                // Before a context is set there is no list, and Start and End are described as
                // strings.
                var enums = enumObjects?.ToArray();
                var parameters = new List<AttachableParameter>
                                     {
                                         new AttachableParameter("Pause", "ms", typeof(NumericFannedValue))
                                             {
                                                 LowerBound = 0D,
                                                 UpperBound = 100000D,
                                                 ValueType = Lumos.GUI.UICustomization.EUiValueType.NUMERICFANNEDTIMEINMS
                                             },
                                         new AttachableParameter("Phase", "ms", typeof(NumericFannedValue))
                                             {
                                                 LowerBound = 0D,
                                                 UpperBound = 100000D,
                                                 ValueType = Lumos.GUI.UICustomization.EUiValueType.NUMERICFANNEDTIMEINMS
                                             }
                                         ,
                                         new AttachableParameter("Play Mode", null, typeof(string), new object[] { "Normal", "Bounce" }),
                                     };
                if (enums != null)
                {
                    // The parameter type is taken from the first entry, and the entries are
                    // offered as choices.
                    parameters.Insert(0, new AttachableParameter("Start", null, enums[0].GetType(), (object[]) enums, true));
                    parameters.Insert(1, new AttachableParameter("End", null, enums[0].GetType(), (object[]) enums, true));
                }
                else
                {
                    parameters.Insert(0, new AttachableParameter("Start", null, typeof(string), true));
                    parameters.Insert(1, new AttachableParameter("End", null, typeof(string), true));
                }
                return parameters;
            }
        }

        protected override object getParameterInternal(string name)
        {
            object val = null;
            switch (name.ToLowerInvariant())
            {
                case "start":
                    return Start;
                case "end":
                    return End;
                case "pause":
                    val = Pause;
                    break;
                case "phase":
                    val = Phase;
                    break;
                case "play mode":
                    return PlayMode;
            }
            // Pause and Phase are wrapped as containers with the TEXT UI type. Names not matched
            // above pass null to this conversion.
            return FannedValueManager.getInstance().convertToContainerInstance(val, Lumos.GUI.UICustomization.EUiValueType.TEXT);
        }

        protected override bool setParameterInternal(string name, object value)
        {
            // Parameters are dispatched by value type. Any string is accepted for Play Mode, and
            // unrecognised modes behave as Normal in CalculatePosition.
            if (value is String)
            {
                switch (name.ToLowerInvariant())
                {
                    case "play mode":
                        PlayMode = (String) value;
                        return  true;
                    default:
                        return base.setParameterInternal(name, value);
                }
            }

            // Enum entries can set only Start or End. Their indices are updated by the setters.
            if (value is IEnumObject)
            {
                switch (name.ToLowerInvariant())
                {
                    case "start":
                        Start = (IEnumObject) value;
                        return true;
                    case "end":
                        End = (IEnumObject)value;
                        return true;
                    default:
                        return base.setParameterInternal(name, value);
                }
            }

            // Other values must convert to a fanned value to set Pause or Phase. Anything else
            // goes to the base class.
            if (FannedValueManager.getInstance().canConvertToValueInstance(value))
            {
                var newValue = FannedValueManager.getInstance().convertToValueInstance(value);
                switch (name.ToLowerInvariant())
                {
                    case "pause":
                        Pause = newValue;
                        return true;
                    case "phase":
                        Phase = newValue;
                        return true;
                }
            }
            return base.setParameterInternal(name, value);
        }

        /// <summary>
        /// Maps a step counter to a list index between startIndex and endIndex.
        /// </summary>
        private int CalculatePosition(long counter)
        {
            switch (PlayMode.ToLowerInvariant())
            {
                // Any unknown play mode falls back to Normal.
                default:
                case "normal":
                {
                    int startEndDiff = endIndex - startIndex;
                    // When counting downward, the counter is negated. C# remainder keeps the sign
                    // of the dividend, so the offset lies between the negative span and 0. For
                    // example, with start 3 and end 0 the span is -4, and counter 5 gives -5 % -4
                    // = -1, so the index is 2.
                    if (startIndex > endIndex)
                    {
                        counter = -counter;
                        startEndDiff--;
                    }
                    else
                    {
                        // Counting upward, the span includes both ends. For example, with start 1
                        // and end 3 the span is 3, and counter 4 gives 4 % 3 + 1 = 2.
                        startEndDiff++;
                    }
                    counter %= startEndDiff;
                    counter += startIndex;
                    return (int)counter;
                }
                case "bounce":
                {
                    int min = Math.Min(startIndex, endIndex);
                    int max = Math.Max(startIndex, endIndex);
                    // One full cycle goes up and back down again. For example, with min 1 and max
                    // 4 the cycle is 6 steps. Counter 5 gives 6, which is past the top, so the
                    // index becomes 4 - 2 = 2, giving the order 1, 2, 3, 4, 3, 2.
                    int diff = (max - min)*2;
                    // When start equals end the cycle length is zero, and returning here avoids
                    // taking a remainder by zero.
                    if (diff == 0) return min;
                    counter %= diff;
                    counter += min;
                    if (counter > max) counter = max - (counter - max);
                    return (int) counter;
                }
            }
        }

        protected override object SerializeParameterValue(AttachableParameter p, object value)
        {
            switch (p.Name.ToLowerInvariant())
            {
                case "start":
                case "end":
                    // Start and End are stored by entry ID rather than by object.
                    var enumObj = (IEnumObject) value;
                    return enumObj.ID;
                default:
                    return base.SerializeParameterValue(p, value);
            }
        }

        protected override object DeserializeParameterValue(AttachableParameter p, object value)
        {
            switch (p.Name.ToLowerInvariant())
            {
                case "start":
                    // The ID is kept for InitStartAndEndValuesFromUsingContext. Returning null
                    // leaves Start unset until the list can resolve it.
                    _loadedStartId = value as string;
                    return null;
                case "end":
                    _loadedEndId = value as string;
                    return null;
                default:
                    return base.DeserializeParameterValue(p, value);
            }
        }

    }
}
