/*
 * Base for colour-wheel handlers that turns DDF range entries into wheel colours and records the
 * special enableRGB and enableMatrix ranges. ParseValue handles each range while the wheel is
 * parsed. A "color" range becomes an EnumColor, found first by vendor colour name and otherwise
 * parsed from the string. CreateValueList then gathers the distinct colours into HALValues, and
 * SetValueList can replace UserValues with a renumbered copy. Derived classes supply
 * HandleColorValue, which is the worker for ColorProperty; the wheel-rotation nested property
 * comes from the parent ColorHandlerNode.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    public abstract class AbstractColorwheelHandlerNode<TSubProp> : AbstractWheelHandlerNode<EnumColor, TSubProp, ColorProperty>
        where TSubProp : AbstractWheelSubProperty
    {
        /// <summary>
        /// Both ranges are assigned only in ParseValue, which throws on a second range of the same
        /// kind before assigning it again.
        /// </summary>
        private readonly WriteOnce<DMXRangeWithDiscreteValue> _enableRgbValue = new WriteOnce<DMXRangeWithDiscreteValue>("EnableRGBValue", false);
        private readonly WriteOnce<DMXRangeWithDiscreteValue> _enableMatrixValue = new WriteOnce<DMXRangeWithDiscreteValue>("EnableMatrixValue", false);

        protected AbstractColorwheelHandlerNode()
        {
        }

        protected abstract bool HandleColorValue(HALHandleContext ctx);

        public DMXRangeWithDiscreteValue EnableRGBValue
        {
            get { return _enableRgbValue.Value; }
            private set { _enableRgbValue.Value = value; }
        }

        public DMXRangeWithDiscreteValue EnableMatrixValue
        {
            get { return _enableMatrixValue.Value; }
            private set { _enableMatrixValue.Value = value; }
        }

        public override sealed string RequiredParentHandler { get { return HandlerFactory.GENERIC_COLOR; } }

        protected override sealed EnumColor EmptyValue
        {
            get { return EnumColor.White; }
        }

        protected override bool ParseValue(DMXRangeWithDiscreteValue v, XmlNode ddfNode, ref int currentIndex)
        {
            // A "color" range needs a val attribute and ends up with exactly one caption: the
            // looked-up name, or an explicit caption attribute, but never both.
            if (v.Type.EqualsIgnoreCase("color", true))
            {
                if (v.StringValue == null)
                    throw XmlParseExceptionFactory.MissingAttribute("val", v.BaseNode);
                var c = VendorColorlistTools.LookupColor(v.StringValue);
                if (c != null)
                {
                    // The looked-up colour is rebuilt with this wheel's index and the next
                    // position. Only colour ranges advance currentIndex, so enableRGB and
                    // enableMatrix entries take no wheel position.
                    c = new EnumColor(c.ColorColor, c.ID, c.Caption, WheelIndex, currentIndex++);
                    if (string.IsNullOrEmpty(v.Caption))
                        v.Caption = c.Caption;
                    else
                        throw XmlParseExceptionFactory.InvalidAttribute("caption", v.Caption, v.BaseNode);
                }
                else
                {
                    System.Drawing.Color color;
                    if (!v.StringValue.TryString2Color(out color, false, true))
                        throw XmlParseExceptionFactory.InvalidAttribute("val", v.StringValue, v.BaseNode);
                    c = new EnumColor(color, null, v.Caption, WheelIndex, currentIndex++);
                }
                // The optional mixing attribute excludes the colour from mixing when it reads
                // false. If the attribute is absent or does not parse, ExcludeFromMixing is left
                // as it is.
                string mixStr = v.BaseNode.GetAttributeIgnoreCase("mixing");
                bool mix;
                if (LumosTools.TryString2Bool(mixStr, out mix))
                    c.ExcludeFromMixing = !mix;
                v.Value = c;
                // On the parsed-colour path the caption comes only from the attribute, so a colour
                // given by value without a caption is rejected here.
                if (string.IsNullOrEmpty(v.Caption))
                    throw XmlParseExceptionFactory.MissingAttribute("caption", v.BaseNode);
                return true;
            }
            if (v.Type.EqualsIgnoreCase("enableRGB", true))
            {
                if (EnableRGBValue == null)
                    EnableRGBValue = v;
                else
                    throw XmlParseExceptionFactory.NotUniqueRangeStep("enableRGB", v.BaseNode);
                return true;
            }
            // enableMatrix and enableRadix share one slot, so a wheel that defines both throws on
            // the second.
            if (v.Type.EqualsIgnoreCase("enableMatrix", true) || v.Type.EqualsIgnoreCase("enableRadix", true))
            {
                if (EnableMatrixValue == null)
                    EnableMatrixValue = v;
                else
                    throw XmlParseExceptionFactory.NotUniqueRangeStep(v.Type, v.BaseNode);
                return true;
            }
            return false;
        }

        public override IDevicePropertyBase getNestedProperty(HAL.Handler.HALHandleContext parentContext, IPropertyHandlerNode nestedHandler)
        {
            // The cast assumes the parent is a ColorHandlerNode, which serves one rotation
            // property per WheelIndex.
            if (nestedHandler == WheelrotationNode)
                return ((ColorHandlerNode) ParentHandler).getWheelRotationProperty(WheelIndex);
            return base.getNestedProperty(parentContext, nestedHandler);
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            if (prop is ColorProperty)
                return HandleColorValue;
            return base.getPropertyWorker(prop);
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            if (prop is ColorProperty)
            {
                var t = new ColorType();
                // The type is given this wheel's index and its possible values, so a consumer sees
                // only the colours of this wheel.
                t.SetColorwheelValues(WheelIndex, PossibleValues);
                return t;
            }
            return base.getPropTypeInstance(prop);
        }

        protected override bool SetValueList(IEnumerable<EnumColor> colors)
        {
            var c = colors.Count();
            // Only a full replacement or an empty list is accepted. With 8 HAL colours, passing 5
            // returns false and leaves UserValues untouched, while passing 0 clears it.
            if (c == HALValues.Count || c == 0)
            {
                UserValues.Clear();
                var i = 0;
                // Colours are renumbered 0..n-1 in ColorIndex order. Colour and caption are kept
                // and the ID is dropped.
                foreach (var color in colors.OrderBy(c2 => c2.ColorIndex))
                {
                    var newColor = new EnumColor(color.ColorColor, null, color.Caption, WheelIndex, i++);
                    UserValues.Add(newColor);
                }
                return true;
            }
            return false;
        }

        protected override void CreateValueList()
        {
            foreach (var rdv in getPossibleValues(EHandlerValueType.ALL))
            {
                // Non-colour values are skipped, and Contains keeps a colour listed by several
                // ranges from being added twice.
                if (rdv.Value is EnumColor && !HALValues.Contains((EnumColor)rdv.Value))
                {
                    HALValues.Add((EnumColor)rdv.Value);
                }
            }
        }

        protected IEnumerable<DMXRangeWithDiscreteValue> getPossibleValues(EHandlerValueType handlerType)
        {
            // Restricts the base lookup to ranges of type "color".
            return base.getPossibleValues(handlerType, "color");
        }

        protected override string ItemListName { get { return "Colorlist"; } }
    }
}
