namespace org.symefen.lumos.Kernel.Timecode.Markers
{
	/// <summary>
	/// Marker values that come from a configuration; a marker has none of its own yet.
	/// </summary>
	public interface IMarkerDefaultableParameter
	{
	}
}
