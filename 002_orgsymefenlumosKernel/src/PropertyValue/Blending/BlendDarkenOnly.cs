/*
 * Blend mode that keeps the smaller of two values, using Math.Min through dynamic dispatch for
 * generic structs.
 */
using System;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyValue.Blending
{
    /**
     * Mixed two values by grabbing the lowest value of both
     */
    public class BlendDarkenOnly : IBlendMode
    {
        public const string NAME = "Darken Only";

        public string Name { get { return NAME; } }

        public T doBlend<T>(T lower, T upper) where T : struct
        {
            // dynamic picks the Math.Min overload at runtime; a struct type without one throws at
            // runtime.
            return (T)Math.Min((dynamic)lower, (dynamic)upper);
        }

        public byte doBlend(byte lower, byte upper)
        {
            return Math.Min(lower, upper);
        }
    }
}
