using System;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.Timecode
{
	/// <summary>
	/// A parameter of a timecode or its configuration.
	/// </summary>
	[Serializable]
	public class TimecodeParameter : GenericParameter
	{
		public TimecodeParameter(string name, string displayName, Type type)
			: base(name, type)
		{
			DisplayName = displayName;
		}
	}
}
