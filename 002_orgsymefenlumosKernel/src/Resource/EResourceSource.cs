namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// Where a data resource is looked for first: the project (frontend) or the local storage
    /// (backend).
    /// </summary>
    public enum EResourceSource {
        FRONTEND_THEN_BACKEND,
        Project = FRONTEND_THEN_BACKEND,
        BACKEND_THEN_FRONTEND
    }
}
