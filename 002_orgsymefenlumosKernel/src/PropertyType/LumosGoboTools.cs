namespace org.symefen.lumos.Kernel.PropertyType
{
    public static class LumosGoboTools
    {
        /// <summary>
        /// Reads a LumosGobo (as it is) or a Gobo.
        /// </summary>
        public static bool TryConvertToLumosGobo(this object value, out LumosGobo gobo)
        {
            gobo = value as LumosGobo ?? (value as Gobo);
            return gobo != null;
        }

        /// <summary>
        /// The enum entry as a gobo value, or null if it is no gobo; clone copies it first.
        /// </summary>
        public static LumosGobo ToLumosGobo(this IEnumObject value, bool clone)
        {
            LumosGobo gobo;
            if (!TryConvertToLumosGobo(value, out gobo)) return null;
            return clone ? (LumosGobo)gobo.Clone() : gobo;
        }
    }
}
