/*
 * Base for property types: holds the Dirty flag and the shared persistence flow, and supplies
 * defaults that subclasses override where they support more. saveToManagedTree and
 * loadFromManagedTree call the abstract hooks and clear Dirty only when a hook reports success and
 * the context asks for a reset. FilterContext combines the non-relative type descriptor with the
 * current value.
 */
using org.symefen.lumos.Kernel.Devices;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Resource;
using System;
namespace org.symefen.lumos.Kernel.PropertyType
{
	public abstract class AbstractType : LumosRemoteObject, IPropertyType
	{
		public bool Dirty { get; protected set; }
		public virtual bool RelativePossible
		{
			get { return false; }
		}
		public bool IsReadOnly
		{
			get { return false; }
		}
		public abstract object Value { get; set; }
		public virtual PropertyContext FilterContext
		{
			get
			{
				// Uses the absolute descriptor; Value must be non-null here because its runtime
				// type is read below.
				PropertyTypeDescriptor pt = getTypeDescriptor(false);

				return new PropertyContext
				{
					HasEnumValues = pt.IsEnumType,
					HasFilterBounds = pt.IsBoundedType,
					LowerBound = pt.LowerBound,
					UpperBound = pt.UpperBound,
					EnumValues = pt.EnumValues,
					Value = Value,
					ValueType = Value.GetType()
				};
			}
		}

		public abstract IPropertyType clone();
		public virtual PropertyTypeDescriptor getTypeDescriptor(bool relative)
		{
			// The relative flag is ignored here; subclasses use it to choose which bounds they
			// report.
			return new PropertyTypeDescriptor(GetType().Name, RelativePossible);
		}
		public virtual PropertyTypeDescriptor getSubTypeDescriptor(bool relative, string subName)
		{
			return null;
		}
		public abstract void mergeTypes(IPropertyType propType, bool sameDevice);
		public virtual object ConvertToValue(object value, EConvertContext context = EConvertContext.NONE)
		{
			return null;
		}
		public virtual int CompareTo(IGUIPropertyType other)
		{
			// Ordering is opt-in: types without an override throw.
			throw new NotSupportedException();
		}
		public virtual object TrimValue(object value)
		{
			return value;
		}
		public virtual void makeRelativeValue()
		{
		}

		protected abstract bool saveToManagedTreeHook(ManagedTreeItem item, LumosIOContext context);
		public void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
		{
			// Dirty stays set if the hook returns false or ResetDirty is off.
			if (saveToManagedTreeHook(item, context) && context.ResetDirty)
				Dirty = false;
		}
		protected abstract bool loadFromManagedTreeHook(ManagedTreeItem item, LumosIOContext context);

		public void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
		{
			if (loadFromManagedTreeHook(item, context) && context.ResetDirty)
				Dirty = false;
		}
	}
}
