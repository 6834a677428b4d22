namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// The kind of a data resource (FileDatasourceConstants gives its folders). Several names stand
    /// for the same kind.
    /// </summary>
    public enum EResourceDataType {
        /// <summary>
        /// Device definition files.
        /// </summary>
        DDF,
        DEVICE = DDF,
        LIGHT = DDF,
        /// <summary>
        /// Images of devices (textures of the DDFs).
        /// </summary>
        DEVICE_IMAGES,
        DEVICE_IMAGE = DEVICE_IMAGES,
        /// <summary>
        /// Icons.
        /// </summary>
        ICONS,
        ICO = ICONS,
        /// <summary>
        /// Images (e.g. gobos, bitmaps).
        /// </summary>
        Image,
        IMAGE = Image,
        IMG = Image,
        Picture = Image,
        VISUAL_RESOURCE = Image,
        /// <summary>
        /// Images rendered by the kernel (effect and filter previews).
        /// </summary>
        LumosImageR,
        GOBO,
        AUDIO,
        UniverseConfigDocument,
        DeskLampXMLDocument,
        /// <summary>
        /// Any file, the name is its path.
        /// </summary>
        FileBytestream
    }
}
