using System;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.Executor
{
	/// <summary>
	/// A parameter of an executor page or its configuration. The constants are display names.
	/// </summary>
	[Serializable]
	public class ExecutorPageParameter : GenericParameter
	{
		public const string NAME = "Name";
		public const string PAGE_NUMBER = "Page Number";
		public const string COL_COUNT = "Column Count";

		public ExecutorPageParameter(string name, string displayName, Type type)
			: base(name, type)
		{
			DisplayName = displayName;
		}
	}
}
