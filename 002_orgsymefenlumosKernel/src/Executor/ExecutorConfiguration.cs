/*
 * Holds one executor's settings and exposes a subset of them to generic editors through a
 * parameter interface keyed by name. Each property setter stores its value and calls
 * OnPropertyChanged, which marks the object Dirty and raises PropertyChanged. The button-key
 * setters and the Options setter also re-announce the derived ButtonNIsToggle values, because each
 * of those depends on both. Parameters lists the editable parameters, and getParameter,
 * setParameter and testParameter dispatch on the parameter's Name string. Saving and loading go
 * through SaveParameters and LoadParameters, with ConvertName renaming some stored names on load,
 * and then clear Dirty unless the context says not to.
 */
using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.DefaultConfiguration;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Kernel;
using System.Linq;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Executor
{
	[Serializable]
	public class ExecutorConfiguration : IExecutorConfiguration
	{
		private string _name = "New Executor";
		private EExecutorType _executorType = EExecutorType.NONE;
		private EExecutorFaderType _faderType = EExecutorFaderType.NONE;
		private EExecutorFaderMode _faderMode = EExecutorFaderMode.NONE;
		private EExecutorFlashMode _flashMode = EExecutorFlashMode.NONE;
		private bool _swopProtect = false;
		private double _faderUpperBound = 1.0;
		private double _flashUpperBound = 1.0;
		private int _faderFadeUp = 0;
		private int _faderFadeDown = 0;
		private int _flashFadeUp = 0;
		private int _flashFadeDown = 0;
		/// <summary>
		/// Has no initializer, so it starts at the enum's zero value.
		/// </summary>
		private EExecutorIntensityPriority _intensityPriority;
		/// <summary>
		/// Options starts with only TOP_FADE set, and its setter is private, so after construction
		/// it changes only through SetOption and ClearOption.
		/// </summary>
		private EExecutorOptions _options = EExecutorOptions.TOP_FADE;
        private string _button1Key;
        private string _button2Key;
        private string _button3Key;
        private string _button4Key;

        public string Name
		{
			get { return _name; }
			set
			{
				_name = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Name", value));
			}
		}

        /// <summary>
        /// The change events use "Button1" rather than "Button1Key", which is the same name that
        /// Parameters, getParameter and setParameter use for this value.
        /// </summary>
        public string Button1Key
        {
            get { return _button1Key; }
            set
            {
                _button1Key = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Button1", value));
                OnPropertyChanged(new PropertyChangedEventArgs("Button1IsToggle", Button1IsToggle));
            }
        }

        public string Button2Key
        {
            get { return _button2Key; }
            set
            {
                _button2Key = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Button2", value));
                OnPropertyChanged(new PropertyChangedEventArgs("Button2IsToggle", Button2IsToggle));
            }
        }

        public string Button3Key
        {
            get { return _button3Key; }
            set
            {
                _button3Key = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Button3", value));
                OnPropertyChanged(new PropertyChangedEventArgs("Button3IsToggle", Button3IsToggle));
            }
        }

        public string Button4Key
        {
            get { return _button4Key; }
            set
            {
                _button4Key = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Button4", value));
                OnPropertyChanged(new PropertyChangedEventArgs("Button4IsToggle", Button4IsToggle));
            }
        }

        /// <summary>
        /// Each flag is true only when the key is exactly "Flash" (case-sensitive, so a null or
        /// "flash" key gives false) and TOGGLE_FLASH is set in Options. For example, Button2Key
        /// "Flash" with Options TOP_FADE alone gives false.
        /// </summary>
        public bool Button1IsToggle { get { return "Flash".Equals(Button1Key) && Options.HasFlag(EExecutorOptions.TOGGLE_FLASH); } }
        public bool Button2IsToggle { get { return "Flash".Equals(Button2Key) && Options.HasFlag(EExecutorOptions.TOGGLE_FLASH); } }
        public bool Button3IsToggle { get { return "Flash".Equals(Button3Key) && Options.HasFlag(EExecutorOptions.TOGGLE_FLASH); } }
        public bool Button4IsToggle { get { return "Flash".Equals(Button4Key) && Options.HasFlag(EExecutorOptions.TOGGLE_FLASH); } }

        public EExecutorType ExecutorType
		{
			get { return _executorType; }
			set
			{
				_executorType = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ExecutorType", value));
			}
		}

		public EExecutorFaderMode FaderMode
		{
			get { return _faderMode; }
			set
			{
				_faderMode = value;
				OnPropertyChanged(new PropertyChangedEventArgs("FaderMode", value));
			}
		}

		public EExecutorFlashMode FlashMode
		{
			get { return _flashMode; }
			set
			{
				_flashMode = value;
				OnPropertyChanged(new PropertyChangedEventArgs("FlashMode", value));
			}
		}

		public bool SwopProtect
		{
			get { return _swopProtect; }
			set
			{
				_swopProtect = value;
				OnPropertyChanged(new PropertyChangedEventArgs("SwopProtect", value));
			}
		}

		public EExecutorFaderType FaderType
		{
			get { return _faderType; }
			set
			{
				_faderType = value;
				OnPropertyChanged(new PropertyChangedEventArgs("FaderType", value));
			}
		}

		public double FaderUpperBound
		{
			get { return _faderUpperBound; }
			set
			{
				_faderUpperBound = value;
				OnPropertyChanged(new PropertyChangedEventArgs("FaderUpperBound", value));
			}
		}

		public int FaderFadeUp
		{
			get { return _faderFadeUp; }
			set
			{
				_faderFadeUp = value;
				OnPropertyChanged(new PropertyChangedEventArgs("FaderFadeUp", value));
			}
		}

		public int FaderFadeDown
		{
			get { return _faderFadeDown; }
			set
			{
				_faderFadeDown = value;
				OnPropertyChanged(new PropertyChangedEventArgs("FaderFadeDown", value));
			}
		}

		public double FlashUpperBound
		{
			get { return _flashUpperBound; }
			set
			{
				_flashUpperBound = value;
				OnPropertyChanged(new PropertyChangedEventArgs("FlashUpperBound", value));
			}
		}

		public int FlashFadeUp
		{
			get { return _flashFadeUp; }
			set
			{
				_flashFadeUp = value;
				OnPropertyChanged(new PropertyChangedEventArgs("FlashFadeUp", value));
			}
		}

		public int FlashFadeDown
		{
			get { return _flashFadeDown; }
			set
			{
				_flashFadeDown = value;
				OnPropertyChanged(new PropertyChangedEventArgs("FlashFadeDown", value));
			}
		}

		public EExecutorIntensityPriority IntensityPriority
		{
			get { return _intensityPriority; }
			set
			{
				_intensityPriority = value;
				OnPropertyChanged(new PropertyChangedEventArgs("IntensityPriority", value));
			}
		}

		public EExecutorOptions Options
		{
			get { return _options; }
			// Besides Options itself, this raises a change for all four toggle flags, since each
			// one reads TOGGLE_FLASH and listeners would otherwise keep stale values.
			private set
			{
				_options = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Options", value));
                OnPropertyChanged(new PropertyChangedEventArgs("Button1IsToggle", Button1IsToggle));
                OnPropertyChanged(new PropertyChangedEventArgs("Button2IsToggle", Button2IsToggle));
                OnPropertyChanged(new PropertyChangedEventArgs("Button3IsToggle", Button3IsToggle));
                OnPropertyChanged(new PropertyChangedEventArgs("Button4IsToggle", Button4IsToggle));
            }
		}

		/// <summary>
		/// This is true only when every bit of the given mask is set, so a combined mask such as
		/// A|B fails if only A is present.
		/// </summary>
		public bool HasOption(EExecutorOptions option)
		{
			return (Options & option) == option;
		}

		/// <summary>
		/// Both SetOption and ClearOption assign through the Options property, so the change events
		/// fire and Dirty is set even when the bit was already in that state.
		/// </summary>
		public void SetOption(EExecutorOptions option)
		{
			Options |= option;
		}

		public void ClearOption(EExecutorOptions option)
		{
			Options &= ~option;
		}

        /// <summary>
        /// This keeps the attached handlers out of any serialization of this [Serializable] object.
        /// </summary>
        [field: NonSerialized]
		public event PropertyChangedEvent PropertyChanged;

		public bool Dirty { get; protected set; }

		public Type ParameterType
		{
			get { return typeof(ExecutorParameter); }
		}

		public string ConfigurationName
		{
			get { return "Executor"; }
		}

		/// <summary>
		/// Dirty is set before the event is raised, so handlers already see the object as changed.
		/// </summary>
		private void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			Dirty = true;
			if (PropertyChanged != null)
				PropertyChanged(this, e);
		}

		public IDefaultParameterable Clone()
		{
			return LumosLIB.Tools.ObjectCopier.Clone(this);
		}

		/// <summary>
		/// Passed to LoadParameters on load. It maps four space-separated names to the matching
		/// "Options#..." flag parameter names and returns every other name unchanged.
		/// </summary>
		private static string ConvertName(string v)
		{
			switch (v)
			{
				case "FLASH TOGGLE":
					return "Options#ToggleFlash";
				case "SHOW PROGRAMMER FILTER":
					return "Options#ShowProgrammerFilter";
				case "AUTO GO":
					return "Options#AutoGO";
				case "AUTO STOP":
					return "Options#AutoStop";
				default:
					return v;
			}
		}

		public void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
		{
			this.SaveParameters(item);
			// Clearing is skipped only when a context is given with ResetDirty false. A null
			// context counts as a normal save.
			if (context == null || context.ResetDirty)
				Dirty = false;
		}

		public void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
		{
			this.LoadParameters(item, ConvertName);
			if (context == null || context.ResetDirty)
				Dirty = false;
		}

        /// <summary>
        /// Holds the allowed button keys. It is empty by default, so testParameter rejects every
        /// button key until this is assigned.
        /// </summary>
        public String[] ButtonEnum { get; set; } = new string[]{ };

		/// <summary>
		/// Builds a new list on each get. Only Name, the four buttons, FaderMode, one entry per
		/// Options flag and SwopProtect are exposed. FaderType, the bounds, the fade times and
		/// IntensityPriority cannot be reached through this interface.
		/// </summary>
		public List<GenericParameter> Parameters
		{
			get
			{

				List<GenericParameter> _parameters = new List<GenericParameter>();
				_parameters.Add(new ExecutorParameter("Name", ExecutorParameter.NAME, typeof(string)));
				// Each button parameter is given ButtonEnum as its value list. This is the same
				// array that testParameter checks against.
				_parameters.Add(new ExecutorParameter("Button1", ExecutorParameter.EXECUTOR_BUTTON_1, typeof(string), ButtonEnum));
                _parameters.Add(new ExecutorParameter("Button2", ExecutorParameter.EXECUTOR_BUTTON_2, typeof(string), ButtonEnum));
                _parameters.Add(new ExecutorParameter("Button3", ExecutorParameter.EXECUTOR_BUTTON_3, typeof(string), ButtonEnum));
                _parameters.Add(new ExecutorParameter("Button4", ExecutorParameter.EXECUTOR_BUTTON_4, typeof(string), ButtonEnum));
				_parameters.Add(ParameterTools.GetParameterFromEnum<EExecutorFaderMode, ExecutorParameter>(GetParameterInstance));
				_parameters.AddRange(ParameterTools.GetParametersFromFlagsEnum<EExecutorOptions, ExecutorParameter>(GetParameterInstance));
				_parameters.Add(new ExecutorParameter("SwopProtect", ExecutorParameter.SWOP_PROTECT, typeof(bool)));
				return _parameters;
			}
		}

		/// <summary>
		/// Returns null for any name it does not recognise. Every parameter whose name starts with
		/// "Options" (for example "Options#ToggleFlash") is answered from the matching flag through
		/// HasOption.
		/// </summary>
		public object getParameter(GenericParameter parameter)
		{
			string name = parameter.Name;
			if (string.Equals(name, "Name"))
			{
				return Name;
			}
			if (string.Equals(name, "FaderMode"))
            {
				return ParameterTools.GetValueContainer(FaderMode);
			}
			if (string.Equals(name, "SwopProtect"))
			{
				return SwopProtect;
			}
            if (object.Equals(parameter.Name, "Button1"))
                return Button1Key;
            if (object.Equals(parameter.Name, "Button2"))
                return Button2Key;
            if (object.Equals(parameter.Name, "Button3"))
                return Button3Key;
            if (object.Equals(parameter.Name, "Button4"))
                return Button4Key;
            if (name.StartsWith("Options"))
			{
				return ParameterTools.GetValueForFlagsParameter<EExecutorOptions>(parameter, HasOption);
			}
			return null;
		}

		/// <summary>
		/// Returns true for every recognised name, even when the value did not change, and false
		/// only for an unknown name. The casts expect exactly the types declared in Parameters:
		/// string, bool, or a FaderMode value container.
		/// </summary>
		public bool setParameter(GenericParameter parameter, object value)
		{
			string name = parameter.Name;
			bool dirty = false;
			if (string.Equals(name, "Name"))
			{
				// Name is assigned only when it differs, so writing the same name raises no event
				// and leaves Dirty untouched. The other branches assign unconditionally.
				if (dirty = Name != (string) value)
					Name = (string) value;
				return true;
			}
			if (object.Equals(parameter.Name, "Button1"))
            {
                Button1Key = (string)value;
                return true;
            }
            if (object.Equals(parameter.Name, "Button2"))
            {
                Button2Key = (string)value;
                return true;
            }
            if (object.Equals(parameter.Name, "Button3"))
            {
                Button3Key = (string)value;
                return true;
            }
            if (object.Equals(parameter.Name, "Button4"))
            {
                Button4Key = (string)value;
                return true;
            }
            if (string.Equals(name, "FaderMode"))
			{
				 FaderMode = ParameterValueContainer.GetValue<EExecutorFaderMode>(value);
				return true;
			}
			if (string.Equals(name, "SwopProtect"))
			{
				SwopProtect = (bool) value;
				return true;
			}
			if (name.StartsWith("Options"))
			{
				// The bool turns the single flag named by the parameter on through SetOption or
				// off through ClearOption.
				ParameterTools.SetValueForFlagsParameter<EExecutorOptions>(parameter, (bool) value, SetOption, ClearOption);
				return true;
			}
			return dirty;
		}

		/// <summary>
		/// Only the button parameters are validated. The value must be one of the ButtonEnum
		/// entries under the default string comparison, and every other parameter passes.
		/// </summary>
		public bool testParameter(GenericParameter parameter, object value)
		{
			if (object.Equals(parameter.Name, "Button1"))
               return ButtonEnum.Contains((string)value);
			if (object.Equals(parameter.Name, "Button2"))
                return ButtonEnum.Contains((string)value);
			if (object.Equals(parameter.Name, "Button3"))
                return ButtonEnum.Contains((string)value);
			if (object.Equals(parameter.Name, "Button4"))
                return ButtonEnum.Contains((string)value);
            return true;
		}

		/// <summary>
		/// These two overloads are the factories handed to ParameterTools. The first one drops the
		/// category, and the second one keeps the enum value list.
		/// </summary>
		private ExecutorParameter GetParameterInstance(string name, string displayName, Type paraType, ParameterCategory category)
		{
			return new ExecutorParameter(name, displayName, paraType);
		}

		private ExecutorParameter GetParameterInstance(string name, string displayName, Type paraType, object[] enumValues)
        {
			return new ExecutorParameter(name, displayName, paraType, enumValues);
		}
}
}
