namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// The content of a resource: a managed tree or plain bytes. Several names stand for the same
    /// content.
    /// </summary>
    public enum ELumosResourceType {
        GENERIC_BYTE_ARRAY,
        File = GENERIC_BYTE_ARRAY,
        GENERAL = GENERIC_BYTE_ARRAY,
        XML = GENERIC_BYTE_ARRAY,
        DDF = GENERIC_BYTE_ARRAY,
        DEFAULT_PROJECT = GENERIC_BYTE_ARRAY,
        MANAGED_TREE,
        MANAGED = MANAGED_TREE,
        Managed = MANAGED_TREE,
        MANAGED_XML = MANAGED_TREE,
        PROJECT = MANAGED_TREE,
        PROJECT_SETTINGS = MANAGED_TREE,
        ModuleSpecific = MANAGED_TREE,
        HIDDEN_LUMOS_DIR = MANAGED_TREE,
        Persistent = MANAGED_TREE,
        CONFIG = MANAGED_TREE
    }
}
