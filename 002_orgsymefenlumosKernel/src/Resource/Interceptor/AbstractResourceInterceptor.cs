namespace org.symefen.lumos.Kernel.Resource.Interceptor {
    /// <summary>
    /// Can change the answer of existsResource and the name or source of a resource before it is
    /// loaded. The base changes nothing.
    /// </summary>
    public abstract class AbstractResourceInterceptor {
        public abstract string Name { get; }

        /// <summary>
        /// Returns true when result replaces the manager's answer.
        /// </summary>
        public virtual bool InterceptExistsResource(EResourceDataType type, string name, bool managerResult, out bool result) {
            result = managerResult;
            return false;
        }

        /// <summary>
        /// Returns true when newName and newSource replace the requested ones.
        /// </summary>
        public virtual bool InterceptPreLoadResource(EResourceDataType type, string name, EResourceSource source,
            out string newName, out EResourceSource newSource) {
            newName = name;
            newSource = source;
            return false;
        }
    }
}
