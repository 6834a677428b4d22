namespace org.symefen.lumos.Kernel.Run {
    using LumosLIB.Tools.I18n;
    /// <summary>
    /// How strongly a ticker asks to run on its own thread, ordered from weakest (NONE) to
    /// strongest (FORCED). The order matters if values are compared.
    /// </summary>
    public enum EParallelizeMode {
        /// <summary>
        /// Tells the interpreter to not parallelize this ticker.
        /// </summary>
        [T("None")]
        NONE,

        /// <summary>
        /// Tells the interpreter that it may parallelize a ticker unless when specified
        /// NOT to do so.
        /// </summary>
        [T("Allowed")]
        ALLOWED,

        /// <summary>
        /// Strongly recommends running this ticker parallelized if possible
        /// </summary>
        [T("Recommended")]
        RECOMMENDED,

        /// <summary>
        /// The ticker has to run parallelizes for LUMOS to repond properly.
        /// </summary>
        [T("Forced")]
        FORCED
    }
}
