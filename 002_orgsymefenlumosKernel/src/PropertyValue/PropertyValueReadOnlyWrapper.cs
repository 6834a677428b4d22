/*
 * Presents an existing property value without letting callers change it through this object.
 * Getters forward to the wrapped member, except that IsReadOnly is always true and the type and
 * GUI attachables are handed out in read-only wrappers. Every setter and every filter, output,
 * start, save and load call throws NotSupportedException. Flat, base and deep clones are wrapped
 * again, while getPropertyValue, IOutputValue.clone and IOutputValue.getPropertyValue return
 * whatever the member returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel;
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
	/// Wraps a IPropertyValue to prevent changes on this object
	/// </summary>
	public class PropertyValueReadOnlyWrapper : LumosRemoteObject, IPropertyValue
	{

		/// <summary>
		/// Not checked for null in the constructor.
		/// </summary>
		private readonly IPropertyValue member;

		/// <summary>
		/// A new exception is built on every throw, so its message carries the member's type and
		/// value as they are at that moment; building it runs the member's getters even on this
		/// failing path.
		/// </summary>
		private NotSupportedException e => new NotSupportedException(string.Format("This PropertyValue is Readonly!\nMember Type: {0}\tValue: {1}\t", member.Type, member.Value, member));

	    public PropertyValueReadOnlyWrapper(IPropertyValue member)
		{
			this.member = member;
		}

	    public IPropertyValue Member
	    {
	        get { return member; }
	    }

	    object IPropertyValue.Value
		{
			get => member.Value;
            set => throw e;
        }

	    /// <summary>
	    /// Always true, whatever the member reports.
	    /// </summary>
	    bool IGUIPropertyValue.IsReadOnly => true;

	    public bool IsDynamicValue
		{
			get => member.IsDynamicValue;
            set => throw e;
        }

	    /// <summary>
	    /// IPropertyValue and IGUIPropertyValue each declare GUIGroupHandling and
	    /// GUIFanningGroupSize, so both sets are implemented; these IPropertyValue ones throw on
	    /// set, and the IGUIPropertyValue ones further down only read.
	    /// </summary>
	    EPropertyValueGroupHandling IPropertyValue.GUIGroupHandling
		{
			get => member.GUIGroupHandling;
            set => throw e;
        }

	    int IPropertyValue.GUIFanningGroupSize
	    {
	        get => member.GUIFanningGroupSize;
	        set => throw e;
	    }

	    /// <summary>
	    /// A new read-only type wrapper is created on every read, so two reads return different
	    /// objects.
	    /// </summary>
	    IPropertyType IPropertyValue.Type => new PropertyTypeReadOnlyWrapper(member.Type);

	    bool IPropertyValue.HasValueFilter => member.HasValueFilter;

	    ReadOnlyCollection<IPropertyValueFilter> IPropertyValue.ValueFilter => member.ValueFilter;

	    HALTimestamp IPropertyValue.Timestamp
		{
			get => member.Timestamp;
            set => throw e;
        }

	    double? IPropertyValue.FadePercent
		{
			get => member.FadePercent;
            set => throw e;
        }

	    bool IPropertyValue.SavedTag
	    {
	        get => member.SavedTag;
	        set => throw e;
	    }

	    /// <summary>
	    /// Returns the member's own ID, so the wrapper and its member share one identity here.
	    /// </summary>
	    PropertyValueID IPropertyValue.getPropertyValueID()
		{
			return member.getPropertyValueID();
		}

	    /// <summary>
	    /// Copies are wrapped again, so a clone taken through this wrapper is read-only as well.
	    /// </summary>
	    IPropertyValue IPropertyValue.flatClone()
		{
			return new PropertyValueReadOnlyWrapper(member.flatClone());
		}

	    IPropertyValue IPropertyValue.baseClone()
		{
			return new PropertyValueReadOnlyWrapper(member.baseClone());
		}

	    IPropertyValue IPropertyValue.deepClone()
		{
			return new PropertyValueReadOnlyWrapper(member.deepClone());
		}

	    /// <summary>
	    /// The member's result is returned without a read-only wrapper.
	    /// </summary>
	    IPropertyValue IPropertyValue.getPropertyValue(long timeInMsAbs)
		{
			return member.getPropertyValue(timeInMsAbs);
		}
		/// <summary>
		/// Only the IPropertyValue overload forwards to the member; this class does not override
		/// Equals(object) or GetHashCode.
		/// </summary>
		bool IPropertyValue.Equals(IPropertyValue val)
		{
			return member.Equals(val);
		}

	    int IComparable<IPropertyValue>.CompareTo(IPropertyValue val)
		{
			return ((IComparable<IPropertyValue>)member).CompareTo(val);

		}

	    bool IPropertyValue.addValueFilter(IPropertyValueFilter filter)
		{
			throw e;
		}

	    bool IPropertyValue.addValueFilter(IPropertyValueFilter filter, SubPropertyContext ctx)
		{
			throw e;
		}

	    bool IPropertyValue.removeValueFilter(IPropertyValueFilter filter)
		{
			throw e;
		}

	    object IGUIPropertyValue.GUIValue => member.GUIValue;

	    EPropertyValueGroupHandling IGUIPropertyValue.GUIGroupHandling => ((IGUIPropertyValue)member).GUIGroupHandling;

	    int IGUIPropertyValue.GUIFanningGroupSize => ((IGUIPropertyValue)member).GUIFanningGroupSize;

	    IGUIPropertyType IGUIPropertyValue.GUIType => member.GUIType;

	    ReadOnlyCollection<GUIAttachableContext> IGUIPropertyValue.GUIValueAttachables
		{
			get
			{
				ReadOnlyCollection<GUIAttachableContext> r = member.GUIValueAttachables;
				// Each attachable is wrapped read-only while keeping its sub-property link, and
				// the list is rebuilt on every read.
				return r.Select(c => new GUIAttachableContext(new PropertyAttachableReadOnlyWrapper(c.Attachable), c.AttachedToSubProperty)).ToList().AsReadOnly();
			}
		}

	    long IOutputValue.ID => ((IOutputValue)member).ID;

	    HALTimestamp IOutputValue.Timestamp => ((IOutputValue)member).Timestamp;

	    IOutputValue IOutputValue.clone()
		{
			// Returned as the member clones it, without a read-only wrapper.
			return ((IOutputValue)member).clone();
		}

	    EOutputResult IOutputValue.setOutputTime(long timeInMsAbs, double delayPercent, double fadePercent, bool fadeIn, IMixerRegister register, IProcessable fader)
		{
			throw e;
		}

	    void IOutputValue.start(FadeableContext metadata, RegisterTimestamp timestamp, ulong halTimestampOffset)
		{
			throw e;
		}

	    /// <summary>
	    /// Forwards the member's property unchanged, unlike the group wrapper, which reports its
	    /// own.
	    /// </summary>
	    IDeviceProperty IOutputValue.Property => ((IOutputValue)member).Property;

	    string IOutputValue.SourceEntryID
	    {
	        get => ((IOutputValue)member).SourceEntryID;
	        set => throw e;
	    }

	    long IOutputValue.FadeTime
	    {
	        get => ((IOutputValue)member).FadeTime;
	        set => throw e;
	    }

	    long IOutputValue.FadeDownTime
	    {
	        get => ((IOutputValue)member).FadeDownTime;
	        set => throw e;
	    }

	    long? IOutputValue.FadeTime2
	    {
	        get => ((IOutputValue)member).FadeTime2;
	        set => throw e;
	    }

	    long IOutputValue.DelayTime
	    {
	        get => ((IOutputValue)member).DelayTime;
	        set => throw e;
	    }

	    long IOutputValue.DelayDownTime
	    {
	        get => ((IOutputValue)member).DelayDownTime;
	        set => throw e;
	    }

	    long? IOutputValue.DelayTime2
	    {
	        get => ((IOutputValue)member).DelayTime2;
	        set => throw e;
	    }

	    long IOutputValue.GetDelayTime()
		{
			return ((IOutputValue) member).GetDelayTime();
		}

	    long IOutputValue.GetDelayDownTime()
		{
			return ((IOutputValue) member).GetDelayDownTime();
		}

	    long IOutputValue.GetFadeTime()
		{
			return ((IOutputValue) member).GetFadeTime();
		}

	    long IOutputValue.GetFadeDownTime()
		{
			return ((IOutputValue) member).GetFadeDownTime();
		}

	    IPropertyValue IOutputValue.getPropertyValue()
		{
			return ((IOutputValue) member).getPropertyValue();
		}

	    /// <summary>
	    /// Both save and load throw, so a value seen through this wrapper can be neither written to
	    /// nor restored from a project tree.
	    /// </summary>
	    void ILumosSaveable.saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
		{
			throw e;
		}

	    void ILumosSaveable.loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
		{
			throw e;
		}

	    /// <summary>
	    /// Still reports the member's state, so changes made to the member directly show through.
	    /// </summary>
	    bool IProjectItem.Dirty => ((IProjectItem) member).Dirty;
    }
}
