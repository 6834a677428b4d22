/*
 * Exposes methods of this factory or of other objects as named commands through reflection. Each
 * registration finds a MethodInfo, reads its SecurityLevel and Timeout attributes and stores a
 * property bag under the command name, in a dictionary guarded by locking on that dictionary.
 * getCommandInstance builds a new Command on each call; its delegate is the bag's Invoke and its
 * parameters are named by position as "0", "1" and so on. Invoke converts arguments to kernel
 * types and results to GUI types through Mapping, and rethrows what the target method throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using org.symefen.lumos.Kernel.Plugin;
using log4net;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;

namespace org.symefen.lumos.Kernel.Command
{
    public class ReflectionCommandFactory : AbstractCommandFactory
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ReflectionCommandFactory));
        private readonly Dictionary<string, CommandPropertyBag> commands = new Dictionary<string, CommandPropertyBag>();
        /// <summary>
        /// Holds ReflectionCommandFactory and the types it inherits from, so auto-registration
        /// skips methods declared there and keeps only those declared in subclasses.
        /// </summary>
        private readonly HashSet<Type> inheritance;

        protected ReflectionCommandFactory(string factoryID, bool autoRegisterPublicMethods) : base(factoryID)
        {
            inheritance = LumosTools.ToHashSet(
                ReflectionTools.getInheritances(typeof(ReflectionCommandFactory), true));
            // GetType() inside registerAllPublicMethods returns the runtime subclass even while
            // the base constructor runs, so the subclass's public methods are found here.
            if (autoRegisterPublicMethods) registerAllPublicMethods();
        }

        public ReflectionCommandFactory(string factoryID) : this(factoryID, false)
        {
        }

        /// <summary>
        /// Type mapping handed to EmitAssemblyBuilder when arguments are converted for the kernel
        /// and results for the GUI.
        /// </summary>
        public Dictionary<Type, Type> Mapping { get; set; }

        public sealed override ReadOnlyCollection<string> AvailableCommands
        {
            get
            {
                lock (commands)
                {
                    // Copies the keys under the lock, so callers get a snapshot that later
                    // registrations do not change.
                    return commands.Keys.ToList().AsReadOnly();
                }
            }
        }

        public sealed override ICommand getCommandInstance(string commandName)
        {
            Command command = null;
            CommandPropertyBag bag;
            bool found;
            // Only the lookup is locked; the bag's fields are readonly, so the command is built
            // outside the lock.
            lock (commands)
            {
                found = commands.TryGetValue(commandName, out bag);
            }
            if (found)
            {
                command = new Command(commandName, new LumosCommand(bag.Invoke), bag.SecurityLevel, bag.TimeoutInMs);
                command.IsVoid = bag.IsVoid;

                // Parameter names are the position as a string, which is the key Invoke reads
                // back. For a method (int a, string b), "0" becomes an integer parameter and "1" a
                // string parameter; any type other than int, string or bool becomes an object
                // parameter.
                ParameterInfo[] info = bag.Info.GetParameters();
                for (int index = 0; index < info.Length; index++)
                {
                    if (info[index].ParameterType == typeof(int))
                        command.Parameters.Add(new IntegerCommandParameter(index.ToString()));
                    else if (info[index].ParameterType == typeof(string))
                        command.Parameters.Add(new StringCommandParameter(index.ToString()));
                    else if (info[index].ParameterType == typeof(bool))
                        command.Parameters.Add(new BooleanCommandParameter(index.ToString()));
                    else
                        command.Parameters.Add(new ObjectCommandParameter(index.ToString()));
                }
            }
            else
                throw new NotRegisteredException("A Command with this Name has not been found: " + commandName);

            return command;
        }

        protected void registerMethod(string methodName)
        {
            registerMethod(methodName, this);
        }

        public bool tryRegisterMethod(string methodName, object invokeObject)
        {
            return tryRegisterMethod(methodName, methodName, invokeObject);
        }

        /// <summary>
        /// Any failure, such as a duplicate name, a null object or no matching method, is logged as
        /// a warning and reported as false instead of thrown.
        /// </summary>
        public bool tryRegisterMethod(string commandName, string methodName, object invokeObject)
        {
            try
            {
                registerMethod(commandName, methodName, invokeObject);
                return true;
            }
            catch
            {
                log.Warn("Error when registering Method: {0} in Object {1}!", methodName, invokeObject);
                return false;
            }
        }

        public void registerMethod(string methodName, object invokeObject)
        {
            registerMethod(methodName, methodName, invokeObject);
        }

        public void registerMethod(string commandName, string methodName, object invokeObject)
        {
            lock (commands)
            {
                if (invokeObject == null)
                    throw new ArgumentNullException("invokeObject", "InvokeObject is Null");
                if (commands.ContainsKey(commandName))
                    throw new AlreadyRegisteredException("A Command with this Name is already registered: " +
                                                         commandName);

                // Takes the first public method with this name, so of several overloads only one
                // is registered.
                MethodInfo method = invokeObject.GetType().GetMethods().FirstOrDefault(c => c.Name.Equals(methodName));
                if (method != null)
                    registerMethod(commandName, method, invokeObject);
                else
                    throw new NotRegisteredException("A Method with this Name has not been found: " + methodName);
            }
        }

        private void registerAllPublicMethods()
        {
            lock (commands)
            {
                // IsSpecialName drops property accessors and operators. The ContainsKey check
                // keeps the first method seen for each name and skips other overloads.
                foreach (MethodInfo m in GetType().GetMethods())
                    if (m.IsPublic && !m.IsSpecialName && !m.IsGenericMethod && !commands.ContainsKey(m.Name) &&
                        isCommandMethod(m))
                    {
                        registerMethod(m.Name, m, this);
                    }
            }
        }

        private void registerMethod(string commandName, MethodInfo m, object invokeObject)
        {
            SecurityLevelAttribute securityLevel =
                m.GetCustomAttributes(false).OfType<SecurityLevelAttribute>().FirstOrDefault();
            TimeoutAttribute timeoutAttribute = m.GetCustomAttributes(false).OfType<TimeoutAttribute>().FirstOrDefault();

            // Overwrites by key; the callers do the duplicate check first. With no attributes the
            // security level is 0 and the timeout is 15000 ms.
            commands[commandName] = new CommandPropertyBag(
                commandName,
                this,
                m,
                invokeObject,
                securityLevel?.SecurityLevel ?? 0,
                timeoutAttribute?.TimeoutInMs ?? 15000
            );
        }

        private bool isCommandMethod(MethodInfo m)
        {
            return !inheritance.Contains(m.DeclaringType);
        }

        /// <summary>
        /// Immutable record of one registered command: the method, the object it runs on and its
        /// security and timeout settings.
        /// </summary>
        private class CommandPropertyBag
        {
            public readonly string CommandName;
            public readonly MethodInfo Info;
            public readonly object InvokeObject;
            public readonly int SecurityLevel;
            public readonly int TimeoutInMs;
            private readonly ReflectionCommandFactory _parent;

            public CommandPropertyBag(string commandName, ReflectionCommandFactory parent, MethodInfo info,
                object invoke, int securityLevel, int timeoutInMs)
            {
                CommandName = commandName;
                _parent = parent;
                Info = info;
                InvokeObject = invoke;
                SecurityLevel = securityLevel;
                TimeoutInMs = timeoutInMs;
            }

            /// <summary>
            /// Tells the Command whether the method returns a value.
            /// </summary>
            public bool IsVoid => Info.ReturnType == typeof(void);

            public object Invoke(CommandParameterList list)
            {
                // The array length is list.Count, but the loop stops at the first missing index
                // and leaves the later slots null. With keys "0" and "2" and a count of 2, index 1
                // is missing, so param[1] stays null.
                object[] param = new object[list.Count];
                for (int i = 0; i < param.Length; i++)
                {
                    ICommandParameter parameter = list[i.ToString()];
                    if (parameter != null)
                        param[i] = EmitAssemblyBuilder.MapObjectToKernel(parameter.Value, _parent.Mapping);
                    else
                        break;
                }

                try
                {
                    object result = Info.Invoke(InvokeObject, param);
                    // A null result is returned as is, without mapping.
                    if (result == null) return null;
                    return EmitAssemblyBuilder.MapObjectToGUI(result, _parent.Mapping);
                }
                catch (TargetInvocationException ex)
                {
                    // check if command has thrown an exception wish should be displayed in GUI
                    if (ex.InnerException == null ||
                        !ReflectionTools.hasAttributeAttached<ValidCommandExceptionAttribute>(
                            ex.InnerException.GetType()))
                        log.Error("TargetInvocationException: {0}", ex, ex.Message);
                    // Throws the command's own exception rather than the reflection wrapper; it
                    // was logged above only if its type lacks ValidCommandExceptionAttribute.
                    if (ex.InnerException != null) throw ex.InnerException;
                    // With no inner exception, the original TargetInvocationException is rethrown.
                    throw;
                }
            }
        }
    }
}
