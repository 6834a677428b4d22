/*
 * Builds half of the fan through List2FannedValue and mirrors it around the centre, so a count
 * beyond the stored values still extends by copying before mirroring.
 */
using System;
using System.Linq;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType.Converter;

namespace org.symefen.lumos.Kernel.Scene.Fanning
{
    public class List2MirrorFannedValue : List2FannedValue
    {

        public List2MirrorFannedValue()
        {
        }

  public List2MirrorFannedValue(string op, object[] paras)
  {
      if (op == null) throw new ArgumentException("Operator can not be null!", "op");
      if (LumosTools.Empty(paras) || LumosTools.Empty(LumosTools.NotNull(paras)))
          throw new ArgumentException("Paras.length must have size >= 1", "paras");
      if (op.Equals("||")) ClearCheckAndAdd(LumosTools.NotNull(paras), false);
      else throw new ArgumentException("Invalid Operator", "op");   
            
  }

  public override string[] Operators => new[] { "||" };


  public override object[] getFannedValues(int count) {
      
      if (count <= 1) return base.getFannedValues(count);
      // Example: count 5 takes a, b, c into slots 2–4, then the reversed copy fills slots 0–1,
      // giving c, b, a, b, c. Count 4 gives b, a, a, b.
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
