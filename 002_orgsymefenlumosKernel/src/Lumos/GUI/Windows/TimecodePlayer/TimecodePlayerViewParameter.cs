using System;
using org.symefen.lumos.Kernel.Naming;

namespace Lumos.GUI.Windows.TimecodePlayer
{
	/// <summary>
	/// Stand-in for the GUI's parameter type of the timecode player view settings.
	/// </summary>
	[Serializable]
	public class TimecodePlayerViewParameter : GenericParameter
	{
		public TimecodePlayerViewParameter(string name, Type type)
			: base(name, type)
		{
		}
	}
}
