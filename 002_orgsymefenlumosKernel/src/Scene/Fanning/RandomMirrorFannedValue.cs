/*
 * Draws random values for half of the fixtures through RandomFannedValue and mirrors them, so
 * fixtures at the same distance from the centre get the same value.
 */
using System;
using System.Linq;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType.Converter;

namespace org.symefen.lumos.Kernel.Scene.Fanning
{
    public class RandomMirrorFannedValue : RandomFannedValue
    {

  public RandomMirrorFannedValue()
  {
  }

  public RandomMirrorFannedValue(string op, object[] paras)
  {
      if (op == null) throw new ArgumentException("Operator can not be null!", "op");
      if (LumosTools.Empty(paras) || LumosTools.LessThen(LumosTools.NotNull(paras),2,false))
          throw new ArgumentException("Paras.length must have size >= 2", "paras");
      if (op.Equals("??")) ClearCheckAndAdd(LumosTools.NotNull(paras), false);
      else throw new ArgumentException("Invalid Operator", "op");
            
  }

  public override string[] Operators => new[] { "??" };


  public override object[] getFannedValues(int count) {
      
      // Counts of 1 or less go straight to the base, which throws for 0 or less.
      if (count <= 1) return base.getFannedValues(count);
      // Example: count 5 draws r1, r2, r3 into slots 2–4, then the reversed copy fills slots 0–1,
      // giving r3, r2, r1, r2, r3. Count 4 gives r2, r1, r1, r2.
      object[] xxFanned = base.getFannedValues((count + 1) / 2);
      int iRest = count - xxFanned.Length;
      object[] newFan = new object[count];
      Array.Copy(xxFanned, 0, newFan, iRest, xxFanned.Length);
      Array.Reverse(xxFanned);
      Array.Copy(xxFanned, newFan, iRest);      
      return newFan;  
  }
}
}
