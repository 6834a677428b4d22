/*
 * Four blend modes combine a lower and an upper channel value by scaled multiplication,
 * subtraction, addition or absolute difference. Each generic doBlend reads the type's constant
 * MaxValue and MinValue fields by reflection, does the arithmetic through dynamic, and clamps the
 * result into that range. The byte overloads do the same against 0 and 255.
 */
using System;

namespace org.symefen.lumos.Kernel.PropertyValue.Blending
{
    public class BlendMultiply : IBlendMode
    {
        public const String NAME = "Multiply";

        public String Name => NAME;

        public T doBlend<T>(T lower, T upper) where T : struct
        {
            // Only types whose MaxValue and MinValue are literal constants, such as int or double,
            // pass the check below. Any other struct throws an exception.
            var max = typeof(T).GetField("MaxValue");
            var min = typeof(T).GetField("MinValue");
            if (max == null || !max.IsLiteral || max.IsInitOnly || min == null || !min.IsLiteral ||
                min.IsInitOnly) throw new Exception();
            // The constant values are held as dynamic so that the operators and Math calls below
            // resolve for the actual T at run time.
            dynamic Max = (T) max.GetRawConstantValue();
            dynamic Min = (T) min.GetRawConstantValue();
            return (T) Math.Min(Max, Math.Max(Min, (dynamic) lower * (dynamic) upper / Max));
        }

        public byte doBlend(byte lower, byte upper)
        {
            // Byte operands are promoted to int, so the product cannot overflow. For example, 200
            // and 128 give 25600, which is 100 after integer division by 255. An upper of 255
            // leaves lower unchanged.
            return (byte) Math.Min(255, Math.Max(0, lower * upper / 255));
        }
    }

    public class BlendSubtract : IBlendMode
    {
        public const String NAME = "Subtract";

        public String Name => NAME;

        public T doBlend<T>(T lower, T upper) where T : struct
        {
            var max = typeof(T).GetField("MaxValue");
            var min = typeof(T).GetField("MinValue");
            if (max == null || !max.IsLiteral || max.IsInitOnly || min == null || !min.IsLiteral ||
                min.IsInitOnly) throw new Exception();
            dynamic Max = (T) max.GetRawConstantValue();
            dynamic Min = (T) min.GetRawConstantValue();
            return (T) Math.Min(Max, Math.Max(Min, (dynamic) lower - (dynamic) upper));
        }

        public byte doBlend(byte lower, byte upper)
        {
            // Subtraction happens in int, so 50 minus 80 gives -30, which is clamped to 0 instead
            // of wrapping.
            return (byte) Math.Min(255, Math.Max(0, lower - upper));
        }
    }

    public class BlendAddition : IBlendMode
    {
        public const String NAME = "Addition";

        public String Name => NAME;

        public T doBlend<T>(T lower, T upper) where T : struct
        {
            var max = typeof(T).GetField("MaxValue");
            var min = typeof(T).GetField("MinValue");
            if (max == null || !max.IsLiteral || max.IsInitOnly || min == null || !min.IsLiteral ||
                min.IsInitOnly) throw new Exception();
            dynamic Max = (T) max.GetRawConstantValue();
            dynamic Min = (T) min.GetRawConstantValue();
            return (T) Math.Min(Max, Math.Max(Min, (dynamic) lower + (dynamic) upper));
        }

        public byte doBlend(byte lower, byte upper)
        {
            // Sums above 255, such as 200 plus 100, are clamped to 255.
            return (byte) Math.Min(255, Math.Max(0, lower + upper));
        }
    }

    public class BlendDifference : IBlendMode
    {
        public const String NAME = "Difference";

        public String Name => NAME;

        public T doBlend<T>(T lower, T upper) where T : struct
        {
            // The larger value minus the smaller is never negative, so no clamping is applied.
            return (T) (Math.Max((dynamic) lower, (dynamic) upper) - Math.Min((dynamic) lower, (dynamic) upper));
        }

        public byte doBlend(byte lower, byte upper)
        {
            // Picking the order keeps the result non-negative: 30 and 90 give 60 whichever is
            // lower.
            if (lower > upper) return (byte) (lower - upper);
            return (byte) (upper - lower);
        }
    }
}
