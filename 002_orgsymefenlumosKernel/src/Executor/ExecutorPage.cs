/*
 * Groups executors into an ordered page that can be addressed by ID, and pairs the page with its
 * own cloned page configuration, which holds Name, ColumnCount and most of the parameters.
 * Membership changes run under a lock on the executor list, raise ExecutorAdded or
 * ExecutorRemoved, and set Dirty. Changes to the list and to the configuration are both forwarded
 * as PropertyChanged. Parameter access asks the configuration first and falls back to the page's
 * own PageNumber. Saving writes the ID, the page-only parameters, one "Executor" child per member
 * and then the configuration. Loading resolves those IDs through ExecutorManager, so the executors
 * must already be known there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.DefaultConfiguration;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Settings;
using LumosLIB.Kernel;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Tools.Saving;
using LumosLIB.Tools.I18n;
using LumosLIB.Tools.Collections;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Executor
{
	public class ExecutorPage : LumosRemoteObject, IExecutorPage, IGUIExecutorPage, IExecutorPageDefaultableParameter, ILookupable
	{
		private static readonly ILumosLog log = LumosLogger.getInstance<ExecutorPage>();
		private readonly String _id;
		private readonly IExecutorPageConfiguration _configuration;
		private readonly PropertyChangedEvent _configuration_PropertyChangedHandler;
		private readonly ChangeEventList<IExecutor> _executorList;
		private uint _pageNumber = 0;

		public event EventHandler ExecutorAdded;
		public event EventHandler ExecutorRemoved;

		/// <summary>
		/// The change handler is attached before the default name is set, so that assignment is
		/// forwarded and leaves the new page Dirty. PageNumber is still 0 at that point, so an
		/// unnamed page is called "0".
		/// </summary>
		public ExecutorPage(String Id)
		{
            _id = Id;
			// Entries are keyed by their executor's ID, and every change to the list is passed on
			// through OnExecutorsChanged.
			_executorList = new ChangeEventList<IExecutor>("Executors", OnExecutorsChanged, (c => c.Item.ID));
			_configuration_PropertyChangedHandler = _configuration_PropertyChanged;
			_configuration = (IExecutorPageConfiguration) SettingsManager.getInstance().GetClonedProjectParameterable("ExecutorPage");
			_configuration.PropertyChanged += _configuration_PropertyChangedHandler;
			if (String.IsNullOrEmpty(_configuration.Name))
				_configuration.Name = PageNumber.ToString();
		}

		public ExecutorPage(String Id, IExecutor executor) : this(Id, executor.ToEnumerable())
		{
		}

		public ExecutorPage(String Id, IEnumerable<IExecutor> executors) : this(Id)
		{
			addExecutor(executors);
		}

		private void OnExecutorsChanged(ChangeEventList<IExecutor> source, CollectionPropertyChangedEventArgs args)
		{
			OnPropertyChanged(args);
		}

		public uint PageNumber
		{
			get { return _pageNumber; }
			set
			{
				_pageNumber = value;
				OnPropertyChanged(new PropertyChangedEventArgs("PageNumber", value));
			}
		}

		/// <summary>
		/// Returns a snapshot taken under the lock, so later adds, removes or moves do not show up
		/// in a collection that was already returned.
		/// </summary>
		public ReadOnlyCollection<IExecutor> Exectors
		{
			get
			{
				lock (_executorList)
				{
					return _executorList.ToList().AsReadOnly();
				}
			}
		}

		public bool containsExecutor(IExecutor executor)
		{
			lock (_executorList)
			{
				return _executorList.Contains(executor);
			}
		}

		/// <summary>
		/// A member that is already on the page is rejected with false, without an event or a
		/// change to Dirty.
		/// </summary>
		public bool addExecutor(IExecutor executor)
		{
			lock (_executorList)
			{
				if (_executorList.Contains(executor))
					return false;
				_executorList.Add(executor);
				ExecutorAdded?.Invoke(this, EventArgs.Empty);
				Dirty = true;
				return true;
			}
		}

		/// <summary>
		/// Executors already on the page are filtered out first. The rest are added in one call,
		/// and ExecutorAdded fires once for the whole batch, not once per executor.
		/// </summary>
		public bool addExecutor(IEnumerable<IExecutor> executors)
		{
			lock (_executorList)
			{
				List<IExecutor> addExecutors = executors.Where(e => !_executorList.Contains(e)).ToList();
				if (addExecutors.Count > 0)
				{
					_executorList.AddRange(addExecutors);
					ExecutorAdded?.Invoke(this, EventArgs.Empty);
					Dirty = true;
					return true;
				}
				return false;
			}
		}

		public bool removeExecutor(IExecutor executor)
		{
			lock (_executorList)
			{
				if (_executorList.Remove(executor))
				{
					ExecutorRemoved?.Invoke(this, EventArgs.Empty);
					Dirty = true;
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Only executors that are currently members are removed. ExecutorRemoved fires once for
		/// the batch, and the method returns false if none matched.
		/// </summary>
		public bool removeExecutor(IEnumerable<IExecutor> executors)
		{
			lock (_executorList)
			{
				List<IExecutor> removeExecutors = executors.Where(e => _executorList.Contains(e)).ToList();
				if (removeExecutors.Count > 0)
				{
					_executorList.RemoveRange(removeExecutors);
					ExecutorRemoved?.Invoke(this, EventArgs.Empty);
					Dirty = true;
					return true;
				}
				return false;
			}
		}

		public IExecutor this[String executorID]
		{
			get
			{
				lock (_executorList)
				{
					return _executorList.Where(e => e.ID.Equals(executorID)).FirstOrDefault();
				}
			}
		}

		/// <summary>
		/// A null executor is ignored. An index that is negative or past the end is moved to the
		/// end, so with 3 executors a destIndex of 7 becomes 3.
		/// </summary>
		public void moveExecutor(IExecutor executor, int destIndex)
		{
			lock (_executorList)
			{
				if (executor != null)
				{
					if (destIndex < 0 || destIndex > _executorList.Count)
						destIndex = _executorList.Count;

					_executorList.Move(destIndex, executor);
					Dirty = true;
				}
			}
		}

		/// <summary>
		/// The lock is re-entrant, so the nested locks in the indexer and in the other overload do
		/// not deadlock. An unknown ID resolves to null and nothing moves.
		/// </summary>
		public void moveExecutor(String executorId, int destIndex)
		{
			lock (_executorList)
			{
				moveExecutor(this[executorId], destIndex);
			}
		}

		/// <summary>
		/// Resolves the path segments from pointer onward. With {"Executor","E2"} and pointer 0 it
		/// returns the executor with ID "E2" or null. {"Executor"} alone returns all executors, no
		/// remaining segments return the page, and anything else returns null.
		/// </summary>
		public object lookupExecutorPage(String[] parts, int pointer)
		{
			if (parts.Length == pointer)
				return this;
			if (parts[pointer].EqualsIgnoreCase("Executor", true))
			{
				if (parts.Length == pointer + 1)
					return this.GUIExecutors;
				return this.GUIExecutors.Where(c => c.ID.Equals(parts[pointer + 1])).FirstOrDefault();
			}
			return null;
		}

		public string Name
		{
			get { return _configuration.Name; }
			set { _configuration.Name = value; }
		}

		public int ColumnCount
		{
			get { return _configuration.ColumnCount; }
			set { _configuration.ColumnCount = value; }
		}

		public string ID { get { return _id; } }

		public ReadOnlyCollection<IGUIExecutor> GUIExecutors
		{
			get
			{
				return Exectors.Cast<IGUIExecutor>().ToList().AsReadOnly();
			}
		}

		protected override void DisposeHook(bool disposing)
		{
			base.DisposeHook(disposing);
			if (Disposed != null)
				Disposed.Invoke(this, EventArgs.Empty);
		}

		public event PropertyChangedEvent PropertyChanged;
		public event EventHandler Disposed;

		public string FQN
		{
			get
			{
				return "/ExecutorPage/" + ID;
			}
		}

		/// <summary>
		/// The configuration's parameters, plus PageNumber, which the page stores itself.
		/// </summary>
		public List<ExecutorPageParameter> Parameters
        {
			get
			{
				List<ExecutorPageParameter> parameters = _configuration.Parameters.Cast<ExecutorPageParameter>().ToList();
				parameters.Add(new ExecutorPageParameter("PageNumber", ExecutorPageParameter.PAGE_NUMBER, typeof(uint)));
				return parameters;
			}
		}

		/// <summary>
		/// PageNumber is checked only when the configuration returns null for the parameter.
		/// </summary>
		public object getParameter(ExecutorPageParameter parameter)
        {
			object returnvalue = _configuration.getParameter(parameter);
			if (returnvalue == null)
			{
				if (object.Equals(parameter.Name, "PageNumber"))
					return PageNumber;
			}
			return returnvalue;
		}

		/// <summary>
		/// The page tries PageNumber only when the configuration reports no change. A
		/// ParameterChanged event is raised whenever the result is true.
		/// </summary>
		public bool setParameter(ExecutorPageParameter parameter, object value)
		{
			bool dirty = _configuration.setParameter(parameter, value);
			if (!dirty)
			{
				if (object.Equals(parameter.Name, "PageNumber"))
				{
					if (dirty = PageNumber != (uint)value)
						PageNumber = (uint)value;
				}
			}
			if (dirty)
				OnPropertyChanged(new ParameterChangedEventArgs("Parameter", parameter, value));
			return dirty;
		}

		public bool testParameter(ExecutorPageParameter parameter, object value)
		{
			bool dirty = _configuration.testParameter(parameter, value);
			return dirty;
		}

		public bool Dirty { get; protected set; }

		/// <summary>
		/// Except removes the configuration's own parameters, so only the page-level ones
		/// (PageNumber) are written here, and the configuration writes the rest itself. Unlike the
		/// configuration, this method reads context without a null check.
		/// </summary>
		public void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
		{
			item.setValue<string>("ID", ID);
			item.AddChildren(ParameterStoreUtil.SaveParameters(this.Parameters.Except(_configuration.Parameters.Cast<ExecutorPageParameter>()), p => getParameter(p)));
			foreach (IExecutor executor in this.Exectors)
			{
				ManagedTreeItem executorItem = new ManagedTreeItem("Executor");
				executorItem.setValue<string>("ExecutorID", executor.ID);
				item.AddChild(executorItem);
			}
			_configuration.saveToManagedTree(item, context);
			if (context.ResetDirty)
				Dirty = false;
		}

		/// <summary>
		/// Page parameters are applied first, and unknown names are only logged. An "Executor"
		/// child without an ExecutorID, or with an ID that ExecutorManager does not know, aborts
		/// the load with ItemLoadException. The configuration is loaded last.
		/// </summary>
		public void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
		{
			ParameterStoreUtil.LoadParameters(item.Children, (s, o) => {
				ExecutorPageParameter p = this.WithName(s, false);
				if (p != null)
					setParameter(p, o);
				else
					log.Debug("Unable to load Parameter \"{0}\" as Parameter was not found.", s);
			});
			foreach (ManagedTreeItem childItem in item.Children)
			{
				switch (childItem.Name)
				{
					case "Executor":
						if (!childItem.hasValue<String>("ExecutorID"))
							throw ItemLoadException.UnableToLoadIn("ExecutorID", "Executor", "ExecutorPage");
						IExecutor ex = ExecutorManager.getInstance().GetExecutorByID(childItem.getValue<String>("ExecutorID"));
						if (ex == null)
							throw new ItemLoadException(Translatable._("An Executor with the ID {0} doesn't exist", childItem.getValue<String>("ExecutorID")));
						// addExecutor skips duplicates, so an ID that is listed twice ends up on
						// the page once.
						this.addExecutor(ex);
						break;
				}
			}
			_configuration.loadFromManagedTree(item, context);
			if (context.ResetDirty)
				Dirty = false;
		}

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
		{
            Dirty = true;
			if (PropertyChanged != null)
				PropertyChanged(this, e);
		}

		/// <summary>
		/// Forwards configuration changes, such as Name or ColumnCount, so that page listeners see
		/// them and the page itself becomes Dirty.
		/// </summary>
		private void _configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnPropertyChanged(e);
		}
	}
}
