/*
 * Takes half of the fan from the stored values, spreads it with LumosTools.AlternateByCopy and
 * mirrors it around the centre.
 */
using System;
using System.Linq;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType.Converter;

namespace org.symefen.lumos.Kernel.Scene.Fanning
{
    public class ListMirrorFannedValue : ListFannedValue
    {

        public ListMirrorFannedValue()
        {
        }

  public ListMirrorFannedValue(string op, object[] paras)
  {
      if (op == null) throw new ArgumentException("Operator can not be null!", "op");
      if (LumosTools.Empty(paras) || LumosTools.Empty(LumosTools.NotNull(paras)))
          throw new ArgumentException("Paras.length must have size >= 1", "paras");
      if (op.Equals("##")) ClearCheckAndAdd(LumosTools.NotNull(paras), false);
      else throw new ArgumentException("Invalid Operator", "op");    
            
  }

  public override object[] getFannedValues(int count) {
      // Counts of 1 or less go straight to the base, which throws for 0 or less.
      if (count <= 1) return base.getFannedValues(count);
      int halfCount = (count + 1) / 2;
      // The half comes from the first halfCount stored values and is then mirrored: count 5 turns
      // a half h1, h2, h3 into h3, h2, h1, h2, h3.
      object[] newFan = LumosTools.AlternateByCopy(base.getFannedValues(halfCount), halfCount);
      int iRest = count - newFan.Length;
      object[] zzFanned = new object[count];
      Array.Copy(newFan, 0, zzFanned, iRest, newFan.Length);
      Array.Reverse(newFan);
      Array.Copy(newFan, zzFanned, iRest);      
      return zzFanned;  
  }

  public override string[] Operators => new[] { "##" };
}
}
