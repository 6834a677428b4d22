namespace org.symefen.lumos.Kernel.Timecode
{
	/// <summary>
	/// A track or marker of a timecode, as the GUI sees it.
	/// </summary>
	public interface IGUITimecodeChild
	{
		string ID { get; }
	}
}
