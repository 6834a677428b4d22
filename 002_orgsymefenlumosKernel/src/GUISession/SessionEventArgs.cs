/*
 * Event argument that carries the session an event concerns, fixed once at construction.
 */
using System;

namespace org.symefen.lumos.Kernel.GUISession
{
    public class SessionEventArgs : EventArgs
    {
        public readonly ISession Session;

        public SessionEventArgs(ISession session)
        {
            this.Session = session;
        }
    }
}
