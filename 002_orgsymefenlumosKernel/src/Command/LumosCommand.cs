/*
 * Delegate shapes for a command and its undo, both given a CommandParameterList.
 */
namespace org.symefen.lumos.Kernel.Command
{
    public delegate object LumosCommand(CommandParameterList list);

    public delegate object LumosUndoCommand(object data, CommandParameterList list);
}
