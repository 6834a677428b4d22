/*
 * Concrete AbstractKernelToUIChannel whose only addition is a constructor that passes the sender
 * on.
 */
using org.symefen.lumos.Kernel.Plugin;

namespace org.symefen.lumos.src.Kernel.Plugin
{
	public class GenericKernelToUIChannel: AbstractKernelToUIChannel 
	{
		public GenericKernelToUIChannel (string sender) : base (sender) {}
	}
}
