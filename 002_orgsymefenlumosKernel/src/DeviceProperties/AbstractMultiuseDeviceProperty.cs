using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties {

	///<summary>Abstract class for device properties that are normally <b>not</b> present more than once in a device, that can be abused for other purposes.</summary>
	public abstract class AbstractMultiuseDeviceProperty<T> : AbstractDeviceProperty<T>
		where T : class, IPropertyType {

		private readonly string _initialName;


		protected AbstractMultiuseDeviceProperty(IDeviceBeam parentBeam, string name) : base(parentBeam) {
			this.Name = name;
			// PropertyName reads this copy, so later changes to Name don't change identity,
			// equality or hash.
			this._initialName = name; //save initial name in a readonly field.
		}

		public override sealed string PropertyName {
			get { return this._initialName; }
		}


		/// <summary>
		/// Two properties of the same kind are equal only when their fixed initial names also
		/// match, so several instances can live on one beam.
		/// </summary>
		public override bool Equals(object obj) {
			return base.Equals(obj) && ((IDeviceProperty)obj).PropertyName.Equals(this.PropertyName);
		}

		public override int GetHashCode() {
			return base.GetHashCode() + 17 * PropertyName.GetHashCode();
		}
		
	}
}
