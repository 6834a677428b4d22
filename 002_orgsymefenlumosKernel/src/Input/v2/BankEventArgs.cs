/*
 * Event payload carrying a single bank reference, fixed at construction.
 */
using System;

namespace org.symefen.lumos.Kernel.Input.v2
{
    public class BankEventArgs : EventArgs {
        public readonly Bank.IBank Bank;
        public BankEventArgs(Bank.IBank b) {
            Bank = b;
        }
    }
}
