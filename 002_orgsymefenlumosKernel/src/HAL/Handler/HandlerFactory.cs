/*
 * Keeps a single, process-wide registry that maps case-insensitive names to handler node types and
 * creates a fresh handler object for a name on request. Registration checks that each type is a
 * concrete class implementing IPropertyHandlerNode with a parameterless constructor before storing
 * it under the lowercased name. Lookup lowercases the requested name as well, so "RGB" and "rgb"
 * resolve to the same type. The manager initialize step registers the built-in handlers and only
 * then runs the base manager initialization; shutdown just forwards to the base.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL.Handler.Beam;
using org.symefen.lumos.Kernel.HAL.Handler.Color;
using org.symefen.lumos.Kernel.HAL.Handler.Effect;
using org.symefen.lumos.Kernel.HAL.Handler.Matrix;
using org.symefen.lumos.Kernel.HAL.Handler.Misc;
using org.symefen.lumos.Kernel.HAL.Handler.Position;
using org.symefen.lumos.Kernel.HAL.Handler.Radix;
using org.symefen.lumos.Kernel.HAL.Handler.ShutterDimmer;
using org.symefen.lumos.Kernel.HAL.Handler.Support;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.HAL.Handler {
    public sealed class HandlerFactory : AbstractManagerAndService, ILumosManager, IManager {
        /// <summary>
        /// Registered by initialize for ColorHandlerNode; exposed as public constants so other code
        /// can request that handler by the same key.
        /// </summary>
        public static readonly string GENERIC_COLOR = "genericcolor";
        public static readonly string GENERIC_GOBO = "genericgobo";

        /// <summary>
        /// Keys are always stored lowercased, which is what makes lookups case-insensitive.
        /// </summary>
        private readonly Dictionary<string,Type> registeredHandlers = new Dictionary<string, Type>();

        /// <summary>
        /// Created eagerly at type load; the private constructor below keeps this the only
        /// instance.
        /// </summary>
        private static readonly HandlerFactory instance = new HandlerFactory();
        private HandlerFactory() {}

        public static HandlerFactory getInstance() {
            return instance;
        }

        public void registerHandlerNode<T>(string name) where T : IPropertyHandlerNode {
            this.registerHandlerNode(typeof(T), name);
        }
        
        public void registerHandlerNode(Type t, string name) {
            if (t == null) throw new ArgumentNullException(nameof(t));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("name can't be null or empty or whitespace", nameof(name));
            
            // Checked before lowercasing, so "Dimmer" is rejected when "dimmer" exists; a second
            // registration of any name throws rather than replacing the first.
            if(registeredHandlers.Keys.ContainsIgnoreCase(name)) throw new AlreadyRegisteredException("Handler Node with same name already registered!");

            name = name.ToLowerInvariant();

            if (!t.IsClass) throw new WrongValueTypeException("The Type "+t+" is no Class");

            if (t.IsAbstract) throw new WrongValueTypeException("The Type "+t+" is Abstract");

            if (!t.implementsInterface(typeof(IPropertyHandlerNode))) throw new WrongValueTypeException("The Type "+t+" doesn't implement the IPropertyHandlerNode Interface");
            
            // The variable holds the result of the public-constructor check: when a public
            // parameterless constructor exists the type is accepted with a warning, otherwise some
            // other parameterless constructor is required.
            var privateConstructor = t.hasEmptyPublicConstructor(false);
            if (!privateConstructor && !t.hasEmptyConstructor(false)) throw new WrongValueTypeException("The Type "+t+" doesn't have an empty Constructor");
            if(privateConstructor) log.Warn("The Type {0} doesn't have an empty private Constructor. The Constructor of a HAL Handler should be private!", t);

            // Only a warning; an unsealed type is still registered.
            if (!t.IsSealed) log.Warn("The Type {0} isn't sealed. The Handler class should be marked as sealed!", t);
            
            // Reached only after every check above passes, so a rejected type leaves the registry
            // unchanged.
            registeredHandlers[name] = t;

        }

        /// <summary>
        /// Throws for blank names and for unknown names, unlike hasHandlerInstance, which returns
        /// false in both cases.
        /// </summary>
        public IPropertyHandlerNode getHandlerInstance(string name) {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("name can't be null or empty or whitespace", nameof(name));
            name = name.ToLowerInvariant();
            if (this.hasHandlerInstance(name)) {
                var t = registeredHandlers[name];
                // The true argument lets Activator use a non-public parameterless constructor;
                // every call returns a new object, so callers never share handler state.
                var instance = (IPropertyHandlerNode)Activator.CreateInstance(t, true);
                // The handler carries the lowercased alias it was requested by, e.g. "Strobo"
                // gives HandlerName "strobo" even though the same type is also registered as
                // "strobe".
                instance.HandlerName = name;
                return instance;
            }

            throw new NotRegisteredException("There is no HandlerNode registered for: "+name);
        }

        public bool hasHandlerInstance(string name) {
            // Blank input yields false instead of an exception, so callers can probe safely before
            // calling getHandlerInstance.
            if (string.IsNullOrWhiteSpace(name)) return false;
            return this.registeredHandlers.ContainsKey(name.ToLowerInvariant());
        }

        /// <summary>
        /// Each name goes through full validation; any type failing a check throws here and
        /// initializeManager is never reached.
        /// </summary>
        void IManager.initialize() {
            this.registerHandlerNode<ColorHandlerNode>(GENERIC_COLOR);
            this.registerHandlerNode<GoboHandlerNode>(GENERIC_GOBO);
            this.registerHandlerNode<ColorwheelHandlerNode>("colorwheel");
            this.registerHandlerNode<RGBColorHandlerNode>("rgb");
            this.registerHandlerNode<CMYColorHandlerNode>("cmy");
            this.registerHandlerNode<HSVColorHandlerNode>("hsv");
            this.registerHandlerNode<PositionHandlerNode>("position");
            this.registerHandlerNode<IntensityHandlerNode>("dimmer");
            this.registerHandlerNode<DesklampIntensityHandlerNode>("desklamp_dimmer");
            this.registerHandlerNode<DesklampStrobeHandlerNode>("desklamp_strobe");
            this.registerHandlerNode<DesklampRGBHandlerNode>("desklamp_rgb");
            // StrobeHandlerNode is registered under two aliases, as RawDMXHandlerNode is under
            // "dmx" and "raw".
            this.registerHandlerNode<StrobeHandlerNode>("strobo");
            this.registerHandlerNode<StrobeHandlerNode>("strobe");
            this.registerHandlerNode<ShutterHandlerNode>("shutter");
            this.registerHandlerNode<GobowheelHandlerNode>("gobowheel");
            this.registerHandlerNode<IrisHandlerNode>("iris");
            this.registerHandlerNode<ZoomHandlerNode>("zoom");
            this.registerHandlerNode<FocusHandlerNode>("focus");
            this.registerHandlerNode<FrostHandlerNode>("frost");
            this.registerHandlerNode<SwitchHandlerNode>("switch");
            this.registerHandlerNode<ConstDMXHandlerNode>("const");
            this.registerHandlerNode<RawDMXHandlerNode>("dmx");
            this.registerHandlerNode<ColortempHandlerNode>("colortemp");
            this.registerHandlerNode<FogHandlerNode>("fog");
            this.registerHandlerNode<FanHandlerNode>("fan");
            this.registerHandlerNode<RotationHandlerNode>("rotation");
            this.registerHandlerNode<IndexHandlerNode>("index");
            this.registerHandlerNode<GenericMatrixHandlerNode>("genericmatrix");
            this.registerHandlerNode<MatrixHandlerNode>("matrix");
            this.registerHandlerNode<PrismaHandlerNode>("prism");
            this.registerHandlerNode<EffectwheelHandlerNode>("effectwheel");
            this.registerHandlerNode<RawDMXHandlerNode>("raw");
            this.registerHandlerNode<RawDMXRangesHandlerNode>("rawranges");
            this.registerHandlerNode<RawDMXStepHandlerNode>("rawstep");
            this.registerHandlerNode<PTSpeedHandlerNode>("ptspeed");
            this.registerHandlerNode<SupportHandlerNode>("support");
            this.registerHandlerNode<ColorBridgeHandlerNode>("colorbridge");
            this.registerHandlerNode<HeatHandlerNode>("heat");
            this.registerHandlerNode<CoolHandlerNode>("cool");
            this.registerHandlerNode<RadixHandlerNode>("radix");
            this.registerHandlerNode<BladeHandlerNode>("blades");
            // Runs only after every built-in handler has been registered.
            this.initializeManager();
        }

        void IManager.shutdown() {
            this.shutdownManager();
        }

        /// <summary>
        /// A new read-only list is built on each access; the naming and resource managers are
        /// declared as dependencies.
        /// </summary>
        ReadOnlyCollection<Type> IManager.ManagerDependencies => new List<Type> { typeof(NamingManager), typeof(ResourceManager) }.AsReadOnly();

        /// <summary>
        /// Forwards to the base class flag instead of keeping a separate one.
        /// </summary>
        bool IManager.IsInitialized => base.IsInitialized;
    }
}
