using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.AssemblyScan;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.PropertyValue.Blending {
    /// <summary>
    /// Manages the BlendModes
    /// </summary>
    public sealed class BlendingManager : AbstractManagerAndService, ILumosManager, IManager, IAssemblyListener {
        

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(BlendingManager));

        /// <summary>The default Blend Mode</summary>
        public static readonly string DEFAULT_Blend_Mode = "Lighten Only";

        /// <summary>
        /// The single instance is created eagerly and is reachable only through getInstance.
        /// </summary>
        private static readonly BlendingManager instance = new BlendingManager();
        
        /// <summary>The registered blend mode classes (value) for their names (key)</summary>
        private readonly Dictionary<string, Type> registeredBlendModes = new Dictionary<string, Type>();

        //No public contructor, that's why it can't be instanciated
        private BlendingManager() {}
        
        /// <summary>
        /// Gibt eine Instanz der Klasse zurück
        /// </summary>
        /// <returns>Instanz</returns>
        public static BlendingManager getInstance() {
            return instance;
        }

        /// <summary>
        /// Registers a new Blend-Mode
        /// </summary>
        /// <typeparam name="T">The Type of the BlendMode</typeparam>
        public void registerBlendType<T>() where T : IBlendMode {
            registerBlendType(typeof(T));
        }

        /// <summary>
        /// Registers a new Blend-Mode
        /// </summary>
        /// <param name="blendType">The type of the BlendMode</param>
        public void registerBlendType(Type blendType) {
            //Parameter überprüfen
            if (blendType.IsAbstract) throw new WrongValueTypeException($"The Type {blendType} is abstract");
            if (!blendType.IsClass) throw new WrongValueTypeException($"The Type {blendType} is not a classtype");
            if (!blendType.implementsInterface(typeof(IBlendMode))) throw new WrongValueTypeException($"The Type {blendType} doesn't implement " + nameof(IBlendMode));
            if (!blendType.hasEmptyPublicConstructor()) throw new WrongValueTypeException($"The Type {blendType} doesn't have an empty public Constructor");

            // An instance is created here just to read its Name, because the name is the registry
            // key.
            IBlendMode blm = (IBlendMode) Activator.CreateInstance(blendType);

            //Test ob schon vorhanden
            if (registeredBlendModes.ContainsKey(blm.Name)) {
                log.Warn("A BlendMode with this name is already registered: " + blm.Name);
                return;
            }

            log.Debug("Registered Blend-Mode:{0}", blm.Name);
            registeredBlendModes[blm.Name] = blendType;
        }
        
        /// <summary>
        /// Return an new instance of a blend mode implementing <see cref="IBlendMode"/> for the given name
        /// </summary>
        /// <param name="name">The blendmode name</param>
        /// <returns>An IBlendMode object or null if there is no blendMode registered with this name</returns>
        public IBlendMode getBlendModeInstance(string name) {
            // Each call returns a fresh instance, so callers never share blend mode state. An
            // unknown name returns null.
            return registeredBlendModes.ContainsKey(name) ? (IBlendMode) Activator.CreateInstance(registeredBlendModes[name]) : null;
        }

        /// <summary>
        /// All available Blend-Modes
        /// </summary>
        public ReadOnlyCollection<string> BlendModes => registeredBlendModes.Keys.OrderBy(x => x).ToList().AsReadOnly();

        /// <summary>
        /// The listener is registered before initialization so that scanned assemblies can add
        /// their blend modes.
        /// </summary>
        void IManager.initialize() {
            AssemblyManager.getInstance().registerAssemblyListener(this);
            initializeManager();
        }

        void IManager.shutdown() {
            shutdownManager();
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies => new List<Type> {
                typeof(NamingManager),
                typeof(AssemblyManager)
            }.AsReadOnly();

        Type[] IAssemblyListener.ListeningTypes => new[] {
                typeof(IBlendMode)
            };

        void IAssemblyListener.scanNewType(Type t, EAssemblyType type) {
            // These checks repeat the ones in registerBlendType, so types that are not eligible
            // are skipped silently instead of throwing.
            if (!t.IsAbstract && t.IsClass && t.implementsInterface(typeof(IBlendMode)) && t.hasEmptyPublicConstructor()){
                try {
                    registerBlendType(t);
                }
                catch(Exception ex) {
                    // A failure is logged instead of rethrown, so one faulty blend mode does not
                    // stop the scan of the other types.
                    log.Error("Error when registering Type {0} as BlendMode: {1}", ex, t.Name, ex.Message);
                }
            }
        }

        /// <summary>
        /// Removing an assembly does not unregister its blend modes; they stay in the registry.
        /// </summary>
        void IAssemblyListener.typeRemoved(Type t, EAssemblyType type) { }
        
    }
}
