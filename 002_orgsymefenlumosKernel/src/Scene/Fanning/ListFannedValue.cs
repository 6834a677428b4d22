/*
 * Base class for the fan types: keeps an ordered list of values and hands out the first count of
 * them for '#'. The list is private, so subclasses fill it only through ClearCheckAndAdd in their
 * constructors. They override getFannedValues to shape the result and Operators, which ToString,
 * Equals and GetHashCode read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType.Converter;

namespace org.symefen.lumos.Kernel.Scene.Fanning
{
    public class ListFannedValue :  IFannedValue, IComparable
    {

	    private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ListFannedValue));


	    private readonly List<object> fannedValues = new List<object>();


        public ListFannedValue()
        {
        }

  public ListFannedValue(string op, object[] paras)
  {
      // Accepts only '#'; a null operator, or an array left with no entries after NotNull, throws
      // ArgumentException.
      if (op == null) throw new ArgumentException("Operator can not be null!", "op");
      if (LumosTools.Empty(paras) || LumosTools.Empty(LumosTools.NotNull(paras)))
          throw new ArgumentException("Paras.length must have size >= 1", "paras");
      if (op.Equals("#")) ClearCheckAndAdd(LumosTools.NotNull(paras), false);
      else throw new ArgumentException("Invalid Operator", "op");
  }

  public virtual int ValuesCount {
            get { return fannedValues.Count;}
        }

  /// <summary>
  /// Read-only view over the list, so subclasses can read the values but not change them.
  /// </summary>
  protected ReadOnlyCollection<object> FannedValues{
                  get { return fannedValues.AsReadOnly(); }
        }

        public virtual object[] ToObjectArray() {
            object[] oo = fannedValues.ToArray();
            return oo;
        }

  public virtual object[] getFannedValues(int count) {
      if (count <= 0) throw new ValueOutOfRangeException("Count is lower or equal to 0.", count);
      // Take yields fewer items than count when fewer are stored, so the result can be shorter
      // than asked.
      return FannedValues.Take(count).ToArray();
  }

  public virtual string[] Operators => new[] { "#" };

  public virtual int CompareTo(object obj) {
   
      return 0;
  }

  /// <summary>
  /// Clears before adding, so each call replaces the values; reverse serves the '&lt;' operator.
  /// </summary>
  protected void ClearCheckAndAdd(IEnumerable<object> paras, Boolean reverse){
    fannedValues.Clear();
    if(paras.NotEmpty()) {
            fannedValues.AddRange(paras);
            if (reverse) fannedValues.Reverse();
    }
   }

        public override string ToString()
        {
            // The first operator, padded with spaces, separates the values.
            return LumosTools.Implode(FannedValues, " " + Operators[0] + " ");
        }
       

       public override Boolean Equals(object obj) {
            if (obj is ListFannedValue) {
				ListFannedValue other = (ListFannedValue) obj;
				// Equal only when both sides use the same operators and hold the same number of
				// values.
				if(!LumosTools.EqualsContent(Operators,other.Operators)) return false;

                object[] thisValues = ToObjectArray();
                object[] otherValues = other.ToObjectArray();
				if(thisValues.Length != otherValues.Length) return false;
				
				List<Double> thisParsedVals = LumosTools.NotNull(thisValues.Select(c => c.TryConvertToDouble())).ToList();
    			List<Double> otherParsedVals = LumosTools.NotNull(otherValues.Select(c => c.TryConvertToDouble())).ToList();
				Boolean result;
				// If the converted lists keep every value on both sides, the numbers are compared.
				// Otherwise the raw values are compared, so one value that does not convert
				// switches the whole comparison.
				if(thisParsedVals.Count == thisValues.Length && otherParsedVals.Count == otherValues.Length) {
					result = (LumosTools.EqualsContent(thisParsedVals, otherParsedVals));
				} else {
					result = (LumosTools.EqualsContent(thisValues, otherValues));
				}
                return result;
            } else
			return false;
        }

        public override int GetHashCode() {
            // The hash combines the operators and the number of values, in line with the checks in Equals.
            return LumosTools.Implode(Operators).GetHashCode() * 31 + ToObjectArray().Length;
        }

    }
}
