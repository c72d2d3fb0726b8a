using System;

namespace Com.Ixrevio.Iluton.Data.Infrastructure
{
    /// <summary>
    /// DisposeCore runs at most once, and only from Dispose, never from the finalizer.
    /// </summary>
    public class Disposable : IDisposable
    {
        private bool isDisposed;

        ~Disposable()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!isDisposed && disposing)
            {
                DisposeCore();
            }
            // Set even on the finalizer path, so a later Dispose does nothing.
            isDisposed = true;
        }

        protected virtual void DisposeCore()
        {
        }
    }
}
