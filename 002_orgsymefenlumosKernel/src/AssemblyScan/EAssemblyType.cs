namespace org.symefen.lumos.Kernel.AssemblyScan {
    /// <summary>
    /// Where an assembly comes from.
    /// </summary>
    public enum EAssemblyType {
        /// <summary>
        /// The kernel and the libraries it ships with.
        /// </summary>
        Core,
        /// <summary>
        /// A plug-in library.
        /// </summary>
        Lib,
        /// <summary>
        /// Built at run time.
        /// </summary>
        Test
    }
}
