namespace org.symefen.lumos.Kernel.Resource.Datastore {
    /// <summary>
    /// Which copy of a file is read when it is in the profile folder and beside the program.
    /// </summary>
    public enum EReadFilePriority {
        /// <summary>
        /// The copy in the profile folder (used for files without a priority).
        /// </summary>
        PROFILE_FIRST,
        /// <summary>
        /// The newer copy.
        /// </summary>
        DEFAULT
    }
}
