using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using static LumosLIB.Tools.ReflectionTools;

namespace org.symefen.lumos.Kernel.Command
{
    /// <summary>
    /// <para>A Commmand factory responsible for creating a command, called from the Command object to do the setup work.</para>
    /// <para>Factories should be very, very short lived.</para>
    /// <para>Command objects tell a single device to do something. A factory exists to do the setup work to tell the device what to do.</para>
    /// <para>Therefore there is a one to one correspondence between Command object and factory and one to many correspondence between command and command factories.</para>
    /// </summary>
    public abstract class AbstractCommandFactory : ICommandFactory
    {
        /// <summary>
        /// the commandfactory's id
        /// </summary>
        private readonly string factoryID;

        /// <summary>
        /// <para>Creates a new command object with all setup work (validation, initial command information) done. Getting "existing" commands should be very quick. Creating new commands may take a while on network resources, but that is to be expected.</para>
        /// </summary>
        /// <param name="commandName">Name of command to get instance.</param>
        /// <returns>Command object.</returns>
        public abstract ICommand getCommandInstance(string commandName);

        /// <summary>
        /// <para>By default the implementation uses reflection exclusively. You can override this behavior by changing the implementation or overriding this method.</para>
        /// </summary>
        public virtual ReadOnlyCollection<string> AvailableCommands { get { return GetType().getStringConstants().Select(c => c.Value).ToList().AsReadOnly(); } }

        /// <summary>
        /// Create a new instance indentified by a unique name.
        /// </summary>
        /// <param name="factoryID">Unique string that identifies this instance.</param>
        protected AbstractCommandFactory(string factoryID)
        {
            this.factoryID = factoryID;
        }

        /// <summary>
        /// Gets the command factory ID.
        /// </summary>
        public string FactoryID
        {
            get { return this.factoryID; }
        }
    }
}
