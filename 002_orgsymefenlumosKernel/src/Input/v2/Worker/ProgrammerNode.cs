/*
 * Links the session's programmer to a graph node in both directions. Each input port has a change
 * handler. The handler converts the incoming value and writes it to the programmer, for the
 * current target device or group or, with no target, for the session's selected group. In the
 * other direction, messages from the programmer refresh the output ports from the working scene
 * entries that match the target, and OnProcessRequested is raised when an output changes. Port
 * fields, the resolved DeviceOrGroup and a cached Position are shared by both paths.
 * AddDefaultPorts must create the ports before OnAddedToGraph or InitAfterLoadOrCreate resolves
 * the target. Static helpers turn numbers, IDs, names or separated lists into a device or group.
 */
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Entry;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Input.v2;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    /// <summary>
    /// Graph node in the wrapper category. It has no member input of its own and works only through
    /// the session programmer reached via SessionToUse.
    /// </summary>
    public class ProgrammerNode : AbstractNode, IWrapperGraphNode
    {
        /// <summary>
        /// Used only by SetDeviceProperty to log exceptions that it then swallows.
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ProgrammerNode));

        /// <summary>
        /// Display name that the constructor assigns to Name.
        /// </summary>
        public static readonly string NAME = DummyT._("Programmer");
        /// <summary>
        /// Node type key that the constructor passes to the base class together with the wrapper
        /// category.
        /// </summary>
        public static readonly string PROGRAMMER_TYPE = "__Programmer";

        #region Name

        /// <summary>
        /// Only sets identity and name. Ports come from AddDefaultPorts, and event wiring waits
        /// until the node is added to a graph.
        /// </summary>
        public ProgrammerNode(GraphNodeID id) : base(id, PROGRAMMER_TYPE, KnownCategories.WRAPPER)
        {
            Name = NAME;
        }

        /// <summary>
        /// The target is resolved before subscribing, so the first scene message already finds
        /// DeviceOrGroup set. Resolving it also fills the property outputs through the
        /// DeviceOrGroup setter.
        /// </summary>
        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            // Reads inputDeviceOrGroup.Value, so AddDefaultPorts must already have created that
            // port.
            setInputDeviceOrGroup();
            // AssignEvents removes the handlers before adding them, so adding the node again does
            // not stack subscriptions.
            AssignEvents(true);
        }
        /// <summary>
        /// Stops the programmer from calling back into a node that is no longer in a graph.
        /// DisposeHook repeats the same unsubscription.
        /// </summary>
        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();
            // Does nothing when no programmer is reachable at this point.
            AssignEvents(false);
        }
        #endregion
        #region Ports
        #region Defs
        /// <summary>
        /// Output ports stay null until AddDefaultPorts finds them by name or creates them.
        /// setOutputDeviceOrGroup and setOutputOutputMode return false while their own port is
        /// still null.
        /// </summary>
        private IGraphNodeOutputPort outputDeviceOrGroup;
        private IGraphNodeOutputPort outputOutputMode;
        private IGraphNodeOutputPort outputShutter;
        private IGraphNodeOutputPort outputIntensity;
        private IGraphNodeOutputPort outputStrobe;
        private IGraphNodeOutputPort outputColor;
        private IGraphNodeOutputPort outputPosition;
        private IGraphNodeOutputPort outputZoom;
        private IGraphNodeOutputPort outputFocus;
        private IGraphNodeOutputPort outputGobo;
        private IGraphNodeOutputPort outputGoboindex;
        private IGraphNodeOutputPort outputGoborotation;
        private IGraphNodeOutputPort outputColorTemperature;
        private IGraphNodeOutputPort outputFrost;
        private IGraphNodeOutputPort outputIris;
        private IGraphNodeOutputPort outputIndex;
        private IGraphNodeOutputPort outputRotation;
        private IGraphNodeOutputPort outputPrism;
        private IGraphNodeOutputPort outputPrismindex;
        private IGraphNodeOutputPort outputPrismrotation;
        private IGraphNodeOutputPort outputMatrix;
        private IGraphNodeOutputPort outputRadix;
        /// <summary>
        /// Input ports. AddDefaultPorts hooks each one to a matching setInput method through
        /// InputValueChanged.
        /// </summary>
        private IGraphNodeInputPort inputDeviceOrGroup;
        private IGraphNodeInputPort inputOutputMode;
        private IGraphNodeInputPort inputClear;
        private IGraphNodeInputPort inputClearUndo;
        private IGraphNodeInputPort inputLumos;
        private IGraphNodeInputPort inputNox;
        private IGraphNodeInputPort inputShutter;
        private IGraphNodeInputPort inputIntensity;
        private IGraphNodeInputPort inputStrobe;
        private IGraphNodeInputPort inputColor;
        private IGraphNodeInputPort inputPan;
        private IGraphNodeInputPort inputTilt;
        private IGraphNodeInputPort inputZoom;
        private IGraphNodeInputPort inputFocus;
        private IGraphNodeInputPort inputGobo;
        private IGraphNodeInputPort inputGoboindex;
        private IGraphNodeInputPort inputGoborotation;
        private IGraphNodeInputPort inputColorTemperature;
        private IGraphNodeInputPort inputFrost;
        private IGraphNodeInputPort inputIris;
        private IGraphNodeInputPort inputIndex;
        private IGraphNodeInputPort inputRotation;
        private IGraphNodeInputPort inputPrism;
        private IGraphNodeInputPort inputPrismindex;
        private IGraphNodeInputPort inputPrismrotation;
        private IGraphNodeInputPort inputMatrix;
        private IGraphNodeInputPort inputRadix;

        #endregion


        /// <summary>
        /// Backing field of the resolved target. getEntry and Programmer_SceneChanged read it
        /// directly to decide between group and single-device handling.
        /// </summary>
        private IGUIDeviceOrGroup deviceOrGroup;
        /// <summary>
        /// The target every input handler writes to and every output reads from. A null value makes
        /// SetDeviceProperty and GetDeviceProperty fall back to the session's selected group.
        /// </summary>
        private IGUIDeviceOrGroup DeviceOrGroup
        {
            get { return deviceOrGroup; }
            set
            {
                // Interface-typed operands compare by reference here. Re-resolving to the same
                // object skips the full output refresh, but a new object with the same ID still
                // triggers it.
                if (deviceOrGroup == value) return;
                deviceOrGroup = value;
                // The boolean result is discarded, so a change of target refreshes the port values
                // without calling OnProcessRequested.
                setAll();
            }
        }

        /// <summary>
        /// Refreshes every property output plus the DeviceOrGroup output, and returns true when at
        /// least one setter reported a write. The output mode is not included; it is refreshed on
        /// its own through OutputModeChanged and at the end of AddDefaultPorts.
        /// </summary>
        private bool setAll()
        {
            // Uses |= rather than ||, so every setter runs even after an earlier one has returned
            // true.
            bool setAny = false;
            setAny |= setOutputDeviceOrGroup();
            setAny |= setOutputShutter();
            setAny |= setOutputIntensity();
            setAny |= setOutputStrobe();
            setAny |= setOutputColor();
            setAny |= setOutputPosition();
            setAny |= setOutputZoom();
            setAny |= setOutputFocus();
            setAny |= setOutputGobo();
            setAny |= setOutputGoboindex();
            setAny |= setOutputGoborotation();
            setAny |= setOutputColorTemperature();
            setAny |= setOutputFrost();
            setAny |= setOutputIris();
            setAny |= setOutputIndex();
            setAny |= setOutputRotation();
            setAny |= setOutputPrism();
            setAny |= setOutputPrismindex();
            setAny |= setOutputPrismrotation();
            setAny |= setOutputMatrix();
            setAny |= setOutputRadix();
            return setAny;
        }

        /// <summary>
        /// Re-read on every access and null whenever SessionToUse is null. Every output setter and
        /// AssignEvents therefore bail out without a session.
        /// </summary>
        private Programmer programmer { get { return SessionToUse?.SessionProgrammer; } }

        #region IWrapperGraphNode
        /// <summary>
        /// Both wrapper members return null, so this node exposes no member input name or value.
        /// </summary>
        public string MemberInputName => null;
        public string MemberInputValue { get { return null; } }
        #endregion

        /// <summary>
        /// For a loaded node, the ports already hold their saved values. Resolving the target here
        /// rebuilds DeviceOrGroup from the stored text, on top of the resolution done in
        /// OnAddedToGraph.
        /// </summary>
        public override void InitAfterLoadOrCreate(bool load)
        {
            base.InitAfterLoadOrCreate(load);
            if (load) setInputDeviceOrGroup();
        }

        /// <summary>
        /// Writes the target's ID, or null when there is no target, and reports true whenever the
        /// port exists, even if the ID is unchanged.
        /// </summary>
        private bool setOutputDeviceOrGroup()
        {
            if (outputDeviceOrGroup == null) return false;
            outputDeviceOrGroup.Value = DeviceOrGroup?.ID;
            return true;
        }
        /// <summary>
        /// object.Equals compares the boxed enum values by value. A false result when nothing
        /// changed keeps OutputModeChanged from requesting processing for a repeated mode.
        /// </summary>
        private bool setOutputOutputMode()
        {
            if (outputOutputMode == null) return false;
            if (object.Equals(outputOutputMode.Value, programmer?.OutputMode)) return false;
            outputOutputMode.Value = programmer?.OutputMode;
            return true;
        }
        /// <summary>
        /// Returns true whenever a programmer exists, even if the value did not change. With no
        /// matching entry, entry is null, so the port receives null, which clears the shown value
        /// when the target has no programmed Shutter.
        /// </summary>
        private bool setOutputShutter()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.Shutter);
            outputShutter.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        /// <summary>
        /// Same read-and-write pattern as setOutputShutter, here for the Intensity entry.
        /// </summary>
        private bool setOutputIntensity()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.Intensity);
            outputIntensity.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        private bool setOutputStrobe()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.Strobe);
            outputStrobe.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        /// <summary>
        /// Same pattern for the Color entry. The port carries the entry's GUIValue as is, without
        /// conversion.
        /// </summary>
        private bool setOutputColor()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.Color);
            outputColor.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        /// <summary>
        /// Unlike its siblings, this setter compares first and returns true only on a real change,
        /// so repeated scene messages for Position do not request processing. It also tolerates a
        /// null PropertyValue.
        /// </summary>
        private bool setOutputPosition()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.Position);
            object newValue = entry?.PropertyValue?.GUIValue;
            if (object.Equals(outputPosition.Value, newValue)) return false;
            outputPosition.Value = newValue;
            return true;
        }
        private bool setOutputZoom()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.Zoom);
            outputZoom.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        private bool setOutputFocus()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.Focus);
            outputFocus.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        /// <summary>
        /// Same pattern for the Gobo entry. The port shows the GUI value, not the list index that
        /// setInputGobo accepts as input.
        /// </summary>
        private bool setOutputGobo()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.Gobo);
            outputGobo.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        private bool setOutputGoboindex()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.GoboIndex);
            outputGoboindex.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        private bool setOutputGoborotation()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.GoboRotation);
            outputGoborotation.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        private bool setOutputColorTemperature()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.ColorTemperature);
            outputColorTemperature.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        private bool setOutputFrost()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.Frost);
            outputFrost.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        private bool setOutputIris()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.Iris);
            outputIris.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        private bool setOutputIndex()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.Index);
            outputIndex.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        private bool setOutputRotation()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.Rotation);
            outputRotation.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        private bool setOutputPrism()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.Prism);
            outputPrism.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        private bool setOutputPrismindex()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.PrismIndex);
            outputPrismindex.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        private bool setOutputPrismrotation()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.PrismRotation);
            outputPrismrotation.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        /// <summary>
        /// The Matrix port is fed from EPropertyType.MatrixMask, the same type setInputMatrix
        /// writes and the MatrixMask case in Programmer_SceneChanged dispatches.
        /// </summary>
        private bool setOutputMatrix()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.MatrixMask);
            outputMatrix.Value = entry?.PropertyValue.GUIValue;
            return true;
        }
        /// <summary>
        /// Same pattern for the Radix entry. It is the last setter called by setAll.
        /// </summary>
        private bool setOutputRadix()
        {
            if (programmer == null) return false;
            ISceneEntry entry = getEntry(EPropertyType.Radix);
            outputRadix.Value = entry?.PropertyValue.GUIValue;
            return true;
        }

        /// <summary>
        /// Input DeviceOrGroup (String)
        /// </summary>
        private void setInputDeviceOrGroup()
        {
            // Fast path: when the input text equals the ID of the session's selected group, that
            // session object is used directly, because the DeviceManager lookups in
            // GetDeviceOrGroup are not used for it.
            if ((inputDeviceOrGroup.Value is string) && ((string)inputDeviceOrGroup.Value).Equals(SessionToUse?.SelectedDeviceGroup?.ID))
            {
                DeviceOrGroup = SessionToUse?.SelectedDeviceGroup;
                return;
            }
            // this will set DeviceOrGroup to null if the value is empty, or not valid
            DeviceOrGroup = GetDeviceOrGroup(inputDeviceOrGroup.Value, SessionToUse);
        }
        /// <summary>
        /// Input OutputMode (EOutputMode)
        /// </summary>
        private void setInputOutputMode()
        {
            // Without a programmer the input is ignored. It is not replayed later, so the mode is
            // applied only when a value arrives while a session exists.
            if (programmer == null) return;
            // Three accepted forms, tried in order: an EOutputMode value, a text or number that
            // parses as an unsigned integer naming a defined member, or a member name in any
            // letter case.
            if (inputOutputMode.Value is EOutputMode)
            {
                programmer.setOutputMode((EOutputMode)inputOutputMode.Value);
                return;
            }
            // A null input becomes an empty string, which fails both parses below, so null leaves
            // the mode unchanged.
            string value = inputOutputMode.Value == null ? string.Empty : inputOutputMode.Value.ToString();
            uint? outputModeFromInt = value.TryConvertToUInt32();
            // The numeric path only applies defined members. For example, "1" sets member 1 if the
            // enum defines it, while an undefined number falls through to the name parse and then
            // does nothing.
            if(outputModeFromInt!=null && Enum.IsDefined(typeof(EOutputMode), (int)outputModeFromInt.Value))
            {
                programmer.setOutputMode((EOutputMode)outputModeFromInt);
                return;
            }
            // Enum.TryParse also accepts comma-separated names and plain numbers, producing values
            // that need not be declared members. The IsDefined check rejects those, so only single
            // declared names reach setOutputMode.
            if(Enum.TryParse(value, true, out EOutputMode result) && Enum.IsDefined(typeof(EOutputMode), result))
            {
                programmer.setOutputMode(result);
            }
        }
        /// <summary>
        /// Input Clear (bool)
        /// </summary>
        private void setInputClear()
        {
            // Only a conversion result of exactly true clears. false, null or unconvertible values
            // do nothing, so each clear needs a fresh true value.
            if (ConvertToBoolResult(inputClear.Value) == true)
            {
                // Goes straight through the session rather than the programmer property, and does
                // not depend on the current target.
                SessionToUse?.SessionProgrammer.clear();
            }
        }
        /// <summary>
        /// Input ClearUndo (bool)
        /// </summary>
        private void setInputClearUndo()
        {
            // Same trigger rule as setInputClear, but calls undoClear on the session programmer.
            if (ConvertToBoolResult(inputClearUndo.Value) == true)
            {
                SessionToUse?.SessionProgrammer.undoClear();
            }
        }
        /// <summary>
        /// Input Lumos (bool)
        /// </summary>
        private void setInputLumos()
        {
            // A null ID here means the writes below go to the session's selected group, not to a
            // resolved device.
            string idToUse = DeviceOrGroup?.ID;
            // Only a true value acts: it opens the shutter and then sets intensity to 100.0, the
            // top of the scale that setInputIntensity's relative mode maps 1.0 onto. false or
            // unconvertible input is ignored.
            if (inputLumos.Value.TryConvertToBool(out bool boolValue))
            {
                if (boolValue)
                {
                    SetDeviceProperty(EPropertyType.Shutter, true, idToUse);
                    SetDeviceProperty(EPropertyType.Intensity, 100.0, idToUse);
                }
            }
        }
        /// <summary>
        /// Input Nox (bool)
        /// </summary>
        private void setInputNox()
        {
            // Mirror of setInputLumos: a true value closes the shutter and sets intensity to 0.0.
            // Anything else is ignored.
            string idToUse = DeviceOrGroup?.ID;
            if (inputNox.Value.TryConvertToBool(out bool boolValue))
            {
                if (boolValue)
                {
                    SetDeviceProperty(EPropertyType.Shutter, false, idToUse);
                    SetDeviceProperty(EPropertyType.Intensity, 0.0, idToUse);
                }
            }
        }
        /// <summary>
        /// Input Shutter (Switch)
        /// </summary>
        private void setInputShutter()
        {
            object objectValue = inputShutter.Value;
            string idToUse = DeviceOrGroup?.ID;

            // Numbers are tried before booleans. A number counts as open only at 1.0 or above, so
            // 0.99 closes and 1 or 2.5 opens, regardless of InputRelative.
            if (objectValue.TryConvertToDouble(out double doubleValue))
            {
                SetDeviceProperty(EPropertyType.Shutter, doubleValue >= 1.0, idToUse);
            }
            else
            {
                // Reached only when the value does not convert to a double, for example a text
                // that only the boolean conversion accepts.
                if (objectValue.TryConvertToBool(out bool boolValue)) SetDeviceProperty(EPropertyType.Shutter, boolValue, idToUse);
            }
        }
        /// <summary>
        /// Input Intensity (LumosDouble)
        /// </summary>
        private void setInputIntensity()
        {
            // Intensity needs no device property lookup, so it is written even when the target has
            // no Intensity property descriptor available here.
            string idToUse = DeviceOrGroup?.ID;

            if (inputIntensity.Value.TryConvertToDouble(out double doubleValue))
            {
                // Relative mode assumes a 0–1 input and scales it by 100 without clamping. For
                // example, 0.5 becomes 50.0 and 1.2 becomes 120.0. Absolute mode passes the number
                // unchanged.
                if (InputRelative)
                    SetDeviceProperty(EPropertyType.Intensity, doubleValue * 100.0, idToUse);
                else
                    SetDeviceProperty(EPropertyType.Intensity, doubleValue, idToUse);
            }
        }
        /// <summary>
        /// Input Strobe (Strobe)
        /// </summary>
        private void setInputStrobe()
        {
            object objectValue = inputStrobe.Value;
            string idToUse = DeviceOrGroup?.ID;

            // A Strobe object is written unchanged whatever InputRelative says. Only plain numbers
            // go through the conversion below.
            Strobe strobeValue = objectValue as Strobe;
            if (strobeValue != null)
            {
                SetDeviceProperty(EPropertyType.Strobe, strobeValue, idToUse);
                return;
            }
            // The property lookup supplies the type descriptor for the bounds. When the target has
            // no Strobe property, numeric input is ignored in both modes.
            IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.Strobe, idToUse);
            if (objectValue.TryConvertToDouble(out double doubleValue) && prop != null)
            {
                if (InputRelative)
                {
                    PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                    // If either bound is not a Strobe, relative input is silently dropped.
                    if (descr.UpperBound is Strobe upper && descr.LowerBound is Strobe lower)
                    {
                        // Magnitudes at or below 0.005 map to Strobe.ZERO instead of the lower
                        // bound. Otherwise the value is interpolated linearly: with bounds L and
                        // U, an input of 0.25 gives L + 0.25·(U − L).
                        Strobe newValue = Math.Abs(doubleValue) > 0.005 ? lower + (upper - lower) * doubleValue : Strobe.ZERO;
                        SetDeviceProperty(EPropertyType.Strobe, newValue, idToUse);
                    }
                }
                else
                    SetDeviceProperty(EPropertyType.Strobe, (Strobe)doubleValue, idToUse);
            }
        }
        /// <summary>
        /// Input Color (LumosColor)
        /// </summary>
        private void setInputColor()
        {
            // Color has no relative mode or property lookup. Any value the LumosColor conversion
            // accepts is written, and anything else is ignored.
            if (inputColor.Value.TryConvertToLumosColor(out LumosColor colorValue))
                SetDeviceProperty(EPropertyType.Color, colorValue, DeviceOrGroup?.ID);
        }
        /// <summary>
        /// Input Pan (Position)
        /// </summary>
        private void setInputPan()
        {
            object objectValue = inputPan.Value;
            string idToUse = DeviceOrGroup?.ID;

            // Only the Pan of an incoming Position is taken. It is merged into _positionCache, so
            // the Position written also carries the Tilt last set through setInputTilt.
            Position positionValue = objectValue as Position;
            if (positionValue != null)
            {
                _positionCache.Pan = positionValue.Pan;
                SetDeviceProperty(EPropertyType.Position, _positionCache, idToUse);
                return;
            }
            // The lookup is needed for the Position bounds. Without a Position property on the
            // target, numeric Pan input is ignored.
            IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.Position, idToUse);
            if (objectValue.TryConvertToDouble(out double doubleValue) && prop != null)
            {
                if (InputRelative)
                {
                    PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                    if (descr.UpperBound is Position upper && descr.LowerBound is Position lower)
                    {
                        // Inputs whose magnitude lies in 0.495–0.505, including −0.5, snap to Pan
                        // 0 instead of the interpolated midpoint. For example, with Pan bounds 0
                        // and 540, 0.25 gives 135, 0.5 gives 0 rather than 270, and 0.75 gives
                        // 405.
                        double pan = (Math.Abs(doubleValue).Between(0.495, 0.505)) ? 0 : lower.Pan + (upper.Pan - lower.Pan) * doubleValue;
                        _positionCache.Pan = pan;
                        SetDeviceProperty(EPropertyType.Position, _positionCache, idToUse);
                    }
                }
                else
                {
                    // In absolute mode the number is used as the Pan directly, with no bounds
                    // check.
                    _positionCache.Pan = doubleValue;
                    SetDeviceProperty(EPropertyType.Position, _positionCache, idToUse);
                }
            }
        }
        /// <summary>
        /// Input Tilt (Position)
        /// </summary>
        private void setInputTilt()
        {
            object objectValue = inputTilt.Value;
            string idToUse = DeviceOrGroup?.ID;

            // Same merge as setInputPan, but keeps the cached Pan and replaces only Tilt.
            Position positionValue = objectValue as Position;
            if (positionValue != null)
            {
                _positionCache.Tilt = positionValue.Tilt;
                SetDeviceProperty(EPropertyType.Position, _positionCache, idToUse);
                return;
            }
            IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.Position, idToUse);
            if (objectValue.TryConvertToDouble(out double doubleValue) && prop != null)
            {
                if (InputRelative)
                {
                    PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                    if (descr.UpperBound is Position upper && descr.LowerBound is Position lower)
                    {
                        // Same centre snap as Pan: inputs near ±0.5 give Tilt 0. Otherwise the
                        // Tilt bounds are interpolated linearly.
                        double tilt = (Math.Abs(doubleValue).Between(0.495, 0.505)) ? 0 : lower.Tilt + (upper.Tilt - lower.Tilt) * doubleValue;
                        _positionCache.Tilt = tilt;
                        SetDeviceProperty(EPropertyType.Position, _positionCache, idToUse);
                    }
                }
                else
                {
                    // Absolute Tilt goes straight into the cache, with no bounds check.
                    _positionCache.Tilt = doubleValue;
                    SetDeviceProperty(EPropertyType.Position, _positionCache, idToUse);
                }
            }
        }
        /// <summary>
        /// Input Zoom (LumosDouble)
        /// </summary>
        private void setInputZoom()
        {
            string idToUse = DeviceOrGroup?.ID;
            // Zoom looks up the property up front, so numeric input is ignored when the target has
            // no Zoom property, even in absolute mode.
            IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.Zoom, idToUse);
            if (inputZoom.Value.TryConvertToDouble(out double doubleValue) && prop != null)
            {
                if (InputRelative)
                {
                    PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                    // Both bounds must convert to double, or relative input is dropped.
                    if (descr.UpperBound.TryConvertToDouble(out double upper) && descr.LowerBound.TryConvertToDouble(out double lower))
                    {
                        // Linear mapping without clamping or centre snap. With bounds 10 and 50,
                        // 0.5 gives 30, and 1.5 gives 70, past the upper bound.
                        double newValue = lower + (upper - lower) * doubleValue;
                        SetDeviceProperty(EPropertyType.Zoom, newValue, idToUse);
                    }
                }
                else
                {
                    SetDeviceProperty(EPropertyType.Zoom, doubleValue, idToUse);
                }
            }
        }
        /// <summary>
        /// Input Focus (LumosDouble)
        /// </summary>
        private void setInputFocus()
        {
            string idToUse = DeviceOrGroup?.ID;
            // Same flow as setInputZoom, here for Focus: the property must exist and relative
            // input is mapped linearly between its double bounds.
            IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.Focus, idToUse);
            if (inputFocus.Value.TryConvertToDouble(out double doubleValue) && prop != null)
            {
                if (InputRelative)
                {
                    PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                    if (descr.UpperBound.TryConvertToDouble(out double upper) && descr.LowerBound.TryConvertToDouble(out double lower))
                    {
                        double newValue = lower + (upper - lower) * doubleValue;
                        SetDeviceProperty(EPropertyType.Focus, newValue, idToUse);
                    }
                }
                else
                {
                    SetDeviceProperty(EPropertyType.Focus, doubleValue, idToUse);
                }
            }
        }
        /// <summary>
        /// Input Gobo (LumosGobo)
        /// </summary>
        private void setInputGobo()
        {
            object objectValue = inputGobo.Value;
            string idToUse = DeviceOrGroup?.ID;

            // A value that converts to LumosGobo is written as is. Only when that fails is the
            // input read as a number that selects an entry from the descriptor's EnumValues list.
            if (objectValue.TryConvertToLumosGobo(out LumosGobo goboValue))
            {
                SetDeviceProperty(EPropertyType.Gobo, goboValue, idToUse);
            }
            else
            {
                IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.Gobo, idToUse);
                if (objectValue.TryConvertToDouble(out double doubleValue) && prop != null)
                {
                    PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                    // With no enumerated values there is nothing to select, so numeric input is
                    // ignored.
                    if (descr.EnumValues.NotEmpty())
                    {
                        if (InputRelative)
                        {
                            // Relative mode splits 0–1 into n equal steps. With 4 values, 0.6
                            // gives 2.4 and floors to index 2. An input of 1.0 gives index 4,
                            // which wraps to 0 with ListRollover or is limited to 3 without it.
                            // Without rollover, −0.1 floors to −1 and is limited to 0.
                            double stepSize = 1.0 / descr.EnumValues.Length;
                            double stepSteps = doubleValue / stepSize;
                            int step = (int)Math.Floor(stepSteps);
                            if (ListRollover) step = step.Mod(descr.EnumValues.Length);
                            else step = step.Limit(0, descr.EnumValues.Length - 1);
                            SetDeviceProperty(EPropertyType.Gobo, descr.EnumValues.ElementAtOrDefault(step), idToUse);
                        }
                        else
                        {
                            // Absolute mode treats the number as an index, truncated by the int
                            // cast, so 2.9 gives 2. With rollover, 5 wraps to 1 when there are 4
                            // values. Without rollover, an index outside the list makes
                            // ElementAtOrDefault yield the element type's default value.
                            int step = ListRollover ? ((int)doubleValue).Mod(descr.EnumValues.Length) : (int)doubleValue;
                            SetDeviceProperty(EPropertyType.Gobo, descr.EnumValues.ElementAtOrDefault(step), idToUse);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Input Goboindex (LumosDouble)
        /// </summary>
        private void setInputGoboindex()
        {
            object objectValue = inputGoboindex.Value;
            string idToUse = DeviceOrGroup?.ID;

            // A LumosDouble input passes through untouched. Other numeric input is mapped through
            // the descriptor's LumosDouble bounds in relative mode, or sent as a plain double in
            // absolute mode.
            LumosDouble lumosDoubleValue = objectValue as LumosDouble;
            if (lumosDoubleValue != null)
            {
                SetDeviceProperty(EPropertyType.GoboIndex, lumosDoubleValue, idToUse);
            }
            else
            {
                IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.GoboIndex, idToUse);
                if (objectValue.TryConvertToDouble(out double doubleValue) && prop != null)
                {
                    if (InputRelative)
                    {
                        PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                        // Relative input is dropped unless both bounds are LumosDouble values. The
                        // interpolation below relies on LumosDouble arithmetic.
                        if (descr.UpperBound is LumosDouble upper && descr.LowerBound is LumosDouble lower)
                        {
                            LumosDouble newValue = lower + (upper - lower) * doubleValue;
                            SetDeviceProperty(EPropertyType.GoboIndex, newValue, idToUse);
                        }
                    }
                    else
                        SetDeviceProperty(EPropertyType.GoboIndex, doubleValue, idToUse);
                }
            }
        }
        /// <summary>
        /// Input Goborotation (LumosDouble)
        /// </summary>
        private void setInputGoborotation()
        {
            object objectValue = inputGoborotation.Value;
            string idToUse = DeviceOrGroup?.ID;

            // Same input forms as setInputGoboindex, but with a centre snap in relative mode.
            LumosDouble lumosDoubleValue = objectValue as LumosDouble;
            if (lumosDoubleValue != null)
            {
                SetDeviceProperty(EPropertyType.GoboRotation, lumosDoubleValue, idToUse);
            }
            else
            {
                IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.GoboRotation, idToUse);
                if (objectValue.TryConvertToDouble(out double doubleValue) && prop != null)
                {
                    if (InputRelative)
                    {
                        PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                        if (descr.UpperBound is LumosDouble upper && descr.LowerBound is LumosDouble lower)
                        {
                            // Magnitudes within 0.495–0.505 give LumosDouble.ZERO instead of the
                            // midpoint between the bounds. Other inputs are interpolated linearly.
                            LumosDouble newValue = Math.Abs(doubleValue).Between(0.495, 0.505) ? LumosDouble.ZERO : lower + (upper - lower) * doubleValue;
                            SetDeviceProperty(EPropertyType.GoboRotation, newValue, idToUse);
                        }
                    }
                    else
                        SetDeviceProperty(EPropertyType.GoboRotation, doubleValue, idToUse);
                }
            }
        }
        /// <summary>
        /// Input ColorTemperature (Kelvin)
        /// </summary>
        private void setInputColorTemperature()
        {
            object objectValue = inputColorTemperature.Value;
            string idToUse = DeviceOrGroup?.ID;

            // A Kelvin value is written directly. Numbers need a ColorTemperature property on the
            // target.
            if (objectValue is Kelvin)
            {
                SetDeviceProperty(EPropertyType.ColorTemperature, (Kelvin)objectValue, idToUse);
            }
            else
            {
                IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.ColorTemperature, idToUse);
                if (objectValue.TryConvertToDouble(out double doubleValue) && prop != null)
                {
                    if (InputRelative)
                    {
                        PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                        if (descr.UpperBound is Kelvin upperK && descr.LowerBound is Kelvin lowerK)
                        {
                            // The bounds are converted to double for interpolation, then the
                            // result is cast back to Kelvin. With bounds 2700 and 6500, 0.5 gives
                            // 4600.
                            double upper = upperK.ToDouble();
                            double lower = lowerK.ToDouble();
                            Kelvin value = (Kelvin)(lower + (upper - lower) * doubleValue);
                            SetDeviceProperty(EPropertyType.ColorTemperature, value, idToUse);
                        }
                    }
                    else
                        SetDeviceProperty(EPropertyType.ColorTemperature, (Kelvin)doubleValue, idToUse);
                }
            }
        }
        /// <summary>
        /// Input Frost (LumosDouble)
        /// </summary>
        private void setInputFrost()
        {
            // Same scaling as Intensity: relative 0–1 input is multiplied by 100, for example 0.3
            // becomes 30.0. There is no property lookup, clamping or bounds use.
            string idToUse = DeviceOrGroup?.ID;
            if (inputFrost.Value.TryConvertToDouble(out double doubleValue))
            {
                if (InputRelative)
                    SetDeviceProperty(EPropertyType.Frost, doubleValue * 100.0, idToUse);
                else
                    SetDeviceProperty(EPropertyType.Frost, doubleValue, idToUse);
            }
        }
        /// <summary>
        /// Input Iris (LumosDouble)
        /// </summary>
        private void setInputIris()
        {
            object objectValue = inputIris.Value;
            string idToUse = DeviceOrGroup?.ID;
            // Iris follows the Zoom pattern: the property must exist, relative input is mapped
            // linearly between bounds convertible to double, and absolute input is sent as is.
            IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.Iris, idToUse);
            if (objectValue.TryConvertToDouble(out double doubleValue) && prop != null)
            {
                if (InputRelative)
                {
                    PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                    if (descr.UpperBound.TryConvertToDouble(out double upper) && descr.LowerBound.TryConvertToDouble(out double lower))
                    {
                        double newValue = lower + (upper - lower) * doubleValue;
                        SetDeviceProperty(EPropertyType.Iris, newValue, idToUse);
                    }
                }
                else
                {
                    SetDeviceProperty(EPropertyType.Iris, doubleValue, idToUse);
                }
            }
        }
        /// <summary>
        /// Input Index (LumosDouble)
        /// </summary>
        private void setInputIndex()
        {
            object objectValue = inputIndex.Value;
            string idToUse = DeviceOrGroup?.ID;
            // Same pattern for Index.
            IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.Index, idToUse);
            if (objectValue.TryConvertToDouble(out double doubleValue) && prop != null)
            {
                if (InputRelative)
                {
                    PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                    if (descr.UpperBound.TryConvertToDouble(out double upper) && descr.LowerBound.TryConvertToDouble(out double lower))
                    {
                        double newValue = lower + (upper - lower) * doubleValue;
                        SetDeviceProperty(EPropertyType.Index, newValue, idToUse);
                    }
                }
                else
                {
                    SetDeviceProperty(EPropertyType.Index, doubleValue, idToUse);
                }
            }
        }
        /// <summary>
        /// Input Rotation (LumosDouble)
        /// </summary>
        private void setInputRotation()
        {
            object objectValue = inputRotation.Value;
            string idToUse = DeviceOrGroup?.ID;
            // Same pattern for Rotation. There is no centre snap here, unlike Goborotation and
            // Prismrotation.
            IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.Rotation, idToUse);
            if (objectValue.TryConvertToDouble(out double doubleValue) && prop != null)
            {
                if (InputRelative)
                {
                    PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                    if (descr.UpperBound.TryConvertToDouble(out double upper) && descr.LowerBound.TryConvertToDouble(out double lower))
                    {
                        double newValue = lower + (upper - lower) * doubleValue;
                        SetDeviceProperty(EPropertyType.Rotation, newValue, idToUse);
                    }
                }
                else
                {
                    SetDeviceProperty(EPropertyType.Rotation, doubleValue, idToUse);
                }
            }
        }
        /// <summary>
        /// Input Prism (Prism)
        /// </summary>
        private void setInputPrism()
        {
            object objectValue = inputPrism.Value;
            string idToUse = DeviceOrGroup?.ID;
            // Like the numeric branch of setInputGobo, but with no direct-object path first: the
            // input must convert to a number that selects an entry from the Prism EnumValues list.
            IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.Prism, idToUse);
            if (objectValue.TryConvertToDouble(out double doubleValue) && prop != null)
            {
                PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                if (descr.EnumValues.NotEmpty())
                {
                    if (InputRelative)
                    {
                        // With 3 prism values the step size is 1/3, so 0.5 gives 1.5 and floors to
                        // index 1. An input of 1.0 gives index 3, which wraps to 0 with rollover
                        // or is limited to 2 without it.
                        double stepSize = 1.0 / descr.EnumValues.Length;
                        double stepSteps = doubleValue / stepSize;
                        int step = (int)Math.Floor(stepSteps);
                        if (ListRollover) step = step.Mod(descr.EnumValues.Length);
                        else step = step.Limit(0, descr.EnumValues.Length - 1);
                        SetDeviceProperty(EPropertyType.Prism, descr.EnumValues.ElementAtOrDefault(step), idToUse);
                    }
                    else
                    {
                        // Same absolute index rule as Gobo: truncate, wrap with rollover,
                        // otherwise an out-of-range index yields the default value.
                        int step = ListRollover ? ((int)doubleValue).Mod(descr.EnumValues.Length) : (int)doubleValue;
                        SetDeviceProperty(EPropertyType.Prism, descr.EnumValues.ElementAtOrDefault(step), idToUse);
                    }
                }
            }
        }
        /// <summary>
        /// Input Prismindex (LumosDouble)
        /// </summary>
        private void setInputPrismindex()
        {
            object objectValue = inputPrismindex.Value;
            string idToUse = DeviceOrGroup?.ID;

            // A LumosDouble passes through. Otherwise, relative input is mapped between
            // LumosDouble bounds, and absolute input is cast to LumosDouble before sending, where
            // setInputGoboindex sends the plain double.
            LumosDouble lumosDoubleValue = objectValue as LumosDouble;
            if (lumosDoubleValue != null)
            {
                SetDeviceProperty(EPropertyType.PrismIndex, lumosDoubleValue, idToUse);
            }
            else
            {
                IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.PrismIndex, idToUse);
                if (objectValue.TryConvertToDouble(out double doubleValue) && prop != null)
                {
                    if (InputRelative)
                    {
                        PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                        if (descr.UpperBound is LumosDouble upper && descr.LowerBound is LumosDouble lower)
                        {
                            LumosDouble newValue = lower + (upper - lower) * doubleValue;
                            SetDeviceProperty(EPropertyType.PrismIndex, newValue, idToUse);
                        }
                    }
                    else
                        SetDeviceProperty(EPropertyType.PrismIndex, (LumosDouble)doubleValue, idToUse);
                }
            }
        }
        /// <summary>
        /// Input Prismrotation (LumosDouble)
        /// </summary>
        private void setInputPrismrotation()
        {
            object objectValue = inputPrismrotation.Value;
            string idToUse = DeviceOrGroup?.ID;

            LumosDouble lumosDoubleValue = objectValue as LumosDouble;
            if (lumosDoubleValue != null)
            {
                SetDeviceProperty(EPropertyType.PrismRotation, lumosDoubleValue, idToUse);
            }
            else
            {
                IGUIDeviceProperty prop = GetDeviceProperty(EPropertyType.PrismRotation, idToUse);
                if (objectValue.TryConvertToDouble(out double doubleValue) && prop != null)
                {
                    if (InputRelative)
                    {
                        PropertyTypeDescriptor descr = prop.MergedGUIPropertyType.getTypeDescriptor();
                        if (descr.UpperBound is LumosDouble upper && descr.LowerBound is LumosDouble lower)
                        {
                            // Same centre snap as Goborotation: inputs near ±0.5 become
                            // LumosDouble.ZERO. The absolute branch casts to LumosDouble.
                            LumosDouble newValue = Math.Abs(doubleValue).Between(0.495, 0.505) ? LumosDouble.ZERO : lower + (upper - lower) * doubleValue;
                            SetDeviceProperty(EPropertyType.PrismRotation, newValue, idToUse);
                        }
                    }
                    else
                        SetDeviceProperty(EPropertyType.PrismRotation, (LumosDouble)doubleValue, idToUse);
                }
            }
        }
        /// <summary>
        /// Input Matrix (Matrix)
        /// </summary>
        private void setInputMatrix()
        {
            // Only an actual Matrix object is accepted. There is no conversion or relative mode,
            // so any other value is ignored. It is written as the MatrixMask property.
            Matrix matrixValue = inputMatrix.Value as Matrix;
            if (matrixValue != null)
                SetDeviceProperty(EPropertyType.MatrixMask, matrixValue, DeviceOrGroup?.ID);
        }
        /// <summary>
        /// Input Radix (Radix)
        /// </summary>
        private void setInputRadix()
        {
            // Only an actual Radix object is accepted. Any other value, including null, is
            // ignored.
            Radix radixValue = inputRadix.Value as Radix;
            if (radixValue != null)
                SetDeviceProperty(EPropertyType.Radix, radixValue, DeviceOrGroup?.ID);
        }

        #endregion

        /// <summary>
        /// Each port is looked up by name first, so ports restored from a saved graph are reused,
        /// and created only when missing. SingleOrDefault throws if two ports share a name. Input
        /// and output names differ in places: the input is "Color Temperature" while the output is
        /// "ColorTemperature", and Pan and Tilt inputs feed a single Position output. Clear, undo,
        /// Lumos and Nox have no outputs.
        /// </summary>
        public override void AddDefaultPorts()
        {
            inputDeviceOrGroup = Inputs.SingleOrDefault(c => c.Name == "DeviceOrGroup") ??
                AddInputPort(null, "DeviceOrGroup");
            inputDeviceOrGroup.ShortName = DummyT._("Device Or Group");
            inputDeviceOrGroup.DefaultParameterType = typeof(NameNumberIDValue);
            // A restored value is kept. Otherwise the empty string makes setInputDeviceOrGroup
            // resolve to no target, which means the session's selected group.
            inputDeviceOrGroup.Value = inputDeviceOrGroup.Value ?? string.Empty;
            inputDeviceOrGroup.ShowAsParameter = false;
            // Any change of this input re-resolves the target. A different object then refreshes
            // all outputs through the DeviceOrGroup setter.
            inputDeviceOrGroup.InputValueChanged += (sender, value) => { setInputDeviceOrGroup(); };

            inputOutputMode = Inputs.SingleOrDefault(c => c.Name == "OutputMode") ??
                AddInputPort(null, "OutputMode");
            inputOutputMode.ShortName = DummyT._("Output Mode");
            inputOutputMode.DefaultParameterType = typeof(EOutputMode);
            inputOutputMode.ShowAsParameter = false;
            // The value may arrive as the enum, a number or a name. setInputOutputMode accepts all
            // three.
            inputOutputMode.InputValueChanged += (sender, value) => { setInputOutputMode(); };

            inputClear = Inputs.SingleOrDefault(c => c.Name == "CLEAR") ??
                AddInputPort(null, "CLEAR");
            inputClear.ShortName = DummyT._("CLEAR");
            inputClear.ShowAsParameter = false;
            inputClear.InputValueChanged += (sender, value) => { setInputClear(); };

            inputClearUndo = Inputs.SingleOrDefault(c => c.Name == "CLEAR UNDO") ??
                AddInputPort(null, "CLEAR UNDO");
            inputClearUndo.ShortName = DummyT._("CLEAR UNDO");
            inputClearUndo.ShowAsParameter = false;
            inputClearUndo.InputValueChanged += (sender, value) => { setInputClearUndo(); };

            inputLumos = Inputs.SingleOrDefault(c => c.Name == "Lumos") ??
                AddInputPort(null, "Lumos");
            inputLumos.ShortName = "Lumos";
            inputLumos.ShowAsParameter = false;
            inputLumos.InputValueChanged += (sender, value) => { setInputLumos(); };

            inputNox = Inputs.SingleOrDefault(c => c.Name == "Nox") ??
                AddInputPort(null, "Nox");
            inputNox.ShortName = "Nox";
            inputNox.ShowAsParameter = false;
            inputNox.InputValueChanged += (sender, value) => { setInputNox(); };

            inputShutter = Inputs.SingleOrDefault(c => c.Name == "Shutter") ??
                AddInputPort(null, "Shutter");
            inputShutter.ShortName = "Shutter";
            inputShutter.ShowAsParameter = false;
            inputShutter.InputValueChanged += (sender, value) => { setInputShutter(); };

            inputIntensity = Inputs.SingleOrDefault(c => c.Name == "Intensity") ??
                AddInputPort(null, "Intensity");
            inputIntensity.ShortName = "Intensity";
            inputIntensity.ShowAsParameter = false;
            inputIntensity.InputValueChanged += (sender, value) => { setInputIntensity(); };

            inputStrobe = Inputs.SingleOrDefault(c => c.Name == "Strobe") ??
                AddInputPort(null, "Strobe");
            inputStrobe.ShortName = "Strobe";
            inputStrobe.ShowAsParameter = false;
            inputStrobe.InputValueChanged += (sender, value) => { setInputStrobe(); };

            inputColor = Inputs.SingleOrDefault(c => c.Name == "Color") ??
                AddInputPort(null, "Color");
            inputColor.ShortName = "Color";
            inputColor.ShowAsParameter = false;
            inputColor.InputValueChanged += (sender, value) => { setInputColor(); };

            inputPan = Inputs.SingleOrDefault(c => c.Name == "Pan") ??
                AddInputPort(null, "Pan");
            inputPan.ShortName = "Pan";
            inputPan.ShowAsParameter = false;
            inputPan.InputValueChanged += (sender, value) => { setInputPan(); };

            inputTilt = Inputs.SingleOrDefault(c => c.Name == "Tilt") ??
                AddInputPort(null, "Tilt");
            inputTilt.ShortName = "Tilt";
            inputTilt.ShowAsParameter = false;
            inputTilt.InputValueChanged += (sender, value) => { setInputTilt(); };

            inputZoom = Inputs.SingleOrDefault(c => c.Name == "Zoom") ??
                AddInputPort(null, "Zoom");
            inputZoom.ShortName = "Zoom";
            inputZoom.ShowAsParameter = false;
            inputZoom.InputValueChanged += (sender, value) => { setInputZoom(); };

            inputFocus = Inputs.SingleOrDefault(c => c.Name == "Focus") ??
                AddInputPort(null, "Focus");
            inputFocus.ShortName = "Focus";
            inputFocus.ShowAsParameter = false;
            inputFocus.InputValueChanged += (sender, value) => { setInputFocus(); };

            inputGobo = Inputs.SingleOrDefault(c => c.Name == "Gobo") ??
                AddInputPort(null, "Gobo");
            inputGobo.ShortName = "Gobo";
            inputGobo.ShowAsParameter = false;
            inputGobo.InputValueChanged += (sender, value) => { setInputGobo(); };

            inputGoboindex = Inputs.SingleOrDefault(c => c.Name == "Goboindex") ??
                AddInputPort(null, "Goboindex");
            inputGoboindex.ShortName = "Goboindex";
            inputGoboindex.ShowAsParameter = false;
            inputGoboindex.InputValueChanged += (sender, value) => { setInputGoboindex(); };

            inputGoborotation = Inputs.SingleOrDefault(c => c.Name == "Goborotation") ??
                AddInputPort(null, "Goborotation");
            inputGoborotation.ShortName = "Goborotation";
            inputGoborotation.ShowAsParameter = false;
            inputGoborotation.InputValueChanged += (sender, value) => { setInputGoborotation(); };

            inputColorTemperature = Inputs.SingleOrDefault(c => c.Name == "Color Temperature") ??
                AddInputPort(null, "Color Temperature");
            inputColorTemperature.ShortName = "Color Temp.";
            inputColorTemperature.ShowAsParameter = false;
            inputColorTemperature.InputValueChanged += (sender, value) => { setInputColorTemperature(); };

            inputFrost = Inputs.SingleOrDefault(c => c.Name == "Frost") ??
                AddInputPort(null, "Frost");
            inputFrost.ShortName = "Frost";
            inputFrost.ShowAsParameter = false;
            inputFrost.InputValueChanged += (sender, value) => { setInputFrost(); };

            inputIris = Inputs.SingleOrDefault(c => c.Name == "Iris") ??
                AddInputPort(null, "Iris");
            inputIris.ShortName = "Iris";
            inputIris.ShowAsParameter = false;
            inputIris.InputValueChanged += (sender, value) => { setInputIris(); };

            inputIndex = Inputs.SingleOrDefault(c => c.Name == "Index") ??
                AddInputPort(null, "Index");
            inputIndex.ShortName = "Index";
            inputIndex.ShowAsParameter = false;
            inputIndex.InputValueChanged += (sender, value) => { setInputIndex(); };

            inputRotation = Inputs.SingleOrDefault(c => c.Name == "Rotation") ??
                AddInputPort(null, "Rotation");
            inputRotation.ShortName = "Rotation";
            inputRotation.ShowAsParameter = false;
            inputRotation.InputValueChanged += (sender, value) => { setInputRotation(); };

            inputPrism = Inputs.SingleOrDefault(c => c.Name == "Prism") ??
                AddInputPort(null, "Prism");
            inputPrism.ShortName = "Prism";
            inputPrism.ShowAsParameter = false;
            inputPrism.InputValueChanged += (sender, value) => { setInputPrism(); };

            inputPrismindex = Inputs.SingleOrDefault(c => c.Name == "Prismindex") ??
                AddInputPort(null, "Prismindex");
            inputPrismindex.ShortName = "Prismindex";
            inputPrismindex.ShowAsParameter = false;
            inputPrismindex.InputValueChanged += (sender, value) => { setInputPrismindex(); };

            inputPrismrotation = Inputs.SingleOrDefault(c => c.Name == "Prismrotation") ??
                AddInputPort(null, "Prismrotation");
            inputPrismrotation.ShortName = "Prismrotation";
            inputPrismrotation.ShowAsParameter = false;
            inputPrismrotation.InputValueChanged += (sender, value) => { setInputPrismrotation(); };

            inputMatrix = Inputs.SingleOrDefault(c => c.Name == "Matrix") ??
                AddInputPort(null, "Matrix");
            inputMatrix.ShortName = "Matrix";
            inputMatrix.ShowAsParameter = false;
            inputMatrix.InputValueChanged += (sender, value) => { setInputMatrix(); };

            inputRadix = Inputs.SingleOrDefault(c => c.Name == "Radix") ??
                AddInputPort(null, "Radix");
            inputRadix.ShortName = "Radix";
            inputRadix.ShowAsParameter = false;
            inputRadix.InputValueChanged += (sender, value) => { setInputRadix(); };

            // Output ports get only names and short names here. Their values are filled later by
            // setAll or setOutputOutputMode.
            outputDeviceOrGroup = Outputs.SingleOrDefault(c => c.Name == "DeviceOrGroup") ??
                AddOutputPort(null, "DeviceOrGroup");
            outputDeviceOrGroup.ShortName = DummyT._("Device Or Group");
            outputOutputMode = Outputs.SingleOrDefault(c => c.Name == "OutputMode") ??
                AddOutputPort(null, "OutputMode");
            outputOutputMode.ShortName = DummyT._("Output Mode");
            outputShutter = Outputs.SingleOrDefault(c => c.Name == "Shutter") ??
                AddOutputPort(null, "Shutter");
            outputShutter.ShortName = DummyT._("Shutter");
            outputIntensity = Outputs.SingleOrDefault(c => c.Name == "Intensity") ??
                AddOutputPort(null, "Intensity");
            outputIntensity.ShortName = DummyT._("Intensity");
            outputStrobe = Outputs.SingleOrDefault(c => c.Name == "Strobe") ??
                AddOutputPort(null, "Strobe");
            outputStrobe.ShortName = DummyT._("Strobe");
            outputColor = Outputs.SingleOrDefault(c => c.Name == "Color") ??
                AddOutputPort(null, "Color");
            outputColor.ShortName = DummyT._("Color");
            outputPosition = Outputs.SingleOrDefault(c => c.Name == "Position") ??
                AddOutputPort(null, "Position");
            outputPosition.ShortName = DummyT._("Position");
            outputZoom = Outputs.SingleOrDefault(c => c.Name == "Zoom") ??
                AddOutputPort(null, "Zoom");
            outputZoom.ShortName = DummyT._("Zoom");
            outputFocus = Outputs.SingleOrDefault(c => c.Name == "Focus") ??
                AddOutputPort(null, "Focus");
            outputFocus.ShortName = DummyT._("Focus");
            outputGobo = Outputs.SingleOrDefault(c => c.Name == "Gobo") ??
                AddOutputPort(null, "Gobo");
            outputGobo.ShortName = DummyT._("Gobo");
            outputGoboindex = Outputs.SingleOrDefault(c => c.Name == "Goboindex") ??
                AddOutputPort(null, "Goboindex");
            outputGoboindex.ShortName = DummyT._("Goboindex");
            outputGoborotation = Outputs.SingleOrDefault(c => c.Name == "Goborotation") ??
                AddOutputPort(null, "Goborotation");
            outputGoborotation.ShortName = DummyT._("Goborotation");
            outputColorTemperature = Outputs.SingleOrDefault(c => c.Name == "ColorTemperature") ??
                AddOutputPort(null, "ColorTemperature");
            outputColorTemperature.ShortName = DummyT._("Color Temp.");
            outputFrost = Outputs.SingleOrDefault(c => c.Name == "Frost") ??
                AddOutputPort(null, "Frost");
            outputFrost.ShortName = DummyT._("Frost");
            outputIris = Outputs.SingleOrDefault(c => c.Name == "Iris") ??
                AddOutputPort(null, "Iris");
            outputIris.ShortName = DummyT._("Iris");
            outputIndex = Outputs.SingleOrDefault(c => c.Name == "Index") ??
                AddOutputPort(null, "Index");
            outputIndex.ShortName = DummyT._("Index");
            outputRotation = Outputs.SingleOrDefault(c => c.Name == "Rotation") ??
                AddOutputPort(null, "Rotation");
            outputRotation.ShortName = DummyT._("Rotation");
            outputPrism = Outputs.SingleOrDefault(c => c.Name == "Prism") ??
                AddOutputPort(null, "Prism");
            outputPrism.ShortName = DummyT._("Prism");
            outputPrismindex = Outputs.SingleOrDefault(c => c.Name == "Prismindex") ??
                AddOutputPort(null, "Prismindex");
            outputPrismindex.ShortName = DummyT._("Prismindex");
            outputPrismrotation = Outputs.SingleOrDefault(c => c.Name == "Prismrotation") ??
                AddOutputPort(null, "Prismrotation");
            outputPrismrotation.ShortName = DummyT._("Prismrotation");
            outputMatrix = Outputs.SingleOrDefault(c => c.Name == "Matrix") ??
                AddOutputPort(null, "Matrix");
            outputMatrix.ShortName = DummyT._("Matrix");
            outputRadix = Outputs.SingleOrDefault(c => c.Name == "Radix") ??
                AddOutputPort(null, "Radix");
            outputRadix.ShortName = DummyT._("Radix");

            // The output mode is the only output seeded here, because setAll skips it. If the port
            // already holds the programmer's mode, nothing is written.
            setOutputOutputMode();
        }

        /// <summary>
        /// Gets or creates a device group by given input
        /// </summary>
        /// <param name="newValue">Device or Group identifiert, could be iD, name or object</param>
        /// <returns>GUIDevice or null</returns>
        public static IGUIDeviceOrGroup GetDeviceOrGroup(object newValue, ISession sessionToUse)
        {
            // A text containing a comma or semicolon is a list and produces a new selected group.
            // Any other value is resolved as a single group, then as a single device.
            bool createGroup = false;
            if (newValue is string)
                createGroup = ((string)newValue).Contains(',') || ((string)newValue).Contains(';');

            if (createGroup)
            {
                string objectString = newValue as string;

                List<IGUIDeviceOrGroup> devices = new List<IGUIDeviceOrGroup>();
                // Parts are trimmed, and empty parts are skipped by NotNullOrEmpty. For example,
                // "1, 3;Spot" yields "1", "3" and "Spot". No part can contain a separator, so the
                // recursive call resolves each one as a single item.
                foreach (string item in objectString.Split(';', ',').NotNullOrEmpty().Select(c => c.Trim()))
                {
                    IGUIDeviceOrGroup device = GetDeviceOrGroup(item, sessionToUse);
                    // Unresolved parts are dropped and duplicates are kept out, so "1,1"
                    // contributes one member.
                    if (!devices.Contains(device) && device != null) devices.Add(device);
                }
                // The member IDs and the session name go to DeviceManager. This path dereferences
                // sessionToUse, so it needs a session.
                return DeviceManager.getInstance().createSelectedDeviceGroup(devices.Select(d => d.ID).ToArray(), sessionToUse.Name, false);
            }
            // Groups win over devices. A number that is both a group number and a device number
            // resolves to the group.
            IGUIDeviceOrGroup group = GetDeviceGroup(newValue);
            if (group != null) return group;
            return GetDevice(newValue);
        }
        public static IGUIDeviceOrGroup GetDeviceGroup(object newValue)
        {
            // Tries, in order: the group number if the text parses as an unsigned integer, then
            // the exact group ID, then the first group whose name matches through
            // EqualsIgnoreCase. Null, empty or whitespace input gives null.
            string val = newValue == null ? string.Empty : newValue.ToString();

            if (!string.IsNullOrWhiteSpace(val))
            {
                uint? number = val.TryConvertToUInt32();
                // A numeric text with no matching group number still falls through to the ID and
                // name lookups.
                if (number != null)
                {
                    IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByGroupNumber((uint)number);
                    if (group != null)
                    {
                        return group;
                    }
                }
                IDeviceGroup tmp = DeviceManager.getInstance().GetDeviceGroupByID(val);
                if (tmp != null)
                {
                    return tmp;
                }
                else
                {
                    tmp = DeviceManager.getInstance().DeviceGroups.FirstOrDefault(c => val.EqualsIgnoreCase(c.Name, true));
                    return tmp;
                }
            }
            return null;
        }
        public static IGUIDeviceOrGroup GetDevice(object newValue)
        {
            // Same resolution order as GetDeviceGroup, but over device numbers, device IDs and
            // device names.
            string val = newValue == null ? string.Empty : newValue.ToString();

            if (!string.IsNullOrWhiteSpace(val))
            {
                uint? number = val.TryConvertToUInt32();
                if (number != null)
                {
                    IDevice device = DeviceManager.getInstance().GetDeviceByDeviceNumber((uint)number);
                    if (device != null)
                    {
                        return device;
                    }
                }
                IDevice tmp = DeviceManager.getInstance().GetDeviceByID(val);
                if (tmp != null)
                {
                    return tmp;
                }
                else
                {
                    tmp = DeviceManager.getInstance().Devices.FirstOrDefault(c => val.EqualsIgnoreCase(c.Name, true));
                    return tmp;
                }
            }
            return null;
        }

        /// <summary>
        /// Unsubscribes after base disposal, so a disposed node no longer reacts to programmer
        /// messages.
        /// </summary>
        protected override void DisposeHook()
        {
            base.DisposeHook();
            AssignEvents(false);
        }

        #region Devices
        /// <summary>
        /// Always removes the three handlers first and adds them back only when register is true.
        /// Repeated registration therefore leaves one subscription, and the removal path reuses the
        /// same code. With no programmer at call time nothing is wired, and nothing here retries
        /// later.
        /// </summary>
        private void AssignEvents(bool register)
        {
            if (programmer == null) return;
            programmer.PropertyChanged -= Programmer_PropertyChanged;
            programmer.OutputModeChanged -= OutputModeChanged;
            programmer.SceneChanged -= Programmer_SceneChanged;
            if (register)
            {
                programmer.PropertyChanged += Programmer_PropertyChanged;
                programmer.OutputModeChanged += OutputModeChanged;
                programmer.SceneChanged += Programmer_SceneChanged;
            }
        }

        /// <summary>
        /// Raises OnProcessRequested only when setOutputOutputMode wrote a different mode.
        /// </summary>
        private void OutputModeChanged(IMessage message)
        {
            if (setOutputOutputMode()) OnProcessRequested();
        }

        private void Programmer_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
        }
        /// <summary>
        /// Handles two kinds of message. A generic message whose MessageID is "SceneChanged" and
        /// whose UniqueID starts with "SceneChanged" refreshes every output. A
        /// SceneEntryChangedMessage refreshes only the output for the changed entry's property
        /// type.
        /// </summary>
        private void Programmer_SceneChanged(IMessage message)
        {
            if (message is GenericMessage)
            {
                GenericMessage result = (GenericMessage)message;
                // Both the message ID and the UniqueID prefix must match. A null UniqueID is
                // skipped instead of throwing.
                if ("SceneChanged".Equals(result.MessageID))
                    if (result.UniqueID != null && result.UniqueID.StartsWith("SceneChanged"))
                        if (setAll()) OnProcessRequested();
            }
            SceneEntryChangedMessage entryMessage = message as SceneEntryChangedMessage;
            if (entryMessage != null)
            {
                // A group target reacts only to entries of its own group. A single-device target
                // reacts to entry messages of any group, and getEntry later picks the entry from a
                // group containing the device.
                if ((deviceOrGroup is IGUIDeviceGroup && entryMessage.GroupID.Equals(deviceOrGroup?.ID)) ||
                    (deviceOrGroup is IGUIDevice))
                {
                    // The entry is found again by ID in the working entries. A missing entry ends
                    // handling, and SingleOrDefault throws if two entries share the ID.
                    ISceneEntry entry = programmer.WorkingSceneEntries.SingleOrDefault(e => e.ID.Equals(entryMessage.EntryID));
                    if (entry == null) return;
                    // Dispatches to the one matching setter. Types without a case, including the
                    // output mode, are ignored. Most setters report true whenever a programmer
                    // exists, so processing is usually requested even when the value did not
                    // change.
                    switch (entry.PropertyValue.Property.PropertyType)
                    {
                        case EPropertyType.Shutter:
                            if (setOutputShutter()) OnProcessRequested();
                            break;
                        case EPropertyType.Intensity:
                            if (setOutputIntensity()) OnProcessRequested();
                            break;
                        case EPropertyType.Strobe:
                            if (setOutputStrobe()) OnProcessRequested();
                            break;
                        case EPropertyType.Color:
                            if (setOutputColor()) OnProcessRequested();
                            break;
                        case EPropertyType.Position:
                            if (setOutputPosition()) OnProcessRequested();
                            break;
                        case EPropertyType.Zoom:
                            if (setOutputZoom()) OnProcessRequested();
                            break;
                        case EPropertyType.Focus:
                            if (setOutputFocus()) OnProcessRequested();
                            break;
                        case EPropertyType.Gobo:
                            if (setOutputGobo()) OnProcessRequested();
                            break;
                        case EPropertyType.GoboIndex:
                            if (setOutputGoboindex()) OnProcessRequested();
                            break;
                        case EPropertyType.GoboRotation:
                            if (setOutputGoborotation()) OnProcessRequested();
                            break;
                        case EPropertyType.ColorTemperature:
                            if (setOutputColorTemperature()) OnProcessRequested();
                            break;
                        case EPropertyType.Frost:
                            if (setOutputFrost()) OnProcessRequested();
                            break;
                        case EPropertyType.Iris:
                            if (setOutputIris()) OnProcessRequested();
                            break;
                        case EPropertyType.Index:
                            if (setOutputIndex()) OnProcessRequested();
                            break;
                        case EPropertyType.Rotation:
                            if (setOutputRotation()) OnProcessRequested();
                            break;
                        case EPropertyType.Prism:
                            if (setOutputPrism()) OnProcessRequested();
                            break;
                        case EPropertyType.PrismIndex:
                            if (setOutputPrismindex()) OnProcessRequested();
                            break;
                        case EPropertyType.PrismRotation:
                            if (setOutputPrismrotation()) OnProcessRequested();
                            break;
                        case EPropertyType.MatrixMask:
                            if (setOutputMatrix()) OnProcessRequested();
                            break;
                        case EPropertyType.Radix:
                            if (setOutputRadix()) OnProcessRequested();
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Callers must have checked that programmer is not null. A group target selects entries
        /// whose own group has the target ID. Any other target selects entries whose group contains
        /// a device with that ID. The first entry with the requested property type wins.
        /// </summary>
        private ISceneEntry getEntry(EPropertyType type)
        {
            // The branch tests the backing field, not the property. With no target, the device
            // branch compares IDs against null, finds nothing, and the result is null.
            return (
                (deviceOrGroup is IGUIDeviceGroup) ? programmer.WorkingSceneEntries?.Where(e => e.DeviceGroup.ID.Equals(DeviceOrGroup?.ID)) :
                programmer.WorkingSceneEntries?.Where(e => e.DeviceGroup.Devices.Any(d => d.ID.Equals(DeviceOrGroup?.ID))))
                ?.ToList().FirstOrDefault(e => ((IOutputValue)e.PropertyValue)?.Property?.PropertyType == type);
        }
        /// <summary>
        /// Used only to read type descriptors for bounds and enumerated values. The ID is tried as
        /// a group, then as a device. An empty ID means the session's selected group.
        /// </summary>
        protected IGUIDeviceProperty GetDeviceProperty(EPropertyType type, string deviceOrGroupID)
        {
            IGUIDeviceOrGroup target;
            if (!string.IsNullOrWhiteSpace(deviceOrGroupID))
            {
                target = DeviceManager.getInstance().GetDeviceGroupByID(deviceOrGroupID);
                if (target == null) target = DeviceManager.getInstance().GetDeviceByID(deviceOrGroupID);
            }
            else
            {
                target = SessionToUse?.SelectedDeviceGroup;
            }
            //returns the first property that matches the type. Normaly this should be sufficend as GUIDevices should never have two same properties
            return target?.GUIProperties.FirstOrDefault(c => ((IGUIDevicePropertyBase)c).PropertyType == type);
        }
        /// <summary>
        /// Returns true only when a value was handed to the session. No caller in this class uses
        /// the result.
        /// </summary>
        protected bool SetDeviceProperty(EPropertyType type, object value, string deviceOrGroupID)
        {
            try
            {
                ISession session = SessionToUse;
                if (session != null)
                {
                    // Defaults to the session's selected group, which is the target whenever the
                    // node has no device or group of its own.
                    IGUIDeviceOrGroup target = session.SelectedDeviceGroup;
                    if (!string.IsNullOrWhiteSpace(deviceOrGroupID))
                    {
                        target = DeviceManager.getInstance().GetDeviceGroupByID(deviceOrGroupID);
                        if (target == null)
                        {
                            target = DeviceManager.getInstance().GetDeviceByID(deviceOrGroupID);
                            // A bare device is wrapped in a selected device group built from its
                            // single ID, so the programmer value is always set against a group ID.
                            // An ID that matches neither a group nor a device leaves target null
                            // and the write is skipped.
                            if (target != null) target = DeviceManager.getInstance().createSelectedDeviceGroup(new string[] { target.ID }, session.Name, false);
                        }
                    }
                    if (target != null)
                    {
                        //returns the first property that matches the type. Normaly this should be sufficend as GUIDevices should never have two same properties
                        IGUIDeviceProperty prop = target.GUIProperties.FirstOrDefault(c => ((IGUIDevicePropertyBase)c).PropertyType == type);
                        if (prop != null)
                        {
                            // The property is looked up on the resolved group, so a device that
                            // lacks the property makes the call a no-op that returns false.
                            session.setProgrammerValue(target.ID, prop.ID, value, false);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged. The node keeps running and the call returns false.
                log.Error(string.Empty, ex);
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Parameter name that the three parameter methods below match by value.
        /// </summary>
        public const string P_INPUT_RELATIVE = "Relative Input Values";

        /// <summary>
        /// Parameter name for the rollover flag, matched the same way.
        /// </summary>
        public const string P_LIST_ROLLOVER = "List Rollover";


        /// <summary>
        /// Shared by setInputPan and setInputTilt so each sends a complete Position that keeps the
        /// other axis's last input. It starts as a default Position and is never refreshed from the
        /// programmer, so the first Pan sends the default Tilt.
        /// </summary>
        private PropertyType.Position _positionCache = new PropertyType.Position();
        /// <summary>
        /// Defaults to true. It governs how every numeric input handler reads its number, and a
        /// change affects only values that arrive afterwards.
        /// </summary>
        private bool InputRelative { get; set; } = true;
        /// <summary>
        /// Defaults to false. Only the Gobo and Prism list selection reads it, to choose wrapping
        /// over limiting.
        /// </summary>
        private bool ListRollover { get; set; } = false;

        /// <summary>
        /// Exposes both flags as boolean node parameters.
        /// </summary>
        protected override IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                yield return new GraphNodeParameter(P_INPUT_RELATIVE, typeof(bool));
                yield return new GraphNodeParameter(P_LIST_ROLLOVER, typeof(bool));
            }
        }
        /// <summary>
        /// Returns the stored flags. Other names go to the base class.
        /// </summary>
        protected override object getParameterInternal(GraphNodeParameter parameter)
        {
            switch (parameter.Name)
            {
                case P_INPUT_RELATIVE:
                    return InputRelative;
                case P_LIST_ROLLOVER:
                    return ListRollover;
                default: return base.getParameterInternal(parameter);
            }
        }
        /// <summary>
        /// The direct (bool) cast throws for non-boolean values. testParameterInternal reports
        /// whether a value is a bool. Setting a flag does not re-apply current inputs.
        /// </summary>
        protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch (parameter.Name)
            {
                case P_INPUT_RELATIVE:
                    InputRelative = (bool)value;
                    return true;
                case P_LIST_ROLLOVER:
                    ListRollover = (bool)value;
                    return true;
                default: return base.setParameterInternal(parameter, value);
            }
        }

        /// <summary>
        /// Both flags accept only bool values. Unknown names are passed to the base class.
        /// </summary>
        protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch (parameter.Name)
            {
                case P_INPUT_RELATIVE:
                case P_LIST_ROLLOVER:
                    return value is bool;
                default:
                    return base.testParameterInternal(parameter, value);
            }
        }
    }
}
