/*
 * Turns both command enums into OSC strings under a base string, and parses an OSC string into a
 * remote command with its string parts.
 */
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Net
{
    public interface IOSCCommandProvider
    {
        string Base { get; }

        string GetOscCommand(EOscRemoteCommand command);

        string GetOscCommand(EOscAnswerCommand command);

        Pair<EOscRemoteCommand, string[]> GetCommand(string osc);
    }
}
