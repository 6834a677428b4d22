/*
 * Helpers that navigate the tree of device properties and sub-properties. GetRelatedPropertyIDs
 * walks up through ParentDeviceProperty and down through SubProperties, steered by EIDRelations
 * flags, and gathers IDs into one shared set. The FindProperty methods resolve a '#'-separated
 * path. They first pick a top-level property on the beam with the given number, in a device or in
 * a group's union of properties. getSubProperty then descends one sub-property level for each
 * further segment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Devices;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public static class DevicePropertyTools
    {
        /// <summary>
        /// Flags for which relatives' IDs to gather. The PARENT_* flags only take effect together
        /// with PARENT, and CHILDREN_CHILDREN only together with CHILDREN.
        /// </summary>
        [Flags]
        public enum EIDRelations
		{
            NONE = 0,
            SELF = 0b000001,
            CHILDREN = 0b000010,
            PARENT = 0b000100,
            PARENT_PARENT = 0b001000,
            PARENT_CHILDREN = 0b010000,
            CHILDREN_CHILDREN = 0b100000,
            ALL_CHILDREN = CHILDREN | CHILDREN_CHILDREN,
            ALL_PARENT = PARENT | PARENT_PARENT,
            DEFAULT = SELF | ALL_PARENT | ALL_CHILDREN,
        }

        /// <summary>
        /// Returns a set, so each ID appears once. Tracing DEFAULT on a sub-property gives its own
        /// ID, every ancestor's ID, its children and its grandchildren. It does not give siblings,
        /// because PARENT_CHILDREN is not part of DEFAULT.
        /// </summary>
        public static IEnumerable<string> GetRelatedPropertyIDs(IDevicePropertyBase property, EIDRelations relations)
        {
            var ret = new HashSet<string>();
            GetRelatedPropertyIDs(ret, property, relations);

            return ret;
        }

        private static void GetRelatedPropertyIDs(HashSet<string> existing, IDevicePropertyBase property, EIDRelations relations)
        {
            if ((relations & EIDRelations.SELF) == EIDRelations.SELF) existing.Add(property.ID);

            var subProp = property as IDeviceSubProperty;

            // Only sub-properties have a parent, so the upward walk stops at a top-level property.
            if (subProp != null && (relations & EIDRelations.PARENT) == EIDRelations.PARENT)
            {
                var newRels = EIDRelations.SELF;
                // The parent is handed PARENT and PARENT_PARENT again, so the walk goes on through
                // each ancestor up to the top, not just to the grandparent.
                if ((relations & EIDRelations.PARENT_PARENT) == EIDRelations.PARENT_PARENT) newRels |= EIDRelations.ALL_PARENT;
                if ((relations & EIDRelations.PARENT_CHILDREN) == EIDRelations.PARENT_CHILDREN)
				{
                    // The parent gets CHILDREN, so siblings are collected. Passing PARENT_CHILDREN
                    // on as well adds the siblings of each ancestor that the walk reaches.
                    newRels |= EIDRelations.CHILDREN | EIDRelations.PARENT_CHILDREN;
                    if ((relations & EIDRelations.CHILDREN_CHILDREN) == EIDRelations.CHILDREN_CHILDREN) newRels |= EIDRelations.CHILDREN_CHILDREN;
                }

                GetRelatedPropertyIDs(existing, subProp.ParentDeviceProperty, newRels);
            }

            if ((relations & EIDRelations.CHILDREN) == EIDRelations.CHILDREN)
            {
                var newRels = EIDRelations.SELF;
                // The walk stops below grandchildren: with CHILDREN_CHILDREN each child is handed
                // CHILDREN, so its own children get SELF alone.
                if ((relations & EIDRelations.CHILDREN_CHILDREN) == EIDRelations.CHILDREN_CHILDREN) newRels |= EIDRelations.CHILDREN;

                // A child whose ID is already in the set is not visited again, so its own children
                // are not added through it either.
                foreach (var child in property.SubProperties.Where(c => !existing.Contains(c.ID)))
                {
                    GetRelatedPropertyIDs(existing, child, newRels);
                }
            }
        }

        #region Generate IDs

        /// <summary>
        /// Separates the segments of a path such as "Scale#ScaleX".
        /// </summary>
        public static readonly char PROPERTY_NAME_SPLIT_CHAR = '#';

        public static string GeneratePropertyNameID(IDeviceProperty property)
        {
            return property.PropertyName;
        }

        #endregion Generate IDs
        #region FindOptions

        [Flags]
        public enum EFindOptions
        {
            NONE = 0,
            STARTS_WITH = 0b000001
        }

        #endregion FindOptions

        /// <summary>
        /// Matching uses Equals. The result is the first match, or null.
        /// </summary>
        public static IDeviceProperty FindPropertyInDeviceGroup(IDeviceGroup deviceGroup, IDeviceProperty property)
        {
            return deviceGroup.PropertiesUnion.FirstOrDefault(c => c.Equals(property));
        }

        public static IDeviceProperty FindPropertyInDevice(IDevice device, IDeviceProperty property)
        {
            return device.Properties.FirstOrDefault(c => c.Equals(property));
        }

        /// <summary>
        /// The first segment is matched against Name, exactly first and then by prefix if
        /// STARTS_WITH is set. Later segments are matched against sub-properties' PropertyName. For
        /// example, "Scale#ScaleX" on beam 1 finds the ScaleProperty named "Scale", then its child
        /// whose PropertyName is "ScaleX".
        /// </summary>
        public static IDevicePropertyBase FindPropertyByNameID(IDeviceGroup parentGroup, uint beamNumber, string name, EFindOptions options)
        {
            var propNames = name.Split(PROPERTY_NAME_SPLIT_CHAR);
            var beamprops = parentGroup.PropertiesUnion.Where(c => c.ParentBeam.BeamNumber == beamNumber);

            var srcProp = beamprops.FirstOrDefault(c => c.Name.Equals(propNames[0]));
            if (srcProp == null && (options & EFindOptions.STARTS_WITH) == EFindOptions.STARTS_WITH) srcProp = beamprops.FirstOrDefault(c => c.Name.StartsWith(propNames[0]));

            return getSubProperty(srcProp, propNames, options);
        }

        public static IDevicePropertyBase FindPropertyByNameID(IDevice parent, uint beamNumber, string name, EFindOptions options)
        {
            var props = name.Split(PROPERTY_NAME_SPLIT_CHAR);
            // SingleOrDefault throws if more than one beam has this number. No matching beam gives
            // null.
            var srcBeam = parent.Beams.SingleOrDefault(c => c.BeamNumber == beamNumber);
            if (srcBeam != null)
            {
                var srcProp = srcBeam.Properties.FirstOrDefault(c => c.Name.Equals(props[0]));
                if (srcProp == null && (options & EFindOptions.STARTS_WITH) == EFindOptions.STARTS_WITH) srcProp = srcBeam.Properties.FirstOrDefault(c => c.Name.StartsWith(props[0]));

                return getSubProperty(srcProp, props, options);
            }
            return null;
        }

        /// <summary>
        /// The search starts at segment 1 because the caller has already resolved segment 0. A null
        /// start, or any segment that finds no child, returns null rather than the deepest match. A
        /// one-segment path returns prop unchanged.
        /// </summary>
        private static IDevicePropertyBase getSubProperty(IDevicePropertyBase prop, string[] props, EFindOptions options)
        {
            int ptr = 1;
            while (prop != null && ptr < props.Length)
            {
                var newProp = prop.SubProperties.FirstOrDefault(c => c.PropertyName.Equals(props[ptr]));
                if (newProp == null && (options & EFindOptions.STARTS_WITH) == EFindOptions.STARTS_WITH) newProp = prop.SubProperties.FirstOrDefault(c => c.PropertyName.StartsWith(props[ptr]));

                if (newProp != null)
                {
                    prop = newProp;
                    ptr++;
                }
                else return null;
            }

            return prop;
        }

        /// <summary>
        /// Unlike FindPropertyByNameID, the first segment is matched against PropertyName, and only
        /// exactly, for example "ScaleProperty#ScaleY".
        /// </summary>
        public static IDevicePropertyBase FindPropertyByPropertyName(IDeviceGroup parentGroup, uint beamNumber, string propname)
        {
            var propNames = propname.Split(PROPERTY_NAME_SPLIT_CHAR);
            var beamprops = parentGroup.PropertiesUnion.Where(c => c.ParentBeam.BeamNumber == beamNumber);

            var srcProp = beamprops.FirstOrDefault(c => c.PropertyName.Equals(propNames[0]));
            return getSubProperty(srcProp, propNames, EFindOptions.NONE);
        }

        public static IDevicePropertyBase FindPropertyByPropertyName(IDevice parent, uint beamNumber, string propname)
        {
            var propNames = propname.Split(PROPERTY_NAME_SPLIT_CHAR);
            var srcBeam = parent.Beams.SingleOrDefault(c => c.BeamNumber == beamNumber);
            if (srcBeam != null)
            {
                var srcProp = srcBeam.Properties.FirstOrDefault(c => c.PropertyName.Equals(propNames[0]));

                return getSubProperty(srcProp, propNames, EFindOptions.NONE);
            }

            return null;
        }
    }
}
