/*
 * Binds one graph node to a single speed master held by the master manager, picks it from the
 * selection input's text, and mirrors its properties on output ports. The other inputs are passed
 * on to the bound master as a fader value or as learn, double, half and sync commands. Two event
 * layers keep the node current. Manager change messages rebind or unbind it, and the bound
 * master's own events refresh the outputs. Processing is requested only when an output actually
 * changed. AddDefaultPorts has to create the ports before a master is assigned, because the
 * SpeedMaster setter writes to outputID without a null check.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using org.symefen.lumos.Kernel.Master;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using System;
using System.Linq;
using I18n = LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class SpeedMasterNode : AbstractNode, IWrapperGraphNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SpeedMasterNode));

        /// <summary>
        /// Used both as the node's display name and as the short name of the selection input.
        /// </summary>
        public static readonly string NAME = I18n.DummyT._("Speed Master");
        /// <summary>
        /// Type key passed to the base constructor along with the master category.
        /// </summary>
        public static readonly string SPEEDMASTER_TYPE = "__SpeedMaster";

        #region Ports
        private IGraphNodeOutputPort outputName;
        private IGraphNodeOutputPort outputID;
        private IGraphNodeOutputPort outputNumber;
        private IGraphNodeOutputPort outputFaderValue;
        private IGraphNodeOutputPort outputTopHz;
        private IGraphNodeOutputPort outputS;
        private IGraphNodeOutputPort outputMS;
        private IGraphNodeOutputPort outputBPM;
        private IGraphNodeOutputPort outputHZ;
        private IGraphNodeOutputPort outputBeat;

        /// <summary>
        /// Exposes the selection port's name and its value as text; a null value gives null rather
        /// than an empty string.
        /// </summary>
        public string MemberInputName { get { return inputSpeedMaster.Name; } }
        public string MemberInputValue { get { return inputSpeedMaster.Value?.ToString(); } }

        private IGraphNodeInputPort inputSpeedMaster;
        private IGraphNodeInputPort inputValue;
        private IGraphNodeInputPort inputLearn;
        private IGraphNodeInputPort inputDouble;
        private IGraphNodeInputPort inputHalf;
        private IGraphNodeInputPort inputSync;
        #endregion

        /// <summary>
        /// Counts Beat events from the bound master. It is reset to 0 whenever the bound master
        /// changes, so the Beat output restarts its count.
        /// </summary>
        private ulong beatValue = 0;

        public SpeedMasterNode(GraphNodeID id) : base(id, SPEEDMASTER_TYPE, KnownCategories.MASTER)
        {
            Name = NAME;
        }

        #region Overwrites

        /// <summary>
        /// Resolves the master before subscribing to manager changes, so the node already has a
        /// binding when the first message arrives.
        /// </summary>
        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();

            setSpeedMasterInternal();

            AssignEvents(true);
        }


        /// <summary>
        /// Unsubscribes so that a node no longer in the graph stops reacting to master additions
        /// and removals.
        /// </summary>
        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();

            AssignEvents(false);
        }

        /// <summary>
        /// After a load the selection input holds its restored value, so the master is resolved
        /// again. A newly created node skips this because its selection is still empty.
        /// </summary>
        public override void InitAfterLoadOrCreate(bool load)
        {
            base.InitAfterLoadOrCreate(load);

            if (load)
                setSpeedMasterInternal();
        }

        /// <summary>
        /// Each port is first looked up by name and is created only if it is missing. This lets
        /// ports restored from a saved graph be reused instead of duplicated. Value-change handlers
        /// are attached on every call.
        /// </summary>
        public override void AddDefaultPorts()
        {
            // ########## INPUTS ##########
            inputSpeedMaster = Inputs.SingleOrDefault(c => c.Name == "SpeedMaster") ?? AddInputPort(null, "SpeedMaster");
            inputSpeedMaster.ShortName = NAME;
            inputSpeedMaster.DefaultParameterType = typeof(NameNumberIDValue);
            // The empty-string default makes setSpeedMasterInternal treat a fresh node as unbound
            // instead of failing on null.
            inputSpeedMaster.Value = inputSpeedMaster.Value ?? string.Empty;
            inputSpeedMaster.InputValueChanged += (sender, value) =>
            {
                setSpeedMasterInternal();
            };

            inputValue = Inputs.SingleOrDefault(c => c.Name == "Fader Value") ?? AddInputPort(null, "Fader Value");
            inputValue.ShortName = I18n.DummyT._("Fader Value");
            inputValue.DefaultParameterType = typeof(double);
            inputValue.InputValueChanged += (sender, value) =>
            {
                setInputaValue();
            };

            inputLearn = Inputs.SingleOrDefault(c => c.Name == "Learn") ?? AddInputPort(null, "Learn");
            inputLearn.ShortName = I18n.DummyT._("Learn");
            inputLearn.DefaultParameterType = typeof(bool);
            // The four trigger inputs are kept out of the parameter view. They act only when their
            // converted value is true.
            inputLearn.ShowAsParameter = false;
            inputLearn.InputValueChanged += (sender, value) =>
            {
                setInputaLearn();
            };

            inputDouble = Inputs.SingleOrDefault(c => c.Name == "Double") ?? AddInputPort(null, "Double");
            inputDouble.ShortName = I18n.DummyT._("Double");
            inputDouble.DefaultParameterType = typeof(bool);
            inputDouble.ShowAsParameter = false;
            inputDouble.InputValueChanged += (sender, value) =>
            {
                setInputaDouble();
            };

            inputHalf = Inputs.SingleOrDefault(c => c.Name == "Half") ?? AddInputPort(null, "Half");
            inputHalf.ShortName = I18n.DummyT._("Half");
            inputHalf.DefaultParameterType = typeof(bool);
            inputHalf.ShowAsParameter = false;
            inputHalf.InputValueChanged += (sender, value) =>
            {
                setInputaHalf();
            };

            inputSync = Inputs.SingleOrDefault(c => c.Name == "Sync") ?? AddInputPort(null, "Sync");
            inputSync.ShortName = I18n.DummyT._("Sync");
            inputSync.DefaultParameterType = typeof(bool);
            inputSync.ShowAsParameter = false;
            inputSync.InputValueChanged += (sender, value) =>
            {
                setInputaSync();
            };

            // ########## OUTPUTS ##########

            outputName = Outputs.SingleOrDefault(c => c.Name == "Name") ?? AddOutputPort(null, "Name");
            outputName.ShortName = I18n.DummyT._("Name");

            outputID = Outputs.SingleOrDefault(c => c.Name == "ID") ?? AddOutputPort(null, "ID");
            outputID.ShortName = I18n.DummyT._("ID");

            outputNumber = Outputs.SingleOrDefault(c => c.Name == "Number") ?? AddOutputPort(null, "Number");
            outputNumber.ShortName = I18n.DummyT._("Number");

            outputFaderValue = Outputs.SingleOrDefault(c => c.Name == "Fader Value") ?? AddOutputPort(null, "Fader Value");
            outputFaderValue.ShortName = I18n.DummyT._("Fader Value");

            outputTopHz = Outputs.SingleOrDefault(c => c.Name == "Top Hz") ?? AddOutputPort(null, "Top Hz");
            outputTopHz.ShortName = I18n.DummyT._("Top Hz");

            // The unit labels "s" and "ms" are set literally and are not passed through I18n.
            outputS = Outputs.SingleOrDefault(c => c.Name == "s") ?? AddOutputPort(null, "s");
            outputS.ShortName = "s";

            outputMS = Outputs.SingleOrDefault(c => c.Name == "ms") ?? AddOutputPort(null, "ms");
            outputMS.ShortName = "ms";

            outputBPM = Outputs.SingleOrDefault(c => c.Name == "BPM") ?? AddOutputPort(null, "BPM");
            outputBPM.ShortName = I18n.DummyT._("BPM");

            outputHZ = Outputs.SingleOrDefault(c => c.Name == "Hz") ?? AddOutputPort(null, "Hz");
            outputHZ.ShortName = I18n.DummyT._("Hz");

            outputBeat = Outputs.SingleOrDefault(c => c.Name == "Beat") ?? AddOutputPort(null, "Beat");
            outputBeat.ShortName = I18n.DummyT._("Beat");
        }

        /// <summary>
        /// Resolves the selection text in a fixed order. A value that converts to an unsigned
        /// number, such as "3", is first matched against each master's Number. If that gives no
        /// match, or the text does not convert, it is compared with each ID ignoring case, and then
        /// with each Name. The result of the name lookup is assigned even when it is null, so
        /// unmatched text unbinds the node. Blank text also unbinds it.
        /// </summary>
        private void setSpeedMasterInternal()
        {
            // A missing port or a null value is treated the same as empty text.
            string val = inputSpeedMaster?.Value == null ? string.Empty : inputSpeedMaster.Value.ToString();

            if (!string.IsNullOrWhiteSpace(val))
            {
                uint? number = LumosTools.TryConvertToUInt32(val);
                if (number != null)
                {
                    SpeedMaster sp = MasterManager.getInstance().SpeedMaster.FirstOrDefault(c => number.Equals(c.Number));
                    if (sp != null)
                    {
                        SpeedMaster = sp;
                        return;
                    }
                }

                SpeedMaster spa = MasterManager.getInstance().SpeedMaster.FirstOrDefault(c => LumosTools.EqualsIgnoreCase(val, c.ID));
                if (spa != null)
                {
                    SpeedMaster = spa;
                    return;
                }

                spa = MasterManager.getInstance().SpeedMaster.FirstOrDefault(c => LumosTools.EqualsIgnoreCase(val, c.Name));
                SpeedMaster = spa;
            }
            else
                SpeedMaster = null;
        }

        /// <summary>
        /// Assigning null through the setter detaches the master's events and clears the outputs
        /// after the manager subscription is removed.
        /// </summary>
        protected override void DisposeHook()
        {
            base.DisposeHook();

            AssignEvents(false);

            SpeedMaster = null;
        }

        #endregion

        #region Manager Events

        /// <summary>
        /// The handler is always removed first, so repeated calls with true never leave two
        /// subscriptions. Removing a handler that was never added is a no-op for C# events.
        /// </summary>
        private void AssignEvents(bool register)
        {
            MasterManager man = MasterManager.getInstance();

            man.MasterChanged -= MasterChanged;

            if (register)
                man.MasterChanged += MasterChanged;
        }

        /// <summary>
        /// Ignores every message that is not about speed masters. An Add only matters while the
        /// node is unbound, and then the saved selection is tried again. A Remove of the bound
        /// master's ID unbinds the node. Any other change to the bound master just requests
        /// processing.
        /// </summary>
        private void MasterChanged(IMessage message)
        {
            MasterChangedMessage mes = (MasterChangedMessage)message;
            if (mes.MasterType != MasterChangedMessage.EMasterChangeType.SpeedMaster)
                return;

            if (mes.Type == AbstractChangedMessage.EChangeType.Add)
            {
                if (SpeedMaster == null)
                {
                    setSpeedMasterInternal();

                    // Processing is requested only when the new master actually matched the
                    // selection. An unrelated addition causes no work.
                    if (SpeedMaster != null)
                        OnProcessRequested();
                }
            }
            else if (mes.Type == AbstractChangedMessage.EChangeType.Remove)
            {
                if (string.Equals(SpeedMaster?.ID, mes.MasterID))
                {
                    SpeedMaster = null;

                    OnProcessRequested();
                }
            }
            else
            {
                if (string.Equals(SpeedMaster?.ID, mes.MasterID))
                    OnProcessRequested();
            }
        }
        #endregion

        #region SpeedMaster

        private SpeedMaster speedMaster;
        /// <summary>
        /// Swaps event subscriptions from the old master to the new one and then refreshes every
        /// output. Assigning the same instance does nothing. Assigning null writes null to the
        /// value outputs.
        /// </summary>
        private SpeedMaster SpeedMaster
        {
            get { return speedMaster; }
            set
            {
                if (speedMaster != value)
                {
                    if (speedMaster != null)
                    {
                        speedMaster.ValueChanged -= SpeedMaster_ValueChanged;
                        speedMaster.Beat -= SpeedMaster_Beat;
                        speedMaster.NameChanged -= SpeedMaster_NameChanged;
                        speedMaster.NumberChanged -= SpeedMaster_NumberChanged;
                    }

                    speedMaster = value;

                    if (speedMaster != null)
                    {
                        speedMaster.ValueChanged += SpeedMaster_ValueChanged;
                        speedMaster.Beat += SpeedMaster_Beat;
                        speedMaster.NameChanged += SpeedMaster_NameChanged;
                        speedMaster.NumberChanged += SpeedMaster_NumberChanged;
                    }

                    //will trigger the updates
                    outputID.Value = speedMaster?.ID;
                    setOutputName();
                    setOutputNumber();

                    setOutputFaderValue();
                    setOutputTopHZ();
                    setOutputS();
                    setOutputMS();
                    setOutputBPM();
                    setOutputHZ();

                    // The Beat output is cleared and the counter reset, so beats from a newly
                    // bound master count from 1.
                    outputBeat.Value = null;
                    beatValue = 0;
                }
            }
        }

        private void SpeedMaster_NumberChanged(object sender, EventArgs e)
        {
            // Like the other master event handlers, this requests processing only when the output
            // value really changed.
            if (setOutputNumber())
                OnProcessRequested();
        }

        private void SpeedMaster_NameChanged(object sender, EventArgs e)
        {
            if (setOutputName())
                OnProcessRequested();
        }

        private void SpeedMaster_Beat(object sender, EventArgs e)
        {
            // The counter is incremented before it is written, so the first beat after binding
            // outputs 1.
            beatValue++;

            if (setOutputBeat())
                OnProcessRequested();
        }

        private void SpeedMaster_ValueChanged(object sender, EventArgs e)
        {
            bool needUpdate = false;

            // Uses non-short-circuiting |= so all six outputs are refreshed even after an earlier
            // one reports a change.
            needUpdate |= setOutputFaderValue();
            needUpdate |= setOutputTopHZ();
            needUpdate |= setOutputS();
            needUpdate |= setOutputMS();
            needUpdate |= setOutputBPM();
            needUpdate |= setOutputHZ();

            if (needUpdate)
                OnProcessRequested();
        }

        #region Output outputName

        /// <summary>
        /// Every output setter follows the same pattern. It returns false when the port is missing
        /// or already holds an equal value, compared with object.Equals so boxed numbers compare by
        /// value. Otherwise it writes the value and returns true. With no master bound the target
        /// value is null.
        /// </summary>
        private bool setOutputName()
        {
            if (outputName == null)
                return false;

            if (object.Equals(outputName.Value, speedMaster?.Name))
                return false;

            outputName.Value = speedMaster?.Name;
            return true;
        }

        #endregion

        #region Output outputNumber

        private bool setOutputNumber()
        {
            if (outputNumber == null)
                return false;

            if (object.Equals(outputNumber.Value, speedMaster?.Number))
                return false;

            outputNumber.Value = speedMaster?.Number;
            return true;
        }

        #endregion

        #region Output outputBeat

        private bool setOutputBeat()
        {
            if (outputBeat == null)
                return false;

            // beatValue is boxed as a ulong here, so it equals the stored value only if that was
            // also written as a ulong by this method.
            if (object.Equals(outputBeat.Value, beatValue))
                return false;

            outputBeat.Value = beatValue;
            return true;
        }

        #endregion

        #region Output outputFaderValue

        private bool setOutputFaderValue()
        {
            if (outputFaderValue == null)
                return false;

            if (object.Equals(outputFaderValue.Value, speedMaster?.FaderValue))
                return false;

            outputFaderValue.Value = speedMaster?.FaderValue;
            return true;
        }

        #endregion

        #region Output outputTopHz

        private bool setOutputTopHZ()
        {
            if (outputTopHz == null)
                return false;

            // The Top Hz output takes the master's TopBound property.
            if (object.Equals(outputTopHz.Value, speedMaster?.TopBound))
                return false;

            outputTopHz.Value = speedMaster?.TopBound;
            return true;
        }

        #endregion

        #region Output outputS

        private bool setOutputS()
        {
            if (outputS == null)
                return false;

            if (object.Equals(outputS.Value, speedMaster?.ValueInSeconds))
                return false;

            outputS.Value = speedMaster?.ValueInSeconds;
            return true;
        }

        #endregion

        #region Output outputMS

        private bool setOutputMS()
        {
            if (outputMS == null)
                return false;

            if (object.Equals(outputMS.Value, speedMaster?.ValueInMilliseconds))
                return false;

            outputMS.Value = speedMaster?.ValueInMilliseconds;
            return true;
        }

        #endregion

        #region Output outputBPM

        private bool setOutputBPM()
        {
            if (outputBPM == null)
                return false;

            if (object.Equals(outputBPM.Value, speedMaster?.ValueInBPM))
                return false;

            outputBPM.Value = speedMaster?.ValueInBPM;
            return true;
        }

        #endregion

        #region Output outputHZ

        private bool setOutputHZ()
        {
            if (outputHZ == null)
                return false;

            if (object.Equals(outputHZ.Value, speedMaster?.ValueInHz))
                return false;

            outputHZ.Value = speedMaster?.ValueInHz;
            return true;
        }

        #endregion

        #region Input value

        private void setInputaValue()
        {
            // Input that does not convert to a double is ignored, as is any input while no master
            // is bound.
            double? result = LumosTools.TryConvertToDouble(inputValue.Value);

            if (speedMaster != null && result.HasValue)
                speedMaster.FaderValue = result.Value;
        }

        #endregion

        #region Input learn

        private void setInputaLearn()
        {
            // Learn fires only when the input converts to true. A change back to false does
            // nothing, so each true edge gives one call.
            if (speedMaster != null && Equals(ConvertToBoolResult(inputLearn.Value), true))
                speedMaster.Learn();
        }

        #endregion

        #region Input double

        private void setInputaDouble()
        {
            // Works like Learn: each change to true asks the bound master to double its times
            // once.
            if (speedMaster != null && Equals(ConvertToBoolResult(inputDouble.Value), true))
                speedMaster.DoubleTimes();
        }

        #endregion

        #region Input half

        private void setInputaHalf()
        {
            // Each change to true asks the bound master to halve its times once. A false value or
            // an unbound node is ignored.
            if (speedMaster != null && Equals(ConvertToBoolResult(inputHalf.Value), true))
                speedMaster.HalfTimes();
        }

        #endregion

        #region Input sync

        private void setInputaSync()
        {
            // Each change to true sends a Sync to the bound master. Other values are ignored.
            if (speedMaster != null && Equals(ConvertToBoolResult(inputSync.Value), true))
                speedMaster.Sync();
        }

        #endregion

        #endregion
    }
}
