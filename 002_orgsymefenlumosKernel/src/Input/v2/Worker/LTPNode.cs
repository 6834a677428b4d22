/*
 * Copies whichever input changed last to its single output, with a configurable number of inputs.
 * AddDefaultPorts ensures one output and at least two inputs, all wired to one handler that writes
 * the changed value to the output. The input-count parameter adds or removes ports at the end of
 * the list, so ports stay named by their index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
	public class LTPNode : AbstractNode
	{
		public static readonly string NAME = DummyT._("LTP");
		public static readonly string LTP_TYPE = "__LTP";



		public LTPNode(GraphNodeID id) : base(id, LTP_TYPE, KnownCategories.LOGIC)
		{
			Name = NAME;
		}

		public ELogicOperator Operator { get; set; }

		private IGraphNodeOutputPort o;


		public override void AddDefaultPorts()
		{
			o = Outputs.SingleOrDefault() ?? AddOutputPort(null, $"{Outputs.Count}");

			while (Inputs.Count < 2)
				AddInputPort(null, $"{Inputs.Count}");

			Inputs.ForEach(i =>
			{
				i.DefaultParameterType = typeof(MultiTypeValue);
				// Unsubscribing first means a repeated AddDefaultPorts call does not wire the
				// handler twice.
				i.InputValueChanged -= I_InputValueChanged;
				i.InputValueChanged += I_InputValueChanged;
			});
		}

		private void I_InputValueChanged(GraphNodePortID arg1, object value)
		{
			// Inputs are not compared: the latest changed value simply overwrites the output.
			o.Value = value;
		}

		protected override IEnumerable<GraphNodeParameter> ParametersInternal
		{
			get
			{
				yield return new GraphNodeParameter(GraphNodeParameter.PARA_INPUT_COUNT, typeof(uint));
			}
		}

		protected override object getParameterInternal(GraphNodeParameter parameter)
		{
			if (parameter.Name == GraphNodeParameter.PARA_INPUT_COUNT)
				return (uint)Inputs.Count;
			return base.getParameterInternal(parameter);
		}

		protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
		{
			if (parameter.Name == GraphNodeParameter.PARA_INPUT_COUNT)
			{
				var newCount = value.TryConvertToUInt32();
				// A count outside 2 to 12, or a value that can't be converted to uint, is refused
				// and the ports stay as they are.
				if (!newCount.HasValue || !newCount.Value.Between(2u, 12u))
					return false;	// invalid value
				
				var c = Inputs.Count;
				
				if (c > newCount)
				{
					//too many inputs
					for (var i = c - 1; i >= newCount; i--)
					{
						var p = Inputs.Last();
						p.InputValueChanged -= I_InputValueChanged;
						RemovePort(p);
					}
					
				}
				else if (c < newCount)
				{
					//not enough inputs
					do
					{
						// New ports are named by the running count, so going from 2 to 4 adds "2"
						// and "3".
						var ni = $"{c}";
						var p = AddInputPort(null, ni);
						p.DefaultParameterType = typeof(MultiTypeValue);
						p.InputValueChanged += I_InputValueChanged;
						c++;
					} while (c < newCount);
				}
				return true;
			}
			return base.setParameterInternal(parameter, value);
		}

		protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
		{
			if (parameter.Name == GraphNodeParameter.PARA_INPUT_COUNT)
				return value.TryConvertToUInt32(out var inputCount) && inputCount.Between(2u, 12u);
			
			return base.testParameterInternal(parameter, value);
		}
	}
}
