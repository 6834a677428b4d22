using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Run;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Linq;

namespace org.symefen.lumos.Kernel.Command
{

    /// <summary>
    /// Central Manager for handing out Commands
    /// </summary>
    public sealed class CommandManager : AbstractManagerAndService, ILumosManager, ICommandManager, IConsoleMenuProvider
    {
        // instance
        private static readonly CommandManager instance = new CommandManager();

        // Command Factorys
        private readonly Dictionary<string, ICommandFactory> registeredFactorys = new Dictionary<string, ICommandFactory>();


        // Private construtor 
        private CommandManager()
        {
            // The kernel factory is registered here in the constructor, so every caller of
            // getInstance already finds it present.
            registerCommandFactory(new KernelCommandFactory());
        }

        // Singleton part
        public static CommandManager getInstance()
        {
            return instance;
        }

        // ICommandManager implementations

        /// <summary>
        /// Register a CommandFactory
        /// </summary>
        /// <param name="factory">The factory to register</param>
        /// <exception cref="AlreadyRegisteredException">If there is already a Command Factory for this Command!</exception>
        public void registerCommandFactory(ICommandFactory factory)
        {
            // All access to the factory dictionary locks on the dictionary itself, so
            // registration, lookup and status output never overlap.
            lock (registeredFactorys)
            {
                // IDs must be unique; a second factory with the same ID is rejected instead of
                // replacing the first.
                if (registeredFactorys.ContainsKey(factory.FactoryID))
                    throw new AlreadyRegisteredException("A CommandFactory with the ID " + factory.FactoryID + " is already registered.");

                registeredFactorys[factory.FactoryID] = factory;

            }
        }

        /// <summary>
        /// Deregister a CommandFactory
        /// </summary>
        /// <param name="factory">The Command Factory to deregister</param>
        public void deregisterCommandFactory(ICommandFactory factory) 
        {
            lock (registeredFactorys)
            {
                // Removal goes by ID only, so passing a different factory object with the same ID
                // still removes the registered one; an unknown ID is ignored.
                registeredFactorys.Remove(factory.FactoryID);
            }
        }

        /// <summary>
        /// A list of all Command Factorys registered at the Command manager
        /// </summary>
        public ReadOnlyCollection<string> CommandFactorys
        {
            get
            {
                lock (registeredFactorys)
                {
                    // A copied key list is returned, so callers can keep it after the lock is
                    // released and it is unaffected by later registrations.
                    return registeredFactorys.Keys.ToList().AsReadOnly();

                }
            }
        }

        /// <summary>
        /// Get a list of all Commands a specifice Command factory supplies
        /// </summary>
        /// <param name="factoryID">The ID of the Command factory</param>
        /// <exception cref="NotRegisteredException">If thre is no Command factory with the given ID</exception>
        public ReadOnlyCollection<string> getCommandFactorysCommands(string factoryID)
        {
            lock (registeredFactorys)
            {
                if (registeredFactorys.ContainsKey(factoryID))
                    return registeredFactorys[factoryID].AvailableCommands;
                else
                    throw new NotRegisteredException("A CommandFactory for the ID " + factoryID + " is not registered.");
            }
        }

        /// <summary>
        /// Get a new instance of a Command
        /// </summary>
        /// <param name="factoryID">The id of the Command factory</param>
        /// <param name="command">The command the command factory should handout</param>
        /// <exception cref="NotRegisteredException">If thre is no Command factory with the given ID</exception>
        public ICommand getCommandInstance(String factoryID, String command)
        {
            lock (registeredFactorys)
            {
                if (!registeredFactorys.ContainsKey(factoryID))
                    throw new NotRegisteredException("A CommandFactory with ID " + factoryID + " is not registered");


                ICommandFactory factory = registeredFactorys[factoryID];
                // The factory call runs while the lock is held, so a factory must not call back
                // into registration on another thread waiting for this lock.
                return factory.getCommandInstance(command);
            }
        }

        // IManager implementations

        void Run.IManager.initialize()
        {
            // The console menu is registered before the manager's own initialization runs.
            KernelRunManager.getInstance().registerConsoleMenuProvider(this, true);
            initializeManager();
        }
        void Run.IManager.shutdown()
        {
            shutdownManager();
        }


        // IManager members

        ReadOnlyCollection<Type> IManager.ManagerDependencies => new List<Type>
            {
                {typeof (KernelRunManager)},
                {typeof (Kernel.Settings.SettingsManager)},
            }.AsReadOnly();
        string IConsoleMenuProvider.MenuDescriptor => "Commands";
        int IConsoleMenuProvider.SortIndex => 0;
        string IConsoleMenuProvider.Menu => Environment.NewLine
                                            + @"status: Prints the status of the CommandManager." + Environment.NewLine
                                            + @"exit: Return to the main menu." + Environment.NewLine
                                            + @"help: Prints this help." + Environment.NewLine + Environment.NewLine;
        /// <summary>
        /// The working-directory label is the same for every session and equals the menu
        /// descriptor.
        /// </summary>
        string IConsoleMenuProvider.getPwd(string sessionID) => ((IConsoleMenuProvider)this).MenuDescriptor;

        string IConsoleMenuProvider.handleInput(string[] inputParts, string sessionID)
        {
            // Only the first word decides the action; an unknown word falls through to the help
            // text just like "help".
            switch (inputParts[0].ToLowerInvariant())
            {
                case "status":
                    return printStatus();
                case "exit":
                    // Returning null for "exit" is how this handler signals a return to the main
                    // menu.
                    return null;
                case "help":
                default:
                    return ((IConsoleMenuProvider)this).Menu;
            }
        }

        private String printStatus()
        {
            lock (registeredFactorys)
            {
                StringBuilder reply = new StringBuilder().AppendLine();
                reply.Append(@"CommandFactorys: ").Append(registeredFactorys.Count).AppendLine();
                // Sums the command counts of all factories; with two factories offering 3 and 4
                // commands the status shows 7.
                int COA = 0;
                foreach (ICommandFactory f in registeredFactorys.Values)
                    COA += f.AvailableCommands.Count;
                reply.Append(@"Commands: ").Append(COA).AppendLine();
                return reply.AppendLine().ToString();
            }
        }

        bool IManager.IsInitialized => base.IsInitialized;
    }
}
