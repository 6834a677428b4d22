using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable
{
    /// <summary>
    /// Provider for a single type (row) of attachables. <b>This interface must only be implemented by KERNEL plugins!</b>
    /// </summary>
    public interface IAttachableProvider
    {
        /// <summary>
        /// The names of the attachables provided by this provider.
        /// </summary>
        IEnumerable<string> AttachableTypeNames { get; }

        /// <summary>
        /// Create a new instance of an attachable.
        /// </summary>
        /// <param name="data">Data for the new instance.</param>
        IPropertyAttachable createNewInstance(AttachableMetadata data);

        /// <summary>
        /// Create a new instance of an attachable from persisted data.
        /// </summary>
        IPropertyAttachable createSavedInstance(ManagedTreeItem item, LumosIOContext context);

        /// <summary>
        /// A list of all available attachables.
        /// </summary>
        ReadOnlyCollection<AttachableMetadata> AvailableAttachables { get; }

        /// <summary>
        /// Create an adapter for an attachable to a destination property.
        /// </summary>
        /// <param name="toAdapt">The attachable to adapt.</param>
        /// <param name="destProperty">The dest property to adapt to.</param>
        IPropertyValueFilterAdapter createAdapter(IPropertyAttachable toAdapt, IDevicePropertyBase destProperty);

        /// <summary>
        /// Checks whether a set of attachables can attach to a destination property.
        /// </summary>
        /// <param name="data">Data for the attachables.</param>
        /// <param name="bag">Data holder for intermediate state in the current call.</param>
        /// <param name="destProperty">The dest property to check against.</param>
        bool canAttachTo(AttachableMetadata data, AttachableParameterBag bag, IDevicePropertyBase destProperty);

        /// <summary>
        /// Returns the runtime type that instances created for this metadata will have, so it can
        /// be checked before any instance is created.
        /// </summary>
        Type getInstanceTypeForAttachable(AttachableMetadata data);

        /// <summary>
        /// Get data about operations provided by this provider.
        /// </summary>
        /// <param name="data">The attachable to get data on.</param>
        /// <returns>Data about attachable operations.</returns>
        OperationsMetadata getOperationsData(AttachableMetadata data);
    }
}
