using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Run;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.AssemblyScan;
using org.symefen.lumos.Kernel.Exceptions;
using System.Security;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    /// <summary>
    /// Singleton registry: it keeps one prototype per supported expression and creates a separate
    /// trigger instance for each scene list.
    /// </summary>
    public class SceneTriggerManager : AbstractManagerAndService, ILumosManager, AssemblyScan.IAssemblyListener
    {

        /// <summary>
        /// Singleton Instance
        /// </summary>
        private static readonly SceneTriggerManager instance = new SceneTriggerManager();

        /// <summary>
        /// All registered triggers.
        /// The supported TriggerObject is the Key
        /// The prototype trigger handling this expression is the Value
        /// </summary>
        private readonly ConcurrentDictionary<TriggerObject, ISceneTrigger> registeredTriggers = new ConcurrentDictionary<TriggerObject, ISceneTrigger>();

        /// <summary>
        /// The trigger instances assigned to each SceneList, by SceneList ID
        /// </summary>
        private readonly ConcurrentDictionary<String, List<ISceneTrigger>> assignedTriggers = new ConcurrentDictionary<String, List<ISceneTrigger>>();

        /// <summary>
        /// Private Constructor
        /// </summary>
        private SceneTriggerManager()
        { }

        /// <summary>
        /// Singletone method
        /// </summary>
        /// <returns>Singletone Instance</returns>
        public static SceneTriggerManager getInstance()
        {
            return instance;
        }

        public ITriggerFactory TriggerFactory { set; get; }

        /// <summary>
        /// All registered regular expressions
        /// </summary>
        public ReadOnlyCollection<TriggerObject> RegisteredExpressions
        {
            get { return registeredTriggers.Keys.ToList().AsReadOnly(); }
        }

        /// <summary>
        /// fires the enabled scene Trigger in the SceneList.
        /// Only allowed in Unit Test Mode, otherwise it throws.
        /// </summary>
        /// <param name="list"></param>
        public void TriggerAll(SceneList.ISceneList list)
        {
            throw new InvalidOperationException("Only in Unit Test Mode allowed!");
        }

        public IEnumerable<ISceneTrigger> getSceneTriggers(SceneList.ISceneList list)
        {
            if (list == null) throw new ArgumentNullException("list");
            // The list is read without a lock; the internal List is not thread safe, so an
            // instance added concurrently may or may not show up.
            if (assignedTriggers.ContainsKey(list.ID)) return assignedTriggers[list.ID].AsReadOnly();
            else return Enumerable.Empty<ISceneTrigger>();
        }

        public IEnumerable<T> getSceneTriggers<T>() where T : ISceneTrigger
        {
            // The result is copied into a list so callers do not enumerate the live per-list
            // collections.
            return assignedTriggers.SelectMany(c => c.Value).OfType<T>().ToList();
        }

        public IEnumerable<T> getSceneTriggers<T>(SceneList.ISceneList list) where T : ISceneTrigger
        {
            return getSceneTriggers(list).OfType<T>().ToList();
        }

        /// <summary>
        /// Register a Trigger for all its supported expressions
        /// </summary>
        /// <param name="sceneTrigger">the scene trigger to be registered</param>
        public void registerTrigger(ISceneTrigger sceneTrigger)
        {
            if (sceneTrigger == null) throw new ArgumentNullException("sceneTrigger");
            //Check for validity in .NET
            if (!sceneTrigger.GetType().hasEmptyPublicConstructor(false)) throw new WrongValueTypeException("Trigger doesn't have a public empty Constructor");
            // Every expression is checked before any is stored, so a conflicting trigger leaves
            // the registry unchanged.
            foreach (TriggerObject to in sceneTrigger.SupportedExpressions) if (registeredTriggers.ContainsKey(to)) throw new AlreadyRegisteredException("A RegularExpression like this is already Registered: " + to);
            foreach (TriggerObject to in sceneTrigger.SupportedExpressions) registeredTriggers[to] = sceneTrigger;
        }

        /// <summary>
        /// Returns the associated SceneTrigger for this name and input
        /// </summary>
        /// <param name="list">the list instance linked</param>
        /// <param name="name">the SceneTrigger name to search for</param>
        /// <param name="input">the input arguments for this trigger (SceneTrigger context)</param>
        /// <returns>the instanciated SceneTrigger implementation</returns>
        public ISceneTrigger getTriggerInstance(SceneList.ISceneList list, string name, string input)
        {
            foreach (KeyValuePair<TriggerObject, ISceneTrigger> pair in registeredTriggers)
            {
                // Search for the struc which holds the correct name and validate the input with its Regex
                if (pair.Key.Name.EqualsIgnoreCase(name))
                {
                    Match m = pair.Key.Expression.Match(input);
                    //the match has to cover the complete input
                    if (m.Success && m.Value.Equals(input))
                    {
                        //Check if we have already triggers registered for the current list
                        List<ISceneTrigger> existingTriggers;
                        //we have none so create one..
                        if (!assignedTriggers.TryGetValue(list.ID, out existingTriggers)) assignedTriggers[list.ID] = existingTriggers = new List<ISceneTrigger>();
                        else
                        {
                            //okay we already have some so lets take one 
                            foreach (ISceneTrigger ti in existingTriggers) if (ti.GetType() == pair.Value.GetType()) return ti;
                        }
                        //Create a new instance and use it for the current SceneList
                        ISceneTrigger t = TriggerFactory?.CreateTrigger(pair.Value.GetType()) ?? (ISceneTrigger)Activator.CreateInstance(pair.Value.GetType());
                        existingTriggers.Add(t);
                        // Setting Parent is what lets the beat trigger attach to its beat source,
                        // so it must come after the instance is built.
                        t.Parent = list;
                        // Removing before adding keeps one Disposed handler per list, even though
                        // this runs for every new trigger type.
                        list.Disposed -= List_Disposed;
                        list.Disposed += List_Disposed;
                        return t;
                    }
                }
            }
            throw new NotRegisteredException("No Regex matches the input: " + name + ", " + input);
        }

        private void List_Disposed(object sender, EventArgs e)
        {
            SceneList.ISceneList list = sender as SceneList.ISceneList;
            if (list == null) return;
            List<ISceneTrigger> triggers;
            // Removing the entry first means a second Disposed event on the same list finds
            // nothing and disposes nothing twice.
            if (!assignedTriggers.TryRemove(list.ID, out triggers)) return;
            triggers.ForEach(t => t.Dispose());
        }

        /// <summary>
        /// IManager Implementation
        /// </summary>
        void IManager.initialize()
        {
            // The naming mapping and assembly listener are registered before initializeManager, so
            // types found during the scan are registered through scanNewType.
            NamingManager.getInstance().registerMapping("SceneTriggerManager", lookupTrigger);
            AssemblyManager.getInstance().registerAssemblyListener(this);
            initializeManager();
        }

        void IManager.shutdown()
        {
            shutdownManager();
            NamingManager.getInstance().deregisterMapping("SceneTriggerManager");
        }


        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                List<Type> managers = new List<Type>();
                managers.Add(typeof(NamingManager));
                managers.Add(typeof(AssemblyManager));
                return managers.AsReadOnly();
            }
        }

        /// <summary>
        /// Lookup in the manager tree. This is the callback
        /// </summary>
        /// <param name="parts">the parts of the path</param>
        /// <param name="pointer">the current reached path</param>
        /// <returns></returns>
        private object lookupTrigger(String[] parts, int pointer)
        {
            // With no more path parts this resolves to the manager; "Expressions" gives all
            // expressions, and one more part picks one by name, ignoring case.
            if (parts.Length == pointer) return this;
            else if (parts[pointer].EqualsIgnoreCase("Expressions"))
            {
                if (parts.Length == (pointer + 1)) return RegisteredExpressions;
                else return RegisteredExpressions.FirstOrDefault(c => c.Name.EqualsIgnoreCase(parts[pointer + 1]));
            }
            return null;
        }

        Type[] IAssemblyListener.ListeningTypes
        {
            get
            {
                return new Type[1]{typeof(ISceneTrigger)};
            }
        }

        void IAssemblyListener.scanNewType(Type t, EAssemblyType type)
        {
            if (t.IsClass && !t.IsAbstract && t.implementsInterface(typeof(ISceneTrigger)) && t.hasEmptyPublicConstructor(false))
            {
                try
                {
                    // Each found type is built once as a prototype; a failure in its constructor
                    // or a duplicate expression is logged, and the scan goes on with the next
                    // type.
                    registerTrigger((ISceneTrigger)Activator.CreateInstance(t));
                    log.Debug("Successfull registered ISceneTrigger: {0}", t.Name);
                }
                catch
                {
                    log.Error("Error while initializing the SceneTrigger: {0}", t);
                }
            }
        }

        void IAssemblyListener.typeRemoved(Type t, EAssemblyType type)
        { }

        bool IManager.IsInitialized { get => base.IsInitialized; }

    }
}
