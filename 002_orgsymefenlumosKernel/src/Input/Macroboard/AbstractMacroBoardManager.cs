/*
 * Tracks key panels reported by the SDK's DeviceContext and the profiles they display, and ties
 * the two together. Boards are added on connect and removed on disconnect, and each new board gets
 * a profile matched by size. Adding a profile registers one source and one sink per grid cell,
 * plus one background sink, with the input manager. It also remembers which of them were accepted,
 * so that removing the profile unregisters exactly those. Profiles are stored in one file in the
 * hidden Lumos directory. Loading a project first drops all profiles, then reads that file and
 * gives every board a profile again. _boards, _profiles and _profileElements each have their own
 * lock, and events are raised outside these locks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using OpenMacroBoard.SDK;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Net;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    /// <summary>
    /// Keeps the connected key panels and the profiles they show. Each profile offers its buttons
    /// as bool input sources and its button and background pictures as input sinks; profiles are
    /// saved with the project. A board without a profile gets the first one of its size, or a new
    /// one.
    /// </summary>
    public abstract class AbstractMacroBoardManager : AbstractManagerAndService, IMacroBoardManager
    {
        /// <summary>
        /// The single file that saveProject writes all profiles to and loadProject reads them from.
        /// </summary>
        private static readonly LumosResourceMetadata PROFILES_FILE = new LumosResourceMetadata("MacroBoardProfiles.xml", ELumosResourceType.HIDDEN_LUMOS_DIR);

        public event EventHandler MacroBoardAdded;
        public event EventHandler MacroBoardRemoved;
        public event EventHandler ProfileAdded;
        public event EventHandler ProfileRemoved;
        public event EventHandler ProfileChanged;

        private readonly List<MacroBoard> _boards = new List<MacroBoard>();
        private readonly List<MacroBoardProfile> _profiles = new List<MacroBoardProfile>();
        /// <summary>
        /// Maps each profile to the sources and sinks the input manager actually accepted; an
        /// element refused for a duplicate ID is not stored here, so it is never unregistered by
        /// RemoveProfile.
        /// </summary>
        private readonly Dictionary<MacroBoardProfile, List<IInputElement>> _profileElements = new Dictionary<MacroBoardProfile, List<IInputElement>>();

        protected abstract bool RunDMXDudeReceiver { get; }

        protected abstract AbstractInputManager inputManager { get; }

        protected abstract AbstractNetManager netManager { get; }

        public IReadOnlyCollection<IGUIMacroBoard> Boards
        {
            get
            {
                // Returns a copy taken under the lock, so callers can iterate while boards are
                // added or removed.
                lock (_boards) return _boards.Cast<IGUIMacroBoard>().ToList().AsReadOnly();
            }
        }

        IEnumerable<IGUIMacroBoard> IGUIMacroBoardManager.Boards => Boards;

        public IReadOnlyCollection<IMacroBoardProfile> Profiles
        {
            get
            {
                lock (_profiles) return _profiles.Cast<IMacroBoardProfile>().ToList().AsReadOnly();
            }
        }

        IEnumerable<IGUIMacroBoardProfile> IGUIMacroBoardManager.Profiles => Profiles;

        public void initialize()
        {
            initializeManager();
            LoadConnectedBoards();
        }

        public void shutdown()
        {
            shutdownManager();
        }

        /// <summary>
        /// No other manager is listed as a dependency.
        /// </summary>
        ReadOnlyCollection<Type> IManager.ManagerDependencies => new List<Type>().AsReadOnly();

        /// <summary>
        /// Takes every board plugged in now and follows boards plugged in or out later.
        /// </summary>
        protected void LoadConnectedBoards()
        {
            // Removing the handler before adding it keeps it from being attached twice if
            // LoadConnectedBoards runs more than once.
            DeviceContext.DeviceStateChanged -= DeviceContext_DeviceStateChanged;
            DeviceContext.DeviceStateChanged += DeviceContext_DeviceStateChanged;
            foreach (IMacroBoard device in DeviceContext.KnownDevices.Where(c => c.IsConnected))
                AddBoard(device);
            log.Info("{0} macro board(s) connected.", Boards.Count);
        }

        private void DeviceContext_DeviceStateChanged(object sender, DeviceStateChangedEventArgs e)
        {
            // Plug events that arrive while IsInitialized is false are dropped; such a board is
            // only picked up by a later LoadConnectedBoards call.
            if (!IsInitialized) return;
            if (e.Connected) AddBoard(e.Board);
            else RemoveBoard(e.Board);
        }

        private void AddBoard(IMacroBoard device)
        {
            MacroBoard board;
            lock (_boards)
            {
                // A device that is already wrapped is ignored, so a connect event for a board
                // found at start does not create a second MacroBoard.
                if (_boards.Any(c => c.Device == device)) return;
                board = new MacroBoard(device);
                _boards.Add(board);
            }
            // AssignProfile and the event run outside the _boards lock; AssignProfile takes the
            // _profiles lock and may call AddProfile.
            AssignProfile(board);
            MacroBoardAdded?.Invoke(board, EventArgs.Empty);
        }

        private void RemoveBoard(IMacroBoard device)
        {
            MacroBoard board;
            lock (_boards)
            {
                board = _boards.FirstOrDefault(c => c.Device == device);
                if (board == null) return;
                _boards.Remove(board);
            }
            // Dispose clears the board's profile and detaches its key handler before listeners
            // hear of the removal.
            board.Dispose();
            MacroBoardRemoved?.Invoke(board, EventArgs.Empty);
        }

        private MacroBoard GetBoard(string boardId)
        {
            // Gives null when no board has that ID, and SelectProfile then does nothing.
            lock (_boards) return _boards.FirstOrDefault(c => c.ID == boardId);
        }

        /// <summary>
        /// Gives a board without a profile the first profile of its size, or a new one.
        /// </summary>
        private void AssignProfile(MacroBoard board)
        {
            if (board.Profile != null) return;
            MacroBoardProfile profile;
            // Only an exact size match counts: a board of 5 by 3 keys never takes an 8 by 4
            // profile.
            lock (_profiles) profile = _profiles.FirstOrDefault(c => c.Width == board.Width && c.Height == board.Height);
            if (profile == null)
            {
                HashSet<uint> usedNumbers;
                // Picks the lowest free number: with 1, 2 and 4 taken, the loop stops at 3 and the
                // profile is named with the translated "Profile" followed by 3.
                lock (_profiles) usedNumbers = _profiles.Select(c => c.Number).ToHashSet();
                uint number = 1;
                while (usedNumbers.Contains(number)) number++;
                profile = new MacroBoardProfile(Guid.NewGuid().ToString(), DummyT._("Profile") + " " + number, board.Width, board.Height);
                profile.Number = number;
                AddProfile(profile);
            }
            board.Profile = profile;
        }

        public void SelectProfile(string boardId, string profileId, bool force)
        {
            MacroBoard board = GetBoard(boardId);
            if (board == null) return;
            MacroBoardProfile profile;
            // An ID that matches no profile also gives null, so the board is cleared just as it is
            // for a null ID.
            lock (_profiles) profile = profileId == null ? null : _profiles.FirstOrDefault(c => c.ID == profileId);
            // Without force the board keeps showing its profile untouched when it is selected again.
            if (board.Profile == profile && !force) return;
            // Assigning Profile repaints every key even when it is the same profile, which is what
            // force relies on.
            board.Profile = profile;
        }

        private void AddProfile(MacroBoardProfile profile)
        {
            lock (_profiles) _profiles.Add(profile);

            ParameterCategory category = new ParameterCategory(DummyT._("Macro Boards"), new ParameterCategory(profile.Name));
            List<IInputElement> elements = new List<IInputElement>();
            // Rows are the outer loop and columns the inner one. A 5 by 3 profile creates 15
            // button sources and 15 button sinks, plus one background sink: at most 31 elements.
            for (uint y = 0; y < profile.Height; y++)
            {
                for (uint x = 0; x < profile.Width; x++)
                {
                    ProfilButtonInputSource source = new ProfilButtonInputSource(category, profile, x, y);
                    // Only elements the input manager accepted are kept; a duplicate ID leaves
                    // that element untracked.
                    if (inputManager.RegisterSource(source)) elements.Add(source);
                    ProfilButtonBitmapInputSink sink = new ProfilButtonBitmapInputSink(category, profile, x, y);
                    if (inputManager.RegisterSink(sink)) elements.Add(sink);
                }
            }
            ProfilBackgroundBitmapInputSink background = new ProfilBackgroundBitmapInputSink(category, profile);
            if (inputManager.RegisterSink(background)) elements.Add(background);
            lock (_profileElements) _profileElements[profile] = elements;

            // This handler is detached again in RemoveProfile before the profile is disposed.
            profile.PropertyChanged += Profile_PropertyChanged;
            ProfileAdded?.Invoke(profile, EventArgs.Empty);
        }

        private void RemoveProfile(MacroBoardProfile profile)
        {
            lock (_profiles)
            {
                // A profile that is not in the list is left alone, so removing the same profile
                // twice does nothing.
                if (!_profiles.Remove(profile)) return;
            }
            // Boards showing this profile are cleared first, which shows their logo and detaches
            // them from the profile's image events.
            lock (_boards) _boards.Where(c => c.Profile == profile).ToList().ForEach(c => c.Profile = null);

            List<IInputElement> elements;
            lock (_profileElements)
            {
                // elements stays null when the profile has no entry here.
                _profileElements.TryGetValue(profile, out elements);
                _profileElements.Remove(profile);
            }
            foreach (IInputElement element in elements.NullToEmpty())
            {
                // AddProfile stores only sources and sinks, so anything that is not a source is a
                // sink; both are disposed by the default dispose argument.
                if (element is IInputSource) inputManager.UnregisterSource((IInputSource)element);
                else inputManager.UnregisterSink((IInputSink)element);
            }

            profile.PropertyChanged -= Profile_PropertyChanged;
            ProfileRemoved?.Invoke(profile, EventArgs.Empty);
            // The profile is disposed last, after listeners have handled ProfileRemoved.
            profile.Dispose();
        }

        private void Profile_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            ProfileChanged?.Invoke(sender, EventArgs.Empty);
        }

        #region ILumosProjectManager

        ELoadTime ILumosProjectManager.LoadTime => ELoadTime.AFTER_CONTAINERS;

        public bool Dirty
        {
            get
            {
                // The project counts as dirty as soon as any single profile is dirty.
                lock (_profiles) return _profiles.Any(c => c.Dirty);
            }
        }

        void ILumosProjectManager.closeProject(LumosIOContext context)
        {
            // Drops all profiles and their registered inputs; the boards stay connected but show
            // their logo.
            RemoveAllProfiles();
        }

        private void RemoveAllProfiles()
        {
            List<MacroBoardProfile> profiles;
            lock (_profiles) profiles = _profiles.ToList();
            profiles.ForEach(RemoveProfile);
        }

        /// <summary>
        /// The project's profiles replace all others, also those made for boards before any
        /// project was open.
        /// </summary>
        void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time)
        {
            RemoveAllProfiles();
            // Without the file no profile is loaded, and the loop below gives every board a fresh
            // profile.
            if (ResourceManager.getInstance().existsResource(EResourceType.HIDDEN_LUMOS_DIR, PROFILES_FILE))
            {
                var res = ResourceManager.getInstance().loadResource(EResourceAccess.READ, EResourceType.HIDDEN_LUMOS_DIR, PROFILES_FILE);
                foreach (ManagedTreeItem item in res.ManagedData.GetChildren("MacroBoardProfile"))
                {
                    try
                    {
                        MacroBoardProfile profile = new MacroBoardProfile();
                        profile.loadFromManagedTree(item, context);
                        AddProfile(profile);
                    }
                    catch (Exception e)
                    {
                        // A profile that fails to load is logged and skipped, and the remaining
                        // ones still load.
                        log.Warn("Unable to load MacroBoardProfile: {0}", e, e.Message);
                    }
                }
            }
            List<MacroBoard> boards;
            lock (_boards) boards = _boards.ToList();
            // RemoveAllProfiles left every board without a profile, so each takes the first loaded
            // profile of its size or a new one.
            boards.ForEach(AssignProfile);
        }

        void ILumosProjectManager.saveProject(LumosIOContext context)
        {
            var root = new ManagedTreeItem("MacroBoardProfiles");
            List<MacroBoardProfile> profiles;
            lock (_profiles) profiles = _profiles.ToList();
            foreach (MacroBoardProfile profile in profiles)
            {
                var item = new ManagedTreeItem("MacroBoardProfile");
                profile.saveToManagedTree(item, context);
                root.AddChild(item);
            }
            // Writes every profile, dirty or not, as a child of one root item.
            ResourceManager.getInstance().saveResource(EResourceType.HIDDEN_LUMOS_DIR, new LumosResource(PROFILES_FILE.Name, root));
        }

        #endregion

        public void Dispose()
        {
            // Unsubscribing comes first, so no plug event adds a board while the list is being
            // cleared; profiles are not removed here.
            DeviceContext.DeviceStateChanged -= DeviceContext_DeviceStateChanged;
            List<MacroBoard> boards;
            lock (_boards)
            {
                boards = _boards.ToList();
                _boards.Clear();
            }
            // Boards are disposed outside the lock.
            boards.ForEach(c => c.Dispose());
        }
    }
}
