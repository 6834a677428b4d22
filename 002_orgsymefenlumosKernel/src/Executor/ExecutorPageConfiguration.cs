/*
 * Holds an executor page's name and column count and exposes them as name-keyed parameters for
 * generic editing and for saving to and loading from a managed tree. Every write goes through the
 * property setters, which mark the configuration dirty and raise PropertyChanged. Saving and
 * loading clear that flag afterwards unless the context says otherwise.
 */
using System;
using System.Collections.Generic;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.Saving;
using org.symefen.lumos.Kernel.DefaultConfiguration;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Executor
{
    [Serializable]
    public class ExecutorPageConfiguration : IExecutorPageConfiguration
    {
        private static readonly ILumosLog log = LumosLogger.getInstance<ExecutorPageConfiguration>();
        private readonly Type _parameterType =  typeof( ExecutorPageParameter );
        public Type ParameterType { get { return _parameterType; } }

        public string ConfigurationName { get { return "ExecutorPage"; } }

        public IDefaultParameterable Clone()
        {
            return ObjectCopier.Clone(this);
        }

        private string _name = "New Executor Page";
        private int _columnCount = 8;     
  
        /// <summary>
        /// Builds a new two-entry list on each read; the names "Name" and "ColCount" are the keys
        /// matched in getParameter and setParameter.
        /// </summary>
        public List<GenericParameter> Parameters
        {
            get
            {
                List<GenericParameter> list;
                {
                    List<GenericParameter> l = new List<GenericParameter>();
                    l.Add(new ExecutorPageParameter("Name", ExecutorPageParameter.NAME, typeof(string)));
                    l.Add(new ExecutorPageParameter("ColCount", ExecutorPageParameter.COL_COUNT, typeof(int)));
                    list = l;
                }
                return list;
            }
        }

        /// <summary>
        /// Matches on the parameter's name only; any other name yields null.
        /// </summary>
        public object getParameter(GenericParameter parameter)
        {
            var name = parameter.Name;
            if (Equals(name,"Name")) return Name;
            if (Equals(name, "ColCount")) return ColumnCount;
            return null;
        }

        /// <summary>
        /// Returns true only when the value differs from the stored one, e.g. setting ColCount to 8
        /// on a default page returns false and raises no event; unknown names return false. The
        /// value is cast directly, so it has to be a string or an int to match the name.
        /// </summary>
        public bool setParameter(GenericParameter parameter, object value)
        {
            bool dirty = false;
            var name = parameter.Name;
            if (Equals(name, "Name"))
            {
                if (dirty =_name != (String)value) Name = (string)value;
                return dirty;
            }
            if (Equals(name, "ColCount"))
            {
                if (dirty = _columnCount != (int)value) ColumnCount = (int) value;
                return dirty;
            }
            return dirty;
        }

        public bool testParameter(GenericParameter parameter, object value)
        {
            return true;
        }

        public string Name
        {
            get { return _name; }
            set {
                _name = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Name", value));
            }
        }

        public int ColumnCount
        {
            get { return _columnCount; }
            set
            {
                _columnCount = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ColCount", value));
            }
        }
        /// <summary>
        /// Subscribers are left out of serialization, so a deserialized copy starts with no
        /// listeners.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEvent PropertyChanged;
        public bool Dirty { get; protected set; }
        public void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            item.AddChildren(ParameterStoreUtil.SaveParameters(Parameters, p => getParameter(p)));
            if (context == null || context.ResetDirty) Dirty = false;
        }

        public void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            // Each stored entry is matched back to a parameter by name and applied through
            // setParameter, which marks the page dirty until the reset below; entries with no
            // match are logged and skipped.
            ParameterStoreUtil.LoadParameters(item.Children, (s, o) =>
            {
                var parameter = LumosTools.WithName(this, s, false);
                if(parameter != null) setParameter(parameter, o);
                else log.Debug("Unable to load Parameter \"{0}\" as Parameter was not found.",s);
            });
            if (context == null || context.ResetDirty) Dirty = false;
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            Dirty = true;
            if (PropertyChanged != null) PropertyChanged(this, e);
        }
    }
}
