using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Settings {
	/// <summary>
	///		Selection modes used to
	///		define how the normal selection and the range selection
	///		interacts
	/// </summary>
	public enum ESelectionMode : int {
		/// <summary>
		///		Additiv: The range selection adds the nodes to the 
		///		normal selection untill IDs are same.
		/// </summary>
		[T("Additiv")]
		Additiv = 0,
		/// <summary>
		///     Exclusive: The range selection replaces the
		///		normal selection untill IDs are same.
		/// </summary>
		[T("Exclusive")]
		Exclusive = 1
	}
}
