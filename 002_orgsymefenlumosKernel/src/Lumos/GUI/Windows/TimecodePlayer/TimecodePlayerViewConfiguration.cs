/*
 * Describes the configuration of the timecode player view as a parameter set. It reports
 * TimecodePlayerViewParameter as its parameter type, clones itself through ObjectCopier, and saves
 * or loads its values through ParameterTools.
 */
using System;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.DefaultConfiguration;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using LumosLIB.Kernel;
using LumosLIB.Tools;

namespace Lumos.GUI.Windows.TimecodePlayer
{
	[Serializable]
	public class TimecodePlayerViewConfiguration : GuiTimecodePlayerViewConfiguration, ITimecodePlayerViewConfiguration,
		IDefaultParameterable, IParameterable<GenericParameter>, ILumosSaveable, IProjectItem
	{
		// Implementation IDefaultParameterable
		public Type ParameterType
        {
            get { return typeof(TimecodePlayerViewParameter); }
        }

        public string ConfigurationName
        {
            get { return "TimecodePlayerView"; }
        }

        public IDefaultParameterable Clone()
        {
            // This public Clone already returns the interface type. Unlike the live view, it is
            // not an override of a base Clone.
            return ObjectCopier.Clone(this);
        }

        event PropertyChangedEvent IDefaultParameterable.PropertyChanged
        {
            // Handlers added through the interface go to the base class event, so its
            // notifications reach them.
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
            ParameterTools.LoadParameters(this, item, GuiTimecodePlayerViewConfiguration.ConvertName, null, null);

            // Dirty is cleared after loading unless a non-null context asks to keep it, so freshly
            // loaded values don't count as unsaved changes.
            if (context == null || context.ResetDirty) Dirty = false;
        }
	}
}
