namespace org.symefen.lumos.Kernel.Timecode
{
	/// <summary>
	/// The part of a timecode track the GUI uses.
	/// </summary>
	public interface IGUITrack : IGUITimecodeChild
	{
	}
}
