/*
 * Read-only view of another property type. Reads, descriptors, conversion and comparison are
 * forwarded to the wrapped member, while setting Value, merging, cloning, saving and loading throw
 * the shared NotSupportedException. IsReadOnly always reports true and Dirty mirrors the member.
 * Members are implemented explicitly, so they are reachable only through the interfaces.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Resource;
using System;
namespace org.symefen.lumos.Kernel.PropertyType
{
	public class PropertyTypeReadOnlyWrapper : LumosRemoteObject, IPropertyType
	{
		/// <summary>
		/// One exception instance is created once and rethrown by every blocked operation.
		/// </summary>
		private static readonly NotSupportedException e = new NotSupportedException("This PropertyType is Readonly!");
		private readonly IPropertyType member;

		public PropertyTypeReadOnlyWrapper(IPropertyType member)
		{
			this.member = member;
		}

		object IPropertyType.Value
		{
			get { return member.Value; }
			set { throw e; }
		}

		bool IPropertyType.IsReadOnly
		{
			get { return true; }
		}

		void IPropertyType.mergeTypes(IPropertyType propType, bool sameDevice)
		{
			throw e;
		}

		IPropertyType IPropertyType.clone()
		{
			throw e;
		}
		object IPropertyType.ConvertToValue(object value, EConvertContext context)
		{
			return member.ConvertToValue(value, context);
		}
		object IPropertyType.TrimValue(object value)
		{
			return member.TrimValue(value);
		}
		/// <summary>
		/// Not blocked: the call is passed to the wrapped member itself.
		/// </summary>
		void IPropertyType.makeRelativeValue()
		{
			member.makeRelativeValue();
		}
		object IGUIPropertyType.Value
		{
			get { return ((IGUIPropertyType)member).Value; }
		}

		bool IPropertyType.RelativePossible
		{
			get { return member.RelativePossible; }
		}

		PropertyContext IPropertyType.FilterContext
		{
			get { return member.FilterContext; }
		}

		int IComparable<IGUIPropertyType>.CompareTo(IGUIPropertyType val)
		{
			// Comparison uses the member's own CompareTo, so the member's rules for unsupported
			// types apply.
			return ((IComparable<IGUIPropertyType>)member).CompareTo(val);
		}

		PropertyTypeDescriptor IGUIPropertyType.getTypeDescriptor(bool relative)
		{
			return member.getTypeDescriptor(relative);
		}

		PropertyTypeDescriptor IGUIPropertyType.getSubTypeDescriptor(bool relative, string subName)
		{
			return member.getSubTypeDescriptor(relative, subName);
		}

		bool IProjectItem.Dirty
		{
			// Dirty is read from the member, which must also be an IProjectItem for the cast to
			// succeed.
			get { return ((IProjectItem)member).Dirty; }
		}

		void ILumosSaveable.saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
		{
			throw e;
		}

		void ILumosSaveable.loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
		{
			throw e;
		}
	}
}
