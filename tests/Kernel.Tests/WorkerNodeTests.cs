/*
 * Checks single input graph nodes. Each node is added to a bank's graph through InputTests and set
 * up with named parameters. Its inputs are then written, and the test calls process itself. Only
 * Process moves a node while the graph is inactive, so each step gives a fixed result. Tests that
 * need the graph's own processing switch it on: random, sound file, delay, project load and
 * stopping all cue lists. Every test gets a new graph and bank.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Input.v2.Bank;
using org.symefen.lumos.Kernel.Input.v2.Worker;
using org.symefen.lumos.Kernel.Input.v2.Worker.FF;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.SceneList;
using Xunit;

namespace Kernel.Tests
{
    /// <summary>
    /// The worker nodes' rules: each node is added to a graph with the kernel's commands and given its
    /// parameters as the GUI gives them; inputs are set as an edge sets them and the node is processed
    /// as the graph processes it (the graph is held inactive so that only the test processes it).
    /// </summary>
    [Collection("Kernel")]
    public class WorkerNodeTests : IDisposable
    {
        private readonly IGUIGraph graph;
        private readonly IBank bank;

        public WorkerNodeTests(KernelFixture kernel)
        {
            // NewGraph also hands back the bank that owns the graph, kept here for Dispose.
            graph = InputTests.NewGraph(out bank);
            graph.Active = false;
        }

        /// <summary>
        /// xUnit creates one instance per test, so each test's bank is deleted after that test.
        /// </summary>
        public void Dispose() => KernelFixture.Run("DeleteBank", bank.ID);

        private IGraphNode Node(string type, params object[] parameters)
        {
            // AddNode returns the node's ID, and the node object is fetched from the graph by that
            // ID.
            return ((IGraph)graph).GetNode(InputTests.AddNode(graph, type, parameters));
        }

        /// <summary>Sets the named inputs (name, value, name, value ...) and processes the node once.</summary>
        private static object Process(IGraphNode node, params object[] namesAndValues)
        {
            // Names and values alternate, so the array needs an even length. Each name must match
            // exactly one input.
            for (int i = 0; i < namesAndValues.Length; i += 2)
                node.Inputs.Single(p => p.Name == (string)namesAndValues[i]).Value = namesAndValues[i + 1];
            node.process(new NodeProcessContext());
            // Only the first output is returned; tests with several outputs read them by name.
            return node.Outputs[0].Value;
        }

        /// <summary>
        /// Inputs are named by their 0-based position, so { 2.0, 3.0 } becomes "0", 2.0, "1", 3.0.
        /// </summary>
        private static object[] Inputs(object[] values) => values.SelectMany((v, i) => new[] { i.ToString(), v }).ToArray();

        [Theory]
        [InlineData(EMathOperator.Add, 5.0, 2.0, 3.0)]
        [InlineData(EMathOperator.Sub, -1.0, 2.0, 3.0)]
        [InlineData(EMathOperator.Mul, 6.0, 2.0, 3.0)]
        [InlineData(EMathOperator.Div, 2.0, 6.0, 3.0)]
        [InlineData(EMathOperator.Div, double.NaN, 5.0, 0.0, 2.0)]
        [InlineData(EMathOperator.Mod, 1.0, 7.0, 3.0)]
        [InlineData(EMathOperator.Power, 64.0, 2.0, 3.0, 2.0)]
        [InlineData(EMathOperator.Log, 3.0, 8.0, 2.0)]
        [InlineData(EMathOperator.Min, 1.0, 4.0, 1.0, 3.0)]
        [InlineData(EMathOperator.Max, 4.0, 4.0, 1.0, 3.0)]
        [InlineData(EMathOperator.Add, 4.0, "x", 4.0)]
        [InlineData(EMathOperator.None, null, 2.0, 3.0)]
        public void MathAppliesItsOperatorLeftToRight(EMathOperator op, double? expected, params object[] values)
        {
            // The input count gives the node one input per value in the row. The rows fold left to
            // right: Power on 2, 3, 2 is (2^3)^2 = 64, and Log on 8, 2 is log base 2 of 8 = 3. In
            // the expected results, "x" drops out so 4 remains, a zero divisor gives NaN, and None
            // gives null.
            var node = Node(MathNode.MATH_TYPE, "Operator", op, GraphNodeParameter.PARA_INPUT_COUNT, values.Length);
            Assert.Equal(expected, (double?)Process(node, Inputs(values)));
        }

        [Theory]
        [InlineData(ELogicOperator.And, true, true, true, true)]
        [InlineData(ELogicOperator.And, false, true, false, true)]
        [InlineData(ELogicOperator.Or, true, false, true)]
        [InlineData(ELogicOperator.Or, false, false, false)]
        [InlineData(ELogicOperator.Xor, true, true, true, true)]
        [InlineData(ELogicOperator.Nand, false, true, true)]
        [InlineData(ELogicOperator.Nor, true, false, false)]
        [InlineData(ELogicOperator.Xnor, false, true, false)]
        [InlineData(ELogicOperator.Equal, true, false, false, false)]
        [InlineData(ELogicOperator.Equal, false, true, true, false)]
        [InlineData(ELogicOperator.NotEqual, true, false, true, false)]
        [InlineData(ELogicOperator.NotEqual, false, true, true, false)]
        [InlineData(ELogicOperator.Not, false, true, false)]
        public void LogicCombinesItsInputs(ELogicOperator op, bool expected, params object[] values)
        {
            // Xor on true, true, true gives true. Equal gives true for false, false, false but
            // false for true, true, false. NotEqual matches a left-to-right fold: false, true,
            // false gives true, and true, true, false gives false.
            var node = Node(LogicNode.LOGIC_TYPE, "Operator", op, GraphNodeParameter.PARA_INPUT_COUNT, values.Length);
            Assert.Equal(expected, Process(node, Inputs(values)));
        }

        [Theory]
        [InlineData(ECompareOperator.Less, true, 1.0, 2.0)]
        [InlineData(ECompareOperator.LessOrEquals, true, 2.0, 2.0)]
        [InlineData(ECompareOperator.Greater, false, 1.0, 2.0)]
        [InlineData(ECompareOperator.GreaterOrEquals, true, 2.0, 2.0)]
        [InlineData(ECompareOperator.Less, null, "x", 2.0)]
        [InlineData(ECompareOperator.Equals, true, 1, 1.0)]
        [InlineData(ECompareOperator.Equals, true, true, "True")]
        [InlineData(ECompareOperator.NotEquals, true, "a", "b")]
        [InlineData(ECompareOperator.Equals, true, null, null)]
        [InlineData(ECompareOperator.NotEquals, true, null, 1.0)]
        public void CompareComparesPairs(ECompareOperator op, bool? expected, object a, object b)
        {
            var node = Node(CompareNode.COMPARE_TYPE, "Operator", op);
            // Compare has the two inputs "0" and "1". A non-number with an ordering operator gives
            // null. Equals matches 1 with 1.0 and true with "True", and treats two nulls as equal.
            Assert.Equal(expected, (bool?)Process(node, "0", a, "1", b));
        }

        [Theory]
        [InlineData(false, "I:0.3 I:0.3 i:0.3 I:0.6 i:0.6 I:0.9 i:0.9 I:1 D:0.7 d:0.7 D:0.4")]
        [InlineData(true, "I:0.3 i:0.3 I:0.6 i:0.6 I:0.9 i:0.9 I:0 D:1")]
        public void CounterCountsRisingEdgesWithinItsRange(bool overflow, string steps)
        {
            // Range 0..1, steps of 0.3; I/i and D/d raise and drop Increment and Decrement, then the value expected.
            var node = Node(CounterNode.COUNTER_TYPE, CounterNode.P_INCSTEP, 0.3, CounterNode.P_DECSTEP, 0.3, CounterNode.P_OVERFLOW, overflow);
            foreach (string step in steps.Split(' '))
            {
                // Upper case sets the input true and lower case sets it false, and only a rise
                // counts, so the repeated I:0.3 stays 0.3. Without overflow, 0.9+0.3 stops at 1
                // and the decrements give 0.7 and 0.4. With overflow, 0.9+0.3 wraps to 0, and a
                // decrement from 0 wraps to 1.
                object value = Process(node, char.ToUpper(step[0]) == 'I' ? "Increment" : "Decrement", char.IsUpper(step[0]));
                // Compared to 6 decimal places, since 0.3 steps are not exact in binary.
                Assert.Equal(double.Parse(step.Substring(2), System.Globalization.CultureInfo.InvariantCulture), (double)value, 6);
            }
        }

        [Fact]
        public void RandomDrawsWithinItsRangeToItsDecimalPoints()
        {
            // The range runs from Low 1 to High 2 with one decimal point.
            var node = Node(RandomNode.RANDOM_TYPE, RandomNode.P_DECIMALPOINTS, 1, "High", 2.0, "Low", 1.0);
            // With the graph active again, setting TRIGGER has the graph process the node itself,
            // and the output is read right after.
            graph.Active = true;
            node.Inputs.Single(p => p.Name == "TRIGGER").Value = true;
            double value = (double)node.Outputs.Single().Value;
            Assert.InRange(value, 1.0, 2.0);
            // Rounding to one decimal leaves the value unchanged only if it has at most one
            // decimal.
            Assert.Equal(Math.Round(value, 1), value);
        }

        [Fact]
        public void SoundFileShowsItsVolumeInputWhileNothingPlays()
        {
            var node = Node(SoundFileNode.SOUNDFILE_TYPE);
            graph.Active = true;
            node.Inputs.Single(p => p.Name == "Volume").Value = 0.5;
            // With no file playing, the Volume output mirrors the Volume input.
            Assert.Equal(0.5, node.Outputs.Single(p => p.Name == "Volume").Value);
        }

        [Theory]
        [InlineData("__D_FF", TriggerTyp.High, "Data=1:0 Clock=1:1 Data=0:0 Clock=0:0 Data=1:0")]
        [InlineData("__D_FF", TriggerTyp.RisingEdge, "Data=1:0 Clock=1:1 Data=0:1 Clock=0:1 Clock=1:0")]
        [InlineData("__D_FF", TriggerTyp.FallingEdge, "Data=1,Clock=1:0 Clock=0:1 Data=0:1 Clock=1:1")]
        [InlineData("__RS_FF", null, "Set=1:1 Set=0:1 Reset=1:0 Set=1:0 Reset=0:1")]
        [InlineData("__T_FF", null, "Toggle=1:1 Toggle=0:1 Toggle=1:0")]
        [InlineData("__T_FF_w_SR", null, "Toggle=1:1 Toggle=0,Set=1:1 Set=0,Reset=1:0 Reset=0,Toggle=1:0 Toggle=0:0 Toggle=1:1")]
        public void FlipFlopsFollowTheirTriggers(string type, TriggerTyp? clock, string steps)
        {
            // Each step: inputs to set, then the Q expected after processing.
            var node = clock == null ? Node(type) : Node(type, "Clock Type", clock.Value);
            // In the High row, Q follows Data while Clock is high and holds when Clock is low:
            // Data=0 under a high Clock gives 0, and Data=1 under a low Clock keeps 0. In the
            // RisingEdge row, Q keeps 1 through Data=0 until Clock rises again.
            foreach (string step in steps.Split(' '))
            {
                var inputs = step.Split(':')[0].Split(',').Select(c => c.Split('='));
                Process(node, inputs.SelectMany(c => new object[] { c[0], c[1] == "1" }).ToArray());
                bool q = step.EndsWith("1");
                Assert.Equal(q, node.Outputs.Single(p => p.Name == "Q").Value);
                // Not Q must be the complement of Q at every step.
                Assert.Equal(!q, node.Outputs.Single(p => p.Name == "Not Q").Value);
            }
        }

        [Fact]
        public void DelayPassesTheValueOnAfterItsTime()
        {
            var node = Node(DelayNode.DELAY_TYPE, DelayNode.P_DELAY, 400u);
            graph.Active = true;
            var watch = Stopwatch.StartNew();
            node.Inputs.Single().Value = 50.0;
            Thread.Sleep(100);
            // At 100 ms the value has not yet passed.
            Assert.Null(node.Outputs.Single().Value);
            while (node.Outputs.Single().Value == null && watch.ElapsedMilliseconds < 5000) Thread.Sleep(10);
            Assert.Equal(50.0, node.Outputs.Single().Value);
            // The value must not arrive before the 400 set as the delay, measured here in
            // milliseconds.
            Assert.InRange(watch.ElapsedMilliseconds, 400, 5000);
            // It passes the value on once, then rests until the input changes again.
            Thread.Sleep(100);
            ulong processed = ((IGraph)graph).ProcessCounter;
            Thread.Sleep(1000);
            // An unchanged ProcessCounter over a second shows the graph is not processed again
            // while the input stays the same.
            Assert.Equal(processed, ((IGraph)graph).ProcessCounter);
        }

        [Fact]
        public void BitmapFromResourceKeepsItsBitmapWhileTheNameStays()
        {
            var node = Node(BitmapFromResource.BITMAP_FROM_RESOURCE_TYPE);
            object bitmap = Process(node, "ResourceName", "gobo.png");
            Assert.NotNull(bitmap);
            // A run with no change of input must return the very same bitmap object.
            Assert.Same(bitmap, Process(node));
        }

        [Fact]
        public void DelayRefusesAZeroTime()
        {
            var id = InputTests.AddNode(graph, DelayNode.DELAY_TYPE);
            var delay = graph.GetNodeParameters(id).Single(p => p.Name == DelayNode.P_DELAY);
            // A delay of 0 is refused and 1 is accepted, so the smallest allowed delay is 1.
            Assert.False(graph.testNodeParameter(id, delay, 0u));
            Assert.True(graph.testNodeParameter(id, delay, 1u));
        }

        [Fact]
        public void ProjectLoadsTheFileOnItsLoadInput()
        {
            var node = Node("__Project");
            // The node is processed once while the graph is still inactive, before it goes active.
            Process(node);
            graph.Active = true;
            // saveProject returns a file name that is found in the profile's Temp folder.
            string file = Path.Combine(FileDatasourceConstants.ProfilePath, "Temp", (string)KernelFixture.Run("saveProject", "Kernel"));
            byte[] saved = File.ReadAllBytes(file);
            // This bank is made after the save, so its absence after LOAD shows the saved project
            // was loaded.
            string later = (string)KernelFixture.Run("CreateBank");
            node.Inputs.Single(p => p.Name == "LOAD").Value = file;
            Assert.Null(NamingManager.getInstance().lookup("Bank/" + later));
            // Loading leaves the file byte for byte as it was saved.
            Assert.Equal(saved, File.ReadAllBytes(file));
        }

        [Fact]
        public void ExpressionEvaluatesItsFormulaWithJace()
        {
            // Variables split on ';' into the inputs a and b, which follow the formula input
            // f(x)=.
            var node = Node(ExpressionNode.EXPRESSION_TYPE, "Variables", "a; b", "f(x)=", "a*b+2^3");
            Assert.Equal(new[] { "f(x)=", "a", "b" }, node.Inputs.Select(c => c.Name));
            // 3*4 + 2^3 = 12 + 8 = 20.
            Assert.Equal(20.0, Process(node, "a", 3.0, "b", 4.0));
            // A variable that is not a number clears the result.
            Assert.Null(Process(node, "a", "three"));
            // b keeps its 4 from before, so 1.5*4 + 8 = 14.
            Assert.Equal(14.0, Process(node, "a", 1.5));
            // A formula that can't be parsed clears the result.
            Assert.Null(Process(node, "f(x)=", "a*(b+"));
            // An undefined variable c gives this message text as the output, not null.
            Assert.Equal("At least one variable is not defined.", Process(node, "f(x)=", "a+c"));
        }

        [Fact]
        public void AllCuelistsStopsThemOnTrueOnly()
        {
            var stop = Node(AllScenelistsNode.ALLSCENELISTS_TYPE).Inputs.Single(p => p.Name == "STOP");
            graph.Active = true;
            string group = SceneTests.Patch(out _, out var dimmer);
            string id = (string)KernelFixture.Run("createScenelist");
            SceneTests.InsertScene(group, id, 0, 30, "manual", "1");
            var list = SceneListManager.getInstance().GetSceneListByID(id);
            KernelFixture.Run("goScenelist", id);
            // The list plays level 30 on the dimmer from SceneTests.Patch.
            Assert.True(SceneTests.Until(() => SceneTests.Dim(dimmer) == 30));
            // STOP going false, as a released key sends it, leaves the cue lists running.
            stop.Value = false;
            Thread.Sleep(500);
            Assert.Equal(ESceneListState.PLAYING, list.State);
            // true stops every cue list, and the dimmer falls back to 0.
            stop.Value = true;
            Assert.True(SceneTests.Until(() => list.State == ESceneListState.STOPPED && SceneTests.Dim(dimmer) == 0));
        }
    }
}
