using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Command {
    /// <summary>
    /// Creates the commands registered under its factory ID.
    /// </summary>
    public interface ICommandFactory {
        string FactoryID { get; }
        ReadOnlyCollection<string> AvailableCommands { get; }

        ICommand getCommandInstance(string commandName);
    }
}
