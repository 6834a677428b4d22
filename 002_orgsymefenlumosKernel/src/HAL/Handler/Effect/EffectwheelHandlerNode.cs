/*
 * Drives an effect wheel that can have one nested wheel-rotation handler, declared as a
 * "wheelrotation" child in the device XML. parseXmlNode creates that child as a
 * RotationHandlerNode for this wheel's index and registers it as a nested handler.
 * PropHandleProperties creates the matching WheelRotationProperty once and pairs it with the
 * child's dependencies. getPropertyWorker then routes values for that property to the child node,
 * and getNestedProperty maps the child back to the same property instance.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.DeviceProperties;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Handler.Effect
{
	internal sealed class EffectwheelHandlerNode : AbstractEffectHandlerNode
	{
		/// <summary>
		/// The wheel index is kept in a WriteOnce wrapper; the EffectwheelIndex getter depends on
		/// its implicit conversion to int.
		/// </summary>
		private readonly WriteOnce<int> effectwheelIndex = new WriteOnce<int>("EffectwheelIndex", false, -1);

		private RotationHandlerNode wheelrotationNode = null;

		private WheelRotationProperty wheelrotationProperty = null;

		private EffectwheelHandlerNode() : base("effectrotation", "effectindex", null)
		{

		}

		public int EffectwheelIndex
		{
			get
			{
				return effectwheelIndex;
			}
			set
			{
				effectwheelIndex.Value = value;
			}
		}

		/// <summary>
		/// The base class reads the effect index through this property, so it always sees the wheel
		/// index.
		/// </summary>
		protected override Int32 EffectIndex
		{
			get
			{
				return EffectwheelIndex;
			}
		}

		/// <summary>
		/// Exactly one effect gives a single-effect property fixed at index 0. Any other count,
		/// including an empty list, gives the multi-effect variant.
		/// </summary>
		protected override IEffectProperty CreateEffectProperty(string effectType, List<DeviceEffect> effects, DeviceProperties.EPropertyType type)
		{
			if (effects.Count == 1)
				return new EffectPropertySI(ParentBeam, effectType, effectType.ToCamelcase(), type, 0);
			else
				return new EffectPropertyMS(ParentBeam, effectType, effectType.ToCamelcase(), type);
		}

		public override void parseXmlNode(XmlNode ddfnode)
		{
			// The base class parses its own part of the node before the children are scanned here.
			base.parseXmlNode(ddfnode);

			foreach (XmlNode node in ddfnode.ChildNodes.GetChildNodes())
			{
				RotationHandlerNode newNode = null;
				// Only "wheelrotation" children, compared case-insensitively, create a node here;
				// every other child leaves newNode null and is skipped.
				switch (node.Name.ToLowerInvariant())
				{
					case "wheelrotation":
						// A second wheelrotation child throws, so at most one rotation node exists
						// per wheel.
						if (wheelrotationNode != null) throw XmlParseExceptionFactory.NodeAlreadyDefined("Wheelrotation", node);
						// The index is passed in when the node is constructed, so the rotation
						// node gets whatever EffectwheelIndex holds at parse time.
						newNode = wheelrotationNode = new RotationHandlerNode(this, EffectwheelIndex);
						break;
				}

				if (newNode != null)
				{
					// Order matters: the node is named and registered as nested, then parses its
					// own XML, and only after that sets up its helper handler.
					newNode.HandlerName = node.Name.ToLowerInvariant();
					AddNestedHandler(newNode);
					newNode.parseXmlNode(node);
					newNode.SetHelperHandler();
				}
			}
		}

		public override IDevicePropertyBase getNestedProperty(HALHandleContext parentContext, IPropertyHandlerNode nestedHandler)
		{
			// This returns null until PropHandleProperties has created the rotation property.
			if (nestedHandler == wheelrotationNode) return wheelrotationProperty;
			else return base.getNestedProperty(parentContext, nestedHandler);
		}

		protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
		{
			if (prop is WheelRotationProperty) return new PropertyHandlerWorker(handleEffectwheelRotationValue);
			else return base.getPropertyWorker(prop);
		}

		private bool handleEffectwheelRotationValue(HALHandleContext ctx)
		{
			// Without a rotation node the value is not handled and false is returned.
			if (wheelrotationNode != null) return wheelrotationNode.handleNumericValue(ctx);
			else return false;
		}

		protected override List<PropertyDependencyBag> PropHandleProperties
		{
			get
			{
				List<PropertyDependencyBag> result = base.PropHandleProperties;
				if (wheelrotationNode != null)
				{
					// The property is created lazily and reused on later calls, so
					// getNestedProperty hands out the same instance that was registered here.
					if (wheelrotationProperty == null)
					{
						wheelrotationProperty = new WheelRotationProperty(ParentBeam, "Effectwheelrotation", EffectwheelIndex);
					}
					result.Add(new PropertyDependencyBag(wheelrotationProperty, wheelrotationNode.Dependencies));
				}
				return result;
			}
		}

		protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
		{
			if (prop is WheelRotationProperty)
			{
				// When no rotation node was parsed, a default speed type with range 0 to 5 is
				// used.
				if (wheelrotationNode != null) return wheelrotationNode.getTypeInstance<LumosDouble>();
				else return new SpeedType<LumosDouble>(min: 0, max: 5);
			}
			else return base.getPropTypeInstance(prop);
		}

		private IEnumerable<DMXRangeWithDiscreteValue> getPossibleValues(EHandlerValueType handlerType, HALHandleContext ctx, params string[] types)
		{
			// Cast<T> throws if any returned value is of another type.
			return getNestedHandlerValues(this, handlerType, typeof(DMXRangeWithDiscreteValue), ctx, types).Cast<DMXRangeWithDiscreteValue>();
		}
	}
}
