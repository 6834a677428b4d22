/*
 * Defines property value types that each hold one current value: a double intensity that can act
 * as a switch, a boolean with custom texts, a pan/tilt position, a speed that may allow zero, a
 * strobe built on that speed, and a color with per-wheel choices. Each type's Value setter turns
 * the various accepted inputs into its stored form or throws WrongValueTypeException.
 * getTypeDescriptor and getSubTypeDescriptor describe the value and its parts as
 * PropertyTypeDescriptor objects. mergeTypes combines the range or option data of another instance
 * into this one, and the clone methods build a fresh instance that carries that data over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using static LumosLIB.Tools.LumosTools;

namespace org.symefen.lumos.Kernel.PropertyType
{
    #region SwitchedIntensityType
    /// <summary>
    /// Stores a double in MIN..MAX. In switch mode the getter reports it as a LumosBoolean, true
    /// from the midpoint of the range upwards. The constructor that is used decides the mode.
    /// </summary>
    public class SwitchedIntensityType : DoubleType<double>, IBoolPropertyType
    {
        /// <summary>
        /// Set only by the text constructor, so numeric instances keep both texts null.
        /// </summary>
        private readonly string trueText, falseText;
        /// <summary>
        /// Not readonly because mergeTypes can switch an instance into numeric mode.
        /// </summary>
        private bool isNumeric;

        /// <summary>
        /// Uses the lower bound as the start value, so a 0..100 instance starts at 0.
        /// </summary>
        public SwitchedIntensityType(double min, double max) : this(min, max, min)
        {
        }

        public SwitchedIntensityType(double min, double max,
            double value) : base(min, max)
        {
            // The mode has to be set before Value is assigned, because the setter branches on
            // IsNumericEnabled. Otherwise a start value of 30 in 0..100 would be snapped to MIN.
            isNumeric = true;
            Value = value;
        }

        /// <summary>
        /// Switch mode always has the range 0..100. No value is assigned here, so the start value
        /// is whatever the base constructor leaves.
        /// </summary>
        public SwitchedIntensityType(string trueText, string falseText) : base(0, 100)
        {
            this.trueText = trueText;
            this.falseText = falseText;
            isNumeric = false;
        }

        public override object Value
        {
            get
            {
                if (IsNumericEnabled)
                    return DoubleValue;

                // For 0..100 the threshold is 50: a stored 50 reads as true and 49.9 reads as
                // false.
                var isFullOn = DoubleValue >= MIN + (MAX - MIN)/2;
                return new LumosBoolean(isFullOn, TrueText, FalseText);
            }
            set
            {
                // Bool and LumosBoolean inputs jump to the range ends, MAX for true and MIN for
                // false, in both modes.
                switch (value)
                {
                    case bool vBool:
                        base.Value = vBool ? MAX : MIN;
                        break;
                    case LumosBoolean vLumosBool:
                        base.Value = (bool) vLumosBool ? MAX : MIN;
                        break;
                    default:
                        // In switch mode a number re-enters this setter as a bool, so it snaps.
                        // With 0..100, an input of 70 becomes true and is stored as 100.
                        if (value.TryConvertToDouble(out var doubVal))
                        {
                            if (IsNumericEnabled)
                                base.Value = doubVal;
                            else Value = doubVal >= MIN + (MAX - MIN)/2;
                        }
                        else if (value is string s)
                        {
                            // Strings that are not numbers are matched case-insensitively against
                            // the texts first, then parsed as a generic bool. Anything else
                            // throws.
                            if (s.EqualsIgnoreCase(TrueText))
                                base.Value = MAX;
                            else if (s.EqualsIgnoreCase(FalseText))
                                base.Value = MIN;
                            else
                            {
                                if (s.TryString2Bool(out var newVal))
                                    Value = newVal;
                                else
                                    throw new WrongValueTypeException("Value is wrong: " +
                                                                      value.ObjectToString(), value);
                            }
                        }
                        else throw new WrongValueTypeException("Value is wrong: " +
                                                               value.ObjectToString(), value);
                        break;
                }
            }
        }

        /// <summary>
        /// Marks the descriptor as boolean and attaches the texts in both modes. Bound checking is
        /// turned off only in switch mode.
        /// </summary>
        public override PropertyTypeDescriptor getTypeDescriptor(bool relative)
        {
            var ptd = base.getTypeDescriptor(relative);
            ptd.IsBoolType = true;
            ptd.TrueText = TrueText;
            ptd.FalseText = FalseText;

            if (IsBoolEnabled)
            {
                ptd.CheckBounds = false;
            }

            return ptd;
        }

        public string TrueText => trueText;
        public string FalseText => falseText;

        public override bool IsNumericEnabled => isNumeric;

        public bool IsBoolEnabled => !IsNumericEnabled;

        public override string ToString()
        {
            // Shows the raw double even in switch mode.
            return "SwitchedIntensityType: " + DoubleValue;
        }

        /// <summary>
        /// A null input is ignored, and any non-switched type throws. Numeric mode is sticky: if
        /// either side is numeric the result is numeric, while this instance keeps its own texts.
        /// </summary>
        public override void mergeTypes(IPropertyType propType, bool sameDevice)
        {
            if (propType != null)
                if (propType is SwitchedIntensityType switchedType)
                {
                    base.mergeTypes(propType, sameDevice);
                    isNumeric |= switchedType.IsNumericEnabled;
                }
                else throw new WrongValueTypeException(
                    "Can't merge a " + propType + " with a SwitchedIntensityType!");
        }

        protected override DoubleType<double> createClone()
        {
            // The switch-mode clone is built from the texts alone, so its range is the text
            // constructor's 0..100.
            return IsNumericEnabled ? new SwitchedIntensityType(MIN, MAX, DoubleValue) : new SwitchedIntensityType(TrueText, FalseText);
        }
    }
    #endregion
    #region BooleanType
    /// <summary>
    /// Holds a LumosBoolean that carries the true and false texts used for display and parsing.
    /// </summary>
    public class BooleanType : AbstractType, IBoolPropertyType
    {
        private LumosBoolean value;
        private readonly string trueText, falseText;

        public BooleanType(string trueText, string falseText)
        {
            this.trueText = trueText;
            this.falseText = falseText;
            // Starts as false, so BoolValue is set from construction on.
            value = new LumosBoolean(false, trueText, falseText);
        }

        public override object Value
        {
            get => BoolValue;
            set
            {
                // Incoming LumosBoolean values are rewrapped with this type's texts. Other objects
                // fall back to their ToString result, matched case-insensitively against the two
                // texts.
                if (value is LumosBoolean lumosBool)
                    BoolValue = new LumosBoolean(lumosBool, TrueText, FalseText);
                else if (value is bool boolValue)
                    BoolValue = new LumosBoolean(boolValue, TrueText, FalseText);
                else
                {
                    var s = value.ToString();
                    if (s.EqualsIgnoreCase(TrueText))
                        BoolValue = new LumosBoolean(true, TrueText, FalseText);
                    else if (s.EqualsIgnoreCase(FalseText))
                        BoolValue = new LumosBoolean(false, TrueText, FalseText);
                    else
                        throw new WrongValueTypeException("Value is no bool Value", value);
                }
            }
        }

        /// <summary>
        /// Unlike Value, this setter stores the object as given, without rewrapping it in this
        /// type's texts.
        /// </summary>
        public LumosBoolean BoolValue
        {
            get => value;
            set => this.value = value;
        }

        public string TrueText => trueText;

        public string FalseText => falseText;

        public virtual bool IsBoolEnabled => true;

        public override PropertyTypeDescriptor getTypeDescriptor(bool relative)
        {
            var ptd = base.getTypeDescriptor(relative);
            ptd.IsBoolType = true;
            ptd.FalseText = FalseText;
            ptd.TrueText = TrueText;
            return ptd;
        }

        /// <summary>
        /// Only compares against another BooleanType; any other type throws.
        /// </summary>
        public override int CompareTo(IGUIPropertyType val)
        {
            if (val is BooleanType type)
                return BoolValue.CompareTo(type.BoolValue);
            throw new WrongValueTypeException("Val is the wrong type", val);
        }

        /// <summary>
        /// Leaves this instance unchanged for every input, including null and unrelated types.
        /// </summary>
        public override void mergeTypes(IPropertyType propType, bool sameDevice)
        {
        }

        /// <summary>
        /// Written under the key "Value" and read back from the same key by the load hook.
        /// </summary>
        protected override bool saveToManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
        {
            item.setValue(nameof(Value), BoolValue);
            return true;
        }

        protected override bool loadFromManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
        {
            // A stored LumosBoolean is preferred, then a plain bool. If neither is present the
            // current value stays and the hook still reports success.
            if (item.hasValue<LumosBoolean>(nameof(Value)))
                BoolValue = item.getValue<LumosBoolean>(nameof(Value));
            else if (item.hasValue<bool>(nameof(Value)))
                BoolValue = (LumosBoolean) item.getValue<bool>(nameof(Value));
            return true;
        }

        /// <summary>
        /// Returns a plain bool or null and never touches the current value. Numbers use a 0.5
        /// threshold, so 0.5 gives false and 0.51 gives true.
        /// </summary>
        public override object ConvertToValue(object value, EConvertContext context = EConvertContext.NONE)
        {
            if (value is bool bVal)
                return bVal;

            var numVal = value.TryConvertToDouble();
            if (numVal != null)
                return numVal > 0.5;

            // For arrays only the first element is converted, through the same rules.
            if (value is double[] dArr && dArr.Length >= 1)
                return ConvertToValue(dArr[0], context);
            if (value is object[] objArr && objArr.Length >= 1)
                return ConvertToValue(objArr[0], context);

            if (value is string sVal)
            {
                // A generic bool parse is tried before the custom texts.
                if (sVal.TryString2Bool(out var b))
                    return b;

                if (TrueText.EqualsIgnoreCase(sVal))
                    return true;
                if (FalseText.EqualsIgnoreCase(sVal))
                    return false;
            }
            return null;
        }

        public override IPropertyType clone()
        {
            // Setting Value through the setter rewraps the copied LumosBoolean with the clone's
            // texts.
            var dup = new BooleanType(TrueText, FalseText) {Value = Value};
            return dup;
        }
    }
    #endregion
    #region PositionType
    /// <summary>
    /// Two-dimensional type over Position, with Pan as the X axis and Tilt as the Y axis. Either
    /// axis may be unset.
    /// </summary>
    public class PositionType : Abstract2DType<Position>
    {
        /// <summary>
        /// Default range -1..1 on both axes; it is used only by createCloneInternal.
        /// </summary>
        private PositionType() : this(new Position(-1, -1), new Position(1, 1))
        {
        }

        public PositionType(Position min, Position max) : base(min, max)
        {
            // Starts at the centre (0,0) whatever range is given.
            PointValue = new Position(0, 0);
        }

        public Position PointValue
        {
            get => TypeValue;
            set => TypeValue = value;
        }

        protected override Abstract2DType<Position> createCloneInternal()
        {
            return new PositionType();
        }

        /// <summary>
        /// An unset pan maps to null, so the base class sees the axis as missing. GetY does the
        /// same for tilt.
        /// </summary>
        protected override double? GetX(Position value)
        {
            return value.PanSet ? value.Pan : (double?) null;
        }

        protected override double? GetY(Position value)
        {
            return value.TiltSet ? value.Tilt : (double?) null;
        }

        protected override Position CreateValue(double? x, double? y)
        {
            return new Position(x, y);
        }

        /// <summary>
        /// "pan" and "tilt" descriptors take that axis from the bounds. Relative bounds are used
        /// only when relative is requested and RelativePossible is true; any other name goes to the
        /// base class.
        /// </summary>
        public override PropertyTypeDescriptor getSubTypeDescriptor(bool relative, string subName)
        {
            var ptd = new PropertyTypeDescriptor(GetType().Name + '#' + subName, true)
            {
                IsBoundedType = true,
                CheckBounds = CheckBounds
            };
            if (subName.EqualsIgnoreCase(@"pan"))
            {
                ptd.UpperBound = ((Position) ((relative
                    ? RelativePossible
                        ? RelativeUpperBound
                        : UpperBound
                    : UpperBound))).Pan;
                ptd.LowerBound = ((Position) ((relative
                    ? RelativePossible
                        ? RelativeLowerBound
                        : LowerBound
                    : LowerBound))).Pan;
                return ptd;
            }

            if (subName.EqualsIgnoreCase(@"tilt"))
            {
                ptd.UpperBound = ((Position) ((relative
                    ? RelativePossible
                        ? RelativeUpperBound
                        : UpperBound
                    : UpperBound))).Tilt;
                ptd.LowerBound = ((Position) ((relative
                    ? RelativePossible
                        ? RelativeLowerBound
                        : LowerBound
                    : LowerBound))).Tilt;
                return ptd;
            }

            return base.getSubTypeDescriptor(relative, subName);
        }
    }
    #endregion
    #region SpeedType
    /// <summary>
    /// Double-backed range type whose AllowZero can be forced on. When AllowZero is true the start
    /// value is 0; otherwise it is the minimum.
    /// </summary>
    public class SpeedType<T> : DoubleType<T> where T : IComparable<T>, IComparable<double>
    {
        /// <summary>
        /// Null means no preference, which counts as false in AllowZero but lets a merge adopt the
        /// other side's setting.
        /// </summary>
        private bool? _allowZero;

        /// <summary>
        /// Range-less constructor used by createClone.
        /// </summary>
        protected SpeedType(bool? allowZero)
        {
            _allowZero = allowZero;
        }

        public SpeedType(T min, T max) : this(min, max, null)
        {
        }

        public SpeedType(double min, double max, bool? allowZero) : base(min, max)
        {
            _allowZero = allowZero;
            if (AllowZero)
                Value = 0;
            else Value = min;
        }

        public SpeedType(T min, T max, bool? allowZero) : base(min, max)
        {
            _allowZero = allowZero;
            if (AllowZero)
                Value = 0;
            else Value = min;
        }

        /// <summary>
        /// True if set explicitly here or if the base class allows zero.
        /// </summary>
        public override bool AllowZero => (_allowZero ?? false) || base.AllowZero;

        /// <summary>
        /// Null input is ignored and other types throw. If this side is unset it takes the other's
        /// value.
        /// </summary>
        public override void mergeTypes(IPropertyType propType, bool sameDevice)
        {
            if (propType != null)
                if (propType is SpeedType<T> type)
                {
                    base.mergeTypes(propType, sameDevice);
                    if (!_allowZero.HasValue)
                        _allowZero = type._allowZero;
                    else if (type._allowZero.HasValue)
                    {
                        var b1 = _allowZero;
                        var b2 = type._allowZero;
                        // Both sides are set here, so b1.HasValue is true and the test reduces to
                        // this side being false. True therefore wins: false with true gives true,
                        // and true with false stays true.
                        if (!b1.GetValueOrDefault() && (b2.GetValueOrDefault() || b1.HasValue))
                            b1 = b2;
                        _allowZero = b1;
                    }
                }
                else throw new WrongValueTypeException(
                    "Can't merge a " + propType + " with a SpeedType!");
        }

        protected override DoubleType<T> createClone()
        {
            // Only the allow-zero setting is handed to the new instance here.
            return new SpeedType<T>(_allowZero);
        }
    }
    #endregion
    #region StrobeType
    /// <summary>
    /// Speed type over Strobe values. It adds a set of supported strobe kinds and an optional
    /// duration range; zero is always allowed.
    /// </summary>
    public class StrobeType : SpeedType<Strobe>
    {
        /// <summary>
        /// Never empty after the public constructor, because it falls back to the default strobe
        /// kind.
        /// </summary>
        private readonly ISet<EnumString> _supportedStrobeTypes = new HashSet<EnumString>();

        /// <summary>
        /// Used by createClone, which fills in the set and durations itself.
        /// </summary>
        protected StrobeType() : base(true)
        {
        }

        /// <summary>
        /// Casts the double bounds to Strobe and leaves the durations unset and the kinds at the
        /// default.
        /// </summary>
        public StrobeType(double min, double max) : this((Strobe) min, (Strobe) max, null, null)
        {
        }

        public StrobeType(Strobe min, Strobe max, double? durationMin, double? durationMax,
            params EnumString[] supportedTypes) : base(min, max, true)
        {
            // If the current value's kind is not supported, it is switched to the set's first
            // element. HashSet enumeration order is not defined, so with several kinds any one may
            // be picked.
            if (NotEmpty(supportedTypes))
                _supportedStrobeTypes.AddRange(supportedTypes);
            if (Empty(_supportedStrobeTypes))
                _supportedStrobeTypes.Add(Strobe.DEFAULT_STROBE_TYPE);
            if (!_supportedStrobeTypes.Contains(DoubleValue.Type))
                DoubleValue.Type = _supportedStrobeTypes.First();
            DurationMin = durationMin;
            DurationMax = durationMax;
        }

        public double? DurationMin { get; private set; }

        public double? DurationMax { get; private set; }

        /// <summary>
        /// Converts between the stored Strobe and its Speed as a double; a null Strobe gives null.
        /// </summary>
        protected override object ConvertToT(double value)
        {
            return (Strobe) value;
        }

        protected override double? ConvertToDouble(Strobe value)
        {
            return value?.Speed;
        }

        public override void mergeTypes(IPropertyType propType, bool sameDevice)
        {
            if (propType != null)
                if (propType is StrobeType type)
                {
                    base.mergeTypes(propType, sameDevice);
                    // A global setting picks widening or narrowing. With durations 1..5 and 2..8,
                    // union gives 1..8 and intersection gives 2..5. A null on the other side
                    // leaves this side unchanged, and a null on this side takes the other's value
                    // in both modes.
                    if (HALSettings.TypeUnion)
                    {
                        _supportedStrobeTypes.UnionWith(type._supportedStrobeTypes);
                        if (type.DurationMax != null && (DurationMax == null || type.DurationMax > DurationMax))
                            DurationMax = type.DurationMax;
                        if (type.DurationMin != null && (DurationMin == null || type.DurationMin < DurationMin))
                            DurationMin = type.DurationMin;
                    }
                    else
                    {
                        _supportedStrobeTypes.IntersectWith(type._supportedStrobeTypes);
                        if (type.DurationMax != null && (DurationMax == null || type.DurationMax < DurationMax))
                            DurationMax = type.DurationMax;
                        if (type.DurationMin != null && (DurationMin == null || type.DurationMin > DurationMin))
                            DurationMin = type.DurationMin;
                    }
                }
                else throw new WrongValueTypeException(
                    "Can't merge a " + propType + " with a StrobeType!");
        }

        protected override DoubleType<Strobe> createClone()
        {
            // Copies the kind set and durations; the protected constructor supplies allow-zero
            // true.
            var t = new StrobeType();
            t._supportedStrobeTypes.AddRange(_supportedStrobeTypes);
            t.DurationMax = DurationMax;
            t.DurationMin = DurationMin;
            return t;
        }

        public override PropertyTypeDescriptor getSubTypeDescriptor(bool relative, string subName)
        {
            switch (subName.ToLowerInvariant())
            {
                case "type":
                    // A kind selector is offered only when there is a real choice; captions are
                    // sorted alphabetically.
                    if (_supportedStrobeTypes.Count > 1)
                    {
                        PropertyTypeDescriptor ptd = new PropertyTypeDescriptor(GetType().Name + '#' + subName,
                            false)
                        {
                            IsEnumType = true,
                            SupportsImageList = false,
                            EnumValues = GetStrobeTypeValues().OrderBy(c => c.Caption).ToArray()
                        };
                        return ptd;
                    }
                    return null;
                case "duration":
                    // Needs both duration bounds. Relative mode spans plus or minus the width, so
                    // 0.1..2 becomes -1.9..1.9.
                    if (DurationMin != null && DurationMax != null)
                    {
                        var ptd = new PropertyTypeDescriptor(GetType().Name + '#' + subName,
                            true)
                        {
                            LowerBound = relative ? -(DurationMax.Value - DurationMin.Value) : DurationMin.Value,
                            UpperBound = relative ? DurationMax.Value - DurationMin.Value : DurationMax.Value,
                            CheckBounds = true,
                            IsBoundedType = true
                        };
                        return ptd;
                    }
                    return null;
                default:
                    return base.getSubTypeDescriptor(relative, subName);
            }
        }

        /// <summary>
        /// Returns the internal set itself, so it reflects later merges.
        /// </summary>
        public IEnumerable<EnumString> GetStrobeTypeValues()
        {
            return _supportedStrobeTypes;
        }
    }
    #endregion
    #region ColorType
    /// <summary>
    /// Holds a LumosColor plus, for each colorwheel index, the list of EnumColor choices that wheel
    /// offers.
    /// </summary>
    public class ColorType : AbstractType
    {
        private LumosColor colorValue;
        private readonly IDictionary<int, List<EnumColor>> _possibleColorwheelValues = new Dictionary<int, List<EnumColor>>();

        public ColorType() : this(new LumosColor())
        {
        }

        /// <summary>
        /// Routes through the Value setter so the argument is converted or rejected.
        /// </summary>
        private ColorType(object value)
        {
            Value = value;
        }

        public override object Value
        {
            get => colorValue;
            set
            {
                // Any input that cannot become a LumosColor throws, and the old color stays.
                if (value.TryConvertToLumosColor(out var val))
                    colorValue = val;
                else throw new WrongValueTypeException("Value is no LumosColor Value", value);
            }
        }

        public LumosColor ColorValue
        {
            get => colorValue;
            // Goes through Value, so the same conversion and exception apply.
            set => Value = value;
        }

        public override string ToString()
        {
            return "Color: " + Value;
        }

        /// <summary>
        /// Only the wheel choices are merged; the current color stays. Non-color types, including
        /// null, are skipped silently.
        /// </summary>
        public override void mergeTypes(IPropertyType propType, bool sameDevice)
        {
            var other = propType as ColorType;
            if (other == null)
                return;
            MergePossibleValuesFrom(other);
        }

        /// <summary>
        /// Adds the other's entries that this wheel's list lacks. Unknown wheels get a copied list,
        /// so the two instances never share a list.
        /// </summary>
        private void MergePossibleValuesFrom(ColorType other)
        {
            foreach (var keyValue in other._possibleColorwheelValues)
            {
                if (_possibleColorwheelValues.ContainsKey(keyValue.Key))
                {
                    var thisList = _possibleColorwheelValues[keyValue.Key];
                    thisList.AddRange(keyValue.Value.Where(c => !thisList.Contains(c)));
                }
                else _possibleColorwheelValues[keyValue.Key] = keyValue.Value.ToList();
            }
        }

        protected override bool saveToManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
        {
            item.setValue(nameof(Value), ColorValue);
            return true;
        }

        /// <summary>
        /// Accepts a stored LumosColor or System.Drawing.Color; otherwise the color is unchanged
        /// and the hook reports success.
        /// </summary>
        protected override bool loadFromManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
        {
            if (item.hasValue<LumosColor>(nameof(Value)))
            {
                ColorValue = item.getValue<LumosColor>(nameof(Value));
            }
            else if (item.hasValue<System.Drawing.Color>(nameof(Value)))
            {
                ColorValue = (LumosColor)item.getValue<System.Drawing.Color>(nameof(Value));
            }
            return true;
        }

        /// <summary>
        /// Direct conversion comes first. For non-string collections, the first three items are
        /// tried as a numeric triple; if that fails, only the first item is converted. Strings are
        /// treated as color names, and anything else returns null.
        /// </summary>
        public override object ConvertToValue(object value, EConvertContext context = EConvertContext.NONE)
        {
            if (value.TryConvertToLumosColor(out var col))
                return col;

            if (value is System.Collections.IEnumerable enumerable && !(value is string))
            {
                var vals = enumerable.Cast<object>().Take(3)
                    .Select(x => x.TryConvertToDouble()).NotNull().ToArray();
                if (vals.Length == 3)
                {
                    var temp = ColorTools.ToColor(vals[0], vals[1], vals[2]);
                    if (temp != null)
                        return (LumosColor)temp.Value;
                }
                // Returns on the first iteration; an empty collection falls through to the later
                // checks.
                foreach (var obj in enumerable)
                    return ConvertToValue(obj);
            }

            if (value is string str)
                return (LumosColor)ColorTools.NamedColor2Color(str);

            return null;
        }

        public override IPropertyType clone()
        {
            // The clone gets a copied color and its own copies of every wheel list.
            var col = new ColorType(ColorValue.Clone());
            col.MergePossibleValuesFrom(this);
            return col;
        }

        public override PropertyTypeDescriptor getSubTypeDescriptor(bool relative, string subName)
        {
            // Names with the colorwheel prefix give an enum descriptor. "h" and "hue" give 0..360,
            // and every other channel gives 0..1.
            if (subName.StartsWith(LumosColor.COLORWHEEL_SUB_NAME, StringComparison.InvariantCultureIgnoreCase))
                return getSubTypeDescriptorColorwheels(relative, subName);
            switch (subName.ToLowerInvariant())
            {
                case "h":
                case "hue":
                    return getSubTypeDescriptorColorchannels(relative, subName, 0, 360);

                default:
                    return getSubTypeDescriptorColorchannels(relative, subName, 0, 1);
            }
        }

        private PropertyTypeDescriptor getSubTypeDescriptorColorchannels(bool relative, string subName, double lb, double hb)
        {
            // In relative mode the lower bound mirrors the upper one, so hue becomes -360..360 and
            // other channels -1..1.
            PropertyTypeDescriptor ptd = new PropertyTypeDescriptor(GetType().Name + '#' + subName, true)
            {
                CheckBounds = true,
                CanBeEmpty = LumosLIB.Kernel.ColorConstants.KnownColorChannels.ExtendedRGBChannelEnumerable().Concat(LumosLIB.Kernel.ColorConstants.KnownColorChannels.RGBPlusChannelEnumerable()).ContainsIgnoreCase(subName),
                AllowZero = true,
                IsBoundedType = true,
                LowerBound = (object)(relative ? -hb : lb),
                UpperBound = (object)hb
            };
            return ptd;
        }

        private PropertyTypeDescriptor getSubTypeDescriptorColorwheels(bool relative, string subName)
        {
            // A wheel index with no stored list gives an empty enum list rather than null.
            var index = LumosColor.GetColorwheelIndex(subName);
            PropertyTypeDescriptor ptd = new PropertyTypeDescriptor(GetType().Name + '#' + subName, false)
            {
                IsEnumType = true,
                SupportsImageList = true,
                EnumValues = GetColorwheelValues(index).NullToEmpty().ToArray()
            };
            return ptd;
        }

        public void SetColorwheelValues(int wheelIndex, IEnumerable<EnumColor> halValues)
        {
            // Replaces any earlier list for this wheel. A null input becomes an empty list, and
            // null entries are dropped.
            _possibleColorwheelValues[wheelIndex] = halValues.NullToEmpty().NotNull().ToList();
        }

        public IEnumerable<EnumColor> GetColorwheelValues(int wheelIndex)
        {
            // Returns null for an unknown wheel and a read-only view otherwise.
            return _possibleColorwheelValues.TryGetValue(wheelIndex, out var list) ? list.AsReadOnly() : null;
        }

        /// <summary>
        /// Gets the possible colorwheel values of all colorwheels combined
        /// </summary>
        /// <returns>an ordered enumerable, sorted by colorwheel index, containing all possible color values, which are to be found in any colorwheel supported by this type.</returns>
        /// <remarks>Elements in the result overlapping will be removed if they represent the exact same color.</remarks>
        public IEnumerable<EnumColor> GetMergedColorwheelValues()
        {
            // Lists are joined in wheel-index order and exact duplicates removed. A pairwise
            // ColorsEqual pass then keeps the earliest entry of each matching group, so the lower
            // wheel index wins.
            var lRes = _possibleColorwheelValues.OrderBy(c => c.Key).SelectMany(c => c.Value).Distinct().ToList();
            for (int i = 0; i < lRes.Count; i++)
            {
                var value = lRes[i];
                for (int j = i + 1; j < lRes.Count; j++)
                {
                    var otherWheel = lRes[j];
                    if (value.ColorsEqual(otherWheel))
                    {
                        lRes.RemoveAt(j);
                        // Stepping back re-checks the element that moved into the removed slot;
                        // without it, that element would be skipped.
                        j--;
                    }
                }
            }
            return lRes;
        }
    }
    #endregion
}
