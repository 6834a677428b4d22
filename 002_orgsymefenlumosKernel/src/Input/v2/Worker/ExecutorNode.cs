/*
 * Binds a graph node to one executor found through ExecutorManager, copying that executor's
 * properties onto output ports and passing fader and button input values back to it. The executor
 * input text is resolved by number, then by ID, then by case-insensitive name. The Executor setter
 * moves the PropertyChanged subscription to the new instance and refreshes every output.
 * Manager-wide added/removed events are subscribed while the node sits in a graph, so a node whose
 * executor is missing can bind once one appears. AddDefaultPorts must run before outputs can be
 * filled, because every output setter skips a null port.
 */
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Executor;
using org.symefen.lumos.Kernel.Project;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.SceneList;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Input.v2.InputClass;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class ExecutorNode : AbstractNode, IWrapperGraphNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ExecutorNode));

        public static readonly string NAME = DummyT._("Executor");
        /// <summary>
        /// Type string passed to the base by the public constructor; subclasses supply their own
        /// through the protected constructor.
        /// </summary>
        public static readonly string EXECUTOR_TYPE = "__Executor";

        private IGraphNodeOutputPort outputID;
        private IGraphNodeOutputPort outputName;
        private IGraphNodeOutputPort outputNumber;
        private IGraphNodeOutputPort outputFaderValue;
        private IGraphNodeOutputPort outputButton1;
        private IGraphNodeOutputPort outputButton2;
        private IGraphNodeOutputPort outputButton3;
        private IGraphNodeOutputPort outputButton4;

        private IGraphNodeInputPort inputExecutor;
        private IGraphNodeInputPort inputSelect;
        private IGraphNodeInputPort inputFaderValue;
        private IGraphNodeInputPort inputButton1;
        private IGraphNodeInputPort inputButton2;
        private IGraphNodeInputPort inputButton3;
        private IGraphNodeInputPort inputButton4;

        /// <summary>
        /// instance of real executor
        /// </summary>
        private IExecutor executor;
        /// <summary>
        /// Assigning the same instance again does nothing, because the check is by reference. On a
        /// switch, the old executor is unsubscribed first so its changes stop reaching this node,
        /// and then all outputs are rewritten, becoming null when the value is null.
        /// </summary>
        protected IExecutor Executor
        {
            get => executor;
            set
            {
                if (!ReferenceEquals(executor, value))
                {
                    if (executor != null) executor.PropertyChanged -= Executor_PropertyChanged;
                    executor = value;
                    if (executor != null) executor.PropertyChanged += Executor_PropertyChanged;

                    // The ID is only available from executors that implement IGUIExecutor; any
                    // other executor yields null. Unlike the other outputs, it is written without
                    // an equality check.
                    if (outputID != null) outputID.Value = (executor as IGUIExecutor)?.ID;
                    setOutputName();
                    setOutputNumber();
                    setOutputButton1();
                    setOutputButton2();
                    setOutputButton3();
                    setOutputButton4();
                    setOutputFaderValue();
                }
            }
        }
        public string MemberInputName => inputExecutor.Name;
        /// <summary>
        /// Raw executor input as text, or null while the port holds no value.
        /// </summary>
        public string MemberInputValue => inputExecutor.Value?.ToString() ?? null;

        public ExecutorNode(GraphNodeID id)
            : this(id, EXECUTOR_TYPE)
        {
        }
        protected ExecutorNode(GraphNodeID id, string type)
            : base(id, type, KnownCategories.EXECUTORS)
        {
            Name = NAME;
        }

        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            setExecutorInternal();
            AssignEvents(true);
        }
        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();
            AssignEvents(false);
        }

        /// <summary>
        /// A disposed node detaches itself here instead of acting. A node that already has an
        /// executor ignores additions, and otherwise re-runs the lookup because the new executor
        /// may match the input text. Processing is requested even if the lookup still finds
        /// nothing.
        /// </summary>
        private void ExecutorAdded(object sender, ExecutorEventArgs e)
        {
            if (IsDisposed)
            {
                AssignEvents(false);
                return;
            }
            if (Executor != null) return;
            setExecutorInternal();
            OnProcessRequested();
        }
        /// <summary>
        /// Only the removal of the currently bound executor, compared with Equals, clears the
        /// binding; removals of other executors are ignored.
        /// </summary>
        private void ExecutorRemoved(object sender, ExecutorEventArgs e)
        {
            if (IsDisposed)
            {
                AssignEvents(false);
                return;
            }
            if (Executor == null) return;
            if (!Equals(Executor, e.Executor)) return;
            Executor = null;
            OnProcessRequested();
        }
        /// <summary>
        /// Several spellings of the same property map to one output, and unknown property names are
        /// ignored. Processing is requested only when a setter reports that its port value actually
        /// changed.
        /// </summary>
        private void Executor_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case "Name":
                case "Page Name":
                    if (setOutputName()) OnProcessRequested();
                    break;

                case "Number":
                case "ExecutorNumber":
                case "Executor Number":
                    if (setOutputNumber()) OnProcessRequested();
                    break;

                case "FaderValue":
                    if (setOutputFaderValue()) OnProcessRequested();
                    break;

                case "Button1":
                    if (setOutputButton1()) OnProcessRequested();
                    break;
                case "Button2":
                    if (setOutputButton2()) OnProcessRequested();
                    break;
                case "Button3":
                    if (setOutputButton3()) OnProcessRequested();
                    break;
                case "Button4":
                    if (setOutputButton4()) OnProcessRequested();
                    break;
            }
        }

        /// <summary>
        /// Returns false when the port is missing or already holds the same value. For example, if
        /// "Main" is on the port and the executor is still named "Main", no processing is
        /// triggered. With no executor bound, the port receives null.
        /// </summary>
        private bool setOutputName()
        {
            if (outputName == null) return false;
            if (Equals(outputName.Value, Executor?.Name)) return false;
            outputName.Value = Executor?.Name;
            return true;
        }
        private bool setOutputNumber()
        {
            if (outputNumber == null) return false;
            if (Equals(outputNumber.Value, Executor?.ExecutorNumber)) return false;
            outputNumber.Value = Executor?.ExecutorNumber;
            return true;
        }
        /// <summary>
        /// Button keys come only from executors implementing IExecutorDefaultableParameter; for any
        /// other executor the output is set to null.
        /// </summary>
        private bool setOutputButton1()
        {
            if (outputButton1 == null) return false;
            if (Equals(outputButton1.Value, (Executor as IExecutorDefaultableParameter)?.Button1Key)) return false;
            outputButton1.Value = (Executor as IExecutorDefaultableParameter)?.Button1Key;
            return true;
        }
        private bool setOutputButton2()
        {
            if (outputButton2 == null) return false;
            if (Equals(outputButton2.Value, (Executor as IExecutorDefaultableParameter)?.Button2Key)) return false;
            outputButton2.Value = (Executor as IExecutorDefaultableParameter)?.Button2Key;
            return true;
        }
        private bool setOutputButton3()
        {
            if (outputButton3 == null) return false;
            if (Equals(outputButton3.Value, (Executor as IExecutorDefaultableParameter)?.Button3Key)) return false;
            outputButton3.Value = (Executor as IExecutorDefaultableParameter)?.Button3Key;
            return true;
        }
        private bool setOutputButton4()
        {
            if (outputButton4 == null) return false;
            if (Equals(outputButton4.Value, (Executor as IExecutorDefaultableParameter)?.Button4Key)) return false;
            outputButton4.Value = (Executor as IExecutorDefaultableParameter)?.Button4Key;
            return true;
        }
        /// <summary>
        /// The fader output needs an IGUIExecutor, so other executor types produce null.
        /// </summary>
        private bool setOutputFaderValue()
        {
            if (outputFaderValue == null) return false;
            if (Equals(outputFaderValue.Value, (Executor as IGUIExecutor)?.FaderValue)) return false;
            outputFaderValue.Value = (Executor as IGUIExecutor)?.FaderValue;
            return true;
        }
        /// <summary>
        /// The input is converted before the null checks. A value that does not convert to a double
        /// is ignored, and only an IGUIExecutor receives the fader value.
        /// </summary>
        private void setInputFaderValue()
        {
            var dVal = inputFaderValue.Value.TryConvertToDouble();
            if (Executor == null) return;
            if (!dVal.HasValue) return;
            if (Executor is IGUIExecutor guiExecutor) guiExecutor.FaderValue = dVal.Value;
        }

        private void select()
        {
            if (Executor == null) return;
        }
        /// <summary>
        /// The button input is converted to a bool, and a value that cannot be converted is
        /// dropped. The resulting true or false is passed unchanged to the executor's matching
        /// button method.
        /// </summary>
        private void button1()
        {
            if (Executor == null) return;
            var val = ConvertToBoolResult(inputButton1?.Value);
            if (val.HasValue) Executor.button1(val.Value);
        }
        private void button2()
        {
            if (Executor == null) return;
            var val = ConvertToBoolResult(inputButton2?.Value);
            if (val.HasValue) Executor.button2(val.Value);
        }
        private void button3()
        {
            if (Executor == null) return;
            var val = ConvertToBoolResult(inputButton3?.Value);
            if (val.HasValue) Executor.button3(val.Value);
        }
        private void button4()
        {
            if (Executor == null) return;
            var val = ConvertToBoolResult(inputButton4?.Value);
            if (val.HasValue) Executor.button4(val.Value);
        }

        /// <summary>
        /// Only a loaded node rebinds here from its stored input value. A newly created node binds
        /// in OnAddedToGraph instead.
        /// </summary>
        public override void InitAfterLoadOrCreate(bool load)
        {
            base.InitAfterLoadOrCreate(load);
            if (load) setExecutorInternal();
        }
        /// <summary>
        /// Each port is reused by name if it already exists, for example after loading, and created
        /// otherwise. SingleOrDefault throws if two ports share a name.
        /// </summary>
        public override void AddDefaultPorts()
        {
            inputExecutor = Inputs.SingleOrDefault(c => c.Name == "Executor") ?? AddInputPort(null, "Executor");
            inputExecutor.ShortName = inputExecutor.ShortName = DummyT._("Executor");
            inputExecutor.DefaultParameterType = typeof(NameNumberIDValue);
            // A null value is replaced with an empty string, which setExecutorInternal treats as
            // "no executor".
            inputExecutor.Value = inputExecutor.Value ?? "";
            // Every change to the executor input re-runs the full lookup, which may bind, switch
            // or clear the executor.
            inputExecutor.InputValueChanged += (sender, value) => { setExecutorInternal(); };

            inputFaderValue = Inputs.SingleOrDefault(c => c.Name == "Fader Value") ?? AddInputPort(null, "Fader Value");
            inputFaderValue.ShortName = DummyT._("Fader Value");
            inputFaderValue.DefaultParameterType = typeof(double);
            inputFaderValue.InputValueChanged += (sender, value) => { setInputFaderValue(); };

            inputSelect = Inputs.SingleOrDefault(c => c.Name == "SELECT") ?? AddInputPort(null, "SELECT");
            inputSelect.ShortName = DummyT._("SELECT");
            inputSelect.DefaultParameterType = typeof(bool);
            // The select and button inputs are trigger ports, so they are kept out of the
            // parameter display.
            inputSelect.ShowAsParameter = false;
            inputSelect.InputValueChanged += (o, value) => { select(); };

            inputButton1 = Inputs.SingleOrDefault(c => c.Name == "Button 1") ?? AddInputPort(null, "Button 1");
            inputButton1.ShortName = DummyT._("Button 1");
            inputButton1.DefaultParameterType = typeof(bool);
            inputButton1.ShowAsParameter = false;
            inputButton1.InputValueChanged += (o, value) => { button1(); };

            inputButton2 = Inputs.SingleOrDefault(c => c.Name == "Button 2") ?? AddInputPort(null, "Button 2");
            inputButton2.ShortName = DummyT._("Button 2");
            inputButton2.DefaultParameterType = typeof(bool);
            inputButton2.ShowAsParameter = false;
            inputButton2.InputValueChanged += (o, value) => { button2(); };

            inputButton3 = Inputs.SingleOrDefault(c => c.Name == "Button 3") ?? AddInputPort(null, "Button 3");
            inputButton3.ShortName = DummyT._("Button 3");
            inputButton3.DefaultParameterType = typeof(bool);
            inputButton3.ShowAsParameter = false;
            inputButton3.InputValueChanged += (o, value) => { button3(); };

            inputButton4 = Inputs.SingleOrDefault(c => c.Name == "Button 4") ?? AddInputPort(null, "Button 4");
            inputButton4.ShortName = DummyT._("Button 4");
            inputButton4.DefaultParameterType = typeof(bool);
            inputButton4.ShowAsParameter = false;
            inputButton4.InputValueChanged += (o, value) => { button4(); };

            outputName = Outputs.SingleOrDefault(c => c.Name == "Name") ?? AddOutputPort(null, "Name");
            outputName.ShortName = DummyT._("Name");
            outputID = Outputs.SingleOrDefault(c => c.Name == "ID") ?? AddOutputPort(null, "ID");
            outputID.ShortName = DummyT._("ID");
            outputNumber = Outputs.SingleOrDefault(c => c.Name == "Number") ?? AddOutputPort(null, "Number");
            outputNumber.ShortName = DummyT._("Number");
            outputFaderValue = Outputs.SingleOrDefault(c => c.Name == "Fader Value") ?? AddOutputPort(null, "Fader Value");
            outputFaderValue.ShortName = DummyT._("Fader Value");
            outputButton1 = Outputs.SingleOrDefault(c => c.Name == "Button 1") ?? AddOutputPort(null, "Button 1");
            outputButton1.ShortName = DummyT._("Button 1");
            outputButton2 = Outputs.SingleOrDefault(c => c.Name == "Button 2") ?? AddOutputPort(null, "Button 2");
            outputButton2.ShortName = DummyT._("Button 2");
            outputButton3 = Outputs.SingleOrDefault(c => c.Name == "Button 3") ?? AddOutputPort(null, "Button 3");
            outputButton3.ShortName = DummyT._("Button 3");
            outputButton4 = Outputs.SingleOrDefault(c => c.Name == "Button 4") ?? AddOutputPort(null, "Button 4");
            outputButton4.ShortName = DummyT._("Button 4");
        }

        /// <summary>
        /// Lookup order is number, then ID, then name. Input "5" binds executor number 5 if one
        /// exists; otherwise it is tried as the ID "5" and then as the name "5". Input "Main" is
        /// not a UInt32, so the number step is skipped. When nothing matches, Executor becomes
        /// null. The method is virtual so subclasses can resolve differently.
        /// </summary>
        protected virtual void setExecutorInternal()
        {
            string val = inputExecutor?.Value?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(val))
            {
                Executor = null;
                return;
            }
            var emgr = ExecutorManager.getInstance();
            // Yields null when the text is not a valid unsigned number, and in that case the
            // number lookup is skipped.
            var exNum = LumosLIB.Tools.LumosTools.TryConvertToUInt32((object)val);
            if(exNum != null)
            {
                var tExec = emgr.GetExecutorByNumber(exNum.GetValueOrDefault());
                if (tExec != null)
                {
                    Executor = tExec;
                    return;
                }
            }
            var execByID = emgr.GetExecutorByID(val);
            if (execByID != null)
            {
                Executor = execByID;
                return;
            }
            // When several executors share a name, the first one in the manager's list wins.
            var exec = emgr.Executors.FirstOrDefault(c => val.EqualsIgnoreCase(c.Name, true));
            Executor = exec;
        }

        /// <summary>
        /// Clearing Executor after unsubscribing detaches PropertyChanged and writes null into the
        /// outputs that are still attached.
        /// </summary>
        protected override void DisposeHook()
        {
            base.DisposeHook();
            // do this AFTER disposing
            AssignEvents(false);
            Executor = null;
        }

        /// <summary>
        /// Handlers are always removed before they are added, so registering twice in a row does
        /// not subscribe them twice. A call with false only removes them.
        /// </summary>
        private void AssignEvents(bool register)
        {
            var emgr = ExecutorManager.getInstance();
            emgr.ExecutorAdded -= ExecutorAdded;
            emgr.ExecutorRemoved -= ExecutorRemoved;

            if (!register) return;
            emgr.ExecutorAdded += ExecutorAdded;
            emgr.ExecutorRemoved += ExecutorRemoved;
        }
    }
}
