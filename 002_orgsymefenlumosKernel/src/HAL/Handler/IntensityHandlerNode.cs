/*
 * Drives a beam's intensity from a dimmer property and an optional strobe property over the value
 * range 0 to 100. Dimmer values are reshaped by preheat, limit and a dimming curve before they
 * reach the base range handling. Strobe values start a StrobeEmulator whose on and off callbacks
 * push either the remembered dimmer value or 0 through the base handler. Preheat, limit, curve and
 * beam color are exposed as property parameters. Preheat and limit are validated so that 0 ≤
 * Preheat ≤ Limit ≤ 100 always holds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Run;
using System.Xml;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Scene.Fade.Curve;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    internal sealed class IntensityHandlerNode : AbstractRangesHandlerNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance<IntensityHandlerNode>();

        private const string PREHEAT_PARA = "Preheat";
        private const string LIMIT_PARA = "Limit";
        private const string DIMMING_CURVES_PARA = "Dimming Curves";
        private const string BEAM_COLOR_PARA = "Beam Color";

        private bool _strobeOff;
        /// <summary>
        /// The context of the most recent strobe value, reused by the emulator callbacks because
        /// they have no context of their own.
        /// </summary>
        private HALHandleContext _lastStrobeContext;
        /// <summary>
        /// Created lazily on the first strobe value, so StrobeValue reads 0 and ignores writes
        /// until then.
        /// </summary>
        private Handler.Helper.StrobeEmulator _strobeEmulator;

        private IntensityHandlerNode()
            : base(0, 100, EAddDefaultRangeType.NO_NESTED_HANDLERS, EZeroValueHandling.BLOCKING, EDependencyBlockType.BELOW_TIMESTAMP) {
            Limit = 100;
            DimmingCurve = CurveManager.getInstance().getFadeCurveInstance(CurveManager.DEFAULT_FADE_CURVE);
            RequireValues = ERequiresValues.ONE;
            BeamColor = null;

            // Construction fails outright if the default curve cannot be found, so DimmingCurve is
            // never null afterwards.
            if (DimmingCurve == null) throw new InvalidOperationException("Fade curve is null!");
        }

        public IntensityHandlerNode(int dmxOffset)
            : base(0, 100, EAddDefaultRangeType.NO_NESTED_HANDLERS, EZeroValueHandling.BLOCKING, EDependencyBlockType.BELOW_TIMESTAMP, dmxOffset, -1, -1, -1) {
            Limit = 100;
            DimmingCurve = CurveManager.getInstance().getFadeCurveInstance(CurveManager.DEFAULT_FADE_CURVE);
            RequireValues = ERequiresValues.ONE;
            BeamColor = null;

            if (DimmingCurve == null) throw new InvalidOperationException("Fade curve is null!");
        }

        public DimmerProperty DimmerProperty { get; private set; }

        public double StrobeValue
        {
            get { return _strobeEmulator == null ? 0 : _strobeEmulator.Frequency; }
            // Writes go through the emulator's Frequency setter, so reading StrobeValue back gives
            // the rounded and clamped frequency, not the raw speed.
            private set { if (_strobeEmulator != null) _strobeEmulator.Frequency = value; }
        }

        /// <summary>
        /// The last requested dimmer level before preprocessing, replayed when the strobe turns
        /// back on or stops.
        /// </summary>
        private double DimmerValue { get; set; }

        private StrobeProperty StrobeProperty{ get; set;}


        private double Preheat { get; set; }

        private double Limit { get; set; }

        private DeviceColor BeamColor { get; set; }

        private IFadeCurve DimmingCurve { get; set; }

        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            get
            {
                //No Ranges supported
                yield return SupportedRanges.CreateError(0, 100);
            }
        }

        public override void parseXmlNode(XmlNode ddfnode)
        {
            base.parseXmlNode(ddfnode);
            //beamcolor
            var bcStr = ddfnode.GetAttributeIgnoreCase("defaultbeamcolor");
            if (ColorTools.TryString2Color(bcStr, out System.Drawing.Color c))
            {
                // A beam color already set, for example by a parameter, takes precedence over the
                // DDF attribute.
                if(BeamColor == null) BeamColor  = (DeviceColor)c;
            }
            else if (bcStr != null) log.Warn("Invalid or not existing Beam Color \"{0}\" in DDF {1}!", bcStr, ddfnode.GetSelfAndParentsString());
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            // Dimmer values take the base numeric path, which ends in preProcessDoubleValue;
            // strobe values take the emulator path; any other property gets no worker.
            if (prop is DimmerProperty) return handleNumericValue;
            if (prop is StrobeProperty) return handleStrobeValue;
            return null;
        }

        public override double? handlePropertyValue(double newVal, HALHandleContext ctx)
        {
            // The level is always remembered, even when it is not applied now.
            DimmerValue = newVal;
            if (_strobeOff && StrobeValue > 0)
            {
                // During a strobe off phase the new level is held back, and the next StrobeOn
                // applies it from DimmerValue.
                return null;
            }
            return base.handlePropertyValue(newVal, ctx);
        }

        private bool handleStrobeValue(HALHandleContext ctx)
        {
            var st = ctx.Value as PropertyType.Strobe;
            if (st == null) return false;

            _lastStrobeContext = ctx;

            if (_strobeEmulator == null)
            {
                _strobeEmulator = new Handler.Helper.StrobeEmulator("Intensity-Strobe");
                _strobeEmulator.StrobeOff += handleEmulatorStrobeOff;
                _strobeEmulator.StrobeOn += handleEmulatorStrobeOn;
            }

            // Setting the speed starts, retunes or stops the emulator timer.
            StrobeValue = st.Speed;

            //turn strobe off
            if (Math.Abs(StrobeValue) < 0.01)
            {
                //Trigger handling to reset dimmer to current value
                base.handlePropertyValue(DimmerValue, ctx);
            }

            //Add bag so sequence won't be stopped by worker result
            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, (PropertyType.Strobe)StrobeValue, HandlerName, getDependencies()));

            return true;
        }

        private void handleEmulatorStrobeOff(object sender, EventArgs args)
        {
            _strobeOff = true;
            // Calls the base method directly, skipping this class's override, so the 0 is not
            // stored as DimmerValue and the off phase is never suppressed.
            base.handlePropertyValue(0, _lastStrobeContext);
        }

        private void handleEmulatorStrobeOn(object sender, EventArgs args)
        {
            _strobeOff = false;
            // Restores the remembered level, including any value that arrived during the off
            // phase.
            base.handlePropertyValue(DimmerValue, _lastStrobeContext);
        }

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                if (DimmerProperty == null)
                {
                    // Created once and kept, so every call returns a bag for the same property
                    // instance.
                    DimmerProperty = new DimmerProperty(ParentBeam);
                }
                var lst = new List<PropertyDependencyBag>();
                //add property But DON'T CLONE when parent is MatrixNode
                lst.Add(new PropertyDependencyBag(DimmerProperty, getDependencies(), ParentHandler is Matrix.MatrixHandlerNode || ParentHandler is Radix.RadixHandlerNode));
                return lst;
            }
        }

        protected override List<PropertyDependencyBag> OptionalPropHandleProperties
        {
            get
            {
                if (StrobeProperty == null)
                {
                    // Strobe is optional; like the dimmer property it is created once on first
                    // use.
                    StrobeProperty = new StrobeProperty(ParentBeam);
                }
                var lst = new List<PropertyDependencyBag>();
                //add property But DON'T CLONE when parent is MatrixNode
                lst.Add(new PropertyDependencyBag(StrobeProperty, getDependencies(), ParentHandler is Matrix.MatrixHandlerNode || ParentHandler is Radix.RadixHandlerNode));
                return lst;
            }
        }


        protected override PropertyType.IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            // The strobe range matches the emulator's 0 to 5 Hz, so values outside it are not
            // offered as valid.
            if (prop is StrobeProperty) return new StrobeType(Handler.Helper.StrobeEmulator.EMULATOR_MIN, Handler.Helper.StrobeEmulator.EMULATOR_MAX);
            IntensityType<double> t = new IntensityType<double>(MinValue, MaxValue, null);
            // Applies the node's default value when there is one; otherwise the type keeps its own
            // initial value.
            if (DefaultVal.HasValue) t.DoubleValue = (double)DefaultVal.Value;
            return t;
        }

        protected override List<DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop)
        {
            var ret = base.getPropParameters(prop);
            // Only the dimmer property gets the intensity parameters; strobe gets just the base
            // parameters.
            if (prop is DimmerProperty)
            {
                ret.Add(new DevicePropertyParameter(PREHEAT_PARA, typeof (double)));
                ret.Add(new DevicePropertyParameter(LIMIT_PARA, typeof (double)));
                ret.Add(new DevicePropertyParameter(DIMMING_CURVES_PARA, typeof (string),
                    EGenericParameterOptions.MAKE_LIST.Or(EGenericParameterOptions.ALLOW_DEVICE_BEAM_OVERWRITE),
                    CurveManager.getInstance().Curves.ToArray()));
                
                var blc = EGenericParameterOptions.MAKE_LIST.Or(EGenericParameterOptions.ALLOW_DEVICE_BEAM_OVERWRITE);
                // With a single beam, the beam color can also be overwritten at device level.
                if (ParentBeam.ParentDevice.Beams.Count == 1) blc = blc.Or(EGenericParameterOptions.OVERWRITE_WITH_DEVICE);
                var blp = new DevicePropertyParameter(BEAM_COLOR_PARA, typeof (DeviceColor), blc);
                ret.Add(blp);
            }
            return ret;
        }

        protected override object getPropParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop)
        {
            if (parameter.Name == PREHEAT_PARA) return Preheat;
            if (parameter.Name == LIMIT_PARA) return Limit;
            // Returns an empty string rather than null when no curve is set.
            if (parameter.Name == DIMMING_CURVES_PARA) return DimmingCurve != null ? DimmingCurve.Name : string.Empty;
            if (parameter.Name == BEAM_COLOR_PARA) return BeamColor;

            return base.getPropParameter(parameter, prop);
        }

        protected override bool? testPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            // Preheat and limit are checked against each other, so raising both may need limit
            // first, for example Preheat 20 → 60 while Limit is 50 fails until Limit is raised.
            if (parameter.Name == PREHEAT_PARA) return value is double && (((double)value).Between(0, Limit));
            if (parameter.Name == LIMIT_PARA) return value is double && (((double)value).Between(Preheat, 100));

            return base.testPropParameter(parameter, value, prop);
        }

        protected override bool? setPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            if (parameter.Name == PREHEAT_PARA)
            {
                if (value is double && (((double)value).Between(0, Limit)))
                {
                    Preheat = (double)value;
                    // Each accepted preheat, limit or curve change reprocesses the node, since
                    // preProcessDoubleValue depends on them; a beam color change does not.
                    ReprocessNode();
                    return true;
                }
                return false;
            }           
            if (parameter.Name == LIMIT_PARA)
            {
                if (value is double && (((double)value).Between(Preheat, 100)))
                {
                    Limit = (double)value;
                    ReprocessNode();
                    return true;
                }
                return false;
            }
            if (parameter.Name == DIMMING_CURVES_PARA)
            {
                IFadeCurve df = null;
                // Accepts either a curve instance or a curve name looked up in CurveManager; an
                // unknown name returns false and leaves the current curve in place.
                if (value is IFadeCurve) df = value as IFadeCurve;
                else if (value is string) df = CurveManager.getInstance().getFadeCurveInstance(value as string);
                if (df == null) return false;
                DimmingCurve = df;
                ReprocessNode();
                return true;
            }
            if (parameter.Name == BEAM_COLOR_PARA)
            {
                if (value is DeviceColor) BeamColor = (DeviceColor)value;
                else if(value is System.Drawing.Color) BeamColor = (DeviceColor)(System.Drawing.Color)value;
                else return false;
                return true;
            }

            return base.setPropParameter(parameter, value, prop);
        }

        protected override object getPropBlackoutValue(IDeviceProperty prop)
        {
            // Blackout and highlight only apply to intensity-type properties, mapping to the range
            // ends; other properties get null.
            if (prop.PropertyType == EPropertyType.Intensity) return MinValue;
            return null;
        }

        protected override object getPropHighlightValue(IDeviceProperty prop)
        {
            if (prop.PropertyType == EPropertyType.Intensity) return MaxValue;
            return null;
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get { return DimmerProperty; }
        }

        protected override double preProcessDoubleValue(double newVal)
        {
            // Every dimmer value passes through here, so the preheat, limit and dimming curve
            // settings shape all output.
            double dt = IntensityTools.CalculateValueUsingEverything(newVal, Preheat, Limit, DimmingCurve);
            return dt;
        }
    }

    internal static class IntensityTools
    {
        /// <summary>
        /// In extrapolating mode the input is scaled into the preheat to limit band; otherwise the
        /// value is clamped to that band. Without a curve, value 5 with preheat 10 and limit 90
        /// gives 10 + 0.05 × 80 = 14 when extrapolating and 10 when clamping, while value 50 gives
        /// 50 in both modes.
        /// </summary>
        public static double CalculateValueUsingEverything(double value, double preheat = 0, double limit = 100, IFadeCurve dimmingCurve = null)
        {
            bool extra = HALSettings.ExtrapolatingDimmer;
            if (dimmingCurve != null)
            {
                // The curve takes a 0 to 1 fraction; in clamping mode its result is scaled back to
                // 0 to 100 before being limited.
                return extra ? preheat + dimmingCurve.getFadeValue(value / 100) * (limit - preheat) : Math.Max(preheat, Math.Min(limit, dimmingCurve.getFadeValue(value / 100) * 100));
            }
            return extra ? preheat + value / 100 * (limit - preheat) : Math.Max(preheat, Math.Min(limit, value));
        }
    }
}
