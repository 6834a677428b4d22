/*
 * Splits a requested color across optional CMY, RGB and HSV sub-handlers and any number of color
 * wheel sub-handlers, all exposed as one color property plus an optional wheel rotation property.
 * handleLumosColorValue routes each incoming LumosColor either to explicit per-wheel colors, to a
 * generic wheel color, or to the channel handlers, and records what was applied as a handle bag on
 * the context. PropHandleProperties builds the properties from whichever sub-handlers are
 * registered when it is read, and initializeHandler fills the wheel color mixture table used by
 * getMixtureColor. Value changes reported by wheels flow back through the event handlers and
 * informWheelChanged, which patch that wheel's slot in this node's current value. Parameter
 * queries go to the wheels, then CMY, HSV, RGB and finally the base class, and the first non-null
 * answer wins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Xml;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;


namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    using Color = System.Drawing.Color;

    /// <summary>
    /// Implements IWheelHandlerParentNode so wheel sub-handlers can push their changed values back
    /// through informWheelChanged.
    /// </summary>
    internal sealed class ColorHandlerNode : AbstractHandlerNode, IWheelHandlerParentNode
    {
        #region Members

        /// <summary>
        /// List position equals each wheel's WheelIndex, assigned in AddNestedHandler;
        /// handleWheelrotationValue and the per-wheel slots of LumosColor and LumosDouble values
        /// rely on that match.
        /// </summary>
        private readonly List<ColorwheelHandlerNode> colorwheels = new List<ColorwheelHandlerNode>();
        /// <summary>
        /// Each channel handler is null when absent and can be set only once; a second one of the
        /// same kind makes AddNestedHandler throw.
        /// </summary>
        private CMYColorHandlerNode _cmy;
        private RGBColorHandlerNode _rgb;
        private HSVColorHandlerNode _hsv;

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (ColorHandlerNode));

        #endregion Members

        #region Public Constructors

        /// <summary>
        /// Private, so no other class can create an instance with new.
        /// </summary>
        private ColorHandlerNode()
        {
        }

        #endregion Public Constructors

        #region properties

        #region properties

        /// <summary>
        /// Stays null until PropHandleProperties runs with at least one sub-handler registered;
        /// getColorwheelProperty dereferences it, so it must not be called before then.
        /// </summary>
        private ColorProperty ColorProperty { get; set; }
        /// <summary>
        /// Remains null when no wheel has rotation dependencies, and getWheelRotationProperty then
        /// returns null.
        /// </summary>
        private WheelRotationProperty WheelRotationProperty { get; set; }

        public bool HasColorwheels => colorwheels.Count > 0;

        public bool HasRGB => _rgb != null;

        public int RGBChannelCount
        {
            get
            {
                if (!HasRGB) return 0;

                // Red, green and blue plus the RGB handler's extra channels; with two extra
                // channels the count is 3 + 2 = 5, and it is 0 without an RGB handler.
                return 3 + _rgb.AdditionalColorChannelCount;
            }
        }

        public bool HasCMY => _cmy != null;

        public bool HasHSV => _hsv != null;

        /// <summary>
        ///     Gets the color wheel property.
        /// </summary>
        /// <param name="colorwheelIndex">The color wheel index.</param>
        /// <returns></returns>
        public ColorwheelProperty getColorwheelProperty(int colorwheelIndex)
            => ColorProperty.Colorwheels.FirstOrDefault(c => c.WheelIndex == colorwheelIndex);

        public WheelRotationSubProperty getWheelRotationProperty(int colorwheelIndex)
        {
            // Looked up by WheelIndex; a wheel without a rotation sub-property yields null.
            if (WheelRotationProperty != null) return WheelRotationProperty.Wheels.FirstOrDefault(w => w.WheelIndex == colorwheelIndex);
            // Reached when no wheel declared rotation dependencies, so no rotation property exists
            // for any index.
            return null;
        }

        #endregion
        #endregion

        public override bool AddNestedHandler(IPropertyHandlerNode nestedHandler)
        {
            // The base class decides whether the handler is accepted; only accepted handlers are
            // sorted into the fields below.
            bool returnValue = base.AddNestedHandler(nestedHandler);

            if (returnValue)
            {
                if (nestedHandler is CMYColorHandlerNode)
                {
                    // The base call has already accepted the duplicate when this parse exception
                    // is thrown.
                    if (HasCMY) throw XmlParseExceptionFactory.NodeAlreadyDefined("CMY", null);
                    _cmy = (CMYColorHandlerNode)nestedHandler;
                }
                else if (nestedHandler is HSVColorHandlerNode)
                {
                    if (HasHSV) throw XmlParseExceptionFactory.NodeAlreadyDefined("HSV", null);
                    _hsv = (HSVColorHandlerNode) nestedHandler;
                }
                else if (nestedHandler is RGBColorHandlerNode)
                {
                    if (HasRGB) throw XmlParseExceptionFactory.NodeAlreadyDefined("RGB", null);
                    _rgb = (RGBColorHandlerNode) nestedHandler;
                }
                else if (nestedHandler is ColorwheelHandlerNode)
                {
                    ColorwheelHandlerNode c = (ColorwheelHandlerNode) nestedHandler;
                    // The index is the count before adding, so wheels are numbered 0, 1, 2 in the
                    // order they are added; it must be set before Add.
                    c.WheelIndex = colorwheels.Count;
                    // Rebuilds the mixture table when a wheel's selectable colors change, and
                    // forwards the wheel's value changes into this node's combined value.
                    c.PossibleValuesChanged += ColorWheelHandlerNode_PossibleColorsChanged;
                    c.DevicePropertyCurrentValueChanged += ColorwheelHandlerNode_DevicePropertyCurrentValueChanged;
                    colorwheels.Add(c);
                }
            }

            return returnValue;
        }

        private void ColorwheelHandlerNode_DevicePropertyCurrentValueChanged(object sender, CurrentValueChangedEventArgs e)
        {
            ColorwheelHandlerNode colorwheel = sender as ColorwheelHandlerNode;
            // Reads this node's own current value for the property named in the event; with no
            // value yet the change is ignored.
            object currentValue = getCurrentValue(e.Property as IDeviceProperty);

            if (colorwheel == null || currentValue == null) return;

            // Rotation case: the wheel's new double goes into its slot of the combined
            // LumosDouble, and an event is raised only when SetWhateverIndexValue reports a
            // change.
            if (currentValue is LumosDouble && e.NewCurrentValue is double)
            {
                LumosDouble dblProp = currentValue as LumosDouble;
                if (dblProp.SetWhateverIndexValue(colorwheel.WheelIndex, (double) e.NewCurrentValue))
                    OnDevicePropertyCurrentValueChanged(new CurrentValueChangedEventArgs(e.Property, this, currentValue));
            }

            // Color case: the wheel's new EnumColor goes into its slot of the combined LumosColor;
            // the changed object itself is passed on as the new value.
            if (currentValue is LumosColor && e.NewCurrentValue is EnumColor)
            {
                LumosColor lumosProp = currentValue as LumosColor;
                if (lumosProp.SetColorwheelValue(colorwheel.WheelIndex, (EnumColor) e.NewCurrentValue))
                    OnDevicePropertyCurrentValueChanged(new CurrentValueChangedEventArgs(e.Property, this, currentValue));
            }
        }

        void IWheelHandlerParentNode.informWheelChanged(IWheelHandlerNode source, object newValue, HALHandleContext ctx)
        {
            // Only wheel handlers are merged; other sources are ignored.
            ColorwheelHandlerNode colorwheel = source as ColorwheelHandlerNode;
            if (colorwheel == null) return;

            LumosColor currentValue = getCurrentValue(ColorProperty) as LumosColor;
            // Without a current combined color there is no slot to patch, so the change is
            // dropped.
            if (currentValue == null) return;

            // A newValue that is not an EnumColor is written as null into that wheel's slot.
            currentValue.SetColorwheelValue(colorwheel.WheelIndex, newValue as EnumColor);
            setCurrentValue(ColorProperty, currentValue);

            if (ctx != null)
            {
                // The nested context is created from ctx and flagged as a side effect; nothing
                // else in this method uses it.
                HALHandleContext newCtx = ctx.CreateNestedContext(ColorProperty, currentValue, null, HandlerName);
                newCtx.IsSideEffect = true;
            }
        }

        /// <summary>
        ///     Gets the worker handling the property.
        /// </summary>
        /// <param name="prop">The prop.</param>
        /// <returns></returns>
        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            // Only the combined color and the wheel rotation property have workers here; any other
            // property gets null.
            if (prop is ColorProperty) return handleLumosColorValue;
            if(prop is WheelRotationProperty) return handleWheelrotationValue;

            return null;
        }

        protected override object getPropHighlightValue(IDeviceProperty prop)
        {
            // Color gets LumosColor's own highlight value; all other properties use the base
            // value.
            if (prop is ColorProperty) return LumosColor.HIGHLIGHT_VALUE;

            return base.getPropHighlightValue(prop);
        }

        /// <summary>
        ///     Handles the lumos color value.
        /// </summary>
        /// <param name="ctx">The handle context.</param>
        /// <returns></returns>
        private bool handleLumosColorValue(HALHandleContext ctx)
        {
            // Returns false only when the value is not a LumosColor; otherwise it returns true
            // whatever the sub-handlers report, after adding at most one handle bag per branch.
            var colorModel = HALSettings.ColorModel;
            var color = ctx.Value as LumosColor;
            if (color == null) return false;

            bool lumosColorAdjusted = false;

            // Explicit means a color or a color channel is set; generic-only means neither is set
            // and the value carries only a generic wheel color.
            bool hasExistentExplicitColors = color.IsColorSet || color.IsColorchannelSet;
            bool hasOnlyGenericWheelColors = !hasExistentExplicitColors && color.HasOnlyGenericColorwheelColor;

            // Collects what was actually applied (wheel slots and RGB channels) and later copies
            // into the recorded value.
            var newColor = new LumosColor();

            #region handle explizit defined Colorwheel-Values

            // Explicit wheel colors: each wheel gets its own requested color, matched against what
            // it can show.
            if (color.HasExplicitColorwheelColors)
            {
                for (int wheelIdx = 0; wheelIdx < colorwheels.Count; wheelIdx++)
                {
                    ColorwheelHandlerNode subHandler = colorwheels[wheelIdx];
                    EnumColor subHandlerColor = subHandler.Value;

                    EnumColor explizitColor = color.GetValueFor(wheelIdx);

                    // in Color and RGB mode, colorwheel shall be disabled
                    // so the subhandler shall enable RGB (if acessible)
                    if ((hasExistentExplicitColors) && (subHandler.EnableRGBValue != null))
                    {
                        if (explizitColor == null)
                        {
                            subHandler.enableRGB(ctx);
                            continue;
                        }
                    }

                    // if neccessary, get the matching color for the subhandler
                    LumosLIB.Tools.ColorTools.matchingColor((explizitColor != null) ? explizitColor.ColorColor : Color.White, subHandler.PossibleValues, out explizitColor, colorModel);

                    // matchingColor has replaced explizitColor with a value from the wheel's
                    // possible values, using white when none was requested; only index -1 or this
                    // wheel's index is stored in newColor, but the wheel is still driven below
                    // either way.
                    if (explizitColor.ColorwheelIndex == wheelIdx || explizitColor.ColorwheelIndex == -1)
                        newColor.SetColorwheelValue(wheelIdx, explizitColor);
                    else
                        log.Warn("ColorTools.matchingColor returned a Value which is not on the colorwheel!");

                    // A wheel already showing the color is skipped, except shared wheels, which
                    // are always sent the value again.
                    if (explizitColor.Equals(subHandlerColor) && !subHandler.IsSharedWheel) 
                    {
                        continue;
                    }

                    // The nested context keeps the original timestamp, and SkipValueSearch is set
                    // because the value is already one of the wheel's own values.
                    HALHandleContext wheelCtx = ctx.CreateNestedContext(ColorProperty, explizitColor, ctx.PropertyValue.Timestamp, HandlerName);
                    wheelCtx.SkipValueSearch = true;
                    if (!subHandler.handleValue(wheelCtx))
                        log.Warn("Colorwheel was not able to handle color value!");
                }

                // With no channel handler the later color branch adds no bag for these wheel
                // colors, so the result is recorded here.
                if (!HasCMY && !HasRGB && !HasHSV)
                {
                    ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, newColor, HandlerName, new List<string>()));
                }

            }
            #endregion

            #region handle generic colorwheel color
            // Generic wheel color only: wheels produce the color, and the else branch with the
            // channel handlers is skipped entirely.
            if (hasOnlyGenericWheelColors && HasColorwheels)
            {
                /**
                 * importent difference to plain colorwheels 
                 * here: colorwheels shared for both RGB/CMY
                 * and colorwheel modes! need to be handled differently
                 * */

                if (HALSettings.ColorwheelMode == EColorwheelMode.Independent)
                    // unset RGB values if set only if IndependedMode
                    if ((((HasCMY || HasRGB) || HasHSV)))
                    {
                        //first reset othe color

                        IPropertyValue newWhite = (IPropertyValue) ColorProperty.getValueInstance(Color.White);
                        // In Independent wheel mode any channel handlers are first driven to white
                        // with the request's timestamp, so only the wheels shape the output.
                        newWhite.Timestamp = ctx.PropertyValue.Timestamp;
                        // One reset context is shared by all three channel handlers.
                        HALHandleContext resetCtx = ctx.CreateNestedContext(newWhite, HandlerName);
                        
                        if (HasCMY) _cmy.handleValue(resetCtx);
                        if (HasRGB) _rgb.handleValue(resetCtx);
                        if (HasHSV) _hsv.handleValue(resetCtx);
                    }

                Color colc = (Color) color.GenericColorwheelColor;
                // Picks the wheel combination for the generic color and sends each wheel its part.
                SetColorwheelsToColor(colc, ctx);

                // Reads back every wheel's resulting value so the recorded color reflects what the
                // wheels now show.
                for (int i = 0; i < colorwheels.Count; i++)
                {
                    newColor.SetColorwheelValue(i, colorwheels[i].Value);
                }

                ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, newColor, HandlerName, new List<string>()));
            }
            #endregion
            #region handle color
            else
            {
                // Channel branch: every present channel handler receives the original context;
                // only RGB success also feeds the RGB handler's channel values into newColor.
                bool rgbSuccessful = false;
                bool cmyHandled = false;
                bool hsvHandled = false;
                // 1. try to handle color value with RGB, CMY and HSV
                if (HasCMY) cmyHandled = _cmy.handleValue(ctx);
                if (HasHSV) hsvHandled = _hsv.handleValue(ctx);
                if (HasRGB)
                {
                    rgbSuccessful = _rgb.handleValue(ctx);
                    if (rgbSuccessful)
                    {
                        // The RGB handler's current value after handling supplies the channel
                        // values copied into newColor without overwriting.
                        LumosColor rgbColor = _rgb.getCurrentValue(ctx.Property) as LumosColor;
                        if (rgbColor != null) rgbColor.CopyColorChannelValuesTo(newColor, false);
                    }
                }


                // handle colorwheels, if no explicit colorwheel colors are set
                if (!color.HasExplicitColorwheelColors)
                {
                    // Without any channel handler the wheels must produce the color: the generic
                    // wheel color when no color is set and only a generic one exists, otherwise
                    // ColorValue.
                    if (!HasCMY && !HasRGB && !HasHSV)
                    {
                        Color newActiveColor = !color.IsColorSet && color.HasOnlyGenericColorwheelColor ? (Color)color.GenericColorwheelColor : color.ColorValue;

                        SetColorwheelsToColor(newActiveColor, ctx);

                        for (int i = 0; i < colorwheels.Count; i++)
                        {
                            newColor.SetColorwheelValue(i, colorwheels[i].Value);
                        }

                        ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, newColor, HandlerName, new List<string>()));
                    }
                    else
                    {
                        // With channel handlers the wheels are set to white first in Independent
                        // mode, then every wheel gets enableRGB.
                        if (HALSettings.ColorwheelMode == EColorwheelMode.Independent)
                            SetAllColorwheelsToWhite(ctx);

                        colorwheels.ForEach(c => c.enableRGB(ctx));
                    }

                }

                // If the RGB handler reports an adjusted color differing by more than 0.01 in any
                // of R, G or B, the adjustment is stored on a clone; for example requested red 1.0
                // and adjusted 0.95 differ by 0.05, so Red_Adjusted becomes 0.95.
                if (rgbSuccessful)
                {
                    LumosColor adjustedColor = _rgb.RGBPlusAdjustedColorValue;
                    if (adjustedColor != null)
                    {
                        if (Math.Abs(adjustedColor.Red - color.Red) > 0.01 || Math.Abs(adjustedColor.Green - color.Green) > 0.01 || Math.Abs(adjustedColor.Blue - color.Blue) > 0.01)
                        {
                            if (!lumosColorAdjusted)
                            {
                                // Cloning once keeps ctx.Value itself unchanged; the flag stops a
                                // second clone further down.
                                color = (LumosColor)color.Clone();
                                lumosColorAdjusted = true;
                            }
                            color.Red_Adjusted = adjustedColor.Red;
                            color.Green_Adjusted = adjustedColor.Green;
                            color.Blue_Adjusted = adjustedColor.Blue;
                        }
                    }
                }

                // The non-short-circuit OR only combines three flags already computed; a bag is
                // recorded when any channel handler succeeded.
                if (rgbSuccessful | cmyHandled | hsvHandled)
                {
                    if (!lumosColorAdjusted)
                    {
                        color = (LumosColor) color.Clone();
                        lumosColorAdjusted = true;
                    }

                    // Channel values from newColor are copied without overwriting the values
                    // already in the clone.
                    newColor.CopyColorChannelValuesTo(color, false);

                    // Applied wheel colors replace the clone's wheel values; when none were
                    // applied and a plain color is set, stale wheel values are cleared.
                    if (newColor.HasExplicitColorwheelColors)
                        newColor.CopyColorwheelValuesTo(color, true);
                    else
                    {
                        if (color.IsColorSet)
                            color.ClearColorwheelValues();
                    }

                    ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, color, HandlerName, new List<string>()));
                }
            }
            #endregion
            // True means the worker ran; whether sub-handlers accepted the value is visible only
            // through the bags and logs.
            return true;
        }

        /// <summary>
        /// Finds the mixture for the color and sends each wheel its part; wheels with no part are
        /// driven to a white value.
        /// </summary>
        private void SetColorwheelsToColor(Color c, HALHandleContext ctx)
        {
            var model = HALSettings.ColorModel;
            Color usedColor;
            // Looks up the table filled by createMixedColors, so it depends on initializeHandler
            // having run.
            MixtureColor mc = getMixtureColor(c, out usedColor, model);

            for (int i = 0; i < colorwheels.Count; i++)
            {
                #region handle color wheels with mixed colors
                ColorwheelHandlerNode subHandler = colorwheels[i];
                EnumColor subWheelCurrentColor = subHandler.Value;
                EnumColor subWheelDesiredColor = mc.GetEnumColorForColorwheel(i);

                if (subWheelDesiredColor == null)
                {
                    // A wheel outside the mixture that already shows white is skipped unless
                    // shared; otherwise it gets the white-matching value from its possible values.
                    if (ColorTools.ColorsEqual(subWheelCurrentColor, Color.White) && !subHandler.IsSharedWheel) continue;
                    ColorTools.matchingColor(Color.White, subHandler.PossibleValues, out subWheelDesiredColor, model);
                }

                // Unchanged non-shared wheels are not sent the value again.
                if (subWheelDesiredColor.Equals(subWheelCurrentColor) && !subHandler.IsSharedWheel) continue;

                // handle value in ColorWheel
                HALHandleContext wheelCtx = ctx.CreateNestedContext(ColorProperty, subWheelDesiredColor, ctx.PropertyValue.Timestamp, HandlerName);
                // The target already comes from the wheel's own values, so no value search is
                // needed.
                wheelCtx.SkipValueSearch = true;
                subHandler.handleValue(wheelCtx);
                #endregion
            }
        }

        /// <summary>
        /// Same loop as SetColorwheelsToColor but with white as the target for every wheel.
        /// </summary>
        private void SetAllColorwheelsToWhite(HALHandleContext ctx)
        {
            var model = HALSettings.ColorModel;
            for (int i = 0; i < colorwheels.Count; i++)
            {
                #region handle color wheels with mixed colors
                ColorwheelHandlerNode subHandler = colorwheels[i];
                EnumColor subWheelCurrentColor = subHandler.Value;
                EnumColor subWheelDesiredColor;

                // Non-shared wheels already at white need no update.
                if (ColorTools.ColorsEqual(subWheelCurrentColor, Color.White) && !subHandler.IsSharedWheel) continue;
                ColorTools.matchingColor(Color.White, subHandler.PossibleValues, out subWheelDesiredColor, model);

                // Also skips when the matched white value equals the wheel's current value.
                if (subWheelDesiredColor.Equals(subWheelCurrentColor) && !subHandler.IsSharedWheel) continue;
                // handle value in ColorWheel
                HALHandleContext wheelCtx = ctx.CreateNestedContext(ColorProperty, subWheelDesiredColor, ctx.PropertyValue.Timestamp, HandlerName);
                // As above, the matched value is one of the wheel's own, so no search is needed.
                wheelCtx.SkipValueSearch = true;
                subHandler.handleValue(wheelCtx);
                #endregion
            }
        }

        /// <summary>
        ///     Handles the wheel rotation value.
        /// </summary>
        /// <param name="ctx">The handle context.</param>
        /// <returns></returns>
        private bool handleWheelrotationValue(HALHandleContext ctx)
        {
            // Accepts a LumosDouble or a plain double, which goes through LumosDouble's explicit
            // conversion; any other value is logged and refused.
            LumosDouble wheelRotation;
            // Collects only the rotations that wheels accepted, so the recorded bag omits wheels
            // that refused.
            LumosDouble wheelRotationCopy = new LumosDouble();

            if (ctx.Value is LumosDouble) wheelRotation = (LumosDouble)ctx.Value;
            else if (ctx.Value is double) wheelRotation = (LumosDouble)(double)ctx.Value;
            else
            {
                log.Error("Unable to process invalid Value {0}: {1}", ctx.Value, new StackTrace(true));
                return false;
            }

            // WheelRotationProperty exists whenever this worker is returned, since
            // getPropertyWorker only picks it for that property.
            foreach (WheelRotationSubProperty wrsp in WheelRotationProperty.Wheels)
            {
                int wheelIdx = wrsp.WheelIndex;
                // A missing slot sends 0; for a value holding only slot 1, wheel 0 gets 0.
                double wRotValue = wheelRotation.GetValueFor(wheelIdx) ?? 0;
                HALHandleContext xtx = ctx.CreateNestedContext(wrsp.RootDeviceProperty, wRotValue,
                    ctx.PropertyValue.Timestamp, HandlerName);

                // Indexing colorwheels by WheelIndex depends on list position matching the index
                // given in AddNestedHandler.
                if (colorwheels[wheelIdx].handleValue(xtx))
                {
                    // Records the rotation the wheel reports, falling back to the value sent when
                    // the wheel reports none.
                    wheelRotationCopy.SetWhateverIndexValue(wheelIdx, colorwheels[wheelIdx].WheelRotationValue ?? wRotValue);
                }
            }

            // The bag is added even if every wheel refused, in which case it carries an empty
            // LumosDouble.
            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, wheelRotationCopy, HandlerName, new List<string>()));

            return true;
        }

        public override void parseXmlNode(XmlNode ddfnode)
        {
            // This node is never filled from XML; calling the parser always throws.
            throw new InvalidOperationException("This node has no XML Node attached. It is abstract!");
        }

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // The color property is created once, with the wheel count and which channel
                // handlers exist, the first time this is read with any sub-handler present.
                if ((HasCMY || HasHSV || HasRGB || HasColorwheels) &&  ColorProperty == null )
                {
                    ColorProperty = new ColorProperty(ParentBeam, colorwheels.Count, HasRGB, HasCMY, HasHSV);

                    if (HasRGB)
                    {
                        // Extra RGB channels become sub-properties of the color property.
                        IEnumerable<AdditionalColorChannelProperty> acc = _rgb.getAdditionalColorChannels(ColorProperty);
                        acc.ForEach(c => ColorProperty.AddAdditionalColorChannelSubProperties(c));
                    }

                }

                if (colorwheels.Count > 0 && WheelRotationProperty == null)
                {
                    // Only wheels with rotation dependencies get a rotation slot; with three
                    // wheels where wheels 0 and 2 have them, the indices are [0, 2].
                    int[] wheelIndices = colorwheels.Where(c => c.WheelRotationDependencies != null).Select(c => c.WheelIndex).ToArray();
                    if (wheelIndices.Length > 0)
                    {
                        WheelRotationProperty = new WheelRotationProperty(ParentBeam, "Colorwheelrotation", wheelIndices);
                    }
                }

                List<PropertyDependencyBag> deps = new List<PropertyDependencyBag>();

                if (ColorProperty != null)
                {
                    // Dependencies of all wheels and channel handlers are merged and deduplicated
                    // into one bag for the color property.
                    IEnumerable<string> newDeps = colorwheels.SelectMany(c => c.Dependencies);
                    if (HasCMY) newDeps = newDeps.Concat(_cmy.Dependencies);
                    if (HasHSV) newDeps = newDeps.Concat(_hsv.Dependencies);
                    if (HasRGB) newDeps = newDeps.Concat(_rgb.Dependencies);
                    deps.Add(new PropertyDependencyBag(ColorProperty, newDeps.Distinct()));
                }

                if (WheelRotationProperty != null)
                {
                    // NullToEmpty covers wheels without rotation dependencies.
                    var newDeps = colorwheels.SelectMany(c => c.WheelRotationDependencies.NullToEmpty()).Distinct();
                    deps.Add(new PropertyDependencyBag(WheelRotationProperty, newDeps));
                }

                return deps;
            }
        }

        /// <summary>
        /// The base type comes from one channel handler only, with CMY before HSV before RGB; the
        /// wheel types are merged into it, and without a channel handler the first wheel's type
        /// becomes the base.
        /// </summary>
        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            IPropertyType ipt = null;

            if (HasCMY) ipt = _cmy.getTypeInstance(prop);
            else if (HasHSV) ipt = _hsv.getTypeInstance(prop);
            else if (HasRGB) ipt = _rgb.getTypeInstance(prop);

            for(int i = 0; i < colorwheels.Count; i++)
            {
                if (ipt == null) ipt = colorwheels[i].getTypeInstance(prop);
                else ipt.mergeTypes(colorwheels[i].getTypeInstance(prop), true);
            }

            return ipt;
        }

        /// <summary>
        /// Maps each displayed color to the wheel combination producing it, from single wheel
        /// colors and combinations of wheels; rebuilt by createMixedColors.
        /// </summary>
        private readonly Dictionary<Color, MixtureColor> _possibleMixedColors = new Dictionary<Color, MixtureColor>();

        public MixtureColor getMixtureColor(Color value, out Color usedColor, EColorModel model)
        {

            // matchingColor returns one of the table's keys in usedColor, and that key is then
            // looked up directly.
            LumosLIB.Tools.ColorTools.matchingColor(value, _possibleMixedColors.Keys, out usedColor, model);
            var result = _possibleMixedColors[usedColor];
            return result;
        }

        protected override ENestedHandlerUsage InitializeNested => ENestedHandlerUsage.BEFORE;

        protected override void initializeHandler()
        {
            // The mixture table is built here after the base initialization.
            base.initializeHandler();
            createMixedColors();

            // Every property of the beam is cast to IGUIDevicePropertyBase, so each must implement
            // it.
            bool hasMatrixProps = ParentBeam.Properties.Any(c =>
                ((IGUIDevicePropertyBase) c).PropertyType == EPropertyType.Matrix ||
                ((IGUIDevicePropertyBase) c).PropertyType == EPropertyType.Image);

            // Listening to beam changes only matters when some wheel has an EnableMatrixValue.
            hasMatrixProps &= colorwheels.Any(c => c.EnableMatrixValue != null);

            if (hasMatrixProps)
            {
                // Removing before adding keeps a repeated initialization from subscribing twice.
                ParentBeam.DevicePropertyCurrentValueChanged -= ParentBeam_DevicePropertyCurrentValueChanged;
                ParentBeam.DevicePropertyCurrentValueChanged += ParentBeam_DevicePropertyCurrentValueChanged;
            }
        }

        protected override void shutdownHandler()
        {
            base.shutdownHandler();
            // Unsubscribes unconditionally, whether or not initializeHandler subscribed.
            ParentBeam.DevicePropertyCurrentValueChanged -= ParentBeam_DevicePropertyCurrentValueChanged;
        }

        /// <summary>
        /// On any Image or Matrix property change every wheel gets enableMatrix with the last
        /// handle context; without a context nothing happens.
        /// </summary>
        private void ParentBeam_DevicePropertyCurrentValueChanged(object sender, CurrentValueChangedEventArgs args)
        {
            IDeviceProperty dp = args?.Property as IDeviceProperty;
            if (dp == null) return;

            try
            {
                if (((IGUIDevicePropertyBase) dp).PropertyType == EPropertyType.Image || ((IGUIDevicePropertyBase) dp).PropertyType == EPropertyType.Matrix)
                {
                    HALHandleContext ctx = getLastHandleContext();
                    if (ctx != null)
                    {
                        colorwheels.ForEach(c => c.enableMatrix(ctx));
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown into the beam's event.
                log.Warn("Unable to enable Matrix / Radix due to Exception: {0}", ex, ex.Message);
            }
        }

        #region Parameter Handling

        protected override List<DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop)
        {
            // Starts from the base list and appends each wheel's and each channel handler's
            // parameters, treating a null result as empty.
            List<DevicePropertyParameter> result = base.getPropParameters(prop);

            foreach (ColorwheelHandlerNode c in colorwheels)
                result.AddRange(c.getParameters(prop).NullToEmpty());

            if (HasCMY) result.AddRange(_cmy.getParameters(prop).NullToEmpty());
            if (HasHSV) result.AddRange(_hsv.getParameters(prop).NullToEmpty());
            if (HasRGB) result.AddRange(_rgb.getParameters(prop).NullToEmpty());

            return result;
        }

        protected override object getPropParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop)
        {
            // Order is wheels, CMY, HSV, RGB, then base; a null result means that handler does not
            // know the parameter.
            foreach (ColorwheelHandlerNode c in colorwheels)
            {
                var val = c.getParameter(parameter, prop);
                if (val != null) return val;
            }

            if (HasCMY)
            {
                object val = _cmy.getParameter(parameter, prop);
                if (val != null) return val;
            }

            if (HasHSV)
            {
                object val = _hsv.getParameter(parameter, prop);
                if (val != null) return val;
            }

            if (HasRGB)
            {
                var val = _rgb.getParameter(parameter, prop);
                if (val != null) return val;
            }

            return base.getPropParameter(parameter, prop);
        }

        /// <summary>
        /// The first handler returning non-null handles the set; a parameter known to two handlers
        /// is set only on the first.
        /// </summary>
        protected override bool? setPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            foreach (ColorwheelHandlerNode c in colorwheels)
            {
                var val = c.setParameter(parameter, value, prop);
                if (val != null) return val;
            }

            if (HasCMY)
            {
                var val = _cmy.setParameter(parameter, value, prop);
                if (val != null) return val;
            }

            if (HasHSV)
            {
                var val = _hsv.setParameter(parameter, value, prop);
                if (val != null) return val;
            }

            if (HasRGB)
            {
                var val = _rgb.setParameter(parameter, value, prop);
                if (val != null) return val;
            }

            return base.setPropParameter(parameter, value, prop);
        }

        protected override bool? testPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            // Same order and first-non-null rule as setPropParameter.
            foreach (ColorwheelHandlerNode c in colorwheels)
            {
                bool? val = c.testParameter(parameter, value, prop);
                if (val != null) return val;
            }

            if (HasCMY)
            {
                var val = _cmy.testParameter(parameter, value, prop);
                if (val != null) return val;
            }

            if (HasHSV)
            {
                var val = _hsv.testParameter(parameter, value, prop);
                if (val != null) return val;
            }

            if (HasRGB)
            {
                var val = _rgb.testParameter(parameter, value, prop);
                if (val != null) return val;
            }

            return base.testPropParameter(parameter, value, prop);
        }

        private void createMixedColors()
        {
            // Step one: each wheel's possible value becomes a single-wheel mixture; for equal
            // displayed colors the first one seen is kept.
            _possibleMixedColors.Clear();

            foreach (var pc in colorwheels.SelectMany(c => c.PossibleValues))
            {
                MixtureColor st = new MixtureColor(pc);
                if (!_possibleMixedColors.ContainsKey(pc.ColorColor))
                    _possibleMixedColors[pc.ColorColor] = st;
            }

            // With one wheel or none there is nothing to combine.
            if (colorwheels.Count <= 1) return;
            List<MixtureColor> mc1 = new List<MixtureColor>();
            List<MixtureColor> mc2 = new List<MixtureColor>();
            do
            {
                mc1.Clear();
                mc2.Clear();
                // Candidates exclude white, black and mixtures with colors excluded from mixing.
                mc1.AddRange((from c in _possibleMixedColors.Values where !ColorTools.ColorsEqual(c.MixedColor, Color.White) && !ColorTools.ColorsEqual(c.MixedColor, Color.Black) select c).Where(c => !c.HasExcludeFromMixingColors));

                for (int i = 0; i < mc1.Count - 1; i++)
                {
                    MixtureColor pc = mc1[i];

                    for (int j = i + 1; j < mc1.Count; j++)
                    {
                        MixtureColor pc2 = mc1[j];
                        // Only mixtures that use disjoint wheels are combined; two colors from the
                        // same wheel cannot be shown together.
                        if (!pc.OverlapsColorwheelIndex(pc2))
                        {
                            MixtureColor mc3 = new MixtureColor(pc.ToArray(), pc2.ToArray());
                            // Only combinations producing a color not yet in the table are kept; a
                            // later pair with the same mixed color in the same round replaces an
                            // earlier one.
                            if (!_possibleMixedColors.ContainsKey(mc3.MixedColor)) mc2.Add(mc3);
                        }
                    }
                }

                // The loop repeats until a round adds nothing; with two wheels, red from wheel 0
                // and blue from wheel 1 give one combined entry, which can pair with nothing next
                // round.
                foreach (MixtureColor c in mc2)
                {
                    _possibleMixedColors[c.MixedColor] = c;
                }
            } while (mc2.Count > 0);
        }

        private void ColorWheelHandlerNode_PossibleColorsChanged(object sender, EventArgs args)
        {
            // Before initialization the table is built by initializeHandler instead.
            if (IsInitialized) createMixedColors();
        }

        #endregion

        #region AbstractHandlerNode implementation

        /// <summary>
        /// The combined color property is this node's single handled property; it is null until
        /// PropHandleProperties has created it.
        /// </summary>
        protected override IDeviceProperty SingleHandleProperty => ColorProperty;

        protected override IEnumerable<string> getDependencies()
        {
            // This node lists no dependencies of its own; the sub-handlers' dependencies appear in
            // the bags from PropHandleProperties.
            return Enumerable.Empty<string>();
        }

        #endregion
    }
}
