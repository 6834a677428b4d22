/*
 * Maps a numeric property value onto DMX channel values through the ranges and steps collected
 * from nested handler nodes. Parsing fills in a default range where allowed, then checks that
 * enough well-formed ranges exist and that their bounds fit CheckedRanges. At run time,
 * handleNumericValue or a value-change event leads to handlePropValue. That method finds the entry
 * holding the value, clamping out-of-range input onto the nearest bound, and writes the coarse,
 * fine, ultra and ultrafine channels under dependency blocks. RangeValue, DesiredRangeValue,
 * Offset and the min/max caches hold the state shared between these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    /// <summary>
    /// Base for handler nodes whose output is picked from a set of DMX ranges
    /// (DMXRangeWithValueRange) and steps (DMXRangeWithDiscreteValue) by comparing them with an
    /// incoming double.
    /// </summary>
    public abstract class AbstractRangesHandlerNode : AbstractDMXHandlerNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (AbstractRangesHandlerNode));

        /// <summary>
        /// Decides when GenerateDefaultRanges may add the default entry. The first two constructors
        /// leave it at NEVER, and their default bounds stay 0.
        /// </summary>
        private readonly EAddDefaultRangeType _addDefaultRange = EAddDefaultRangeType.NEVER;
        /// <summary>
        /// Bounds of the default entry. When both are equal a single step is added instead of a
        /// range.
        /// </summary>
        private readonly double defaultRangeMax;
        private readonly double defaultRangeMin;
        /// <summary>
        /// Results of getMaxValue and getMinValue, keyed by the type filter. They are filled only
        /// after initialization and are cleared again in afterInitializeHandler.
        /// </summary>
        private readonly Dictionary<string, double> _maxValueCache = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _minValueCache = new Dictionary<string, double>();
        /// <summary>
        /// Added to the preprocessed input before it is matched against the entries. RangeValue
        /// keeps the value without it.
        /// </summary>
        private double _offset;
        /// <summary>
        /// Selects how a zero input is treated: NORMAL writes it like any other value, and any
        /// other mode takes the zero branch of handlePropValue.
        /// </summary>
        protected readonly EZeroValueHandling _zeroHandling;
        /// <summary>
        /// Block type used by aquireDependencyBlock when a value is written. BLOCKING zero handling
        /// swaps it for EXCLUSIVE on zero writes.
        /// </summary>
        protected readonly EDependencyBlockType _lockType;

        /// <summary>
        /// Allowed bounds checked at the end of parseXmlNode. An empty sequence skips that check.
        /// </summary>
        protected abstract IEnumerable<SupportedRanges> CheckedRanges { get; }

        /// <summary>
        /// Both base constructors require at least one entry with Min and Max set, accepting either
        /// the min/max form or the range form of DMXRangeWithValueRange.
        /// </summary>
        protected AbstractRangesHandlerNode(EZeroValueHandling zeroHandling, EDependencyBlockType lockType)
        {
            _zeroHandling = zeroHandling;
            _lockType = lockType;
            RequireValues = ERequiresValues.ONE | ERequiresValues.MIN_SET | ERequiresValues.MAX_SET |
                                 ERequiresValues.RANGE_SET;
        }

        /// <summary>
        /// Same as the first constructor, but passes explicit coarse, fine, ultra and ultrafine
        /// channel offsets to the base class.
        /// </summary>
        protected AbstractRangesHandlerNode(EZeroValueHandling zeroHandling, EDependencyBlockType lockType, int dmx,
                                            int finedmx, int ultradmx, int ultrafinedmx)
            : base(dmx, finedmx, ultradmx, ultrafinedmx)
        {
            _zeroHandling = zeroHandling;
            _lockType = lockType;
            RequireValues = ERequiresValues.ONE | ERequiresValues.MIN_SET | ERequiresValues.MAX_SET |
                                 ERequiresValues.RANGE_SET;
        }

        /// <summary>
        /// Enables default-range generation with the given bounds and condition flags on top of the
        /// plain constructor.
        /// </summary>
        protected AbstractRangesHandlerNode(double defaultRangeMin, double defaultRangeMax,
                                            EAddDefaultRangeType type, EZeroValueHandling zeroHandling,
                                            EDependencyBlockType lockType)
            : this(zeroHandling, lockType)
        {
            this.defaultRangeMax = defaultRangeMax;
            this.defaultRangeMin = defaultRangeMin;
            _addDefaultRange = type;
        }

        protected AbstractRangesHandlerNode(double defaultRangeMin, double defaultRangeMax,
                                            EAddDefaultRangeType type, EZeroValueHandling zeroHandling,
                                            EDependencyBlockType lockType, int dmx, int finedmx,
                                            int ultradmx, int ultrafinedmx)
            : this(zeroHandling, lockType, dmx, finedmx, ultradmx, ultrafinedmx)
        {
            this.defaultRangeMax = defaultRangeMax;
            this.defaultRangeMin = defaultRangeMin;
            _addDefaultRange = type;
        }

        /// <summary>
        /// Virtual so subclasses can compute the default-range conditions instead of using the
        /// constructor value.
        /// </summary>
        protected virtual EAddDefaultRangeType AddDefaultRangeIf
        {
            get { return _addDefaultRange; }
        }

        /// <summary>
        /// Flag set of ERequiresValues that parseXmlNode enforces. NONE switches that validation
        /// off.
        /// </summary>
        protected ERequiresValues RequireValues { get; set; }
        /// <summary>
        /// When true, handlePropValue passes EValueOptions.INVERT to the chosen entry's getValue.
        /// </summary>
        public bool Invert { get; set; }

        /// <summary>
        /// Changing the offset re-runs the last handled value so the DMX output moves at once.
        /// </summary>
        public double Offset
        {
            get { return _offset; }
            set
            {
                _offset = value;
                // Forces the next handlePropValue to report a RANGE change even when the input
                // value is the same as before, so the shifted output is written.
                IgnoreRangeValue = true;
                if (!IsHelperHandler)
                    ReprocessNode();
            }
        }

        /// <summary>
        /// -1 means no channel of its own; the node then uses the parent DMX handler's offset,
        /// which may itself defer further up. The three overrides below apply the same rule to the
        /// fine, ultra and ultrafine channels.
        /// </summary>
        public override int DMXOffset
        {
            get
            {
                if (base.DMXOffset == -1 && ParentHandler is AbstractDMXHandlerNode)
                    return ((AbstractDMXHandlerNode) ParentHandler).DMXOffset;
                return base.DMXOffset;
            }
        }

        public override int FineDMXOffset
        {
            get
            {
                if (base.FineDMXOffset == -1 && ParentHandler is AbstractDMXHandlerNode)
                    return ((AbstractDMXHandlerNode) ParentHandler).FineDMXOffset;
                return base.FineDMXOffset;
            }
        }

        public override int UltraDMXOffset
        {
            get
            {
                if (base.UltraDMXOffset == -1 && ParentHandler is AbstractDMXHandlerNode)
                    return ((AbstractDMXHandlerNode) ParentHandler).UltraDMXOffset;
                return base.UltraDMXOffset;
            }
        }

        public override int UltraFineDMXOffset
        {
            get
            {
                if (base.UltraFineDMXOffset == -1 && ParentHandler is AbstractDMXHandlerNode)
                    return ((AbstractDMXHandlerNode) ParentHandler).UltraFineDMXOffset;
                return base.UltraFineDMXOffset;
            }
        }

        /// <summary>
        /// Last value written by handlePropValue, without Offset and after clamping. It is set to 0
        /// when a zero is handled in non-NORMAL zero mode.
        /// </summary>
        public double RangeValue { get; private set; }

        /// <summary>
        /// Set by the Offset setter and cleared in handlePropValue once the change has been
        /// classified.
        /// </summary>
        private bool IgnoreRangeValue { get; set; }
        /// <summary>
        /// Raw input of the latest handlePropValue call, stored before preprocessing, offset or
        /// clamping. Change events and ReprocessNode replay it.
        /// </summary>
        public double DesiredRangeValue { get; private set; }

        public EDependencyBlockType BlockType
        {
            get { return _lockType; }
        }

        /// <summary>
        /// Parses the node in three stages, and the order matters: default ranges are added first
        /// so the count checks see them, then RequireValues is enforced, then entry bounds are
        /// compared with CheckedRanges.
        /// </summary>
        public override void parseXmlNode(XmlNode ddfnode)
        {
            base.parseXmlNode(ddfnode);

            // A false result means no entries exist and no default was allowed, so the device
            // definition has no range or step at all.
            if (!GenerateDefaultRanges())
                throw XmlParseExceptionFactory.RangeStepMissing(ddfnode);

            // The entries are filtered down to the well-formed ones, then the required counts are
            // checked against the filtered list. The unfiltered copy in original separates missing
            // definitions from malformed ones in the error text.
            if (RequireValues != ERequiresValues.NONE)
            {
                IEnumerable<AbstractValue> allVals = getPossibleValues(EHandlerValueType.ALL);

                var original = allVals.ToList();

                // Without RANGE_SET, MIN_SET and MAX_SET each require the matching bound, and
                // DMXRangeWithValueRange entries must also report IsMinMaxSet.
                if ((RequireValues & ERequiresValues.RANGE_SET) == 0)
                {
                    if ((RequireValues & ERequiresValues.MIN_SET) != 0)
                        allVals = allVals.Where(c => c.Min != null)
                                         .WhereForType<AbstractValue, DMXRangeWithValueRange>(r => r.IsMinMaxSet == true);

                    if ((RequireValues & ERequiresValues.MAX_SET) != 0)
                        allVals = allVals.Where(c => c.Max != null)
                                         .WhereForType<AbstractValue, DMXRangeWithValueRange>(r => r.IsMinMaxSet == true);
                }
                else
                {
                    // With RANGE_SET, both bounds must be present. If MIN_SET or MAX_SET is also
                    // set, a value range may satisfy either IsMinMaxSet or IsRangeSet; otherwise
                    // only IsRangeSet counts. The constructors' default flags take the first
                    // branch.
                    if ((RequireValues & ERequiresValues.MIN_MAX_SET) != 0)
                        allVals = allVals.Where(c => c.Min != null && c.Max != null)
                                         .WhereForType<AbstractValue, DMXRangeWithValueRange>(
                                             r => r.IsMinMaxSet == true || r.IsRangeSet == true);
                    else
                        allVals = allVals.Where(c => c.Min != null && c.Max != null)
                                         .WhereForType<AbstractValue, DMXRangeWithValueRange>(
                                             r => r.IsRangeSet == true);
                }

                // Materialized once here because the count checks below enumerate the sequence
                // several times.
                allVals = allVals.ToListIfRequired();

                Translatable error = null;

                // MULTIPLE takes precedence over ONE. The typed checks run only when neither is
                // set, and each one that fails overwrites the error found before it.
                if ((RequireValues & ERequiresValues.MULTIPLE) != 0)
                {
                    if (allVals.LessThenOrEqual(1))
                    {
                        // The same count on the unfiltered list decides the message: no entries
                        // defined at all, or entries present whose attributes are missing or
                        // invalid. For example, MULTIPLE with two entries in the file but one
                        // lacking Max gives the second message.
                        if (original.LessThenOrEqual(1))
                            error = Translatable._("Multiple proper defined ranges / steps required.");
                        else
                            error = Translatable._("Multiple proper defined ranges / steps required. Attributes are missing or invalid.");
                    }
                }
                else if ((RequireValues & ERequiresValues.ONE) != 0)
                {
                    if (allVals.Empty())
                    {
                        if (original.Empty())
                            error = Translatable._("At least 1 proper defined range / step required.");
                        else
                            error = Translatable._("At least 1 proper defined range / step required. Attributes are missing or invalid.");
                    }
                }
                else
                {
                    // Stays false unless a typed check ran. It limits the catch-all comparison
                    // below to flag sets with no count requirement.
                    bool handled = false;

                    if ((RequireValues & ERequiresValues.ONE_RANGE) != 0)
                    {
                        if (allVals.OfType<DMXRangeWithValueRange>().Empty())
                        {
                            if (original.OfType<DMXRangeWithValueRange>().Empty())
                                error = Translatable._("At least 1 proper defined range required.");
                            else
                                error = Translatable._("At least 1 proper defined range required. Attributes are missing or invalid.");
                        }
                        handled = true;
                    }

                    if ((RequireValues & ERequiresValues.ONE_STEP) != 0)
                    {
                        if (allVals.OfType<DMXRangeWithDiscreteValue>().Empty())
                        {
                            if (original.OfType<DMXRangeWithDiscreteValue>().Empty())
                                error = Translatable._("At least 1 proper defined step required.");
                            else
                                error = Translatable._("At least 1 proper defined step required. Attributes are missing or invalid.");
                        }
                        handled = true;
                    }

                    if ((RequireValues & ERequiresValues.MULTIPLE_RANGE) != 0)
                    {
                        if (allVals.OfType<DMXRangeWithValueRange>().LessThenOrEqual(1))
                        {
                            if (original.OfType<DMXRangeWithValueRange>().LessThenOrEqual(1))
                                error = Translatable._("Multiple proper defined ranges required.");
                            else
                                error = Translatable._("Multiple proper defined ranges required. Attributes are missing or invalid.");
                        }
                        handled = true;
                    }

                    if ((RequireValues & ERequiresValues.MULTIPLE_STEP) != 0)
                    {
                        if (allVals.OfType<DMXRangeWithDiscreteValue>().LessThenOrEqual(1))
                        {
                            if (original.OfType<DMXRangeWithDiscreteValue>().LessThenOrEqual(1))
                                error = Translatable._("Multiple proper defined steps required.");
                            else
                                error = Translatable._("Multiple proper defined steps required. Attributes are missing or invalid.");
                        }

                        handled = true;
                    }

                    // With no count rule in force, any entry dropped by the filter is still an
                    // error.
                    if (!handled && !(allVals.Count() == original.Count))
                    {
                        error = Translatable._(
                            "Some ranges / steps are invalid. Attributes are missing or invalid.");
                    }
                }

                if (error != null)
                {
                    // Strips the valid entries out of original so that only the rejected ones
                    // remain. The exception then lists the handler node first, followed by each
                    // rejected entry's XML node.
                    allVals.ForEach(c => original.Remove(c), false);
                    throw new XmlParseException(error,
                                                original.Select(c => c.BaseNode).Prepend(ddfnode).ToArray());
                }
            }

            // Bounds check: entries are converted to nullable doubles once, then compared against
            // each allowed range.
            var ranges = CheckedRanges;

            if (ranges.NotEmpty())
            {
                // Min and Max are converted with the invariant culture, and an entry with neither
                // bound is skipped.
                var allVals = getPossibleValues(EHandlerValueType.ALL)
                                        .Where(c => c.Min != null || c.Max != null)
                                        .Select(c => new
                                                         {
                                                             Max = c.Max != null ? Convert.ToDouble(c.Max, CultureInfo.InvariantCulture) : (double?)null,
                                                             Min = c.Min != null ? Convert.ToDouble(c.Min, CultureInfo.InvariantCulture) : (double?)null,
                                                             c.StringValue,
                                                             Node = c.BaseNode
                                                         }).ToList();

                // Ranges are visited from the highest Severaty down. Each range logs or throws for
                // at most one entry, the one whose Min or Max gives the worst result.
                foreach (var range in ranges.OrderByDescending(c => c.Severaty))
                {
                    // Each bound is rated by range.IsSupported, and a missing bound counts as
                    // NONE. Entries with no finding are dropped, and the highest numeric severity
                    // of Min and Max orders the rest.
                    var worstViolation = allVals.Select(c => new
                                                       {
                                                           MaxSeveraty = c.Max != null ? range.IsSupported((double)c.Max) : SupportedRanges.ESeveraty.NONE,
                                                           MinSeveraty = c.Min != null ? range.IsSupported((double)c.Min) : SupportedRanges.ESeveraty.NONE,
                                                           c.Node,
                                                           c.Min,
                                                           c.Max,
                                                           c.StringValue,
                                                           AllowedMin = range.Min,
                                                           AllowedMax = range.Max
                                                       })
                                      .Where(c => c.MaxSeveraty != SupportedRanges.ESeveraty.NONE || c.MinSeveraty != SupportedRanges.ESeveraty.NONE)
                                      .OrderByDescending(c => Math.Max((int)c.MaxSeveraty, (int)c.MinSeveraty))
                                      .FirstOrDefault();

                    if (worstViolation != null)
                    {
                        // The worse of the two bound ratings picks the log level. An ERROR rating
                        // stops parsing with an exception.
                        var worstCase = worstViolation.MaxSeveraty;

                        if (worstViolation.MinSeveraty > worstCase) worstCase = worstViolation.MinSeveraty;

                        switch (worstCase)
                        {
                            case SupportedRanges.ESeveraty.DEBUG:
                                log.Debug("Strange range value. Min={0} ({3}), Max={1} ({4}) in {2}", worstViolation.Min,
                                          worstViolation.Max, worstViolation.Node.GetSelfAndParentsString(), worstViolation.AllowedMin,
                                          worstViolation.AllowedMax);
                                break;
                            case SupportedRanges.ESeveraty.INFO:
                                log.Info("Strange range value. Min={0} ({3}), Max={1} ({4}) in {2}", worstViolation.Min,
                                         worstViolation.Max, worstViolation.Node.GetSelfAndParentsString(), worstViolation.AllowedMin,
                                         worstViolation.AllowedMax);
                                break;
                            case SupportedRanges.ESeveraty.WARN:
                                log.Warn("Unusual range value. Min={0} ({3}), Max={1} ({4}) in {2}", worstViolation.Min,
                                         worstViolation.Max, worstViolation.Node.GetSelfAndParentsString(), worstViolation.AllowedMin,
                                         worstViolation.AllowedMax);
                                break;
                            case SupportedRanges.ESeveraty.ERROR:
                                // The message includes the allowed bounds when the range defines
                                // at least one of them, and a plain invalid-entry exception is
                                // thrown otherwise.
                                if (worstViolation.AllowedMax != null || worstViolation.AllowedMin != null)
                                    throw XmlParseExceptionFactory.InvalidRangeStepMinMax(worstViolation.Node, worstViolation.StringValue,
                                                                               LumosTools.ObjectToString(worstViolation.AllowedMin),
                                                                               LumosTools.ObjectToString(worstViolation.AllowedMax));

                                throw XmlParseExceptionFactory.InvalidRangeStep(worstViolation.Node, worstViolation.StringValue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds one default entry when the handler has no possible values and the AddDefaultRangeIf
        /// flags allow it. Returns whether values exist afterwards, or true if IGNORE is set.
        /// </summary>
        protected bool GenerateDefaultRanges()
        {
            // IGNORE skips generation and reports success even when no entries exist.
            if ((AddDefaultRangeIf & EAddDefaultRangeType.IGNORE) != 0)
                return true;

            // The default is added only when nothing exists yet. Existing entries always return
            // true.
            if (getPossibleValues(EHandlerValueType.ALL).Empty())
            {
                var shouldGU = false;

                // NEVER leaves shouldGU false, so the method returns false. ALWAYS adds the
                // default unconditionally. Otherwise each condition flag that is present must
                // hold; for example ALL_EMPTY requires no nested handlers, no steps and no ranges.
                if (AddDefaultRangeIf != EAddDefaultRangeType.NEVER)
                {
                    shouldGU = true;
                    if ((AddDefaultRangeIf & EAddDefaultRangeType.ALWAYS) == 0)
                    {
                        if ((AddDefaultRangeIf & EAddDefaultRangeType.NO_NESTED_HANDLERS) ==
                            EAddDefaultRangeType.NO_NESTED_HANDLERS)
                            shouldGU &= NestedHandlers.Count == 0;
                        if ((AddDefaultRangeIf & EAddDefaultRangeType.NO_STEP_VALUES) ==
                            EAddDefaultRangeType.NO_STEP_VALUES)
                            shouldGU &=
                                getNestedHandlerValues(this, EHandlerValueType.ALL, typeof (DMXRangeWithDiscreteValue))
                                    .Empty();
                        if ((AddDefaultRangeIf & EAddDefaultRangeType.NO_RANGE_VALUES) ==
                            EAddDefaultRangeType.NO_RANGE_VALUES)
                            shouldGU &=
                                getNestedHandlerValues(this, EHandlerValueType.ALL, typeof (DMXRangeWithValueRange))
                                    .Empty();
                    }
                }

                if (shouldGU)
                {
                    // The entry uses the finest resolution that has a channel. With FineDMXOffset
                    // set and no ultra channels, for example, a FINE range is added.
                    var range = EDMXRangeType.DMX;
                    if (UltraFineDMXOffset >= 0)
                        range = EDMXRangeType.ULTRAFINE;
                    else if (UltraDMXOffset >= 0)
                        range = EDMXRangeType.ULTRA;
                    else if (FineDMXOffset >= 0) range = EDMXRangeType.FINE;
                    // With bounds 0 and 255 a DMXRangeWithValueRange spanning both is added. With
                    // both bounds at 0, a single discrete step at 0 is added instead.
                    if (defaultRangeMin == defaultRangeMax)
                        AddHandlerValue(new DMXRangeWithDiscreteValue(defaultRangeMin, range));
                    else AddHandlerValue(new DMXRangeWithValueRange(defaultRangeMin, defaultRangeMax, range));
                }

                return shouldGU;
            }
            return true;
        }

        /// <summary>
        /// Parent and nested change notifications share one handler that replays DesiredRangeValue.
        /// </summary>
        public override bool informParentValueChanged(EValueChangeType change, HALHandleContext parentContext)
        {
            log.Debug("{0}: Recieved ParentValueChangedEvent Information", HandlerName);
            return handleWhateverValueChangedEvent(change, parentContext);
        }

        protected override bool informNestedValueChanged(EValueChangeType change, HALHandleContext ctx)
        {
            log.Debug("{0}: Recieved NestedValueChangedEvent Information", HandlerName);
            return handleWhateverValueChangedEvent(change, ctx);
        }

        /// <summary>
        /// Reacts only to RANGE or VALUE changes, and only when a nested property is found. In
        /// RELEASE mode a stored desired value of 0 is not replayed. Returns true only when a new
        /// value was produced and its bag was added.
        /// </summary>
        private bool handleWhateverValueChangedEvent(EValueChangeType change, HALHandleContext eventCtx)
        {
            if ((change & EValueChangeType.RANGE) == EValueChangeType.RANGE ||
                (change & EValueChangeType.VALUE) == EValueChangeType.VALUE)
            {
                var prop = getNestedProperty(eventCtx, this);
                if (prop != null)
                    if (DesiredRangeValue != 0 || _zeroHandling != EZeroValueHandling.RELEASE)
                    {
                        // A nested context for the root property carries the stored desired value
                        // back through handlePropertyValue.
                        var ctx = eventCtx.CreateNestedContext(prop.RootDeviceProperty, DesiredRangeValue, null,
                                                               HandlerName);
                        log.Debug("{0}: call handlePropertyValue. Property: {1}, Value: {2}", HandlerName,
                                  prop.DisplayName, DesiredRangeValue);
                        var newValue = handlePropertyValue(DesiredRangeValue, ctx);
                        if (newValue != null)
                        {
                            ctx.AddHandleBag(CreateOneItem(ctx.Property, newValue));
                            return true;
                        }
                    }
            }
            return false;
        }

        /// <summary>
        /// Used as the property worker. It converts the context value to double, maps it through
        /// handlePropertyValue, converts the result back and adds it as a handle bag.
        /// </summary>
        public bool handleNumericValue(HALHandleContext ctx)
        {
            var val = convertValueToDouble(ctx);
            if (val == null)
            {
                log.Error("Unable to process invalid Value in {3} - {0} / {2}: {1}", ctx.Value,
                          new System.Diagnostics.StackTrace(true), ctx.Property != null ? ctx.Property.GetType().ToString() : "Unknown Property", GetType());
                return false;
            }

            // A null result means no entry matched. The method then returns false and adds no bag.
            var newVal = handlePropertyValue(val.Value, ctx);

            if (newVal != null)
            {
                var bag = convertDoubleToValue(newVal.Value, ctx);
                if (bag != null)
                {
                    ctx.AddHandleBag(CreateOneItem(ctx.Property, bag));
                    // Only helper handlers post-process their context here.
                    if (IsHelperHandler)
                        ProcessContextAfterHandle(ctx);
                }
                // Returns true whenever a value was produced, even if convertDoubleToValue gave
                // null and no bag was added.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts a plain double, the MinValue of a LumosDouble (null becomes 0) or the Value of a
        /// Raw. Any other value yields null, which handleNumericValue logs and rejects.
        /// </summary>
        protected virtual double? convertValueToDouble(HALHandleContext ctx)
        {
            if (ctx.Value is double)
                return (double)ctx.Value;
            
            var val = ctx.Value as LumosDouble;
            if (val != null)
                return val.MinValue ?? 0;
            
            var raw = ctx.Value as Raw;
            if (raw != null)
                return raw.Value;

            return null;
        }

        /// <summary>
        /// Identity by default; subclasses may wrap the mapped double in another value type.
        /// </summary>
        protected virtual Object convertDoubleToValue(double newVal, HALHandleContext ctx)
        {
            return newVal;
        }

        /// <summary>
        /// Virtual entry point; the default passes no type filter to handlePropValue.
        /// </summary>
        public virtual double? handlePropertyValue(double newVal, HALHandleContext ctx)
        {
            return handlePropValue(newVal, ctx);
        }

        /// <summary>
        /// Finds the entry holding the input plus Offset, clamps input outside all entries, and
        /// writes its DMX values under dependency blocks. Returns the new RangeValue, or null after
        /// releasing every block when nothing matched.
        /// </summary>
        protected double? handlePropValue(double newVal, HALHandleContext ctx, params String[] types)
        {
            // Stored before any processing, so replays start from the caller's value.
            DesiredRangeValue = newVal;
            newVal = preProcessDoubleValue(newVal);

            // val is the preprocessed value without the offset; it becomes RangeValue. newVal2
            // includes the offset and is the value actually matched and passed to getValue.
            double val = newVal;
            double newVal2 = newVal + Offset;
            AbstractValue prevMax = null;
            AbstractValue prevMin = null;
            AbstractValue desired = null;
            AbstractValue bestMatch = null;
            double bestMatchVal = double.MaxValue;

            // Only entries of type POSSIBLE for the given types and context take part.
            var allVals = getPossibleValues(EHandlerValueType.POSSIBLE, types, ctx);

            var oneFound = false;
            foreach (
                var entry in
                    allVals)
            {
                oneFound = true;

                var max = Convert.ToDouble(entry.Max, CultureInfo.InvariantCulture);
                var min = Convert.ToDouble(entry.Min, CultureInfo.InvariantCulture);

                // The first entry whose closed interval contains newVal2 wins. Entries after it
                // are not examined, so the tracking variables below cover only the entries visited
                // before it.
                if (max >= newVal2 && min <= newVal2)
                {
                    desired = entry;
                    break;
                }
                // These track the entry with the highest Max, the one with the lowest Min, and the
                // one with a bound closest to newVal2. They are used only when no entry contains
                // the value.
                if (prevMax == null || Convert.ToDouble(prevMax.Max, CultureInfo.InvariantCulture) < max)
                    prevMax = entry;
                if (prevMin == null || Convert.ToDouble(prevMin.Min, CultureInfo.InvariantCulture) > min)
                    prevMin = entry;
                // A tie on distance keeps the earlier entry. With [0,10] and [20,30] and input 15,
                // both distances are 5, so [0,10] remains bestMatch.
                if (bestMatch == null || Math.Abs(max - newVal2) < bestMatchVal ||
                    Math.Abs(min - newVal2) < bestMatchVal)
                {
                    bestMatch = entry;
                    bestMatchVal = Math.Min(Math.Abs(max - newVal2), Math.Abs(min - newVal2));
                }
            }
            if (oneFound)
            {
                // When HALSettings.IgnoreOutOfBounds is set, an unmatched value leaves desired
                // null, so the method releases its blocks and returns null.
                if (desired == null && !HALSettings.IgnoreOutOfBounds)
                {
                    double nmax = 0;
                    // Above the highest Max, the value is clamped to it. With a single range
                    // [0,100], Offset 10 and input 95, newVal2 = 105 becomes 100 while val stays
                    // 95.
                    if (prevMax != null && newVal2 > (nmax = Convert.ToDouble(prevMax.Max, CultureInfo.InvariantCulture)))
                    {
                        desired = prevMax;
                        newVal2 = nmax;
                        if (val > nmax)
                            val = nmax;
                    }
                    else
                    {
                        // Below the lowest Min, the value is clamped up to that Min in the same
                        // way.
                        double nmin = 0;
                        if (prevMin != null &&
                            newVal2 < (nmin = Convert.ToDouble(prevMin.Min, CultureInfo.InvariantCulture)))
                        {
                            desired = prevMin;
                            newVal2 = nmin;
                            if (val < nmin)
                                val = nmin;
                        }
                        else if (bestMatch != null)
                        {
                            // The value lies in a gap between entries, so it snaps to the nearest
                            // entry's bound. With [0,10], [20,30] and input 15, desired is [0,10],
                            // newVal2 > 10 gives newVal2 = 10, and val = 10.
                            var nval = Convert.ToDouble(bestMatch.Max, CultureInfo.InvariantCulture);
                            var nval2 = Convert.ToDouble(bestMatch.Min, CultureInfo.InvariantCulture);
                            desired = bestMatch;
                            if (newVal2 > nval) newVal2 = nval;
                            else newVal2 = nval2;
                            val = newVal2;
                        }
                    }
                }
                if (desired != null)
                {
                    // NONE only if the clamped value and offset output match the previous write,
                    // no Offset change is pending, and this is not a zero that must release a
                    // nonzero value in RELEASE mode. Everything else counts as a RANGE change.
                    EValueChangeType experimentalRangeChange =
                        val == RangeValue && // Range value is unchanged
                        newVal2 == RangeValue + Offset && // No Offset
                        !IgnoreRangeValue && // No explicit range change
                        !(newVal == 0 && RangeValue != 0 && _zeroHandling == EZeroValueHandling.RELEASE) ?  // Don't Zero Value if reset if off
                        EValueChangeType.NONE : EValueChangeType.RANGE;
                    // Cleared once the forced change has been classified, so only one call honours
                    // it.
                    IgnoreRangeValue = false;

                    var dependencyEqual = false;
                    // The change type is passed by reference, so setActualValue can update it; the
                    // branches below read it after this call.
                    var isvalchanged = setActualValue(desired, ref experimentalRangeChange, ctx);
                    var experimentalFree = false;
                    var experimentalBlocked = false;
                    // With no change, the write still happens if a dependency is free (holdsBlock
                    // gives null). A blocked dependency (true) only counts for a zero value under
                    // non-NORMAL handling. The loop stops once both cases have been seen.
                    if (experimentalRangeChange == EValueChangeType.NONE)
                    {
                        var blockStates = getDMXDependencies().Select(c => holdsBlock(c));
                        foreach (var blockState in blockStates)
                        {
                            experimentalFree |= blockState == null;
                            experimentalBlocked |= blockState == true;
                            if (experimentalFree && experimentalBlocked)
                                break;
                        }
                    }
                    if (isvalchanged)
                    {
                        var dependencies = getDMXDependencies();
                        // When the value changed and a bag already in the context shares one of
                        // this handler's DMX dependencies, the write below is skipped.
                        dependencyEqual = ctx.Bags(false).Any(c => c.Dependencys.Intersect(dependencies).Any());
                    }

                    // False only for a zero input whose zero handling is not NORMAL. Such a value
                    // takes the separate branch further down.
                    var actualChange = newVal != 0 || _zeroHandling == EZeroValueHandling.NORMAL;

                    // The write happens when no other bag in the context owns the dependencies,
                    // and the change type is VALUE or RANGE, or NONE with the free/blocked
                    // conditions above.
                    if (!dependencyEqual &&
                        ((experimentalRangeChange & EValueChangeType.VALUE) == EValueChangeType.VALUE ||
                         (experimentalRangeChange & EValueChangeType.RANGE) == EValueChangeType.RANGE ||
                         (experimentalRangeChange == EValueChangeType.NONE && (experimentalFree || (experimentalBlocked && !actualChange)))))
                    {
                        var outval = EValueOptions.NONE;
                        if (Invert) outval |= EValueOptions.INVERT;
                        var bag = new DMXValueBag();
                        // The chosen entry converts the offset value into a bag. If the result is
                        // not a DMXValueBag, an empty bag is used; it is not Initialized, so no
                        // channels are written.
                        var item = desired.getValue(newVal2, NestedHandlerNames, outval);
                        if (item is DMXValueBag)
                            bag = (DMXValueBag) item;

                        // Each configured channel (offset >= 0) is locked with _lockType before
                        // its value is set. RangeValue records the value without the offset.
                        if (actualChange)
                        {
                            if (bag.Initialized)
                            {
                                if (DMXOffset >= 0)
                                {
                                    aquireDependencyBlock(DMXOffset.ToString(), _lockType, ctx);
                                    setDMXValue(DMXOffset, bag.DMXValue, ctx);
                                }
                                if (FineDMXOffset >= 0)
                                {
                                    aquireDependencyBlock(FineDMXOffset.ToString(), _lockType, ctx);
                                    setDMXValue(FineDMXOffset, bag.FineDMXValue, ctx);
                                }
                                if (UltraDMXOffset >= 0)
                                {
                                    aquireDependencyBlock(UltraDMXOffset.ToString(), _lockType, ctx);
                                    setDMXValue(UltraDMXOffset, bag.UltraDMXValue, ctx);
                                }
                                if (UltraFineDMXOffset >= 0)
                                {
                                    aquireDependencyBlock(UltraFineDMXOffset.ToString(), _lockType, ctx);
                                    setDMXValue(UltraFineDMXOffset, bag.UltraFineDMXValue, ctx);
                                }
                            }
                            RangeValue = val;
                        }
                        else
                        {
                            if (bag.Initialized)
                            {
                                // A zero in BLOCKING mode takes an exclusive block. In RELEASE
                                // mode each block is dropped right after the write unless the
                                // context carries a dynamic value.
                                var dt = _zeroHandling == EZeroValueHandling.BLOCKING ? EDependencyBlockType.EXCLUSIVE : _lockType;
                                if (DMXOffset >= 0)
                                {
                                    aquireDependencyBlock(DMXOffset.ToString(), dt, ctx);
                                    setDMXValue(DMXOffset, bag.DMXValue, ctx);
                                    if (_zeroHandling == EZeroValueHandling.RELEASE && !ctx.IsDynamicValue)
                                        releaseDependencyBlock(DMXOffset.ToString(), ctx);
                                }
                                if (FineDMXOffset >= 0)
                                {
                                    aquireDependencyBlock(FineDMXOffset.ToString(), dt, ctx);
                                    setDMXValue(FineDMXOffset, bag.FineDMXValue, ctx);
                                    if (_zeroHandling == EZeroValueHandling.RELEASE && !ctx.IsDynamicValue)
                                        releaseDependencyBlock(FineDMXOffset.ToString(), ctx);
                                }
                                if (UltraDMXOffset >= 0)
                                {
                                    aquireDependencyBlock(UltraDMXOffset.ToString(), dt, ctx);
                                    setDMXValue(UltraDMXOffset, bag.UltraDMXValue, ctx);
                                    if (_zeroHandling == EZeroValueHandling.RELEASE && !ctx.IsDynamicValue)
                                        releaseDependencyBlock(UltraDMXOffset.ToString(), ctx);
                                }
                                if (UltraFineDMXOffset >= 0)
                                {
                                    aquireDependencyBlock(UltraFineDMXOffset.ToString(), dt, ctx);
                                    setDMXValue(UltraFineDMXOffset, bag.UltraFineDMXValue, ctx);
                                    if (_zeroHandling == EZeroValueHandling.RELEASE && !ctx.IsDynamicValue)
                                        releaseDependencyBlock(UltraFineDMXOffset.ToString(), ctx);
                                }
                            }
                            // After a zero write RangeValue is reset to 0, which drives the
                            // RELEASE condition in the change type and in the event handler.
                            RangeValue = 0;
                        }
                    }

                    // Also reached when the write was skipped, in which case the previous
                    // RangeValue is returned unchanged.
                    return RangeValue;
                }
            }
            // Reached when there are no possible entries or nothing matched. Every configured
            // channel's block is released so other handlers can use it.
            if (DMXOffset >= 0) releaseDependencyBlock(DMXOffset.ToString(), ctx);
            if (FineDMXOffset >= 0) releaseDependencyBlock(FineDMXOffset.ToString(), ctx);
            if (UltraDMXOffset >= 0) releaseDependencyBlock(UltraDMXOffset.ToString(), ctx);
            if (UltraFineDMXOffset >= 0) releaseDependencyBlock(UltraFineDMXOffset.ToString(), ctx);
            return null;
        }

        /// <summary>
        /// Hook applied after DesiredRangeValue is stored and before the offset is added; the
        /// default returns the input unchanged.
        /// </summary>
        protected virtual double preProcessDoubleValue(double newVal)
        {
            return newVal;
        }

        /// <summary>
        /// Entries can change while the handler initializes, so cached bounds are discarded here.
        /// </summary>
        protected override void afterInitializeHandler()
        {
            base.afterInitializeHandler();

            _minValueCache.Clear();
            _maxValueCache.Clear();
        }

        /// <summary>
        /// Subclasses whose entries depend on runtime state can return false to turn caching off.
        /// </summary>
        protected virtual bool CacheMinMaxValues
        {
            get { return true; }
        }

        public double MinValue
        {
            get { return getMinValue(null); }
        }

        /// <summary>
        /// Smallest Min among the possible entries, optionally filtered by type. It throws
        /// InvalidOperationException when no entry has a Min.
        /// </summary>
        public double getMinValue(string type)
        {
            // The null type filter is stored under a fixed string key so it can share the
            // dictionary.
            string key = type ?? "_NULL_yy_";
            // The cache is read and filled only after initialization, so values computed earlier
            // are never reused.
            if (IsInitialized && CacheMinMaxValues)
            {
                double rv;
                if (_minValueCache.TryGetValue(key, out rv))
                {
                    return rv;
                }
            }

            var vals = getPossibleValues(EHandlerValueType.ALL, type).NullToEmpty()
                               .Where(c => c.Min != null);

            if (vals.Empty())
            {
                throw new InvalidOperationException("Handler " + GetType().Name + " doesn't have any Ranges!");
            }

            // Bounds may be stored as any convertible type and are compared as invariant-culture
            // doubles.
            var rval = vals.Min(e => Convert.ToDouble(e.Min, CultureInfo.InvariantCulture));

            if (IsInitialized && CacheMinMaxValues)
            {
                _minValueCache[key] = rval;
            }

            return rval;
        }

        public double MaxValue
        {
            get { return getMaxValue(null); }
        }

        /// <summary>
        /// Mirror of getMinValue using the Max bounds and _maxValueCache, with the same caching and
        /// exception rules.
        /// </summary>
        public double getMaxValue(string type)
        {
            string key = type ?? "_NULL_yy_";
            if (IsInitialized && CacheMinMaxValues)
            {
                double rv;
                if (_maxValueCache.TryGetValue(key, out rv))
                {
                    return rv;
                }
            }

            var vals = getPossibleValues(EHandlerValueType.ALL, type).NullToEmpty()
                               .Where(c => c.Max != null);

            if (vals.Empty())
            {
                throw new InvalidOperationException("Handler " + GetType().Name + " doesn't have any Ranges!");
            }

            var rval = vals.Max(e => Convert.ToDouble(e.Max, CultureInfo.InvariantCulture));

            if (IsInitialized && CacheMinMaxValues)
            {
                _maxValueCache[key] = rval;
            }

            return rval;
        }

        /// <summary>
        /// Builds an IntensityType spanning the handler's full Min to Max range. It throws like
        /// getMinValue when no ranges exist.
        /// </summary>
        public virtual IPropertyType getTypeInstance<T>() where T : IComparable<T>, IComparable<double>
        {
            var min = MinValue;
            var max = MaxValue;
            // The third argument is true in RELEASE zero mode and null in the other modes.
            return new IntensityType<T>(min, max, _zeroHandling == EZeroValueHandling.RELEASE ? (bool?)true : null);
        }

        /// <summary>
        /// Wraps a single type name in an array; null means no type filter.
        /// </summary>
        protected IList<AbstractValue> getPossibleValues(EHandlerValueType handlerType, string type, HALHandleContext ctx = null)
        {
            return getPossibleValues(handlerType, type != null ? new[] {type} : null, ctx);
        }

        /// <summary>
        /// Keeps every value range, plus each discrete step whose value is null or of a type
        /// IsValueTypePossible accepts. Everything else is removed from the returned list.
        /// </summary>
        protected IList<AbstractValue> getPossibleValues(EHandlerValueType handlerType, string[] types = null, HALHandleContext ctx = null)
        {
            var vals = getNestedHandlerValues(this, handlerType, null, ctx, types);

            // Runs from the end so RemoveAt does not shift entries that have not been checked yet.
            for (var i = vals.Count - 1; i >= 0; i--)
            {
                var val = vals[i];

                if (val is DMXRangeWithValueRange)
                    continue;

                var ar = val as DMXRangeWithDiscreteValue;
                if (ar != null && (ar.Value == null || IsValueTypePossible(ar.Value.GetType())))
                    continue;

                vals.RemoveAt(i);
            }
            return vals;
        }

        /// <summary>
        /// Binds property handling to handleNumericValue.
        /// </summary>
        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            return new PropertyHandlerWorker(handleNumericValue);
        }

        /// <summary>
        /// A new empty list on each call, so this node declares no handled property dependencies.
        /// </summary>
        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get { return new List<PropertyDependencyBag>(); }
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            return null;
        }

        /// <summary>
        /// Accepts only int, long and double step values by default; subclasses can widen the set.
        /// </summary>
        protected virtual bool IsValueTypePossible(Type t)
        {
            return t == typeof (int) || t == typeof (long) || t == typeof (double);
        }

        /// <summary>
        /// Flag set consulted by GenerateDefaultRanges. IGNORE overrides all the others, and ALWAYS
        /// skips the condition flags.
        /// </summary>
        [Flags]
        protected enum EAddDefaultRangeType
        {
            NEVER = 0,
            ALWAYS = 1,
            NO_NESTED_HANDLERS = 2,
            NO_STEP_VALUES = 4,
            NO_RANGE_VALUES = 8,
            IGNORE = 16,
            /// <summary>
            /// All three conditions together: the default is added only when there are no nested
            /// handlers, steps or ranges.
            /// </summary>
            ALL_EMPTY = NO_NESTED_HANDLERS | NO_STEP_VALUES | NO_RANGE_VALUES
        }

        /// <summary>
        /// Flag set consulted by parseXmlNode. ONE and MULTIPLE are count rules; MIN_SET, MAX_SET
        /// and RANGE_SET choose the filter; the typed ONE_ and MULTIPLE_ flags count ranges or
        /// steps separately.
        /// </summary>
        [Flags]
        protected enum ERequiresValues
        {
            NONE = 0,
            ONE = 1 << 0,
            MULTIPLE = 1 << 1,
            MIN_SET = 1 << 2,
            MAX_SET = 1 << 3,
            RANGE_SET = 1 << 4,
            ONE_RANGE = 1 << 5,
            ONE_STEP = 1 << 6,
            MULTIPLE_RANGE = 1 << 7,
            MULTIPLE_STEP = 1 << 8,
            /// <summary>
            /// Combination tested as "either bit" in parseXmlNode, because the check uses != 0.
            /// </summary>
            MIN_MAX_SET = MIN_SET | MAX_SET
        }

        /// <summary>
        /// Generates the default entry before switching to helper mode. A second call does nothing,
        /// so the defaults are added at most once through this path.
        /// </summary>
        public void SetHelperHandler()
        {
            if (!IsHelperHandler)
            {
                GenerateDefaultRanges();
                IsHelperHandler = true;
            }
        }

        /// <summary>
        /// Re-runs the last handled context with DesiredValueForReprocessing. If no context has
        /// been handled yet, it does nothing.
        /// </summary>
        protected void ReprocessNode()
        {
            var ctx = getLastHandleContext();

            if (ctx != null)
            {
                // The new bag replaces the earlier one rather than adding a second. The context is
                // post-processed and passed to the mixer only when a value results.
                var newVal = handlePropertyValue(DesiredValueForReprocessing, ctx);
                if (newVal != null)
                {
                    ctx.ReplaceHandleBag(CreateOneItem(ctx.Property, newVal));
                    ProcessContextAfterHandle(ctx);
                    SYMEFENMixer.getInstance().ProcessExternalHALContext(ctx);
                }
            }
        }

        /// <summary>
        /// Defaults to the raw input from the last handlePropValue call, so a new Offset is applied
        /// to the original value rather than the clamped one.
        /// </summary>
        protected virtual double DesiredValueForReprocessing
        {
            get { return DesiredRangeValue; }
        }
    }
}
