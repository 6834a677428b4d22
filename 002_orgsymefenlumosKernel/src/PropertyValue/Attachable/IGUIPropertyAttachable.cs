using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable
{
    /// <summary>
    /// The part of an attachable (effect or filter) that the GUI sees: its identity and its
    /// parameters.
    /// </summary>
    public interface IGUIPropertyAttachable : ILookupable, IParameterable<AttachableParameter>
    {
        /// <summary>
        /// The unique ID of this attachable.
        /// </summary>
        string ID { get; }

        /// <summary>
        /// True if this attachable is a fanned child of another one (see ParentID).
        /// </summary>
        bool IsFannedClone { get; }

        /// <summary>
        /// The ID of the attachable this one was fanned from, or null.
        /// </summary>
        string ParentID { get; }

        /// <summary>
        /// The kind of attachable ("Effect", "Filter", "Adapter"); it selects the provider.
        /// </summary>
        string Type { get; }

        /// <summary>
        /// The name of the attachable, unique within its provider.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The group the attachable is listed in.
        /// </summary>
        string AttachableGroup { get; }
    }
}
