/*
 * Turns a running playback timecode in milliseconds into scene triggers, using scene expressions
 * named "timecode+" in hh:mm:ss or hh:mm:ss.ff form. Setting Timecode stores the new value and
 * pulses a monitor, which wakes a dedicated worker thread. The worker swaps the value into
 * _actualTimecode under the lock and then checks the running scene's trigger value outside it.
 * That check either reports how long the scene still waits or triggers it, and only forward
 * timecode moves are acted on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.Scene.Trigger;

namespace BrisaBex3SocketIo.Plugin;

public class TimecodePlusSceneTrigger : AbstractSceneTrigger<long> {

	/// <summary>
	/// Hours take any two digits, while minutes and seconds run 00–59. The optional frame part is
	/// 00–24.
	/// </summary>
	private static readonly Regex timecodeRegex =
        new("^[0-9]{2}:[0-5][0-9]:[0-5][0-9](\\.(([0-1][0-9])|20|21|22|23|24))?$", RegexOptions.ExplicitCapture);
    
    private readonly ILumosRunable timecodeThread;
    
    /// <summary>
    /// _actualTimecode is the last value the worker processed, and _newTimecode is the latest value
    /// written. They differ only while an update is pending.
    /// </summary>
    private long _actualTimecode;
    private long _newTimecode;
    private readonly object newTimecodeLocker = new();
    
    public TimecodePlusSceneTrigger() {
		Enabled = true;
		timecodeThread = ThreadManager.getInstance().ProcessAction(timecodeThreadRun);
		timecodeThread.Name = "TimecodePlusSceneTrigger";
		timecodeThread.Start();
    }

    public long Timecode {
        get => _actualTimecode;
        // The pulse has to be sent while holding newTimecodeLocker, because Monitor.Pulse requires
        // it. Without the pulse, a worker blocked in Wait would never see the new value.
        set {
            _newTimecode = value;
            lock (newTimecodeLocker) {
                System.Threading.Monitor.Pulse(newTimecodeLocker);
            }
        }
    }

    public override ReadOnlyCollection<TriggerObject> SupportedExpressions {
		get {
			List<TriggerObject> list = new List<TriggerObject>();
			list.Add(new TriggerObject(timecodeRegex, "timecode+", "00:01:00", "00:00:50.15", "01:00:15.03"));
            return list.AsReadOnly();
        }
    }
    
    private class TimecodeSceneBag : SceneBag<long>, IComparable<TimecodeSceneBag> {
		public TimecodeSceneBag(IScene scene, string name, long triggerValue) : base(scene, name, triggerValue) {}

		public override ETriggerStyle Style => ETriggerStyle.TimeCode;

		int IComparable<TimecodeSceneBag>.CompareTo(TimecodeSceneBag other) {
			return TriggerValue.CompareTo(other.TriggerValue);
		}

		/// <summary>
		/// Reverses ParseString at 40 ms per frame. For example, 3615120 gives millis 120, frames
		/// 3, seconds 15 and minutes 0, with 60 total minutes making 1 hour, so the result is
		/// "01:00:15.03".
		/// </summary>
		public override string ToString() {
			long val = TriggerValue;
			long millis = val % 1000;
			long totalSeconds = (val - millis) / 1000;
			long frames = millis / 40;
			long seconds = totalSeconds % 60;
			long totalMinutes = (totalSeconds - seconds) / 60;
			long minutes = totalMinutes % 60;
			return String.Format("{0:00}:{1:00}:{2:00}.{3:00}", (totalMinutes - minutes) / 60, minutes, seconds, frames);
		}
	}

	protected override bool createOrUpdateSceneBag(IScene scene, string name, string trigger, SceneBag<long> existing, out SceneBag<long> newOne) {
        newOne = null;
        if (!name.Equals("timecode+")) return false;
        Match m = timecodeRegex.Match(trigger);
        if (!m.Success) return false;

        // m.Value is the whole input, because the pattern is anchored at both ends. An existing
        // bag is updated in place, and otherwise a new bag is handed back through newOne.
        long value = ParseString(m.Value);
        if(existing == null)
            newOne = new TimecodeSceneBag(scene, name, value);
        else
            existing.TriggerValue = value;

        return true;
    }

	/// <summary>
	/// A scene that is not yet running is started for list start, fading, playing or GO. Every
	/// other case yields NONE.
	/// </summary>
	protected override ETriggerAction performTriggerScene(IScene scene, SceneBag<long> bag, ETriggerReason reason, bool isRunning, long? prevSceneOffset, long? prevSceneDuration) {
		switch (reason) {
			case ETriggerReason.SCENELIST_START:
			case ETriggerReason.SCENE_FADING:
			case ETriggerReason.SCENE_PLAYING:
				// start and stop on first setting scene
				if (!isRunning) // setting first scene and scene can restart -> just start the scene
					return ETriggerAction.RUNNING;
				break;

			case ETriggerReason.GO:
				// do it normally
				if (!isRunning) // set scene no running
					return ETriggerAction.RUNNING;
				break;
		}
		
		return ETriggerAction.NONE;
	}

    private bool timecodeThreadRun(RunContext ctx) {
        if (!base.TriggerThreadRunPredicate) return false;

        long oldTimecode, newTimecode;
        lock (newTimecodeLocker) {
            // The loop guards against spurious wakeups and against pulses that carry an unchanged
            // value. It blocks until the written value really differs from the processed one.
            while (_newTimecode == _actualTimecode)
	            System.Threading.Monitor.Wait(newTimecodeLocker);

            oldTimecode = _actualTimecode;
            newTimecode = _newTimecode;
            _actualTimecode = _newTimecode;
        }  

        // Runs after the lock is released, so that setters are not held up while scenes are
        // evaluated.
        triggerScenesByTimecode(oldTimecode, newTimecode);

        return true;
    }

    public override void Trigger() {
        triggerScenesByTimecode(_actualTimecode, _newTimecode);
    }

    private void triggerScenesByTimecode(long actualTC, long newTC) {
		// Equal or backward timecodes are ignored.
		if(newTC <= actualTC || RunningScene == null) return;

		TimecodeSceneBag t = (TimecodeSceneBag) RunningScene;
		// For example, with a trigger value of 60000 and newTC of 45000, msLeft is 15000 and
		// elapsedFraction is 0.75.
		if (t.TriggerValue > newTC) {
			long msLeft = t.TriggerValue - newTC;
			double elapsedFraction = newTC / (double)t.TriggerValue;
			InformWaitScene(t, msLeft, elapsedFraction);
		}
		else
        	triggerScene(t, true);
    }

    private void InformWaitScene(TimecodeSceneBag b, long msLeft, double elapsedFraction) {
        OnSceneWaiting(new WaitEventArgs(msLeft, elapsedFraction, true, b.Scene.ID,
			b.Scene.SceneIndex));
    }

	protected override TriggerEventArgs CreateTriggerArgs(SceneBag<long> bag) {
		// Milliseconds are converted to TimeSpan ticks, at 10,000 per ms, and sent as an absolute
		// start offset.
		long ticks = (bag).TriggerValue * TimeSpan.TicksPerMillisecond;
		var startOptions = TriggerEventArgs.EOffsetOptions.ABSOLUTE;
		return new TriggerEventArgs(bag.Scene.ID, bag.Scene.SceneIndex, ticks, startOptions);
	}

    private long ParseString(string input) {
		long p = 0;
    	// "01:00:15.03" splits into four parts. The default case adds 3×40, the next adds 15×1000
    	// and then 0×60000, and case 1 adds 1×3600000, giving 3615120. Because of the goto chain,
    	// each shorter form falls through to the larger units.
    	string[] split = input.Split(':', '.');
        switch (split.Length) {
            case 0:
                return p;

            case 1:
                if (!String.IsNullOrEmpty(split[0]))
                    p += (Convert.ToInt32(split[0]) * 60 * 60 * 1000);
				goto case 0;

            case 2:
                if (!String.IsNullOrEmpty(split[1]))
                    p += (Convert.ToInt32(split[1]) * 60 * 1000);
				goto case 1;

            case 3:
                if (!String.IsNullOrEmpty(split[2]))
                    p += (Convert.ToInt32(split[2]) * 1 * 1000);
				goto case 2;

            default:
                if (!String.IsNullOrEmpty(split[3]))
                    p += (Convert.ToInt32(split[3]) * 40);
				goto case 3;
        }
    }

}
