namespace org.symefen.lumos.Kernel.Scene.Fanning.Parameter
{
    using Lumos.GUI.UICustomization;

    using LumosLIB.Kernel.Scene.Fanning;
    using LumosLIB.Kernel.Scene.Fanning.Parameter;
    using LumosLIB.Tools;

    using org.symefen.lumos.Kernel.AssemblyScan;
    using org.symefen.lumos.Kernel.Exceptions;
    using org.symefen.lumos.Kernel.Log;
    using org.symefen.lumos.Kernel.Naming;
    using org.symefen.lumos.Kernel.Resource;
    using org.symefen.lumos.Kernel.Run;

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// Singleton registry of parameter handlers keyed by handler name, and of parameter instances
    /// keyed by normalized parameter name; instances are dropped when a project closes.
    /// </summary>
    public sealed class ParameterManager : AbstractManagerAndService, ILumosManager, IAssemblyListener, IParameterManager
    {
        #region Static Stuff

        /// <summary>
        /// Die einzige Instanz des <see cref="ParameterManager" />.
        /// </summary>
        private static readonly ParameterManager instance = new ParameterManager();

        /// <summary>
        /// Gibt ein <see cref="ParameterManager" /> Instanz zurück.
        /// </summary>
        /// <returns>ParameterManager</returns>
        public static ParameterManager getInstance()
        {
            return instance;
        }

        #endregion

        #region Fields

        /// <summary>
        /// The registered parameter handler
        /// </summary>
        private readonly Dictionary<string, IParameterHandler> registeredParameterHandler =
            new Dictionary<string, IParameterHandler>();

        /// <summary>
        /// The registered parameter instance
        /// </summary>
        internal readonly Dictionary<string, IParameter> registeredParameterInstance =
            new Dictionary<string, IParameter>();

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Erstellt einen neuen <see cref="ParameterManager" />.
        /// </summary>
        private ParameterManager()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Lookup auf <c>ParameterManager</c> Instanz.
        /// </summary>
        private object lookupParameterManager(string[] parts, int pointer)
        {
            return this;
        }

        /// <summary>
        /// Registers a parameter handler type.
        /// </summary>
        /// <typeparam name="T">Type of the parameter handler to register.</typeparam>
        /// <exception cref="WrongValueTypeException">The Type  " + typeof(T) + " doesn't have an empty public Constructor</exception>
        public void registerParameterHandler<T>() where T : IParameterHandler
        {
            registerParameterHandler(typeof(T));
        }

        /// <summary>
        /// Registers a parameter handler type.
        /// </summary>
        /// <param name="parameter">Type of the parameter handler to register.</param>
        /// <exception cref="WrongValueTypeException">
        /// The Type  " + typeof(IParameterHandler) +
        /// " doesn't have an empty public Constructor
        /// or
        /// The Type  " + typeof(IParameter) + " doesn't implement IParameter or
        /// The Type  " + typeof(IParameter) + " doesn't have an empty public Constructor
        /// </exception>
        public void registerParameterHandler(Type parameter)
        {
            // Each check throws WrongValueTypeException before any instance is created, so a
            // rejected type never runs its constructor.
            if (parameter.IsAbstract)
                throw new WrongValueTypeException("The Type " + parameter + " is abstract");
            if (!parameter.IsClass)
                throw new WrongValueTypeException("The Type " + parameter + " is not a classtype");
            if (!ReflectionTools.implementsInterface(parameter, typeof(IParameterHandler)))
                throw new WrongValueTypeException("The Type " + parameter + " doesn't implement IParameter");
            if (!ReflectionTools.hasEmptyPublicConstructor(parameter, false))
                throw new WrongValueTypeException("The Type " + parameter + " doesn't have an empty public Constructor");
            IParameterHandler handler = (IParameterHandler)Activator.CreateInstance(parameter);
            // Handler names are matched case-sensitively here, so a second handler with the same
            // name is only logged and the first one stays registered.
            if (this.registeredParameterHandler.ContainsKey(handler.HandlerName))
            {
                log.Warn("A ParameterHandler with this name is already registered: " + handler.HandlerName);
            }
            else
            {
                // Initialize runs only for a handler that was actually stored; a duplicate is
                // created but never initialized.
                this.registeredParameterHandler[handler.HandlerName] = new ParameterHandlerMetadata(handler);
                handler.Initialize();
                log.Debug("Registered ParameterHandler:{0}", handler.HandlerName);
            }
        }

        /// <summary>
        /// Gets the parameter instance.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="create">if set to <c>true</c> [create].</param>
        /// <returns></returns>
        public IParameter GetParameterInstance(string name, bool create = true)
        {
            // Returns null rather than throwing for empty names, unknown prefixes, or when create
            // is false and no instance exists.
            if (string.IsNullOrEmpty(name))
                return null;
            // Braces and anything from the first colon on are stripped, so "{Foo1:x}" and "Foo1"
            // resolve to the same instance.
            name = name.Replace("{", string.Empty).Replace("}", string.Empty);
            if (name.Contains(':')) name = name.Split(':')[0];
            // The first handler whose parameter name prefixes the input wins, compared
            // case-insensitively; handler order comes from the dictionary, so overlapping prefixes
            // are resolved by registration order.
            string parameterName =
                ParameterHandler.FirstOrDefault(p => name.StartsWith(p.ParameterName, StringComparison.InvariantCultureIgnoreCase))
                    ?.ParameterName;
            if (string.IsNullOrEmpty(parameterName)) return null;
            // Rewrites the prefix to the handler's own casing so that "foo1" and "Foo1" share one
            // cache key, e.g. handler "Foo" and input "foo1" give "Foo1".
            name = $"{parameterName}{name.Remove(0, parameterName.Length)}";
            IParameter instance;
            lock (this.registeredParameterInstance)
            {
            if (registeredParameterInstance.TryGetValue(name, out instance)) return instance;

            if (!create) return null;
            // The handler is looked up a second time, by the parameter name found above.
            KeyValuePair<string, IParameterHandler> handler =
                registeredParameterHandler.FirstOrDefault(
                    p => string.Equals(p.Value.ParameterName, parameterName, StringComparison.InvariantCultureIgnoreCase));
            // FirstOrDefault yields a default pair when nothing matches, so comparing against the
            // default detects the miss.
            if (!handler.Equals(default(KeyValuePair<string, IParameterHandler>)))
            {
                // The new instance is cached under the normalized name, so later calls return the
                // same object.
                return registeredParameterInstance[name] = handler.Value.CreateInstance(name, null);
            }

            return null;
            }
        }

        /// <summary>
        /// Validates the fanned value.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="uitype">The uitype.</param>
        /// <returns></returns>
        public bool ValidateFannedValue(IFannedValueContainer container, EUiValueType uitype)
        {
            // FanningValues is cast to object[], so any other collection type throws here;
            // non-string entries and plain strings are accepted unchecked.
            foreach (var v in (object[])container.FanningValues)
            {
                if (!(v is string)) continue;
                string str = v as string;
                if (str.IsParameter())
                {
                    IParameter parameter = GetParameterInstance(str);
                    // A parameter name that resolves to nothing, or whose handler does not list
                    // the given value type, makes the whole container invalid.
                    if (parameter == null) return false;
                    if (!((IEnumerable<EUiValueType>)parameter.Handler.SupportetValueTypes).Contains(uitype)) return false;
                }
            }
            return true;
        }

        #endregion

        #region IManager

        void IManager.initialize()
        {
            // The listener is registered before the naming mapping so handlers found by assembly
            // scans are available once the manager initializes.
            AssemblyManager.getInstance().registerAssemblyListener(this);
            NamingManager.getInstance().registerMapping("ParameterManager", lookupParameterManager);
            this.initializeManager();
        }

        void IManager.shutdown()
        {
            // Removes the naming mapping added during initialize.
            NamingManager.getInstance().deregisterMapping("ParameterManager");
            this.shutdownManager();
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies => new List<Type>
        {
                       typeof(NamingManager),
                       typeof(AssemblyManager)
                   }.AsReadOnly();

        #endregion

        #region IManager Members

        /// <summary>
        /// Gets a value indicating whether this instance is initialized.
        /// </summary>
        /// <value><c>true</c> if this instance is initialized; otherwise, <c>false</c>.</value>
        bool IManager.IsInitialized => base.IsInitialized;

        #endregion

        /// <summary>
        /// Builds a new list snapshot on every access, so callers may iterate it while handlers are
        /// being registered.
        /// </summary>
        public ReadOnlyCollection<IParameterHandler> ParameterHandler => this.registeredParameterHandler.Select(p => p.Value).ToList().AsReadOnly();

        #region IAssemblyListener

        Type[] IAssemblyListener.ListeningTypes => new[] { typeof(IParameterHandler) };

        void IAssemblyListener.scanNewType(Type t, EAssemblyType type)
        {
            // Repeats the registration checks so that unsuitable scanned types are skipped
            // silently instead of being logged as errors.
            if (!t.IsAbstract && t.IsClass && ReflectionTools.implementsInterface(t, typeof(IParameterHandler))
                && ReflectionTools.hasEmptyPublicConstructor(t, false))
            {
                try
                {
                    this.registerParameterHandler(t);
                }
                catch (Exception e)
                {
                    // Failures from one scanned type are logged so the scan continues with the
                    // remaining types.
                    log.Error("Error when registering Type {0} as ParameterHandler: {1}", e, t.Name, e.Message);
                }
            }
        }

        void IAssemblyListener.typeRemoved(Type t, EAssemblyType type)
        {
        }

        #endregion

        #region ILumosProjectManager

        ELoadTime ILumosProjectManager.LoadTime => ELoadTime.AFTER_CONTAINERS;

        /// <summary>
        /// Flag to signalize that configs are modified
        /// </summary>
        bool ILumosProjectManager.Dirty => false;

        /// <summary>
        /// Closes the project.
        /// </summary>
        /// <param name="context">The context.</param>
        void ILumosProjectManager.closeProject(LumosIOContext context)
        {
            // Only instances are cleared; registered handlers survive between projects.
            lock (this.registeredParameterInstance)
            {
                this.registeredParameterInstance.Clear();
            }
        }

        /// <summary>
        /// Lädt das Projekt.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="time">The time.</param>
        void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time)
        {
        }

        /// <summary>
        /// Speichert das Projekt.
        /// </summary>
        /// <param name="context">The context.</param>
        void ILumosProjectManager.saveProject(LumosIOContext context)
        {
        }

        #endregion
    }
}
