/*
 * Kernel plugin that feeds audio playback position into timecode triggers. On startup it hooks
 * every audio player as that player is initialized. On each tick of that player, it converts the
 * output position to milliseconds and writes it to each registered TimecodePlusSceneTrigger.
 */
using BrisaBex3SocketIo.Plugin;
using org.symefen.lumos.Kernel;
using org.symefen.lumos.Kernel.Audio;
using org.symefen.lumos.Kernel.Plugin;
using org.symefen.lumos.Kernel.Scene.Trigger;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

namespace TimecodePlus;

public class TimecodePlus : KernelPluginBase {
	private readonly ILumosLog _logger;

	public TimecodePlus() : base("dbef7d1c-1348-11ed-861d-0242ac120002", "TimecodePlus") {
		_logger = LumosLogger.getInstance(typeof(TimecodePlus));
	}

	protected override void initializePlugin() {
		_logger.Info("Initialized TimecodePlus");
	}

	protected override void shutdownPlugin() { }

	protected override void startupPlugin() {
        AudioManager.getInstance().PlayerInitialized += (_, playerThreadEventArgs) => {
	        var playerThread = playerThreadEventArgs.PlayerThreadObject;
	        playerThread.Tick += (_, _) => {
		        // The position is treated as a byte count, converted to sample frames and then to
		        // milliseconds. For example, 176400 at 16-bit stereo 44100 Hz gives
		        // 176400×1000/16/2×8/44100 = 1000 ms.
		        var wavePositionMs = playerThread.WaveOut.GetPosition() * 1000.0 / playerThread.WaveFormat.BitsPerSample /
		                             playerThread.WaveFormat.Channels * 8 / playerThread.WaveFormat.SampleRate;
		        
		        SceneTriggerManager.getInstance().getSceneTriggers<TimecodePlusSceneTrigger>()
			        .ForEach(t => t.Timecode = (long)wavePositionMs);
	        };
        };
    }
}
