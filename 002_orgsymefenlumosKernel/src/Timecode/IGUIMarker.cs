namespace org.symefen.lumos.Kernel.Timecode
{
	/// <summary>
	/// The part of a timecode marker the GUI uses.
	/// </summary>
	public interface IGUIMarker : IGUITimecodeChild
	{
	}
}
