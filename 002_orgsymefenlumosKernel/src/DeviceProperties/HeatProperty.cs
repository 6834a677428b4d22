/*
 * A beam-level heat property with SwitchedIntensityType values. Its global-heat switch is added to
 * the base parameters and is read, written and validated through the parameter hooks. Any other
 * parameter is passed to the base class.
 */
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class HeatProperty : AbstractDeviceProperty<SwitchedIntensityType>
    {
        public HeatProperty(IDeviceBeam beam)
            : base(beam)
        {
            Name = "Heat";
            // The switch starts on, so a new heat property takes part in global heat until it is
            // turned off.
            GlobalHeatEnabled = true;
        }

        public bool GlobalHeatEnabled { get; set; }

        #region overrides of DeviceProperty

        public override EPropertyType PropertyType
        {
            get { return EPropertyType.Heat; }
        }

        public override string PropertyName
        {
            get { return "HeatProperty"; }
        }

        #endregion overrides of DeviceProperty

        protected override IEnumerable<DevicePropertyParameter> ParametersInternal
        {
            // The base parameter list is extended with a bool parameter rather than replaced.
            get { return base.ParametersInternal.Append(new DevicePropertyParameter(DevicePropertyParameter.PARA_ENABLE_GLOBAL_HEAT, typeof(bool))); }
        }

        protected override object getParameterInternal(DevicePropertyParameter parameter)
        {
            if (Equals(parameter.Name, DevicePropertyParameter.PARA_ENABLE_GLOBAL_HEAT)) return GlobalHeatEnabled;
            return base.getParameterInternal(parameter);
        }

        protected override bool setParameterInternal(DevicePropertyParameter parameter, object value)
        {
            if (Equals(parameter.Name, DevicePropertyParameter.PARA_ENABLE_GLOBAL_HEAT))
            {
                // The cast expects a bool, which testParameterInternal checks.
                GlobalHeatEnabled = (bool)value;
                return true;
            }
            return base.setParameterInternal(parameter, value);
        }

        protected override bool testParameterInternal(DevicePropertyParameter parameter, object value)
        {
            // Only a bool passes. A null or any other type is rejected here.
            if (Equals(parameter.Name, DevicePropertyParameter.PARA_ENABLE_GLOBAL_HEAT))
            {
                return value is bool;
            }
            return base.testParameterInternal(parameter, value);
        }
    }
}
