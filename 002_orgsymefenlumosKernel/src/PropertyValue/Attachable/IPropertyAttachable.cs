using System.Collections.Generic;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable
{
    /// <summary>
    /// Describes some PropertyAttachable stuff which should be avialable to everyone.
    /// </summary>
    public interface IPropertyAttachable : IGUIPropertyAttachable, ILookupable, IParameterable<AttachableParameter>
    {
        /// <summary>
        /// The realtime timestamp of this attachable.
        /// </summary>
        IRealtimeTimestamp Timestamp { get; set; }

        /// <summary>
        /// Saved tag.
        /// </summary>
        bool SavedTag { get; set; }

        /// <summary>
        /// Set this attachable in preset mode.
        /// </summary>
        /// <param name="name">Name of the parameter.</param>
        /// <param name="value">Proposed value. TypeConvertion will (attempt to) run.</param>
        /// <returns>True on success.</returns>
        bool setPresetParameter(string name, object value);

        /// <summary>
        /// Set the internal property context to serve a certain property context.
        /// </summary>
        /// <param name="ctx">The type of context to use.</param>
        void setUsingPropertyContext(PropertyContext ctx, bool onLoadOrClone);

        /// <summary>
        /// Get the configured property context.
        /// </summary>
        PropertyContext UsingPropertyContext { get; }

        /// <summary>
        /// Set this attachable to work in a certain Metadata-context.
        /// <b>This method can be invoked only once!</b>
        /// </summary>
        /// <param name="meta">The context class.</param>
        void setUsingContext(UsingContextMetadata meta);

        /// <summary>
        /// <code>True</code> if a context has been selected.
        /// </summary>
        bool IsContextSet { get; }

        /// <summary>
        /// Create a clone of this attachable.
        /// </summary>
        IPropertyAttachable clone();

        /// <summary>
        /// Get a list of all project references in this attachable.
        /// </summary>
        IEnumerable<ResourceReference> ProjectReferences { get; }

        /// <summary>
        /// Get a hint about special kernel attachable requirements.
        /// </summary>
        EProcessingRequirements KernelRequirements { get; }
    }
}
