using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Command {
    /// <summary>
    /// Gives the commands of the registered command factories.
    /// </summary>
    public interface ICommandManager {
        ReadOnlyCollection<string> CommandFactorys { get; }

        ReadOnlyCollection<string> getCommandFactorysCommands(string factoryID);
        ICommand getCommandInstance(string factoryID, string command);
    }
}
