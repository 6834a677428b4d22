using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Resource;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
   /// <summary>
   /// A node in the tree of property handlers that turns property values into channel output and
   /// coordinates byte-range blocking with other handlers.
   /// </summary>
   public interface IPropertyHandlerNode : IDisposable
   {
      event EventHandler<CurrentValueChangedEventArgs> DevicePropertyCurrentValueChanged;

      HALTimestamp LastHandleTimestamp { get; }

      // Handler name
      string HandlerName { get; set; }

      // Properties to read and their handling priority
      List<PropertyDependencyBag> HandleProperties { get; }

      /// <summary>
      /// These properties are handled when present but are not required.
      /// </summary>
      List<PropertyDependencyBag> OptionalHandleProperties { get; }

      void enableHandleProperty(IDeviceProperty prop);

      void enableHandleOptionalProperty(IDeviceProperty prop);

      IPropertyType getTypeInstance(IDeviceProperty prop);

      // Hierarchy methods

      bool IsNestedHandler { get; }

      bool IsHelperHandler { get; }

      ReadOnlyCollection<IPropertyHandlerNode> NestedHandlers { get; }

      /// <summary>
      /// valueTypes narrows which values of the nested handler are returned.
      /// </summary>
      IList<AbstractValue> getNestedHandlerValues(IPropertyHandlerNode nestedHandler, EHandlerValueType handlerType, Type classType, HALHandleContext ctx, params string[] valueTypes);

      // automatically called if children handle a value
      // value parameter is given, because only the children know, how the data looks (transformation methods should not be in the parent)
      bool informParentValueChanged(EValueChangeType change, HALHandleContext context);

      /// <summary>
      /// Resolves the property a nested handler acts on inside the parent's current context.
      /// </summary>
      IDevicePropertyBase getNestedProperty(HALHandleContext parentContext, IPropertyHandlerNode nestedHandler);

      IPropertyHandlerNode ParentHandler { get; set; }
      IPropertyHandlerNode RootHandler { get; }

      /// <summary>
      /// Returns false when the nested handler was not added.
      /// </summary>
      bool AddNestedHandler(IPropertyHandlerNode nestedHandler);

      /// <summary>
      /// Names the handler type this node has to be nested under.
      /// </summary>
      string RequiredParentHandler { get; }

      IDeviceBeam ParentBeam { get; set; }

      /// <summary>
      /// The beam used for output, which may differ from ParentBeam.
      /// </summary>
      IDeviceBeam ParentBeamForOutput { get; set; }

      // HandlerContext öffnen & zumachen
      bool handleValue(HALHandleContext context);

      /// <summary>
      /// Checks whether handleValue would accept this value.
      /// </summary>
      bool canHandleValue(IPropertyValue val);

      void parseXmlNode(XmlNode node);

      /// <summary>
      /// Called after all XML nodes have been parsed, so the handler can resolve references between
      /// them.
      /// </summary>
      void parsingCompleted();

      void setHandlerDependency(string dependend, HandlerDependency dependency);

      // set this handler (or its nested) as the one, owning the nested handlers name elements
      // required when a beam handler has his own dependency handling
      void setDependencyOwner(string dependend);

      // holds a block on a property
      // returns false when there was no block on the specified property and true when there
      // was a block
      // In the Block the context must not be null
      // iif checkForNoBlock == true the method will return true if the property has no block
      bool? holdsBlock(string dependend, bool checkForNoBlock = false);

      /// <summary>
      /// Tells this handler that a block was added, released, changed or retimed, and returns the
      /// dependencies changed by that.
      /// </summary>
      IEnumerable<DependencyChangedBag> informBlock(DependencyBlockingBag bag, HALHandleContext ctx, EBlockType type);

      bool GetInformBlockRequested(EBlockType type);

      object getHighlightValue(IDeviceProperty prop);

      object getBlackoutValue(IDeviceProperty prop);

      object getCurrentValue(IDeviceProperty prop);

      // Handler initialization

      void initialize();
      void shutdown();
      bool IsInitialized { get; }

      HALDevicePropertyMetadata getHalMetadata(IDeviceProperty prop);

      // Arbitrary parameters that control the handler behavior (eg. decay for analog handler)
      List<DevicePropertyParameter> getParameters(IDevicePropertyBase prop);

      object getParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop);

      /// <summary>
      /// Nullable so that null can mean this handler does not deal with the parameter.
      /// </summary>
      bool? setParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop);

      bool? testParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop);
      IEnumerable<ResourceReference> ProjectReferences { get; }

      /// <summary>
      /// Matches the EventHandler signature so it can be attached directly to an event.
      /// </summary>
      void PushHandlerEvent(object sender, EventArgs e);
   }

   /// <summary>
   /// A handler driving a wheel that other handlers may also use.
   /// </summary>
   public interface IWheelHandlerNode
   {
      void informWheelUsedByOtherHandler(IWheelHandlerNode source, HALHandleContext ctx);
   }

   public interface IWheelHandlerParentNode
   {
      void informWheelChanged(IWheelHandlerNode source, object newValue, HALHandleContext ctx);
   }

   public delegate bool PropertyHandlerWorker(HALHandleContext ctx);
}
