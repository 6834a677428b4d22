/*
 * Combines several gobo wheel child handlers into one device-wide gobo property, plus optional
 * per-wheel wheel-rotation, gobo-index, gobo-rotation and gobo-shake properties. Wheels join
 * through AddNestedHandler and get consecutive indices; PropHandleProperties then creates the
 * combined properties from the wheels that declare matching dependencies. An incoming value is
 * routed by getPropertyWorker to a handler that splits it per wheel. That handler passes a nested
 * context to each wheel's handleValue and records the resulting combined value in a handle bag.
 * Changes reported by the wheels flow back through an event and informWheelChanged, which update
 * the cached combined current value; parameter calls ask the wheels first and then fall back to
 * the base class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties.Base;

namespace org.symefen.lumos.Kernel.HAL.Handler {
    /// <summary>
    /// Acts both as the property handler for the whole device's gobo properties and as the parent
    /// that wheel handlers report their changes to.
    /// </summary>
    internal sealed class GoboHandlerNode : AbstractHandlerNode, IWheelHandlerParentNode {
        /// <summary>
        /// A wheel's position in this list equals its WheelIndex, because AddNestedHandler assigns
        /// the index from the list count. The handlers below use gobowheels[i] with a wheel index,
        /// so they depend on this.
        /// </summary>
        private readonly List<GobowheelHandlerNode> gobowheels = new List<GobowheelHandlerNode>();
        /// <summary>
        /// The distinct union of every wheel's possible gobos, rebuilt by createGoboList and
        /// exposed read-only through PossibleValues.
        /// </summary>
        private readonly List<PropertyType.Gobo> _possibleGobos = new List<PropertyType.Gobo>();
        private static readonly LumosLIB.Kernel.Log.ILumosLog log = LumosLIB.Kernel.Log.LumosLogger.getInstance(typeof(GoboHandlerNode));

        private GoboHandlerNode() {
        }

        /// <summary>
        /// Gobo property for the whole device
        /// </summary>
        private DeviceProperties.GoboProperty GoboProperty { get; set; }
        /// <summary>
        /// These per-wheel properties are created in PropHandleProperties only when at least one
        /// wheel has the matching dependencies, so any of them can stay null.
        /// </summary>
        private DeviceProperties.ItemIndexProperty GoboIndexProperty { get; set; }
        private DeviceProperties.ItemRotationProperty GoboRotationProperty { get; set; }
        private DeviceProperties.ItemShakeProperty GoboShakeProperty { get; set; }
        private DeviceProperties.WheelRotationProperty WheelRotationProperty { get; set; }

        /// <summary>
        /// Unlike the getters below, this does no null check; GoboProperty exists only after
        /// PropHandleProperties has been read while at least one wheel was present.
        /// </summary>
        public DeviceProperties.GobowheelProperty getGobowheelProperty(int gobowheelIndex) {
            return GoboProperty.Gobowheels[gobowheelIndex];
        }

        public DeviceProperties.WheelRotationSubProperty getWheelRotationProperty(int gobowheelIndex) {
            // Returns null when the property was never created or has no entry for that wheel.
            return WheelRotationProperty?.Wheels.FirstOrDefault(w => w.WheelIndex == gobowheelIndex);
        }

        public DeviceProperties.ItemIndexSubProperty getGoboIndexProperty(int gobowheelIndex) {
            return GoboIndexProperty?.Wheels.FirstOrDefault(w => w.WheelIndex == gobowheelIndex);
        }

        public DeviceProperties.ItemRotationSubProperty getGoboRotationProperty(int gobowheelIndex) {
            return GoboRotationProperty?.Wheels.FirstOrDefault(w => w.WheelIndex == gobowheelIndex);
        }

        public DeviceProperties.ItemShakeSubProperty getGoboShakeProperty(int gobowheelIndex) {
            return GoboShakeProperty?.Wheels.FirstOrDefault(w => w.WheelIndex == gobowheelIndex);
        }

        /// <summary>
        /// The wheel is registered only if the base class accepted it. Its index is the count
        /// before adding, so the first wheel gets 0 and the second gets 1.
        /// </summary>
        public override bool AddNestedHandler(IPropertyHandlerNode nestedHandler) {
            bool result = base.AddNestedHandler(nestedHandler);
            if (result && nestedHandler is GobowheelHandlerNode) {
                GobowheelHandlerNode gw = (GobowheelHandlerNode)nestedHandler;
                gw.WheelIndex = gobowheels.Count;
                gobowheels.Add(gw);
                gw.PossibleValuesChanged += GobowheelHandlerNode_PossibleGobosChanged;
                gw.DevicePropertyCurrentValueChanged += GobowheelHandlerNode_DevicePropertyCurrentValueChanged;
            }
            return result;
        }

        /// <summary>
        /// The cached current value of the changed property is a combined value: a LumosDouble for
        /// rotation, index and shake, or a LumosGobo for the gobo property. The wheel's new value
        /// goes into the slot for its own index. The parent event is raised only when the setter
        /// returns true, with the whole combined value as payload.
        /// </summary>
        private void GobowheelHandlerNode_DevicePropertyCurrentValueChanged(object sender, CurrentValueChangedEventArgs e) {
            GobowheelHandlerNode gw = sender as GobowheelHandlerNode;
            object pv = getCurrentValue(e.Property as DeviceProperties.IDeviceProperty);
            if (gw == null || pv == null)
                return;

            var lumosDouble = pv as PropertyType.LumosDouble;
            if (lumosDouble != null && e.NewCurrentValue is double) {
                if (lumosDouble.SetWhateverIndexValue(gw.WheelIndex, (double)e.NewCurrentValue))
                    OnDevicePropertyCurrentValueChanged(new CurrentValueChangedEventArgs(e.Property, this, pv));
            }
            var gobo = pv as PropertyType.LumosGobo;
            if (gobo != null && e.NewCurrentValue is PropertyType.Gobo) {
                if (gobo.SetGobowheelValue(gw.WheelIndex, (PropertyType.Gobo)e.NewCurrentValue))
                    OnDevicePropertyCurrentValueChanged(new CurrentValueChangedEventArgs(e.Property, this, pv));
            }
        }

        /// <summary>
        /// Keeps the cached combined gobo in step when a wheel changes by itself. The nested
        /// context is created under ctx and flagged as a side effect, carrying the updated combined
        /// gobo.
        /// </summary>
        void IWheelHandlerParentNode.informWheelChanged(IWheelHandlerNode source, object newValue, HALHandleContext ctx) {
            GobowheelHandlerNode gw = source as GobowheelHandlerNode;
            if (gw == null)
                return;

            // Nothing is updated until a combined gobo current value has been cached.
            PropertyType.LumosGobo curGobo = getCurrentValue(GoboProperty) as PropertyType.LumosGobo;
            if (curGobo == null)
                return;

            curGobo.SetGobowheelValue(gw.WheelIndex, newValue as PropertyType.Gobo);
            setCurrentValue(GoboProperty, curGobo);
            if (ctx != null) {
                HALHandleContext subContext = ctx.CreateNestedContext(GoboProperty, curGobo, null, parentHandlerName: HandlerName);
                subContext.IsSideEffect = true;
            }
        }

        /// <summary>
        /// Each combined property type gets its own worker; any other property gets null.
        /// </summary>
        protected override PropertyHandlerWorker getPropertyWorker(DeviceProperties.IDeviceProperty prop) {
            if (prop is DeviceProperties.GoboProperty)
                return new PropertyHandlerWorker(handleGoboValue);
            if (prop is DeviceProperties.WheelRotationProperty)
                return new PropertyHandlerWorker(handleWheelrotationValue);
            if (prop is DeviceProperties.ItemRotationProperty)
                return new PropertyHandlerWorker(handleItemrotationValue);
            if (prop is DeviceProperties.ItemIndexProperty)
                return new PropertyHandlerWorker(handleItemindexValue);
            if (prop is DeviceProperties.ItemShakeProperty)
                return new PropertyHandlerWorker(handleItemshakeValue);
            return null;
        }

        /// <summary>
        /// Handles a combined gobo value in one of two modes. Either a single generic gobo is
        /// matched to one wheel while the other wheels open, or each wheel receives its own entry.
        /// In both modes the resulting combined gobo is recorded as a handle bag, and the method
        /// returns true even if a wheel fails.
        /// </summary>
        private bool handleGoboValue(HALHandleContext ctx) {
            var newGobo = ctx.Value as PropertyType.LumosGobo;
            if (newGobo == null)
                return false;

            PropertyType.LumosGobo newCurrentGobo = new PropertyType.LumosGobo();
            if (newGobo.HasOnlyGenericGobowheelGobo) {
                // The generic gobo is matched against the union of all wheels' gobos; the match's
                // GobowheelIndex decides which wheel shows it.
                PropertyType.Gobo g = GoboTools.getMatchingGobo(newGobo.GenericGobowheelGobo, PossibleValues);
                if (g == null)
                    return false;

                for (int i = 0; i < gobowheels.Count; i++) {
                    GobowheelHandlerNode gw = gobowheels[i];
                    var currentGobo = gw.Value;
                    PropertyType.Gobo newValue = null;
                    if (g.GobowheelIndex == i) {
                        // A wheel that already shows the gobo is not sent it again, except for a
                        // shared wheel, which is always sent it.
                        if (g.Equals(currentGobo) && !gw.IsSharedWheel) {
                            newCurrentGobo.SetGobowheelValue(i, currentGobo);
                            continue;
                        }
                        newValue = g;
                    }
                    else {
                        // Every other wheel is set to open, unless it is already open and not
                        // shared, in which case it is left alone.
                        if (currentGobo != null && currentGobo.IsOpen && !gw.IsSharedWheel) {
                            newCurrentGobo.SetGobowheelValue(i, currentGobo);
                            continue;
                        }

                        newValue = PropertyType.Gobo.GetOpen(i);
                    }
                    HALHandleContext proxyContext = ctx.CreateNestedContext(GoboProperty, newValue, ctx.PropertyValue.Timestamp, parentHandlerName: HandlerName);
                    // The gobo was already matched above, so the wheel is told not to search for
                    // it again.
                    proxyContext.SkipValueSearch = true;
                    gw.handleValue(proxyContext);
                    // The requested value is recorded, not the value the wheel reads back.
                    newCurrentGobo.SetGobowheelValue(i, newValue);
                }
                ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, newCurrentGobo, HandlerName, new List<string>()));
            }
            else {
                for (int i = 0; i < gobowheels.Count; i++) {
                    GobowheelHandlerNode gw = gobowheels[i];
                    var currentGobo = gw.Value;
                    // A wheel with no entry in the value is set to open.
                    PropertyType.Gobo newValue = newGobo.GetValueFor(i) ?? PropertyType.Gobo.GetOpen(i);
                    if (newValue.Equals(currentGobo) && !gw.IsSharedWheel) {
                        newCurrentGobo.SetGobowheelValue(i, currentGobo);
                        continue;
                    }

                    HALHandleContext proxyContext = ctx.CreateNestedContext(GoboProperty, newValue, ctx.PropertyValue.Timestamp, parentHandlerName: HandlerName);
                    if (!gw.handleValue(proxyContext))
                        log.Debug("Gobowheel was unable to handle Gobo Value");
                    // The wheel's value is read again after handling, so the combined result shows
                    // what the wheel actually holds, even after a failure; a wheel whose value is
                    // null is left out.
                    currentGobo = gw.Value;
                    if (currentGobo != null)
                        newCurrentGobo.SetGobowheelValue(i, currentGobo);
                }
                ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, newCurrentGobo, HandlerName, new List<string>()));
            }

            return true;
        }

        private bool handleWheelrotationValue(HALHandleContext ctx) {
            // These four use the property directly, so they assume that PropHandleProperties has
            // created it; the worker is only chosen for a property of that type.
            return handleWhateverValue(ctx, WheelRotationProperty.Wheels, gwh => gwh.WheelRotationValue);
        }

        private bool handleItemrotationValue(HALHandleContext ctx) {
            return handleWhateverValue(ctx, GoboRotationProperty.Wheels, gwh => gwh.GoboRotationValue);
        }

        private bool handleItemindexValue(HALHandleContext ctx) {
            return handleWhateverValue(ctx, GoboIndexProperty.Wheels, gwh => gwh.GoboIndexValue);
        }

        private bool handleItemshakeValue(HALHandleContext ctx) {
            return handleWhateverValue(ctx, GoboShakeProperty.Wheels, gwh => gwh.GoboShakeValue);
        }

        /// <summary>
        /// Splits a per-wheel double value across the wheels. Only wheels that have a sub-property
        /// are visited. A wheel whose handleValue fails is left out of the combined result. For
        /// wheels that succeed, the combined result stores the value the wheel reports, or the
        /// requested value if the selector returns null.
        /// </summary>
        private bool handleWhateverValue(HALHandleContext ctx, IEnumerable<DeviceProperties.IWheelSubProperty> subs, Func<GobowheelHandlerNode, double?> currentValueSelector) {
            PropertyType.LumosDouble whatever;
            // Both a LumosDouble and a plain double are accepted; a plain double is converted
            // through the explicit cast.
            if (ctx.Value is PropertyType.LumosDouble)
                whatever = (PropertyType.LumosDouble)ctx.Value;
            else if (ctx.Value is double)
                whatever = (PropertyType.LumosDouble)(double)ctx.Value;
            else {
                log.Error("Unable to process invalid Value {0}: {1}", ctx.Value, new System.Diagnostics.StackTrace(true));
                return false;
            }

            PropertyType.LumosDouble newCurrentRot = new PropertyType.LumosDouble();
            foreach (var prop in subs) {
                int i = prop.WheelIndex;
                // A missing entry becomes 0. For example, with sub-properties for wheels 0 and 2
                // and a value that sets only index 0 to 0.5, wheel 0 receives 0.5 and wheel 2
                // receives 0.
                double newCurrentValue = whatever.GetValueFor(i) ?? 0;
                HALHandleContext proxyContext = ctx.CreateNestedContext(prop.RootDeviceProperty, newCurrentValue, ctx.PropertyValue.Timestamp, parentHandlerName: HandlerName);
                if (gobowheels[i].handleValue(proxyContext)) {
                    newCurrentRot.SetWhateverIndexValue(i, currentValueSelector(gobowheels[i]) ?? newCurrentValue);
                }
            }
            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, newCurrentRot, HandlerName, new List<string>()));
            return true;
        }

        /// <summary>
        /// This handler is built from its wheels and has no XML of its own, so any attempt to parse
        /// it throws.
        /// </summary>
        public override void parseXmlNode(XmlNode ddfnode) {
            throw new InvalidOperationException("This node has no XML Node attached. It is abstract!");
        }

        /// <summary>
        /// Creates each combined property on first use, when wheels exist, and never replaces it
        /// afterwards. The per-wheel properties list only the indices of wheels with matching
        /// dependencies. Each bag then pairs a property with the distinct union of those wheels'
        /// dependencies.
        /// </summary>
        protected override List<PropertyDependencyBag> PropHandleProperties {
            get {
                if (gobowheels.Count > 0) {
                    if (GoboProperty == null) {
                        GoboProperty = new DeviceProperties.GoboProperty(ParentBeam, gobowheels.Count);
                    }
                    if (WheelRotationProperty == null) {
                        // For example, if only wheels 0 and 2 have wheel-rotation dependencies,
                        // windices is [0, 2] and the property covers just those two wheels.
                        int[] windices = gobowheels.Where(c => c.WheelRotationDependencies != null).Select(c => c.WheelIndex).ToArray();
                        if (windices.Length > 0) {
                            WheelRotationProperty = new DeviceProperties.WheelRotationProperty(ParentBeam, "Gobowheelrotation", windices);
                        }
                    }
                    if (GoboIndexProperty == null) {
                        int[] windices = gobowheels.Where(c => c.GoboIndexDependencies != null).Select(c => c.WheelIndex).ToArray();
                        if (windices.Length > 0) {
                            GoboIndexProperty = new DeviceProperties.ItemIndexProperty(ParentBeam, "Goboindex", "Gobo", DeviceProperties.EPropertyType.GoboIndex, windices);
                        }
                    }
                    if (GoboRotationProperty == null) {
                        int[] windices = gobowheels.Where(c => c.GoboRotateDependencies != null).Select(c => c.WheelIndex).ToArray();
                        if (windices.Length > 0) {
                            GoboRotationProperty = new DeviceProperties.ItemRotationProperty(ParentBeam, "Goborotation", "Gobo", DeviceProperties.EPropertyType.GoboRotation, windices);
                        }
                    }
                    if (GoboShakeProperty == null) {
                        int[] windices = gobowheels.Where(c => c.GoboShakeDependencies != null).Select(c => c.WheelIndex).ToArray();
                        if (windices.Length > 0) {
                            GoboShakeProperty = new DeviceProperties.ItemShakeProperty(ParentBeam, "Goboshake", "Gobo", DeviceProperties.EPropertyType.GoboShake, windices);
                        }
                    }
                }

                List<PropertyDependencyBag> result = new List<PropertyDependencyBag>();
                if (GoboProperty != null) {
                    // The gobo property depends on every dependency of every wheel, with
                    // duplicates removed.
                    IEnumerable<string> dependencies = gobowheels.SelectMany(c => c.Dependencies).Distinct();
                    result.Add(new PropertyDependencyBag(GoboProperty, dependencies));
                }
                if (WheelRotationProperty != null) {
                    IEnumerable<string> dependencies = gobowheels.SelectMany(c => c.WheelRotationDependencies.NullToEmpty()).Distinct();
                    result.Add(new PropertyDependencyBag(WheelRotationProperty, dependencies));
                }
                if (GoboIndexProperty != null) {
                    IEnumerable<string> dependencies = gobowheels.SelectMany(c => c.GoboIndexDependencies.NullToEmpty()).Distinct();
                    result.Add(new PropertyDependencyBag(GoboIndexProperty, dependencies));
                }
                if (GoboRotationProperty != null) {
                    IEnumerable<string> dependencies = gobowheels.SelectMany(c => c.GoboRotateDependencies.NullToEmpty()).Distinct();
                    result.Add(new PropertyDependencyBag(GoboRotationProperty, dependencies));
                }
                if (GoboShakeProperty != null) {
                    IEnumerable<string> dependencies = gobowheels.SelectMany(c => c.GoboShakeDependencies.NullToEmpty()).Distinct();
                    result.Add(new PropertyDependencyBag(GoboShakeProperty, dependencies));
                }
                return result;
            }
        }
        /// <summary>
        /// The first wheel's type instance serves as the base and every later wheel's type is
        /// merged into it. With no wheels the result is null.
        /// </summary>
        protected override PropertyType.IPropertyType getPropTypeInstance(DeviceProperties.IDeviceProperty prop) {
            PropertyType.IPropertyType result = null;
            for (int i = 0; i < gobowheels.Count; i++) {
                if (result == null)
                    result = gobowheels[i].getTypeInstance(prop);
                else
                    result.mergeTypes(gobowheels[i].getTypeInstance(prop), true);
            }
            return result;
        }
        /// <summary>
        /// The base parameters come first, then each wheel's parameters in wheel order.
        /// </summary>
        protected override List<DeviceProperties.DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop) {
            List<DeviceProperties.DevicePropertyParameter> result = base.getPropParameters(prop);
            foreach (GobowheelHandlerNode node in gobowheels)
                result.AddRange(node.getParameters(prop).NullToEmpty());
            return result;
        }
        /// <summary>
        /// The first wheel to return a non-null value wins; the base class is asked only when every
        /// wheel returns null. setPropParameter and testPropParameter follow the same order.
        /// </summary>
        protected override object getPropParameter(DeviceProperties.DevicePropertyParameter parameter, IDevicePropertyBase prop) {
            foreach (GobowheelHandlerNode node in gobowheels) {
                object result = node.getParameter(parameter, prop);
                if (result != null)
                    return result;
            }
            return base.getPropParameter(parameter, prop);
        }
        protected override bool? setPropParameter(DeviceProperties.DevicePropertyParameter parameter, object value, IDevicePropertyBase prop) {
            foreach (GobowheelHandlerNode node in gobowheels) {
                bool? result = node.setParameter(parameter, value, prop);
                if (result != null)
                    return result;
            }
            return base.setPropParameter(parameter, value, prop);
        }
        protected override bool? testPropParameter(DeviceProperties.DevicePropertyParameter parameter, object value, IDevicePropertyBase prop) {
            foreach (GobowheelHandlerNode node in gobowheels) {
                bool? result = node.testParameter(parameter, value, prop);
                if (result != null)
                    return result;
            }
            return base.testPropParameter(parameter, value, prop);
        }

        /// <summary>
        /// Reports BEFORE as the nested-handler usage for initialization to the base class.
        /// </summary>
        protected override ENestedHandlerUsage InitializeNested {
            get {
                return ENestedHandlerUsage.BEFORE;
            }
        }

        protected override void initializeHandler() {
            base.initializeHandler();
            // The combined gobo list is built after base initialization.
            createGoboList();
        }

        /// <summary>
        /// The list is cleared and refilled in place, so the read-only view from PossibleValues
        /// stays valid. Distinct removes gobos that are equal across wheels.
        /// </summary>
        private void createGoboList() {
            _possibleGobos.Clear();
            _possibleGobos.AddRange(gobowheels.SelectMany(c => c.PossibleValues).Distinct());
        }

        /// <summary>
        /// AsReadOnly wraps the list without copying it, so an earlier returned view also shows
        /// later rebuilds.
        /// </summary>
        public ReadOnlyCollection<PropertyType.Gobo> PossibleValues {
            get {
                return _possibleGobos.AsReadOnly();
            }
        }

        /// <summary>
        /// Changes before initialization are ignored because initializeHandler builds the list
        /// then.
        /// </summary>
        private void GobowheelHandlerNode_PossibleGobosChanged(object sender, EventArgs e) {
            if (IsInitialized)
                createGoboList();
        }

        /// <summary>
        /// Null until PropHandleProperties has created the gobo property.
        /// </summary>
        protected override DeviceProperties.IDeviceProperty SingleHandleProperty {
            get {
                return GoboProperty;
            }
        }

        /// <summary>
        /// The handler has no dependencies of its own; the wheels' dependencies are reported per
        /// property in PropHandleProperties.
        /// </summary>
        protected override IEnumerable<string> getDependencies() {
            return Enumerable.Empty<string>();
        }
    }
}
