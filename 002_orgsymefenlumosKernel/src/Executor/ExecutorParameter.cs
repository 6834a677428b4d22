/*
 * Describes one executor setting as a GenericParameter with name, value type and allowed enum
 * values, adding a separate name for display.
 */
using System;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.Executor
{
	/// <summary>
	/// A parameter of an executor or its configuration. The constants are display names.
	/// </summary>
	[Serializable]
	public class ExecutorParameter : GenericParameter
	{
		public const string NAME = "Name";
		public const string EXECUTOR_NUMBER = "Executor Number";
		public const string EXECUTOR_BUTTON_1 = "Button 1";
		public const string EXECUTOR_BUTTON_2 = "Button 2";
		public const string EXECUTOR_BUTTON_3 = "Button 3";
		public const string EXECUTOR_BUTTON_4 = "Button 4";
		public const string SWOP_PROTECT = "Swop Protect";

		/// <summary>
		/// Options always take the default of EGenericParameterOptions. When a call lists no
		/// enumValues, an empty array is passed on to the base constructor.
		/// </summary>
		public ExecutorParameter(string name, string displayName, Type type, params object[] enumValues)
			: base(name, type, default(EGenericParameterOptions), enumValues)
		{
			DisplayName = displayName;
		}
	}
}
