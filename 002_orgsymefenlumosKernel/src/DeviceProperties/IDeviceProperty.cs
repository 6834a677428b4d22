using System.Collections.Generic;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;

namespace org.symefen.lumos.Kernel.DeviceProperties {
    /// <summary>
    /// In the DevicePropery class the desired TypeID´s are provided as constants. So for a new property type a new constant must be
    /// provided. The combination of TypeID and ValueID must be unique and must fit the <see cref="IPropertyType"/> -  <see cref="IPropertyValue"/> respectly.
    /// The TypeID of a <see cref="IPropertyType"/> must to compare with the TypeID of the DeviceProperty<br></br>
    /// or it should be CustomProperyTypeID to allow to built a custom type.
    /// </summary>
    public interface IDeviceProperty : IDevicePropertyBase, IGUIDeviceProperty {

        /// <summary>
        /// Priority of the property type; the shown code does not state how values are ordered.
        /// </summary>
        int TypePriority { get; }

        /// <summary>
        /// Regulat these configuration if a beam should be hidden or not by this property value.
        /// </summary>
        bool CanHideBeam { get; }

        /// <summary>
        /// Tells whether the given value hides the beam, used together with CanHideBeam.
        /// </summary>
        bool IsHideValue(IPropertyValue value);

        bool AutoprepareEnabled { get; }

        IPropertyType getTypeInstance();

        IPropertyValue getValueInstance();

        /// <summary>
        /// Creates a value instance initialized from the given object instead of the default.
        /// </summary>
        IPropertyValue getValueInstance(object value);

        IPropertyValue CurrentValue { get; }

        /// <summary>
        /// Applies the current value through the HAL handle context.
        /// </summary>
        void setCurrentValue(HALHandleContext ctx);

        DevicePropertyID getDevicePropertyID();

        /// <summary>
        /// A list of all project-items which are referenced by this value.
        /// </summary>
        IEnumerable<ResourceReference> ProjectReferences { get; }

        /// <summary>
        /// Filter context, mixer mode and global flag describe how this property's output is
        /// combined with others.
        /// </summary>
        PropertyContext FilterContext { get; }
        EMixerMode MixerMode { get; set; }
        bool IsGlobal { get; set; }
    }
}
