/*
 * Clears the current synchronization context and returns a struct that puts the captured context
 * back when disposed. Awaits inside a using block therefore do not post their continuations to the
 * caller's context.
 */
using System;
using System.Threading;

namespace VELTADEX.Maintenance.API
{
    public static class NoSynchronizationContextScope
    {
        public static Disposable Enter()
        {
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            return new Disposable(context);
        }

        public struct Disposable : IDisposable
        {
            private readonly SynchronizationContext _synchronizationContext;

            public Disposable(SynchronizationContext synchronizationContext)
            {
                this._synchronizationContext = synchronizationContext;
            }

            public void Dispose()
            {
                // A default-constructed instance restores null.
                SynchronizationContext.SetSynchronizationContext(_synchronizationContext);
            }
        }
    }
}
