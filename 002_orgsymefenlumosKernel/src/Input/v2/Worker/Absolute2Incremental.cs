/*
 * Turns a rate-like input into a running value: a 100 ms timer keeps adding the "Abs" input to an
 * accumulator, clamps it to OutputMin..OutputMax and pushes it to the "Inc" output. The "Val"
 * input, read during processing, jumps the accumulator straight to a new clamped value. Both paths
 * share the accumulator and output under one lock. The timer runs only between
 * InitAfterLoadOrCreate and DisposeHook.
 */
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
	public class Absolute2Incremental : AbstractNode
	{
		public static readonly string NAME = DummyT._("Absolute to Incremental");
		public static readonly string ABS2INC_TYPE = "__Absolute2Incremental";

		private IGraphNodeInputPort a;
		private readonly Timer _timer;
		private IGraphNodeInputPort val;
		private IGraphNodeOutputPort i;
		/// <summary>
		/// Accumulator that each timer tick adds to and that a new Val overwrites; it always stays
		/// within OutputMin..OutputMax once written.
		/// </summary>
		private double iVal = 0;
		/// <summary>
		/// Last Val already applied, null until the first processing pass, so that pass always
		/// applies Val.
		/// </summary>
		private double? valVal;
		private readonly object _lock = new object();

		public Absolute2Incremental(GraphNodeID nodeId)
			: base(nodeId, ABS2INC_TYPE, KnownCategories.CONVERTER)
		{
			Name = NAME;
			// With AutoReset the Abs value is added ten times per second; for example, Abs = 0.05
			// moves the output from 0 to 0.5 in about one second.
			_timer = new Timer(100);
			_timer.Elapsed += _timer_Elapsed;
			_timer.AutoReset = true;
			Description = DummyT._("Converts an absolute decimal to incremental decimal.");
			OutputMin = 0;
			OutputMax = 1;
		}

		private void _timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (!LumosTools.TryConvertToDouble(a?.Value, out double raw)) return;
			// A zero rate cannot change the accumulator, so the tick ends without taking the lock.
			if (raw == 0) return;
			lock (_lock)
			{
				double old = iVal;
				iVal += raw;
				if (iVal > OutputMax) iVal = OutputMax;
				else if (iVal < OutputMin) iVal = OutputMin;
				// Once clamped at a bound, further ticks change nothing, so neither the output
				// write nor the process request happens; for example, 0.98 + 0.05 clamps to 1, and
				// the next tick stays at 1 and returns here.
				if (iVal == old) return;
				i.Value = iVal;
			}
			// Called after the lock is released, so processInternal can take the same lock without
			// the tick still holding it.
			OnProcessRequested();
		}

		public override void AddDefaultPorts()
		{
			a =
				Inputs.SingleOrDefault(c => c.Name == "Abs") ??
				AddInputPort(null, "Abs");
			a.ShortName = "Abs";
			a.Description = a.ShortDescription = DummyT._("Any decimal");
			val =
				Inputs.SingleOrDefault(d => d.Name == "Val") ??
				AddInputPort(null, "Val");
			val.ShortName = "Val";
			val.Description = val.ShortDescription = DummyT._("Direct set output");
			i =
				Outputs.SingleOrDefault(c => c.Name == "Inc") ??
				AddOutputPort(null, "Inc");
			i.ShortName = "Inc";
			i.Description = i.ShortDescription = DummyT._("Incremental decimal");
		}

		public override void InitAfterLoadOrCreate(bool load)
		{
			base.InitAfterLoadOrCreate(load);
			// Ticks only start here, so nothing accumulates while the node is being built or
			// loaded.
			_timer.Start();
		}

		protected override void DisposeHook()
		{
			base.DisposeHook();
			_timer.Dispose();
		}


		protected override void processInternal(NodeProcessContext context)
		{
			base.processInternal(context);
			double val2 = FannedValueManager.ToDouble(val?.Value, "Hz");
			if (val2 > OutputMax) val2 = OutputMax;
			else if (val2 < OutputMin) val2 = OutputMin;
			lock (_lock)
			{
				// An unchanged Val returns here, so the increments added by the timer are not
				// reset on every processing pass.
				if ((valVal.HasValue && valVal.Value == val2)) return;
				i.Value = valVal = iVal = val2;
			}
		}

		public double OutputMin { get; set; }
		public double OutputMax { get; set; }

		protected override IEnumerable<GraphNodeParameter> ParametersInternal
		{
			get
			{
				yield return new GraphNodeParameter(P_OUTPUTMIN, typeof(double));
				yield return new GraphNodeParameter(P_OUTPUTMAX, typeof(double));
			}
		}
		public const string P_OUTPUTMIN = "Output Min";
		public const string P_OUTPUTMAX = "Output Max";

		protected override object getParameterInternal(GraphNodeParameter parameter)
		{
			switch (parameter.Name)
			{
				case P_OUTPUTMIN:
					return OutputMin;
				case P_OUTPUTMAX:
					return OutputMax;
				default:
					return base.getParameterInternal(parameter);
			}
		}

		protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
		{
			double? tmp = value.TryConvertToDouble();
			switch (parameter.Name)
			{
				case P_OUTPUTMIN:
					if (!tmp.HasValue) return false;
					OutputMin = (double) tmp;
					return true;
				case P_OUTPUTMAX:
					if (!tmp.HasValue) return false;
					OutputMax = (double) tmp;
					return true;
				default:
					return base.setParameterInternal(parameter, value);
			}
		}

		protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
		{
			switch (parameter.Name)
			{
				case P_OUTPUTMIN:
				case P_OUTPUTMAX:
					return value.IsNumeric();
				default:
					return base.testParameterInternal(parameter, value);
			}
		}
	}
}
