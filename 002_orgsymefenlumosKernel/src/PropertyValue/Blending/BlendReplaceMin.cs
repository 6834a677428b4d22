using System;

namespace org.symefen.lumos.Kernel.PropertyValue.Blending {
    /// <summary>
    /// Ignores every minimum value on upper and uses the lower value instead
    /// </summary>
    public class BlendReplaceMin : IBlendMode {
        /// <summary>The Naming for this BlendMode</summary>
        public const string NAME = "Replace Min";
        /// <see cref="IBlendMode.Name"/>
        public string Name => NAME;
        /// <see cref="IBlendMode.doBlend{T}"/>
        public T doBlend<T>(T lower, T upper) where T : struct {
            var type = typeof(T);
            var fld = type.GetField("MinValue");
            if(fld != null && fld.IsLiteral && !fld.IsInitOnly) {
                // Only literal constants such as a primitive's MinValue pass the check above; any
                // other struct type falls through to the throw.
                var min = (T) fld.GetRawConstantValue();
                return Equals(lower, min) ? upper : lower;
            }
            throw new Exception();
        }
        /// <see cref="IBlendMode.doBlend"/>
        public byte doBlend(byte lower, byte upper) {
            // For a byte the minimum is 0, so a zero lower value is replaced by upper.
            return lower == 0 ? upper : lower;
        }
    }
}
