/*
 * Drives a beam's colour temperature in one of two modes fixed while parsing the device
 * definition. With no custom colour child nodes it acts as a plain ranges handler and passes
 * Kelvin values through the base class's numeric handling. With two or more, nested mode is
 * switched on, each child becomes a nested custom colour handler with its own Kelvin rating, and
 * ColortempLogic splits the requested temperature into per-child weights that a separate dimmer
 * value scales. parseXmlNode must run before any value is handled, because the mode, the child
 * list and its sort order are all settled there.
 */
namespace org.symefen.lumos.Kernel.HAL.Handler.Beam
{
    using System.Collections.Generic;
    using log4net;
    using LumosLIB.Kernel.Log;
    using LumosLIB.Tools;
    using org.symefen.lumos.Kernel.DeviceProperties;
    using org.symefen.lumos.Kernel.Exceptions;
    using org.symefen.lumos.Kernel.HAL.Handler.Color;
    using org.symefen.lumos.Kernel.PropertyType;
    using System.Xml;
    using System.Linq;

    internal sealed class ColortempHandlerNode : AbstractRangesHandlerNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance<ColortempHandlerNode>();

        /// <summary>
        /// Dimmer level as a fraction from 0 to 1, used only in nested mode to scale every child's
        /// output.
        /// </summary>
        private double DimmerValue { get; set; }
        private Kelvin ColortempValue { get; set; }
        private readonly ColortempLogic _ctLogic = new ColortempLogic();

        /// <summary>
        /// Nested colour handlers, sorted by ascending Kelvin at the end of parseXmlNode;
        /// ColortempLogic and getPropTypeInstance both rely on that order.
        /// </summary>
        private readonly List<CustomColorHandlerNode> _customColorNodes = new List<CustomColorHandlerNode>();
        /// <summary>
        /// Written by parseXmlNode once two or more children are found; until then it reads false.
        /// </summary>
        private readonly WriteOnce<bool> _nestedMode = new WriteOnce<bool>("NestedMode", false);

        private ColortempHandlerNode()
            : base(EZeroValueHandling.RELEASE, EDependencyBlockType.BY_TIMESTAMP)
        {
        }

        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            get
            {
                // In nested mode no ranges are checked; otherwise the ranges must lie in 1000 to
                // 27000 K, or be exactly 0.
                if (!_nestedMode.Value) yield return SupportedRanges.CreateError(1000, 27000) | SupportedRanges.CreateError(0, 0);
            }
        }

        protected override EAddDefaultRangeType AddDefaultRangeIf
        {
            get
            {
                // Nested mode adds no default range, because the children and not the ranges
                // define what the fixture can do.
                return _nestedMode.Value ? EAddDefaultRangeType.IGNORE : base.AddDefaultRangeIf;
            }
        }


        public override void parseXmlNode(XmlNode ddfnode)
        {
            List<Pair<CustomColorHandlerNode, XmlNode>> nodes = new List<Pair<CustomColorHandlerNode, XmlNode>>();

            // Children named after a known handler or value type are left to the base parser;
            // every other child is taken as a custom colour channel.
            foreach (XmlNode node in ddfnode.ChildNodes.GetChildNodes())
            {
                CustomColorHandlerNode handlerNode = null;

                string nodeName = node.Name.ToLowerInvariant();

                // Maps the joined spellings to the spaced names the colour channel naming expects.
                switch (nodeName)
                {
                    case "naturalwhite":
                        nodeName = "natural white";
                        break;
                    case "coldwhite":
                        nodeName = "cold white";
                        break;
                    case "warmwhite":
                        nodeName = "warm white";
                        break;
                }


                if (string.IsNullOrEmpty(nodeName)) continue;
                if (HandlerFactory.getInstance().hasHandlerInstance(nodeName)) continue;
                if (ValueFactory.getInstance().hasValueInstance(nodeName)) continue;

                string niceName;
                var channelName = LumosLIB.Kernel.ColorConstants.CreateColorChannelName(nodeName, out niceName);

                // Two children that resolve to the same channel name, such as "coldwhite" and
                // "cold white", are rejected.
                if (_customColorNodes.Any(c => c.HandlerName.Equals(channelName))) throw XmlParseExceptionFactory.NodeAlreadyDefined(nodeName.ToCamelcase(), node);


                var colorNode = CustomColorHandlerFactory.CreateHandler(channelName);
                handlerNode = colorNode;

                handlerNode.HandlerName = colorNode.ColorChannel = channelName;
                colorNode.ColorChannelDisplayName = niceName ?? channelName;

                _customColorNodes.Add(colorNode);

                if (handlerNode != null)
                {
                    nodes.Add(Pair.Create(handlerNode, node));
                }
            }

            // A single colour child cannot be mixed, so exactly one is an error; zero keeps the
            // plain ranges mode.
            if (_customColorNodes.Count == 1) throw XmlParseExceptionFactory.NotAllNodesDefined("Amber / White / ...", ddfnode);
            if (_customColorNodes.Count >= 2)
            {
                _nestedMode.Value = true;
                RequireValues = ERequiresValues.NONE;
            }


            // The base parse runs after the mode is set, so the mode-dependent range settings
            // above already apply.
            base.parseXmlNode(ddfnode);

            var openRanges = HandlerValues.Where(c => "open".EqualsIgnoreCase(c.Type)).ToList();
            if (openRanges.NotEmpty()) throw XmlParseExceptionFactory.RangeStepNotAllowed(openRanges.Select(c => c.BaseNode).ToArray(), "open");


            // Children are attached and parsed only after the ranges, each in the order it
            // appeared in the XML.
            nodes.ForEach(c =>
            {
                AddNestedHandler(c.Left);
                c.Left.parseXmlNode(c.Right);
                c.Left.SetHelperHandler();
            });


            // Every child must carry a Kelvin rating before ratings are compared.
            var without = _customColorNodes.Where(c => !c.Colortemp.HasValue).Select(c => c.HandlerName).ToList();
            if (without.NotEmpty()) throw new XmlParseException(LumosLIB.Tools.I18n.Translatable._("Kelvin Values not properly defined in Nodes: {0}", without.Implode(", ")));


            var kelvins = _customColorNodes.Select(c => c.Colortemp).NotNull();

            // All ratings are present at this point, so a shorter distinct list can only mean two
            // children share one Kelvin value.
            if (kelvins.Distinct().Count() != _customColorNodes.Count)
                throw new XmlParseException(LumosLIB.Tools.I18n.Translatable._("Kelvin Values not properly defined in Subnodes: {0}", kelvins.Implode(", ")), ddfnode);

            _customColorNodes.Sort((a, b) => a.Colortemp.Value.CompareTo(b.Colortemp.Value));
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            if (prop is ColortempProperty) return handleColortempValue;
            if (prop is DimmerProperty) return handleDimmerValue;
            return null;
        }

        private bool handleDimmerValue(HALHandleContext ctx)
        {
            // The raw value is clamped to 0..100, so 140 is stored as 1.0 and reported as 100.
            double newVal = ((double)ctx.Value).Limit(0, 100);

            DimmerValue = newVal / 100d;

            // A dimmer change re-applies the current colour temperature so every child picks up
            // the new level.
            handlePropValue(ctx);

            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, newVal, HandlerName, getDependencies()));

            return true;
        }

        private bool handleColortempValue(HALHandleContext ctx)
        {
            // Without nested children the colour temperature is an ordinary ranges value.
            if (!_nestedMode.Value) return handleNumericValue(ctx);

            if (ctx.Value is Kelvin)
            {
                var val = (Kelvin)ctx.Value;

                if (val.IsEmpty || val.IsNull) return false;

                ColortempValue = val;

                var resultKelvin = handlePropValue(ctx);

                // The reported value is the temperature actually used, which is clamped to the
                // nearest child when the request lies outside the children's span.
                ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, resultKelvin ?? ColortempValue, HandlerName, getDependencies()));

                return true;
            }

            return false;
        }


        private Kelvin? handlePropValue(HALHandleContext ctx)
        {
            Kelvin targetUsed;

            // Weights come back in the same order as the sorted children, one per child.
            var result = _ctLogic.calculate(_customColorNodes.Select(c => c.Colortemp.Value), ColortempValue, out targetUsed);


            int idx = 0;
            // Each child gets weight × dimmer × 255; with children at 2700, 4000 and 6500 K, a
            // target of 2000 K and a dimmer of 40, the weights are 1, 0 and 0, so the 2700 K child
            // gets 1 × 0.4 × 255 = 102 and the others get 0.
            foreach (var val in result) _customColorNodes[idx++].handlePropertyValue(val * DimmerValue * 255, ctx);

            return targetUsed.IsNull ? (Kelvin?)null : targetUsed;
        }

        protected override double? convertValueToDouble(HALHandleContext ctx)
        {
            if (ctx.Value is Kelvin)
            {
                var val = (Kelvin)ctx.Value;

                // An empty or null Kelvin maps to 0, the value that CheckedRanges allows next to
                // 1000..27000.
                if (val.IsEmpty || val.IsNull) return 0;

                return (double)val;
            }

            return base.convertValueToDouble(ctx);
        }

        protected override object convertDoubleToValue(double newVal, HALHandleContext ctx)
        {
            // Results go back as a Kelvin whenever the input was one, so the property keeps its
            // value type.
            if (ctx.Value is Kelvin) return (Kelvin)newVal;

            return base.convertDoubleToValue(newVal, ctx);
        }

        protected override IEnumerable<string> getDependencies()
        {
            if (!_nestedMode.Value) return base.getDependencies();

            // In nested mode the handler depends on the union of all children's dependencies, with
            // duplicates removed.
            return _customColorNodes.SelectMany(c => c.Dependencies).Distinct();
        }

        /// <summary>
        /// Created lazily by the property getters and then reused, so each call returns bags for
        /// the same property instance; SingleHandleProperty stays null until PropHandleProperties
        /// has been read.
        /// </summary>
        ColortempProperty colortempProperty = null;
        DimmerProperty dimmerProperty = null;

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                if (colortempProperty == null)
                {
                    colortempProperty = new ColortempProperty(ParentBeam);
                }

                List<PropertyDependencyBag> bags = new List<PropertyDependencyBag>();
                bags.Add(new PropertyDependencyBag(colortempProperty, getDependencies()));
                return bags;
            }
        }

        protected override List<PropertyDependencyBag> OptionalPropHandleProperties
        {
            get
            {
                // A dimmer property is offered only in nested mode, where it scales the mix of the
                // children.
                if (_nestedMode.Value)
                {
                    if (dimmerProperty == null) dimmerProperty = new DimmerProperty(ParentBeam);

                    List<PropertyDependencyBag> bags = new List<PropertyDependencyBag>();
                    bags.Add(new PropertyDependencyBag(dimmerProperty, getDependencies()));
                    return bags;
                }
                return base.OptionalPropHandleProperties;
            }
        }


        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            if (prop is ColortempProperty)
            {
                KelvinType propType;

                if (!_nestedMode.Value)
                {
                    // Ranges whose minimum is 0 are left out so that an off range does not pull
                    // the lower bound down: ranges 0–0 and 2700–6500 yield a minimum of 2700 K.
                    var mins = HandlerValues.Where(c => c.Min != null && !Equals(c.Min, 0d));

                    if (mins.NotEmpty() && HandlerValues.Count > 1)
                        propType = new KelvinType(new Kelvin(mins.Min(c => System.Convert.ToInt32(c.Min))), new Kelvin(System.Convert.ToInt32(MaxValue)));
                    else propType = new KelvinType(new Kelvin(System.Convert.ToInt32(MinValue)), new Kelvin(System.Convert.ToInt32(MaxValue)), false);
                }
                else
                {
                    // The children are sorted by Kelvin, so the first and last give the span that
                    // can be mixed.
                    var min = _customColorNodes.First().Colortemp.Value;
                    var max = _customColorNodes.Last().Colortemp.Value;

                    propType = new KelvinType(min, max, false);
                }

                if (propType != null && DefaultVal.HasValue)
                {
                    Kelvin? colortempDefaultVal = (Kelvin?)DefaultVal.Value;

                    // A default outside MIN..MAX is dropped and the type keeps its own value; an
                    // empty Kelvin is always accepted.
                    if (colortempDefaultVal.Value.IsEmpty || (colortempDefaultVal >= propType.MIN && colortempDefaultVal <= propType.MAX)) propType.Value = colortempDefaultVal.Value;
                }

                return propType;
            }

            if (prop is DimmerProperty) return new IntensityType<double>(0, 100);
            return null;
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get
            {
                return colortempProperty;
            }
        }
    }
}
