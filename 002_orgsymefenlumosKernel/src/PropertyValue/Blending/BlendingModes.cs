/*
 * Two blend modes combine a lower and an upper value: one averages them, the other mirrors their
 * sum back below the maximum. Each has a byte overload with fixed 0..255 bounds and a generic one
 * that reads the bounds from the type's constant MinValue and MaxValue fields by reflection,
 * throwing when the type has none.
 */
using System;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyValue.Blending {

    /// <summary>
    /// Average of both values
    /// </summary>
    public class BlendAverage : IBlendMode {
        /// <summary>The Naming for this BlendMode</summary>
        public const string NAME = "Average";

        /// <see cref="IBlendMode.Name"/>
        public string Name => NAME;
        
        /// <see cref="IBlendMode.doBlend{T}"/>
        public T doBlend<T>(T lower, T upper) where T : struct {
            var type = typeof(T);
            var maxfld = type.GetField("MaxValue");
            var minfld = type.GetField("MinValue");
            // Both fields must be compile-time constants, as on int or double; otherwise control
            // reaches the throw below.
            if (maxfld != null && maxfld.IsLiteral && !maxfld.IsInitOnly && minfld != null && minfld.IsLiteral && !minfld.IsInitOnly) {
                var max = (T)maxfld.GetRawConstantValue();
                var min = (T)minfld.GetRawConstantValue();
                // dynamic picks the arithmetic from the runtime type, so integer types divide with
                // truncation; the result is then clamped into min..max.
                return (T) Math.Min((dynamic) max, Math.Max((dynamic) min, ((dynamic) lower + (dynamic) upper) / 2));
            }
            throw new Exception();
        }

        /// <see cref="IBlendMode.doBlend"/>
        public byte doBlend(byte lower, byte upper) {
            // The sum is computed in int, so 200 and 100 give 300 / 2 = 150 with no byte
            // wraparound.
            return (byte) Math.Min( 255, Math.Max(0, (lower + upper) / 2));
        }
    }

    /// <summary>
    /// The negation of both values
    /// </summary>
    public class BlendNegation : IBlendMode {
        /// <summary>The Naming for this BlendMode</summary>
        public const string NAME = "Negation";

        /// <see cref="IBlendMode.Name"/>
        public string Name => NAME;
        
        /// <see cref="IBlendMode.doBlend{T}"/>
        public T doBlend<T>(T lower, T upper) where T : struct {
            var type = typeof(T);
            var maxfld = type.GetField("MaxValue");
            var minfld = type.GetField("MinValue");
            if (maxfld != null && maxfld.IsLiteral && !maxfld.IsInitOnly && minfld != null && minfld.IsLiteral && !minfld.IsInitOnly) {
                var max = (T)maxfld.GetRawConstantValue();
                var min = (T)minfld.GetRawConstantValue();
                // Same rule as the byte overload below, with the type's own maximum in place of
                // 255.
                return (T) ((dynamic) max - Math.Abs((dynamic) max - (dynamic) lower - (dynamic) upper));
            }
            throw new Exception();
        }

        /// <see cref="IBlendMode.doBlend"/>
        public byte doBlend(byte lower, byte upper) {
            // A sum up to 255 is returned unchanged and a larger one is mirrored: 200 and 100 give
            // 255 - 45 = 210.
            return (byte)(255 - Math.Abs(255 - lower - upper));
        }
    }
}
