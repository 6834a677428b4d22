/*
 * Drives a group of patched devices from one virtual dimmer and one RGB color property. Each
 * patched device has a fixed color of its own and a dimmer, a shutter, or both. When a color or
 * dimmer value arrives, it is split by RGBW logic into an RGB hue and a white share. Each device
 * then gets a strength from logic built from its own hue and the two hue deltas. A device with no
 * hue gets its brightness times the white share instead. The strength is scaled by the dimmer and
 * written to the device's dimmer and, optionally, its shutter. The per-device logic is cached by
 * device ID. The cache is cleared whenever a hue delta changes or the devices are reset. Patching,
 * shutter control, both deltas and the white automix mode are exposed as parameters of the color
 * property.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.HAL.Handler.Color;
using org.symefen.lumos.Kernel.HAL.Handler.Dimmer;
using org.symefen.lumos.Kernel.PropertyType;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace org.symefen.lumos.Kernel.HAL.Handler.Matrix
{
    using Color = System.Drawing.Color;

    internal sealed class ColorBridgeHandlerNode : AbstractPatchedDevicesHandlerNode<DevicePatching, string>
    {

        #region Constant Parameters

        /// <summary>
        /// getPropParameter and setPropParameter match these names exactly, while testPropParameter
        /// compares the delta names case-insensitively.
        /// </summary>
        private const string PARA_PATCHING = "Patching";
        private const string PARA_CONTROL_SHUTTER = "Control Shutter";
        private const string PARA_TOP_HUE_DELTA = "Top Hue Delta";
        private const string PARA_BOTTOM_HUE_DELTA = "Bottom Hue Delta";

        #endregion Constant Parameters

        private DimmerProperty dimmerProperty;
        private ColorProperty colorProperty;

        /// <summary>
        /// For each device ID, holds the device color the logic was built from and that logic. An
        /// entry is reused only while the stored color still equals the device's current color.
        /// </summary>
        private readonly Dictionary<string, Pair<Color, CustomColorLogic>> _colorSpots = new Dictionary<string, Pair<Color, CustomColorLogic>>();
        /// <summary>
        /// Holds devices whose color has no hue (grey or white tones): the color and its HSV value,
        /// which later scales the white share. Adding an entry to one cache removes that device
        /// from the other, so a device ID is never in both.
        /// </summary>
        private readonly Dictionary<string, Pair<Color, double>> _noColorSpots = new Dictionary<string, Pair<Color, double>>();

        /// <summary>
        /// In this starting mode, the hue given to device logic comes from the RGB part left after
        /// white is extracted, not from the raw input color.
        /// </summary>
        private readonly RGBWLogic _rgbwLogic = new RGBWLogic { Mode = ERGBWLogicHandling.AUTOMIX_SIMPLE_OFFSET };

        private int _topHueDelta;
        private int _bottomHueDelta;

        private static readonly ILumosLog log = LumosLogger.getInstance<ColorBridgeHandlerNode>();

        /// <summary>
        /// Setting through the properties runs their change checks. The defaults 10 and 45 satisfy
        /// the top ≤ bottom rule that setPropParameter enforces.
        /// </summary>
        private ColorBridgeHandlerNode() : base(new DevicePatching()) {
            TopHueDelta = 10;
            BottomHueDelta = 45;
        }

        protected override ILumosLog Log
        {
            get { return log; }
        }

        private LumosColor _colorValue;

        private LumosColor ColorValue
        {
            get
            {
                return _colorValue;
            }
            set
            {
                _colorValue = value;
                OnColorValueChanged();
            }
        }


        /// <summary>
        /// Cached device logic is built with the current deltas, so any change clears both caches.
        /// The range and ordering checks live only in setPropParameter; this setter accepts any
        /// value.
        /// </summary>
        public int TopHueDelta
        {
            get
            {
                return _topHueDelta;
            }
            set
            {
                if (_topHueDelta != value)
                {
                    _topHueDelta = value;
                    _colorSpots.Clear();
                    _noColorSpots.Clear();
                }
            }
        }


        public int BottomHueDelta
        {
            get
            {
                return _bottomHueDelta;
            }
            set
            {
                if (_bottomHueDelta != value)
                {
                    _bottomHueDelta = value;
                    _colorSpots.Clear();
                    _noColorSpots.Clear();
                }
            }
        }

        private void OnColorValueChanged()
        {
        }

        /// <summary>
        /// The patch string itself is the device ID.
        /// </summary>
        protected override string GetDeviceIDFromPatch(string patch)
        {
            return patch;
        }

        /// <summary>
        /// A device with neither a dimmer nor a shutter can't be driven. Returning false excludes
        /// it, as the log message states.
        /// </summary>
        protected override bool UsePatchedDevice(PatchedDeviceBag bag)
        {
            if (bag.DimmerProperty == null && bag.ShutterProperty == null)
            {
                log.Error("Device with ID {0} doesn't provide Shutter or Dimmer Property! It is removed from Patching list!", bag.Patch);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Always returns a two-slot array. Unused slots stay null when a property is missing or
        /// shutter control is off. Dimmers reset to 0, and shutters close only while ControlShutter
        /// is set.
        /// </summary>
        protected override Func<PatchedDeviceBag, Tuple<IDeviceProperty, object>[]> GetResetPatchedDevicesFunc()
        {
            return bag =>
            {
                var ret = new Tuple<IDeviceProperty, object>[2];
                var i = 0;
                if (bag.DimmerProperty != null) ret[i++] = Tuple.Create<IDeviceProperty, object>(bag.DimmerProperty, 0d);
                if (bag.ShutterProperty != null && ControlShutter) ret[i++] = Tuple.Create<IDeviceProperty, object>(bag.ShutterProperty, LumosBoolean.FALSE);
                return ret;
            };
        }

        /// <summary>
        /// Clears the caches so the next value rebuilds logic from the devices' current colors.
        /// </summary>
        protected override void AfterResetPatchedDevicesHook()
        {
            base.AfterResetPatchedDevicesHook();
            _colorSpots.Clear();
            _noColorSpots.Clear();
        }

        /// <summary>
        /// Only dimmer and color values get a worker; any other property gets null.
        /// </summary>
        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            if (prop is DimmerProperty) return handleDimmerValue;
            if (prop is ColorProperty) return handleColorValue;
            return null;
        }

        /// <summary>
        /// Stores the dimmer and recomputes with the last color. If no color has arrived yet, the
        /// recomputation returns early, but the dimmer value bag is still added.
        /// </summary>
        private bool handleDimmerValue(HALHandleContext ctx)
        {
            if (!(ctx.Value is double)) return false;
            var dimmer = (double)ctx.Value;
            DimmerValue = dimmer;
            handleColorAndDimmerValue(ColorValue, dimmer, ctx);
            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, dimmer, HandlerName, getDependencies()));
            return true;
        }

        /// <summary>
        /// Stores the color and recomputes using the last dimmer value kept in DimmerValue.
        /// </summary>
        private bool handleColorValue(HALHandleContext ctx)
        {
            var lc = ctx.Value as LumosColor;
            if (lc == null) return false;
            ColorValue = lc;
            handleColorAndDimmerValue(lc, DimmerValue, ctx);
            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, lc, HandlerName, getDependencies()));
            return true;
        }

        /// <summary>
        /// The HSV used for hue matching starts as the input color's own HSV. In
        /// AUTOMIX_SIMPLE_OFFSET mode it is replaced by the HSV of the RGB part of rgbGrid.
        /// Grayscale devices always use rgbGrid.W, whatever the mode.
        /// </summary>
        private void handleColorAndDimmerValue(LumosColor lc, double dimmer, HALHandleContext ctx)
        {
            if (lc == null) return;
            var rgbGrid = _rgbwLogic.calculate(lc);
            Func<PatchedDeviceBag, Tuple<IDeviceProperty, object>[]> helperFunc;
            var toUse = new HSV
            {
                H = lc.Hue,
                S = lc.Saturation,
                V = lc.Value
            };
            if (_rgbwLogic.Mode == ERGBWLogicHandling.AUTOMIX_SIMPLE_OFFSET)
            {
                toUse = HSVConverter.RGBtoHSV(rgbGrid.R, rgbGrid.G, rgbGrid.B);
            }
            helperFunc = bag =>
            {
                var propColor = bag.PropColor;
                // Devices with no color, or with black as their color, give null and are not
                // driven.
                if (!propColor.HasValue) return null;
                if (ColorTools.ColorsEqual(Color.Black, propColor.Value)) return null;
                Pair<Color, CustomColorLogic> spot = null;
                Pair<Color, double> noColorSpot = null;
                //Get from or create to "color spots" cache
                if (!_colorSpots.TryGetValue(bag.Device.ID, out spot) || !ColorTools.ColorsEqual(spot.Left, propColor.Value))
                {
                    if (!_noColorSpots.TryGetValue(bag.Device.ID, out noColorSpot) || !ColorTools.ColorsEqual(noColorSpot.Left, propColor.Value))
                    { //no noColorSpot found
                        var @hsv = HSVConverter.ColortoHSV(propColor.Value);
                        // A negative hue marks a color without hue, which is sent to the grayscale
                        // branch.
                        if (hsv.H >= 0.0d)
                        { //real color
                            // The logic is built around the device's own hue and carries the
                            // device's saturation and value.
                            var logic = CustomColorLogicFactory.CreateWithDelta(hsv.H, TopHueDelta, BottomHueDelta);
                            logic.Value = hsv.V;
                            logic.Saturation = hsv.S;
                            spot = Pair.Create(propColor.Value, logic);
                            _colorSpots[bag.Device.ID] = spot;
                            _noColorSpots.Remove(bag.Device.ID);
                        }
                        else
                        { //black, grayscale, etc. color
                            noColorSpot = Pair.Create(propColor.Value, hsv.V);
                            _noColorSpots[bag.Device.ID] = noColorSpot;
                            spot = null;
                            _colorSpots.Remove(bag.Device.ID);
                        }
                    }
                }
                double strength;
                if (spot != null)
                { // COLOR DEVICE
                    var hue = toUse.H;
                    // A hue outside 0–360 gives strength 0, and so does a null result from the
                    // logic.
                    strength = LumosTools.Between(hue, 0, 360) ? spot.Right.calculate(hue, toUse.S, toUse.V) ?? 0 : 0;
                }
                else if (noColorSpot != null)
                { // GRAYSCALE DEVICE
                    // For example, a device value of 0.5 and a white share of 0.8 give 0.4 before
                    // the dimmer is applied.
                    strength = noColorSpot.Right * rgbGrid.W;
                }
                else return null; // No Handling
                // The dimmer is the raw value from the 0–100 intensity type. For example, 0.4 ×
                // 100 gives 40.
                strength *= dimmer;
                var ret = new Tuple<IDeviceProperty, object>[2];
                var i = 0;
                if (bag.DimmerProperty != null) ret[i++] = Tuple.Create<IDeviceProperty, object>(bag.DimmerProperty, strength);
                if (ControlShutter && bag.ShutterProperty != null)
                {
                    // A shutter-only device opens at a strength of 50 or more, so 40 keeps it
                    // closed. A device that also has a dimmer opens at 1 or more.
                    var upperBound = bag.DimmerProperty == null ? 50 : 1;
                    var newShutter = (LumosBoolean)(strength >= upperBound);
                    // The shutter is written only when its value changes, so repeated updates
                    // don't resend it. When it is unchanged, that slot stays null.
                    if (!object.Equals(bag.ShutterProperty.CurrentValue.Value, newShutter))
                    {
                        ret[i++] = Tuple.Create<IDeviceProperty, object>(bag.ShutterProperty, newShutter);
                    }
                }
                return ret;
            };
            ProcessFlatedList(helperFunc, ctx);
        }

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // Both handled properties are created on first read and reused. The color property
                // offers RGB only.
                if (dimmerProperty == null)
                {
                    dimmerProperty = new DimmerProperty(ParentBeam);
                }
                if (colorProperty == null)
                {
                    colorProperty = new ColorProperty(ParentBeam, hasRgb: true, hasCmy: false, hasHsv: false);
                }
                return new List<PropertyDependencyBag> { new PropertyDependencyBag(dimmerProperty, getDependencies()), new PropertyDependencyBag(colorProperty, getDependencies()) };
            }
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {

            // The dimmer ranges over 0–100, and the color starts at black.
            if (prop is DimmerProperty) return new IntensityType<double>(0d, 100d, null);
            if (prop is ColorProperty) return new ColorType { ColorValue = LumosColor.Black };
            return null;
        }

        protected override List<DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop)
        {
            // The base list may be null, so a new list is used in that case.
            var ret = base.getPropParameters(prop) ?? new List<DevicePropertyParameter>();
            if (prop is ColorProperty)
            {
                ret.Add(new DevicePropertyParameter(PARA_PATCHING, typeof(DevicePatching), EGenericParameterOptions.OPTIONAL));
                ret.Add(new DevicePropertyParameter(PARA_CONTROL_SHUTTER, typeof(bool)));
                ret.Add(new DevicePropertyParameter(PARA_TOP_HUE_DELTA, typeof(int)));
                ret.Add(new DevicePropertyParameter(PARA_BOTTOM_HUE_DELTA, typeof(int)));
                // Adds an enumerated parameter for the RGBW mode, built by GetParameterInstance.
                ret.Add(ParameterTools.GetParameterFromEnum<ERGBWLogicHandling, DevicePropertyParameter>(GetParameterInstance));
            }
            return ret;
        }

        protected override object getPropParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop)
        {
            if (prop is ColorProperty)
            {
                switch (parameter.Name)
                {
                    case PARA_PATCHING: return Patching;
                    case PARA_CONTROL_SHUTTER: return ControlShutter;
                    case PARA_TOP_HUE_DELTA: return TopHueDelta;
                    case PARA_BOTTOM_HUE_DELTA: return BottomHueDelta;
                    default:
                        // The mode is returned wrapped in its value container, not as the raw
                        // enum.
                        if (parameter.Name.Equals("WhiteAutomixMode")) return _rgbwLogic.Mode.GetValueContainer();
                        break;
                }
            }
            return base.getPropParameter(parameter, prop);
        }

        protected override bool? setPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            if (prop is ColorProperty)
            {
                switch (parameter.Name)
                {
                    case PARA_PATCHING:
                        {
                            if (value is DevicePatching)
                            {
                                var newPatching = (DevicePatching)value;
                                Patching = newPatching;
                                return true;
                            }
                            return false;
                        }
                    case PARA_CONTROL_SHUTTER:
                        {
                            if (!(value is bool)) return false;
                            ControlShutter = (bool)value;
                            return true;
                        }
                    case PARA_TOP_HUE_DELTA:
                        {
                            if (!(value is int)) return false;
                            var newTopHueDelta = (int)value;
                            // The value must pass Between(0, 180) and must not exceed the bottom
                            // delta. For example, with a bottom delta of 45, a top delta of 50 is
                            // rejected.
                            if (newTopHueDelta.Between(0, 180) && newTopHueDelta <= BottomHueDelta)
                            {
                                TopHueDelta = newTopHueDelta;
                                return true;
                            }
                            return false;
                        }
                    case PARA_BOTTOM_HUE_DELTA:
                        {
                            if (!(value is int)) return false;
                            var newBottomHueDelta = (int)value;
                            // The mirror rule: the value must pass Between(0, 180) and must not be
                            // below the top delta.
                            if (newBottomHueDelta.Between(0, 180) && newBottomHueDelta >= TopHueDelta)
                            {
                                BottomHueDelta = newBottomHueDelta;
                                return true;
                            }
                            return false;
                        }
                    default:
                        {
                            // Names other than the white automix mode go to the base class.
                            if (!parameter.Name.Equals("WhiteAutomixMode")) return base.setPropParameter(parameter, value, prop);
                            if (value is ParameterValueContainer)
                            {
                                // Accepts the mode either inside a value container or as the raw
                                // enum; anything else returns false.
                                _rgbwLogic.Mode = (ERGBWLogicHandling)((ParameterValueContainer)value).Value;
                            }
                            else if (value is ERGBWLogicHandling) _rgbwLogic.Mode = (ERGBWLogicHandling)value;
                            else return false;
                            return true;
                        }
                }
            }
            return base.setPropParameter(parameter, value, prop);
        }

        protected override bool? testPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            // These checks apply to any property, not just the color property. Patching and
            // shutter control fall through to the base check.
            if (parameter.Name.Equals("WhiteAutomixMode")) return (value is ParameterValueContainer && ((ParameterValueContainer)value).Value is ERGBWLogicHandling) || value is ERGBWLogicHandling;
            if (parameter.Name.EqualsIgnoreCase(PARA_TOP_HUE_DELTA)) return value is int && ((int)value).Between(0, 180) && ((int)value) <= BottomHueDelta;
            if (parameter.Name.EqualsIgnoreCase(PARA_BOTTOM_HUE_DELTA)) return value is int && ((int)value).Between(0, 180) && ((int)value) >= TopHueDelta;
            return base.testPropParameter(parameter, value, prop);
        }

        protected override object getPropHighlightValue(IDeviceProperty prop)
        {
            if (prop is ColorProperty) return LumosColor.HIGHLIGHT_VALUE;
            return base.getPropHighlightValue(prop);
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get { return colorProperty; }
        }

        /// <summary>
        /// Every dependency bag this node creates depends on the fixture bundle's default ID.
        /// </summary>
        protected override IEnumerable<string> getDependencies()
        {
            yield return LumosFixtureHandlerBundle.DEFAULT_ID;
        }

        /// <summary>
        /// Builds a required, enumerated parameter with the given display name and allowed values.
        /// </summary>
        private DevicePropertyParameter GetParameterInstance(string name, string displayName, Type paraType, object[] enumValues)
        {
            var sdhp = new DevicePropertyParameter(name, paraType, EGenericParameterOptions.REQUIRED | EGenericParameterOptions.ENUMERATED, enumValues)
            {
                DisplayName = displayName
            };
            return sdhp;
        }
    }
}
