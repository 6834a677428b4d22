using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.Scene.Trigger;
using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.SceneList.ValuesStack
{
	#region enums
	/// <summary>
	/// Specifies state of the scene.
	/// </summary>
	public enum EOutputState : int
	{
		/// <summary>
		/// Waiting for request.
		/// </summary>
		PAUSE = 1,
		/// <summary>
		/// Pause at the end of run.
		/// </summary>
		REQUEST_PAUSE = 1 << 1,
		/// <summary>
		/// Pause after time delay.
		/// </summary>
		REQUEST_PAUSE_DELAYED = 1 << 2,
		/// <summary>
		/// Fade-in finished, output goes on (e.g. a running effect).
		/// </summary>
		CONTINOUS = 1 << 3,
		/// <summary>
		/// Waiting for end of run to fade out.
		/// </summary>
		REQUEST_FADE_OUT = 1 << 5,
		/// <summary>
		/// Fading out.
		/// </summary>
		FADE_OUT = 1 << 6,
		/// <summary>
		/// Fade finished.
		/// </summary>
		FADE_FINISHED = 1 << 7,
		/// <summary>
		/// ScenenValueList empty: scene was empty, so fading finished without output.
		/// </summary>
		FADE_FINISHED_NO_OUTPUT = 1 << 8,
		/// <summary>
		/// Waiting for end of run to fade in.
		/// </summary>
		REQUEST_FADE_IN = 1 << 9,
		/// <summary>
		/// Fading in.
		/// </summary>
		FADE_IN = 1 << 10,
		/// <summary>
		/// for all request pauses.
		/// </summary>
		ANY_PAUSE = PAUSE | REQUEST_PAUSE | REQUEST_PAUSE_DELAYED
	}
	/// <summary>
	/// Setting for a scene go.
	/// </summary>
	[Flags]
	public enum EGotoOptions : int
	{
		/// <summary>
		/// With [Flags], HasFlag(NONE) is always true, so test for "no options" by comparing with
		/// NONE. Every other member is a single bit and can be combined. In EOutputState, each
		/// member is also a distinct bit, so a mask such as ANY_PAUSE must be tested with a bitwise
		/// AND, not with equality.
		/// </summary>
		NONE = 0,
		/// <summary>
		/// Existing FadeParameters will be changed to the new times.
		/// If there is no existing timing for a modified value the set 
		/// times will be used.
		/// </summary>
		ADJUST_RUNNING_TIMINGS = 0x1,
		/// <summary>
		/// Newly changed values will take the timings set in the GoTo instead 
		/// of the Scene.
		/// Has no meaning together with ADJUST_RUNNING_TIMINGS.
		/// </summary>
		DONT_OVERWRITE_TIMING_FOR_NEW_VALUES = 0x2
	}
	#endregion

	/// <summary>
	/// This interface represents the data of the scene list.
	/// </summary>
	public interface IOutputValuesStack : IProcessable, IDisposable {
		/// <summary>
		/// Gets current index.
		/// </summary>
		int Index { get; }
		/// <summary>
		/// Sets a scene to non tracking or tracking.
		/// This impacts how a goBack will act.
		/// </summary>
		bool NonTracking { get; set; }
		/// <summary>
		///		Sets a scene to autoprepare or not.
		///		This setting affects how a scene and it's ancestors will be prepared.
		/// </summary>
		bool Autoprepare { get; set; }
		/// <summary>
		/// Contains the ranges of prepared indices. This includes the at least one scene before the index.
		/// </summary>
		IEnumerable<AutoprepareRange> AutoprepareRanges { get; }

		//---- the main functions ----//

		/// <summary>
		///		This function contains the calculations to go to a scene by index.
		/// </summary>
		/// <param name="index">destination index.</param>
		/// <param name="options">some options defining details of the move</param>
		/// <param name="timeOffset">an offset to activate mid-fade</param>
		/// <param name="timings">alternative timings defining the fade time of the scene.</param>
		void goTo(int index, EGotoOptions options, long timeOffset, FadeDelayTimings timings);

		/// <summary>
		/// This function contains the calculations to go to a scene by index
		/// with specific values.
		/// </summary>
		/// <param name="index">destination index.</param>
		/// <param name="options">some options defining details of the move</param>
		/// <param name="timeOffset">an offset to activate mid-fade</param>
		/// <param name="timings">alternative timings defining the fade time of the scene.</param>
		/// <param name="propertyTimings">specific timings for the used properties</param>
		void goTo(int index, EGotoOptions options, long timeOffset, FadeDelayTimings timings, PropertyFadeDelayTimings propertyTimings);
		/// <summary>
		///		Changes the autoprepare setting of a specific scene.
		/// </summary>
		void setAutoprepareEnabled(int index, bool enabled);
		/// <summary>
		/// Adds some inOutput values to a scene.
		/// </summary>
		/// <param name="index">destination index.</param>
		/// <param name="val">values to add.</param>
		/// <param name="timings">timings for the values.</param>
		void setOutputValues(int index, IDictionary<DevicePropertyID, IOutputValue> val, FadeDelayTimings timings);
		/// <summary>
		/// Inserts some values to a scene.
		/// </summary>
		/// <param name="index">destination index.</param>
		/// <param name="val">values to insert.</param>
		void insertOutputValues(int index, IDictionary<DevicePropertyID, IOutputValue> val, FadeDelayTimings timings);
		/// <summary>
		/// This function is to delete the values of a scene but keep it.
		/// </summary>
		/// <param name="reorder">reorder the stack if you remove a scene from the middle of the list.</param>
		void removeOutputValues(int index, bool reorder, FadeDelayTimings timings);
		/// <summary>
		/// Re-calculate the after effects of a scene.
		/// </summary>
		/// <param name="index">destination index.</param>
		void setTriggerMetadataForAutoprepare(int index, TriggerMetadata? meta);
		/// <summary>
		///		Sets manual override of scene fade time.
		/// </summary>
		void setFadetimeManual(int index, bool manual);
		/// <summary>
		/// Manual sets the percentage of the fading progress (if FADE_FINISHED exists it will be resumed).
		/// </summary>
		/// <param name="percent">percentage</param>
		/// <returns>whether percent is inside of range of [0, 1]</returns>
		bool setFadePercentage(int index, double percent);
		/// <summary>
		/// Checks whether index exists
		/// </summary>
		bool IsIndexExisting(int index);
	}
}
