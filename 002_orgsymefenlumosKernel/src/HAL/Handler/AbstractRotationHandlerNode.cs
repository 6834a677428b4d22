/*
 * Maps a signed rotation speed onto "cw", "ccw" and "stop" value ranges read from the device
 * definition XML, and also handles named rotation types. parseXmlNode must run first: it sets the
 * direction flags and fills the set of extra rotation type names. handlePropertyValue,
 * handleRotationValue, getTypeInstance and getPropParameters all read that state. A positive speed
 * goes to the cw ranges and a negative speed to the ccw ranges, whose result is negated back. A
 * zero speed goes to the stop ranges, and the InvertRotation parameter flips the sign on the way
 * in and out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
	public abstract class AbstractRotationHandlerNode : AbstractRangesHandlerNode
	{
		private static readonly ILumosLog log = LumosLogger.getInstance<AbstractRotationHandlerNode>();

		public const string PARA_INVERT_ROTATION = "InvertRotation";

		protected AbstractRotationHandlerNode(int wheelindex)
			: this(wheelindex, EZeroValueHandling.RELEASE)
		{

		}

		/// <summary>
		/// Lower-case names of range types other than stop, cw and ccw that have both min and max.
		/// parseXmlNode fills it, handleRotationValue checks a typed Rotation against it, and
		/// PossibleRotationTypes exposes it.
		/// </summary>
		private readonly HashSet<string> _hasValuesRotationTypes = new HashSet<string>();

		protected AbstractRotationHandlerNode(int wheelindex, EZeroValueHandling handeling)
			: base(handeling, EDependencyBlockType.BY_TIMESTAMP)
		{
			WheelIndex = wheelindex;
			HandlerDisplayName = "Rotation";
		}

		protected int WheelIndex { get; }

		private bool hasStopValues;

		private bool hasCwValues;
		private bool hasCcwValues;

		protected bool InvertRotation { get; private set; }

		public Rotation RotationValue { get; private set; }
		public Rotation DesiredRotationValue { get; private set; }

		/// <summary>
		/// Reprocessing reuses the last requested speed, not the applied one, so a changed
		/// inversion is applied to the caller's original request.
		/// </summary>
		protected override double DesiredValueForReprocessing => DesiredRotationValue?.Speed ?? base.DesiredValueForReprocessing;

		public override void parseXmlNode(XmlNode ddfnode)
		{
			base.parseXmlNode(ddfnode);
			// Stop entries count even without bounds, while cw and ccw entries count only when
			// both min and max are present.
			hasStopValues = getPossibleValues(EHandlerValueType.ALL, "stop", null).Any();

			var cwNodes = getPossibleValues(EHandlerValueType.ALL, "cw", null).Where(c =>
					c.Min != null && c.Max != null).ToList();
			var ccwNodes = getPossibleValues(EHandlerValueType.ALL, "ccw", null).Where(c =>
				c.Min != null && c.Max != null).ToList();

			hasCwValues = cwNodes.NotEmpty();
			hasCcwValues = ccwNodes.NotEmpty();

			var errorNodes = new List<XmlNode>();

			// For example, a cw range with min "-5" or a non-numeric max is collected, and all
			// such nodes are reported together in a single exception.
			foreach (var node in cwNodes.Concat(ccwNodes))
			{
				var min = node.Min.TryConvertToDouble();
				var max = node.Max.TryConvertToDouble();

				if (min == null || max == null || min < 0 || max < 0)
					errorNodes.Add(node.BaseNode);
			}

			if (errorNodes.NotEmpty())
			{
				throw XmlParseExceptionFactory.InvalidAttributes(new[] { "min", "max" }, errorNodes.ToArray());
			}

			// Stop entries alone are rejected; the error lists the handler node followed by every
			// non-stop entry.
			if (!hasCwValues && !hasCcwValues)
			{
				var errorNode = getPossibleValues(EHandlerValueType.ALL).Where(c => !c.Type.EqualsIgnoreCase("stop")).Select(c => c.BaseNode).Prepend(ddfnode).ToArray();
				throw XmlParseExceptionFactory.RangeStepMissing(errorNode,new[]{ "CW", "CCW" });
			}
			//handle special rotation type hints
			_hasValuesRotationTypes.Clear();
			var enumtypes = getPossibleValues(EHandlerValueType.ALL)
				.Where(c => c.Min != null && c.Max != null)
				.Select(c=>c.Type)
				.NotNullOrEmpty()
				.Select(c=>c.ToLowerInvariant())
				.Where(c => !c.EqualsOne("stop", "cw", "ccw"));

			_hasValuesRotationTypes.AddRange(enumtypes);
		}

		public override bool informParentValueChanged(EValueChangeType change, HALHandleContext parentContext)
		{
			log.Debug("{0}: Recieved ParentValueChangedEvent Information", HandlerName);
			if ((change & EValueChangeType.RANGE) == EValueChangeType.RANGE ||
				(change & EValueChangeType.VALUE) == EValueChangeType.VALUE)
			{
				IDevicePropertyBase prop = this.ParentHandler.getNestedProperty(parentContext, this);
				// Reapplies the last desired rotation when the parent's range or value changes. A
				// zero speed is skipped under RELEASE handling, so a released output stays
				// released.
				if (prop != null && DesiredRotationValue != null &&
					(DesiredRotationValue.Speed != 0 || _zeroHandling != EZeroValueHandling.RELEASE))
				{
					HALHandleContext ctx = parentContext.CreateNestedContext(prop.RootDeviceProperty, DesiredRotationValue, null, HandlerName);
					log.Debug("{0}: call handleRotationValue. Property: {1}, Value: {2}", HandlerName, prop.DisplayName, DesiredRotationValue);
					var result = handleRotationValue(ctx);
					return result;
				}
			}
			return false;
		}

		public override double? handlePropertyValue(double value, HALHandleContext ctx)
		{
			// Stored before inversion, so it keeps the sign the caller asked for.
			DesiredRotationValue = (Rotation)value;

			if (InvertRotation)
				value = -value;

			double? val = null;
			// A zero speed with no stop entries falls to the last branch and is looked up as 0 in
			// ccw if present, otherwise in cw.
			if (value == 0 && hasStopValues)
			{
				val = handlePropValue(value, ctx, "stop");
			}
			else if (value > 0)
			{
				// When one direction has no ranges, the other direction serves both signs with the
				// absolute speed. For example, with only ccw ranges, +40 is looked up as 40 in ccw
				// and the result is negated.
				if (hasCwValues)
				{
					val = handlePropValue(Math.Abs(value), ctx, "cw");
				}
				else
				{
					val = handlePropValue(Math.Abs(value), ctx, "ccw");
					val = -val;
				}
			}
			else
			{
				if (hasCcwValues)
				{
					val = handlePropValue(Math.Abs(value), ctx, "ccw");
					val = -val;
				}
				else
				{
					val = handlePropValue(Math.Abs(value), ctx, "cw");
				}
			}

			// The second inversion maps the result back to the caller's sign convention;
			// RotationValue holds what was actually applied.
			if (val != null)
			{
				if (InvertRotation)
				{
					val = -val;
				}
				RotationValue = (Rotation)val.Value;
				return val.Value;
			}
			return null;
		}

		protected bool handleRotationValue(HALHandleContext ctx)
		{
			Rotation rot = ctx.Value as Rotation;
			if (rot == null)
				return handleNumericValue(ctx);

			// Untyped, default-typed and zero-speed rotations take the plain numeric path.
			if (rot.Type == null || rot.Type == Rotation.DEFAULT_ROTATION_TYPE ||
				rot.Speed == 0)
			{
				return handleNumericValue(ctx);
			}

			EnumString rotType = rot.Type;
			// An unknown type is refused when HALSettings.FixedRotationTypes is set, and otherwise
			// falls back to the numeric speed.
			if (!_hasValuesRotationTypes.Contains(rotType.Caption.ToLowerInvariant()))
			{
				if (HALSettings.FixedRotationTypes)
					return false;
				return handleNumericValue(ctx);
			}

			DesiredRotationValue = rot;
			// The speed's sign is dropped here, so the applied Rotation carries only the magnitude
			// together with its type.
			double? val = handlePropValue(Math.Abs(rot.Speed), ctx, "stop", rotType.Caption.ToLowerInvariant());
			if (val != null)
			{
				Rotation rotvalue = new Rotation
				{
					Speed = val.Value,
					Type = rotType
				};
				RotationValue = rotvalue;
				ctx.AddHandleBag(CreateOneItem(ctx.Property, rotvalue));
				return true;
			}
			return false;
		}

		protected override double? convertValueToDouble(HALHandleContext ctx)
		{
			Rotation rot = ctx.Value as Rotation;
			if (rot != null)
				return rot.Speed;
			return base.convertValueToDouble(ctx);
		}

		protected override object convertDoubleToValue(double newVal, HALHandleContext ctx)
		{
			if (ctx.Value is Rotation)
				return (Rotation)newVal;
			return base.convertDoubleToValue(newVal, ctx);
		}

		/// <summary>
		/// Example: cw 1..100 with ccw 1..50 gives -50..100, and with InvertRotation the maxima
		/// swap to give -100..50. Only cw 1..100 gives 1..100, and only ccw 1..50 gives -50..-1.
		/// </summary>
		public override IPropertyType getTypeInstance<T>()
		{
			double min = 0;
			double max = 0;
			double min_ccw = 0;
			double max_ccw = 0;
			if (hasCwValues)
			{
				min = getMinValue("cw");
				max = getMaxValue("cw");
				if (!hasCcwValues)
					return new SpeedType<T>(min, max, true);
			}

			if (hasCcwValues)
			{
				min_ccw = getMinValue("ccw");
				max_ccw = getMaxValue("ccw");
				if (!hasCwValues)
					return new SpeedType<T>(-max_ccw, -min_ccw, true);
			}

			if (InvertRotation)
			{
				double bigT = max_ccw;
				max_ccw = max;
				max = bigT;
			}

			return new SpeedType<T>(-max_ccw, max, true);
		}

		protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
		{
			return new PropertyHandlerWorker(handleRotationValue);
		}

		protected override List<PropertyDependencyBag> PropHandleProperties => new List<PropertyDependencyBag>();

		protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
		{
			return null;
		}

		public IEnumerable<EnumString> PossibleRotationTypes => _hasValuesRotationTypes.Select((c, i) => new EnumString(c.ToCamelcase(), i)).Prepend(Rotation.DEFAULT_ROTATION_TYPE);

		protected override List<DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop)
		{
			var list = base.getPropParameters(prop);

			// The invert option is offered only when both directions have ranges.
			if (hasCwValues && hasCcwValues)
			{
				list.Add(new DevicePropertyParameter(PARA_INVERT_ROTATION, typeof (bool))
				{
					DisplayName = "Invert " + HandlerDisplayName
				});
			}
			return list;
		}

		protected override object getPropParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop)
		{
			if (parameter.Name == PARA_INVERT_ROTATION)
				return InvertRotation;
			return base.getPropParameter(parameter, prop);
		}

		protected override bool? setPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
		{
			if (parameter.Name == PARA_INVERT_ROTATION)
			{
				if (value is bool)
				{
					InvertRotation = (bool)value;
					// Reprocessing reapplies the desired rotation under the new inversion setting.
					ReprocessNode();
					return true;
				}
				// A non-bool value is rejected and leaves the setting unchanged; other parameters
				// are passed to the base class.
				return false;
			}
			return base.setPropParameter(parameter, value, prop);
		}

		protected override bool? testPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
		{
			if (parameter.Name == PARA_INVERT_ROTATION)
			{
				return value is bool;
			}
			return base.testPropParameter(parameter, value, prop);
		}
	}
}
