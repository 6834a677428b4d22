/*
 * Console menu contract with a sort index that answers split input and getPwd per session ID.
 */
namespace org.symefen.lumos.Kernel.Run {
    public interface IConsoleMenuProvider {
        string MenuDescriptor { get; }
        string Menu { get; }

        int SortIndex { get; }

        string handleInput(string[] inputParts, string sessionID);
        string getPwd(string sessionID);
    }
}
