/*
 * Property type for a Matrix value whose size is the only bound. MatrixValue never stays null: a
 * null assignment is replaced by an empty matrix of the stored size, and Rows and Columns read
 * from the held matrix, falling back to the _rows and _columns fields only while none is held.
 * Merging resizes the matrix to the union or overlap of both sizes, and clone passes the same
 * Matrix object to the new instance.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Resource;
using System;

namespace org.symefen.lumos.Kernel.PropertyType
{
	public class MatrixType : AbstractType, IBoundedPropertyType, IPropertyType, IGUIPropertyType, IComparable<IGUIPropertyType>, ILumosSaveable
	{
		private Matrix value;
		private int _rows;
		private int _columns;

		public MatrixType(int rows, int columns)
		{
			// The size fields are stored first so they are available as the fallback size.
			Columns = columns;
			Rows = rows;

			Matrix temp = Matrix.FromBounds(rows, columns);
			temp.Empty = true;
			MatrixValue = temp;
		}

		public int Rows
		{
			get { return MatrixValue != null ? MatrixValue.Rows : _rows; }
			private set { _rows = value; }
		}

		public int Columns
		{
			get { return MatrixValue != null ? MatrixValue.Columns : _columns; }
			private set { _columns = value; }
		}

		public override object Value
		{
			get { return MatrixValue; }
			set
			{
				if (value is Matrix)
				{
					Matrix temp = (Matrix)value;
					MatrixValue = temp;
				}
				else
					throw new WrongValueTypeException("Value is no Matrix Value", value);
			}
		}

		public Matrix MatrixValue
		{
			get
			{
				return value;
			}
			set
			{
				this.value = value;
				if (this.value == null)
				{
					// this.value is null here, so Rows and Columns return the stored fields.
					this.value = Matrix.FromBounds(Rows, Columns);
					this.value.Empty = true;
				}
			}
		}

		public override PropertyTypeDescriptor getTypeDescriptor(bool relative)
		{
			var type = base.getTypeDescriptor(relative);
			type.IsBoundedType = true;

			type.CanBeEmpty = CanBeEmpty;
			type.CheckBounds = CheckBounds;

			type.UpperBound = relative && RelativePossible ? RelativeUpperBound : UpperBound;
			type.LowerBound = relative && RelativePossible ? RelativeLowerBound : LowerBound;

			return type;
		}

		public override void mergeTypes(IPropertyType propType, bool sameDevice)
		{
			if (propType != null)
			{
				if (propType is MatrixType)
				{
					MatrixType type = (MatrixType)propType;

					int maxRow, maxColumn;

					// A 3x4 matrix merged with a 5x2 one becomes 5x4 under TypeUnion and 3x2
					// otherwise.
					if (HALSettings.TypeUnion)
					{
						maxColumn = Columns = Math.Max(Columns, type.Columns);
						maxRow = Rows = Math.Max(Rows, type.Rows);
					}
					else
					{
						maxColumn = Columns = Math.Min(Columns, type.Columns);
						maxRow = Rows = Math.Min(Rows, type.Rows);
					}

					if (MatrixValue == null)
					{
						MatrixValue = Matrix.FromBounds(maxRow, maxColumn);
						MatrixValue.Empty = true;
					}
					else
					{
						// Content is carried over into the resized matrix, which stays empty only
						// when both merged matrices are empty.
						MatrixValue = Matrix.FromMatrix(maxRow, maxColumn, MatrixValue);
						MatrixValue.Empty &= type.MatrixValue.Empty;
					}
				}
				else
					throw new WrongValueTypeException("Can't merge a " + propType.ToString() + " with a MatrixType!");
			}
		}
		protected override bool saveToManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
		{
			item.setValue<Matrix>("Value", MatrixValue);
			return true;
		}
		protected override bool loadFromManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
		{
			if (item.hasValue<Matrix>("Value")) MatrixValue = item.getValue<Matrix>("Value");
			return true;
		}

		public override IPropertyType clone()
		{
			// The clone ends up holding this instance's Matrix object, so its size follows that
			// matrix rather than the stored fields.
			var t = new MatrixType(_rows, _columns);
			t.MatrixValue = MatrixValue;
			return t;
		}

		public bool CheckBounds
		{
			// Bounds are not checked; UpperBound is a fresh matrix of the current size and
			// LowerBound is null.
			get { return false; }
		}

		public object UpperBound
		{
			get { return Matrix.FromBounds(Rows, Columns); }
		}

		public object LowerBound
		{
			get { return null; }
		}

		public object RelativeUpperBound
		{
			get { return UpperBound; }
		}

		public object RelativeLowerBound
		{
			get { return LowerBound; }
		}

		public bool CanBeEmpty
		{
			get { return false; }
		}
	}
}
