/*
 * Wraps a command delegate, plus an optional undo delegate, as a named command that carries its
 * own parameter list. execute copies positional arguments into that list and hands the whole list
 * to the delegate. It keeps the delegate's result so undo can pass it back to the undo delegate
 * together with the same parameters. Exceptions are filtered: out-of-memory errors and exception
 * types carrying ValidCommandExceptionAttribute pass through unchanged, and all others are logged
 * and wrapped in CommandExecutionException.
 */
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using System;
using System.Text;

namespace org.symefen.lumos.Kernel.Command
{
    public class Command : LumosRemoteObject, ICommand
    {
        // Log4Net
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(Command));

        // Variables
        private readonly int securityLevel;
        /// <summary>
        /// Timeout and security level are only stored and exposed by this class; nothing here
        /// enforces them.
        /// </summary>
        private readonly int timeout;

        private readonly string name = null;
        private readonly CommandParameterList parameters = new CommandParameterList();

        // Readonly methods
        private readonly LumosCommand invocationMethod = null;
        private readonly LumosUndoCommand undoMethod = null;

        // Public Constructor
        public Command(string name, LumosCommand invocationMethod, int securityLevel, int timeout)
            : base(5, 5, 1, false)
        {
            // Both checks run before any field is set, so a Command always has a name and an
            // invocation delegate.
            if (name == null) throw new ArgumentNullException("Name", "Name can't be null!");
            if (invocationMethod == null) throw new ArgumentNullException("InvocationMethod", "InvocationMethod can't be null!");
            this.name = name;
            this.invocationMethod = invocationMethod;
            this.securityLevel = securityLevel;
            this.timeout = timeout;
        }

        // Public Constructor
        public Command(string name, LumosCommand invocationMethod, LumosUndoCommand undoMethod, int securityLevel, int timeout)
            : this(name, invocationMethod, securityLevel, timeout)
        {
            // A null undo delegate is accepted here and simply leaves CanUndo false.
            this.undoMethod = undoMethod;
        }

        // Destructor
        ~Command()
        {
            // Passing false keeps DisposeHook from disposing the parameter list during
            // finalization.
            Dispose(false);
        }

        // Getters

        public string Name => name;

        // Access to other components

        public CommandParameterList Parameters => parameters;

        public int SecurityLevel => securityLevel;

        public int TimeoutInMs => timeout;

        public bool CanUndo => undoMethod != null;

        public bool IsVoid { get; set; }

        public bool Executed { get; private set; }

        // Internal Components
        private LumosUndoCommand UndoMethod => undoMethod;

        private LumosCommand InvocationMethod => invocationMethod;

        /// <summary>
        /// Holds the result of the last successful execute; it stays null until then and is what
        /// undo receives.
        /// </summary>
        private object InvocationObject { get; set; } = null;

        private object UndoObject { get; set; } = null;

        // ICommand implementations

        public void addParameter(ICommandParameter parameter)
        {
            Parameters.Add(parameter);
        }

        public object execute(params object[] paras)
        {
            // Concat parameters in debug
            StringBuilder actualParameters = new StringBuilder();

            // Put all paras to the Parameters list
            for (int i = 0; i < paras.Length; ++i)
            {
                // Add the parameter
                ICommandParameter parameter = Parameters[i.ToString()];
                // Arguments bind by position to parameters keyed "0", "1" and so on. For example,
                // with keys "0" and "1", execute(a, b, c) sets a and b, and then the lookup for
                // "2" yields null.
                if (parameter != null)
                {
                    //Build Debug String
                    if (log.IsDebugEnabled)
                    {
                        // The debug string collects only the arguments that were actually bound,
                        // and it stays empty when debug logging is off.
                        if (actualParameters.Length > 0) actualParameters.Append(", ");
                        actualParameters.Append(LumosTools.ObjectToString(paras[i], LumosTools.EStringBehavior.DEBUG));
                    }

                    parameter.setValue(paras[i]);
                }
                else
                {
                    // The loop stops at the first index without a parameter, so any arguments
                    // after it are ignored.
                    break;
                }
            }

            try
            {
                // Invoke the Command
                log.Debug("Invoking Command {0}, Paras: {1}", Name, actualParameters);
                // The delegate gets the whole parameter list, including parameters this call did
                // not set, which keep their earlier values.
                InvocationObject = InvocationMethod(Parameters);
                // Executed becomes true only after the delegate returns without throwing.
                Executed = true;
                // Return
                log.Debug("Invoke done. Return: {0}", InvocationObject);
                return InvocationObject;
            }
            catch (OutOfMemoryException ex)
            {
                // Catch it and rethrow it later!
                log.Error("OutOfMemory while invoking Command: {0}, Paras: {1}", ex, Name, actualParameters);
                // Out-of-memory errors are logged and rethrown as they are, never wrapped.
                throw;
            }
            catch (Exception ex)
            {
                // dont touch kernel.dll.Exception of type ValidCommandException
                if (!ReflectionTools.hasAttributeAttached<ValidCommandExceptionAttribute>(ex.GetType()))
                {
                    // Log it
                    log.Error("Error while invoking Command: {0}, Paras: {1}", ex, Name, actualParameters);
                    // Throw unkown Exception to user
                    throw new CommandExecutionException("Error while execution of Command: " + Name, ex);
                }
                else
                    throw;
            }
        }

        public object undo()
        {
            // Executed is not checked here, so undo before a successful execute passes a null
            // result to the undo delegate.
            if (CanUndo)
            {
                UndoObject = UndoMethod(InvocationObject, Parameters);
                return UndoObject;
            }
            else
                throw new InvalidOperationException("Undo not possible!");
        }

        protected override void DisposeHook(bool disposing)
        {
            base.DisposeHook(disposing);
            // The parameter list is disposed only on an explicit dispose, not from the finalizer.
            if (disposing)
                parameters.Dispose();
        }

    }



}
