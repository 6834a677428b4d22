/*
 * Provides the shared lifecycle for kernel plugins: initialize, start, stop, then dispose. The
 * public initializePlugin stores the context and builds a reflection command factory keyed by the
 * plugin ID. It then runs the subclass's initializePlugin while a flag allows registerMethod and
 * registerRemoteType, and finally registers the plugin as a message producer. startPlugin and
 * stopPlugin add and remove the plugin as a command factory around the subclass hooks. The command
 * factory members delegate to that reflection factory, and the collected remote types and emit
 * mapping drive object mapping between kernel and GUI forms.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Plugin;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.AssemblyScan;
using org.symefen.lumos.Kernel.Command;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Plugin
{
    public abstract class KernelPluginBase : IKernelPlugin, ICommandFactory, IMessageProducer
    {
        private readonly ILumosLog log;

        private readonly string id;
        private readonly string name;
        private IKernelPluginContext context;
        /// <summary>
        /// True only while the subclass initializePlugin runs; the register methods throw when it
        /// is false.
        /// </summary>
        private bool initPhase = false;

        /// <summary>
        /// Created in initializePlugin, so EmitMapping and the command factory members depend on
        /// that call having happened first.
        /// </summary>
        private ReflectionCommandFactory refCF;
        /// <summary>
        /// Types that need a GUI-side counterpart; registerRemoteType adds each type at most once.
        /// </summary>
        private readonly List<Type> emitTypes = new List<Type>();

        public event EventHandler<ErrorEventArgs> PluginError;

        protected KernelPluginBase(string id, string name)
        {
            log = LumosLogger.getInstance(GetType());
            this.id = id;
            this.name = name;
        }

        /// <summary>
        /// Passes false so DisposePlugin can tell the finalizer path from an explicit Dispose call.
        /// </summary>
        ~KernelPluginBase()
        {
            Dispose(false);
        }

        public string ID => id;

        public string Name => name;

        public bool Dirty { get; protected set; }

        protected bool Enabled { get; private set; }

        public Dictionary<Type, Type> EmitMapping
        {
            get => refCF.Mapping;
            set => refCF.Mapping = value;
        }

        public ReadOnlyCollection<Type> EmitTypes => emitTypes.AsReadOnly();

        protected IKernelPluginContext Context
        {
            get => context;
            private set => context = value;
        }

        public void initializePlugin(IKernelPluginContext context)
        {
            Context = context;
            refCF = new ReflectionCommandFactory(ID);
            // Opens the registration window only for the duration of the subclass hook.
            initPhase = true;
            initializePlugin();
            initPhase = false;
            // Registration comes after refCF exists, because ProducerID is read from refCF.
            MessageManager.getInstance().registerMessageProducer(this);
        }

        public void startPlugin()
        {
            log.Info("Startup Plugin: {0}", Name);
            CommandManager.getInstance().registerCommandFactory(this);

            // Enabled becomes true only after startupPlugin returns, so checks made during startup
            // still see false.
            startupPlugin();
            Enabled = true;
        }

        public void stopPlugin()
        {
            // Cleared before deregistering and shutting down, so code running during shutdown sees
            // the plugin as disabled.
            Enabled = false;
            log.Info("Stop Plugin: {0}", Name);
            CommandManager.getInstance().deregisterCommandFactory(this);

            shutdownPlugin();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            DisposePlugin(disposing);
            // Dropping all subscribers releases the references the event holds to its handlers.
            PluginError = null;
        }

        protected virtual void DisposePlugin(bool disposing)
        {
        }

        public virtual void loadProject(LumosIOContext context)
        {
            // Dirty is reset only when the IO context asks for it, so a load can leave existing
            // changes flagged.
            if (context.ResetDirty) Dirty = false;
        }

        public virtual void saveProject(LumosIOContext context)
        {
            if (context.ResetDirty) Dirty = false;
        }

        public virtual void closeProject(LumosIOContext context)
        {
        }

        protected virtual void OnPluginError(ErrorEventArgs args)
        {
            PluginError?.Invoke(this, args);
        }

        /// <summary>
        /// The producer ID is the same string as the factory ID, which refCF derives from the
        /// plugin ID.
        /// </summary>
        string IMessageProducer.ProducerID => ((ICommandFactory)this).FactoryID;

        string ICommandFactory.FactoryID => refCF.FactoryID;

        ReadOnlyCollection<string> ICommandFactory.AvailableCommands => refCF.AvailableCommands;

        ICommand ICommandFactory.getCommandInstance(string commandName)
        {
            return refCF.getCommandInstance(commandName);
        }

        protected abstract void startupPlugin();

        protected abstract void shutdownPlugin();

        protected abstract void initializePlugin();

        protected void registerMethod(string methodName)
        {
            if (!initPhase) throw new InvalidOperationException("registerMethod is only allowed in \"initializePlugin\"!");
            if(refCF.tryRegisterMethod(methodName, this))
                log.Debug("Successfully registered Method: {0}", methodName);
        }
        
        protected void registerRemoteType(Type type)
        {
            if (!initPhase) throw new InvalidOperationException("registerRemoteType is only allowed in \"initializePlugin\"!");
            // A type is added only if it is not listed yet and either its own assembly or one of
            // its referenced assemblies is reported as unavailable in the GUI. For example, a type
            // whose assembly the GUI already has, but which references an assembly the GUI lacks,
            // still gets registered.
            if (!emitTypes.Contains(type) &&
                (!AssemblyManager.getInstance().AssemblysInGUIAvailable(type.Assembly.GetName()) ||
                 !AssemblyManager.getInstance().AssemblysInGUIAvailable(type.Assembly.GetReferencedAssemblies())))
            {
                // Enums skip the constructor and abstract checks and are added directly.
                if (type.IsEnum)
                {
                    emitTypes.Add(type);
                    log.Debug("Successfully registered remote Enum Type {0}", type);
                    return;
                }
                if (type.IsAbstract || type.IsInterface) throw new InvalidOperationException("Type is abstract or interface: " + type.Name);
                // Classes need a public parameterless constructor; the false argument is passed as
                // given to ReflectionTools.
                if (!ReflectionTools.hasEmptyPublicConstructor(type, false)) throw new InvalidOperationException("Type doesn't have an empty public constructor: " + type.Name);
                emitTypes.Add(type);
                log.Debug("Successfully registered remote Class Type {0}", type);
            }
        }

        protected object MapToGUI(object kernelObject)
        {
            // A null value passes through unchanged without consulting the mapping.
            if (kernelObject == null) return null;
            return EmitAssemblyBuilder.MapObjectToGUI(kernelObject, EmitMapping);
        }

        protected object MapToKernel(object guiObject)
        {
            if (guiObject == null) return null;
            return EmitAssemblyBuilder.MapObjectToKernel(guiObject, EmitMapping);
        }
    }
}
