using org.symefen.lumos.Kernel.DefaultConfiguration;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Timecode
{
	/// <summary>
	/// The default configuration of a timecode (see TimecodeConfiguration).
	/// </summary>
	public interface ITimecodeConfiguration : IDefaultParameterable, ILumosSaveable
	{
		string Name { get; set; }

		ETimecodeTimer Timer { get; set; }
	}
}
