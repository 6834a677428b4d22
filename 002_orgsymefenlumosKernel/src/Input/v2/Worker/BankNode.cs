/*
 * Exposes one input bank inside the node graph: the Bank port's value is resolved to a registered
 * bank by number, ID or name, and that bank's ID, name, number and active state are copied onto
 * four output ports. The private Bank property moves the bank's PropertyChanged and Deactivated
 * subscriptions from the old bank to the new one and refreshes all outputs. The output helpers
 * return true only when a value was written, and callers then request processing. The ACTIVATE and
 * DEACTIVATE ports set the bound bank's Active flag when their value converts to true. While the
 * node is in a graph it listens to the manager's BankChanged messages, so a bank added later can
 * be bound and a removed one dropped.
 */
using System;
using System.Linq;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Input.v2.Bank;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using LumosLIB.Tools.I18n;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Messaging.Message;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    /// <summary>
    /// Wrapper node to get access to an Bank in the node graph.
    /// </summary>
    public class BankNode : AbstractNode, IWrapperGraphNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(BankNode));

        public static readonly string NAME = DummyT._("Bank");
        public static readonly string BANK_TYPE = "__Bank";

        public string MemberInputName => inputBank.Name;

        /// <summary>
        /// Raw Bank port value as text, or null when the port holds no value.
        /// </summary>
        public string MemberInputValue => inputBank.Value?.ToString();

        private IGraphNodeOutputPort outputName;
        private IGraphNodeOutputPort outputID;
        private IGraphNodeOutputPort outputNumber;
        private IGraphNodeOutputPort outputActive;

        private IGraphNodeInputPort inputBank;
        private IGraphNodeInputPort inputActivate;
        private IGraphNodeInputPort inputDeactivate;

        private ulong beatValue = 0;

        public BankNode(GraphNodeID id) : base(id, BANK_TYPE, KnownCategories.WRAPPER)
        {
            Name = NAME;
            Description = DummyT._("Take control of the choosen Bank");
        }

        /// <summary>
        /// The bank is resolved from the current port value first, and only then is the manager's
        /// BankChanged subscription made.
        /// </summary>
        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            setInputBank();
            AssignEvents(true);
        }

        protected override void OnRemovedFromGraph()
        {
            // Only the manager subscription is dropped here; the bound Bank and its event handlers
            // stay until DisposeHook clears them.
            base.OnRemovedFromGraph();
            AssignEvents(false);
        }

        public override void InitAfterLoadOrCreate(bool load)
        {
            base.InitAfterLoadOrCreate(load);
            // Only the load path resolves the bank here; a newly created node gets its bank
            // resolved in OnAddedToGraph.
            if (load)
                setInputBank();
        }

        public override void AddDefaultPorts()
        {
            // Each port is looked up by name and created only if missing, so existing ports are
            // reused; SingleOrDefault throws if two inputs share the name.
            inputBank = Inputs.SingleOrDefault(c => c.Name == "Bank") ??
                        AddInputPort(null, "Bank");
            inputBank.ShortName = "Bank";
            inputBank.DefaultParameterType = typeof(NameNumberIDValue);
            // Every change of the Bank value re-resolves the bound bank.
            inputBank.InputValueChanged += (sender, value) =>
            {
                setInputBank();

            };
            // A null value becomes the empty string, which getBank resolves to no bank.
            inputBank.Value = inputBank.Value ?? string.Empty;

            inputBank.ShortDescription = DummyT._("Accept Bank-Number (1-∞), Bank-ID(GUID) or Bank-Name");
            inputBank.Description = DummyT._(
            "Choose the Bank here, or in the Propertys.\n\r" +
            "This Port accept:\n\r" +
            "Bank-Number(1-∞)\n\r" +
            "Bank-ID(GUID), e.g. {936DA01F-9ABD-4D9D-80C7-02AF85C822A8}\n\r" +
            "Bank-Name e.g. \"New Bank\"");

            inputActivate = Inputs.SingleOrDefault(c => c.Name == "ACTIVATE") ??
                  AddInputPort(null, "ACTIVATE");
            inputActivate.ShortName = DummyT._("ACTIVATE");
            inputActivate.DefaultParameterType = typeof(object);
            inputActivate.ShowAsParameter = false;
            inputActivate.ShortDescription = DummyT._("Triggers on True");
            inputActivate.Description = DummyT._("If this Port get the Value True, the Bank will be activated");
            // Any value change runs the check; only a value that converts to true activates the
            // bank.
            inputActivate.InputValueChanged += (sender, value) =>
            {
                setInputActivate();
            };

            inputDeactivate = Inputs.SingleOrDefault(c => c.Name == "DEACTIVATE") ??
                              AddInputPort(null, "DEACTIVATE");
            inputDeactivate.ShortName = DummyT._("DEACTIVATE");
            inputDeactivate.DefaultParameterType = typeof(object);
            inputDeactivate.ShowAsParameter = false;
            inputDeactivate.ShortDescription = DummyT._("Triggers on True");
            inputDeactivate.Description = DummyT._("If this Port get the Value True, the Bank will be deactivated");
            inputDeactivate.InputValueChanged += (sender, value) =>
            {
                setInputDeactivate();
            };

            // Output values are filled by the set* helpers when Bank is assigned, not here.
            outputName = Outputs.SingleOrDefault(c => c.Name == "Name") ??
                         AddOutputPort(null, "Name");
            outputName.ShortName = DummyT._("Name");

            outputID = Outputs.SingleOrDefault(c => c.Name == "ID") ??
                       AddOutputPort(null, "ID");
            outputID.ShortName = DummyT._("ID");
            outputID.ShortDescription =
                outputID.Description = DummyT._("Bank-ID(GUID), e.g. {936DA01F-9ABD-4D9D-80C7-02AF85C822A8}");

            outputNumber = Outputs.SingleOrDefault(c => c.Name == "Number") ??
                           AddOutputPort(null, "Number");
            outputNumber.ShortName = DummyT._("Number");
            outputNumber.ShortDescription =
                outputNumber.Description = DummyT._("Bank-Number(1-∞)");

            outputActive = Outputs.SingleOrDefault(c => c.Name == "Active") ??
                       AddOutputPort(null, "Active");
            outputActive.ShortName = DummyT._("Active");
            outputActive.ShortDescription =
                outputActive.Description = DummyT._("True if Active, else False");
        }


        /// <summary>
        /// Resolution order is number, then ID, then name. For "3", a bank numbered 3 is returned
        /// if registered; otherwise "3" is tried as an ID and then as a name. For "New Bank",
        /// parsing fails, the ID lookup runs, then a name match. Null, empty or whitespace input
        /// returns null.
        /// </summary>
        private static IBank getBank(object newValue)
        {
            string valueToString = newValue == null ? string.Empty : newValue.ToString();
            if (!string.IsNullOrWhiteSpace(valueToString)) //Value not empty
            {
                IBank bank = null;
                uint? scriptNum = valueToString.TryConvertToUInt32();
                if (scriptNum.HasValue) //Try do find by Number(1-∞)
                {
                    // The first registered bank whose Number equals the parsed value; the "as
                    // IBank" cast gives null when the match is not an IBank, and the search then
                    // falls through.
                    bank = InputManager.getInstance().RegisteredBanks.FirstOrDefault(c => scriptNum.Equals(c.Number)) as IBank;
                    if (bank != null)
                        return bank;
                }

                bank = InputManager.getInstance().GetBank(valueToString); //Try do find by ID (All)
                if (bank != null)
                    return bank;

                // The name comparison ignores case, and the first registered match wins when names
                // repeat.
                bank = InputManager.getInstance().RegisteredBanks.FirstOrDefault(c => valueToString.EqualsIgnoreCase(c.Name, true)) as IBank; //Try to find by Name
                return bank;
            }
            return null;
        }

        private IBank bank;
        private IBank Bank
        {
            get { return bank; }
            set
            {
                // Assigning the same bank does nothing, so handlers are never attached twice to
                // one bank.
                if (bank != value)
                {
                    if (bank != null)
                    {
                        bank.PropertyChanged -= Bank_PropertyChanged;
                        bank.Deactivated -= Bank_Deactivated;
                    }
                    bank = value;
                    if(bank != null)
                    {
                        bank.PropertyChanged += Bank_PropertyChanged;
                        bank.Deactivated += Bank_Deactivated;
                    }
                    setOutputID();
                    setOutputName();
                    setOutputNumber();
                    // Passing null makes the helper read Active from the new bank, or write null
                    // when there is no bank.
                    setOutputActive(null);
                }
            }
        }

        /// <summary>
        /// A deactivation writes false directly instead of reading the bank's Active property.
        /// </summary>
        private void Bank_Deactivated(object sender, EventArgs e)
        {
            if (setOutputActive(false))
                OnProcessRequested();
        }

        private void Bank_PropertyChanged(object sender, org.symefen.lumos.Kernel.Naming.PropertyChangedEventArgs args)
        {
            // Property names other than Name, Number and Active are ignored.
            switch (args.PropertyName)
            {
                case nameof(IGUIBank.Name):
                    if (setOutputName())
                        OnProcessRequested();
                    break;
                case nameof(IGUIBank.Number):
                    if (setOutputNumber())
                        OnProcessRequested();
                    break;
                case nameof(IGUIBank.Active):
                    if (setOutputActive())
                        OnProcessRequested();
                    break;
            }
        }

        /// <summary>
        /// Unlike the other helpers, the ID is written without comparing to the old value, so this
        /// returns true whenever the port exists.
        /// </summary>
        private bool setOutputID()
        {
            if (outputID == null)
                return false;
            outputID.Value = (bank as IGUIBank)?.ID;
            return true;
        }

        private bool setOutputName()
        {
            if (outputName == null)
                return false;
            // Static Equals handles null on either side; an unchanged value returns false so no
            // process request follows.
            if (Equals(outputName.Value, (bank as IGUIBank)?.Name))
                return false;
            outputName.Value = (bank as IGUIBank)?.Name;
            return true;
        }

        private bool setOutputNumber()
        {
            if (outputNumber == null)
                return false;
            if (Equals(outputNumber.Value, (bank as IGUIBank)?.Number))
                return false;
            outputNumber.Value = (bank as IGUIBank)?.Number;
            return true;
        }

        private bool setOutputActive(bool? value = null)
        {
            if (outputActive == null)
                return false;
            // An explicit argument wins: Bank_Deactivated passes false. With null, the bank's
            // Active is used; with no bank both are null and the output becomes null.
            value = value ?? (bank as IGUIBank)?.Active;
            if (Equals(outputActive.Value, value))
                return false;
            outputActive.Value = value;
            return true;
        }

        private void setInputBank()
        {
            var newBank = getBank(inputBank?.Value);
            // The Bank setter has already refreshed the outputs; processing is requested once, and
            // only when the resolved bank differs.
            if(Bank != newBank)
            {
                Bank = newBank;
                OnProcessRequested();
            }
        }

        private void setInputActivate()
        {
            // Triggers are ignored while no bank is bound; the cast below throws if the bank is
            // not an IGUIBank.
            if (Bank == null)
                return;
            // A value that does not convert, or converts to false, leaves the bank unchanged.
            var doActivate = ConvertToBoolResult(inputActivate?.Value);
            if(doActivate.HasValue)
                if(doActivate.Value)
                    ((IGUIBank)Bank).Active = true;
        }

        private void setInputDeactivate()
        {
            if (Bank == null)
                return;
            // Same rule as activation: only a value that converts to true sets Active to false.
            var doDeactivate = ConvertToBoolResult(inputDeactivate?.Value);
            if (doDeactivate.HasValue)
                if (doDeactivate.Value)
                    ((IGUIBank)Bank).Active = false;
        }

        protected override void DisposeHook()
        {
            base.DisposeHook();
            // Unsubscribing first and then clearing Bank detaches the bank's handlers and resets
            // every output through the setter.
            AssignEvents(false);
            Bank = null;
        }

        private void AssignEvents(bool register)
        {
            var manager = (InputManager)InputManager.getInstance();
            // Removing before adding keeps at most one subscription, even if this is called twice
            // with true; the cast throws if the manager instance is not an InputManager.
            manager.BankChanged -= BankChanged;
            if (register)
                manager.BankChanged += BankChanged;
        }

        private void BankChanged(IMessage message)
        {
            var msg = (BankChangedMessage)message;
            if (msg.Type == AbstractChangedMessage.EChangeType.ADDED)
            {
                // An added bank triggers re-resolution only while nothing is bound, so a port
                // value naming a bank that did not yet exist binds once that bank is added.
                if (Bank == null)
                {
                    // oldBank is always null here, since this branch runs only when Bank is null.
                    IBank oldBank = Bank;
                    setInputBank();
                    if (oldBank != Bank)
                        OnProcessRequested();
                }
            }
            else if (msg.Type == AbstractChangedMessage.EChangeType.REMOVED_ID)
            {
                // Only the removal whose ID matches the bound bank's ID clears it; the setter then
                // resets the outputs.
                if (string.Equals((Bank as IGUIBank)?.ID, msg.BankID))
                {
                    this.Bank = null;
                    OnProcessRequested();
                }
            }
            else
                OnProcessRequested();
        }
    }
}
