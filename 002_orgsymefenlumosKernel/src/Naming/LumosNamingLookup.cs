/*
 * Delegate that resolves an object from an array of path parts and an int pointer.
 */
namespace org.symefen.lumos.Kernel.Naming
{
    public delegate object LumosNamingLookup(string[] pathParts, int pointer);
}
