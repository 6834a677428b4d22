/*
 * Holds a timecode's name and timer mode and exposes them as two named parameters, TimecodeName
 * and TimecodeTimer, so generic parameter code can read, write and persist them. getParameter and
 * setParameter map a parameter's Name onto the Name and Timer properties, whose setters raise
 * PropertyChanged through OnPropertyChanged and mark the object Dirty. Saving reads each
 * parameter's value through getParameter, and loading feeds each stored name and value back
 * through setParameter before clearing Dirty.
 */
using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.DefaultConfiguration;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.Saving;

namespace org.symefen.lumos.Kernel.Timecode
{
    [Serializable]
    public class TimecodeConfiguration : ITimecodeConfiguration
    {
        private string _name = "New Timecode";
        /// <summary>
        /// NonSerialized keeps the subscriber list out of serialization, so serialized copies start
        /// with no handlers attached.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEvent PropertyChanged;

        private ETimecodeTimer _timer = ETimecodeTimer.FPS30;

        public Type ParameterType
        {
            get { return typeof (TimecodeParameter); }
        }

        public string ConfigurationName
        {
            get { return "Timecode"; }
        }

        public IDefaultParameterable Clone()
        {
            return ObjectCopier.Clone(this);
        }

        public List<GenericParameter> Parameters
        {
            get
            {
                // A new list of new parameter instances is built on every read, so callers can
                // change it without affecting this object.
                List<GenericParameter> temp = new List<GenericParameter>()
                {
                    new TimecodeParameter("TimecodeName", "Name", typeof (string)),
                    new TimecodeParameter("TimecodeTimer", "Timer", typeof(ETimecodeTimer))
                };

                return temp;
            }
        }

        /// <summary>
        /// Gets the current value of the specified parameter instance
        /// </summary>
        /// <param name="parameter">Parameter instance to get value for</param>
        /// <returns>Returns the current value of the given parameter instance.</returns>
        public object getParameter(GenericParameter parameter)
        {
            string paraName = parameter.Name;
            if (Equals(paraName, "TimecodeName")) return Name;
            if (Equals(paraName, "TimecodeTimer")) return Timer;
            return null;
        }


        public bool setParameter(GenericParameter parameter, object value)
        {
            bool changed = false;
            string paraName = parameter.Name;
            // Each branch assigns changed only when its name matches, and the setter runs only
            // when the value differs, so writing the same value raises no event and returns false;
            // an unknown name also returns false. The casts throw if value is not of the expected
            // type.
            if (Equals(paraName, "TimecodeName")) if (changed = _name != (string)value) Name = (string)value;
            if (Equals(paraName, "TimecodeTimer")) if (changed = _timer != (ETimecodeTimer)value) Timer = (ETimecodeTimer)value;
            return changed;
        }

        public bool testParameter(GenericParameter parameter, object value)
        {
            return true;
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged(new PropertyChangedEventArgs("TimecodeName", value));
            }
        }

        public ETimecodeTimer Timer
        {
            get { return _timer; }
            set
            {
                _timer = value;
                OnPropertyChanged(new PropertyChangedEventArgs("TimecodeTimer", value));
            }
        }

        public bool Dirty { get; protected set; }

        public void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            item.AddChildren(ParameterStoreUtil.SaveParameters(Parameters, p => getParameter(p)));
            // A null context is treated like one asking for a reset, so saving without a context
            // marks the object clean.
            if (context == null || context.ResetDirty) Dirty = false;
        }

        private static readonly ILumosLog log = LumosLogger.getInstance<TimecodeConfiguration>();

        public void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            ParameterStoreUtil.LoadParameters(item.Children, (s, o) =>
            {
                GenericParameter p = this.WithName(s);
                if (p != null) setParameter(p, o);
                else log.Debug("Unable to load Parameter \"{0}\" as Parameter was not found.", s);
            });
            // setParameter goes through the property setters, which set Dirty, so the flag must be
            // cleared after all values are applied rather than before.
            if (context == null || context.ResetDirty) Dirty = false;
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Dirty is set before handlers run, so a handler already sees the object as changed.
            Dirty = true;
            if (PropertyChanged != null) PropertyChanged(this, e);
        }
    }
}
