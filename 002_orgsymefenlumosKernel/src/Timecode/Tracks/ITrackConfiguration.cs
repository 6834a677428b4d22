using org.symefen.lumos.Kernel.DefaultConfiguration;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Timecode.Tracks
{
	/// <summary>
	/// The default configuration of a timecode track (see TrackConfiguration).
	/// </summary>
	public interface ITrackConfiguration : IDefaultParameterable, ILumosSaveable
	{
	}
}
