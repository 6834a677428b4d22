namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// One entry of an enum-like property type or item list: identified by ID, ordered by Index,
    /// shown by Caption and optionally an image.
    /// </summary>
    public interface IEnumObject
    {
        string ID { get; }

        int Index { get; }

        string Caption { get; }

        /// <summary>
        /// Name of the image resource shown for this entry, or null.
        /// </summary>
        string ImageFile { get; }
    }
}
