using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyValue;
using System;
using System.Collections.Generic;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.DeviceProperties.Base {
    /// <summary>
    /// Common base of properties and sub properties: naming, owning device and beam, sub property
    /// access and lookup.
    /// </summary>
    public interface IDevicePropertyBase : ILookupable, IParameterable<DevicePropertyParameter>, IDisposable, IGUIDevicePropertyBase {

        string PropertyName { get; }

        IDevice ParentDevice { get; }

        IDeviceBeam ParentBeam { get; }

        /// <summary>
        /// The top-level property this one belongs to.
        /// </summary>
        IDeviceProperty RootDeviceProperty { get; }

        /// <summary>
        /// Gibt an ob diese DeviceProperty Instanz einer DeviceSubProperty sein kann.
        /// </summary>
        bool IsSubProperty { get; }

        /// <summary>
        /// Gibt an ob die gewünschte Generische Instanz <typeparamref name="T"/> hinter dieser
        /// DeviceProperty liegt. Wenn diese DeviceProperty einen anderen Datentyp als den
        /// Generischen Typen hat, dann wird nach DeviceSubPropertys geschaut ob es
        /// eine DeviceSubProperty von dieser DeviceProperty gibt die den gesuchten
        /// Datentyp hat.
        /// </summary>
        bool IsInstanceOf<T>();

        Type GetUnwrappedType();

        SynchronizedReadOnlyCollection<IDeviceSubProperty> SubProperties { get; }

        /// <summary>
        /// Gets a sub property by its id.
        /// </summary>
        IDeviceSubProperty this[string subPropertyID] {get;}

        bool containsSubProperty(IDeviceSubProperty prop);

        /// <summary>
        /// parts is the split lookup path and pointer the index of the segment handled by this
        /// property.
        /// </summary>
        object lookupDeviceProperty(string[] parts, int pointer);

        object getParameter(string name);

    }
}
