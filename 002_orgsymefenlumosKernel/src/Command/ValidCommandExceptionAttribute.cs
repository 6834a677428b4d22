using System;

namespace org.symefen.lumos.Kernel.Command {
    /// <summary>
    /// Marks an exception type that a command passes to its caller unchanged (e.g. to show it in
    /// the GUI) instead of wrapping it into a CommandExecutionException.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public sealed class ValidCommandExceptionAttribute : Attribute {
    }
}
