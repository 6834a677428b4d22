/*
 * Keeps one ProjectContainer<T> per project ID for a single managed resource. Operations go either
 * to the container of the project manager's current project or to an explicitly named project.
 * getNewProjectContainer creates containers and subscribes to their add, remove and clear events.
 * These are re-raised with the project ID and a flag telling whether that project is current. The
 * dictionary is the shared state, and most accesses lock on it. When no container matches,
 * operations do nothing, return null, or yield an empty sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel.Project;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Project {
  class ProjectResource<T> : IProjectResource<T> where T : class, IProjectItem {
    
    #region Fields
    public readonly IProjectResourceUser<T> Owner;
    private readonly LumosResourceMetadata metadata;
    public readonly string ManagedTreeNodeName;
    private readonly string contentDescription;
    /// <summary>
    /// Keyed by project ID, with at most one container per ID.
    /// </summary>
    private readonly Dictionary<String, ProjectContainer<T>> projectContainers = new Dictionary<string, ProjectContainer<T>>(); 
    #endregion

    #region Constructor
    /// <summary>
    /// Only MANAGED resource metadata is accepted; any other type throws ArgumentException before
    /// any field is set.
    /// </summary>
    public ProjectResource(LumosResourceMetadata metadata, string managedTreeNodeName, IProjectResourceUser<T> owner, string contentDescription) {
      if (metadata.Type != ELumosResourceType.MANAGED) throw new ArgumentException("Unable to handle a non managed Resource!");
      this.metadata = metadata;
      Owner = owner;
      ManagedTreeNodeName = managedTreeNodeName;
      this.contentDescription = contentDescription;
    } 
    #endregion

    #region Properties
    public LumosResourceMetadata Metadata {
      get { return metadata; }
    }
    /// <summary>
    /// Null when the manager has no current project ID or no container is registered for it.
    /// </summary>
    private ProjectContainer<T> CurrentProject {
      get { return this[ProjectManager.getInstance().CurrentProjectID]; }
    }
    /// <summary>
    /// A null projectId returns null instead of reaching ContainsKey. The lock is re-entrant for
    /// the same thread, so methods already holding it can use this indexer.
    /// </summary>
    private ProjectContainer<T> this[String projectId] {
      get {
        lock (projectContainers) {
          if (projectId != null && projectContainers.ContainsKey(projectId)) return projectContainers[projectId];
        }
        return null;
      }
    }
    #endregion

    /// <summary>
    /// Removes the given ProjectContainer from this resource
    /// </summary>
    /// <param name="projectId">ProjectID to remove</param>
    public Boolean RemoveProjectContainer(String projectId, Boolean disposeItems) {
      // The container is removed from the map before being cleared. Its event handlers stay
      // attached, so events raised by Clear are still forwarded. An unknown ID returns false.
      lock (projectContainers) {
        if (projectContainers.ContainsKey(projectId)) {
          ProjectContainer<T> c = projectContainers[projectId];
          projectContainers.Remove(projectId);
          c.Clear(disposeItems);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Gets a new ProjectContianer for the specified project and associates it with this resource.
    /// A resource can only have exactly one ProjectContianer per ID.
    /// </summary>
    /// <param name="projectId">ProjectID the caller wants to get a ProjectContinaer for</param>
    /// <returns>A newly associated ProjectContianer.</returns>
    /// <exception cref="AlreadyRegisteredException">If there already exists a ProjectContainer for the given ProjectID.</exception>
    public IProjectContainer getNewProjectContainer(String projectId) {
      lock (projectContainers) {
        // A second request for the same ID throws instead of replacing the existing container.
        if (projectContainers.ContainsKey(projectId)) throw new AlreadyRegisteredException();

        // New containers inherit the current SaveLoadOrderCallback; later changes reach them
        // through the property setter.
        var resContainer = projectContainers[projectId] = new ProjectContainer<T>(this, projectId, contentDescription){SaveLoadOrderCallback = SaveLoadOrderCallback};
        resContainer.ItemAdded += ProjectContainer_ItemAdded;
        resContainer.ItemRemoved += ProjectContainer_ItemRemoved;
        resContainer.ContainerCleared += ProjectContainer_ContainerCleared;

        return resContainer;
      }
    }

    private void ProjectContainer_ContainerCleared(object sender, ProjectContainerEventArgs<T> e) {
      var container = (ProjectContainer<T>)sender;
      var args = FromContainerArgs(container, e);
      OnContainerCleared(args);
    }

    private void ProjectContainer_ItemRemoved(object sender, ProjectContainerEventArgs<T> e) {
      var container = (ProjectContainer<T>)sender;
      var args = FromContainerArgs(container, e);
      OnItemRemoved(args);
    }

    private void ProjectContainer_ItemAdded(object sender, ProjectContainerEventArgs<T> e) {
      var container = (ProjectContainer<T>)sender;
      var args = FromContainerArgs(container, e);
      OnItemAdded(args);
    }

    /// <summary>
    /// Whether the project is current is checked at the moment the event fires. Example: a
    /// container for "A" raising while "B" is current yields false.
    /// </summary>
    private static ProjectResourceEventArgs<T> FromContainerArgs(ProjectContainer<T> container, ProjectContainerEventArgs<T> args) {
      return new ProjectResourceEventArgs<T>(args.Item, container.ProjectID,
                                                            container.ProjectID.Equals(
                                                              ProjectManager.getInstance().
                                                                CurrentProjectID));
    }

    protected virtual void OnContainerCleared(ProjectResourceEventArgs<T> args) {
      if (ContainerCleared != null) ContainerCleared(this, args);
    }

    protected virtual void OnItemRemoved(ProjectResourceEventArgs<T> args) {
      if (ItemRemoved != null) ItemRemoved(this, args);
    }

    protected virtual void OnItemAdded(ProjectResourceEventArgs<T> args) {
      if (ItemAdded != null) ItemAdded(this, args);
    }


    /// <summary>
    /// Affects only the current project's container and disposes its items; without a current
    /// container nothing happens.
    /// </summary>
    public void Clear() {
      var currentProject = CurrentProject;
      if (currentProject != null) currentProject.Clear(true);
    }

    /// <summary>
    /// With no container for the current project, the item is dropped without notice.
    /// </summary>
    public void Add(T item)  {
      var currentProject = CurrentProject;
      if (currentProject != null)
        currentProject.Add(item);
    }

    /// <summary>
    /// Adds an item to the given project container.
    /// </summary>
    /// <param name="item">Item to be added</param>
    /// <param name="projectId">Project id of the already registered project container.</param>
    public void Add(T item, String projectId) {
      lock (projectContainers) {
        if (projectContainers.ContainsKey(projectId))
          this[projectId].Add(item);
      }
    }

    /// <summary>
    /// Returns null when there is no current container; the container removal is called with true
    /// as its second argument.
    /// </summary>
    public Boolean? Remove(T item) {
      var currentProject = CurrentProject;
      if (currentProject != null)
        return currentProject.Remove(item, true);
      return null;
    }

    /// <summary>
    /// Removes an item to the given project container.
    /// </summary>
    /// <param name="item">Item to be removed</param>
    /// <param name="projectId">Project id of the already registered project container.</param>
    /// <returns>null, if the project id is not known</returns>
    public Boolean? Remove(T item, String projectId) {
      lock (projectContainers) {
        if (projectContainers.ContainsKey(projectId))
          return this[projectId].Remove(item, true);
      }
      return null;
    }

    public Boolean? Contains(T item) {
      var currentProject = CurrentProject;
      if (currentProject != null)
        return currentProject.Contains(item);
      return null;
    }

    public Boolean? Contains(T item, String projectId) {
      lock (projectContainers) {
        if (projectContainers.ContainsKey(projectId))
          return this[projectId].Contains(item);
      }
      return null;
    }

    public event EventHandler<ProjectResourceEventArgs<T>> ItemAdded;
    public event EventHandler<ProjectResourceEventArgs<T>> ItemRemoved;
    public event EventHandler<ProjectResourceEventArgs<T>> ContainerCleared;

    public IEnumerable<T> Items {
      get { return getItems(ProjectManager.getInstance().CurrentProjectID); }
    }

    /// <summary>
    /// Only the lookup is locked; the returned sequence is enumerated outside the lock.
    /// </summary>
    public IEnumerable<T> getItems(string projectId) {
      lock (projectContainers) {
        if (projectId != null && projectContainers.ContainsKey(projectId))
          return this[projectId].Items;
        return Enumerable.Empty<T>();
      }
    }

    private Func<T, int> _callback;
    /// <summary>
    /// Setting pushes the callback to every existing container under the lock; the getter reads it
    /// without locking.
    /// </summary>
    public Func<T, int> SaveLoadOrderCallback {
      get { return _callback; }
      set {
        lock (projectContainers) {
          _callback = value;
          projectContainers.Values.ForEach(p => p.SaveLoadOrderCallback = value);
        }
      }
    }

    /// <summary>
    /// Enumerates the current project's items through Items, or nothing if no container matches.
    /// </summary>
    public IEnumerator<T> GetEnumerator() {
      return Items.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }
  }
}
