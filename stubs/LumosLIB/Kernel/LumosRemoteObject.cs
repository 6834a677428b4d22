// Stand-in for the maker's shared library (LumosLIB): base of the kernel's remotable objects.
using System;
using System.Runtime.Remoting.Lifetime;

namespace LumosLIB.Kernel
{
    /// <summary>
    /// An object the GUI reaches by remoting and that is disposed once; subclasses release their
    /// resources in DisposeHook. By default it lives as long as the kernel holds it; short-lived
    /// objects (commands) give a remoting lease instead.
    /// </summary>
    public abstract class LumosRemoteObject : MarshalByRefObject, IDisposable
    {
        private readonly object disposeLock = new object();
        private volatile bool disposed;
        private readonly bool infiniteLifetime = true;
        private readonly TimeSpan initialLeaseTime;
        private readonly TimeSpan renewOnCallTime;
        private readonly TimeSpan sponsorshipTimeout;

        protected LumosRemoteObject()
        {
        }

        /// <summary>
        /// Lease times in minutes; with infiniteLifetime the lease never ends.
        /// </summary>
        protected LumosRemoteObject(int initialLeaseMinutes, int renewOnCallMinutes, int sponsorshipTimeoutMinutes, bool infiniteLifetime)
        {
            this.infiniteLifetime = infiniteLifetime;
            initialLeaseTime = TimeSpan.FromMinutes(initialLeaseMinutes);
            renewOnCallTime = TimeSpan.FromMinutes(renewOnCallMinutes);
            sponsorshipTimeout = TimeSpan.FromMinutes(sponsorshipTimeoutMinutes);
        }

        public bool IsDisposed => disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs DisposeHook once; disposing is false when called from a finalizer.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            lock (disposeLock)
            {
                if (disposed) return;
                disposed = true;
            }
            DisposeHook(disposing);
        }

        protected virtual void DisposeHook(bool disposing)
        {
        }

        public override object InitializeLifetimeService()
        {
            if (infiniteLifetime) return null;
            var lease = (ILease)base.InitializeLifetimeService();
            if (lease != null && lease.CurrentState == LeaseState.Initial)
            {
                lease.InitialLeaseTime = initialLeaseTime;
                lease.RenewOnCallTime = renewOnCallTime;
                lease.SponsorshipTimeout = sponsorshipTimeout;
            }
            return lease;
        }
    }
}
