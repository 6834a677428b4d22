using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Tools.Saving;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Settings;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using System.Linq;
using LumosLIB.Tools.Collections;
using org.symefen.lumos.Kernel.Naming;
using LumosLIB.Kernel.Log;
using System.Threading;
using System.Diagnostics;
using org.symefen.lumos.Kernel.Timecode.Tracks;
using org.symefen.lumos.Kernel.Timecode.Markers;
using org.symefen.lumos.Kernel.Timecode.Audio;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Executor;
using org.symefen.lumos.Kernel.Project;
using System.Collections;

namespace org.symefen.lumos.Kernel.Timecode
{
    public class Timecode : LumosRemoteObject, ITimecode, ITimecodeDefaultableParameter
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(Timecode));

        /// <summary>
        /// TimerCallback for the particular <see cref="Timecode"/>.<para/>
        /// It is used to get the current TimeElapsed of the playing time of the <see cref="Timecode"/>.<para/>
        /// The default TimerCallback uses a <see cref="System.Diagnostics.Stopwatch"/> object to calculate the elapsed time.<para/>
        /// For the most <see cref="Timecode"/> there is no need to replace the default timer callback. But there are cases,
        /// when it is recommended, to override the default callback. For example the <see cref="Audio.AudioTrack"/> is supposed to control the playing time of the timecode.
        /// </summary>
        public delegate long TimerCallbackDelegate();
        private readonly string _id;
        private Stopwatch stopwatch;
        private long _duration = 0;
        public bool RecordingBeyondDuration = true;
        private readonly ITimecodeConfiguration _configuration;
        private readonly PropertyChangedEvent _configuration_PropertyChangedHandler;

        private readonly ChangeEventList<ITrack> _trackList;
        private readonly ChangeEventList<IMarker> _markerList;

        private uint _framesCount = 0;
        private uint _currentFrame = 0;
        private uint _lastFrame = 0;
        private ETimecodeState _state = ETimecodeState.None;
        private ETimecodeTimer _timer = ETimecodeTimer.Timecode;
        private Thread _runThread;
        private double _msFrameDuration = 1000 / 25.0; //default frame duration

        public TimerCallbackDelegate TimerCallback = null;
        public long Duration
        {
            get { return _duration; }
            private set { if (_duration != value) { _duration = value; OnPropertyChanged(new PropertyChangedEventArgs("Duration", value)); } }
        }
        public bool IsRecording
        {
            get { return _isRecording; }
            private set
            {
                if (_isRecording == value) return;

                LumosTools.ForEach(ExecutorManager.getInstance().Executors, executor =>
                {
                    if (value)
                        executor.OnExecutingAction += Executor_OnExecutingAction;
                    else
                        executor.OnExecutingAction -= Executor_OnExecutingAction;
                }, false);

                _isRecording = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsRecording", value));
            }
        }

        private uint _timecodeNumber = 0;
        private readonly object releaseLock = new object();
        private bool _isRecording;

        public Timecode(String Id, uint defaultDurationInSeconds = 0)
        {
            _id = Id;
            if (defaultDurationInSeconds != 0) Duration = new TimeSpan(0, 0, (int)defaultDurationInSeconds).Ticks;

            _trackList = new ChangeEventList<ITrack>("Track", OnTracksChanged, c => c.Item.ID);
            _markerList = new ChangeEventList<IMarker>("Marker", OnMarkersChanged, c => c.Item.ID);

            _configuration_PropertyChangedHandler = new PropertyChangedEvent(_configuration_PropertyChanged);
            _configuration = (ITimecodeConfiguration)SettingsManager.getInstance().GetClonedProjectParameterable("Timecode");
            _configuration.PropertyChanged += _configuration_PropertyChangedHandler;

            // fallback name, is overriden with stored value in load
            if (String.IsNullOrEmpty(_configuration.Name))
                _configuration.Name = Number.ToString();

            stopwatch = new Stopwatch();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Timecode"/> class with the specified id.
        /// </summary>
        /// <param name="Id">The id.</param>        
        /// <param name="track">The track.</param>
        public Timecode(String Id, ITrack track)
            : this(Id, track.ToEnumerable())
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Timecode"/> class with the specified id.
        /// </summary>
        /// <param name="Id">The id.</param>
        /// <param name="track">The track.</param>        
        public Timecode(String Id, IEnumerable<ITrack> track)
            : this(Id, (uint)0)
        {
            addTrack(track);
        }

        private void OnTracksChanged(ChangeEventList<ITrack> source, CollectionPropertyChangedEventArgs args)
        {
            LumosTools.ForEach(source, t =>
            {
                t.ActionNodeAdded -= T_ActionNodeChanged;
                t.ActionNodeChanged -= T_ActionNodeChanged;
                t.ActionNodeRemoved -= T_ActionNodeChanged;
                t.ActionNodeAdded += T_ActionNodeChanged;
                t.ActionNodeChanged += T_ActionNodeChanged;
                t.ActionNodeRemoved += T_ActionNodeChanged;
            }, false);

            OnPropertyChanged(args);
        }

        private void T_ActionNodeChanged(object sender, EventArgs e)
        {
            calculateDuration();
        }

        private void OnMarkersChanged(ChangeEventList<IMarker> source, CollectionPropertyChangedEventArgs args)
        {        
            OnPropertyChanged(args);
        }

        public long TimeElapsed { get { return TimeElapsedInternal; } set { OnPropertyChanged(new PropertyChangedEventArgs("TimeElapsed", TimeElapsed)); } }

        /// <summary>
        /// Computes the current time of the timedode.<para/>
        /// If the <see cref="TimerCallback"/> was set (see <see cref="TimerCallbackDelegate"/> for more information),
        /// this callback will compute the time.<para/>
        /// Otherwise let the value be computed by a <see cref="Stopwatch"/> object.
        /// </summary>
        private long TimeElapsedInternal
        {
            get
            {
                if (TimerCallback != null)
                    return TimerCallback();

                return stopwatch?.Elapsed.Ticks ?? 0;
            }
        }

        public ETimecodeState State { get { return _state; } private set { if (_state == value) return; _state = value; OnPropertyChanged(new PropertyChangedEventArgs("State", value)); } }

        public ETimecodeTimer Timer { get { return _timer; } set { _timer = value; OnPropertyChanged(new PropertyChangedEventArgs("TimecodeTimer", value)); } }

        public uint Number { get { return _timecodeNumber; } set { _timecodeNumber = value; OnPropertyChanged(new PropertyChangedEventArgs("TimecodeNumber", value)); } }

        /// <summary>
        /// List of all tracks belonging to this timecode
        /// </summary>
        public ReadOnlyCollection<ITrack> Tracks { get { lock (_trackList) return _trackList.ToList().AsReadOnly(); } }

        /// <summary>
        /// List of all markers belonging to this timecode
        /// </summary>
        public ReadOnlyCollection<IMarker> Markers { get { lock (_markerList) return _markerList.ToList().AsReadOnly(); } }

        /// <summary>
        /// True, if timecode contains the given track.
        /// </summary>
        /// <param name="track">The track.</param>
        /// <returns>
        /// 	<c>true</c> if [contains track] [the specified track]; otherwise, <c>false</c>.
        /// </returns>
        public bool containsTrack(ITrack track)
        {
            lock (_trackList)
                return _trackList.Contains(track);
        }

        /// <summary>
        /// True, if timecode contains the given marker.
        /// </summary>
        /// <param name="marker">The marker.</param>
        /// <returns>
        /// 	<c>true</c> if [contains marker] [the specified marker]; otherwise, <c>false</c>.
        /// </returns>
        public bool containsMarker(IMarker marker)
        {
            lock (_markerList)
                return _markerList.Contains(marker);
        }

        /// <summary>
        /// Adds the given track to the timecode. Has no effect, if the track is already in the timecode.
        /// </summary>
        /// <param name="track">The track.</param>        
        public bool addTrack(ITrack track)
        {
            lock (_trackList)
            {
                if (_trackList.Contains(track))
                    return false;

                _trackList.Add(track);
                ((Track)track).Parent = this;

                Dirty = true;
                return true;
            }
        }

        /// <summary>
        /// Adds the tracks to the timecode. Has no effect, if the track is already in the timecode.
        /// </summary>
        /// <param name="track">The track.</param>        
        public bool addTrack(IEnumerable<ITrack> track)
        {
            lock (_trackList)
            {
                List<ITrack> toInsert = track.Where(e => !_trackList.Contains(e)).ToList();
                bool inserted = false;
                if (toInsert.Count > 0)
                {
                    _trackList.AddRange(toInsert);
                    Dirty = true;
                    inserted = true;
                }

                _trackList.ForEach(p => ((Track)p).Parent = this, false);
                return inserted;
            }
        }

        /// <summary>
        /// Adds the given marker to the timecode. Has no effect, if the marker is already in the timecode.
        /// </summary>
        /// <param name="marker">The marker.</param>        
        public bool addMarker(IMarker marker)
        {
            lock (_markerList)
            {
                if (_markerList.Contains(marker))
                    return false;

                _markerList.Add(marker);

                Dirty = true;
                return true;
            }
        }

        /// <summary>
        /// Adds the markers to the timecode. Has no effect, if the marker is already in the timecode.
        /// </summary>
        /// <param name="marker">The marker.</param>        
        public bool addMarker(IEnumerable<IMarker> marker)
        {
            lock (_markerList)
            {
                List<IMarker> toInsert = marker.Where(e => !_markerList.Contains(e)).ToList();

                if (toInsert.Count > 0)
                {
                    _markerList.AddRange(toInsert);
                    Dirty = true;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Removes the given track from the timecode.
        /// </summary>
        /// <param name="track">The track.</param>        
        public bool removeTrack(ITrack track)
        {
            lock (_trackList)
            {
                if (_trackList.Remove(track))
                {
                    Dirty = true;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Removes the tracks from the timecode.
        /// </summary>
        /// <param name="track">The track.</param>        
        public bool removeTrack(IEnumerable<ITrack> track)
        {
            lock (_trackList)
            {
                List<ITrack> toRemove = track.Where(e => _trackList.Contains(e)).ToList();

                if (toRemove.Count > 0)
                {
                    _trackList.RemoveRange(toRemove);
                    Dirty = true;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Removes the specified marker from the timecode.
        /// </summary>
        /// <param name="marker">The marker.</param>        
        public bool removeMarker(IMarker marker)
        {
            lock (_markerList)
            {
                if (_markerList.Remove(marker))
                {
                    Dirty = true;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Removes the specified markers from the timecode.
        /// </summary>
        /// <param name="marker">The marker.</param>        
        public bool removeMarker(IEnumerable<IMarker> marker)
        {
            lock (_markerList)
            {
                List<IMarker> toRemove = marker.Where(e => _markerList.Contains(e)).ToList();

                if (toRemove.Count > 0)
                {
                    _markerList.RemoveRange(toRemove);
                    Dirty = true;
                    return true;
                }
                return false;
            }
        }

        public IGUITimecodeChild this[string childID]
        {
            get
            {
                return ((IEnumerable<IGUITimecodeChild>)_trackList.Where(e => ((IGUITimecodeChild)e).ID.Equals(childID)))
                                            .Concat(_markerList.Where(e => ((IGUITimecodeChild)e).ID.Equals(childID))).ToList().FirstOrDefault();
            }
        }
        /// <summary>
        /// Moves the track.
        /// </summary>
        /// <param name="track">The track.</param>
        /// <param name="destIndex">Index of the dest.</param>
        public void moveTrack(ITrack track, int destIndex)
        {
            lock (_trackList)
            {
                if (track != null)
                {
                    if (destIndex < 0 || destIndex > _trackList.Count)
                        destIndex = _trackList.Count;

                    _trackList.Move(destIndex, track);

                    Dirty = true;
                }
            }
        }

        /// <summary>
        /// Moves the track.
        /// </summary>
        /// <param name="trackId">The track id.</param>
        /// <param name="destIndex">Index of the dest.</param>
        public void moveTrack(string trackId, int destIndex)
        {
            lock (_trackList)
            {
                moveTrack(this[trackId] as ITrack, destIndex);
            }
        }

        /// <summary>
        /// Moves the marker.
        /// </summary>
        /// <param name="marker">The marker.</param>
        /// <param name="destIndex">Index of the dest.</param>
        public void moveMarker(IMarker marker, int destIndex)
        {
            lock (_markerList)
            {
                if (marker != null)
                {
                    if (destIndex < 0 || destIndex > _markerList.Count)
                        destIndex = _markerList.Count;

                    _markerList.Move(destIndex, marker);

                    Dirty = true;
                }
            }
        }

        /// <summary>
        /// Moves the marker.
        /// </summary>
        /// <param name="markerId">The marker id.</param>
        /// <param name="destIndex">Index of the dest.</param>
        public void moveMarker(string markerId, int destIndex)
        {
            lock (_markerList)
            {
                moveMarker(this[markerId] as IMarker, destIndex);
            }
        }

        public object lookupTimecode(string[] parts, int pointer)
        {
            if (parts.Length == pointer)
                return this;

            if(parts[pointer].EqualsIgnoreCase("Track", true))
            {
                if (parts.Length == pointer + 1)
                    return GUITracks;

                return GUITracks.Where(c => c.ID.Equals(parts[pointer+1])).FirstOrDefault();
            }

            return null;
        }

        #region ITimecode Members
        /// <summary>
        /// Gets the id.
        /// </summary>
        /// <value>The id.</value>
        public String ID { get { return _id; } }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public String Name
        {
            get => _configuration.Name;
            set => _configuration.Name = value;
        }

        public ReadOnlyCollection<IGUITrack> GUITracks { get { return Tracks.Cast<IGUITrack>().ToList().AsReadOnly(); } }
        public ReadOnlyCollection<IGUIMarker> GUIMarkers { get { return Markers.Cast<IGUIMarker>().ToList().AsReadOnly(); } }
        #endregion

        #region DisposableRemoteObject Members
        protected override void DisposeHook(bool disposing)
        {
            State |= ETimecodeState.Locked;

            base.DisposeHook(disposing);

            if (Disposed != null)
                Disposed(this, EventArgs.Empty);

            State = ETimecodeState.Disposed;
        }

        public event PropertyChangedEvent PropertyChanged;
        public event EventHandler Disposed;
        #endregion

        #region ILookupable Members

        /// <summary>
        /// The Full Qualified Name. '/Timecode/' followed by the Timecode's ID
        /// </summary>
        public String FQN { get { return "/Timecode/" + ID; } }

        #endregion

        #region IParameterable<TimecodeParameter> Members

        public List<TimecodeParameter> Parameters
        {
            get
            {
                List<TimecodeParameter> list = _configuration.Parameters.Cast<TimecodeParameter>().ToList();
                list.Add(new TimecodeParameter("TimecodeNumber", "Number", typeof(uint)));
                return list;
            }
        }

        public object getParameter(TimecodeParameter parameter)
        {
            object value = _configuration.getParameter(parameter);
            if (value == null)
            {
                if (Object.Equals(parameter.Name, "TimecodeNumber"))
                    return Number;
            }
            return value;
        }

        public bool setParameter(TimecodeParameter parameter, object value)
        {
            bool setted = _configuration.setParameter(parameter, value);
            if (!setted)
            {
                if (Object.Equals(parameter.Name, "TimecodeNumber"))
                {
                    if (setted = !(Number == (uint)value))
                        Number = (uint)value;
                }
            }

            if (setted)
                OnPropertyChanged(new ParameterChangedEventArgs("Parameter", parameter, value));

            return setted;
        }

        public bool testParameter(TimecodeParameter parameter, object value)
        {
            bool setted = _configuration.testParameter(parameter, value);

            return setted;
        }

        #endregion

        /// <summary>
        /// Gets a value indicating whether data currently hold in this object has to be saved. This value is set by
        /// the method loadFromXml automatically, and it can be set by the save-routines by the Save(bool saveAll) method.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if dirty; otherwise, <c>false</c>.
        /// </value>
        public bool Dirty { get; protected set; }

        public void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            item.setValue<String>("Name", Name);
            item.setValue<String>("ID", ID);
            item.setValue<uint>("Number", Number);
            item.setValue<long>("Duration", Duration);

            item.AddChildren(ParameterStoreUtil.SaveParameters(Parameters.Except(_configuration.Parameters.Cast<TimecodeParameter>()), p => getParameter(p)));

            //save _ITimecodeConfiguration
            _configuration.saveToManagedTree(item, context);

            foreach (ITrack track in Tracks.OrderBy(t => t.Number))
            {
                ManagedTreeItem trackItem = new ManagedTreeItem("Track");
                track.saveToManagedTree(trackItem, context);
                item.AddChild(trackItem);
            }

            //set dirty to false, if required.
            if (context.ResetDirty)
                Dirty = false;
        }

        public void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            if (!item.hasValue<String>("Name"))
                throw ItemLoadException.UnableToLoad("Name", "Timecode");

            if (!item.hasValue<String>("ID"))
                throw ItemLoadException.UnableToLoad("ID", "Timecode");

            if (!item.hasValue<uint>("Number"))
                throw ItemLoadException.UnableToLoad("Number", "Timecode");

            if (!item.hasValue<long>("Duration"))
                throw ItemLoadException.UnableToLoad("Duration", "Timecode");

            Name = item.getValue<String>("Name");
            Number = item.getValue<uint>("Number");
            Duration = item.getValue<long>("Duration");

            ParameterStoreUtil.LoadParameters(item.Children, (k, v) =>
            {
                TimecodeParameter parameter = (TimecodeParameter)this.WithName(k, false);
                if (parameter != null)
                    setParameter(parameter, v);
                else
                    log.Debug("Unable to load Parameter \"{0}\" as Parameter was not found.", k);
            });

            //load _ITimecodeConfiguration
            _configuration.loadFromManagedTree(item, context);

            foreach (ManagedTreeItem trackItem in item.GetChildren("Track"))
            {
                if (!trackItem.hasValue<String>("ID"))
                    throw ItemLoadException.UnableToLoad("ID", "Track");

                if (!trackItem.hasValue<ETrackType>("Type"))
                    throw ItemLoadException.UnableToLoad("Type", "Track");

                ITrack track = TimecodeManager.getInstance().createTrackByTrackType(trackItem.getValue<String>("ID"), trackItem.getValue<ETrackType>("Type"));
                track.loadFromManagedTree(trackItem, context);

                addTrack(track);
            }

            //set dirty to false, if required.
            if (context.ResetDirty)
                Dirty = false;
        }

        #region LumosRemoteObject

        /// <summary>
        /// Captures all events from the subscribed <see cref="IExecutor"/>. And add them to a new <see cref="ExecutorTrack"/>.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Executor_OnExecutingAction(IExecutor sender, ExecutorActionEventArgs e)
        {            
            if (!Tracks.OfType<ExecutorTrack>().Any(t => t.Executor == sender))
            {
                ExecutorTrack eTrack = new ExecutorTrack(Guid.NewGuid().ToString());
                eTrack.SetExecutor(sender);
                addTrack(eTrack);
                eTrack.Executor_OnExecutingAction(sender, e);
            }          
        }
        #endregion

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            Dirty = true;
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        private void _configuration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e);
        }

        /***************************************************************************************/
        /*                                                                                     
        /*  Timecode functionality
        /*                                                                                     
        /***************************************************************************************/

        public void Play()
        {
            // if timecode is on break
            if (State == ETimecodeState.Paused)
            {
                // then force resume
                State |= ETimecodeState.Play;
            }
            // a running timecode gets no second run thread
            else if (_runThread == null || !_runThread.IsAlive)
            {
                // we have an audio track so put the local timer to track, so we can resume playing the audio track from the current position if we break the tc
                if (Tracks.OfType<AudioTrack>().Count() != 0)
                    TimerCallback = () => Tracks.OfType<AudioTrack>().First().SoundFiles.First().CurrentTime;

                State |= ETimecodeState.Play;
                _runThread = new Thread(run)
                {
                    Name = String.Format("Run Timecode: {0}", Name),
                    IsBackground = true,
                    Priority = ThreadPriority.Highest
                };

                _runThread.Start();
            }
        }

        public void Record()
        {
            log.Info("Record:  [{0}, {1}]", Number, Name);
                                                     
            IsRecording = true;

            Play();
        }

        public void Break()
        {
            if(State == ETimecodeState.Run)
                State |= ETimecodeState.Break;
        }

        public void Stop()
        {
            if (State == ETimecodeState.Stopped)
            {
                stopwatch.Reset();
                TimeElapsed = 0;
                State = ETimecodeState.None;
            }
            else
                State |= ETimecodeState.Stop;
        }

        public void Clear()
        {
            _trackList.Clear();
            _markerList.Clear();
        }

        private void run()
        {
            _lastFrame = 0;
            _currentFrame = 0;
            calculateDuration();
            SpinWait spinWait = new SpinWait();

            State = ETimecodeState.Run;
            log.Info("Run:     [{0}, {1}]", Number, Name);
            processInitializeAndStart();

            stopwatch.Restart();
            _framesCount = (uint)Math.Ceiling(TimeSpan.FromTicks(Duration).TotalMilliseconds / _msFrameDuration);
            bool force = true;

            while (true)
            {
                TimeElapsed = TimeElapsedInternal;

                long duration = (RecordingBeyondDuration && IsRecording) ? long.MaxValue : Duration;
                if (TimeElapsedInternal > duration || State.HasFlag(ETimecodeState.Stop))
                {
                    break;
                }

                //Check for Break: Set CurrentFrame to last frame
                if (State.HasFlag(ETimecodeState.Break))
                {
                    if (stopwatch.IsRunning) stopwatch.Stop();
                    State = ETimecodeState.Paused;
                    log.Info("Break:   [{0}, {1}] Frame: {2,5:G} Time: {3}", Number, Name, _lastFrame, TimeSpan.FromTicks(TimeElapsedInternal));
                }
                else
                {
                    //Check for Resume
                    if (State.HasFlag(ETimecodeState.Play))
                    {
                        if (!stopwatch.IsRunning)
                        {
                            State = ETimecodeState.Run;
                            log.Info("Resume:  [{0}, {1}]", Number, Name);
                            stopwatch.Start();
                        }
                    }
                }

                if (State.HasFlag(ETimecodeState.Paused))
                {
                    spinWait.SpinOnce();
                    continue;
                }

                if (State.HasFlag(ETimecodeState.Run))
                {
                    // determine the frame, which should be reached next
                    // if we rendered, but not reached the next frame time yet, we go for another spin.
                    _currentFrame = Math.Min(_framesCount, (uint)Math.Ceiling(TimeSpan.FromTicks(TimeElapsedInternal).TotalMilliseconds / _msFrameDuration));
                    uint frameDiff = _currentFrame - _lastFrame;

                    // force to run at least one frame
                    for (; _currentFrame > _lastFrame || force; force = false)
                    {
                        processNextFrame(); // computes a frame and increments lastFrame
                    }

                    if (frameDiff != 0 && TimeElapsedInternal != 0)
                    {
                        // then wait the rest of the time till timeload would have to call the frame rendering next in case the rendering was too fast
                        // note: but only before half the next frame time
                        double oldMs = TimeSpan.FromTicks(TimeElapsedInternal).TotalMilliseconds;
                        while (TimeSpan.FromTicks(TimeElapsedInternal).TotalMilliseconds - oldMs < _msFrameDuration / 2d)
                            spinWait.SpinOnce();
                    }
                }
            }

            State = ETimecodeState.Stopped;
            processStop();

            // reset everything to allow playing again
            _lastFrame = 0;
            _currentFrame = 0;
            stopwatch.Stop();
            TimeElapsed = TimeElapsedInternal;
            log.Info("Stopped: [{0}, {1}]", Number, Name);
        }

        /// <summary>
        /// Initializes and starts the timecode.
        /// </summary>
        private void processInitializeAndStart()
        {
            log.Info("Start:   [{0}, {1}] Frame: {2,5:G}", Number, Name, _lastFrame);
            try
            {
                Tracks.ForEach(t => t.processInitialize(), false);
                Tracks.ForEach(t => t.processStart(), false);
            }
            catch (Exception e)
            {
                log.Error(String.Empty, e);
            }
        }

        /// <summary>
        /// Processes the next frame.
        /// </summary>
        private void processNextFrame()
        {
            double timePassed = stopwatch.Elapsed.Ticks;
            try
            {
                Tracks.ForEach(t => t.proccessNextFrame(TimeElapsedInternal), false);
            }
            catch (Exception e)
            {
                log.Error(string.Empty, e);
            }

            _lastFrame++;

            timePassed = TimeSpan.FromTicks(stopwatch.Elapsed.Ticks - (long)timePassed).TotalMilliseconds;
            if (timePassed >= _msFrameDuration)
                log.Warn("Performing the Frame: {0} takes too much time, it exceeds the max. frame duration {1}ms >= {2}ms", _lastFrame - 1, timePassed, _msFrameDuration);
        }

        /// <summary>
        /// Stops the timecode.
        /// </summary>
        private void processStop()
        {
            log.Info("Stop:    [{0}, {1}] Frame: {2,5:G} Time: {3}", Number, Name, _lastFrame, TimeSpan.FromTicks(TimeElapsedInternal));
            try
            {
                Tracks.ForEach(t => t.processStop(), false);
            }
            catch (Exception e)
            {
                log.Error(string.Empty, e);
            }
            IsRecording = false;
        }

        /// <summary>
        /// Calculates what Duration a timecode will have.
        /// But only if the given value is bigger than the current value.
        /// </summary>
        private void calculateDuration()
        {
            try
            {
                if (Tracks.NotEmpty())
                    Duration = Math.Max(Duration, Tracks.ToArray().Max(t => t.Duration));
            }
            catch (Exception e)
            {
                log.Error(string.Empty, e);
            }
        }
    }
}
