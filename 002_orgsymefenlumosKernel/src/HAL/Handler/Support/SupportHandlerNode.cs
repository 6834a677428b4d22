/*
 * Drives its own DMX channel from the values that other DMX handlers produce. The definition must
 * give a dmxchannel and a name, and may set a blocktype. If the parent is a DMX handler, the node
 * listens to that parent's DMXValueChanged event. Otherwise it listens to every DMX handler nested
 * anywhere under the parent except itself, and the same set is unsubscribed at shutdown. Each
 * change runs performMagic, which asks those handlers for their nested value for this node and
 * either writes it under a dependency block or releases the block when there is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Project;

namespace org.symefen.lumos.Kernel.HAL.Handler.Support
{
    internal sealed class SupportHandlerNode : AbstractDMXHandlerNode
    {
        private SupportHandlerNode()
        {
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public String Name { get; private set; }

        /// <summary>
        /// Null until a non-blank blocktype attribute is parsed. While it is null, BlockType uses a
        /// ranges parent's block type; otherwise it is NONE under a DMX parent and BY_TIMESTAMP
        /// elsewhere.
        /// </summary>
        private EDependencyBlockType? _blockType = null;

        private bool IsBlockTypeSet { get { return _blockType.HasValue; } }

        /// <summary>
        /// Gets type of the dependency block
        /// </summary>
        /// <value>The type of the block.</value>
        public EDependencyBlockType BlockType { get { return _blockType.HasValue ? _blockType.Value : (ParentHandler is AbstractRangesHandlerNode ? ((AbstractRangesHandlerNode)ParentHandler).BlockType : (ParentHandlerMode ? EDependencyBlockType.NONE : EDependencyBlockType.BY_TIMESTAMP)); } private set { _blockType = value; } }

        private bool ParentHandlerMode { get { return ParentHandler is AbstractDMXHandlerNode; } }

        public override string HandlerName
        {
            // Appends the name after a hyphen; for example, the name "Iris" gives the base name +
            // "-Iris".
            get { return String.IsNullOrWhiteSpace(Name) ? base.HandlerName : base.HandlerName + "-" + Name; }
        }

        public override void parseXmlNode(XmlNode ddfnode)
        {
            base.parseXmlNode(ddfnode);

            // The code treats -1 as no channel given.
            if (DMXOffset == -1)
                throw XmlParseExceptionFactory.MissingAttribute("dmxchannel", ddfnode);

            var name = LumosLIB.Tools.LumosTools.GetAttributeIgnoreCase(ddfnode, "name");
            if (!String.IsNullOrWhiteSpace(name))
            {
                Name = name;
            }else
                throw XmlParseExceptionFactory.MissingAttribute("name", ddfnode);

            //blocking
            var blockType = LumosLIB.Tools.LumosTools.GetAttributeIgnoreCase(ddfnode, "blocktype");
            if (!String.IsNullOrWhiteSpace(blockType))
            {
                EDependencyBlockType t = EDependencyBlockType.SINGLE;
                // Enum names match case-insensitively first. The aliases below cover
                // "normal"/"timestamp" and "block", and any other text falls back to SINGLE rather
                // than failing.
                if (Enum.TryParse<EDependencyBlockType>(blockType, true, out t))
                    BlockType = t;
                else switch (blockType.ToLowerInvariant())
                    {
                        case "normal":
                        case "timestamp":
                            BlockType = EDependencyBlockType.BY_TIMESTAMP;
                            break;
                        case "block":
                            BlockType = EDependencyBlockType.EXCLUSIVE;
                            break;
                        default:
                            BlockType = EDependencyBlockType.SINGLE;
                            break;
                    }
            }
        }


        protected override IEnumerable<DependencyChangedBag> informBlockHook(DependencyBlockingBag bag, HALHandleContext ctx, EBlockType type)
        {
            // Only releases matter here. Under a DMX parent, the channel is freed when the parent
            // itself releases; otherwise it is freed when the releasing node has this node's
            // parent among its parent handlers.
            if (type == EBlockType.RELEASE)
            {
                if (ParentHandlerMode)
                {
                    if (bag.BlockingNode == ParentHandler)
                        releaseDependencyBlock(DMXOffset.ToString(), ctx);
                }
                else if (HALTools.GetParentHandlers(bag.BlockingNode, false).Any(c => c == ParentHandler))
                    releaseDependencyBlock(DMXOffset.ToString(), ctx);
            }
            return base.informBlockHook(bag, ctx, type);
        }

        /// <summary>
        /// Always requests RELEASE notifications, so informBlockHook can free the channel.
        /// </summary>
        public override bool GetInformBlockRequested(EBlockType type)
        {
            return type == EBlockType.RELEASE || base.GetInformBlockRequested(type);
        }

        private bool performMagic(IPropertyHandlerNode requester, HALHandleContext ctx, int offset)
        {
            var result = false;
            // Only the first value is used.
            var values = getNestedHandlerValuesDependingOnMode(requester as AbstractDMXHandlerNode, EHandlerValueType.POSSIBLE, ctx);
            if (values.NotEmpty())
            {
                var value = values[0];
                DMXValueBag bag =new DMXValueBag();
                // A result that is not a DMXValueBag leaves a freshly constructed bag, and only an
                // initialized bag is written.
                var tmp = value.getValue(null,NestedHandlerNames);
                if (tmp is DMXValueBag)
                    bag = (DMXValueBag)tmp;
                if (bag.Initialized)
                {
                    HALTimestamp? timestamp = null;
                    var nodeMode = requester as AbstractDMXHandlerNode;
                    // When the context has no timestamp, the last context stored for the changed
                    // offset supplies one. It comes from the parent under a DMX parent, otherwise
                    // from the requester. The initial call passes offset -1 and no requester.
                    if (ctx == null||!ctx.Timestamp.HasValue)
                    {
                        HALHandleContext lastCtx = null;
                        if (ParentHandlerMode && ParentHandler is AbstractDMXHandlerNode)
                            lastCtx = ((AbstractDMXHandlerNode)ParentHandler).getLastHandleContext(offset + "");
                        else if (nodeMode != null)
                            lastCtx = nodeMode.getLastHandleContext(offset + "");
                        if (lastCtx != null)
                            timestamp = lastCtx.Timestamp;
                    }
                    // An explicit blocktype always wins. Without one, and outside parent mode, a
                    // ranges requester's block type replaces the default.
                    var mode = BlockType;
                    if (!ParentHandlerMode && !IsBlockTypeSet)
                        if (requester is AbstractRangesHandlerNode)
                            mode = ((AbstractRangesHandlerNode)requester).BlockType;
                    //setze dependency mit timestamp priorität
                    aquireDependencyBlock(DMXOffset.ToString(), mode, ctx, timestamp);
                    setDMXValue(DMXOffset, bag.DMXValue, ctx);
                    result = true;
                }
            }
            // With no usable value nothing is written, so any block held on the channel is
            // released.
            if (!result)
            {
                // wenn kein value zur check vorhanden war einfach lock freigeben
                releaseDependencyBlock(DMXOffset + "", ctx);
            }
            return result;
        }

        protected override void initializeHandler()
        {
            base.initializeHandler();
            if (ParentHandlerMode)
            {
                var target = (AbstractDMXHandlerNode)ParentHandler;
                target.DMXValueChanged += SupportHandlerNode_DMXValueChanged;
            }
            else
            {
                foreach (var node in ParentHandler.NestedHandlers.Traverse(c => c.NestedHandlers).OfType<AbstractDMXHandlerNode>().Where(c => c != this))
                {
                    node.DMXValueChanged += SupportHandlerNode_DMXValueChanged;
                }
            }
            // Writes an initial value right after subscribing, with no requester or context.
            performMagic(null, null, -1);
        }

        protected override void shutdownHandler()
        {
            base.shutdownHandler();
            if (ParentHandlerMode)
            {
                var target = (AbstractDMXHandlerNode)ParentHandler;
                target.DMXValueChanged -= SupportHandlerNode_DMXValueChanged;
            }
            else
            {
                foreach (var node in ParentHandler.NestedHandlers.Traverse(c => c.NestedHandlers).OfType<AbstractDMXHandlerNode>().Where(c => c != this))
                {
                    node.DMXValueChanged -= SupportHandlerNode_DMXValueChanged;
                }
            }
        }

        /// <summary>
        /// Under a DMX parent, this node's own inherited lookup is used. With a requester, only
        /// that handler is asked. With neither, all nested DMX handlers are asked, narrowed to the
        /// one named in the context's ParentHandlerName when that is set.
        /// </summary>
        private IList<AbstractValue> getNestedHandlerValuesDependingOnMode(AbstractDMXHandlerNode requester, EHandlerValueType type, HALHandleContext ctx)
        {
            if (ParentHandlerMode)
                return getNestedHandlerValues(this, type, null, ctx);
            if (requester != null)
            {
                return requester.ToEnumerable().SelectMany(c => c.getNestedHandlerValues(this, type, null, ctx).NullToEmpty()).ToList();
            }
            
            else
            {
                var selectedNodes = ParentHandler.NestedHandlers.Traverse(c => c.NestedHandlers).OfType<AbstractDMXHandlerNode>();
                if (ctx != null&&!String.IsNullOrEmpty(ctx.ParentHandlerName))
                    selectedNodes = selectedNodes.Where(c => c.HandlerName == ctx.ParentHandlerName);
                var values = selectedNodes.SelectMany(c => c.getNestedHandlerValues(this, type, null, ctx).NullToEmpty()).ToList();
                return values;
            }

        }

        void SupportHandlerNode_DMXValueChanged(object sender, DMXValueChangedEventArgs e)
        {
            performMagic(sender as IPropertyHandlerNode, e.Context, e.Offset);
        }


        /// <summary>
        /// Never returns null: without a stored context it builds one whose value source is the
        /// DeviceManager instance.
        /// </summary>
        public override HALHandleContext getLastHandleContext(string dependency)
        {
            var result = base.getLastHandleContext(dependency);
            if (result == null)
                result = new HALHandleContext(null, null, false, DeviceManager.getInstance() as Mixer.IValueSource, null);
            return result;

        }

        protected override org.symefen.lumos.Kernel.DeviceProperties.IDeviceProperty SingleHandleProperty
        {
            get { return null; }
        }

        protected override PropertyHandlerWorker getPropertyWorker(org.symefen.lumos.Kernel.DeviceProperties.IDeviceProperty prop)
        {
            return null;
        }

        /// <summary>
        /// The only dependency is this node's own channel number as key, with no device property,
        /// which matches the property, worker and type members returning null.
        /// </summary>
        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get { return new List<PropertyDependencyBag> { new PropertyDependencyBag(null, new List<String> { DMXOffset + "" }) }; }
        }

        protected override org.symefen.lumos.Kernel.PropertyType.IPropertyType getPropTypeInstance(org.symefen.lumos.Kernel.DeviceProperties.IDeviceProperty prop)
        {
            return null;
        }
    }
}
