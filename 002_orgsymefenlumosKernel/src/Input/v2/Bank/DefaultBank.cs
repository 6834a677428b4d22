/*
 * A bank with no behavior beyond AbstractBank; its id goes to the base constructor.
 */
using System.Collections.Concurrent;
using log4net;

namespace org.symefen.lumos.Kernel.Input.v2.Bank
{
    internal class DefaultBank : AbstractBank
    {
        public DefaultBank(string id) : base(id)
        {
        }
    }
}
