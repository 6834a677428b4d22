namespace org.symefen.lumos.Kernel.Timecode
{
	/// <summary>
	/// Timecode values that come from its configuration.
	/// </summary>
	public interface ITimecodeDefaultableParameter
	{
		string Name { get; set; }
	}
}
