using LumosLIB.Tools;
using LumosLIB.Tools.AudioTools;
using NAudio.Wave;
using org.symefen.lumos.Kernel.AssemblyScan;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Resource.Listener;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene.Trigger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace org.symefen.lumos.Kernel.Audio
{
    /// <summary>
    /// AudioManager Class
    /// </summary>
    public class AudioManager : AbstractAudioManager, IAudioManager, ILumosProjectManager, IResourceProvider, IResourceListener
    {
        #region Constants

        /// <summary>
        /// Created eagerly as a static field, so getInstance always returns this single object.
        /// </summary>
        private static readonly AudioManager instance = new AudioManager();

        /// <summary>
        /// File ending for wav
        /// </summary>
        public const string WAV = ".wav";
        /// <summary>
        /// File ending for mp3
        /// </summary>
        public const string MP3 = ".mp3";
        /// <summary>
        /// File ending for flac
        /// </summary>
        public const string FLAC = ".flac";

        private string tmpDirectory => Path.GetDirectoryName(ResourceManager.getInstance().getTempResourceFilepath());

        #endregion

        private readonly Queue<AudioMetadata> audioResourcesToCalculate = new Queue<AudioMetadata>();

        private readonly ConcurrentDictionary<string, PlayerThreadObject> playerThreads = new ConcurrentDictionary<string, PlayerThreadObject>();

        private Thread calculateThread = null;
        public override string CalculateThreadState => calculateThreadState;
        private string calculateThreadState = null;
        private readonly List<AudioMetadata> audioMetadata = new List<AudioMetadata>();

        public override ReadOnlyCollection<AudioMetadata> AudioMetadata { get { lock (audioResourcesToCalculate) return audioMetadata.ToList().AsReadOnly(); } }

        /// <summary>
        /// All Players
        /// </summary>
        public IEnumerable<PlayerThreadObject> Player => playerThreads.Values;

        /// <summary>
        /// Event after Player was created 
        /// </summary>
        public event EventHandler<PlayerThreadEventArgs> PlayerInitialized;
        /// <summary>
        /// Event after Player was disposed 
        /// </summary>
        public event EventHandler<PlayerThreadEventArgs> PlayerDisposed;
        public event EventHandler<AudioMetadataUpdateEventArgs> AudioMetadataUpdated;

        #region Singleton

        private AudioManager()
        {
        }
        /// <summary>
        /// Get AudioManager
        /// </summary>
        /// <returns> AudioManager </returns>
        public static AudioManager getInstance()
        {
            return instance;
        }
        /// <summary>
        /// Initialize AudioManager
        /// </summary>
        void IManager.initialize()
        {
            // Registration comes before initializeManager so resource requests and change
            // notifications reach this manager once it is set up.
            ResourceManager.getInstance().registerResourceProvider(this);
            ResourceManager.getInstance().registerResourceListener(this);
            NamingManager.getInstance().registerMapping(typeof(AudioManager).Name, lookupAudioManager);

            initializeManager();
        }
        /// <summary>
        /// Shutdown AudioManager
        /// </summary>
        void IManager.shutdown()
        {
            // The manager is shut down first and then deregistered, the reverse of the order used
            // in initialize.
            shutdownManager();
            ResourceManager.getInstance().deregisterResourceProvider(this);
            ResourceManager.getInstance().deregisterResourceListener(this);
            NamingManager.getInstance().deregisterMapping(typeof(AudioManager).Name);
        }

        /// <summary>
        /// The naming lookup ignores the remaining path parts and always resolves to this instance.
        /// </summary>
        private object lookupAudioManager(string[] parts, int pointer)
        {
            return this;
        }
        /// <summary>
        /// Dependencies of AudioManager
        /// </summary>
        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                List<Type> ret = new List<Type>();
                ret.Add(typeof(NamingManager));
                ret.Add(typeof(Misc.CacheManager));
                ret.Add(typeof(ResourceManager));
                ret.Add(typeof(AssemblyManager));
                return ret.AsReadOnly();
            }
        }

        #endregion

        #region AudioManagerMethods

        #region Resource Loader
        #region Resource Methods
        public bool existsResource(EResourceDataType type, string name)
        {
            // Only visual resources are served; the wave and FFT prefixes identify names this
            // provider produces.
            if (type != EResourceDataType.VISUAL_RESOURCE)
                return false;

            if ((name.StartsWith(AbstractAudioManager.SOUND_FILE_WAVE_SMALL)||name.StartsWith(AbstractAudioManager.SOUND_FILE_WAVE_LARGE)||name.StartsWith(AbstractAudioManager.FFT)) || name.StartsWith(AbstractAudioManager.WAVE))
                return true;
            else
                return false;
        }

        public ReadOnlyCollection<LumosDataMetadata> allResources(EResourceDataType type)
        {
            // This provider does not enumerate its resources, so null is returned for every type.
            return null;
        }

        public byte[] loadResource(EResourceDataType type, string name)
        {
            if (type == EResourceDataType.VISUAL_RESOURCE)
            {
                bool large = name.StartsWith(AbstractAudioManager.SOUND_FILE_WAVE_LARGE);
                bool small = !large && name.StartsWith(AbstractAudioManager.SOUND_FILE_WAVE_SMALL);

                if (large)
                    name = name.Remove(0, AbstractAudioManager.SOUND_FILE_WAVE_LARGE.Length);
                else if (small)
                    name = name.Remove(0, AbstractAudioManager.SOUND_FILE_WAVE_SMALL.Length);

                if (large || small)
                {
                    // First throws if no metadata entry has exactly this name. That exception is
                    // not caught here, so the caller receives it.
                    string wave = AudioMetadata.First(s => string.Equals(s.Name, name)).WAVEPath;

                    if (string.IsNullOrEmpty(wave))
                        return null;

                    using (WAVEReader w = new WAVEReader(wave))
                    {
                        int height = 101;

                        int maxWidth = 2000;
                        // Bins per column, so the image is at most maxWidth wide: with 4500 bins the
                        // factor is 2.25, giving 2000 px. Up to 2000 bins it is 1 and every bin
                        // gets its own column.
                        float pixelPerBin = Math.Max(1f, (float)w.Bins / maxWidth);

                        Bitmap bm = new Bitmap((int)(w.Bins / pixelPerBin), height);
                        float last = 0f;
                        float lastMin = 0f;
                        using (Graphics g = Graphics.FromImage(bm))
                        {
                            g.Clear(Color.Transparent);
                            Pen c2 = new Pen(Color.RoyalBlue);
                            Pen c1 = new Pen(Color.DarkBlue);
                            int currentIndex = 0;

                            for (int x = 0; x < bm.Width; x++)
                            {
                                //Es wird nur jede x-te Linie am + Y gemittelt.
                                //Vorteil ist das man nicht die Daten um Y herum berücksichtigen muss
                                //Nachteil ist das es möglicherweise nicht die wahre höchste Lautstärke ist.
                                int currentAmpIndex = (int)Math.Round(pixelPerBin * x, 0);

                                // Rounding can push the last columns past the final bin. Stopping
                                // here leaves any remaining columns transparent instead of reading
                                // out of range.
                                if (currentAmpIndex >= w.Bins)
                                    break;

                                currentIndex = currentAmpIndex;

                                Pair<float, float> bin = w.ReadBin(currentAmpIndex);

                                // ReadBin gives a pair of fractions; Right and Left are scaled by
                                // the 101 px height into the top and bottom y of this column.
                                float max = (bm.Height) * bin.Right;
                                float min = (bm.Height) * bin.Left;
                                float curPointHalfFloatSize = (max + min) / 2f;

                                // From column 1 on, two lines join the previous column's ends to
                                // this one so the outline stays connected. Column 0 has no
                                // predecessor and only gets its own vertical span.
                                if (x != 0)
                                {
                                    g.DrawLine(c2, x - 1, last, x, min);
                                    g.DrawLine(c2, x, max, x, min);
                                    g.DrawLine(c2, x - 1, lastMin, x, max);
                                }
                                else
                                    g.DrawLine(c2, 0, max, 0, min);

                                last = max;
                                lastMin = min;
                            }

                            using (MemoryStream ms = new MemoryStream())
                            {
                                if (bm != null)
                                {
                                    bm.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                    return ms.ToArray();
                                }
                            }
                        }
                    }
                }



                if (name.StartsWith(AbstractAudioManager.FFT) || name.StartsWith(AbstractAudioManager.WAVE))
                {
                    // Matching is by EndsWith, so the name keeps its FFT or WAVE prefix and the
                    // first entry whose name is a suffix of it wins. A short name that is the tail
                    // of a longer one can match the wrong file.
                    AudioMetadata audioInfo = AudioMetadata.FirstOrDefault((s) => name.EndsWith(s.Name));

                    if (audioInfo == null)
                        return null;

                    // The prefix selects which precomputed file is returned. Both paths are set
                    // only after the background calculation has finished, so null is returned
                    // until then.
                    string relative = name.StartsWith(AbstractAudioManager.FFT) ? audioInfo.FFTPath : audioInfo.WAVEPath;

                    if (string.IsNullOrEmpty(relative) || !File.Exists(relative))
                        return null;

                    try
                    {
                        return File.ReadAllBytes(relative);
                    }
                    catch (Exception e)
                    {
                        log.Warn("Unable to read File {0}", e, relative);
                    }
                }
            }
            return null;
        }

        public void resourceChanged(EResourceType type, LumosResourceMetadata meta)
        {
            // This listener fires for both additions and removals. A resource that no longer
            // exists means it was deleted, so its metadata and generated files are dropped.
            bool delete = !ResourceManager.getInstance().existsResource(type, meta);
            if (delete)
            {
                removeAudio(meta.Name);
            }
            else if (checkAndAddAudio(meta.Name))
                calculateAudioFiles();
        }

        private bool removeAudio(string name)
        {
            lock (audioResourcesToCalculate)
            {
                AudioMetadata ai = audioMetadata.FirstOrDefault(a => string.Equals(a.Name, name));
                if (ai != null)
                {
                    // The entry leaves the list before its files are deleted. If File.Delete throws,
                    // the entry is already gone and the true result is not returned.
                    audioMetadata.Remove(ai);
                    if (!string.IsNullOrEmpty(ai.FFTPath) && File.Exists(ai.FFTPath))
                        File.Delete(ai.FFTPath);

                    if (!string.IsNullOrEmpty(ai.WAVEPath) && File.Exists(ai.WAVEPath))
                        File.Delete(ai.WAVEPath);


                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Check if the given audio file exists, if this is yes it will be added to the data structur.
        /// Else false
        /// </summary>
        /// <param name="name">Name of Audio FIle</param>
        /// <returns>bool true if the file was added to the structure. Else false</returns>
        private bool checkAndAddAudio(string name)
        {
            if (!Supported(name))
                return false;

            lock (audioResourcesToCalculate)
            {
                // Duplicates are rejected by exact name. A file already listed is neither queued nor
                // recalculated.
                if (audioMetadata.Any(a => string.Equals(a.Name, name)))
                    return false;

                var rManager = ResourceManager.getInstance();
                var res = rManager.allResources(EResourceDataType.AUDIO).SingleOrDefault(r => string.Equals(r.Name, name));

                if (res == null)
                    return false;

                AudioMetadata m = new AudioMetadata(res);
                // The same object goes into the queue and the list, so the background thread fills in
                // Duration and paths that readers of AudioMetadata then see.
                audioResourcesToCalculate.Enqueue(m);
                audioMetadata.Add(m);
            }

            return true;
        }

        private void calculateAudioFiles()
        {
            lock (audioResourcesToCalculate)
            {
                bool theadNotReady = false;

                // A new thread starts only if none exists or the previous one has left its loop.
                // While one is in it, files just enqueued are picked up by its running loop.
                if (calculateThread == null)
                    theadNotReady = true;
                else if (!calculateThread.IsAlive)
                    theadNotReady = true;

                if (!theadNotReady)
                    return;

                calculateThread = new Thread(() =>
                {
                    log.Info("Calculation Thread started. {0} Files are left", this.audioResourcesToCalculate.Count);
                    calculateThreadState = string.Format("{0} Files are left", this.audioResourcesToCalculate.Count);

                    // The queue and list are shared with the callers of checkAndAddAudio and
                    // closeProject and are only touched under their lock. The loop ends under it
                    // too, clearing calculateThread, so a file queued meanwhile starts a new thread.
                    while (true)
                    {
                        AudioMetadata curAudioFile = null;
                        try
                        {
                            lock (audioResourcesToCalculate)
                            {
                                if (audioResourcesToCalculate.Count == 0)
                                {
                                    // A null state tells readers of CalculateThreadState that no
                                    // calculation is running.
                                    calculateThreadState = null;
                                    calculateThread = null;
                                    break;
                                }
                                curAudioFile = audioResourcesToCalculate.Dequeue();
                            }
                            if (curAudioFile == null)
                            {
                                continue;
                            }

                            // The file being checked is itself in audioMetadata, so this skips it only
                            // when both generated paths are already set on an entry with that name.
                            bool alreadyCalculated;
                            lock (audioResourcesToCalculate)
                                alreadyCalculated = audioMetadata.Any(a => string.Equals(a.Name, curAudioFile.Name)
                                                                    && !string.IsNullOrEmpty(a.FFTPath)
                                                                    && !string.IsNullOrEmpty(a.WAVEPath));


                            if (alreadyCalculated)
                            {
                                continue;
                            }

                            string relative = Path.GetFileName(curAudioFile.Name);
                            var rManager = ResourceManager.getInstance();

                            byte[] fileData = rManager.loadResource(EResourceDataType.AUDIO, relative);
                            // ToMS is called on fileData without a null check. If loadResource returns
                            // null, the exception is caught below and the file is only logged.
                            using (Stream s = fileData.ToMS())
                            {
                                WaveStream realFile = null;

                                switch (Path.GetExtension(relative)?.ToLowerInvariant())
                                {
                                    case WAV:
                                        realFile = new WaveFileReader(s);
                                        break;
                                    case MP3:
                                        realFile = new Mp3FileReader(s);
                                        break;
                                    case FLAC:
                                        // FLAC is accepted by Supported but gets no reader here, so
                                        // Duration stays unset. Details, WAVE and FFT are still
                                        // requested for it below.
                                        break;
                                    default:
                                        break;
                                }

                                if (realFile != null)
                                {
                                    // The stream is converted to PCM and block-aligned so TotalTime
                                    // reflects the decoded length, matching what the player uses.
                                    using (WaveStream blockAlignedStream = new BlockAlignReductionStream(WaveFormatConversionStream.CreatePcmStream(realFile)))
                                    {
                                        curAudioFile.Duration = blockAlignedStream.TotalTime;
                                    }
                                }
                            }

                            curAudioFile.Details = LumosTools.GetDetails(LumosTools.ToMS(fileData), Path.GetExtension(relative));
                            curAudioFile.WAVEPath = AudioTools.GetWAVE(fileData, Path.GetExtension(relative), this.tmpDirectory);
                            curAudioFile.FFTPath = AudioTools.GetFFT(fileData, Path.GetExtension(relative), this.tmpDirectory);

                            log.Info("The FFT & WAVE was calculated for {0} successfully. {1} Files are left", relative, this.audioResourcesToCalculate.Count);
                       
                            // Subscribers are raised on the calculation thread, not the caller's
                            // thread.
                            AudioMetadataUpdated?.Invoke(this, new AudioMetadataUpdateEventArgs(curAudioFile));

                            calculateThreadState = string.Format("{0} Files are left", this.audioResourcesToCalculate.Count);
                        }
                        catch (Exception e)
                        {
                            // A failure only logs. That file's paths stay empty and the loop continues
                            // with the next one.
                            log.Error("Error at calculateThread when calculating {0}", e, curAudioFile?.Name ?? "null");
                        }
                    }
                });
                calculateThread.Name = "AudioManager-FFT Thread";
                calculateThread.Start();
            }
        }
        #endregion
        #region Utility Methods

        private static bool Supported(string relativePath)
        {
            var extension = Path.GetExtension(relativePath)?.ToLowerInvariant();
            return string.Equals(extension, WAV) || string.Equals(extension, MP3) || string.Equals(extension, FLAC);
        }

        #endregion
        #endregion
        #region Player Management
        /// <summary>
        /// Buffer a sample
        /// </summary>
        /// <param name="name">Name of Sample</param>
        /// <param name="playerStateDelegate">The Player State Delegate</param>
        public void Buffer(string name, PlayerStateDelegate playerStateDelegate = null)
        {
            // Buffering uses the same path as playing but leaves the output stopped until it is
            // started.
            Play(name, true, playerStateDelegate);
        }

        /// <summary>
        /// Obtain a PlayerThread associated with the given name
        /// </summary>
        /// <param name="name">Name of PlayerThread</param>
        /// <returns>PlayerThread as <see cref="PlayerThreadObject"/> if Thread exists else null</returns>
        public PlayerThreadObject GetPlayerFromName(string name)
        {
            if (playerThreads.TryGetValue(name, out var player))
                return player;

            return null;
        }

        /// <summary>
        /// Play a Audio sample
        /// </summary>
        /// <param name="name">Name of Sample</param>
        public void Play(string name, bool bufferOnly = false, PlayerStateDelegate playerStateDelegate = null)
        {
            try
            {
                var doAction = false;
                var PlayerName = $"Player: {name}";
                var player = GetPlayerFromName(name);
                // A finished, cancelled or faulted task is replaced by a new one. Only a live task
                // is inspected for its playback state.
                if (player == null || player.PlayTask.Status == TaskStatus.RanToCompletion || player.PlayTask.Status == TaskStatus.Canceled || player.PlayTask.Status == TaskStatus.Faulted)
                    doAction = true;
                else if (player.PlayTask.Status == TaskStatus.Running || player.PlayTask.Status == TaskStatus.WaitingForActivation)
                {
                    switch (player.PlaybackState)
                    {
                        case PlaybackState.Playing:
                            return;
                        // A paused player is resumed rather than restarted, so its position is
                        // kept.
                        case PlaybackState.Paused: //Resume playback
                            player.Play();
                            return;
                        case PlaybackState.Stopped:
                            break;
                    }

                    doAction = true;
                }
                

                if (doAction)
                {
                    if (player != null)
                    {
                        // The old player is cancelled before it is removed and replaced. TryAdd
                        // would fail if the old key were still there.
                        player.Abort();
                        playerThreads.TryRemove(name, out player);
                    }
                

                // The task can start before TryAdd runs on the next line. playerThread waits in a
                // loop until the object is present in the dictionary.
                player = new PlayerThreadObject(Task.Run(async () => { await playerThread(name, bufferOnly, playerStateDelegate); }), name);
                playerThreads.TryAdd(name, player);
                }
            }
            catch (Exception e)
            {
                log.Error("Can't Play: {0}", name, e);
            }
        }

        /// <summary>
        /// Stop a Audio sample
        /// </summary>
        /// <param name="name">Name of Sample</param>
        public void Stop(string name)
        {
            var player = GetPlayerFromName(name);
            if (player == null)
                return;

            try
            {
                player.Stop();
                player.Abort();
            }
            catch (Exception e)
            {
                log.Error("Can't Stop: {0}", name, e);
            }
        }

        /// <summary>
        /// Pause a Audio sample
        /// </summary>
        /// <param name="name">Name of Sample</param>
        public void Pause(string name)
        {
            var player = GetPlayerFromName(name);
            if (player == null)
                return;

            try
            {
                player.Pause();
            }
            catch (Exception e)
            {
                log.Error("Can't Pause: {0}", name, e);
            }
        }

        /// <summary>
        /// The main Player
        /// </summary>
        /// <param name="name">Name of Sample</param>
        /// <param name="bufferOnly">Support Playing or only Buffering</param>
        /// <param name="playStateCallback">The Player State Delegate</param>
        private async Task playerThread(string name, bool bufferOnly, PlayerStateDelegate playStateCallback)
        {
            // Get Player Object
            var player = GetPlayerFromName(name);
            // Waits one millisecond at a time until Play has registered this player under the
            // name. If no player is ever registered, this loop never ends.
            while (player == null)
            {
                await Task.Delay(1);
                player = GetPlayerFromName(name);
            }


            // Abort on the player cancels this token. Play and Stop use it to end an older player
            // task.
            var token = player.CancelToken;
            //Exception catcher
            try
            {
                byte[] fileData = ResourceManager.getInstance().loadResource(EResourceDataType.AUDIO, name);
                //if nothing was loaded, stop
                if (fileData == null)
                {
                    log.Warn("There is no Sound-Rescource with this name");
                    return;
                }

                using (Stream s = LumosTools.ToMS(fileData))
                {
                    WaveStream realFile = null;

                    switch (Path.GetExtension(name)?.ToLowerInvariant())
                    {
                        case WAV:
                            realFile = new WaveFileReader(s);
                            break;
                        case MP3:
                            realFile = new Mp3FileReader(s);
                            break;
                        case FLAC:
                            break;
                        default:
                            break;
                    }


                    if (realFile != null && !token.IsCancellationRequested)
                    {
                        // The player keeps the stream and WaveOut for the control methods. Both
                        // are disposed when these using blocks end, while the player object can
                        // stay in the dictionary.
                        using (WaveStream blockAlignedStream = player.WaveStream = new BlockAlignReductionStream(WaveFormatConversionStream.CreatePcmStream(realFile)))
                        {
                            // FunctionCallback is used so playback callbacks do not depend on a
                            // window message loop on this task's thread.
                            using (WaveOut waveOut = player.WaveOut = new WaveOut(WaveCallbackInfo.FunctionCallback()))
                            {
                                waveOut.Init(blockAlignedStream);

                                PlayerInitialized?.Invoke(this, new PlayerThreadEventArgs(player));

                                // Start playing
                                if (!bufferOnly)
                                {
                                    waveOut.Play();
                                    log.Info("Start playing {0}", name);
                                }
                                else
                                {
                                    playStateCallback?.Invoke(blockAlignedStream, waveOut);
                                    // In buffer mode the output stays initialised but silent until
                                    // someone starts it through the player, or until it is
                                    // cancelled.
                                    while (waveOut.PlaybackState == PlaybackState.Stopped && !token.IsCancellationRequested)
                                        await Task.Delay(40, token);
                                }



                                // Every 40 ms this loop raises Tick, pushes the stream time in
                                // milliseconds to every timecode trigger and calls the state
                                // callback. The loop ends once playback stops.
                                while (waveOut.PlaybackState != PlaybackState.Stopped)
                                {
                                    token.ThrowIfCancellationRequested();
                                    player.RaiseTick();
                                    LumosTools.ForEach(SceneTriggerManager.getInstance().getSceneTriggers<TimecodeSceneTrigger>(), x => x.Timecode = (long)blockAlignedStream.CurrentTime.TotalMilliseconds);
                                    playStateCallback?.Invoke(blockAlignedStream, waveOut);
                                    await Task.Delay(40, token);
                                }
                            }
                        }
                    }

                    log.Info("Finished playing of {0}", name);
                }

                fileData = null;
            }
            catch (Exception e)
            {
                // Cancellation from Stop or from a replacing Play is a normal end and is only
                // logged as info.
                if (e is OperationCanceledException)
                    log.Info("Abort playing of {0}", name);
                else
                    log.Error("Exception at Play: {0}", name, e);
            }
            finally
            {
                // Raised on every exit, including a missing resource and cancellation. The player
                // object is not removed from the dictionary here.
                PlayerDisposed?.Invoke(this, new PlayerThreadEventArgs(player));
            }
        }

        /// <summary>
        /// Set the current Time of given Sample
        /// </summary>
        /// <param name="name">Name of Sample</param>
        /// <param name="time">Time</param>
        public void SetCurrentTime(string name, TimeSpan time)
        {
            try
            {
                //Player wird gesucht
                var player = GetPlayerFromName(name);
                if (player == null)
                    return;

                player.CurrentTime = time;
            }
            catch (Exception e)
            {
                log.Error("Can't set CurrentTime: {0}", name, e);
            }
        }

        /// <summary>
        /// Set the volume of given Sample
        /// </summary>
        /// <param name="name">Name of Sample</param>
        /// <param name="volume">Volume</param>
        public void SetVolume(string name, float volume)
        {
            try
            {
                //Player wird gesucht
                var player = GetPlayerFromName(name);
                if (player == null)
                    return;

                player.Volume = volume;
            }
            catch (Exception e)
            {
                log.Error("Can't set Volume: {0}", name, e);
            }
        }

        /// <summary>
        /// Set the balance of given Sample <paramref name="balance"/>
        /// </summary>
        /// <param name="name">Name of Sample</param>
        /// <param name="balance">Balance</param>
        public void SetBalance(string name, float balance)
        {
            try
            {
                //Player wird gesucht
                var player = GetPlayerFromName(name);
                if (player == null)
                    return;

                player.Balance = balance;
            }
            catch (Exception e)
            {
                log.Error("Can't set Balance: {0}", name, e);
            }
        }

        /// <summary>
        /// Get current playing Position of given Sample <paramref name="name"/>
        /// </summary>
        /// <param name="name">Name of Sample</param>
        /// <returns>Current Time</returns>
        public TimeSpan GetCurrentTime(string name)
        {
            try
            {
                //Player wird gesucht
                var player = GetPlayerFromName(name);

                return player?.CurrentTime ?? TimeSpan.Zero;
            }
            catch (Exception e)
            {
                log.Error("Can't get CurrentTime of Player: {0}", name, e);
            }
            return TimeSpan.Zero;
        }

        public string Name => typeof(AudioManager).Name;

        /// <summary>
        /// Thread where Playing Samples were handled
        /// </summary>
        public class PlayerThreadObject
        {
            /// <summary>
            /// Task of Thread where Playing Samples were handled
            /// </summary>
            internal Task PlayTask { get; private set; }
            /// <summary>
            /// Name of Thread where Playing Samples were handled
            /// </summary>
            public readonly string Name;
            /// <summary>
            /// Token of the Thread
            /// </summary>
            public CancellationToken CancelToken => _cancelTokenSource.Token;
            /// <summary>
            /// Time of the Thread
            /// </summary>
            public event EventHandler<PlayerThreadEventArgs> Tick;
            /// <summary>
            /// Event for Thread Volume Change
            /// </summary>
            public event EventHandler VolumeChanged;


            

            #region WaveObject as Property
            /// <summary>
            /// Get the current playing Position of the Sample in this Thread
            /// </summary>
            public TimeSpan CurrentTime {
                // While stopped, WaveStream returns null, so the time reads zero even if a stream
                // exists.
                get { return PlaybackState != PlaybackState.Stopped ? WaveStream?.CurrentTime ?? TimeSpan.Zero : TimeSpan.Zero; }
                set
                {
                    // The getter below returns null while stopped, so seeking has no effect until
                    // playback is playing or paused.
                    if (WaveStream == null)
                        return;

                    if (WaveStream.CurrentTime != value)
                        WaveStream.CurrentTime = value;
                }
            }
            /// <summary>
            /// Total Size of given Sample in the Thread
            /// </summary>
            public TimeSpan TotalTime => WaveStream?.TotalTime ?? TimeSpan.Zero;
            /// <summary>
            /// The length in bytes of the source (if CanSeek = true) calls get_length
            /// </summary>
            public long Length => PlaybackState != PlaybackState.Stopped ? WaveStream?.Length ?? 0 : 0;
            /// <summary>
            /// Gets the Current Position
            /// </summary>
            public long Position { get { return PlaybackState != PlaybackState.Stopped ? WaveStream?.Position ?? 0 : 0; } }
            /// <summary>
            /// Gets the block alignment for this wave stream
            /// </summary>
            public int BlockAlign => WaveStream?.BlockAlign ?? -1;
            /// <summary>
            /// true if Read is supported
            /// </summary>
            public bool CanRead => WaveStream?.CanRead ?? false;
            /// <summary>
            /// true if Seek is supported
            /// </summary>
            public bool CanSeek => WaveStream?.CanSeek ?? false;
            /// <summary>
            /// true if Write is supported
            /// </summary>
            public bool CanWrite => WaveStream?.CanWrite ?? false;
            /// <summary>
            /// true if a read or write operation can be cancelled
            /// </summary>
            public bool CanTimeout => WaveStream?.CanTimeout ?? false;

            /// <summary>
            /// Get the Wave Format of the Sample in this Thread
            /// </summary>
            public WaveFormat WaveFormat => WaveStream?.WaveFormat;
            #endregion
            #region WaveOut Properties
            /// <summary>
            /// Get The Amount of Buffer in this Thread
            /// </summary>
            public int NumberOfBuffers => WaveOut?.NumberOfBuffers ?? -1;
            /// <summary>
            /// Get the Desired Latency of the Thread
            /// </summary>
            public int DesiredLatency => WaveOut?.DesiredLatency ?? -1;
            /// <summary>
            /// Get the Device Number of the Thread
            /// </summary>
            public int DeviceNumber => WaveOut?.DeviceNumber ?? -1;
            /// <summary>
            /// Playback State of the Thread
            /// </summary>
            public PlaybackState PlaybackState => WaveOut?.PlaybackState ?? PlaybackState.Stopped;
            /// <summary>
            /// Get or Set the Volume of Thread
            /// </summary>
            public float Volume
            {
                get { return WaveOut?.Volume ?? 0f; }
                set
                {
                    if (WaveOut == null)
                        return;

                    // Volume is clamped to the range 0 to 1. VolumeChanged fires only when the
                    // clamped value differs from the current one.
                    value = LumosTools.Limit(value, 0, 1);

                    if (WaveOut.Volume == value)
                        return;

                    WaveOut.Volume = value;
                    VolumeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            /// <summary>
            /// Get or Set the Balance of Thread
            /// </summary>
            public float Balance { get { return 0; } set { } }
            #endregion

            #region UnderlaingObject
            private WaveStream waveStream { get; set; }

            /// <summary>
            /// WaveStream of the Thread. This Object contains almost all Data of Kernel.Audio.Player.PlayerThread.
            /// use this for advanced <see cref="WaveStream"/> Features.
            /// </summary>
            public WaveStream WaveStream
            {
                get
                {
                    // The stream is hidden while stopped. That includes the
                    // buffered-but-not-started state and the time after it has been disposed.
                    if (PlaybackState == PlaybackState.Stopped)
                        return null;

                    return waveStream;
                }
                internal set { waveStream = value; }
            }
            /// <summary>
            /// WaveOut of the Thread. use this for advanced <see cref="WaveOut"/> Features.
            /// </summary>
            public WaveOut WaveOut { get; internal set; }
            #endregion

            private readonly CancellationTokenSource _cancelTokenSource = new CancellationTokenSource();

            /// <summary>
            /// Constructor of PlayerThread
            /// <param name="task">The given Task</param>
            /// <param name="name">The Name of the given Thread</param>
            /// </summary>
            public PlayerThreadObject(Task task, string name)
            {
                this.PlayTask = task;
                this.Name = name;
            }

            /// <summary>
            /// Cancel a Task of Thread
            /// </summary>
            internal void Abort()
            {
                _cancelTokenSource.Cancel();
            }

            /// <summary>
            /// Raise a Tick of Thread
            /// </summary>
            internal void RaiseTick()
            {
                Tick?.Invoke(this, new PlayerThreadEventArgs(this));
            }


            #region Public Control Methods
            /// <summary>
            /// Begin Playback
            /// </summary>
            public void Play()
            {
                WaveOut?.Play();
            }

            /// <summary>
            /// Pause Player of Thread if Playing
            /// </summary>
            public void Pause()
            {
                WaveOut?.Pause();
            }

            /// <summary>
            /// Resume Playing after a Pause of Thread
            /// </summary>
            public void Resume()
            {
                WaveOut?.Resume();
            }

            /// <summary>
            /// Stop Playing and Reset Position of the Player in the Thread
            /// </summary>
            public void Stop()
            {
                WaveOut?.Stop();
            }
            #endregion
        }

        public delegate void PlayerStateDelegate(WaveStream wavestream, WaveOut waveOut);
        #region EventArgs
        public class PlayerThreadEventArgs : EventArgs
        {
            public readonly PlayerThreadObject PlayerThreadObject;

            public PlayerThreadEventArgs(PlayerThreadObject playerThreadObject)
            {
                PlayerThreadObject = playerThreadObject;
            }
        }

        public class AudioMetadataUpdateEventArgs : EventArgs
        {
            public readonly AudioMetadata AudioMetadata;

            public AudioMetadataUpdateEventArgs(AudioMetadata audioMetadata)
            {
                AudioMetadata = audioMetadata;
            }
        }
        #endregion
        #endregion


        #region Borrowed parts
        bool IManager.IsInitialized { get => this.IsInitialized; }
        #endregion

        #region ProjectManager Interface

        ELoadTime ILumosProjectManager.LoadTime => ELoadTime.BEFORE_CONTAINERS;

        public bool Dirty => false;

        /// <inheritdoc />
        void ILumosProjectManager.closeProject(LumosIOContext context)
        {
            lock (this.audioResourcesToCalculate)
            {
                this.audioResourcesToCalculate.Clear();
                // removeAudio takes entries out of the list, so iteration runs over a copy. The outer
                // loop repeats until the list is empty.
                while (this.audioMetadata.Count > 0)
                    this.audioMetadata.ToList().ForEach(c => removeAudio(c.Name));
            }
        }

        /// <inheritdoc />
        void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time)
        {
            var allAudios = ResourceManager.getInstance().allResources(EResourceDataType.AUDIO);
            // ToList forces checkAndAddAudio to run for every resource; Contains alone would stop
            // evaluating at the first true.
            var recalcNeeded = allAudios.Select(c => checkAndAddAudio(c.Name)).ToList();

            // One background thread is started for the whole batch, and only if at least one file
            // was newly queued.
            if (recalcNeeded.Contains(true))
                calculateAudioFiles();

        }

        /// <inheritdoc />
        void ILumosProjectManager.saveProject(LumosIOContext context)
        {
            //Not needed
        }
        #endregion

        #endregion
    }
}
