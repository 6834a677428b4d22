namespace org.symefen.lumos.Kernel.Command {
    /// <summary>
    /// Names of command factories and commands used by the kernel itself.
    /// </summary>
    public static class Commands {
        public const string KernelFactory = "Kernel";
        public const string CreateSelectedDeviceGroup = "createSelectedDeviceGroup";
    }
}
