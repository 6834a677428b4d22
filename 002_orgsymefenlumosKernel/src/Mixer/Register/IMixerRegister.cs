/*
 * A mixable register that takes processable values and single property values keyed by device
 * property ID, and exposes the active values and the IDs that have been set. It also reports an
 * intensity and accepts intensity callbacks, each registered under a string id.
 */
using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Scene.Fade;

namespace org.symefen.lumos.Kernel.Mixer.Register
{
    public interface IMixerRegister : IMixable
    {
        bool UseIntensity { get; set; }

        /// <summary>
        /// The current intensity.
        /// </summary>
        double Intensity { get; }

        bool UseHasValues { get; set; }

        void AddIntensityCallback(string id, Func<double> callback);

        /// <summary>
        /// Blocked value for dynamic engines.
        /// </summary>
        bool Blocked { get; set; }

        #region VALUE STUFF

        void pushProcessableValue(IProcessable value);

        void propertyValueSet(IProcessable value, DevicePropertyID id);

        bool removeProcessableValue(IProcessable value);

        /// <summary>
        /// Removal works at two levels: one value picked by source and numeric value id here, or
        /// all values of a property from one source below. Both report the result as a bool.
        /// </summary>
        bool removePropertyValue(DevicePropertyID id, IProcessable source, long valueId);

        bool removePropertyValues(DevicePropertyID id, IProcessable source);

        void setPropertyValue(IPropertyValue value);

        IEnumerable<IPropertyValue> ActiveValues { get; }

        IEnumerable<DevicePropertyID> SetIDs { get; }

        /// <summary>
        /// Clears what SetIDs reports.
        /// </summary>
        void resetSetIDs();

        #endregion VALUE STUFF
    }
}
