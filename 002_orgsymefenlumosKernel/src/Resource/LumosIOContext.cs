/*
 * Collects the state of one project load or save: a stack of arbitrary context objects, I/O
 * errors, required resource decisions, resource references, to-dos, and status text whose changes
 * are announced through ContextChanged. Errors pushed while a root error is open are nested into
 * the topmost root instead of the top-level list. PopRootIOError closes that root and passes it on
 * only if it holds content. ProjectID and ProjectFileVersion live in WriteOnce wrappers. The
 * message and progress setters share lock(this), fire events only on a real change, and a new
 * message clears the progress text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Project;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Resource
{
    public sealed class LumosIOContext : ILumosIOContext
    {
        public event EventHandler<ContextChangedEventArgs> ContextChanged;
        
        /// <summary>
        /// Backing stores for ProjectID and ProjectFileVersion; both properties read and write
        /// through Value.
        /// </summary>
        private readonly WriteOnce<string> _projectId = new WriteOnce<string>("ProjectID", true);
        private readonly WriteOnce<int> _projectFileVersion = new WriteOnce<int>("ProjectFileVersion", true);
        /// <summary>
        /// Open root errors; while any is on the stack, the top one receives every error given to
        /// either PushIOError overload.
        /// </summary>
        private readonly Stack<IOError> rootErrors = new Stack<IOError>();
        /// <summary>
        /// Top-level errors, filled only when no root error is open; Errors, HasErrors and
        /// HasWarnings read this list.
        /// </summary>
        private readonly List<IOError> ioErrors = new List<IOError>();
        private readonly List<ResourceDecision> resourceDecisions = new List<ResourceDecision>();
        private readonly HashSet<ResourceReference> resourceReferences = new HashSet<ResourceReference>();
        private readonly List<ProjectToDo> projectTodos = new List<ProjectToDo>();
        /// <summary>
        /// Caller-managed context objects; unlike the collections above, this stack is not locked.
        /// </summary>
        private readonly Stack<object> contextStack = new Stack<object>();

        /// <summary>
        /// A new context starts with ResetDirty true; this constructor leaves ProjectID and
        /// ProjectFileVersion unset.
        /// </summary>
        public LumosIOContext()
        {
            ResetDirty = true;
        }

        public LumosIOContext(string projectId, int projectFileVersion) : this()
        {
            // Null or empty IDs are rejected before anything is assigned.
            if (string.IsNullOrEmpty(projectId)) throw new ArgumentException("ProjectID can't be null or empty", "projectId");
            ProjectID = projectId;
            ProjectFileVersion = projectFileVersion;
        }

        public void PushContext(Object o)
        {
            contextStack.Push(o);
        }

        /// <summary>
        /// Returns default(T) when the stack is empty or the top is not a T; for example, with a
        /// string on top, PeekContext&lt;int&gt;() returns 0.
        /// </summary>
        public T PeekContext<T>()
        {
            T ctx;
            return !TryPeekContext(out ctx) ? default(T) : ctx;
        }

        /// <summary>
        /// Looks only at the top element; GetContext searches the whole stack.
        /// </summary>
        public bool TryPeekContext<T>(out T ctx)
        {
            ctx = default(T);
            if (contextStack.Count == 0) return false;
            Object o = contextStack.Peek();
            if (o is T)
            {
                ctx = (T) o;
                return true;
            }
            return false;
        }

        public T GetContext<T>()
        {
            // A Stack enumerates from top to bottom, so this yields the most recently pushed
            // object of type T, or default(T) if none is present.
            T val = contextStack.OfType<T>().FirstOrDefault();
            return val; 
        }

        public void PopContext()
        {
            // Popping an empty stack does nothing instead of throwing.
            if (contextStack.Count > 0) contextStack.Pop();
        }

        public void AddRequiredDecision(ResourceDecision d)
        {
            if (d == null) return;
            lock (resourceDecisions)
            {
                resourceDecisions.Add(d);
            }
        }

        public IEnumerable<ResourceDecision> Decisions
        {
            get
            {
                return resourceDecisions.AsReadOnly();
            }
        }

        public void AddResourceReference(ResourceReference r)
        {
            if (r == null) return;
            lock (resourceReferences)
            {
                resourceReferences.Add(r);
            }
        }

        public IEnumerable<ResourceReference> References
        {
            get
            {
                // Hands out the live set, not a read-only wrapper; adding an equal reference twice
                // keeps one entry.
                return resourceReferences;
            }
        }

        public void PushRootIOError(IOError error)
        {
            if (error == null) return;
            lock (rootErrors)
            {
                rootErrors.Push(error);
            }
        }

        /// <summary>
        /// The argument must be the very instance on top of the root stack, compared by reference,
        /// or this throws; a null argument returns false and leaves the stack alone. The result
        /// tells whether the root held content.
        /// </summary>
        public bool PopRootIOError(IOError error)
        {
            if (error == null) return false;
            lock (rootErrors)
            {
                if (rootErrors.Count == 0) throw new InvalidOperationException("Root Stack is empty!");
                if (!LumosTools.EqualsReferential(error, rootErrors.Peek())) throw new ArgumentException("Error is not the Peek of the Stack!");

                IOError err = rootErrors.Pop();
                bool br = err.NotEmpty();
                // A non-empty root re-enters through PushIOError, so it nests into the next open
                // root, or lands in ioErrors when none remains.
                if (br) PushIOError(err);
                return br;
            }
        }

        public void PushIOError(IOError error)
        {
            if (error == null) return;
            lock (rootErrors)
            {
                // The return happens inside the rootErrors lock; ioErrors is locked only
                // afterwards, so the two locks are never held together.
                if (rootErrors.Count > 0)
                {
                    rootErrors.Peek().PushIOError(error);
                    return;
                }
            }
            lock (ioErrors)
            {
                ioErrors.Add(error);
            }
        }

        public IEnumerable<IOError> Errors
        {
            get
            {
                return ioErrors.AsReadOnly();
            }
        }

        public void PushIOError(IEnumerable<IOError> error)
        {
            if (error == null) return;

            lock (rootErrors)
            {
                if (rootErrors.Count > 0)
                {
                    rootErrors.Peek().PushIOError(error);
                    return;
                }
            }
            lock (ioErrors)
            {
                ioErrors.AddRange(error.NotNull());
            }

        }

        public bool HasErrors
        {
            // Each top-level error decides for itself through HasErrorsWithType; nested errors
            // count only through their root.
            get { lock (ioErrors) { return Errors.Any(c => c.HasErrorsWithType(EErrorType.ERROR)); } }
        }

        public bool HasWarnings
        {
            get { lock (ioErrors) { return Errors.Any(c => c.HasErrorsWithType(EErrorType.WARNING)); } }
        }

        public void AddTodo(ProjectToDo todo)
        {
            if (todo == null) return;
            lock (projectTodos)
            {
                projectTodos.Add(todo);
            }
        }

        public IEnumerable<ProjectToDo> Todos
        {
            get { return projectTodos.AsReadOnly(); }
        }

        public bool ResetDirty
        {
            get;
            set;
        }

        public String ProjectID
        {
            get { return _projectId.Value; }
            set { _projectId.Value = value; }
        }

        public int ProjectFileVersion
        {
            get { return _projectFileVersion.Value; }
            set { _projectFileVersion.Value = value; }
        }

        private string picture;
        public string Picture
        {
            get { return picture; }
            set
            {
                // lock(this) orders this setter with the message and progress setters, and
                // ContextChanged handlers run while the lock is held.
                lock (this)
                {
                    if (!Equals(picture, value))
                    {
                        picture = value;
                        OnContextChanged("Picture", Picture);
                    }
                }
            }
        }

        private string actualMessage;
        public string ActualMessage
        {
            get { return actualMessage; }
            set
            {
                lock (this)
                {
                    // setMessage also clears progress, so a changed message raises two events: the
                    // message, then the now-empty progress.
                    if (setMessage(value))
                    {
                        OnContextChanged("ActualMessage", ActualMessage);
                        OnContextChanged("ActualProgress", ActualProgress);
                    }
                }
            }
        }

        private bool setMessage(String message)
        {
            if (!Equals(actualMessage, message))
            {
                actualMessage = message;
                // Progress that belonged to the previous message is cleared.
                actualProgress = "";
                return true;
            }
            return false;
        }

        private string actualProgress;
        public string ActualProgress
        {
            get { return actualProgress; }
            set
            {
                lock (this)
                {
                    if (setProgress(value))
                        OnContextChanged("ActualProgress", ActualProgress);
                }
            }
        }

        private bool setProgress(String progress)
        {
            if (!Equals(actualProgress, progress))
            {
                actualProgress = progress;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses |= rather than ||, so setProgress always runs. For example, with the message
        /// unchanged and the progress changed, br is true and both events fire.
        /// </summary>
        public void SetMessageAndProgress(String message, String progress)
        {
            lock (this)
            {
                bool br = setMessage(message);
                br |= setProgress(progress);
                if (br)
                {
                    OnContextChanged("ActualMessage", ActualMessage);
                    OnContextChanged("ActualProgress", ActualProgress);
                }
            }
        }

        private void OnContextChanged(String property, String newValue)
        {
            // Handlers are called synchronously on the thread that changed the value.
            if(ContextChanged != null) ContextChanged(this, new ContextChangedEventArgs(property, newValue));
        }
    }

    /// <summary>
    /// Carries the name of the changed property and its new string value.
    /// </summary>
    public class ContextChangedEventArgs : EventArgs
    {
        public readonly String Property;
        public readonly String NewValue;

        public ContextChangedEventArgs(String property, String newValue)
        {
            Property = property;
            NewValue = newValue;
        }
    }
}
