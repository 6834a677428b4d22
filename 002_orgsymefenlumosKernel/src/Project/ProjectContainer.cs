/*
 * Holds the project items of one resource type in a locked list, raises add, remove and clear
 * events, and saves or loads the items through the owner of the parent resource. Save asks the
 * owner to turn each item into a tree node and stamps each node with a running index. Load clears
 * the list, orders the nodes by that index for newer files, then has the owner create every item,
 * fill every item, and only then announces the additions. Equality and hash code both come from
 * the parent's resource metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Project
{
	/// <summary>
	/// Provide a Container class that offers Events on change (Clear, Add, Remove Methods).
	/// </summary>
	/// <typeparam name="T">The type of this container.</typeparam>
	internal sealed class ProjectContainer<T> : IProjectContainer where T : class, IProjectItem
	{
		private static readonly ILumosLog log = LumosLogger.getInstance("org.symefen.lumos.Kernel.Project.ProjectContainer");
		public event EventHandler<ProjectContainerEventArgs<T>> ItemAdded;
		public event EventHandler<ProjectContainerEventArgs<T>> ItemRemoved;
		public event EventHandler<ProjectContainerEventArgs<T>> ContainerCleared;
		
		/// <summary>
		/// Also serves as the lock object for every read and change of the list.
		/// </summary>
		private readonly List<T> items = new List<T>();
		private readonly ProjectResource<T> parent;
		private readonly string projectId;
		private readonly string content;

		public ProjectContainer(ProjectResource<T> parent, string projectId, string content){
			this.parent = parent;
			this.projectId = projectId;
			this.content = content;
		}

		public string ProjectID {
			get {
				return projectId;
			}
		}

		public string Content {
			get {
				return content;
			}
		}

		public bool Dirty {
			get {
				lock(items){
					// True if any item is dirty, so an empty container is never dirty.
					return items.Any(c => c.Dirty);
				}
			}
		}

		public LumosResourceMetadata ResourceMetadata {
			get {
				return parent.Metadata;
			}
		}

		public int Count {
			get {
				lock(items){
					return items.Count;
				}
			}
		}

		public SynchronizedReadOnlyCollection<T> Items {
			get {
				return new SynchronizedReadOnlyCollection<T>(items, "ProjectContainer.Items");
			}
		}

		private IProjectResourceUser<T> Owner {
			get {
				return parent.Owner;
			}
		}
		
		public void Clear(bool disposeItems){
			lock(items){
				while(items.Count > 0){
					// Takes items from the end, so no later element has to shift; Remove takes the
					// same lock again, which Monitor allows for the thread that already holds it.
					var item = items[items.Count-1];
					Remove(item, disposeItems);
				}
			}
			// Raised once the lock is released, with a null item instead of one event per item, in
			// addition to the ItemRemoved events raised for each item.
			OnContainerCleared();
		}
		
		public void Add(T item){
			Add(item, true);
		}
		
		/// <summary>
		/// Passing false lets Load delay the ItemAdded event until the items have been filled.
		/// </summary>
		private void Add(T item, bool throwEvent){
			lock(items){
				items.Add(item);
			}
			if(throwEvent) OnItemAdded(item);
		}
		
		/// <summary>
		/// Returns true only if the item was in the list; the event fires outside the lock here,
		/// but inside it when called from Clear.
		/// </summary>
		public bool Remove(T item, bool disposeItem){
			var removed = false;
			lock(items){
				removed = items.Remove(item);
			}
			try {
				if(removed){
					OnItemRemoved(item);
					return true;
				}
			} finally {
				// Runs in finally, so a disposable item is disposed whenever disposeItem is set,
				// even if it was not in the list or an event handler throws.
				if(disposeItem && item is IDisposable)
					((IDisposable)item).Dispose();
			}
			return false;
		}
		
		public bool Contains(T item){
			lock(items){
				return items.Contains(item);
			}
		}

		/// <summary>
		/// Optional key for the save order; OrderBy is stable, so items with equal keys keep their
		/// list order.
		/// </summary>
		public Func<T, int> SaveLoadOrderCallback { get; set;}

		public LumosResource Save(LumosIOContext context){
			context.ActualMessage = "Saving " + this.content;
			var resource = new LumosResource(ResourceMetadata.Name, new ManagedTreeItem(parent.ManagedTreeNodeName));
			lock(items){
				var enumerator = items as IEnumerable<T>;
				if(SaveLoadOrderCallback != null)
					enumerator = enumerator.OrderBy( tu => SaveLoadOrderCallback(tu) );
				int i=0;
				foreach(var item in enumerator){
					var node = Owner.SaveItem(item, context);
					if(node == null)
						log.Warn("Saving Item {0} of Type {1} failed.", item, item.GetType());
					else {
						// The index counts only nodes that were saved: if the second of three
						// items fails, the others get 0 and 1.
						node.setValue("ZZ_SAVE_INDEX", i++);
						resource.ManagedData.AddChild(node);
					}
				}
			}
			return resource;
		}

		public void Load(LumosResource data, LumosIOContext context) {
			if(data.Type != ELumosResourceType.Managed)
				throw new ProjectLoadException("Unable to load a non managed Resource!");
			context.ActualMessage = "Loading " + this.content;
			Owner.BeforeLoad();
			Clear(true);
			var enumerator = data.ManagedData.Children as IEnumerable<ManagedTreeItem>;
			// For version 5 and older files the children keep their stored order; nodes without an
			// index sort as 0.
			if(context.ProjectFileVersion > 5)
				enumerator = enumerator.OrderBy(c => c.getValueOrDefault<int>("ZZ_SAVE_INDEX", 0));
			var loadedItems = new List<Pair<ManagedTreeItem, T>>();
			foreach(var item in enumerator){
				var loadedItem = Owner.LoadItem(item, context);
				if(loadedItem != null){
					loadedItems.Add(Pair.Create(item, loadedItem));
					// Items whose node the owner returns as null are skipped and logged.
					Add(loadedItem, false);
				}
				else
					log.Warn("Ignoring unknown Node {0} in File {1}", item.Name, ResourceMetadata.Name);
			}
			Owner.AfterLoad();
			Owner.BeforeFill();
			// Filling starts only after every item has been created and AfterLoad has run, and
			// uses the node each item was created from.
			foreach(var item in loadedItems)
				Owner.FillItem(item.Right, item.Left, context);
			Owner.AfterFill();
			// Listeners hear about the loaded items only after they have been filled.
			foreach(var item in loadedItems)
				OnItemAdded(item.Right);
		}

		public void Skip(LumosIOContext context){
			context.ActualMessage = "Loading " + this.content + " Defaults";
			Owner.Skip();
		}

		public override bool Equals(object obj) {
			// Compares metadata against any IProjectContainer, not only this generic type.
			if(obj is IProjectContainer)
				return ((IProjectContainer)obj).ResourceMetadata.Equals(ResourceMetadata);
			return false;
		}

		public override int GetHashCode() {
			return ResourceMetadata.GetHashCode();
		}

		private void OnItemAdded (T item)
		{
			if(ItemAdded != null)
				ItemAdded(this, new ProjectContainerEventArgs<T>(item));
		}

		private void OnItemRemoved (T item)
		{
			if(ItemRemoved != null)
				ItemRemoved(this, new ProjectContainerEventArgs<T>(item));
		}

		private void OnContainerCleared ()
		{
			if(ContainerCleared != null)
				ContainerCleared(this, new ProjectContainerEventArgs<T>(null));
		}
	}

	public sealed class ProjectContainerEventArgs<T> : EventArgs {
		public readonly T Item;

		public ProjectContainerEventArgs(T item){
			Item = item;
		}
	}

	public sealed class ProjectResourceEventArgs<T> : EventArgs {
		/// <summary>
		/// The item a project resource event is about.
		/// </summary>
		public readonly T Item;
		public readonly string ProjectID;
		/// <summary>
		/// Whether ProjectID refers to the current project.
		/// </summary>
		public readonly bool CurrentProject;

		public ProjectResourceEventArgs(T item, string projectId, bool currentProject){
			Item = item;
			ProjectID = projectId;
			CurrentProject = currentProject;
		}
	}
}
