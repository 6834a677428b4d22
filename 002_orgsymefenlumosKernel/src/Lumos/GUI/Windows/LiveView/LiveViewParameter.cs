using System;
using org.symefen.lumos.Kernel.Naming;

namespace Lumos.GUI.Windows.LiveView
{
	/// <summary>
	/// Stand-in for the GUI's parameter type of the stage view settings.
	/// </summary>
	[Serializable]
	public class LiveViewParameter : GenericParameter
	{
		public LiveViewParameter(string name, Type type)
			: base(name, type)
		{
		}
	}
}
