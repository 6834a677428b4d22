/*
 * Adds a fixed wheel index to a caller-named sub-property. The index is exposed directly as
 * WheelIndex and also as a named generic parameter. Parameter lookups check for that name first
 * and pass anything else to the base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public abstract class AbstractWheelSubProperty : AbstractMultiuseSubProperty, IWheelSubProperty
    {
		private readonly int wheel;

        protected AbstractWheelSubProperty(IDeviceProperty parentProperty, string propertyname, int wheel, bool hidden)
			: base(parentProperty, propertyname, hidden)
        {
			this.wheel = wheel;
        }

        /// <summary>
        /// Appends the wheel-index parameter after the inherited ones. It is flagged non-null and
        /// constant once set, matching the readonly field behind it.
        /// </summary>
        protected override IEnumerable<DevicePropertyParameter> ParametersInternal => base.ParametersInternal.Append(
            new DevicePropertyParameter(DevicePropertyParameter.PARA_WHEEL_INDEX, typeof(int), EGenericParameterOptions.NON_NULL_ACCESS | EGenericParameterOptions.CONST_VALUE_AFTER_SET));

	    protected override object getParameterInternal(DevicePropertyParameter parameter)
        {
		    // Matched by parameter name; every other parameter falls through to the base lookup.
		    if (parameter.Name.Equals(DevicePropertyParameter.PARA_WHEEL_INDEX))
			    return this.WheelIndex;

		    return base.getParameterInternal(parameter);
	    }
		
        public int WheelIndex => wheel;
        }
}
