/*
 * Wraps one device-level property value so it can be presented as a value of a group property.
 * Nearly every read, write and call is forwarded to the wrapped member, but the property reported
 * is the group property given at construction. Operations that yield another property value,
 * namely the clones and getPropertyValue, wrap their result again with the same group and group
 * property, so copies keep that identity. The value ID is rebuilt from the group property's ID and
 * the member's value ID. Equality and hashing go by the member alone.
 */
using System;
using System.Collections.ObjectModel;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.PropertyValue.Filter;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Fade;

namespace org.symefen.lumos.Kernel.PropertyValue
{
	/// <summary>
	/// A wrapper for group properties where the propertyValue is on the device level
	/// this class acts as a demuxer where every action
	/// will be executed on all group members.
	/// </summary>
	public class GroupPropertyValueWrapper : LumosRemoteObject, IPropertyValue
	{

		/// <summary>
		/// Never null, because the constructor throws ArgumentNullException for a null value.
		/// </summary>
		private readonly IPropertyValue member;
		/// <summary>
		/// Stored unchecked and handed unchanged to every rewrapped copy.
		/// </summary>
		public IDeviceGroup ParentGroup { get; }
		/// <summary>
		/// Used as the reported Property and for the ID, so it must be non-null before
		/// getPropertyValueID is called.
		/// </summary>
		private readonly GroupPropertyWrapper property;

		public GroupPropertyValueWrapper(IPropertyValue value, IDeviceGroup parentGroup, GroupPropertyWrapper property)
		{
		    member = value ?? throw new ArgumentNullException(nameof(value));
		    ParentGroup = parentGroup;
		    this.property = property;
		}

	    public IPropertyValue Member
	    {
	        get { return member; }
	    }

	    /// <summary>
	    /// Setting the value writes straight into the member, so the member itself changes.
	    /// </summary>
	    object IPropertyValue.Value
		{
			get => member.Value;
            set => member.Value = value;
        }

	    IPropertyType IPropertyValue.Type => member.Type;

	    bool IPropertyValue.HasValueFilter => member.HasValueFilter;

	    ReadOnlyCollection<IPropertyValueFilter> IPropertyValue.ValueFilter => member.ValueFilter;

	    public HALTimestamp Timestamp
		{
			get => member.Timestamp;
            set => member.Timestamp = value;
        }

	    double? IPropertyValue.FadePercent
		{
			get => member.FadePercent;
            set => member.FadePercent = value;
        }

	    bool IGUIPropertyValue.IsReadOnly => member.IsReadOnly;

	    public bool IsDynamicValue
		{
			get => member.IsDynamicValue;
            set => member.IsDynamicValue = value;
        }

	    /// <summary>
	    /// The member's value ID is kept but the property part is replaced with the group
	    /// property's ID, so one member value reached through different group properties yields
	    /// different IDs.
	    /// </summary>
	    PropertyValueID IPropertyValue.getPropertyValueID()
		{
			PropertyValueID r = member.getPropertyValueID();
			return new PropertyValueID(Property.getDevicePropertyID(), r.ValueID);
		}

	    /// <summary>
	    /// All three clone kinds clone the member at the matching depth and wrap the copy with the
	    /// same group and group property.
	    /// </summary>
	    IPropertyValue IPropertyValue.flatClone()
		{
			IPropertyValue c = member.flatClone();
			return new GroupPropertyValueWrapper(c, ParentGroup, property);

		}

	    IPropertyValue IPropertyValue.baseClone()
		{
			IPropertyValue c = member.baseClone();
			return new GroupPropertyValueWrapper(c, ParentGroup, property);
		}

	    IPropertyValue IPropertyValue.deepClone()
		{
			IPropertyValue c = member.deepClone();
			return new GroupPropertyValueWrapper(c, ParentGroup, property);
		}

	    /// <summary>
	    /// The member's value at that absolute time is rewrapped; a null result from the member
	    /// would make the constructor throw ArgumentNullException.
	    /// </summary>
	    IPropertyValue IPropertyValue.getPropertyValue(long timeInMsAbs)
		{
			IPropertyValue t = member.getPropertyValue(timeInMsAbs);
			return new GroupPropertyValueWrapper(t, ParentGroup, property);

		}

	    /// <summary>
	    /// val is passed to the member unchanged, so if val is another wrapper, the member compares
	    /// against that wrapper rather than its inner value.
	    /// </summary>
	    int IComparable<IPropertyValue>.CompareTo(IPropertyValue val)
		{
			return ((IComparable<IPropertyValue>)member).CompareTo(val);
		}

	    /// <summary>
	    /// Filters are added to the member itself, so they also apply wherever the member is used
	    /// without this wrapper.
	    /// </summary>
	    bool IPropertyValue.addValueFilter(IPropertyValueFilter filter)
		{
			return member.addValueFilter(filter);
		}

	    bool IPropertyValue.addValueFilter(IPropertyValueFilter filter, SubPropertyContext ctx)
		{
			return member.addValueFilter(filter, ctx);
		}

	    bool IPropertyValue.removeValueFilter(IPropertyValueFilter filter)
		{
			return member.removeValueFilter(filter);
		}

	    bool IPropertyValue.SavedTag
	    {
	        get => member.SavedTag;
	        set => member.SavedTag = value;
	    }

	    object IGUIPropertyValue.GUIValue => member.GUIValue;

	    public EPropertyValueGroupHandling GUIGroupHandling
		{
			get => member.GUIGroupHandling;
            set => member.GUIGroupHandling = value;
        }

	    public int GUIFanningGroupSize
	    {
	        get => member.GUIFanningGroupSize;
	        set => member.GUIFanningGroupSize = value;
	    }

	    IGUIPropertyType IGUIPropertyValue.GUIType => member.GUIType;

	    ReadOnlyCollection<GUIAttachableContext> IGUIPropertyValue.GUIValueAttachables => member.GUIValueAttachables;

	    long IOutputValue.ID => ((IOutputValue)member).ID;

	    /// <summary>
	    /// Output timing and start run on the wrapped member with the arguments unchanged.
	    /// </summary>
	    EOutputResult IOutputValue.setOutputTime(long timeInMsAbs, double delayPercent, double fadePercent, bool fadeIn, IMixerRegister register, IProcessable fader)
		{
			return ((IOutputValue)member).setOutputTime(timeInMsAbs, delayPercent, fadePercent, fadeIn, register, fader);
		}

	    void IOutputValue.start(FadeableContext context, RegisterTimestamp timestamp, ulong halTimestampOffset)
		{
			((IOutputValue)member).start(context, timestamp, halTimestampOffset);
		}

	    string IOutputValue.SourceEntryID
	    {
	        get => ((IOutputValue)member).SourceEntryID;
	        set => ((IOutputValue)member).SourceEntryID = value;
	    }

	    /// <summary>
	    /// Fade and delay settings read and write the member's own fields, so changing them through
	    /// the wrapper changes the member.
	    /// </summary>
	    long IOutputValue.FadeTime
	    {
	        get => ((IOutputValue)member).FadeTime;
	        set => ((IOutputValue)member).FadeTime = value;
	    }

	    long IOutputValue.FadeDownTime
	    {
	        get => ((IOutputValue)member).FadeDownTime;
	        set => ((IOutputValue)member).FadeDownTime = value;
	    }

	    long? IOutputValue.FadeTime2
	    {
	        get => ((IOutputValue)member).FadeTime2;
	        set => ((IOutputValue)member).FadeTime2 = value;
	    }

	    long IOutputValue.DelayTime
	    {
	        get => ((IOutputValue)member).DelayTime;
	        set => ((IOutputValue)member).DelayTime = value;
	    }

	    long IOutputValue.DelayDownTime
	    {
	        get => ((IOutputValue)member).DelayDownTime;
	        set => ((IOutputValue)member).DelayDownTime = value;
	    }

	    long? IOutputValue.DelayTime2
	    {
	        get => ((IOutputValue)member).DelayTime2;
	        set => ((IOutputValue)member).DelayTime2 = value;
	    }

	    long IOutputValue.GetDelayTime()
		{
			return ((IOutputValue)member).GetDelayTime();
		}

	    long IOutputValue.GetDelayDownTime()
		{
			return ((IOutputValue)member).GetDelayDownTime();
		}

	    long IOutputValue.GetFadeTime()
		{
			return ((IOutputValue)member).GetFadeTime();
		}

	    long IOutputValue.GetFadeDownTime()
		{
			return ((IOutputValue)member).GetFadeDownTime();
		}

	    IOutputValue IOutputValue.clone()
		{
			// Like the other copies, this clone is wrapped again so it keeps reporting the
			// group property and group.
			IOutputValue c = ((IOutputValue)member).clone();
			// A null clone fails the type test and is returned as null instead of reaching the
			// constructor's null check.
			return c is IPropertyValue v ? new GroupPropertyValueWrapper(v, ParentGroup, property) : c;
		}

	    /// <summary>
	    /// Reports the group property rather than the member's own property.
	    /// </summary>
	    public IDeviceProperty Property => property;

	    IPropertyValue IOutputValue.getPropertyValue()
		{
			IPropertyValue c = ((IOutputValue)member).getPropertyValue();
			// Rewrapped like the clones; a null from the member throws ArgumentNullException in
			// the constructor.
			return new GroupPropertyValueWrapper(c, ParentGroup, property);
		}

	    bool IProjectItem.Dirty => ((IProjectItem)member).Dirty;

	    /// <summary>
	    /// Saving and loading go straight to the member, so the group and the group property are
	    /// not written to or read from the tree.
	    /// </summary>
	    void ILumosSaveable.saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
		{
			((ILumosSaveable)member).saveToManagedTree(item, context);
		}

	    void ILumosSaveable.loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
		{
			((ILumosSaveable)member).loadFromManagedTree(item, context);
		}

	    /// <summary>
	    /// Unlike Equals(object), this overload passes a wrapper argument to the member as is,
	    /// without unwrapping it first.
	    /// </summary>
	    public bool Equals(IPropertyValue val)
		{
			return member.Equals(val);
		}

	    public override bool Equals(object obj)
		{
            // Another wrapper is compared through its member, so two wrappers of the same member
            // count as equal even when their groups or group properties differ.
            if(obj is GroupPropertyValueWrapper)
            {
                GroupPropertyValueWrapper wrap = (GroupPropertyValueWrapper)obj;
                return member.Equals(wrap.member);
            }
            else
            {
                return member.Equals(obj);
            }
            
			
		}

	    public override int GetHashCode()
		{
			// Hashes only the member, matching Equals(object), so all wrappers of one member hash
			// alike.
			return member.GetHashCode();
		}


	    public override string ToString()
		{
			return member.ToString();
		}

	}
}
