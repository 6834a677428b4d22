/*
 * Exposes one audio file known to the AudioManager as a graph node. The AudioFile input holds a
 * name, which is resolved to metadata through the manager. The AudioFile setter moves the node's
 * subscriptions to the manager's player events and refreshes every output. While a player for that
 * name exists, its Tick and VolumeChanged events keep time, position, playback state and volume
 * current. The PLAY, BREAK and STOP inputs call the manager by file name, and Volume either goes
 * to the live player or is mirrored to the Volume output.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Audio;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using org.symefen.lumos.Kernel.Resource;
using System;
using System.IO;
using System.Linq;
using static org.symefen.lumos.Kernel.Audio.AudioManager;
using static org.symefen.lumos.Kernel.Audio.AudioMetadata;
using AudioFile = org.symefen.lumos.Kernel.Audio.AudioMetadata;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
	public class SoundFileNode : AbstractNode, IWrapperGraphNode
	{
		private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SoundFileNode));

		public static readonly string NAME = DummyT._("Sound File");
		public static readonly string SOUNDFILE_TYPE = "__SoundFile";

		private IGraphNodeOutputPort outputAudioFile;
		private IGraphNodeOutputPort outputDuration;
		private IGraphNodeOutputPort outputCurrentTime;
		private IGraphNodeOutputPort outputPosition;
		private IGraphNodeOutputPort outputVolume;
		private IGraphNodeOutputPort outputPlaybackState;
		private IGraphNodeOutputPort outputDetails;
		private IGraphNodeOutputPort outputFFTPath;
		private IGraphNodeOutputPort outputWAVEPath;
		private IGraphNodeInputPort inputAudioFile;
		private IGraphNodeInputPort inputPlay;
		private IGraphNodeInputPort inputBreak;
		private IGraphNodeInputPort inputStop;
		private IGraphNodeInputPort inputVolume;
		/// <summary>
		/// Reports the AudioFile input's name and current value for the wrapper interface; the
		/// value is the file name as text, or null when the input is empty.
		/// </summary>
		public string MemberInputName => inputAudioFile.Name;

		public string MemberInputValue => inputAudioFile.Value?.ToString();

		/// <summary>
		/// Backing field; the output setters read this field directly rather than the property.
		/// </summary>
		private AudioMetadata audioFile;
		private AudioMetadata AudioFile
		{
			get => audioFile;
			// Unsubscribes from the old file before subscribing for the new one, so handlers are
			// never attached twice; the reference check skips all work when the same metadata is
			// assigned again.
			set
			{
				if (audioFile != value)
				{
					if (audioFile != null)
					{
						AudioManager.getInstance().PlayerInitialized -= AudioManager_PlayerInitialized;
						AudioManager.getInstance().PlayerDisposed -= AudioManager_PlayerDisposed;
						if (this.playerThread != null)
						{
							this.playerThread.Tick -= PlayerThreadObject_Tick;
							this.playerThread.VolumeChanged -= PlayerThreadObject_VolumeChanged;
							this.playerThread = null;
						}
					}
					audioFile = value;
					if (audioFile != null)
					{
						AudioManager.getInstance().PlayerInitialized += AudioManager_PlayerInitialized;
						AudioManager.getInstance().PlayerDisposed += AudioManager_PlayerDisposed;
					}

					// The manager raises PlayerInitialized only when a player starts, so a player
					// already running for this name is looked up and attached here; otherwise its
					// events would be missed until the next start.
					var playerThread = audioFile == null ? null : AudioManager.getInstance().GetPlayerFromName(audioFile.Name);
					if (playerThread != null) AudioManager_PlayerInitialized(this, new PlayerThreadEventArgs(playerThread));

					// Refreshes every output; each setter returns early when its port is missing
					// or its value is unchanged.
					setOutputAudioFile();
					setOutputDuration();
					setOutputCurrentTime();
					setOutputPosition();
					setOutputVolume();
					setOutputPlaybackState();
					setOutputDetails();
					setOutputFFTPath();
					setOutputWAVEPath();
				}
			}
		}

		/// <summary>
		/// Set only by AudioManager_PlayerInitialized; cleared by the AudioFile setter or
		/// AudioManager_PlayerDisposed.
		/// </summary>
		private PlayerThreadObject playerThread;

		#region Dispose

		/// <summary>
		/// Drops the metadata subscription, then assigning null runs the setter's unsubscribe path
		/// for player events.
		/// </summary>
		protected override void DisposeHook()
		{
			base.DisposeHook();

			AssignEvents(false);
			AudioFile = null;
		}

		#endregion



		#region DMXNode

		public SoundFileNode(GraphNodeID id) : base(id, SOUNDFILE_TYPE, KnownCategories.SOUNDS)
		{
			Name = NAME;
		}

		/// <summary>
		/// Resolves the file from the input's current value before subscribing, so a value restored
		/// with the node takes effect on insertion.
		/// </summary>
		protected override void OnAddedToGraph()
		{
			base.OnAddedToGraph();

			setAudioFileInternal();
			AssignEvents(true);
		}

		protected override void OnRemovedFromGraph()
		{
			base.OnRemovedFromGraph();

			AssignEvents(false);
			AudioFile = null;
		}
		#endregion



		#region Assign EventHandlers

		/// <summary>
		/// Removing first makes the call idempotent: calling with true twice still leaves exactly
		/// one subscription, and false leaves none.
		/// </summary>
		private void AssignEvents(bool register)
		{
			AudioManager.getInstance().AudioMetadataUpdated -= AudioManager_AudioMetadataUpdated;

			if (register) AudioManager.getInstance().AudioMetadataUpdated += AudioManager_AudioMetadataUpdated;
		}

		#endregion



		#region process updated AudioMetadata

		private void AudioManager_AudioMetadataUpdated(object sender, AudioManager.AudioMetadataUpdateEventArgs e)
		{
			// Ignores updates for other files; a matching update refreshes all outputs and then
			// asks the graph to reprocess, even if no output value changed.
			if (!e.AudioMetadata.Equals(AudioFile)) return;

			setOutputAudioFile();
			setOutputDuration();
			setOutputCurrentTime();
			setOutputPosition();
			setOutputVolume();
			setOutputDetails();
			setOutputPlaybackState();
			setOutputFFTPath();
			setOutputWAVEPath();

			OnProcessRequested();
		}
		#endregion



		#region Output Changed Events

		//outputAudioFile
		private bool setOutputAudioFile()
		{
			// Each setter follows this pattern: false when the port is absent or already holds the
			// value, true only after an actual write, so callers can skip reprocessing.
			if (outputAudioFile == null) return false;
			if (object.Equals(outputAudioFile.Value, audioFile?.Name)) return false;

			outputAudioFile.Value = audioFile?.Name;
			return true;
		}

		//outputDuration
		private bool setOutputDuration()
		{
			if (outputDuration == null) return false;
			if (object.Equals(outputDuration.Value, audioFile?.Duration)) return false;

			outputDuration.Value = audioFile?.Duration;
			return true;
		}

		//outputVolume
		private bool setOutputVolume()
		{
			if (outputDuration == null) return false;

			// A live player's float volume is widened to double, so 0.8f appears as
			// 0.800000011920929; with no player, the Volume input's numeric value is shown
			// instead.
			float? playerThreadVolume = playerThread?.Volume;
			double? volumePlaerThreadOrVolume = playerThreadVolume;
			if (playerThread == null) volumePlaerThreadOrVolume = inputVolume.Value.TryConvertToDouble();

			if (object.Equals(outputVolume.Value, volumePlaerThreadOrVolume)) return false;

			outputVolume.Value = volumePlaerThreadOrVolume;
			return true;
		}

		//outputCurrentTime
		private bool setOutputCurrentTime()
		{
			if (outputDuration == null) return false;
			if (object.Equals(outputCurrentTime.Value, playerThread?.CurrentTime)) return false;

			outputCurrentTime.Value = playerThread?.CurrentTime;
			return true;
		}

		//outputPosition
		private bool setOutputPosition()
		{
			if (outputDuration == null) return false;

			// With no player or no reported position, the output is cleared once; later calls
			// return false while it stays null.
			if (playerThread == null || playerThread.Position == null)
			{
				if (outputPosition.Value != null)
				{
					outputPosition.Value = null;
					return true;
				}
				return false;
			}

			// Scales the player's position against its length using the Limit behavior; this only
			// runs when a player reports a position.
			double convertedValue = LumosTools.RuleOfThree(playerThread.Position, playerThread.Length, 0, 1, 0, LumosTools.ERuleOfThreeBehavior.Limit);
			if (object.Equals(outputPosition.Value, convertedValue)) return false;

			outputPosition.Value = convertedValue;
			return true;
		}

		//outputPlaybackState
		private bool setOutputPlaybackState()
		{
			if (outputPlaybackState == null) return false;
			if (object.Equals(outputPlaybackState.Value, playerThread?.PlaybackState)) return false;

			outputPlaybackState.Value = playerThread?.PlaybackState;
			return true;
		}

		//outputDetails
		private bool setOutputDetails()
		{
			if (outputDetails == null) return false;
			if (object.Equals(outputDetails.Value, audioFile?.Details)) return false;

			outputDetails.Value = audioFile?.Details;
			return true;
		}

		//outputFFTPath
		private bool setOutputFFTPath()
		{
			if (outputFFTPath == null) return false;
			if (object.Equals(outputFFTPath.Value, audioFile?.FFTPath)) return false;

			outputFFTPath.Value = audioFile?.FFTPath;
			return true;
		}

		//outputWAVEPath
		private bool setOutputWAVEPath()
		{
			if (outputWAVEPath == null) return false;
			if (object.Equals(outputWAVEPath.Value, audioFile?.WAVEPath)) return false;

			outputWAVEPath.Value = audioFile?.WAVEPath;
			return true;
		}

		#endregion



		#region Add Ports

		public override void AddDefaultPorts()
		{
			//AudioFile
			inputAudioFile = Inputs.SingleOrDefault(c => c.Name == "AudioFile") ?? AddInputPort(null, "AudioFile");
			inputAudioFile.ShortName = DummyT._("AudioFile");
			inputAudioFile.DefaultParameterType = typeof(AudioFile);
			// Keeps any existing value and falls back to the default entry only when the port is
			// empty.
			inputAudioFile.Value = inputAudioFile.Value ?? AudioFile.DEFAULT;
			// Any change of the file name re-resolves the metadata, which may swap player
			// subscriptions and refresh all outputs.
			inputAudioFile.InputValueChanged += (sender, value) => setAudioFileInternal();

			//PLAY
			inputPlay = Inputs.SingleOrDefault(c => c.Name == "PLAY") ?? AddInputPort(null, "PLAY");
			inputPlay.ShortName = DummyT._("PLAY");
			inputPlay.DefaultParameterType = typeof(object);
			// The three trigger inputs are hidden as parameters and act only on incoming values.
			inputPlay.ShowAsParameter = false;
			inputPlay.InputValueChanged += (sender, value) => setInputPlay();

			//BREAK
			inputBreak = Inputs.SingleOrDefault(c => c.Name == "BREAK") ?? AddInputPort(null, "BREAK");
			inputBreak.ShortName = DummyT._("BREAK");
			inputBreak.DefaultParameterType = typeof(object);
			inputBreak.ShowAsParameter = false;
			inputBreak.InputValueChanged += (sender, value) => setInputBreak();

			//STOP
			inputStop = Inputs.SingleOrDefault(c => c.Name == "STOP") ?? AddInputPort(null, "STOP");
			inputStop.ShortName = DummyT._("STOP");
			inputStop.DefaultParameterType = typeof(object);
			inputStop.ShowAsParameter = false;
			inputStop.InputValueChanged += (sender, value) => setInputStop();

			//Volume
			inputVolume = Inputs.SingleOrDefault(c => c.Name == "Volume") ?? AddInputPort(null, "Volume");
			inputVolume.ShortName = DummyT._("Volume");
			inputVolume.DefaultParameterType = typeof(double);
			inputVolume.InputValueChanged += (sender, value) => setInputVolume();

			//AudioFile
			outputAudioFile = Outputs.SingleOrDefault(c => c.Name == "AudioFile") ?? AddOutputPort(null, "AudioFile");
			outputAudioFile.ShortName = DummyT._("AudioFile");

			//Duration
			outputDuration = Outputs.SingleOrDefault(c => c.Name == "Duration") ?? AddOutputPort(null, "Duration");
			outputDuration.ShortName = DummyT._("Duration");

			//Current Time
			outputCurrentTime = Outputs.SingleOrDefault(c => c.Name == "Current Time") ?? AddOutputPort(null, "Current Time");
			outputCurrentTime.ShortName = DummyT._("Current Time");


			//Position
			outputPosition = Outputs.SingleOrDefault(c => c.Name == "Position") ?? AddOutputPort(null, "Position");
			outputPosition.ShortName = DummyT._("Position");

			//Volume
			outputVolume = Outputs.SingleOrDefault(c => c.Name == "Volume") ?? AddOutputPort(null, "Volume");
			outputVolume.ShortName = DummyT._("Volume");

			//PlaybackState
			outputPlaybackState = Outputs.SingleOrDefault(c => c.Name == "PlaybackState") ?? AddOutputPort(null, "PlaybackState");
			outputPlaybackState.ShortName = DummyT._("PlaybackState");

			//Details
			outputDetails = Outputs.SingleOrDefault(c => c.Name == "Details") ?? AddOutputPort(null, "Details");
			outputDetails.ShortName = DummyT._("Details");

			//FFTPath
			outputFFTPath = Outputs.SingleOrDefault(c => c.Name == "FFTPath") ?? AddOutputPort(null, "FFTPath");
			outputFFTPath.ShortName = DummyT._("FFTPath");

			//WAVEPath
			outputWAVEPath = Outputs.SingleOrDefault(c => c.Name == "WAVEPath") ?? AddOutputPort(null, "WAVEPath");
			outputWAVEPath.ShortName = DummyT._("WAVEPath");
		}
		#endregion



		#region inputEvents

		//inputAudioFile
		private void setAudioFileInternal() => AudioFile = GetAudioFile(inputAudioFile.Value);

		private static AudioMetadata GetAudioFile(object newValue)
		{
			// Null or blank input yields null, which detaches the node from all player events.
			// Otherwise the name is matched with the default ordinal, case-sensitive comparison,
			// and an unknown name also yields null.
			string val = (newValue == null) ? string.Empty : newValue.ToString();
			if (!string.IsNullOrWhiteSpace(val)) return AudioManager.getInstance().AudioMetadata.FirstOrDefault(m => string.Equals(m.Name, val));
			return null;
		}

		//PLAY
		private void setInputPlay()
		{
			// Acts only when a file is resolved and the input converts to true; false or
			// unconvertible values are ignored, so a falling trigger edge does nothing.
			if (AudioFile == null) return;

			bool? playResult = ConvertToBoolResult(inputPlay?.Value);
			if (playResult == true) AudioManager.getInstance().Play(AudioFile.Name, false, null);
		}

		//BREAK
		private void setInputBreak()
		{
			if (AudioFile == null) return;

			bool? breakResult = ConvertToBoolResult(inputBreak?.Value);
			if (breakResult == true) AudioManager.getInstance().Pause(AudioFile.Name);
		}

		//STOP
		private void setInputStop()
		{
			if (AudioFile == null) return;

			bool? stopResult = ConvertToBoolResult(inputStop?.Value);
			if (stopResult == true) AudioManager.getInstance().Stop(AudioFile.Name);
		}

		//Volume
		private void setInputVolume()
		{
			// A non-numeric value is ignored. With a live player, only the player is updated, and
			// the output follows through PlayerThreadObject_VolumeChanged; without one, the output
			// mirrors the input directly.
			var volume = inputVolume.Value.TryConvertToDouble();
			if (volume != null)
				if (playerThread != null) playerThread.Volume = (float)volume.Value;
				else setOutputVolume();
		}

		#endregion



		#region PlayerThread

		private void AudioManager_PlayerInitialized(object sender, PlayerThreadEventArgs e)
		{
			// Players are matched to this node by name alone; on a match, the node keeps the
			// player and listens to its tick and volume events.
			if (!e.PlayerThreadObject.Name.Equals(AudioFile.Name)) return;

			playerThread = e.PlayerThreadObject;
			e.PlayerThreadObject.Tick += PlayerThreadObject_Tick;
			e.PlayerThreadObject.VolumeChanged += PlayerThreadObject_VolumeChanged;
		}

		private void AudioManager_PlayerDisposed(object sender, PlayerThreadEventArgs e)
		{
			if (!e.PlayerThreadObject.Name.Equals(AudioFile.Name)) return;

			// Runs one last tick while playerThread still points at the disposed player, so its
			// final time, position and state reach the outputs. Clearing it afterwards makes later
			// refreshes show the no-player values.
			PlayerThreadObject_Tick(sender, e);
			e.PlayerThreadObject.Tick -= PlayerThreadObject_Tick;
			e.PlayerThreadObject.VolumeChanged -= PlayerThreadObject_VolumeChanged;
			playerThread = null;
		}

		/// <summary>
		/// A tick refreshes only the playback-related outputs and always requests processing,
		/// whether or not anything changed.
		/// </summary>
		private void PlayerThreadObject_Tick(object sender, PlayerThreadEventArgs e)
		{
			setOutputCurrentTime();
			setOutputPosition();
			setOutputPlaybackState();
			OnProcessRequested();
		}

		private void PlayerThreadObject_VolumeChanged(object sender, EventArgs e)
		{
			// Requests processing only when the displayed volume actually changed, which avoids
			// reprocessing on repeated identical volume events.
			if (setOutputVolume()) OnProcessRequested();
		}

		#endregion
	}
}
