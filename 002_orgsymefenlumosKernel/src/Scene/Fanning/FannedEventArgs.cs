/*
 * Carries one IFannedValue to event handlers in a public field that the constructor sets.
 */
using System;

namespace org.symefen.lumos.Kernel.Scene.Fanning
{
    public class FannedEventArgs : EventArgs
    {
	    public IFannedValue Value;

        public FannedEventArgs(IFannedValue value)
        {
            this.Value = value;
        }
    }
}
