/*
 * A beam-level fog property with SwitchedIntensityType values. It carries a priority and a
 * global-fog switch. The switch is exposed through the parameter hooks: listed by
 * ParametersInternal, read, written and validated by the three overrides. Any other parameter goes
 * to the base class. The static GetFogValue turns an EFogControlState into the value to output for
 * a given property type.
 */
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Project;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class FogProperty : AbstractDeviceProperty<SwitchedIntensityType>
    {
        public FogProperty(IDeviceBeam beam, int priority)
            : base(beam)
        {
            Name = "Fog";
            // The caller-given priority is stored in the inherited TypePriority.
            TypePriority = priority;
            // The switch starts on, so a new fog property takes part in global fog until it is
            // turned off.
            GlobalFogEnabled = true;
        }

        public bool GlobalFogEnabled { get; set; }

        #region overrides of DeviceProperty

        public override EPropertyType PropertyType
        {
            get { return EPropertyType.Fog; }
        }

        public override string PropertyName
        {
            get { return "FogProperty"; }
        }

        #endregion overrides of DeviceProperty

        protected override IEnumerable<DevicePropertyParameter> ParametersInternal
        {
            // The base parameter list is extended with a bool parameter rather than replaced.
            get { return base.ParametersInternal.Append(new DevicePropertyParameter(DevicePropertyParameter.PARA_ENABLE_GLOBAL_FOG, typeof(bool))); }
        }

        protected override object getParameterInternal(DevicePropertyParameter parameter)
        {
            if (Equals(parameter.Name, DevicePropertyParameter.PARA_ENABLE_GLOBAL_FOG)) return GlobalFogEnabled;
            return base.getParameterInternal(parameter);
        }

        protected override bool setParameterInternal(DevicePropertyParameter parameter, object value)
        {
            if (Equals(parameter.Name, DevicePropertyParameter.PARA_ENABLE_GLOBAL_FOG))
            {
                // The cast expects a bool, which testParameterInternal checks.
                GlobalFogEnabled = (bool)value;
                return true;
            }
            return base.setParameterInternal(parameter, value);
        }

        protected override bool testParameterInternal(DevicePropertyParameter parameter, object value)
        {
            if (Equals(parameter.Name, DevicePropertyParameter.PARA_ENABLE_GLOBAL_FOG))
            {
                return value is bool;
            }
            return base.testParameterInternal(parameter, value);
        }

        /// <summary>
        /// Switch mode is checked first, so a type that allows both modes gets a bool. In switch
        /// mode only Level1 and Level2 give true. In numeric mode Level1 gives MAX, Level2 to
        /// Level4 give 75, 50 and 25 percent of the range above MIN, and any other state gives MIN.
        /// For example, MIN 0 and MAX 200 give 150, 100 and 50. A type that is not a
        /// SwitchedIntensityType, or that allows neither mode, gives null.
        /// </summary>
        public static object GetFogValue(EFogControlState state, IPropertyType type)
        {
            var sType = type as SwitchedIntensityType;
            if (sType != null)
            {
                if (sType.IsBoolEnabled)
                {
                    switch (state)
                    {
                        case EFogControlState.Level1:
                        case EFogControlState.Level2:
                            return true;
                        default:
                            return false;
                    }
                }
                if (sType.IsNumericEnabled)
                {
                    switch (state)
                    {
                        case EFogControlState.Level1:
                            return sType.MAX;
                        case EFogControlState.Level2:
                            return (sType.MAX - sType.MIN) * 0.75 + sType.MIN;
                        case EFogControlState.Level3:
                            return (sType.MAX - sType.MIN) * 0.5 + sType.MIN;
                        case EFogControlState.Level4:
                            return (sType.MAX - sType.MIN) * 0.25 + sType.MIN;
                        default:
                            return sType.MIN;
                    }
                }
            }

            return null;
        }
    }
}
