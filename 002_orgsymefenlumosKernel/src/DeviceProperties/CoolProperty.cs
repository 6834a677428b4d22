/*
 * Beam cool property with switched intensity values that adds one boolean parameter, the global
 * cool switch, to the inherited parameters. Get, set and test requests for that parameter are
 * matched by name and answered here; every other parameter goes to the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties {

	public class CoolProperty : AbstractDeviceProperty<SwitchedIntensityType> {

		public CoolProperty(IDeviceBeam beam) : base(beam) {
			this.Name = "Cool";
			// Cooling starts enabled for every new beam.
			this.GlobalCoolEnabled = true;
		}


		/// <summary>Indicates whether this beam can cool at all.</summary>
		public bool GlobalCoolEnabled { get; set; }


		public override EPropertyType PropertyType {
			get { return EPropertyType.COOL; }
		}

		public override string PropertyName {
			get { return "CoolProperty"; }
		}



		


		protected override IEnumerable<DevicePropertyParameter> ParametersInternal {
			get {
				return base.ParametersInternal.Append(
					new DevicePropertyParameter[]{
						new DevicePropertyParameter(DevicePropertyParameter.PARA_ENABLE_GLOBAL_COOL, typeof(bool))
					});
			}
		}


		protected override object getParameterInternal(DevicePropertyParameter parameter) {
			if (Object.Equals(parameter.Name, DevicePropertyParameter.PARA_ENABLE_GLOBAL_COOL)) {
				return GlobalCoolEnabled;
			}
			else {
				return base.getParameterInternal(parameter);
			}
		}

		protected override bool setParameterInternal(DevicePropertyParameter parameter, object value) {
			if (Object.Equals(parameter.Name, DevicePropertyParameter.PARA_ENABLE_GLOBAL_COOL)) {
				// The cast throws if value is not a bool; testParameterInternal accepts only bool
				// values for this parameter.
				GlobalCoolEnabled = (bool)value;
				return true;
			}
			else {
				return base.setParameterInternal(parameter, value);
			}
		}

		protected override bool testParameterInternal(DevicePropertyParameter parameter, object value) {
			if (Object.Equals(parameter.Name, DevicePropertyParameter.PARA_ENABLE_GLOBAL_COOL)) {
				return (value is bool);
			}
			else {
				return base.testParameterInternal(parameter, value);
			}
		}
	}
}
