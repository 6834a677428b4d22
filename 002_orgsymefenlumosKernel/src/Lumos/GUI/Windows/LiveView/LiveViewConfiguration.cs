/*
 * Describes the Stageview live-view configuration as a parameter set. It reports LiveViewParameter
 * as its parameter type, copies itself through ObjectCopier, forwards property-change
 * subscriptions to the base class, and saves or loads its values through ParameterTools.
 */
using System;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.DefaultConfiguration;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using LumosLIB.Kernel;
using LumosLIB.Tools;

namespace Lumos.GUI.Windows.LiveView
{
	[Serializable]
	public class LiveViewConfiguration : GuiLiveViewConfiguration, ILiveViewConfiguration,
		IDefaultParameterable, IParameterable<GenericParameter>, ILumosSaveable, IProjectItem
	{
		// Implementation IDefaultParameterable
		public Type ParameterType
        {
            get { return typeof(LiveViewParameter); }
        }

        public string ConfigurationName
        {
            get { return "Stageview"; }
        }

        public override object Clone()
        {
            return ObjectCopier.Clone(this);
        }

        IDefaultParameterable IDefaultParameterable.Clone()
        {
            // The interface Clone calls the public override, so both return the same ObjectCopier
            // copy, cast to the interface type.
            return (IDefaultParameterable) this.Clone();
        }

        event PropertyChangedEvent IDefaultParameterable.PropertyChanged
        {
            // Subscribers attached through IDefaultParameterable are attached to the base class
            // event, so they get the base class's change notifications.
            add { base.PropertyChanged += value; }
            remove { base.PropertyChanged -= value; }
        }

        // Implementation ILumosSaveable

        public bool Dirty { get; private set; }

        public void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            ParameterTools.SaveParameters(this, item);

            // REMARK: ResetDirty erst ganz zum Schluss machen, weil die Eigenschaften
            // nach und nach in die Oberfl√§che geschrieben herden
            if (context == null || context.ResetDirty) Dirty = false;
        }

        public void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            ParameterTools.LoadParameters(this, item, GuiLiveViewConfiguration.ConvertName, null, null);

            // A null context counts as a reset, so a load without a context always leaves the
            // object clean.
            if (context == null || context.ResetDirty) Dirty = false;
        }

	}
}
