/*
 * Exposes the playback state of every player held by the AudioManager singleton as graph outputs,
 * and lets two boolean inputs pause or stop all of them at once. When the node is added to a
 * graph, it subscribes to the manager's metadata, player-created and player-disposed events and to
 * each player's Tick event. Any of these events recomputes all six outputs and then requests
 * processing. Each output pair gives, for one playback state, the player names joined by "; " and
 * the number of such players. AddDefaultPorts must run before the setters can write anything,
 * because each setter skips a null port.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using NAudio.Wave;
using org.symefen.lumos.Kernel.Audio;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Project;
using System;
using System.Collections.Generic;
using System.Linq;
using static org.symefen.lumos.Kernel.Audio.AudioManager;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class AllSoundFilesNode : AbstractNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SoundFileNode));

        public static readonly string NAME = DummyT._("All Sound Files");

        public static readonly string ALLSOUNDFILES_TYPE = "__AllSoundFiles";

        /// <summary>
        /// Singleton taken in the constructor; its Player collection is read on every refresh, and
        /// AssignEvents subscribes to and unsubscribes from its events.
        /// </summary>
        private AudioManager audioManager;
        private IGraphNodeOutputPort outputPlayingFiles;
        private IGraphNodeOutputPort outputPlayingFilesCount;
        private IGraphNodeOutputPort outputBreakedFiles;
        private IGraphNodeOutputPort outputBreakedFilesCount;
        private IGraphNodeOutputPort outputStoppedFiles;
        private IGraphNodeOutputPort outputStoppedFilesCount;
        private IGraphNodeInputPort inputBreakAll;
        private IGraphNodeInputPort inputStopAll;

        /// <summary>
        /// Writes the names of all Playing players, joined by "; ", to the port. With players A and
        /// B playing, the value is "A; B"; with none playing, it is null rather than an empty
        /// string. Returns false when the port is missing or already holds that value, so an
        /// unchanged state causes no write, and true after a write; the callers shown ignore the
        /// result.
        /// </summary>
        private bool setOutputPlayingFiles()
        {
            if (outputPlayingFiles == null) return false;
            SceneListManager slm = (SceneListManager)SceneListManager.getInstance();
            IEnumerable<AudioManager.PlayerThreadObject> playing = audioManager.Player.Where(p => p.PlaybackState == PlaybackState.Playing);
            string value = null;
            if (playing.NotEmpty())
            {
                value = playing.Select(c => c.Name).Implode("; ");
            }

            if (object.Equals(outputPlayingFiles.Value, value)) return false;

            outputPlayingFiles.Value = value;

            return true;
        }

        /// <summary>
        /// Counts Playing players. The boxed int is compared with object.Equals, so a stored 0
        /// matches 0, but a port value that is still null does not match 0 and gets written.
        /// </summary>
        private bool setOutputPlayingFilesCount()
        {
            if (outputPlayingFilesCount == null) return false;
            var value = audioManager.Player.Count(p => p.PlaybackState == PlaybackState.Playing);
            if (object.Equals(outputPlayingFilesCount.Value, value)) return false;

            outputPlayingFilesCount.Value = value;

            return true;
        }

        /// <summary>
        /// Same scheme as setOutputPlayingFiles, applied to Paused players, which is the state
        /// setInputBreakAll puts them in.
        /// </summary>
        private bool setOutputBreakdFiles ()
        {
            if (outputBreakedFiles == null) return false;
            IEnumerable<AudioManager.PlayerThreadObject> playing = audioManager.Player.Where(p => p.PlaybackState == PlaybackState.Paused);
            string value = null;
            if (playing.NotEmpty())
            {
                value = playing.Select(c => c.Name).Implode("; ");
            }

            if (object.Equals(outputBreakedFiles.Value, value)) return false;

            outputBreakedFiles.Value = value;

            return true;
        }

        private bool setOutputBreakedFilesCount()
        {
            if (outputBreakedFilesCount == null) return false;
            var value = audioManager.Player.Count(p => p.PlaybackState == PlaybackState.Paused);
            if (object.Equals(outputBreakedFilesCount.Value, value)) return false;

            outputBreakedFilesCount.Value = value;

            return true;
        }

        /// <summary>
        /// Writes the names of Stopped players with the same null-when-empty and skip-when-equal
        /// rules as the other name setters.
        /// </summary>
        private bool setOutputStoppedID()
        {
            if (outputStoppedFiles == null) return false;
            IEnumerable<AudioManager.PlayerThreadObject> playing = audioManager.Player.Where(p => p.PlaybackState == PlaybackState.Stopped);
            string value = null;
            if (playing.NotEmpty())
            {
                value = playing.Select(c => c.Name).Implode("; ");
            }

            if (object.Equals(outputStoppedFiles.Value, value)) return false;

            outputStoppedFiles.Value = value;

            return true;
        }

        private bool setOutputStoppedFilesCount()
        {
            if (outputStoppedFilesCount == null) return false;
            var value = audioManager.Player.Count(p => p.PlaybackState == PlaybackState.Stopped);
            if (object.Equals(outputStoppedFilesCount.Value, value)) return false;

            outputStoppedFilesCount.Value = value;

            return true;
        }

        private void setInputBreakAll()
        {
            // Only a value that converts to true acts; false and unconvertible values are ignored.
            if (ConvertToBoolResult(inputBreakAll?.Value) != true) return;
            // Only players that are currently Playing are paused; players that are already paused
            // or stopped are left as they are.
            IEnumerable<AudioManager.PlayerThreadObject> playing = audioManager.Player.Where(p => p.PlaybackState == PlaybackState.Playing);
            playing.ForEach(p => p.Pause());
        }

        private void setInputStopAll()
        {
            if (ConvertToBoolResult(inputStopAll?.Value) != true) return;
            // Every player not already Stopped is stopped, so paused players are stopped as well
            // as playing ones.
            IEnumerable<AudioManager.PlayerThreadObject> playing = audioManager.Player.Where(p => p.PlaybackState != PlaybackState.Stopped);
            playing.ForEach(p => p.Stop());
        }

        public AllSoundFilesNode(GraphNodeID id)
            : base(id, ALLSOUNDFILES_TYPE, KnownCategories.SOUNDS)
        {
            // Only the manager is fetched here; event subscriptions wait until OnAddedToGraph, so
            // a node outside a graph receives no updates.
            this.audioManager = AudioManager.getInstance();
            this.Name = AllSoundFilesNode.NAME;        }

        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            // Pairs with OnRemovedFromGraph and DisposeHook, which both pass false to detach the
            // same handlers.
            AssignEvents(true);
        }

        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();
            AssignEvents(false);
        }

        public override void AddDefaultPorts()
        {
            // A port already in Inputs with this Name is reused; otherwise a new one is created.
            // Name is the lookup key and must stay stable, while ShortName carries the translated
            // label.
            inputBreakAll = Inputs.SingleOrDefault(c => c.Name == "BREAK");
            if (inputBreakAll == null)
            {
                inputBreakAll = AddInputPort(null, "BREAK");
            }

            inputBreakAll.ShortName = DummyT._("BREAK");
            inputBreakAll.ShowAsParameter = false;
            // Hidden from the parameter view and given bool as its default parameter type,
            // matching the true check in setInputBreakAll.
            inputBreakAll.DefaultParameterType = typeof(bool);
            // Fires on any change of the input value; only a true value pauses.
            inputBreakAll.InputValueChanged += (sender, value) =>
            {
                setInputBreakAll();
            };

            inputStopAll = Inputs.SingleOrDefault(c => c.Name == "STOP");
            if (inputStopAll == null)
            {
                inputStopAll = AddInputPort(null, "STOP");
            }

            inputStopAll.ShortName = DummyT._("STOP");
            inputStopAll.ShowAsParameter = false;
            inputStopAll.DefaultParameterType = typeof(bool);
            // Fires on any change of the input value; only a true value stops all players.
            inputStopAll.InputValueChanged += (sender, value) =>
            {
                setInputStopAll();
            };

            // The six outputs follow the same find-or-create pattern, keyed by their untranslated
            // Name strings.
            outputPlayingFiles = Outputs.SingleOrDefault(c => c.Name == "Playing Files");
            if (outputPlayingFiles == null)
            {
                outputPlayingFiles = AddOutputPort(null, "Playing Files");
            }
            outputPlayingFiles.ShortName = DummyT._("Playing Files");

            outputPlayingFilesCount = Outputs.SingleOrDefault(c => c.Name == "Playing Files Count");
            if (outputPlayingFilesCount == null)
            {
                outputPlayingFilesCount = AddOutputPort(null, "Playing Files Count");
            }
            outputPlayingFilesCount.ShortName = DummyT._("Playing Files Count");

            outputBreakedFiles = Outputs.SingleOrDefault(c => c.Name == "Breaked Files");
            if (outputBreakedFiles == null)
            {
                outputBreakedFiles = AddOutputPort(null, "Breaked Files");
            }
            outputBreakedFiles.ShortName = DummyT._("Breaked Files");

            outputBreakedFilesCount = Outputs.SingleOrDefault(c => c.Name == "Breaked Files Count");
            if (outputBreakedFilesCount == null)
            {
                outputBreakedFilesCount = AddOutputPort(null, "Breaked Files Count");
            }
            outputBreakedFilesCount.ShortName = DummyT._("Breaked Files Count");

            outputStoppedFiles = Outputs.SingleOrDefault(c => c.Name == "Stopped Files");
            if (outputStoppedFiles == null)
            {
                outputStoppedFiles = AddOutputPort(null, "Stopped Files");
            }
            outputStoppedFiles.ShortName = DummyT._("Stopped Files");

            outputStoppedFilesCount = Outputs.SingleOrDefault(c => c.Name == "Stopped Files Count");
            if (outputStoppedFilesCount == null)
            {
                outputStoppedFilesCount = AddOutputPort(null, "Stopped Files Count");
            }
            outputStoppedFilesCount.ShortName = DummyT._("Stopped Files Count");

            // Seeds every output from the current players, so the ports are correct before any
            // event arrives; this relies on all ports being assigned above.
            setOutputPlayingFiles();
            setOutputPlayingFilesCount();
            setOutputBreakdFiles();
            setOutputBreakedFilesCount();
            setOutputStoppedID();
            setOutputStoppedFilesCount();
        }
        protected override void DisposeHook()
        {
            base.DisposeHook();
            // Detaches again on dispose, so the manager and its players are left without handlers
            // pointing at this node.
            AssignEvents(false);
        }

        /// <summary>
        /// Always removes the handlers first, so calling it twice with true attaches each handler
        /// only once, and calling it with false clears them all. Tick handlers go onto each player
        /// present at call time; players created or disposed later are handled by
        /// AudioManager_PlayerInitialized and AudioManager_PlayerDisposed.
        /// </summary>
        private void AssignEvents(bool register)
        {
            audioManager.AudioMetadataUpdated -= AudioManager_AudioMetadataUpdated;
            audioManager.PlayerInitialized -= AudioManager_PlayerInitialized;
            audioManager.PlayerDisposed -= AudioManager_PlayerDisposed;

            foreach (AudioManager.PlayerThreadObject p in audioManager.Player)
            {
                p.Tick -= PlayerThreadObject_Tick;
                if (register) p.Tick += PlayerThreadObject_Tick;
            }

            if (register)
            {
                audioManager.AudioMetadataUpdated += AudioManager_AudioMetadataUpdated;
                audioManager.PlayerInitialized += AudioManager_PlayerInitialized;
                audioManager.PlayerDisposed += AudioManager_PlayerDisposed;
            }
        }

        private void AudioManager_AudioMetadataUpdated(object sender, AudioManager.AudioMetadataUpdateEventArgs e)
        {
            setOutputPlayingFiles();
            setOutputPlayingFilesCount();
            setOutputBreakdFiles();
            setOutputBreakedFilesCount();
            setOutputStoppedID();
            setOutputStoppedFilesCount();
            // Processing is requested after every refresh, even when no output value changed.
            OnProcessRequested();
        }

        /// <summary>
        /// Each new player is watched through its Tick event; players that existed before this node
        /// was added get their tick handler when the node's events are assigned.
        /// </summary>
        private void AudioManager_PlayerInitialized(object sender, AudioManager.PlayerThreadEventArgs e)
        {
            e.PlayerThreadObject.Tick += PlayerThreadObject_Tick;
        }

        private void AudioManager_PlayerDisposed(object sender, AudioManager.PlayerThreadEventArgs e)
        {
            // Runs one refresh before detaching the Tick handler, so the outputs are recomputed
            // from the manager's player list at the moment of disposal; sender here is the
            // manager, not the player.
            PlayerThreadObject_Tick(sender, e);
            e.PlayerThreadObject.Tick -= PlayerThreadObject_Tick;
        }


        /// <summary>
        /// Runs on every tick of every watched player and recomputes all six outputs from the full
        /// player list each time. The setters' equality checks keep unchanged ports from being
        /// rewritten, but OnProcessRequested is still called on every tick.
        /// </summary>
        private void PlayerThreadObject_Tick(object sender, PlayerThreadEventArgs e)
        {
            setOutputPlayingFiles();
            setOutputPlayingFilesCount();
            setOutputBreakdFiles();
            setOutputBreakedFilesCount();
            setOutputStoppedID();
            setOutputStoppedFilesCount();
            OnProcessRequested();
        }
    }
}
