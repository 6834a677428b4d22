namespace org.symefen.lumos.Kernel.Command {
    /// <summary>
    /// A command of a command factory; executed with positional arguments.
    /// </summary>
    public interface ICommand {
        string Name { get; }
        /// <summary>
        /// The security level a session needs to get the command.
        /// </summary>
        int SecurityLevel { get; }
        int TimeoutInMs { get; }
        bool IsVoid { get; }
        bool CanUndo { get; }

        object execute(params object[] paras);
        object undo();
    }
}
