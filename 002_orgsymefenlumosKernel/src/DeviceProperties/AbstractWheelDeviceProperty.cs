/*
 * Builds a wheel property from one or more wheel indexes, creating one subproperty per index
 * through the CreateSubProperty hook and registering it both in Wheels and as a subproperty. Names
 * get the one-based wheel number only when the given context holds exactly one wheel subproperty
 * after unwrapping group wrappers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{

	/// <summary>Architype for a device property that represents a wheel with multiple entries. May contain multiuse behaviors.</summary>
	/// <seealso cref="IGroupPropertyBehavior"/>
	public abstract class AbstractWheelDeviceProperty<N, T> : AbstractMultiuseDeviceProperty<T>, IGroupPropertyBehavior
		where N : class, IWheelSubProperty
		where T : class, IPropertyType {

		/// <summary>Called during base initialization of an subproperty.</summary>
		protected abstract N CreateSubProperty(string name, int index, bool hidden);


		//---

		private readonly List<N> _wheels = new List<N>();


		/// <summary>
		/// Throws on null or empty indexes; sorting makes Wheels ordered by index, so name "Gobo"
		/// with indexes {2,0} yields "Gobo 1" then "Gobo 3", each hidden only if a single index was
		/// given.
		/// </summary>
		protected AbstractWheelDeviceProperty(IDeviceBeam parentBeam, string name, params int[] wheelindexes) : base(parentBeam, name) {
			if (wheelindexes == null)
				throw new ArgumentNullException("wheelindexes");
			if (wheelindexes.Length == 0)
				throw new ArgumentException();

			foreach (int wheelindex in wheelindexes.OrderBy(c => c)) {
				string subname = $"{name} {wheelindex + 1}";
				N subprop = CreateSubProperty(subname, wheelindex, wheelindexes.Length <= 1);

				this._wheels.Add(subprop);
				this.addSubProperty(subprop);
			}
		}


		/// <summary>
		/// The getter formats this property's own subproperties, so a single wheel adds its number;
		/// the setter stores the plain base name that FormatName reads back.
		/// </summary>
		public override string Name {
			get {
				return FormatName(this);
			}
			protected set {
				base.Name = value;
			}
		}


		public ReadOnlyCollection<N> Wheels {
			get { 
				return this._wheels.AsReadOnly(); 
			}
		}

		protected override IEnumerable<DevicePropertyParameter> ParametersInternal {
			get {
				return base.ParametersInternal.Append(
					new DevicePropertyParameter[]{
						new DevicePropertyParameter(DevicePropertyParameter.PARA_WHEEL_INDEX, typeof(int), EGenericParameterOptions.Enumerable | EGenericParameterOptions.ReadOnly)
					});
			}
		}

		protected override object getParameterInternal(DevicePropertyParameter parameter) {
			if (parameter.Name.Equals(DevicePropertyParameter.PARA_WHEEL_INDEX)) {
				// With several wheels no single index applies, so null is returned.
				if (Wheels.Count == 1)
					return Wheels[0].WheelIndex;
				return null;
			}
			return base.getParameterInternal(parameter);
		}


		public virtual string FormatDisplayName(IDevicePropertyBase context) {
			return this.FormatName(context, () => base.Name);
		}
		
		public string FormatName(IDevicePropertyBase context) {
			return FormatName(context, () => base.Name);
		}

		/// <summary>
		/// Example: one wheel with index 1 under base name "Gobo" gives "Gobo 2"; two wheels, or a
		/// negative index, give "Gobo".
		/// </summary>
		private string FormatName(IDevicePropertyBase context, Func<string> getName) {
			IEnumerable<N> prps = context.SubProperties.Select(c => GroupPropertyWrapperBase.UnwrapDeep(c)).OfType<N>();
			if (prps.Exactly(1)) {
				N prp = prps.First();
				if (prp.WheelIndex >= 0) {
					//only display count if there is exactly one wheel:
					return getName() + " " + (prp.WheelIndex + 1);
				}
			}
			return getName();
		}

		public bool IsHidden(IDevicePropertyBase parent, IDeviceSubProperty context) {
			IEnumerable<N> subs = parent.SubProperties.Select(c => GroupPropertyWrapperBase.UnwrapDeep(c)).OfType<N>();
			// With several wheels every subproperty is visible; only a lone wheel uses its own
			// Hidden flag.
			if (subs.Exactly(1)) {
				return context.Hidden;
			}
			return false;
		}
	}
}
