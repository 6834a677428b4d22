/*
 * Exposes a sub property of a grouped device through the group's property wrapper hierarchy. Each
 * wrapper keeps the wrapper it hangs under, and root lookups climb that chain. The hidden state is
 * delegated to a group behavior on the parent's member if it has one, otherwise to the wrapped sub
 * property.
 */
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using System.Linq;
using System.Xml.Serialization;

namespace org.symefen.lumos.Kernel.Devices
{
    public class GroupSubPropertyWrapper : GroupPropertyWrapperBase, IDeviceSubProperty, IGUIDeviceSubProperty
    {
        /// <summary>
        /// The wrapper directly above this one. ParentDeviceProperty and RootDeviceProperty are
        /// answered through it, so nested sub properties walk upward until some wrapper answers the
        /// root itself.
        /// </summary>
        private readonly GroupPropertyWrapperBase parent;

        public GroupSubPropertyWrapper(IDeviceSubProperty member, IDeviceGroup parentGroup, GroupPropertyWrapperBase parent)
            : base(member, parentGroup)
        {
            this.parent = parent;
        }

        public override IDeviceProperty RootDeviceProperty
        {
            get { return parent.RootDeviceProperty; }
        }

        private IDeviceSubProperty Member
        {
            get
            {
                // The constructor only accepts an IDeviceSubProperty member, so this cast restores
                // that type. Going through object lets the cast compile whatever the base
                // property's static type is.
                return ((IDeviceSubProperty)(object)base.Member);
            }
        }

        public IDevicePropertyBase ParentDeviceProperty
        {
            get { return parent; }
        }

        public IGUIDevicePropertyBase ParentGUIDeviceProperty
        {
            get
            {
                // Hard cast that throws InvalidCastException if the parent wrapper does not
                // implement IGUIDevicePropertyBase.
                return (IGUIDevicePropertyBase)ParentDeviceProperty;
            }
        }


        public IGUIDeviceProperty RootGUIDeviceProperty
        {
            get
            {
                // No runtime cast happens here; this compiles only because IDeviceProperty
                // converts implicitly to IGUIDeviceProperty.
                return this.RootDeviceProperty;
            }
        }

        public string SubPropertyCategory
        {
            // Throws if the wrapped sub property does not also implement IGUIDeviceSubProperty.
            get { return ((IGUIDeviceSubProperty)Member).SubPropertyCategory; }
        }

        /// <summary>
        /// Gets a value that indicates whether this sub property is hidden.
        /// If the parent's member is a group property behavior, that behavior decides.
        /// Otherwise the hidden value will be taken from the sub property.
        /// </summary>
        public bool Hidden
        {
            get
            {
                // The behavior receives the parent wrapper and this wrapper's unwrapped member,
                // not the wrappers' own members.
                IGroupPropertyBehavior parentProp = (object)parent.Member as IGroupPropertyBehavior;
                if (parentProp != null)
                    return parentProp.IsHidden(parent, Member);
                else
                    return ((IGUIDeviceSubProperty)Member).Hidden;
            }
        }

        public SubPropertyContext FilterContext
        {
            get { return Member.FilterContext; }
        }

    }
}
