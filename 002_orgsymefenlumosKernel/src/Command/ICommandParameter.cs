namespace org.symefen.lumos.Kernel.Command {
    /// <summary>
    /// A named argument of a command.
    /// </summary>
    public interface ICommandParameter {
        string Name { get; }
        object Value { get; }

        void setValue(object value);
    }
}
