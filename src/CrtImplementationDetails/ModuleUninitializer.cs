/*
 * Keeps one stack of EventHandler callbacks, guarded by a lock, and runs them all when the current
 * AppDomain unloads or the process exits. The static constructor creates the lock before the
 * single instance. The instance's private constructor subscribes SingletonDomainUnload to both
 * events. AddHandler pushes callbacks, and at shutdown Stack enumerates from the top, so they run
 * in last-in, first-out order.
 */
namespace CrtImplementationDetails
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Threading;

    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Shared by AddHandler and SingletonDomainUnload, so a push cannot interleave with the
        /// shutdown walk.
        /// </summary>
        static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken;
            lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the delegate ahead of time so it can be invoked from the constrained
                // shutdown path.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock must exist before the instance is built, because every path through the
            // instance takes it.
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler domainUnloadOrProcessExitEvent = null;

            domainUnloadOrProcessExitEvent = SingletonDomainUnload;
            AppDomain.CurrentDomain.DomainUnload += domainUnloadOrProcessExitEvent;
            // One delegate is hooked to both events, so if both fire the stack is walked twice.
            AppDomain.CurrentDomain.ProcessExit += domainUnloadOrProcessExitEvent;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            IEnumerator e = null;
            IDisposable d;
            EventHandler handler = null;
            bool lockTaken;
            lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                e = GetEnumerator();
                try
                {
                    // Enumeration does not pop, so handlers stay on the stack. An exception from a
                    // handler ends the walk, but the finally blocks still dispose the enumerator
                    // and release the lock.
                    while (e.MoveNext())
                    {
                        handler = (EventHandler)e.Current;
                        handler.Invoke(source, arguments);
                    }
                }
                finally
                {
                    d = e as IDisposable;
                    if (d != null)
                    {
                        d.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }
}
