/*
 * Maps a grid of colored ring segments (a Radix) onto a device's outputs, either by writing DMX
 * channels directly when DMXOffset is non-negative or by forwarding per-segment values to nested
 * RGB or intensity handlers otherwise. parseXmlNode must run first: it builds RingSegments, the
 * SegmentPoint-keyed offset or handler maps and the cached dependency set that all later handling
 * relies on. Radix, dimmer and color inputs each update a cached value (RadixValue, DimmerValue,
 * ColorRadix), then share one path that merges the cached radix sources and scales by the dimmer.
 * That path then writes every affected segment, so a change to any one input re-renders the whole
 * grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Drawing;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.HAL.Handler.Color;
using org.symefen.lumos.Kernel.PropertyType;
using DMXLIB;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using static LumosLIB.Tools.I18n.Translatable;
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.HAL.Handler.Radix
{
    using Color = System.Drawing.Color;
    using Radix = org.symefen.lumos.Kernel.PropertyType.Radix;

    /// <summary>
    /// Handles all radix subdevice (rings, pixels, ...)
    /// 
    /// Input can be either Dimmer (single channel), Color (RGB channels or CMY' channels) or Radix.
    /// Inputs are combined according to the status of the group.
    /// The (optional) dimmer is intersected. If a Color is recieved, the visual must have RGB or CMY'-Channels.
    /// </summary>
    internal sealed class RadixHandlerNode : AbstractDMXHandlerNode
    {
        #region Member

        /// <summary>
        /// The radix property
        /// </summary>
        private RadixProperty radixProperty;

        /// <summary>
        /// The dimmer property (master dimmer)
        /// </summary>
        private DimmerProperty dimmerProperty;

        /// <summary>
        /// The color property (master)
        /// </summary>
        private ColorProperty colorProperty;

        /// <summary>
        /// All dependencies
        /// </summary>
        private readonly HashSet<string> dependencies = new HashSet<string>();
        
        /// <summary>
        /// The _rgb dictionary for all color nodes; indexed with ring and segment
        /// </summary>
        private readonly Dictionary<SegmentPoint, RGBColorHandlerNode> _rgbNodes = new Dictionary<SegmentPoint, RGBColorHandlerNode>();
        
        /// <summary>
        /// The _intensity dictionary for all intensity nodes; indexed with ring and segment
        /// </summary>
        private readonly Dictionary<SegmentPoint, IntensityHandlerNode> _intensityNodes = new Dictionary<SegmentPoint, IntensityHandlerNode>();
        
        /// <summary>
        /// The _DMX offsets for self computed we/white nodes; indexed with ring and segment
        /// </summary>
        private readonly Dictionary<SegmentPoint, int> _dmxOffsets = new Dictionary<SegmentPoint, int>();

        /// <summary>
        /// The <see cref="RGBWLogic"/> instance
        /// </summary>
        private readonly RGBWLogic _logic = new RGBWLogic();
        #endregion

        #region Properties

        /// <summary>
        /// The (optional) radix pattern
        /// </summary>
        /// <value>
        /// The radix pattern
        /// </value>
        public ERadixPattern Pattern { get; private set; } = ERadixPattern.off;

        #endregion
        #region Constructor

        /// <summary>
        /// Private, so instances are only created from inside this class.
        /// </summary>
        private RadixHandlerNode()
        {
            // -1 marks "no separate white channel"; parseXmlNode overwrites it only in the
            // self-handled branch.
            WhiteOffset = -1;
            // Dimmer starts at full (1.0), so colors pass unscaled until a dimmer value arrives.
            DimmerValue = 1;
        }
        #endregion

        #region XMLParsing
        public int[] RingSegments { get; private set; }

        public ERadixShape Shape { get; private set; }

        public double[] RingAngleOffsets { get; private set; }

        public bool Monochrome { get; private set; }

        public bool HasTrueWhite { get; private set; }

        private int WhiteOffset { get; set; }

        /// <summary>
        /// Getter reads the shared RGBWLogic mode.
        /// </summary>
        private ERGBWLogicHandling RGBWLogicHandling
        {
            get
            {
                return _logic.Mode; 
            }

            set
            {
                // The setter keeps the local logic and every nested RGB node on the same
                // white-mixing mode. Nodes added to _rgbNodes later only pick it up on the next
                // set.
                _logic.Mode = value;
                _rgbNodes.Values.ForEach(node => node.RGBWLogic.Mode = value);
            }
        }

        /// <summary>
        /// Kept as a fraction 0..1, not a percentage; multiplied into every channel value written.
        /// </summary>
        public double DimmerValue { get; private set; }

        /// <summary>
        /// Last color received, kept for reference.
        /// </summary>
        private LumosColor ColorValue { get; set; }

        /// <summary>
        /// Radix derived from the last non-black color; null when the color is black, so it drops
        /// out of the merge.
        /// </summary>
        private Radix ColorRadix { get; set; }

        /// <summary>
        /// Last radix received, already reshaped to this device's ring layout.
        /// </summary>
        private Radix RadixValue { get; set; }

        public override void parseXmlNode(XmlNode ddfnode)
        {
            base.parseXmlNode(ddfnode);
            // Both attribute spellings are accepted; either one being "true" makes the device
            // monochrome.
            Monochrome = "true".EqualsIgnoreCase(ddfnode.GetAttributeIgnoreCase("monochrome"), true) || "true".EqualsIgnoreCase(ddfnode.GetAttributeIgnoreCase("monocrome"), true);

            var patAttr = ddfnode.GetAttributeIgnoreCase("pattern");
            ERadixPattern pat;
            // A missing, blank or unparseable pattern falls back to off rather than failing.
            if (string.IsNullOrWhiteSpace(patAttr) || !Enum.TryParse(patAttr, true, out pat))
                Pattern = ERadixPattern.off;
            else
                Pattern = pat;

            var shapeAttr = ddfnode.GetAttributeIgnoreCase("shape");
            ERadixShape shape;
            // Same fallback rule as the pattern: anything unparseable becomes a ring shape.
            if (string.IsNullOrWhiteSpace(shapeAttr) || !Enum.TryParse(shapeAttr, true, out shape))
                Shape = ERadixShape.ring;
            else
                Shape = shape;


            // A non-negative DMXOffset means this node drives channels itself. Each segment gets
            // its own start offset in _dmxOffsets instead of a nested handler.
            if (DMXOffset >= 0) //self handled, parse extended dmx offsets
            {
                List<XmlNode> rings = ddfnode.ChildNodes.GetChildNodes().Where(c => c.Name.EqualsIgnoreCase("ring")).ToList();
                // Each ring is checked for a "segments" count in range 1..Int32.MaxValue, and the
                // has-value flags must be the same for all rings. Mixing counted rings with rings
                // listing segment nodes is rejected below.
                bool allHaveNrIsNull = rings.Select(c => ConvertAndThrow("segments", c, 1, Int32.MaxValue)).Select(c => c.HasValue).Same();


                if (!allHaveNrIsNull) // some ring has a segments "count" attribute, all rings must have such an attribute
                    throw new XmlParseException(_("Inconsistent definition of Radix. Either all ring nodes have a segment Attribute or none of them"), ddfnode);

                // The white channel's position relative to a segment's red channel, allowed from 3
                // upward; absence leaves WhiteOffset at -1 and HasTrueWhite false.
                int? whiteOffset = ConvertAndThrow("whiteoffset", ddfnode, 3, LumosDMXConstants.UNIVERSE_SIZE - 1);
                WhiteOffset = whiteOffset ?? -1;
                HasTrueWhite = WhiteOffset >= 0;

                int dmxOffset = DMXOffset;
                // Channel stride between consecutive segments. Monochrome uses 1; RGB uses 3; with
                // white the stride is WhiteOffset+1. For example, WhiteOffset 3 gives 4, so
                // segments starting at DMXOffset 10 sit at 10, 14, 18.
                int increment = Monochrome ? 1 : (HasTrueWhite ? WhiteOffset + 1 : 3);
                // A radix-level invert applies to every segment and is OR-ed with ring- and
                // segment-level flags.
                bool allInvert = "true".EqualsIgnoreCase(ddfnode.GetAttributeIgnoreCase("invert"), true);

                var l_ringSegments = new List<int>();
                var l_ringAngleOffsets = new List<double>();
                var l_segmentNrs = new HashSet<int>();
                foreach (var ring in rings)
                {
                    // Counted rings are numbered continuously: the running dmxOffset is not reset
                    // per ring, so ring 1 starts right after ring 0's last segment.
                    var segments = ConvertAndThrow("segments", ring, 1, Int32.MaxValue);
                    bool invert = "true".EqualsIgnoreCase(ring.GetAttributeIgnoreCase("invert"), true);
                    if (segments.HasValue)
                    {
                        for (int i = 0; i < segments.Value; i++)
                        {
                            // The ring index is l_ringSegments.Count, which is the index this ring
                            // will get when it is appended below. Only rings that end up non-empty
                            // consume an index.
                            _dmxOffsets[new SegmentPoint(l_ringSegments.Count, i) { Invert = invert | allInvert }] = dmxOffset;
                            dmxOffset += increment;
                        }
                    }
                    else //handle every segment xml node
                    {
                        segments = 0;
                        // Explicit segment nodes get positions from their "nr" attribute, not from
                        // order. The segment index within the ring still follows document order.
                        foreach (var segment in ring.ChildNodes.GetChildNodes().Where(c => c.Name.EqualsIgnoreCase("segment")))
                        {
                            //attributes: nr, [invert]
                            int? nr = ConvertAndThrow("nr", segment, 0, Int32.MaxValue);
                            if (nr == null)
                                throw XmlParseExceptionFactory.MissingAttribute("nr", segment);
                            // Segment numbers must be unique across the whole radix, not just
                            // within one ring.
                            if (!l_segmentNrs.Add(nr.Value))
                                throw XmlParseExceptionFactory.NotUniqueAttribute("nr", segment);

                            bool internalInvert = "true".EqualsIgnoreCase(segment.GetAttributeIgnoreCase("invert"), true);
                            // The offset is absolute from DMXOffset. For example, nr 2 with stride
                            // 3 and DMXOffset 10 gives channel 16, independent of which ring holds
                            // it.
                            _dmxOffsets[new SegmentPoint(l_ringSegments.Count, segments.Value) { Invert = internalInvert | invert | allInvert }] = DMXOffset + (increment * nr.Value);
                            segments = segments + 1;
                        }

                    }

                    // Rings that produced no segments are left out of RingSegments and
                    // RingAngleOffsets entirely.
                    if (segments.Value > 0)
                    {
                        l_ringSegments.Add(segments.Value);
                        // A missing or non-numeric angleoffset becomes 0.0.
                        double offset = ring.GetAttributeIgnoreCase("angleoffset").TryConvertToDouble() ?? 0.0;
                        l_ringAngleOffsets.Add(offset);
                    }
                }
                // Numbers must form a gapless 0..n-1 set. For example, {0,1,3} has count 3 but
                // max+1 is 4, so parsing fails.
                if (l_segmentNrs.Count > 0 && l_segmentNrs.Count != (l_segmentNrs.Max() + 1))
                {
                    throw new XmlParseException(_("Segment Nrs are out of sequence in Radix Node"), ddfnode);
                }
                RingSegments = l_ringSegments.ToArray();
                RingAngleOffsets = l_ringAngleOffsets.ToArray();
            }
            else //create nested handlers
            {
                var l_ringSegments = new List<int>();
                var l_ringAngleOffsets = new List<double>();
                foreach (XmlNode ring in ddfnode.ChildNodes.GetChildNodes().Where(c => c.Name.EqualsIgnoreCase("ring")))
                {
                    // Counts only the accepted child nodes, giving the segment index within this
                    // ring.
                    int act = 0;
                    foreach (XmlNode dotNode in ring.ChildNodes.GetChildNodes())
                    {
                        // Each child of a ring is parsed as a handler. Only intensity handlers are
                        // accepted in monochrome mode and only RGB handlers otherwise.
                        IPropertyHandlerNode nestedHandler = TryParseXMLNodeToHandler(dotNode, false);
                        var iH_nestedHandler = nestedHandler as IntensityHandlerNode;
                        var rgb_nestedHandler = nestedHandler as RGBColorHandlerNode;
                        if ((Monochrome && iH_nestedHandler != null) || (!Monochrome && rgb_nestedHandler != null))
                        {
                            // The nested handler is registered, then indexed by position. Its Tag
                            // carries the same SegmentPoint so the node's place in the grid can be
                            // recovered from the node itself.
                            AddNestedHandler(nestedHandler);

                            SegmentPoint sp = new SegmentPoint(l_ringSegments.Count, act);
                            if (iH_nestedHandler != null)
                            {
                                _intensityNodes[sp] = iH_nestedHandler;
                                iH_nestedHandler.Tag = sp;
                            }
                            else
                            {
                                _rgbNodes[sp] = rgb_nestedHandler;
                                rgb_nestedHandler.Tag = sp;
                            }
                            ++act;
                        }
                        else
                        {
                            // A mismatched or unknown child is only logged and skipped; it does
                            // not consume a segment index.
                            log.Warn("Invalid Node defined in Ring Node: {0}, {1}",dotNode.Name, ring.GetSelfAndParentsString());
                        }
                    }
                    if (act > 0)
                    {
                        l_ringSegments.Add(act);
                        double offset = ring.GetAttributeIgnoreCase("angleoffset").TryConvertToDouble() ?? 0.0;
                        l_ringAngleOffsets.Add(offset);
                    }
                }
                // In nested mode true white is a property of the children: the radix reports it if
                // any RGB child has it.
                HasTrueWhite = _rgbNodes.Values.Any(node => node.HasTrueWhite);
                RingSegments = l_ringSegments.ToArray();
                RingAngleOffsets = l_ringAngleOffsets.ToArray();
            }

            // Both branches must yield at least one non-empty ring.
            if (RingSegments.Empty())
                throw new XmlParseException(_("Radix seams to be empty"), ddfnode);

            //cache all dependencies
            dependencies.Clear();

            if (DMXOffset >= 0)
            {
                if (Monochrome)
                {
                    // Monochrome segments occupy one channel each, so each offset is one
                    // dependency.
                    dependencies.AddRange(_dmxOffsets.Values.Select(c => c.ToString()));
                }
                else
                {
                    // Each color segment claims R, G and B at offset, +1, +2, plus the white
                    // channel when present. For example, offset 10 with WhiteOffset 3 adds "10",
                    // "11", "12", "13".
                    dependencies.AddRange(_dmxOffsets.Values.SelectMany(c => HasTrueWhite ? new int[] { c, c + 1, c + 2, c + WhiteOffset } : new int[] { c, c + 1, c + 2 }).Select(c => c.ToString()));
                }
            }
            else
            {
                // Nested mode claims whatever the children depend on, so ownership checks cover
                // their channels.
                dependencies.AddRange(_rgbNodes.Values.SelectMany(c => c.Dependencies));
                dependencies.AddRange(_intensityNodes.Values.SelectMany(c => c.Dependencies));
            }
        }

        protected override void initializeHandler()
        {
            base.initializeHandler();
            // With a fixed pattern active, the white-mixing mode is forced to normal;
            // setPropParameter refuses changes while a pattern is set.
            if (Pattern != ERadixPattern.off)
                RGBWLogicHandling = ERGBWLogicHandling.normal;
        }
        #endregion
        #region IPropertyHandlerNode

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            // Routes each of the three supported property kinds to its own worker; other
            // properties get no worker.
            if (prop is RadixProperty)
                return handleRadixValue;
            else if (prop is DimmerProperty)
                return handleDimmerValue;
            else if (prop is ColorProperty)
                return handleColorValue;
            return null;
        }

        private bool handleRadixValue(HALHandleContext ctx)
        {
            // Returns false when the value is not a radix type, leaving the context without a bag.
            var radixType = ctx.PropertyValue.Type as RadixType;
            if (radixType != null)
            {
                var val = radixType.RadixValue;
                // The incoming radix is reshaped to this device's ring/segment counts before being
                // cached and merged.
                val = val.ToNewRingSegments(RingSegments);
                RadixValue = val;
                // DMX output is produced inside this call. The pattern switch below only affects
                // the value reported back in the handle bag.
                var preProcessed = handleRadixAndDimmerAndColorValue(ctx);

                if (Pattern == ERadixPattern.pattern1_two)
                {
                    // For the pattern1_two mode the reported radix is converted with
                    // ToSwitchedPattern(127).
                    preProcessed = preProcessed.ToSwitchedPattern(127);
                }
                ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, preProcessed, HandlerName, getDependencies()));
                return true;
            }
            return false;
        }

        private bool handleDimmerValue(HALHandleContext ctx)
        {
            // Input arrives as a percentage. For example, 50 becomes 0.5, and values outside
            // 0..100 are limited to 0..1.
            DimmerValue = ((double)ctx.Value / 100.0).Limit(0.0, 1.0);
            // Re-renders all segments with the new dimmer, using the cached radix and color.
            handleRadixAndDimmerAndColorValue(ctx);
            // The reported dimmer is converted back to a percentage from the limited fraction.
            ctx.AddHandleBag(CreateOneItem(dimmerProperty, DimmerValue * 100.0));

            return true;
        }

        private bool handleColorValue(HALHandleContext ctx)
        {
            LumosColor col = ctx.Value as LumosColor;
            if (col == null)
                return false;

            // Black clears the color layer instead of painting every segment black, so a radix
            // value alone stays visible.
            if (col.ColorValue.ColorsEqual(Color.Black))
                ColorRadix = null;
            else
                ColorRadix = Radix.FromColor(col.ColorValue, RingSegments);

            ColorValue = col;

            // The merged radix is both written out and reported as the radix property's new value.
            // A color change therefore also shows up as a radix change.
            var preProcessed = handleRadixAndDimmerAndColorValue(ctx);
            ctx.AddHandleBag(CreateOneItem(colorProperty, col));

            var innerContext = ctx.CreateNestedContext(radixProperty, preProcessed, null, HandlerName);
            // The nested context is flagged as a side effect of the color change.
            innerContext.IsSideEffect = true;
            ctx.AddHandleBag(new PropertyValueHandleBag(radixProperty, preProcessed, HandlerName, getDependencies()));
            return true;
        }

        private Radix handleRadixAndDimmerAndColorValue(HALHandleContext ctx)
        {
            Radix toProcess;
            //radix property should have preference
            if (ColorRadix != null && RadixValue != null)
                toProcess = Radix.Merge(ColorRadix, RadixValue);
            else if (ColorRadix == null && RadixValue == null)
            {
                // With neither input set, a fresh radix in the device layout is used and flagged
                // Empty. The writers then treat it as "release the channels" rather than as a user
                // value.
                toProcess = Radix.FromRings(RingSegments);
                toProcess.Empty = true;
            }
            else
                toProcess = ColorRadix ?? RadixValue;

            // The output path follows the parse mode: direct channel writing (mono or color) or
            // delegation to nested handlers.
            if (DMXOffset >= 0)
            {
                if (Monochrome)
                    handleRadixAndDimmerAndColorValueSelfMonochrome(ctx, toProcess);
                else
                    handleRadixAndDimmerAndColorValueSelfColor(ctx, toProcess);
            }
            else //nested handler
                handleRadixAndDimmerAndColorValueNested(ctx, toProcess);

            return toProcess;
        }

        private void handleRadixAndDimmerAndColorValueSelfColor(HALHandleContext ctx, Radix toProcess)
        {
            // Starts from every configured segment.
            IEnumerable<KeyValuePair<SegmentPoint, int>> iterateOverSegments = _dmxOffsets.AsEnumerable();

            if (!toProcess.Empty)
            {
                // For a real value, only segments that exist in the value's layout are written.
                // For example, a value with 2 rings leaves segments of a third ring untouched.
                iterateOverSegments = iterateOverSegments
                    .Where(c => c.Key.Ring < toProcess.Rings && c.Key.Segment < toProcess[c.Key.Ring]);
            }
            foreach (var item in iterateOverSegments)
            {
                // The radix is indexed by the same ring/segment pair as the offset map, so parse
                // order and radix layout must agree.
                Color col = toProcess[item.Key.Ring, item.Key.Segment];

                int dmxOffsetR = item.Value;
                int dmxOffsetG = item.Value + 1;
                int dmxOffsetB = item.Value + 2;
                // Only meaningful when HasTrueWhite; otherwise WhiteOffset is -1 and this channel
                // is neither blocked nor written.
                int dmxOffsetW = item.Value + WhiteOffset;


                // Each channel is blocked before writing, with the timestamp-based block type.
                aquireDependencyBlock(dmxOffsetR.ToString(), EDependencyBlockType.BY_TIMESTAMP, ctx);
                aquireDependencyBlock(dmxOffsetG.ToString(), EDependencyBlockType.BY_TIMESTAMP, ctx);
                aquireDependencyBlock(dmxOffsetB.ToString(), EDependencyBlockType.BY_TIMESTAMP, ctx);

                if(HasTrueWhite)
                    aquireDependencyBlock(dmxOffsetW.ToString(), EDependencyBlockType.BY_TIMESTAMP, ctx);

                byte r = col.R, g = col.G, b = col.B, w = 0;

                if (HasTrueWhite)
                {
                    // With a white channel, RGB is converted by the RGBWLogic instance, whose mode
                    // comes from RGBWLogicHandling.
                    var rgbw = _logic.calculateByte(r, g, b);
                    r = rgbw.R;
                    g = rgbw.G;
                    b = rgbw.B;
                    w = rgbw.W;
                }

                // Each channel is scaled by the dimmer and rounded. For example, 200 at dimmer 0.5
                // gives 100, and the segment's invert flag is passed along.
                setDMXValue(dmxOffsetR, (byte)Math.Round(r * DimmerValue), ctx, item.Key.Invert);
                setDMXValue(dmxOffsetG, (byte)Math.Round(g * DimmerValue), ctx, item.Key.Invert);
                setDMXValue(dmxOffsetB, (byte)Math.Round(b * DimmerValue), ctx, item.Key.Invert);
                if(HasTrueWhite)
                    setDMXValue(dmxOffsetW, (byte)Math.Round(w * DimmerValue), ctx, item.Key.Invert);

                // For the Empty placeholder the values are still written, then the blocks are
                // released so other handlers can take the channels again.
                if (toProcess.Empty)
                {
                    releaseDependencyBlock(dmxOffsetR.ToString(), ctx);
                    releaseDependencyBlock(dmxOffsetG.ToString(), ctx);
                    releaseDependencyBlock(dmxOffsetB.ToString(), ctx);

                    if (HasTrueWhite)
                        releaseDependencyBlock(dmxOffsetW.ToString(), ctx);
                }
            }
        }

        private void handleRadixAndDimmerAndColorValueSelfMonochrome(HALHandleContext ctx, Radix toProcess)
        {
            IEnumerable<KeyValuePair<SegmentPoint, int>> iterateOverSegments = _dmxOffsets.AsEnumerable();

            if (!toProcess.Empty)
            {
                iterateOverSegments = iterateOverSegments
                    .Where(c => c.Key.Ring < toProcess.Rings && c.Key.Segment < toProcess[c.Key.Ring]);
            }

            foreach (var item in iterateOverSegments)
            {
                Color col = toProcess[item.Key.Ring, item.Key.Segment];
                // Converts color to one level by weighting R 0.3, G 0.59 and B 0.11, then applies
                // the dimmer. For example, pure red 255 at dimmer 0.5 gives 38.25, rounded to 38.
                double val = (0.3 * col.R + 0.59 * col.G + 0.11 * col.B) * DimmerValue;

                int dmxOffsetR = item.Value;

                aquireDependencyBlock(dmxOffsetR.ToString(), EDependencyBlockType.BY_TIMESTAMP, ctx);

                // Monochrome uses a single channel per segment at the stored offset.
                setDMXValue(dmxOffsetR, (byte)Math.Round(val), ctx, item.Key.Invert);

                if (toProcess.Empty)
                {
                    // As in the color path, the Empty placeholder releases the channel after
                    // writing.
                    releaseDependencyBlock(dmxOffsetR.ToString(), ctx);
                }
            }
        }

        private void handleRadixAndDimmerAndColorValueNested(HALHandleContext ctx, Radix toProcess)
        {
            IEnumerable<KeyValuePair<SegmentPoint, RGBColorHandlerNode>> proc = _rgbNodes.AsEnumerable();
            IEnumerable<KeyValuePair<SegmentPoint, IntensityHandlerNode>> inte = _intensityNodes.AsEnumerable();

            // Same layout filter as the self-handled paths, applied to both node maps.
            if (!toProcess.Empty)
            {
                proc = proc
                    .Where(c => c.Key.Ring < toProcess.Rings && c.Key.Segment < toProcess[c.Key.Ring]);
                inte = inte
                    .Where(c => c.Key.Ring < toProcess.Rings && c.Key.Segment < toProcess[c.Key.Ring]);
            }

            foreach (var item in proc)
            {
                Color col = toProcess[item.Key.Ring, item.Key.Segment];
                // Each RGB child receives its segment color as a nested context carrying the
                // original timestamp.
                var epi = ctx.CreateNestedContext(item.Value.ColorProperty, col, ctx.PropertyValue.Timestamp, HandlerName);
                // The dimmer is handed to the child rather than applied here, so the child scales
                // its own channels.
                item.Value.DimmerValue = DimmerValue;
                item.Value.handleValue(epi);
            }

            foreach (var item in inte)
            {
                Color col = toProcess[item.Key.Ring, item.Key.Segment];
                // Intensity children take a percentage. The weighted level is rescaled with
                // RuleOfThree (bounds 255 and 100) and then multiplied by the dimmer here, since
                // intensity children get no separate dimmer.
                double val = ((0.3 * col.R + 0.59 * col.G + 0.11 * col.B).RuleOfThree(255, 0, 100, 0, LumosTools.ERuleOfThreeBehavior.standart)) * DimmerValue;
                var epi = ctx.CreateNestedContext(item.Value.DimmerProperty, val, ctx.PropertyValue.Timestamp, HandlerName);
                item.Value.handleValue(epi);
            }
        }
        #endregion

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            if (prop is RadixProperty)
            {
                // The radix type carries the parsed layout, shape and angle offsets so consumers
                // know the grid's geometry.
                var radix = new RadixType(RingSegments, Shape, RingAngleOffsets);
                if (Pattern != ERadixPattern.off)
                {
                    // With a pattern active, the radix starts as all white.
                    radix.RadixValue = Radix.FromColor(System.Drawing.Color.White, RingSegments);
                }
                return radix;
            }
            else if (prop is DimmerProperty)
                return new IntensityType<double>(0, 100);
            else if (prop is ColorProperty)
            {
                // Without a pattern the color starts black, which handleColorValue treats as "no
                // color layer".
                var type = new ColorType();
                if (Pattern == ERadixPattern.off)
                    type.ColorValue = LumosColor.Black;
                return type;
            }
            else
                return null;
        }

        #region Property Declaration/ Parameter Handling

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // The radix property is created lazily, once, and reused on later reads.
                if (radixProperty == null)
                {
                    radixProperty = new RadixProperty(ParentBeam);
                }

                List<PropertyDependencyBag> ret = new List<PropertyDependencyBag>();
                // The radix property claims the full dependency set, including every segment
                // channel.
                ret.Add(new PropertyDependencyBag(radixProperty, getDependencies()));
                return ret;
            }
        }

        protected override List<PropertyDependencyBag> OptionalPropHandleProperties
        {
            get
            {
                if (dimmerProperty == null)
                {
                    dimmerProperty = new DimmerProperty(ParentBeam);
                }
                if (colorProperty == null)
                {
                    // Dimmer and color are optional properties, also created once. Both declare
                    // the same dependencies as the radix because each of them rewrites all segment
                    // channels.
                    colorProperty = new ColorProperty(ParentBeam, 0, true, false, false);
                }

                List<PropertyDependencyBag> ret = new List<PropertyDependencyBag>();

                ret.Add(new PropertyDependencyBag(dimmerProperty, getDependencies()));
                ret.Add(new PropertyDependencyBag(colorProperty, getDependencies()));
                return ret;
            }
        }

        protected override bool setDependencyOwnerHook(string dependend)
        {
            bool ret = base.setDependencyOwnerHook(dependend);
            // Ownership of a channel is passed on to every nested child that depends on it,
            // keeping children consistent with this node.
            _rgbNodes.Values.Where(c => c.Dependencies.Contains(dependend)).ForEach(c => c.setDependencyOwner(dependend));
            _intensityNodes.Values.Where(c => c.Dependencies.Contains(dependend)).ForEach(c => c.setDependencyOwner(dependend));
            return ret;
        }

        protected override IEnumerable<string> getDependencies()
        {
            // Base dependencies plus the cached per-segment channel set computed at the end of
            // parsing.
            return base.getDependencies().Union(dependencies);
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get { return radixProperty; }
        }

        protected override object getPropBlackoutValue(IDeviceProperty prop)
        {
            // Blackout drops only the dimmer to 0; other properties use the base behavior.
            if (prop is DimmerProperty)
                return 0.0;
            else
                return base.getPropBlackoutValue(prop);
        }

        protected override object getPropHighlightValue(IDeviceProperty prop)
        {
            if (prop is DimmerProperty)
                return 100.0;
            else if (prop is RadixProperty)
            {
                // Highlight paints every ring white with its first segment red, so each ring's
                // start position is visible.
                Radix rad = Radix.FromRings(RingSegments);
                for (int i = 0; i < rad.Rings; i++)
                {
                    rad.SetRingColor(i, Color.White);
                    rad[i, 0] = Color.Red;
                }
                return rad;
            }
            else
                return base.getPropHighlightValue(prop);
        }

        protected override List<DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop)
        {
            List<DevicePropertyParameter> caP = base.getPropParameters(prop);

            if (prop is RadixProperty)
            {
                // Monochrome and pattern status are exposed read-only.
                caP.Add(new DevicePropertyParameter("Monochrome", typeof(bool), EGenericParameterOptions.read_only | EGenericParameterOptions.standard | EGenericParameterOptions.not_blackoutable));
                caP.Add(new DevicePropertyParameter(DevicePropertyParameter.PARA_RADIX_MATRIX_PATTERN, typeof(bool), EGenericParameterOptions.read_only | EGenericParameterOptions.standard | EGenericParameterOptions.not_blackoutable));

                if (HasTrueWhite)
                {
                    // The white-mix mode parameter is only offered when true white exists.
                    // GetParameterInstance decides whether it is editable.
                    caP.Add(ParameterTools.GetParameterFromEnum<ERGBWLogicHandling, DevicePropertyParameter>(GetParameterInstance));
                }
            }

            return caP;
        }

        protected override object getPropParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop)
        {
            if (prop is RadixProperty)
            {
                if (parameter.Name.EqualsIgnoreCase(DevicePropertyParameter.PARA_RADIX_MATRIX_PATTERN, true))
                    return Pattern != ERadixPattern.off;
                if (parameter.Name.EqualsIgnoreCase("Monochrome", true))
                    return Monochrome;
                if (HasTrueWhite && parameter.Name.EqualsIgnoreCase("WhiteAutomixMode", true))
                {
                    // Returns the current mode wrapped via GetValueContainer.
                    return RGBWLogicHandling.GetValueContainer();
                }
            }

            return base.getPropParameter(parameter, prop);
        }


        protected override bool? setPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            if (prop is RadixProperty)
            {
                // Changes are accepted only with true white and no active pattern; otherwise the
                // call falls through to the base.
                if (HasTrueWhite && Pattern == ERadixPattern.off && parameter.Name.EqualsIgnoreCase("WhiteAutomixMode", true))
                {
                    if (value.HasValue<ERGBWLogicHandling>())
                    {
                        RGBWLogicHandling = value.GetValue<ERGBWLogicHandling>();
                        return true;
                    }
                    else
                        return false;
                }
            }
            return base.setPropParameter(parameter, value, prop);
        }

        protected override bool? testPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            if (prop is RadixProperty)
            {
                // Validates only the value's type, regardless of whether true white or a pattern
                // is present.
                if (parameter.Name.EqualsIgnoreCase("WhiteAutomixMode", true))
                    return value.HasValue<ERGBWLogicHandling>();
            }
            return base.testPropParameter(parameter, value, prop);
        }

        private DevicePropertyParameter GetParameterInstance(string name, string displayName, Type paraType, object[] enumValues)
        {
            var opt = EGenericParameterOptions.standard | EGenericParameterOptions.not_blackoutable;
            // With a pattern active the parameter is shown read-only, matching the refusal in
            // setPropParameter.
            if (Pattern != ERadixPattern.off)
            {
                opt |= EGenericParameterOptions.read_only;
            }
            var ret = new DevicePropertyParameter(name, paraType, opt, enumValues)
            {
                DisplayName = displayName,
            };
            return ret;
        }

        #endregion
        private static readonly ILumosLog log = LumosLogger.getInstance<RadixHandlerNode>();

    }
}
