/*
 * Keeps the project's timecodes in a singleton manager that creates, finds, numbers and removes
 * them, and raises change events when timecodes are added or removed. Initialization registers two
 * naming lookups, a message producer and a console menu before starting the manager base. Loading
 * reads an index resource that lists each timecode's ID and file, fills new timecodes from those
 * files when present, and then repairs unset and duplicated numbers. Saving writes one resource
 * per timecode and then the index. Adding, removing and renumbering lock the list, while lookups,
 * enumeration, close and save do not.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Settings;
using org.symefen.lumos.Kernel.Timecode.Audio;
using org.symefen.lumos.Kernel.Timecode.Tracks;

namespace org.symefen.lumos.Kernel.Timecode
{
	public sealed class TimecodeManager : AbstractManagerAndService, ITimecodeManager, ILumosManager, IManager, IMessageProducer, ILumosProjectManager, IConsoleMenuProvider
	{
		/// <summary>
		/// Created once when the type initializes; getInstance always hands back this same object.
		/// </summary>
		private static readonly TimecodeManager _instance = new TimecodeManager();

		public static TimecodeManager getInstance()
		{
			return TimecodeManager._instance;
		}

        public event LumosMessageEvent OnTrackChanged;

        public event LumosMessageEvent OnTimecodeChanged;

        /// <summary>
        /// Also used as the lock object by add, remove and number validation.
        /// </summary>
        private List<ITimecode> _timecodes = new List<ITimecode>();

        public IEnumerable<ITimecode> Timecodes
        {
            get
            {
                // The list is copied before wrapping, so callers hold a snapshot that later adds
                // or removes do not change.
                return this._timecodes.ToList().AsReadOnly();
            }
        }

        public ReadOnlyCollection<IGUITimecode> GUITimecodes
        {
            get
            {
                // Cast throws InvalidCastException when enumerated if a stored timecode does not
                // implement IGUITimecode.
                return this._timecodes.Cast<IGUITimecode>().ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Any track type other than the three handled yields null, so callers must check the
        /// result.
        /// </summary>
        internal ITrack createTrackByTrackType(string id, ETrackType type)
        {
            switch (type)
            {
                case ETrackType.AudioTrack:
                    return new AudioTrack(id);
                case ETrackType.CuelistTrack:
                    return new CuelistTrack(id);
                case ETrackType.ExecutorTrack:
                    return new ExecutorTrack(id);
                default:
                    return null;
            }
        }

		public ITimecode GetTimecodeByID(string timecodeId)
		{
			// Returns the first timecode whose ID matches, or null; a null timecodeId throws,
			// because Equals is called on it.
			return this._timecodes.FirstOrDefault((ITimecode c) => timecodeId.Equals(c.ID));
		}

		public bool removeTimecode(ITimecode timecode)
		{
			lock (this._timecodes)
			{
                // The removal event is raised only when the timecode was actually in the list, and
                // it runs while the lock is still held.
                bool result = this._timecodes.Remove(timecode);
                if (result)
                    OnTimecodeRemoved(timecode);
                return result;
			}
		}

		public ITimecode createNewTimecode()
		{
			// Number 0 marks the timecode as unnumbered until it is set below.
			ITimecode timecode = new Timecode(Guid.NewGuid().ToString(), 0U);
			if (this.Timecodes.Any<ITimecode>())
			{
				// The new number is one above the highest in use, so gaps are never refilled:
				// numbers {1, 2, 5} give 6.
				timecode.Number = (from c in UsedTimecodeNumbers()
					select c).Max() + 1U;
			}
			else
			{
				timecode.Number = 1U;
			}
			// NextName is given every existing name and the new timecode's own name to derive a
			// name from.
			timecode.Name = LumosTools.NextName(from c in this.Timecodes
				select c.Name, timecode.Name);
			if (this.addTimecode(timecode))
			{
                log.Debug("Created new Timecode {0}, Number: {1}, Name: {2}", timecode.ID, timecode.Number, timecode.Name);
			}
			// The timecode is returned whether or not addTimecode accepted it.
			return timecode;
		}

		public bool IsTimecodeNumberUnique(uint number)
		{
			// An empty list makes every number unique.
			return !this._timecodes.Any((ITimecode c) => c.Number == number);
		}

		public HashSet<uint> UsedTimecodeNumbers()
		{
			return (from c in this._timecodes
				select c.Number).ToHashSet<uint>();
		}

		public ITimecode GetTimecodeByNumber(uint number)
		{
			return this._timecodes.FirstOrDefault((ITimecode c) => c.Number == number);
		}

		private bool addTimecode(ITimecode timecode)
		{
			lock (this._timecodes)
			{
				// A timecode already present, as judged by Contains, is not added twice and raises
				// no event.
				if (!this._timecodes.Contains(timecode))
				{
					this._timecodes.Add(timecode);
                    OnTimecodeAdded(timecode);
					return true;
				}
			}
            return false;
		}

		void IManager.initialize()
		{
            // Naming mappings and the producer are registered before initializeManager runs.
            NamingManager.getInstance().registerMapping("TimecodeManager", new LumosNamingLookup(this.lookupTimecodeManager));
            NamingManager.getInstance().registerMapping("Timecode", new LumosNamingLookup(this.lookupTimecode));
            MessageManager.getInstance().registerMessageProducer(this);
            KernelRunManager.getInstance().registerConsoleMenuProvider(this, false);
            initializeManager();
		}

		void IManager.shutdown()
		{
            // A producer that is not registered is ignored, so the naming mappings below are still
            // removed.
            shutdownManager();
			try
			{
                MessageManager.getInstance().deregisterMessageProducer(this);
			}
			catch (NotRegisteredException)
			{
			}
            NamingManager.getInstance().deregisterMapping("TimecodeManager");
            NamingManager.getInstance().deregisterMapping("Timecode");
		}

		bool IManager.IsInitialized
		{
			get
			{
				return base.IsInitialized;
			}
		}

		ReadOnlyCollection<Type> IManager.ManagerDependencies
		{
			get
			{
				// A new list is built on every read.
				List<Type> list = new List<Type>();
                list.Add(typeof(ResourceManager));
                list.Add(typeof(NamingManager));
                list.Add(typeof(MessageManager));
                list.Add(typeof(ProjectManager));
                list.Add(typeof(SceneListManager));
                list.Add(typeof(ExecutorManager));
                list.Add(typeof(SettingsManager));
				return list.AsReadOnly();
			}
		}

		string IMessageProducer.ProducerID
		{
			get
			{
				return ((IManager)this).ManagerName;
			}
		}

		private object lookupTimecodeManager(string[] parts, int pointer)
		{
			return this;
		}

		private object lookupTimecode(string[] parts, int pointer)
		{
			// pointer indexes the next path part to resolve; when the parts are used up, all
			// timecodes are returned.
			if (parts.Length == pointer)
			{
				return this.GUITimecodes;
			}
			// parts[pointer] is taken as a timecode ID; with parts {"abc"} and pointer 0, timecode
			// "abc" is asked to resolve from index 1. An unknown ID gives null.
			ITimecode timecode = this.GetTimecodeByID(parts[pointer]);
			if (timecode != null)
			{
				return timecode.lookupTimecode(parts, pointer + 1);
			}
			return null;
		}

        private void OnTrackAdded(ITrack track)
        {
            // The track is registered before listeners are told, so handlers see it already
            // registered.
            track.registerTrack();
            if (OnTrackChanged != null)
                OnTrackChanged(new TrackChangedMessage(track.ID, AbstractChangedMessage.EChangeType.ADDED));
        }

        private void OnTrackRemoved(ITrack track)
        {
            if (OnTrackChanged != null)
                OnTrackChanged(new TrackChangedMessage(track.ID, AbstractChangedMessage.EChangeType.REMOVED));
        }

        private void OnTimecodeAdded(ITimecode timecode)
        {
            if (OnTimecodeChanged != null)
                OnTimecodeChanged(new TimecodeChangedMessage(timecode.ID, AbstractChangedMessage.EChangeType.ADDED));
        }

        private void OnTimecodeRemoved(ITimecode timecode)
        {
            if (OnTimecodeChanged != null)
                OnTimecodeChanged(new TimecodeChangedMessage(timecode.ID, AbstractChangedMessage.EChangeType.REMOVED));
        }

		ELoadTime ILumosProjectManager.LoadTime
		{
			get
			{
				// Loads only after containers, so data that timecodes refer to is available.
				return ELoadTime.AFTER_CONTAINERS;
			}
		}

		bool ILumosProjectManager.Dirty
		{
			get
			{
				return false;
			}
		}

        /// <summary>
        /// The index resource; each timecode's own data lives in a separate file named in this
        /// index.
        /// </summary>
        private static readonly LumosResourceMetadata TIMECODES_FILE = new LumosResourceMetadata("Timecodes.xml", ELumosResourceType.PROJECT_SETTINGS);

		string IConsoleMenuProvider.MenuDescriptor
		{
			get
			{
				return "Timecode";
			}
		}

		int IConsoleMenuProvider.SortIndex
		{
			get
			{
				return 0;
			}
		}

		string IConsoleMenuProvider.Menu
		{
			get
			{
				return Environment.NewLine + "play [n]: Start or play Timecode [n]." + Environment.NewLine + "record [n]: Record Timecode [n]." + Environment.NewLine + "break [n]: Break Timecode [n]." + Environment.NewLine + "stop [n]: Stops Timecode [n]." + Environment.NewLine + "exit: Return to the main menu." + Environment.NewLine + Environment.NewLine;
			}
		}

		void ILumosProjectManager.closeProject(LumosIOContext context)
		{
			// Empties the list without the lock and without raising removal events.
			this._timecodes.Clear();
		}

		void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time)
		{
            // Without an index the list stays as it is, but numbers are still validated.
            if (ResourceManager.getInstance().existsResource(EResourceType.RESOURCE_TYPE_SETTING, TIMECODES_FILE))
			{
				LumosResource lumosResource = ResourceManager.getInstance().loadResource(EResourceAccess.READ, EResourceType.RESOURCE_TYPE_SETTING, TIMECODES_FILE);
				ManagedTreeItem managedData = lumosResource.ManagedData;
				foreach (ManagedTreeItem current in managedData.GetChildren("Timecode"))
				{
					// A missing ID or File aborts the whole load; timecodes added before that stay
					// in the list.
					if (!current.hasValue<string>("ID"))
					{
						throw ItemLoadException.UnableToLoad("ID", "Timecode");
					}
					if (!current.hasValue<string>("File"))
					{
						throw ItemLoadException.UnableToLoad("File", "Timecode");
					}
					string text = current.getValue<string>("File");
					Timecode timecode = new Timecode(current.getValue<string>("ID"), 0U);
                    LumosResourceMetadata lumosResourceMetadata = new LumosResourceMetadata(text, ELumosResourceType.PROJECT_SETTINGS);
                    // When its file is missing the timecode is still added, with only its ID and
                    // number 0, and is renumbered by validation.
                    if (ResourceManager.getInstance().existsResource(EResourceType.RESOURCE_TYPE_SETTING, lumosResourceMetadata))
					{
						LumosResource lumosResource2 = ResourceManager.getInstance().loadResource(EResourceAccess.READ, EResourceType.RESOURCE_TYPE_SETTING, lumosResourceMetadata);
						ManagedTreeItem managedData2 = lumosResource2.ManagedData;
						timecode.loadFromManagedTree(managedData2, context);
					}
					this.addTimecode(timecode);
				}
			}
			this.validateTimecodeNumbers();
		}

		void ILumosProjectManager.saveProject(LumosIOContext context)
		{
            ManagedTreeItem managedTreeItem = new ManagedTreeItem("Timecodes");
			// Characters invalid in file names are removed from the name, and the ID suffix keeps
			// files distinct: on Windows, name "Intro:1" with ID "42" gives
			// "Timecodes\Intro1_42.xml".
			char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
			foreach (ITimecode current in this._timecodes)
			{
				try
				{
					string text = string.Format("Timecodes{0}{1}_{2}.xml", Path.DirectorySeparatorChar, string.Concat(current.Name.Where(ch => !invalidFileNameChars.Contains(ch))), current.ID);
                    ManagedTreeItem managedTreeItem2 = new ManagedTreeItem("Timecode");
					current.saveToManagedTree(managedTreeItem2, context);
					ResourceManager.getInstance().saveResource(EResourceType.RESOURCE_TYPE_SETTING, new LumosResource(text, managedTreeItem2));
					// The index entry is added only after the timecode's own resource is saved, so
					// a failure there leaves that timecode out of the index.
					ManagedTreeItem managedTreeItem3 = new ManagedTreeItem("Timecode");
					managedTreeItem.AddChild(managedTreeItem3);
					managedTreeItem3.setValue<string>("Name", current.Name);
					managedTreeItem3.setValue<string>("ID", current.ID);
					managedTreeItem3.setValue<uint>("Number", current.Number);
					managedTreeItem3.setValue<string>("File", text);
				}
				catch (Exception exception)
				{
					log.Error(string.Empty, exception);
				}
			}
            // The index is written last, even when some timecodes failed.
            ResourceManager.getInstance().saveResource(EResourceType.RESOURCE_TYPE_SETTING, new LumosResource(TimecodeManager.TIMECODES_FILE.Name, managedTreeItem));
		}

		private void validateTimecodeNumbers()
		{
			lock (this._timecodes)
			{
                log.Debug("Validating Timecode Number");
				// num starts at the highest number in use, so every assigned number is above all
				// existing ones.
				uint num = 0U;
				if (this._timecodes.Any<ITimecode>())
				{
					num = (from p in this._timecodes
						select p.Number).Max<uint>();
				}
				(from p in this._timecodes
				where p.Number == 0U
				select p).ForEach(delegate(ITimecode p)
				{
					// Unset numbers are filled in list order: numbers {3, 0, 0} become {3, 4, 5}.
					num += 1U;
					p.Number = num;
                    log.Debug("Changing unassigned Number of Timecode {0} to {1}", p.ID, num);
				}, false);
				// numbers is a lazy query, so each duplicate check counts the numbers current at
				// that moment.
				IEnumerable<uint> numbers = from p in this._timecodes
					select p.Number;
				(from p in this._timecodes
				where (from c in numbers
				where p.Number == c
				select c).Count<uint>() > 1
				select p).ForEach(delegate(ITimecode p)
				{
                    // Every timecode sharing a number is a candidate for renumbering, including
                    // the one that had it first, and each gets the next number after num.
                    log.Debug("Chaning Number of Timecode {0} from {1} to {2}, because of duplication", new object[]
					{
						p.ID,
						p.Number,
						num += 1U
					});
					p.Number = num;
				}, false);
			}
		}

		string IConsoleMenuProvider.handleInput(string[] inputParts, string sessionID)
		{
			// exit is matched case-sensitively and returns null, while the other commands are
			// lowercased first.
			if (inputParts[0].Equals("exit"))
			{
				return null;
			}
			ITimecode timecode = null;
			// The argument is a zero-based position in list order, not a timecode Number: "play 0"
			// plays the first timecode, and -1 also picks the first.
			if (inputParts.Length > 1 && LumosTools.IsNumeric(inputParts[1]))
			{
				int num = Convert.ToInt32(inputParts[1]);
				if (num < -1)
				{
					return "Not valid TimecodeID";
				}
				if (num == -1)
				{
					timecode = this.Timecodes.FirstOrDefault<ITimecode>();
				}
				else
				{
					if (this.Timecodes.Count<ITimecode>() > num)
					{
						timecode = this.Timecodes.ElementAt(num);
					}
				}
			}
			// A missing, non-numeric or out-of-range argument ends here, so even the menu needs a
			// valid index.
			if (timecode == null)
			{
				return "No Timecode found";
			}
			switch (inputParts[0].ToLowerInvariant())
			{
			case "play":
				if (timecode != null)
				{
					timecode.Play();
				}
				return string.Empty;
			case "record":
				if (timecode != null)
				{
					timecode.Record();
				}
				return string.Empty;
			case "break":
				if (timecode != null)
				{
					timecode.Break();
				}
				return string.Empty;
			case "stop":
				if (timecode != null)
				{
					timecode.Stop();
				}
				return string.Empty;
			case "clear":
				if (timecode != null)
				{
					timecode.Clear();
				}
				return string.Empty;
			// An unknown command with a valid index returns the menu text.
			default:
				return ((IConsoleMenuProvider)this).Menu;
			}
		}

		string IConsoleMenuProvider.getPwd(string sessionID)
		{
			// The working directory is always "Timecode", whatever the session.
			return ((IConsoleMenuProvider)this).MenuDescriptor;
		}
	}
}
