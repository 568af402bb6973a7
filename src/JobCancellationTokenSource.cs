/*
 * Owns one JobCancellationToken and cancels it either on demand or once through a Timer. Cancel
 * sets both flags, signals the token's handle and raises Canceled. Job instances subscribe to
 * Canceled, so their handlers run on the thread that cancels.
 */
using System;
using System.Threading;

namespace PcPosDll
{
    public class JobCancellationTokenSource : IDisposable
    {
        protected internal event Action Canceled;
        private Timer timer;

        public virtual void Dispose()
        {
            if (timer != null)
                timer.Dispose();
            Token.Dispose();
            Token = null;
            GC.SuppressFinalize(this);
        }

        public JobCancellationTokenSource()
        {
            Token = new JobCancellationToken(false);
        }

        public JobCancellationTokenSource(TimeSpan delay)
            : this()
        {
            CancelAfter(delay);
        }

        public JobCancellationTokenSource(int millisecondsDelay)
            : this(TimeSpan.FromMilliseconds(millisecondsDelay))
        {
        }

        public virtual bool IsCancellationRequested { get; private set; }

        public virtual JobCancellationToken Token { get; private set; }

        public virtual void Cancel()
        {
            // The source's flag is set even when the token was disposed and the signal and event
            // are skipped.
            IsCancellationRequested = true;

            if (!Token.IsDisposed)
            {
                Token.IsCancellationRequested = true;
                Token.ResetEvent.Set();
                if (Canceled != null)
                    Canceled();
            }
        }

        public virtual void CancelAfter(int millisecondsDelay)
        {
            var timerCallback = new TimerCallback((state) => Cancel());
            // A due time of millisecondsDelay with a period of -1 fires the callback exactly once.
            timer = new Timer(timerCallback, null, millisecondsDelay, -1);
        }

        public virtual void CancelAfter(TimeSpan delay)
        {
            // The cast truncates fractional milliseconds, so 1.9 ms becomes 1.
            CancelAfter((int)delay.TotalMilliseconds);
        }
    }
}
