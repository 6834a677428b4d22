using org.symefen.lumos.Kernel.Timecode.Tracks;

namespace org.symefen.lumos.Kernel.Timecode
{
	/// <summary>
	/// The part of a timecode the GUI and the input graph use. Times are in ticks.
	/// </summary>
	public interface IGUITimecode
	{
		string ID { get; }

		ETimecodeState State { get; }

		long TimeElapsed { get; }

		long Duration { get; }
	}
}
