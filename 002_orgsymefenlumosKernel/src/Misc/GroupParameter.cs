using System;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.Misc
{
	/// <summary>
	/// A parameter of a device group. The constants are the names the group stores its
	/// parameters under.
	/// </summary>
	[Serializable]
	public class GroupParameter : GenericParameter
	{
		public const string PARA_GROUP_NUMBER = "GroupNumber";
		public const string PARA_GROUP_MASTER = "GroupMaster";
		public const string PARA_GROUP_IMAGE = "GroupImage";

		public GroupParameter(string name, Type type, EGenericParameterOptions options = default(EGenericParameterOptions), params object[] enumValues)
			: base(name, type, options, enumValues)
		{
		}
	}
}
