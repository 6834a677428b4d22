/*
 * Presents another attachable as read-only. Identity, naming, the PropertyChanged and Disposed
 * events, parameter reads and value tests are all passed through to the wrapped member, while
 * parameter writes are refused. Event subscriptions are added to and removed from the member
 * itself, so the wrapper keeps no handler list of its own.
 */
using System;
using System.Collections.Generic;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;

namespace org.symefen.lumos.Kernel.PropertyValue
{
    public class PropertyAttachableReadOnlyWrapper : LumosRemoteObject, IGUIPropertyAttachable
    {
        /// <summary>
        /// One exception instance is shared by all wrappers and thrown on each setParameter call.
        /// </summary>
        protected static readonly NotSupportedException e = new NotSupportedException("This PropertyAttachable is Readonly!");
        private readonly IGUIPropertyAttachable member;

        public PropertyAttachableReadOnlyWrapper(IGUIPropertyAttachable member)
        {
            this.member = member;
        }

        string IGUIPropertyAttachable.ID => member.ID;

        bool IGUIPropertyAttachable.IsFannedClone => member.IsFannedClone;

        string IGUIPropertyAttachable.ParentID => member.ParentID;

        string IGUIPropertyAttachable.Type => member.Type;

        string IGUIPropertyAttachable.Name => member.Name;

        string IGUIPropertyAttachable.AttachableGroup => member.AttachableGroup;

        event PropertyChangedEvent ILookupable.PropertyChanged
        {
            add => member.PropertyChanged += value;
            remove => member.PropertyChanged -= value;
        }

        event EventHandler ILookupable.Disposed
        {
            add => member.Disposed += value;
            remove => member.Disposed -= value;
        }

        string ILookupable.FQN => member.FQN;

        bool ILookupable.IsDisposed => member.IsDisposed;

        List<AttachableParameter> IParameterable<AttachableParameter>.Parameters
        {
            get
            {
                // Each parameter in the list the member returns is flagged Readonly before that
                // same list is handed out.
                var l = member.Parameters;
                l.ForEach(c => c.Readonly = true);
                return l;
            }
        }

        object IParameterable<AttachableParameter>.getParameter(AttachableParameter parameter)
        {
            return member.getParameter(parameter);
        }

        /// <summary>
        /// Every write is refused by throwing the shared exception. testParameter is still
        /// forwarded, so callers can check a value without being able to apply it.
        /// </summary>
        bool IParameterable<AttachableParameter>.setParameter(AttachableParameter parameter, object value)
        {
            throw e;
        }

        bool IParameterable<AttachableParameter>.testParameter(AttachableParameter parameter, object value)
        {
            return member.testParameter(parameter, value);
        }
    }
}
