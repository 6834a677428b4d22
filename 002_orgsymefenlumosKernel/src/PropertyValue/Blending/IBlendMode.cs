using LumosLIB.Attributes;

namespace org.symefen.lumos.Kernel.PropertyValue.Blending
{
    /// <summary>
    /// Blend-Modes allow the alteration of the resulting blend energy depending on the used values.
    /// The currently implemented blend modes are working the same way photoshops and gimps blend
    /// modes do.
    /// </summary>
    [AssemblyScanInterface]
    public interface IBlendMode
    {
        /// <summary>
        /// The display name under which the mode is offered.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The generic overload for any value type; lower is the underlying value and upper is the
        /// one laid over it.
        /// </summary>
        T doBlend<T>(T lower, T upper) where T: struct;
        /// <summary>
        /// A byte overload for channel values in the range 0 to 255.
        /// </summary>
        byte doBlend(byte lower, byte upper);
    }
}
