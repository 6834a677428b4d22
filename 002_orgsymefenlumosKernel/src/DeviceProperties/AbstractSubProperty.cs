using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using System;

namespace org.symefen.lumos.Kernel.DeviceProperties {
    /// <summary>
    /// Abstrakte Oberklasse für alle Sub-Eigenschaften.
    /// </summary>
    public abstract class AbstractSubProperty : AbstractDevicePropertyBase, IDeviceSubProperty {
        #region Private Felder

        /// <summary>
        /// Das Log.
        /// </summary>
        protected readonly ILumosLog log;

        /// <summary>
        /// Die übergeordnete Eigenschaft.
        /// </summary>
        private readonly IDevicePropertyBase parentDeviceProperty;
        #endregion

        #region Konstruktoren

        /// <summary>
        /// Der Konstruktor.
        /// </summary>
        /// <param name="property">Die übergeordnete Bauteil-Eigenschaft.</param>
        protected AbstractSubProperty(IDevicePropertyBase property) : this(property, false) { }

        private readonly bool hidden = false;

        /// <summary>
        /// Der Konstruktor.
        /// </summary>
        /// <param name="property">Die übergeordnete Bauteil-Eigenschaft.</param>
        /// <param name="hidden">Versteckt?</param>
        protected AbstractSubProperty(IDevicePropertyBase property, bool hidden) : base(Guid.NewGuid().ToString(), property.ParentBeam) {
            log = LumosLogger.getInstance(GetType());
            parentDeviceProperty = property;
            this.hidden = hidden;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Die übergeordnete Bauteil-Eigenschaft.
        /// </summary>
        public override IDeviceProperty RootDeviceProperty { get { return ParentDeviceProperty.RootDeviceProperty; } }

        public bool Hidden { get { return hidden; } }

        /// <summary>
        /// Der vollständige Name dieser Eigenschaft.
        /// </summary>
        public override string FQN { get {
                return ((ILookupable)ParentDeviceProperty).FQN + "/SubProperty/" + ID;
            } }

        /// <summary>
        /// Der übergeordnete Gerätetyp.
        /// </summary>
        public override IDeviceBeam ParentBeam { get { return ParentDeviceProperty.ParentBeam; } }

        /// <summary>
        /// Die übergeordnete Eigenschaft.
        /// </summary>
        public IDevicePropertyBase ParentDeviceProperty { get { return parentDeviceProperty; } }

        /// <summary>
        /// Die übergeordnete Eigenschaft.
        /// </summary>
        public IGUIDevicePropertyBase ParentGUIDeviceProperty { get { return ParentDeviceProperty; } }

        /// <summary>
        /// The root device property (the one added directly to the device)
        /// </summary>
        public IGUIDeviceProperty RootGUIDeviceProperty { get { return RootDeviceProperty; } }

        /// <summary>
        /// The category of the sub property.
        /// </summary>
        public virtual string SubPropertyCategory { get { return ""; } }

        /// <summary>
        /// The filter context.
        /// </summary>
        public virtual SubPropertyContext FilterContext { get { return null; } }
        #endregion

        /// <summary>
        /// Macht den object-Vergleich der Eigenschaft.
        /// </summary>
        /// <param name="obj">Das Zielobjekt.</param>
        /// <returns>True, wenn beide gleich sind; sonst False.</returns>
        public sealed override bool Equals(object obj) {
            bool equal = base.Equals(obj);
            if (equal) {
                var other = (IDeviceSubProperty)obj;
                equal &= ((IDevicePropertyBase)other).PropertyName.Equals(PropertyName);
            }
            return equal;
        }

        /// <summary>
        /// Liefert den generierten Hash-Wert der Eigenschaft.
        /// </summary>
        /// <returns>Der Hash-Wert.</returns>
        public sealed override int GetHashCode() {
            return base.GetHashCode() + 17 * PropertyName.GetHashCode();
        }
    }
}
