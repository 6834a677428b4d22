/*
 * Blend mode that keeps the larger of two values, using Math.Max through dynamic dispatch for
 * generic structs.
 */
using System;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyValue.Blending
{
    /**
     * Mixed two values by grabbing the heighest of both
     */
    public class BlendLightenOnly : IBlendMode
    {
        public const string NAME = "Lighten Only";

        public string Name { get { return NAME; } }

        public T doBlend<T> (T lower, T upper) where T : struct
        {
            // dynamic picks the Math.Max overload at runtime; a struct type without one throws at
            // runtime.
            return (T)Math.Max((dynamic)lower, (dynamic)upper);
        }

        public byte doBlend(byte lower, byte upper)
        {
            return Math.Max(lower, upper);
        }
    }
}
