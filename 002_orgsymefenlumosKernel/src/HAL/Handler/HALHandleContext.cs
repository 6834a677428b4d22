/*
 * Carries one property value through handling: its source, an optional mixable, a timestamp and a
 * dynamic flag, plus the bags the handlers record. A context is built either from an
 * IPropertyValue, whose property, value and dynamic flag are then read from it, or from an
 * explicit property, value and timestamp that take precedence. Nested contexts form a tree with
 * Parent links and inherit the mixable or, failing that, the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.HAL.Filter;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Scene;
using LumosLIB.Tools;
using System.Collections;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    public class HALHandleContext
    {

        private readonly List<PropertyValueHandleBag> handledValues = new List<PropertyValueHandleBag>(20);
        private readonly List<HALHandleContext> nestedContext = new List<HALHandleContext>(10);
        public readonly IValueSource Source;
        /// <summary>
        /// Set by every public constructor; for the IPropertyValue constructors it is copied from
        /// value.Timestamp.
        /// </summary>
        private readonly HALTimestamp? _timestamp = null;
        /// <summary>
        /// Null means the dynamic flag is read from PropertyValue instead.
        /// </summary>
        private readonly Nullable<bool> _isDynamicValue;

        public readonly IMixable Mixable = null;

        public HALHandleContext Parent;

        public string ParentHandlerName;

        /// <summary>
        /// The source is the mixable's User, cast to IValueSource.
        /// </summary>
        public HALHandleContext(IPropertyValue value, IMixable mixable)
            : this(value, (IValueSource)mixable.User)
        {
            this.Mixable = mixable;
        }

        public HALHandleContext(IPropertyValue value, IValueSource source)
            : this(source)
        {
            propertyValue = value;
            _timestamp = value.Timestamp;
        }

        public HALHandleContext(IDeviceProperty property, object value, bool isDynamic, IValueSource source, HALTimestamp? ts)
            : this(source)
        {
            this.value = value;
            this.property = property;
            this._timestamp = ts;
            this._isDynamicValue = isDynamic;
        }

        public HALHandleContext(IDeviceProperty property, object value, bool isDynamic, IMixable mixable, HALTimestamp? ts)
            : this(property, value, isDynamic, (IValueSource)mixable.User, ts)
        {
            this.Mixable = mixable;
        }

        private HALHandleContext(IValueSource source)
        {
            this.Source = source;
            SkipValueSearch = false;
        }

        public Exception InvokeException { get; set; }

        /// <summary>
        /// Duplicates, as judged by Contains, are skipped, so a bag is recorded once.
        /// </summary>
        public void AddHandleBag(PropertyValueHandleBag bag)
        {
            if (!handledValues.Contains(bag))
                handledValues.Add(bag);
        }

        public void ReplaceHandleBag(PropertyValueHandleBag bag)
        {
            // Every bag for the same property ID is dropped first, so exactly this bag remains for
            // that property.
            handledValues.RemoveAll(c => c.Property.ID == bag.Property.ID);
            AddHandleBag(bag);
        }

        public void AddHandleBags(IEnumerable<PropertyValueHandleBag> bags)
        {
            if (bags != null)
                bags.ForEach(AddHandleBag);
        }

        private IPropertyValue propertyValue = null;

        public IPropertyValue PropertyValue
        {
            get { return this.propertyValue; }
        }

        private readonly object value = null;
        private readonly IDeviceProperty property = null;

        public bool IsDynamicValue { get { return _isDynamicValue ?? PropertyValue.IsDynamicValue; } }

        public bool SkipValueSearch { get; set; }

        /// <summary>
        /// Filters run in sequence, each receiving the previous filter's output. Only the wrapped
        /// property value is replaced; a value passed explicitly to the constructor is unaffected.
        /// </summary>
        public void ApplyPropertyValueFilters(IEnumerable<IHALPropertyValueFilter> filters)
        {
            if (filters != null)
            {
                foreach (IHALPropertyValueFilter filter in filters)
                {
                    propertyValue = filter.doFilter(propertyValue);
                }
            }
        }

        public IList<PropertyValueHandleBag> Bags(bool deep)
        {
            // Deep collection returns this context's bags followed by those of nested contexts,
            // recursively; a side-effect context is skipped together with its whole subtree.
            if (!deep)
                return handledValues.AsReadOnly();

            List<PropertyValueHandleBag> bags = handledValues.ToList();

            foreach (HALHandleContext c in NestedContexts(false).Where(c => !c.IsSideEffect))
                bags.AddRange(c.Bags(true));

            return bags.AsReadOnly();
        }

        public bool IsSideEffect { get; set; }

        public IDeviceProperty Property
        {
            get { return property ?? PropertyValue.Property; }
        }

        public object Value
        {
            get { return value ?? PropertyValue.Value; }
        }

        public HALTimestamp? Timestamp { get { return _timestamp; } }

        public IList<HALHandleContext> NestedContexts(bool deep)
        {
            if (!deep)
                return nestedContext.AsReadOnly();
            else
                return nestedContext.SelectMany(c => c.NestedContexts(true).Prepend(c)).ToList().AsReadOnly();
        }

        public HALHandleContext CreateNestedContext(IPropertyValue val, string parentHandlerName)
        {
            // The child takes the mixable if one is set, otherwise the source; its timestamp comes
            // from val. It is registered as nested so Bags(true) and NestedContexts see it.
            HALHandleContext ctx = Mixable != null ? new HALHandleContext(val, this.Mixable) : new HALHandleContext(val, this.Source);
            ctx.Parent = this;
            ctx.ParentHandlerName = parentHandlerName;
            nestedContext.Add(ctx);
            return ctx;
        }

        public HALHandleContext CreateNestedContext(IDeviceProperty property, object value, HALTimestamp? ts, string parentHandlerName)
        {

            // The child inherits this context's dynamic flag but takes the timestamp passed in.
            HALHandleContext ctx = this.Mixable != null ?
                new HALHandleContext(property, value, IsDynamicValue, this.Mixable, ts) :
                new HALHandleContext(property, value, IsDynamicValue, this.Source, ts);

            ctx.Parent = this;
            ctx.ParentHandlerName = parentHandlerName;
            nestedContext.Add(ctx);
            return ctx;
        }

    }
}
