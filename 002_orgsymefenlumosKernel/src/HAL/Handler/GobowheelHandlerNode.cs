/*
 * Parses a gobo wheel from an XML device description and turns requests on the wheel's properties
 * into DMX output. The base parse is run first, then at least one "open" step is required. This
 * class's overrides turn open and gobo val entries into Gobo objects and attach optional
 * goborotation, goboindex and goboshake child nodes. CreateValueList fills HALValues with open
 * slots first, and SetValueList may put user-named gobos over the non-open slots.
 * getPropertyWorker sends each property type to a handler. The gobo path goes through
 * handlePropValue, which maps the chosen gobo to its DMX range and writes it. Events from the
 * child nodes are passed on through setCurrentValue.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Resource;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using ValWithDMXVal = org.symefen.lumos.Kernel.HAL.Handler.DMXRangeWithDiscreteValue;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    internal sealed class GobowheelHandlerNode : AbstractWheelHandlerNode<Gobo, GobowheelProperty, GoboProperty>
    {
        /// <summary>
        /// One logger shared by every instance and handed to the base class through the Log
        /// override.
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(GobowheelHandlerNode));

        /// <summary>
        /// Each child node stays null until its XML child element is parsed, and ParseChildNode
        /// allows each one at most once. Every handler below checks for null, so a missing node
        /// turns its property into a no-op that returns false or null.
        /// </summary>
        private RotationHandlerNode goborotationNode = null;
        private RangesHandlerNode goboindexNode = null;
        private RangesHandlerNode goboshakeNode = null;

        /// <summary>
        /// The constructor is private, so code outside this class cannot create an instance with
        /// new.
        /// </summary>
        private GobowheelHandlerNode()
            : base()
        { }

        protected override ILumosLog Log
        {
            get { return log; }
        }

        public IEnumerable<string> GoboRotateDependencies
        {
            get
            {
                // Returns null rather than an empty sequence when no goborotation element was
                // defined.
                return this.goborotationNode != null ? this.goborotationNode.Dependencies : null;
            }
        }
        public double? GoboRotationValue
        {
            get
            {
                // Gives only the Speed part of the rotation value. It is null both when the node
                // is missing and when it holds no rotation value yet.
                return this.goborotationNode != null && this.goborotationNode.RotationValue != null ?
                    new double?(this.goborotationNode.RotationValue.Speed) : null;
            }
        }

        public IEnumerable<string> GoboIndexDependencies
        {
            get
            {
                return this.goboindexNode != null ? this.goboindexNode.Dependencies : null;
            }
        }

        public double? GoboIndexValue
        {
            get
            {
                return this.goboindexNode != null ?
                    new double?(this.goboindexNode.RangeValue) : null;
            }
        }

        public IEnumerable<string> GoboShakeDependencies
        {
            get
            {
                return this.goboshakeNode != null ? this.goboshakeNode.Dependencies : null;
            }
        }

        public double? GoboShakeValue
        {
            get
            {
                return this.goboshakeNode != null ?
                    new double?(this.goboshakeNode.RangeValue) : null;
            }
        }

        public override string RequiredParentHandler
        {
            get { return HandlerFactory.GENERIC_GOBO; }
        }

        protected override Gobo EmptyValue
        {
            get
            {
                return Gobo.Open;
            }
        }

        public override void parseXmlNode(XmlNode ddfnode)
        {
            base.parseXmlNode(ddfnode);
            // Runs after base parsing so the value list can be checked. A wheel whose val entries
            // contain no "open" step is rejected with a range-step-missing parse error.
            if (LumosTools.Empty(base.getPossibleValues(EHandlerValueType.ALL, "open", null)))
            {
                throw XmlParseExceptionFactory.RangeStepMissing(ddfnode, "open");
            }
        }

        /// <summary>
        /// Handles only val entries of type "open" or "gobo", compared case-insensitively. Any
        /// other type returns false and currentIndex is left alone.
        /// </summary>
        protected override bool ParseValue(ValWithDMXVal v, XmlNode ddfNode, ref int currentIndex)
        {
            if (LumosTools.EqualsIgnoreCase(v.Type, "open") || LumosTools.EqualsIgnoreCase(v.Type, "gobo"))
            {
                // Every open or gobo entry needs a caption, because the caption is the Gobo's
                // display name and is required here.
                if (string.IsNullOrEmpty(v.Caption))
                {
                    throw XmlParseExceptionFactory.MissingAttribute("caption", v.BaseNode);
                }

                // currentIndex is post-incremented, so consecutive matching entries get increasing
                // GoboIndex values. For example, starting at 0, the first gobo gets 0 and the
                // second gets 1.
                var gobo = new Gobo(v.Caption, this.WheelIndex, LumosTools.EqualsIgnoreCase(v.Type, "open"), currentIndex++);
                v.Value = gobo;

                // Icons are only looked at for non-open gobos. A name with no Image resource is
                // logged and flagged on the entry, and GoboName is left unset, so the gobo keeps
                // no icon.
                if (!string.IsNullOrEmpty(v.StringValue) && !gobo.IsOpen)
                {
                    if (!ResourceManager.getInstance().existsResource(EResourceDataType.Image, v.StringValue))
                    {
                        log.Error("The Icon " + v.StringValue + " defined in the \"val\" Attribute in Node "
                            + ddfNode.Name + " doesn't exist!");
                        v.StringValueInvalid = true;
                    }
                    else
                    {
                        gobo.GoboName = v.StringValue;
                    }
                }

                return true;
            }

            return false;
        }

        protected override AbstractRangesHandlerNode ParseChildNode(XmlNode child)
        {
            // The element name is lowercased, so "GoboRotation" and "goborotation" match the same
            // case. A second element of the same kind throws, and an unknown name returns null.
            switch (child.Name.ToLowerInvariant())
            {
                case "goborotation":
                    if (this.goborotationNode != null)
                    {
                        throw XmlParseExceptionFactory.NodeAlreadyDefined("Goborotation", child);
                    }

                    // The rotation node receives this handler and the wheel index.
                    this.goborotationNode = new RotationHandlerNode(this, this.WheelIndex, EZeroValueHandling.NORMAL);
                    this.goborotationNode.HandlerDisplayName = "Goborotation";
                    // Each child node's value-changed event goes to one shared forwarder. A change
                    // in rotation, index or shake is then re-raised as this handler's current
                    // value.
                    this.goborotationNode.DevicePropertyCurrentValueChanged +=
                        this.GoboRotationIndexShakeNode_DevicePropertyCurrentValueChanged;

                    return this.goborotationNode;

                case "goboindex":
                    if (this.goboindexNode != null)
                    {
                        throw XmlParseExceptionFactory.NodeAlreadyDefined("Goboindex", child);
                    }

                    // The index node blocks dependencies by timestamp, unlike the shake node,
                    // which uses the default instance.
                    this.goboindexNode = new RangesHandlerNode(EZeroValueHandling.NORMAL,
                        EDependencyBlockType.BY_TIMESTAMP);
                    this.goboindexNode.HandlerDisplayName = "Goboindex";
                    this.goboindexNode.DevicePropertyCurrentValueChanged +=
                        this.GoboRotationIndexShakeNode_DevicePropertyCurrentValueChanged;

                    return this.goboindexNode;

                case "goboshake":
                    if (this.goboshakeNode != null)
                    {
                        throw XmlParseExceptionFactory.NodeAlreadyDefined("Goboshake", child);
                    }

                    this.goboshakeNode = RangesHandlerNode.getDefaultInstance();
                    this.goboshakeNode.HandlerDisplayName = "Goboshake";
                    this.goboshakeNode.DevicePropertyCurrentValueChanged +=
                        this.GoboRotationIndexShakeNode_DevicePropertyCurrentValueChanged;

                    return this.goboshakeNode;
            }

            return null;
        }

        private void GoboRotationIndexShakeNode_DevicePropertyCurrentValueChanged(object sender, CurrentValueChangedEventArgs e)
        {
            // Passes the child's property and new value on unchanged.
            this.setCurrentValue(e.Property, e.NewCurrentValue);
        }

        /// <summary>
        /// Accepts a user list only if its length equals the number of non-open HAL gobos, or if it
        /// is empty, which clears the user names. New gobos are sorted by their GoboIndex and
        /// renumbered from HALOpenCount. For example, with 2 open slots and 5 gobos, a 5-item list
        /// becomes indices 2 to 6. Any other length returns false and leaves UserValues untouched.
        /// </summary>
        protected override bool SetValueList(IEnumerable<Gobo> values)
        {
            int idx = this.HALOpenCount;

            int cnt = values.Count();
            if (cnt == this.HALGoboCount || cnt == 0)
            {
                this.UserValues.Clear();
                foreach (Gobo g in values.OrderBy(c => c.GoboIndex))
                {
                    Gobo newGobo = new Gobo(g.Caption, this.WheelIndex, g.IsOpen, idx++);
                    newGobo.GoboName = g.GoboName;
                    this.UserValues.Add(newGobo);
                }

                return true;
            }

            return false;
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            // Chooses a handler by the runtime type of the property. Types not handled here go to
            // the base class.
            if (prop is GoboProperty)
            {
                return this.HandleGoboValue;
            }
            else if (prop is ItemRotationProperty)
            {
                return this.HandleGoboRotationValue;
            }
            else if (prop is ItemIndexProperty)
            {
                return this.HandleGoboIndexValue;
            }
            else if (prop is ItemShakeProperty)
            {
                return this.HandleGoboShakeValue;
            }

            return base.getPropertyWorker(prop);
        }

        protected override IDevicePropertyBase GetPropertyForNestedValueChangedEvent()
        {
            return ((GoboHandlerNode)ParentHandler).getGobowheelProperty(WheelIndex);
        }

        private bool HandleGoboValue(HALHandleContext ctx)
        {
            // The gobo value is handled only when this wheel sits under a GoboHandlerNode. Under
            // any other parent it reports not handled.
            if (ParentHandler is GoboHandlerNode)
            {
                return this.HandleGobowheelValue(ctx);
            }

            return false;
        }

        private bool HandleGobowheelValue(HALHandleContext ctx)
        {
            Gobo requestedGobo;
            // A LumosGobo value holds a choice for several wheels, and GetValueFor picks the one
            // for this wheel index. Any other value is used only if it is a Gobo; otherwise
            // requestedGobo is null and the method returns false.
            if (ctx.Value is LumosGobo)
            {
                requestedGobo = ((LumosGobo)ctx.Value).GetValueFor(this.WheelIndex);
            }
            else
            {
                requestedGobo = ctx.Value as Gobo;
            }

            if (requestedGobo != null)
            {
                // Unless the context asks to skip the search, the request is replaced by what
                // GoboTools.getMatchingGobo returns from PossibleValues, so the request need not
                // be an identical instance.
                if (!ctx.SkipValueSearch)
                {
                    requestedGobo = GoboTools.getMatchingGobo(requestedGobo, PossibleValues);
                }

                requestedGobo = handlePropValue(requestedGobo, ctx, false);
                if (requestedGobo != null)
                {
                    // On success one handle item is added for the property, carrying the value
                    // that handlePropValue resolved.
                    ctx.AddHandleBag(CreateOneItem(ctx.Property, requestedGobo));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Turns a gobo into a DMX write. The gobo's position in PossibleValues picks the HAL gobo
        /// at the same position in HALValues, because PossibleValues holds the leading open slots
        /// of HALValues and then the user list. For example, with HALValues [Open, A, B] and user
        /// values [X, Y], asking for Y gives position 2, which is HAL gobo B.
        /// </summary>
        protected override Gobo handlePropValue(Gobo input, HALHandleContext ctx, bool isNestedChange)
        {
            if (input == null)
            {
                return null;
            }

            int valueIdx = PossibleValues.IndexOf(input);
            if (valueIdx >= 0 && valueIdx < HALValues.Count)
            {
                Gobo value = HALValues[valueIdx];
                // Finds the possible DMX range whose value equals the HAL gobo. If no range
                // matches, the method returns null and writes nothing.
                ValWithDMXVal availableValue = getPossibleValues(EHandlerValueType.POSSIBLE)
                    .FirstOrDefault(c => c.Value is Gobo && c.Value.Equals(value));

                if (availableValue != null)
                {
                    EValueChangeType changeType = EValueChangeType.NONE;
                    setActualValue(availableValue, ref changeType, ctx);
                    // DMX is written only when setActualValue reports a RANGE change, when the
                    // call is nested, or when the wheel is shared. Otherwise only the current
                    // index is updated.
                    if ((changeType & EValueChangeType.RANGE) == EValueChangeType.RANGE
                        || isNestedChange || IsSharedWheel)
                    {
                        // A default DMXValueBag is not Initialized. So unless getValue returns a
                        // set bag, the output stays unchanged.
                        DMXValueBag offset = default(DMXValueBag);
                        object offsetObj = availableValue.getValue(input, NestedHandlerNames);
                        if (offsetObj is DMXValueBag)
                        {
                            offset = (DMXValueBag)offsetObj;
                        }

                        if (offset.Initialized)
                        {
                            // Takes a SINGLE dependency block keyed on the DMX offset before
                            // writing.
                            this.aquireDependencyBlock(this.DMXOffset.ToString(), EDependencyBlockType.SINGLE, ctx);
                            this.setDMXValue(DMXOffset, offset.DMXValue, ctx);

                            // Choosing an open slot releases the blocks held by the index,
                            // rotation and shake nodes and the offset block, so those channels are
                            // free again. Choosing a real gobo tells the wheels sharing this
                            // channel instead.
                            if (input.IsOpen)
                            {
                                this.ReleaseBlock(this.goboindexNode, ctx);
                                this.ReleaseBlock(this.goborotationNode, ctx);
                                this.ReleaseBlock(this.goboshakeNode, ctx);
                                this.releaseDependencyBlock(this.DMXOffset.ToString(), ctx);
                            }
                            else
                            {
                                this.informSharedWheelsOnChange(ctx);
                            }
                        }
                    }

                    // The index is stored even when no DMX was written. The return value is the
                    // handler's Value, not the input.
                    this.CurrentValueIndex = valueIdx;
                    return Value;
                }
            }

            return null;
        }

        private bool HandleGoboRotationValue(HALHandleContext ctx)
        {
            // Each child-node handler returns false when its element was not defined, so the
            // request counts as not handled.
            if (this.goborotationNode != null)
            {
                return this.goborotationNode.handleNumericValue(ctx);
            }

            return false;
        }

        private bool HandleGoboIndexValue(HALHandleContext ctx)
        {
            if (this.goboindexNode != null)
            {
                return this.goboindexNode.handleNumericValue(ctx);
            }

            return false;
        }

        private bool HandleGoboShakeValue(HALHandleContext ctx)
        {
            if (this.goboshakeNode != null)
            {
                return this.goboshakeNode.handleNumericValue(ctx);
            }

            return false;
        }

        protected override HALDevicePropertyMetadata getPropHalMetadata(IDeviceProperty prop)
        {
            // Metadata for rotation, index and shake comes from the child node when it exists.
            // Otherwise the base class answers.
            if (prop is ItemRotationProperty && this.goborotationNode != null)
            {
                return this.goborotationNode.getHalMetadata(prop);
            }
            else if (prop is ItemIndexProperty && this.goboindexNode != null)
            {
                return this.goboindexNode.getHalMetadata(prop);
            }
            else if (prop is ItemShakeProperty && this.goboshakeNode != null)
            {
                return this.goboshakeNode.getHalMetadata(prop);
            }

            return base.getPropHalMetadata(prop);
        }

        public override IDevicePropertyBase getNestedProperty(HALHandleContext parentContext, IPropertyHandlerNode nestedHandler)
        {
            // Nested handlers are matched by reference identity, and the property is taken from
            // the parent GoboHandlerNode for this wheel index. The casts throw
            // InvalidCastException if the parent is of another type.
            if (ReferenceEquals(nestedHandler, WheelrotationNode))
            {
                return ((GoboHandlerNode)ParentHandler).getWheelRotationProperty(WheelIndex);
            }
            else if (ReferenceEquals(nestedHandler, this.goborotationNode))
            {
                return ((GoboHandlerNode)ParentHandler).getGoboRotationProperty(WheelIndex);
            }
            else if (ReferenceEquals(nestedHandler, this.goboindexNode))
            {
                return ((GoboHandlerNode)ParentHandler).getGoboIndexProperty(WheelIndex);
            }
            else if (ReferenceEquals(nestedHandler, this.goboshakeNode))
            {
                return ((GoboHandlerNode)ParentHandler).getGoboShakeProperty(WheelIndex);
            }

            return base.getNestedProperty(parentContext, nestedHandler);
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            if (prop is GoboProperty)
            {
                // The gobo type lists PossibleValues, so the user names appear instead of the HAL
                // captions when a user list is active.
                GoboType gType = new GoboType();
                gType.SetGobowheelValues(WheelIndex, PossibleValues);
                return gType;
            }
            else if (prop is ItemIndexProperty)
            {
                // A missing child node falls through to the base type instance, not null.
                if (this.goboindexNode != null)
                {
                    return this.goboindexNode.getTypeInstance<LumosDouble>();
                }
            }
            else if (prop is ItemShakeProperty)
            {
                if (this.goboshakeNode != null)
                {
                    return this.goboshakeNode.getTypeInstance<LumosDouble>();
                }
            }
            else if (prop is ItemRotationProperty)
            {
                if (this.goborotationNode != null)
                {
                    return this.goborotationNode.getTypeInstance<LumosDouble>();
                }
            }

            return base.getPropTypeInstance(prop);
        }

        public int HALGoboCount
        {
            get
            {
                // Counts only non-open gobos. This is the length SetValueList requires and the
                // value reported by GetHALValueCount.
                return this.HALValues.Count(c => !c.IsOpen);
            }
        }

        public int HALOpenCount
        {
            get
            {
                return this.HALValues.Count(c => c.IsOpen);
            }
        }

        #region User-API implementation
        public override ReadOnlyCollection<Gobo> PossibleValues
        {
            get
            {
                // The user list is used only when its length matches the non-open HAL count. It is
                // then placed after the first HALOpenCount entries of HALValues, which
                // CreateValueList puts at the front. Otherwise the raw HAL list is returned.
                if (this.UserValues.Count == this.HALGoboCount)
                {
                    int openCnt = this.HALOpenCount;
                    return this.HALValues.Take(openCnt).Union(this.UserValues).ToList().AsReadOnly();
                }

                return this.HALValues.AsReadOnly();
            }
        }
        #endregion

        protected override ENestedHandlerUsage InitializeNested
        {
            // Nested handlers are set up before this handler.
            get { return ENestedHandlerUsage.BEFORE; }
        }

        protected override void CreateValueList()
        {
            // Repeated Gobo values are skipped through Contains. Open slots are inserted at index
            // 0 and gobos are appended, so the opens come first but in reverse parse order. For
            // example, opens O1 then O2 end up as [O2, O1, gobos...].
            foreach (ValWithDMXVal v in getPossibleValues(EHandlerValueType.ALL))
            {
                if (v.Value is Gobo && !this.HALValues.Contains((Gobo)v.Value))
                {
                    Gobo g = (Gobo)v.Value;
                    if (g.IsOpen)
                    {
                        this.HALValues.Insert(0, g);
                    }
                    else
                    {
                        this.HALValues.Add(g);
                    }
                }
            }
        }

        private IEnumerable<DMXRangeWithDiscreteValue> getPossibleValues(EHandlerValueType handlerType,
            HALHandleContext ctx = null)
        {
            // Narrows the base lookup to val entries of type "open" and "gobo".
            return getPossibleValues(handlerType, new string[] { "open", "gobo" }, ctx);
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            // Takes the root device property of this wheel's property on the parent, which must be
            // a GoboHandlerNode.
            get { return ((GoboHandlerNode)ParentHandler).getGobowheelProperty(WheelIndex).RootDeviceProperty; }
        }

        protected override IEnumerable<ResourceReference> ProjectReferencesInternal
        {
            get
            {
                // Lists image references only for HAL gobos whose IsImagedGobo is true. Names from
                // the user list are not included.
                var gobosWithIcon = this.HALValues.Where(c => c.IsImagedGobo);
                var imageReferences = gobosWithIcon.Select(c => new ResourceReference(EResourceDataType.Image, c.GoboName));
                List<ResourceReference> refList = imageReferences.ToList();
                return refList;
            }
        }

        protected override string ItemListName
        {
            get { return "Gobolist"; }
        }

        public override int GetHALValueCount()
        {
            // Open slots are not counted in the reported value count.
            return HALGoboCount;
        }

        protected override List<DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop)
        {
            // A null base result is returned as is. Otherwise the matching child node's parameters
            // are appended, and a null list from the node is treated as empty.
            List<DevicePropertyParameter> result = base.getPropParameters(prop);
            if (result == null)
            {
                return null;
            }

            if (prop is ItemRotationProperty && this.goborotationNode != null)
            {
                var param = this.goborotationNode.getParameters(prop);
                result.AddRange(param.NullToEmpty());
            }
            else if (prop is ItemIndexProperty && this.goboindexNode != null)
            {
                var param = this.goboindexNode.getParameters(prop);
                result.AddRange(param.NullToEmpty());
            }
            else if (prop is ItemShakeProperty && this.goboshakeNode != null)
            {
                var param = this.goboshakeNode.getParameters(prop);
                result.AddRange(param.NullToEmpty());
            }

            return result;
        }

        protected override object getPropParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop)
        {
            // The first matching child node is asked first, and a non-null answer wins. A null
            // answer or a missing node falls back to the base class.
            if (prop is ItemRotationProperty && this.goborotationNode != null)
            {
                object result = this.goborotationNode.getParameter(parameter, prop);
                if (result != null)
                {
                    return result;
                }
            }
            else if (prop is ItemIndexProperty && this.goboindexNode != null)
            {
                object result = this.goboindexNode.getParameter(parameter, prop);
                if (result != null)
                {
                    return result;
                }
            }
            else if (prop is ItemShakeProperty && this.goboshakeNode != null)
            {
                object result = this.goboshakeNode.getParameter(parameter, prop);
                if (result != null)
                {
                    return result;
                }
            }

            return base.getPropParameter(parameter, prop);
        }

        protected override bool? setPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            if (prop is ItemRotationProperty && this.goborotationNode != null)
            {
                // Only a true result ends the call here. False or null from the child node still
                // lets the base class try the parameter.
                bool? result = this.goborotationNode.setParameter(parameter, value, prop);
                if (result == true)
                {
                    return result;
                }
            }
            else if (prop is ItemIndexProperty && this.goboindexNode != null)
            {
                bool? result = this.goboindexNode.setParameter(parameter, value, prop);
                if (result == true)
                {
                    return result;
                }
            }
            else if (prop is ItemShakeProperty && this.goboshakeNode != null)
            {
                bool? result = this.goboshakeNode.setParameter(parameter, value, prop);
                if (result == true)
                {
                    return result;
                }
            }

            return base.setPropParameter(parameter, value, prop);
        }

        protected override bool? testPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            if (prop is ItemRotationProperty && this.goborotationNode != null)
            {
                // Uses the same rule as setPropParameter: only a child node's true is returned
                // directly, and everything else goes on to the base test.
                bool? result = this.goborotationNode.testParameter(parameter, value, prop);
                if (result == true)
                {
                    return result;
                }
            }
            else if (prop is ItemIndexProperty && this.goboindexNode != null)
            {
                bool? result = this.goboindexNode.testParameter(parameter, value, prop);
                if (result == true)
                {
                    return result;
                }
            }
            else if (prop is ItemShakeProperty && this.goboshakeNode != null)
            {
                bool? result = this.goboshakeNode.testParameter(parameter, value, prop);
                if (result == true)
                {
                    return result;
                }
            }

            return base.testPropParameter(parameter, value, prop);
        }
    }
}
