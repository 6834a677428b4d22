/*
 * Turns any change of its input value into a timed true pulse on a bool output. The change handler
 * compares the first input's value with the last one seen; when it differs, it sets the output
 * true and restarts a one-shot timer. When the timer fires without having been restarted, the
 * output goes back to false and a process pass is requested. The lock shared by both handlers
 * keeps a late timer callback from clearing a pulse that a newer change has just restarted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
	public class ValueChangedToBool : AbstractNode
	{
		public static readonly string NAME = DummyT._("ValueChanged to Bool");
		public static readonly string VALUECHANGEDTOBOOL = "__VALUECHANGEDTOBOOL";
		public const string P_ONTIME = "On Time";

		public uint OnTime { get; set; } = 200;

		private readonly Timer _timer;
		private object previousInputValue = null;
		private IGraphNodeInputPort input;
		private IGraphNodeOutputPort output;
		private bool turnOff = false;
		private readonly object _pulseLock = new object();
		public ValueChangedToBool(GraphNodeID id) : base(id, VALUECHANGEDTOBOOL, KnownCategories.CONVERTER)
		{
			Name = NAME;
			// The interval starts at the default OnTime; later OnTime changes take effect only at
			// the next input change.
			_timer = new Timer(OnTime);
			_timer.Elapsed += _timer_Elapsed;
			_timer.AutoReset = false;
			Description = DummyT._("Any changing Value to Boolean. If the value changes, the Bool switches do true for the chosen Time.");
		}


		public override void AddDefaultPorts()
		{
			input = Inputs.SingleOrDefault(c => c.Name == "Value") ?? AddInputPort(null, "Value");
			input.ShortName = "Value";
			input.Description = input.ShortDescription = DummyT._("Any Value");
			input.InputValueChanged += ValueChanged;
			output = Outputs.SingleOrDefault(c => c.Name == "Bool") ?? AddOutputPort(null, "Bool");
			output.ShortName = "Bool";
			output.Description = output.ShortDescription = DummyT._("True on any ValueChangedEvent, False while no Changes");
		}

		private void ValueChanged(GraphNodePortID arg1, object arg2)
		{
			var v = Inputs[0].Value;
			// Repeated identical values are ignored; the first value that differs from the initial
			// null starts a pulse.
			if (Equals(v, previousInputValue))
				return;

			previousInputValue = v;
			lock (_pulseLock)
			{
				// OnTime is clamped to 1 to 3000 ms, so 5000 gives 3000 and 0 gives 1. Restarting
				// on every change keeps the output true until OnTime after the last change.
				_timer.Interval = LumosTools.Limit(OnTime, 1u, 3000u);
				_timer.Start();
				Outputs[0].Value = true;
			}
		}
		

		private void _timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			lock (_pulseLock)
			{
				// A change restarted the pulse after this callback was queued.
				if (_timer.Enabled)
					return;
				_timer.Stop();
				Outputs[0].Value = false;
			}
			// Runs outside the lock, and only after the output has actually been set to false.
			OnProcessRequested();
		}

		protected override IEnumerable<GraphNodeParameter> ParametersInternal
		{
			get
			{
				yield return new GraphNodeParameter(P_ONTIME, typeof(uint));
			}
		}
		
		protected override object getParameterInternal(GraphNodeParameter parameter)
		{
			switch (parameter.Name)
			{
				case P_ONTIME:
					return OnTime;
				default:
					return base.getParameterInternal(parameter);
			}

		}

		protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
		{
			switch (parameter.Name)
			{
				case P_ONTIME:
					if (value.TryConvertToUInt32(out var onTime))
					{
						OnTime = onTime;
						return true;
					}

					return false;
				default:
					return base.setParameterInternal(parameter, value);
			}
		}

		protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
		{
			switch (parameter.Name)
			{
				case P_ONTIME:
					return value.IsNumeric();
				default:
					return base.testParameterInternal(parameter, value);
			}
		}
	}
}
