namespace org.symefen.lumos.Kernel.PropertyValue.Attachable
{
    /// <summary>
    /// Names of the groups the attachables are listed in.
    /// </summary>
    public static class AttachableConstants
    {
        public const string EFFECT_TYPE_DISPLAYNAME = "Effect";
        public const string MATRIX_EFFECT_TYPE_DISPLAYNAME = "Matrix Effect";
        public const string RADIX_EFFECT_TYPE_DISPLAYNAME = "Radix Effect";
    }
}
