using System;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.Timecode.Markers
{
	/// <summary>
	/// A parameter of a timecode marker.
	/// </summary>
	[Serializable]
	public class MarkerParameter : GenericParameter
	{
		public MarkerParameter(string name, Type type)
			: base(name, type)
		{
		}
	}
}
