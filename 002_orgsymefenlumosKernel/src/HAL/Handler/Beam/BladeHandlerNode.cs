/*
 * Maps a beam's blade settings onto per-side child handlers and routes incoming blade values to
 * them. parseXmlNode reads the device description, creating one or two distance handlers per side,
 * optional per-side angle handlers and an optional index handler, and then picks one of four blade
 * layouts from which children exist. The layout chosen there decides how handleBladesValue splits
 * a Blades value into one nested numeric context per child. The property objects are created
 * lazily in PropHandleProperties, so SingleHandleProperty and the handle bags stay null until that
 * getter has been read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.src.Kernel.HAL.Handler.Beam;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Handler.Beam
{
    internal sealed class BladeHandlerNode : AbstractHandlerNode
    {
        /// <summary>
        /// Set only at the end of parseXmlNode; before parsing it holds the enum's default, so
        /// value handling and getPropTypeInstance depend on parsing having run first.
        /// </summary>
        private BladeType.EBladeType _bladeType;
        /// <summary>
        /// Handles the separate blade index property; its dependencies are kept out of
        /// getDependencies and are attached only to BladesIndexProperty.
        /// </summary>
        private RangesHandlerNode _bladeindexNode = null;
        /// <summary>
        /// Each side has a first-position node (suffix 1) and an optional second-position node
        /// (suffix 2); a second one exists only if the first was already set.
        /// </summary>
        private RangesHandlerNode _bladeTop1Node = null;
        private RangesHandlerNode _bladeTop2Node = null;
        private RangesHandlerNode _bladeLeft1Node = null;
        private RangesHandlerNode _bladeLeft2Node = null;
        private RangesHandlerNode _bladeBottom1Node = null;
        private RangesHandlerNode _bladeBottom2Node = null;
        private RangesHandlerNode _bladeRight1Node = null;
        private RangesHandlerNode _bladeRight2Node = null;
        /// <summary>
        /// One optional angle node per side; parsing rejects angle nodes alongside any
        /// second-position distance node.
        /// </summary>
        private BladeAngleHandlerNode _bladeTopAngleNode = null;
        private BladeAngleHandlerNode _bladeBottomAngleNode = null;
        private BladeAngleHandlerNode _bladeLeftAngleNode = null;
        private BladeAngleHandlerNode _bladeRightAngleNode = null;

        private BladeHandlerNode()
        {
        }

        /// <summary>
        /// Last Blades value accepted by handleBladesValue; it is only replaced when a value is
        /// handled.
        /// </summary>
        public Blades BladesValue { get; private set; }

        public BladesProperty BladesProperty { get; private set; }

        public BladesIndexProperty BladesIndexProperty { get; private set; }

        /// <summary>
        /// Yields the defined angle nodes in the fixed order top, right, bottom, left; the blade
        /// handlers depend on all three node sequences using this same side order.
        /// </summary>
        private IEnumerable<BladeAngleHandlerNode> AngleNodes
        {
            get
            {
                if (_bladeTopAngleNode != null)
                    yield return _bladeTopAngleNode;
                if (_bladeRightAngleNode != null)
                    yield return _bladeRightAngleNode;
                if (_bladeBottomAngleNode != null)
                    yield return _bladeBottomAngleNode;
                if (_bladeLeftAngleNode != null)
                    yield return _bladeLeftAngleNode;
            }
        }

        /// <summary>
        /// Second-position distance nodes in top, right, bottom, left order, skipping sides without
        /// one.
        /// </summary>
        private IEnumerable<AbstractRangesHandlerNode> AdvancedNodes
        {
            get
            {
                if (_bladeTop2Node != null)
                    yield return _bladeTop2Node;
                if (_bladeRight2Node != null)
                    yield return _bladeRight2Node;
                if (_bladeBottom2Node != null)
                    yield return _bladeBottom2Node;
                if (_bladeLeft2Node != null)
                    yield return _bladeLeft2Node;
            }
        }

        /// <summary>
        /// First-position distance nodes in top, right, bottom, left order. A blade's index in a
        /// Blades value counts only the defined sides, so with only left and right defined, index 0
        /// is right and index 1 is left.
        /// </summary>
        private IEnumerable<AbstractRangesHandlerNode> SimpleNodes
        {
            get
            {
                if (_bladeTop1Node != null)
                    yield return _bladeTop1Node;
                if (_bladeRight1Node != null)
                    yield return _bladeRight1Node;
                if (_bladeBottom1Node != null)
                    yield return _bladeBottom1Node;
                if (_bladeLeft1Node != null)
                    yield return _bladeLeft1Node;
            }
        }

        /// <summary>
        /// Child element names are matched case-insensitively, and unknown names are skipped.
        /// Parsing may run only once per instance, because the already-defined checks read fields
        /// left over from earlier runs.
        /// </summary>
        public override void parseXmlNode(XmlNode ddfnode)
        {
            foreach (XmlNode node in LumosTools.GetChildNodes(ddfnode.ChildNodes))
            {
                AbstractRangesHandlerNode rnode = null;
                switch (node.Name.ToLowerInvariant())
                {
                    case "bladeindex":
                        if (_bladeindexNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Bladeindex", node);
                        // A second bladeindex element throws instead of replacing the first.
                        rnode = _bladeindexNode = new RangesHandlerNode(EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP);
                        rnode.HandlerName = "bladeindex";
                        break;
                    case "bladetop":
                        // The first bladetop element fills slot 1 and the second fills slot 2; a
                        // third throws. The other sides follow the same pattern.
                        if (_bladeTop1Node != null && _bladeTop2Node != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Bladetop", node);
                        var bladeTopNode = new RangesHandlerNode(0, 1, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP);
                        rnode = bladeTopNode;
                        if (_bladeTop1Node == null)
                        {
                            _bladeTop1Node = bladeTopNode;
                            rnode.HandlerName = "bladetop1";
                        }
                        else
                        {
                            _bladeTop2Node = bladeTopNode;
                            rnode.HandlerName = "bladetop2";
                        }
                        break;
                    case "bladebottom":
                        if (_bladeBottom1Node != null && _bladeBottom2Node != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Bladebottom", node);
                        var _bladeBottomNode = new RangesHandlerNode(0, 1, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP);
                        rnode = _bladeBottomNode;
                        if (_bladeBottom1Node == null)
                        {
                            _bladeBottom1Node = _bladeBottomNode;
                            rnode.HandlerName = "bladebottom1";
                        }
                        else
                        {
                            _bladeBottom2Node = _bladeBottomNode;
                            rnode.HandlerName = "bladebottom2";
                        }
                        break;
                    case "bladeleft":
                        if (_bladeLeft1Node != null && _bladeLeft2Node != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Bladeleft", node);
                        var _bladeLeftNode = new RangesHandlerNode(0, 1, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP);
                        rnode = _bladeLeftNode;
                        if (_bladeLeft1Node == null)
                        {
                            _bladeLeft1Node = _bladeLeftNode;
                            rnode.HandlerName = "bladeleft1";
                        }
                        else
                        {
                            _bladeLeft2Node = _bladeLeftNode;
                            rnode.HandlerName = "bladeleft2";
                        }
                        break;
                    case "bladeright":
                        if (_bladeRight1Node != null && _bladeRight2Node != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Bladeright", node);
                        var _bladeRightNode = new RangesHandlerNode(0, 1, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP);
                        rnode = _bladeRightNode;
                        if (_bladeRight1Node == null)
                        {
                            _bladeRight1Node = _bladeRightNode;
                            rnode.HandlerName = "bladeright1";
                        }
                        else
                        {
                            _bladeRight2Node = _bladeRightNode;
                            rnode.HandlerName = "bladeright2";
                        }
                        break;
                    case "bladetopangle":
                        if (_bladeTopAngleNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Bladetopangle", node);
                        // Angle nodes come from BladeAngleHandlerNode's default factory, while
                        // distance nodes are built directly here.
                        _bladeTopAngleNode = BladeAngleHandlerNode.createDefaultInstance();
                        rnode = _bladeTopAngleNode;
                        rnode.HandlerName = "bladetopangle";
                        break;
                    case "bladebottomangle":
                        if (_bladeBottomAngleNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Bladebottomangle", node);
                        _bladeBottomAngleNode = BladeAngleHandlerNode.createDefaultInstance();
                        rnode = _bladeBottomAngleNode;
                        rnode.HandlerName = "bladebottomangle";
                        break;
                    case "bladeleftangle":
                        if (_bladeLeftAngleNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Bladeleftangle", node);
                        _bladeLeftAngleNode = BladeAngleHandlerNode.createDefaultInstance();
                        rnode = _bladeLeftAngleNode;
                        rnode.HandlerName = "bladeleftangle";
                        break;
                    case "bladerightangle":
                        if (_bladeRightAngleNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Bladerightangle", node);
                        _bladeRightAngleNode = BladeAngleHandlerNode.createDefaultInstance();
                        rnode = _bladeRightAngleNode;
                        rnode.HandlerName = "bladerightangle";
                        break;
                }

                // Each child is registered as a nested handler before it parses its own element,
                // and its helper handler is set only after that parse.
                if (rnode != null)
                {
                    AddNestedHandler(rnode);
                    rnode.parseXmlNode(node);
                    rnode.SetHelperHandler();
                }
            }
            // Validate
            if ((_bladeBottom1Node == null || _bladeTop1Node == null) && (_bladeLeft1Node == null || _bladeRight1Node == null))
                throw XmlParseExceptionFactory.NotAllNodesDefined("Blades", ddfnode);

            // Angles apply only to single-position blades, so any angle node together with any
            // second-position node is rejected.
            if (LumosTools.NotEmpty(AngleNodes) && LumosTools.NotEmpty(AdvancedNodes))
                throw new XmlParseException(Translatable._("Strange Blade DDF, Angles and 2 Trust Nodes???"), new XmlNode[] { ddfnode });

            // Every defined side needs a second-position node once any side has one, so the
            // first- and second-position sequences pair up blade by blade.
            if (LumosTools.NotEmpty(AdvancedNodes) && AdvancedNodes.Count() != SimpleNodes.Count())
                throw XmlParseExceptionFactory.NotAllNodesDefined("Blades", ddfnode);

            // When angles exist, every side with a distance node needs its own angle node. The
            // equal-count check together with the per-side checks rules out an angle node on a
            // side that has no distance node.
            if (LumosTools.NotEmpty(AngleNodes))
            {
                if (AngleNodes.Count() != SimpleNodes.Count())
                    throw XmlParseExceptionFactory.NotAllNodesDefined("Angles", ddfnode);
                if (_bladeTop1Node != null && _bladeTopAngleNode == null)
                    throw XmlParseExceptionFactory.NodeNotDefined("Bladetopangle", ddfnode);
                if (_bladeBottom1Node != null && _bladeBottomAngleNode == null)
                    throw XmlParseExceptionFactory.NodeNotDefined("Bladebottomangle", ddfnode);
                if (_bladeLeft1Node != null && _bladeLeftAngleNode == null)
                    throw XmlParseExceptionFactory.NodeNotDefined("Bladeleftangle", ddfnode);
                if (_bladeRight1Node != null && _bladeRightAngleNode == null)
                    throw XmlParseExceptionFactory.NodeNotDefined("Bladerightangle", ddfnode);
                // Check if we are center or sides
                bool angleCenter = AngleNodes.All(c => c.AngleCenter == BladeAngleHandlerNode.EAngleCenter.Center);
                bool angleSide = AngleNodes.All(c => c.AngleCenter != BladeAngleHandlerNode.EAngleCenter.Center);
                if (!angleCenter && !angleSide)
                    throw new XmlParseException(Translatable._("Blades Angles are missconfigured. All Angles have to be either rotating in center or in corner"), new XmlNode[] { ddfnode });
                // The layout priority is angles first, then the presence of second-position nodes,
                // otherwise Simple.
                _bladeType = angleCenter ? BladeType.EBladeType.AngleSupportCenter : BladeType.EBladeType.AngleSupportCorner;
            }
            else if (LumosTools.Empty(AdvancedNodes))
                _bladeType = BladeType.EBladeType.Simple;
            else
                _bladeType = BladeType.EBladeType.Advanced;
        }

        /// <summary>
        /// Combines, without duplicates, the dependencies of every side and angle child for
        /// BladesProperty. The index node is left out because it reports to its own property.
        /// </summary>
        protected override IEnumerable<string> getDependencies()
        {
            return SimpleNodes.Concat(AdvancedNodes).Concat(AngleNodes).SelectMany(c => c.Dependencies).Distinct();
        }

        /// <summary>
        /// The base hook runs first and its result is returned unchanged. The owner is then passed
        /// down only to the children that list this dependency.
        /// </summary>
        protected override bool setDependencyOwnerHook(string dependend)
        {
            var ret = base.setDependencyOwnerHook(dependend);
            foreach (var bnode in SimpleNodes.Concat(AdvancedNodes).Concat(AngleNodes).Where(c => c.Dependencies.Contains(dependend)))
            {
                bnode.setDependencyOwner(dependend);
            }
            return ret;
        }

        /// <summary>
        /// Returns null for property types this handler does not serve.
        /// </summary>
        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            if (prop is BladesProperty)
                return handleBladesValue;
            if (prop is BladesIndexProperty)
                return handleBladesIndexValue;
            return null;
        }

        /// <summary>
        /// Each read builds a new list, but the two property objects are created once and reused.
        /// This makes the first read the point where BladesProperty and BladesIndexProperty stop
        /// being null.
        /// </summary>
        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                if (BladesProperty == null)
                {
                    BladesProperty = new BladesProperty(this.ParentBeam);
                }
                var ret = new List<PropertyDependencyBag>();
                ret.Add(new PropertyDependencyBag(BladesProperty, getDependencies()));
                if (_bladeindexNode != null)
                {
                    if (BladesIndexProperty == null)
                    {
                        BladesIndexProperty = new BladesIndexProperty(this.ParentBeam);
                    }
                    ret.Add(new PropertyDependencyBag(BladesIndexProperty, _bladeindexNode.Dependencies));
                }
                return ret;
            }
        }

        /// <summary>
        /// The angle span passed to BladeType is the widest MaxValue minus MinValue among the angle
        /// nodes, or 0 when there are none. For example, ranges of -45..45 and -30..30 give 90.
        /// </summary>
        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            if (prop is BladesProperty)
            {
                var angleDif = AngleNodes.Select(c => c.MaxValue - c.MinValue).DefaultIfEmpty(0).Max();
                return new BladeType(_bladeType, angleDif);
            }
            else if (prop is BladesIndexProperty)
            {
                if (_bladeindexNode != null)
                    return _bladeindexNode.getTypeInstance<double>();
            }
            return null;
        }

        /// <summary>
        /// A value that is not a Blades returns false before any child is called. Every layout
        /// helper currently returns true, so for any parsed layout the value is stored and reported
        /// with an empty dependency list.
        /// </summary>
        private bool handleBladesValue(HALHandleContext ctx)
        {
            var value = ctx.Value as Blades;
            if (value == null)
                return false;
            Blades valuenode = null;
            switch (_bladeType)
            {
                case BladeType.EBladeType.Simple:
                case BladeType.EBladeType.Advanced:
                    // Simple and Advanced share a helper that branches on _bladeType again
                    // internally.
                    if (handleBladesValueDistanceDistance(value, ctx))
                        valuenode = value;
                    break;
                case BladeType.EBladeType.AngleSupportCenter:
                    if (handleBladesValueDistanceAngleCenter(value, ctx))
                        valuenode = value;
                    break;
                case BladeType.EBladeType.AngleSupportCorner:
                    if (handleBladesValueDistanceAngleSide(value, ctx))
                        valuenode = value;
                    break;
            }

            if (valuenode != null)
            {
                BladesValue = valuenode;
                ctx.AddHandleBag(new PropertyValueHandleBag(BladesProperty,
                    valuenode,
                    HandlerName,
                    Enumerable.Empty<string>()));
                return true;
            }
            return false;
        }

        /// <summary>
        /// The return values of the children's handleNumericValue calls are ignored, and this
        /// helper always returns true.
        /// </summary>
        private bool handleBladesValueDistanceDistance(Blades bv,
            HALHandleContext ctx)
        {
            int nodeidx = 0;
            if (_bladeType == BladeType.EBladeType.Simple)
            {
                foreach (var rnode in SimpleNodes)
                {
                    // Read by the blade's index among the defined sides, in the SimpleNodes order.
                    var blade = bv[nodeidx];
                    var newctx = ctx.CreateNestedContext(this.BladesProperty,
                        blade.Trust,
                        ctx.PropertyValue.Timestamp,
                        this.HandlerName);
                    rnode.handleNumericValue(newctx);
                    nodeidx++;
                    // Runs after the child was called, so the child receives the trust value read
                    // before this write. The blade is then stored with that trust and an angle of
                    // 0.
                    blade.SetTrustAngle(blade.Trust, 0);
                }
            }
            else
            {
                // The index arithmetic assumes the combined sequence alternates first- and
                // second-position nodes per side. For example, nodeidx 3 selects blade 1 (3 / 2)
                // and sends TrustB because 3 is odd, while nodeidx 2 sends TrustA for the same
                // blade.
                foreach (var ranode in SimpleNodes.ShuffleTogether(AdvancedNodes))
                {
                    var blade = bv[nodeidx / 2];
                    var trust = nodeidx % 2 == 0 ? blade.TrustA : blade.TrustB;
                    var newctx = ctx.CreateNestedContext(this.BladesProperty,
                        trust,
                        ctx.PropertyValue.Timestamp,
                        this.HandlerName);
                    ranode.handleNumericValue(newctx);
                    nodeidx++;
                }
            }
            return true;
        }

        /// <summary>
        /// Centre-rotating angles use the same even/odd pairing as the advanced layout. Even
        /// positions send the blade's Trust to its distance node, and odd positions send its Angle
        /// to the angle node, so nodeidx 5 sends blade 2's Angle.
        /// </summary>
        private bool handleBladesValueDistanceAngleCenter(Blades bv,
            HALHandleContext ctx)
        {
            int nodeidx = 0;
            foreach (var ranode in SimpleNodes.ShuffleTogether(AngleNodes))
            {
                var blade = bv[nodeidx / 2];
                var trust = nodeidx % 2 == 0 ? blade.Trust : blade.Angle;
                var newctx = ctx.CreateNestedContext(this.BladesProperty,
                    trust,
                    ctx.PropertyValue.Timestamp,
                    this.HandlerName);
                ranode.handleNumericValue(newctx);
                nodeidx++;
            }
            return true;
        }

        /// <summary>
        /// The two enumerators are walked in step, and the loop stops at the shorter one. Parsing
        /// has made the counts equal, so each defined side is visited once.
        /// </summary>
        private bool handleBladesValueDistanceAngleSide(Blades bv,
            HALHandleContext ctx)
        {
            int nodeidx = 0;
            using (var rit = SimpleNodes.GetEnumerator())
            using (var ait = AngleNodes.GetEnumerator())
            {
                while (rit.MoveNext() && ait.MoveNext())
                {
                    var blade = bv[nodeidx];
                    var distanceNode = rit.Current;
                    var angleNode = ait.Current;
                    // The angle node's corner setting picks which trust value its side's distance
                    // node receives: _2ndCorner sends TrustB, and any other non-centre setting
                    // sends TrustA.
                    var trust = angleNode.AngleCenter == BladeAngleHandlerNode.EAngleCenter._2ndCorner ? blade.TrustB : blade.TrustA;
                    var dctx = ctx.CreateNestedContext(this.BladesProperty,
                        trust,
                        ctx.PropertyValue.Timestamp,
                        this.HandlerName);
                    distanceNode.handleNumericValue(dctx);
                    // Each side's angle node always receives the blade's Angle, through a separate
                    // nested context from the distance value.
                    var actx = ctx.CreateNestedContext(this.BladesProperty,
                        blade.Angle,
                        ctx.PropertyValue.Timestamp,
                        this.HandlerName);
                    angleNode.handleNumericValue(actx);
                    nodeidx++;
                }
            }

            return true;
        }

        /// <summary>
        /// The context is passed on unchanged to the index node, and the node's result is returned.
        /// Without an index node this returns false.
        /// </summary>
        private bool handleBladesIndexValue(HALHandleContext ctx)
        {
            if (_bladeindexNode != null)
                return _bladeindexNode.handleNumericValue(ctx);
            return false;
        }

        /// <summary>
        /// Returns null until PropHandleProperties has been read once, because the property is
        /// created there.
        /// </summary>
        protected override IDeviceProperty SingleHandleProperty
        {
            get
            {
                return BladesProperty;
            }
        }
    }
}
