using System;
using System.Collections.Generic;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;

namespace Lumos.GUI.Windows.TimecodePlayer
{
	/// <summary>
	/// Stand-in for the GUI's base of the timecode player view settings. The kernel only stores these
	/// settings for the GUI, which defines them; here the set of parameters is empty. Kept in the
	/// kernel because it works on kernel parameter types.
	/// </summary>
	[Serializable]
	public abstract class GuiTimecodePlayerViewConfiguration : IParameterable<GenericParameter>
	{
		[field: NonSerialized]
		public event PropertyChangedEvent PropertyChanged;

		public List<GenericParameter> Parameters
		{
			get { return new List<GenericParameter>(); }
		}

		public object getParameter(GenericParameter parameter)
		{
			return null;
		}

		public bool setParameter(GenericParameter parameter, object value)
		{
			return false;
		}

		public bool testParameter(GenericParameter parameter, object value)
		{
			return false;
		}

		/// <summary>
		/// Maps a stored parameter name to the current one; the names are unchanged.
		/// </summary>
		public static string ConvertName(string name)
		{
			return name;
		}
	}
}
