/*
 * Builds input graphs through the kernel's "Kernel" commands, as the GUI does. It then checks that
 * values from a fader proxy or a virtual macro-board key reach the DMX output and the key image,
 * and that graphs survive a project save and load. The tests run in the "Kernel" collection
 * against the shared in-process kernel. NewGraph makes a bank with one graph. AddNode and
 * SetParameter create nodes and set their parameters by name, and Port and Link wire node ports
 * with AddEdge. Fader proxies get fresh GUID-based IDs so repeated runs don't collide.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using org.symefen.lumos.Kernel.Input.Macroboard;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Input.v2.Bank;
using org.symefen.lumos.Kernel.Input.v2.Worker;
using org.symefen.lumos.Kernel.Input.v2.Worker.FF;
using org.symefen.lumos.Kernel.Messaging.Message.Input.v2;
using org.symefen.lumos.Kernel.Naming;
using Xunit;
using static Kernel.Tests.KernelFixture;

namespace Kernel.Tests
{
    /// <summary>Input graphs built with the kernel's own commands, as the GUI builds them.</summary>
    [Collection("Kernel")]
    public class InputTests
    {
        private readonly KernelFixture kernel;

        public InputTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>
        /// Addresses are absolute across universes: the tests pair "DMX-OUT 2.10" with 522, which
        /// is 512 channels of the first universe plus 10.
        /// </summary>
        private static byte Out(int address) => (byte)NamingManager.getInstance().lookup("DMXOutputUniverse/" + address);

        /// <summary>A new bank with one empty connection set, as the GUI makes them; returns the graph.</summary>
        internal static IGUIGraph NewGraph(out IBank bank)
        {
            // CreateEmptyConnectionSet adds the bank's only graph, so the Single call below finds
            // exactly one.
            string bankId = (string)Run("CreateBank");
            Assert.True((bool)Run("CreateEmptyConnectionSet", bankId));
            bank = (IBank)NamingManager.getInstance().lookup("Bank/" + bankId);
            return (IGUIGraph)NamingManager.getInstance().lookup("Graph/" + bank.Graphs.Single().ID);
        }

        /// <summary>Adds a node by its type and sets its parameters by name, as the GUI's node editor does.</summary>
        internal static GraphNodeID AddNode(IGUIGraph graph, string type, params object[] parameters)
        {
            // Parameters alternate name and value; an odd count fails at parameters[i + 1], and
            // each assignment must succeed.
            var node = (GraphNodeID)Run("AddNewNode", graph.ID, type);
            for (int i = 0; i < parameters.Length; i += 2)
                Assert.True(SetParameter(graph, node, (string)parameters[i], parameters[i + 1]));
            return node;
        }

        internal static bool SetParameter(IGUIGraph graph, GraphNodeID node, string name, object value)
        {
            // Single throws when no parameter, or more than one, has that name.
            var parameter = graph.GetNodeParameters(node).Single(p => p.Name == name);
            // For parameters that list EnumValues, the kernel is given the listed container whose
            // Value equals the enum, not the bare enum.
            if (value is Enum && parameter.EnumValues.Length > 0)
                value = parameter.EnumValues.Single(c => Equals(((LumosLIB.Tools.ParameterValueContainer)c).Value, value));
            return graph.setNodeParameter(node, parameter, value) == true;
        }

        private static GraphNodePortID Port(IGUIGraph graph, GraphNodeID node, string name, bool output = true)
        {
            var n = ((IGraph)graph).GetNode(node);
            // Picks Outputs or Inputs by the flag, then the port with that name.
            return (output ? n.Outputs.Cast<IGraphNodePort>() : n.Inputs).Single(p => p.Name == name).ID;
        }

        /// <summary>
        /// Fails the test at once if the kernel refuses the edge.
        /// </summary>
        private static void Link(GraphNodePortID from, GraphNodePortID to) => Assert.True((bool)Run("AddEdge", from, to));

        [Fact]
        public void GraphBuiltByCommandsDrivesTheDmxOutput()
        {
            // A GUI fader registers as a source proxy; its values run through an Add node into DMX-OUT 2.10.
            var manager = (IKernelInputManager)NamingManager.getInstance().lookup("InputManager");
            string sourceId = "fader-" + Guid.NewGuid().ToString("N");
            // Registered under "TestSession"; values are later set under the same session name.
            var fader = manager.RegisterSourceProxy(sourceId, "Fader", null, "TestSession");
            IGUIGraph graph = NewGraph(out IBank bank);
            var input = (GraphNodePortID)Run("CreateInput", sourceId, graph.ID);
            // The Add node's input "1" is fixed at 5.0; the fader feeds input "0".
            var add = AddNode(graph, "__MATH", "Operator", EMathOperator.Add, "1", 5.0);
            var output = (GraphNodePortID)Run("CreateOutput", "DMX-OUT 2.10", graph.ID);
            Link(input, Port(graph, add, "0", false));
            Link(Port(graph, add, "0"), output);
            // Its input and its output are both bound within the graph.
            Assert.Equal(EGraphState.ExternalInputProvidedFully | EGraphState.ExternalOutputConsumedFully, ((Graph)graph).State);

            fader.SetCurrentValue(10.0, "TestSession");
            // 10 + 5 = 15 on address 522; the graph runs asynchronously, hence Eventually.
            Assert.True(Eventually(() => Out(522) == 15));
            fader.SetCurrentValue(100.0, "TestSession");
            // 100 + 5 = 105.
            Assert.True(Eventually(() => Out(522) == 105));

            var inputs = (InputManager)InputManager.getInstance();
            // The console status menu must agree with InputManager's counts of graphs and banks.
            Assert.Contains("Graphs: " + inputs.Graphs.Count() + Environment.NewLine + "Banks: " + inputs.RegisteredBanks.Count(), kernel.Menu("Input", "status"));
            // The graph listing must show this graph in its bank, processed at least once.
            Assert.Matches(Regex.Escape(graph.Name + " in Bank " + bank.Name) + @", [1-9]\d* times processed", kernel.Menu("Input", "graphs"));
            Assert.True((bool)Run("DeleteBank", bank.ID));
            manager.UnRegisterSourceProxy(sourceId, "TestSession");
        }

        [Fact]
        public void GraphsAndBanksComeBackWithTheSavedProject()
        {
            var manager = (IKernelInputManager)NamingManager.getInstance().lookup("InputManager");
            string sourceId = "fader-" + Guid.NewGuid().ToString("N");
            var fader = manager.RegisterSourceProxy(sourceId, "Fader", null, "TestSession");
            IGUIGraph graph = NewGraph(out IBank bank);
            // A unique bank name, so it can be recognised after the reload.
            bank.Name = "Saved bank " + sourceId;
            var input = (GraphNodePortID)Run("CreateInput", sourceId, graph.ID);
            // Three inputs: the fader on "0" and the constants 2 and 3 on "1" and "2".
            var mul = AddNode(graph, "__MATH", "Operator", EMathOperator.Mul, "Input Count", 3, "1", 2.0, "2", 3.0);
            var flipFlop = AddNode(graph, "__D_FF", "Clock Type", TriggerTyp.RisingEdge, "Name", "Saved D");
            // Computes a + b with b fixed at 3; the Mul output feeds a.
            var expression = AddNode(graph, "__EXPRESSION", "Variables", "a; b", "f(x)=", "a+b", "b", 3.0);
            var output = (GraphNodePortID)Run("CreateOutput", "DMX-OUT 2.11", graph.ID);
            Link(input, Port(graph, mul, "0", false));
            Link(Port(graph, mul, "0"), Port(graph, expression, "a", false));
            Link(Port(graph, expression, "f(x)="), output);

            string file = (string)Run("saveProject", "Kernel");
            Assert.True((bool)Run("DeleteBank", bank.ID));
            // Deleting the bank first means everything found afterwards must have come from the
            // saved file.
            Assert.True((bool)Run("loadProject", "Kernel", file));

            // Looked up again by the same ID, since the earlier reference belonged to the deleted
            // bank.
            graph = (IGUIGraph)NamingManager.getInstance().lookup("Graph/" + graph.ID);
            Assert.Equal(bank.Name, ((IGraph)graph).ParentBank.Name);
            // The operator comes back wrapped in a ParameterValueContainer, as SetParameter passed
            // it.
            Assert.Equal(EMathOperator.Mul, ((LumosLIB.Tools.ParameterValueContainer)Parameter(graph, mul, "Operator")).Value);
            Assert.Equal(3, Parameter(graph, mul, "Input Count"));
            Assert.Equal(TriggerTyp.RisingEdge, Parameter(graph, flipFlop, "Clock Type"));
            Assert.Equal("Saved D", Parameter(graph, flipFlop, "Name"));
            fader.SetCurrentValue(7.0, "TestSession");
            // 7 × 2 × 3 = 42, plus b = 3, gives 45 on address 523.
            Assert.True(Eventually(() => Out(523) == 45));
            manager.UnRegisterSourceProxy(sourceId, "TestSession");
        }

        private static object Parameter(IGUIGraph graph, GraphNodeID node, string name)
        {
            return graph.getNodeParameter(node, graph.GetNodeParameters(node).Single(p => p.Name == name));
        }

        [Fact]
        public void KeyPressOnTheBoardRunsAGraph()
        {
            // The key-panel stand-in's board gets a profile of its size; its buttons are graph sources.
            var board = (OpenMacroBoard.SDK.VirtualBoard)OpenMacroBoard.SDK.DeviceContext.KnownDevices.Single(c => c.GetSerialNumber() == "VirtualBoard-1");
            Assert.Contains(MacroBoardManager.getInstance().Boards, c => c.ID == "VirtualBoard-1");
            // The first profile sized 5 × 3 is the one the board is expected to use.
            var profile = MacroBoardManager.getInstance().Profiles.Cast<IGUIMacroBoardProfile>().First(c => c.Width == 5 && c.Height == 3);
            IGUIGraph graph = NewGraph(out IBank bank);
            // The source and sink names embed the profile ID; the test presses key 1 and reads key
            // 1's image.
            var input = (GraphNodePortID)Run("CreateInput", "1.2-source-profile[" + profile.ID + "]", graph.ID);
            // Outputs 200 while the key is down and 9 once it is released.
            var switcher = AddNode(graph, "__BinarySwitcher", "On Value", new MultiTypeValue(200), "Off Value", new MultiTypeValue(9));
            var output = (GraphNodePortID)Run("CreateOutput", "DMX-OUT 2.12", graph.ID);
            Link(input, Port(graph, switcher, "Input", false));
            Link(Port(graph, switcher, "Output"), output);
            // The graph also lights the key: a colour into the button's image sink.
            var light = AddNode(graph, "__BinarySwitcher", "On Value", new MultiTypeValue(System.Drawing.Color.Red), "Off Value", new MultiTypeValue(System.Drawing.Color.Blue));
            Link(input, Port(graph, light, "Input", false));
            Link(Port(graph, light, "Output"), (GraphNodePortID)Run("CreateOutput", "1.2-sink-profile[" + profile.ID + "]", graph.ID));

            board.PressKey(1, true);
            // The pixel at (0, 0) of the key image shows the colour the graph sent.
            Assert.True(Eventually(() => Out(524) == 200));
            Assert.True(Eventually(() => board.GetKeyBitmap(1).GetPixel(0, 0).ToArgb() == System.Drawing.Color.Red.ToArgb()));
            board.PressKey(1, false);
            Assert.True(Eventually(() => Out(524) == 9));
            Assert.True(Eventually(() => board.GetKeyBitmap(1).GetPixel(0, 0).ToArgb() == System.Drawing.Color.Blue.ToArgb()));
            // Deleting the bank removes the graph, so it stops driving address 524.
            Assert.True((bool)Run("DeleteBank", bank.ID));
        }
    }
}
