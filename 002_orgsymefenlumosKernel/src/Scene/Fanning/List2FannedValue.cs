/*
 * A list fan for operator '|' that hands out stored values in order and, when more fixtures are
 * asked for than values are stored, lengthens the list with LumosTools.ExtrapolateByCopy.
 */
using System;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType.Converter;

namespace org.symefen.lumos.Kernel.Scene.Fanning
{
    public class List2FannedValue : ListFannedValue
    {

        public List2FannedValue()
        {
        }

  public List2FannedValue(string op, object[] paras)
  {
      if (op == null) throw new ArgumentException("Operator can not be null!", "op");
      if (LumosTools.Empty(paras) || LumosTools.Empty(LumosTools.NotNull(paras)))
          throw new ArgumentException("Paras.length must have size >= 1", "paras");
      if (op.Equals("|")) ClearCheckAndAdd(LumosTools.NotNull(paras), false);
      else throw new ArgumentException("Invalid Operator", "op");   
            
  }


  public override string[] Operators => new[] { "|" };

  public override object[] getFannedValues(int count) {
      // Up to ValuesCount the base takes the first count values; with 3 stored values, count 2
      // gives the first two.
      if (count <= ValuesCount) return base.getFannedValues(count);
      object[] newFan = LumosTools.ExtrapolateByCopy(FannedValues, count);
      return newFan;

  }
}
}
