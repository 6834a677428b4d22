/*
 * Presents one device property across a device group as a single IDeviceProperty. Reads either
 * delegate to Member when the group has exactly one device, pick the group property with the
 * highest TypePriority, or combine all GroupProperties: all must agree for flags, the mixer mode
 * must be the same for every member, and metadata and GUI types are merged. Values handed out are
 * wrapped in GroupPropertyValueWrapper so they refer back to the group and this wrapper. Writes
 * through the wrapper (setCurrentValue, the MixerMode and IsGlobal setters) throw
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class GroupPropertyWrapper : GroupPropertyWrapperBase, IDeviceProperty, IGUIDeviceProperty
    {
        public GroupPropertyWrapper(IDeviceProperty member, IDeviceGroup parentGroup) : base(member, parentGroup)
        {
        }


        /// <summary>
        /// Hides the base Member with a typed view; the cast assumes the wrapped member is an
        /// IDeviceProperty.
        /// </summary>
        private new IDeviceProperty Member
        {
            get { return (IDeviceProperty) base.Member; }
        }

        public override IDeviceProperty RootDeviceProperty
        {
            get { return this; }
        }

        int IDeviceProperty.TypePriority
        {
            get { return Member.TypePriority; }
        }

        EMixerMode IDeviceProperty.MixerMode
        {
            get
            {
                // Two members both reporting the same mode return that mode; differing modes or an
                // empty group give NONE.
                List<EMixerMode> modes = GroupProperties.Cast<IDeviceProperty>().Select(c => c.MixerMode).ToList();
                if (modes.Count > 0 && modes.Same()) return modes[0];
                return EMixerMode.NONE;
            }
            set { throw new InvalidOperationException(); }
        }

        bool IDeviceProperty.CanHideBeam
        {
            // LINQ All is true on an empty sequence, so an empty group reports that it can hide
            // the beam; the same holds for the other All-based members below.
            get { return GroupProperties.Cast<IDeviceProperty>().All(c => c.CanHideBeam); }
        }

        bool IDeviceProperty.IsHideValue(IPropertyValue value)
        {
            return GroupProperties.Cast<IDeviceProperty>().All(c => c.IsHideValue(value));
        }

        bool IDeviceProperty.AutoprepareEnabled
        {
            get { return GroupProperties.Cast<IDeviceProperty>().All(c => c.AutoprepareEnabled); }
        }

        public bool IsGlobal
        {
            get { return GroupProperties.Cast<IDeviceProperty>().All(c => c.IsGlobal); }
            set { throw new InvalidOperationException(); }
        }

        public HALDevicePropertyMetadata HALMetadata
        {
            get
            {
                // Null metadata from members is dropped before counting.
                var metadata = GroupProperties.Cast<IDeviceProperty>().Select(c => ((IGUIDeviceProperty) c).HALMetadata)
                    .NotNull().ToList();
                switch (metadata.Count)
                {
                    case 0:
                        return null;
                    case 1:
                        return metadata[0];
                    default:
                        // With two or more entries, a new parent metadata built with -1 for every
                        // constructor argument holds the members' metadata as children.
                        HALDevicePropertyMetadata ret =
                            new HALDevicePropertyMetadata(-1, -1, -1, -1);
                        ret.AddChildMetadata(metadata);
                        return ret;
                }
            }
        }

        IPropertyType IDeviceProperty.getTypeInstance()
        {
            // With a single device the wrapped member answers directly; otherwise the member with
            // the highest TypePriority decides.
            if (ParentGroup.Devices.Count == 1)
            {
                IPropertyType ret = Member.getTypeInstance();
                return ret;
            }
            else
            {
                // OrderByDescending is stable, so on equal priorities the first in GroupProperties
                // order wins; this path needs at least one group property, because FirstOrDefault
                // otherwise yields null.
                IDeviceProperty highestPriorityProperty =
                    GroupProperties.Cast<IDeviceProperty>().OrderByDescending(c => c.TypePriority).FirstOrDefault();
                IPropertyType ret = highestPriorityProperty.getTypeInstance();
                return ret;
            }
        }

        PropertyContext IDeviceProperty.FilterContext
        {
            get { return ((IDeviceProperty) this).getTypeInstance().FilterContext; }
        }

        /// <summary>
        /// Same selection as getTypeInstance, but the result is wrapped so it refers to the group
        /// and to this wrapper.
        /// </summary>
        IPropertyValue IDeviceProperty.getValueInstance()
        {
            if (ParentGroup.Devices.Count == 1)
            {
                IPropertyValue ret = Member.getValueInstance();
                return new GroupPropertyValueWrapper(ret, ParentGroup, this);
            }
            else
            {
                IDeviceProperty highestPriorityProperty =
                    GroupProperties.Cast<IDeviceProperty>().OrderByDescending(c => c.TypePriority).FirstOrDefault();
                IPropertyValue ret = highestPriorityProperty.getValueInstance();
                return new GroupPropertyValueWrapper(ret, ParentGroup, this);
            }
        }

        IPropertyValue IDeviceProperty.getValueInstance(object value)
        {
            if (ParentGroup.Devices.Count == 1)
            {
                IPropertyValue ret = Member.getValueInstance(value);
                return new GroupPropertyValueWrapper(ret, ParentGroup, this);
            }
            else
            {
                IDeviceProperty highestPriorityProperty =
                    GroupProperties.Cast<IDeviceProperty>().OrderByDescending(c => c.TypePriority).FirstOrDefault();
                IPropertyValue ret = highestPriorityProperty.getValueInstance(value);
                return new GroupPropertyValueWrapper(ret, ParentGroup, this);
            }
        }

        /// <summary>
        /// Taken from Member alone, not combined across the group and not wrapped.
        /// </summary>
        public IPropertyValue CurrentValue
        {
            get { return Member.CurrentValue; }
        }

        void IDeviceProperty.setCurrentValue(HALHandleContext ctx)
        {
            // Group values cannot be set through the wrapper.
            throw new InvalidOperationException();
        }

        DevicePropertyID IDeviceProperty.getDevicePropertyID()
        {
            // Uses the group's ID where a plain property uses its device's ID.
            return new DevicePropertyID(ID, ((IGUIDeviceOrGroup) ParentGroup).ID);
        }

        IGUIPropertyValue IGUIDeviceProperty.CurrentGUIValue
        {
            get { return CurrentValue; }
        }

        IGUIPropertyType IGUIDeviceProperty.MergedGUIPropertyType
        {
            get
            {
                // With several devices the first member's type is the start, and each further
                // member's type is merged into it; an empty group gives null.
                if (ParentGroup.Devices.Count == 1) return ((IGUIDeviceProperty) Member).MergedGUIPropertyType;
                IPropertyType ret = null;
                foreach (IDeviceProperty c in GroupProperties.Cast<IDeviceProperty>())
                {
                    if (ret == null) ret = (IPropertyType) ((IGUIDeviceProperty) c).MergedGUIPropertyType;
                    else ret.mergeTypes((IPropertyType) ((IGUIDeviceProperty) c).MergedGUIPropertyType, false);
                }
                return ret;
            }
        }

        object IGUIDeviceProperty.CurrentOutputValue
        {
            get
            {
                // Same rule as getTypeInstance: a single device answers directly, otherwise the
                // member with the highest TypePriority does.
                if (ParentGroup.Devices.Count == 1)
                {
                    object ret = ((IGUIDeviceProperty) Member).CurrentOutputValue;
                    return ret;
                }
                else
                {
                    IDeviceProperty p =
                        GroupProperties.Cast<IDeviceProperty>().OrderByDescending(c => c.TypePriority).FirstOrDefault();
                    return ((IGUIDeviceProperty) p).CurrentOutputValue;
                }
            }
        }

        public IEnumerable<ResourceReference> ProjectReferences
        {
            // Only the wrapped member's references are reported, not those of the other group
            // members.
            get { return Member.ProjectReferences; }
        }

        public override string ToString()
        {
            // Prefixed with "GPW: " to tell the wrapper apart from the wrapped property in text
            // output.
            return "GPW: " + Member.ToString();
        }
    }
}
