using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// A project resource provider. Easiest way to manage project resources in domain-specific managers.
    /// </summary>
    public interface IProjectResource<T> : IProjectResource, IEnumerable<T> where T : class, IProjectItem
    {
        /// <summary>
        /// Dispatched when an item has been added.
        /// </summary>
        event EventHandler<ProjectResourceEventArgs<T>> ItemAdded;

        /// <summary>
        /// Dispatched when an item has been removed.
        /// </summary>
        event EventHandler<ProjectResourceEventArgs<T>> ItemRemoved;

        /// <summary>
        /// Dispatched when a container has been cleared.
        /// </summary>
        event EventHandler<ProjectResourceEventArgs<T>> ContainerCleared;

        /// <summary>
        /// Add an item to the resource. This operation only succeeds if <b>getItems()</b> returns a non-null value. The implementation is allowed to use the project ID
        /// of the item to determine which container to dispatch the item to.
        /// </summary>
        void Add(T item);

        /// <summary>
        /// Add an item to the resource. This operation only succeeds if <b>getItems()</b> returns a non-null value.
        /// </summary>
        void Add(T item, string projectId);

        /// <summary>
        /// Remove an item from the resource. This operation returns <b>false</b> if no container exists and <b>null</b> if no items has been removed.
        /// </summary>
        bool? Remove(T item);

        /// <summary>
        /// Remove an item from the resource. This operation returns <b>false</b> if no container exists and <b>null</b> if no items has been removed.
        /// </summary>
        bool? Remove(T item, string projectId);

        /// <summary>
        /// Checks if an item exists in the current container.
        /// </summary>
        bool? Contains(T item);

        /// <summary>
        /// Checks if an item exists in any container.
        /// </summary>
        bool? Contains(T item, string projectId);

        /// <summary>
        /// Get a reference to all items stored in the current container.
        /// </summary>
        IEnumerable<T> Items { get; }

        /// <summary>
        /// Get a reference to all items stored in any container.
        /// </summary>
        IEnumerable<T> getItems(string projectId);

        /// <summary>
        /// Set the callback which determines the save and load order of this resource.
        /// </summary>
        Func<T, int> SaveLoadOrderCallback { get; set; }
    }
}
