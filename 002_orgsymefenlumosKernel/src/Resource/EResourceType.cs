namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// Where a resource is stored (FileDatasourceConstants gives the folder). Several names stand
    /// for the same store.
    /// </summary>
    public enum EResourceType {
        /// <summary>
        /// Inside the loaded project (saved into the project file).
        /// </summary>
        Project,
        PROJECT = Project,
        MANAGED = Project,
        File = Project,
        RESOURCE_TYPE_SETTING = Project,
        ModuleSpecific = Project,
        HIDDEN_LUMOS_DIR = Project,
        /// <summary>
        /// Managed trees found in the project or the local storage.
        /// </summary>
        ManagedTree,
        /// <summary>
        /// Temporary files, deleted at start and end of the kernel.
        /// </summary>
        Temp,
        TEMP = Temp,
        TEMPORARY = Temp,
        REFERENCE = Temp,
        /// <summary>
        /// Autosaved projects.
        /// </summary>
        PROJECT_AUTOSAVE,
        /// <summary>
        /// The project template used for new projects.
        /// </summary>
        DEFAULT_PROJECT,
        /// <summary>
        /// Settings and configurations of the kernel.
        /// </summary>
        CONFIG,
        /// <summary>
        /// Data kept across projects.
        /// </summary>
        Data,
        /// <summary>
        /// Files written and read by the kernel's own processes (e.g. correlations).
        /// </summary>
        INPUT_OUTPUT,
        RAM = INPUT_OUTPUT,
        /// <summary>
        /// Files shipped with the kernel.
        /// </summary>
        LUMOS_RESOURCE,
        /// <summary>
        /// The device library.
        /// </summary>
        DDF
    }
}
