/*
 * Adds a boolean "Enable" input to a node and uses it to choose which of two processing hooks runs
 * on each pass. AddDefaultPorts creates or reuses the port, its change handler keeps the Enable
 * flag current, and processInternal reads that flag after the base processing.
 */
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Input.v2
{
	public abstract class AbstractNodeWithEnable : AbstractNode
	{
		private IGraphNodeInputPort enable;

		protected bool Enable { get; private set; } = true;

		protected AbstractNodeWithEnable(GraphNodeID nodeId, string type, ParameterCategory cat = null) : base(nodeId, type, cat)
		{

		}

		public sealed override void AddDefaultPorts()
		{
			// Reuses an existing port named "Enable" rather than adding a second one.
			enable = Inputs.SingleOrDefault(c => c.Name == "Enable") ?? AddInputPort(null, "Enable");
			enable.ShortName = "EN";
			enable.DefaultParameterType = typeof(bool);
			enable.InputValueChanged += AbstractNodeWithEnable_ValueChanged;
			enable.Value = true;
			// AddDefaultPorts is sealed, so subclasses add their own ports here, after the enable
			// port.
			AddDefaultPortsInternal();
		}
		protected virtual void AddDefaultPortsInternal()
		{
			
		}

		public IEnumerable<IGraphNodeInputPort> InputsWithoutEnable => Inputs.Where(c => c != enable);

		private void AbstractNodeWithEnable_ValueChanged(GraphNodePortID arg1, object arg2)
		{
			// A missing port or null value counts as enabled, and so does a value that can't be
			// converted to bool.
			if (enable?.Value == null)
			{
				Enable = true;
				return;
			}
			
			if (!enable.Value.TryConvertToBool(out var val))
				val = true;

			Enable = val;
		}

		protected sealed override void processInternal(NodeProcessContext context)
		{
			base.processInternal(context);
			if (Enable)
				processInternalIfEnabled(context);
			else
				processInternalIfDisabled(context);
		}

		protected virtual void processInternalIfEnabled(NodeProcessContext context)
		{

		}

		protected virtual void processInternalIfDisabled(NodeProcessContext context)
		{
			
		}
	}
}
