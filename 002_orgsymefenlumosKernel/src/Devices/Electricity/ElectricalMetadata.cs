/*
 * Stores a device's two wattages and exposes them through two shared ElectricalParameter
 * instances. Callers read with getParameter, check with testParameter and write with setParameter,
 * which runs the check first and reports whether the stored value changed. Parameters are matched
 * by name, not by instance.
 */
using System.Collections.Generic;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Devices.Electricity
{
    /// <summary>
    /// The power a device draws (from its DDF, changeable as parameters): StaticWattage always,
    /// DimmerWattage scaled with the dimmers of its beams.
    /// </summary>
    public class ElectricalMetadata
    {
        private static readonly ElectricalParameter STATIC_WATTAGE = new ElectricalParameter(ElectricalParameter.PARA_STATIC_WATTAGE);
        private static readonly ElectricalParameter DIMMER_WATTAGE = new ElectricalParameter(ElectricalParameter.PARA_DIMMER_WATTAGE);

        public double StaticWattage { get; set; }

        public double DimmerWattage { get; set; }

        public IEnumerable<DeviceParameter> Parameters => new DeviceParameter[] { STATIC_WATTAGE, DIMMER_WATTAGE };

        public object getParameter(ElectricalParameter parameter)
        {
            if (Equals(parameter.Name, ElectricalParameter.PARA_STATIC_WATTAGE)) return StaticWattage;
            if (Equals(parameter.Name, ElectricalParameter.PARA_DIMMER_WATTAGE)) return DimmerWattage;
            // Any other name gives null, which testParameter treats as an unknown parameter.
            return null;
        }

        /// <summary>
        /// A wattage must be a number of at least 0.
        /// </summary>
        public bool testParameter(ElectricalParameter parameter, object value)
        {
            double d;
            // getParameter is used here only to reject unknown names; a value converting to -5
            // fails, while 0 passes.
            return getParameter(parameter) != null && value.TryConvertToDouble(out d) && d >= 0;
        }

        public bool setParameter(ElectricalParameter parameter, object value)
        {
            if (!testParameter(parameter, value)) return false;
            double d;
            // The result can be ignored because testParameter has already converted the same value
            // successfully.
            value.TryConvertToDouble(out d);
            if (Equals(parameter.Name, ElectricalParameter.PARA_STATIC_WATTAGE))
            {
                if (StaticWattage == d) return false;
                StaticWattage = d;
                return true;
            }
            // Reached only for the dimmer name, as testParameter rejects every other name; setting
            // 100 when DimmerWattage is already 100 returns false.
            if (DimmerWattage == d) return false;
            DimmerWattage = d;
            return true;
        }
    }
}
