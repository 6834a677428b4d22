/*
 * Exposes every bank registered with InputManager as an item of this input class, so each bank
 * gets its own elements for the BankNode ports, keyed by bank ID and grouped under the bank name.
 * Bank added and removed events from the InputManager singleton both raise ClassChanged, because
 * either one changes the element lists.
 */
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Input.v2.Bank;
using org.symefen.lumos.Kernel.Input.v2.Worker;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Input.v2.InputClass
{
    class BankInputClass : AbstractInputClassProvider<BankNode, IBank>, IKernelInputClassProvider
    {
        /// <summary>
        /// The fixed ID string becomes the first part of every element ID this provider builds, and
        /// IsInputElementFrom matches on it.
        /// </summary>
        public BankInputClass()
            : base("{bf272883-a637-401a-9701-3357ade3a393}", BankNode.NAME, new BankNode(GraphNodeID.Empty), c => c.ID, c => c.Name)
        {
            InputManager.getInstance().BankAdded += BankInputClass_BankAdded;
            InputManager.getInstance().BankRemoved += BankInputClass_BankRemoved;
        }

        void BankInputClass_BankRemoved(object sender, BankEventArgs e)
        {
            OnClassChanged();
        }

        void BankInputClass_BankAdded(object sender, BankEventArgs e)
        {
            OnClassChanged();
        }

        protected override IEnumerable<IBank> FetchKernelTypes
        {
            get { return InputManager.getInstance().RegisteredBanks.Cast<IBank>(); }
        }

        /// <summary>
        /// Input ports are checked first; when the element names an output, GetInputPortName
        /// returns null, no input case matches and the output names are tried next, with UNKNOWN
        /// for anything else.
        /// </summary>
        public override EWellKnownInputType GetAutoGraphIOType(IGraphNode node, IInputElement element)
        {
            var nodeIO = GetInputPortName(node, element);
            switch (nodeIO)
            {
                case "ACTIVATE":
                case "DEACTIVATE":
                    return EWellKnownInputType.BOOL;
            }
            nodeIO = GetOutputPortName(node, element);
            switch (nodeIO)
            {
                case "Name":
                case "ID":
                    return EWellKnownInputType.STRING;
                case "Number":
                    return EWellKnownInputType.DOUBLE;
                case "Active":
                    return EWellKnownInputType.BOOL;
            }
            return EWellKnownInputType.UNKNOWN;
        }

        /// <summary>
        /// The Number output has no upper bound; every other port keeps the base maximum, for
        /// example true for Active.
        /// </summary>
        public override object GetMax(IGraphNode node, IInputElement element)
        {
            var nodeIO = GetOutputPortName(node, element);
            switch (nodeIO)
            {
                case "Number":
                    return null;
                default:
                    return base.GetMax(node, element);
            }
        }
    }
}
