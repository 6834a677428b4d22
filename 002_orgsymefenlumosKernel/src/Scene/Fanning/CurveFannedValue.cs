/*
 * Produces mirrored fanned values: the base class's linear fan is computed over half of the
 * positions and reflected around the middle. The constructor accepts only the two operators listed
 * in Operators.
 */
using System;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;

namespace org.symefen.lumos.Kernel.Scene.Fanning
{
    public sealed class CurveFannedValue : LinearFannedValue
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(CurveFannedValue));

        public CurveFannedValue() : base() { }

        public CurveFannedValue(string op, object[] paras) : base()
        {
            if (op == null)
            {
                throw new ArgumentException("Operator can not be null!", "op");
            }

            // Rejects a null or empty parameter array, and one with fewer than two entries as
            // counted by these helpers.
            if (LumosTools.Empty(paras) || LumosTools.LessThen(LumosTools.NotNull<object>(paras), 2, false))
            {
                throw new ArgumentException("Paras.length must be >= 2!", "paras");
            }

            // Both operators pass the same parameters and differ only in the flag given to
            // ClearCheckAndAdd.
            if (op.Equals("<>"))
            {
                ClearCheckAndAdd(LumosTools.NotNull<object>(paras), false);
            }
            else if (op.Equals("><"))
            {
                ClearCheckAndAdd(LumosTools.NotNull<object>(paras), true);
            }
            else
            {
                throw new ArgumentException("Invalid Operator: " + op, "op");
            }
        }

        public override object[] getFannedValues(int count)
        {
            if (!(count > 0)) throw new ValueOutOfRangeException("Count is lower or equal to 0.", count);
            object[] results = new object[count];
            // Rounds half upward so the middle is covered: count 5 asks the base for 3 values
            // a,b,c and gives a,b,c,b,a, while count 4 asks for 2 and gives a,b,b,a.
            object[] values = base.getFannedValues(((count + 1) / 2));
            for (int i = 0; i < values.Length; i++)
            {
                // Writes each value at position i and at its mirror; for an odd count the middle
                // slot gets the same value twice.
                results[i] = results[count - 1 - i] = values[i];
            }
            return results; ;
        }

        public override string[] Operators
        {
            get { return new string[] { "<>", "><" }; }
        }
    }
}
