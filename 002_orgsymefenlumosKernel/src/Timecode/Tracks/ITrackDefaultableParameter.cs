namespace org.symefen.lumos.Kernel.Timecode.Tracks
{
	/// <summary>
	/// Track values that come from its configuration; none are read through it yet.
	/// </summary>
	public interface ITrackDefaultableParameter
	{
	}
}
