/*
 * Holds a track's name, type and a set of option flags, and exposes the name plus one parameter
 * per ETrackOptions flag for generic parameter handling. Flag parameters have names starting with
 * Options, and getParameter and setParameter route them through ParameterTools helpers that read
 * bits with HasOption and change them with SetOption or ClearOption. Every property change goes
 * through OnPropertyChanged, which marks the object Dirty and notifies subscribers. Loading
 * renames stored entries through ConvertName before applying them, then clears Dirty as saving
 * does.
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

namespace org.symefen.lumos.Kernel.Timecode.Tracks
{
    [Serializable]
    public class TrackConfiguration : ITrackConfiguration
    {
        private string _name = "New Track";
        private ETrackType _trackType = ETrackType.Video;
        private ETrackOptions _options = ETrackOptions.None;

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Name", value));
            }
        }

        public ETrackType TrackType
        {
            get { return _trackType; }
            set
            {
                _trackType = value;
                OnPropertyChanged(new PropertyChangedEventArgs(TrackParameter.TRACK_TYPE, value));
            }
        }

        public ETrackOptions Options
        {
            get { return _options; }
            private set
            {
                _options = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Options", value));
            }
        }

        public bool HasOption(ETrackOptions option)
        {
            // True only when every bit of option is set, so a combined mask needs all of its flags
            // and a zero mask always passes; with Options holding flags A and B, HasOption(A) is
            // true but HasOption(A|C) is false.
            return (Options & option) == option;
        }

        public void SetOption(ETrackOptions option)
        {
            // Assigning through the private Options setter raises an Options change and marks
            // Dirty even when the bit was already set; ClearOption behaves the same way.
            Options |= option;
        }

        public void ClearOption(ETrackOptions option)
        {
            Options &= ~option;
        }

        public bool Dirty { get; protected set; }

        private static string ConvertName(string v)
        {
            // Maps these two stored names to the Options# form that flag parameters use, so
            // getParameter and setParameter recognise them by their Options prefix; any other name
            // passes through unchanged.
            switch (v)
            {
                case "FLASH TOGGLE":
                    return "Options#ToggleFlash";
                case "SHOW PROGRAMMER FILTER":
                    return "Options#ShowProgrammerFilter";
            }

            return v;
        }

        public void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            this.SaveParameters(item);
            if (context == null || context.ResetDirty) Dirty = false;
        }

        public void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            ParameterTools.LoadParameters(this, item, ConvertName);
            // Loading applies values through the property setters, which set Dirty, so the flag is
            // cleared only afterwards; a null context also counts as a request to reset it.
            if (context == null || context.ResetDirty) Dirty = false;
        }

        public List<GenericParameter> Parameters
        {
            get
            {
                List<GenericParameter> parameters = new List<GenericParameter>
                {
                    new TrackParameter("Name",         TrackParameter.NAME,       typeof(string))
                };
                // Each ETrackOptions flag becomes its own parameter, built through the
                // GetParameterInstance overload whose signature matches the delegate the helper
                // expects.
                parameters.AddRange(ParameterTools.GetParametersFromFlagsEnum<ETrackOptions, TrackParameter>(GetParameterInstance));

                return parameters;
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
            if (string.Equals(paraName, "Name")) return Name;
            if (paraName.StartsWith("Options")) return ParameterTools.GetValueForFlagsParameter<ETrackOptions>(parameter, HasOption);
            return null;
        }


        public bool setParameter(GenericParameter parameter, object value)
        {
            string paraName = parameter.Name;
            bool changed = false;
            if (string.Equals(paraName, "Name"))  
            {
                if (changed = Name != (string)value) Name = (string)value;
                // Both recognised branches return true whether or not the value differed; only a
                // name matching neither branch returns false.
                return true;
            }

            if (paraName.StartsWith("Options"))
            {
                // value must be a boxed bool; it is handed to the flag helper with SetOption and
                // ClearOption, the only methods here that assign Options.
                ParameterTools.SetValueForFlagsParameter<ETrackOptions>(parameter, (bool)value, SetOption, ClearOption);
                return true;
            }

            return changed;
        }

        public bool testParameter(GenericParameter parameter, object value)
        {
            return true;
        }

        [field: NonSerialized]
        public event PropertyChangedEvent PropertyChanged;

        /// <summary>
        /// Gets the parameter type the parameterable object contains.
        /// </summary>
        /// <value>
        /// The type of the parameter
        /// </value>
        public Type ParameterType
        {
            get { return typeof (TrackParameter); }
        }

        /// <summary>
        /// Gets the name of the configuration.
        /// </summary>
        /// <value>
        /// The configuration name.
        /// </value>
        public string ConfigurationName
        {
            get { return "Track"; }
        }

        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            Dirty = true;
            if (PropertyChanged != null) PropertyChanged(this, e);
        }

        public IDefaultParameterable Clone()
        {
            return ObjectCopier.Clone(this);
        }

        private TrackParameter GetParameterInstance(string name, string displayName, Type paraType, ParameterCategory category)
        {
            // category is accepted to fit the helper's delegate but is not passed on to
            // TrackParameter.
            return new TrackParameter(name, displayName, paraType);
        }

        private TrackParameter GetParameterInstance(string name, string displayName, Type paraType, object[] enumValues)
        {
            return new TrackParameter(name, displayName, paraType, enumValues);
        }
    }
}
