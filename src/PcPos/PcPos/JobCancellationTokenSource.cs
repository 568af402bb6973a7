using System;
using System.Threading;

namespace PcPosDll
{
    public class JobCancellationTokenSource : IDisposable
    {
        protected internal event Action Canceled;

        public virtual void Dispose()
        {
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
        }

        public JobCancellationTokenSource(int millisecondsDelay)
            : this(TimeSpan.FromMilliseconds(millisecondsDelay))
        {
        }

        public virtual bool IsCancellationRequested { get; private set; }

        public virtual JobCancellationToken Token { get; private set; }

        public virtual void Cancel()
        {
            IsCancellationRequested = true;

            if (!Token.IsDisposed)
            {
                Token.ResetEvent.Set();
                if (Canceled != null)
                    Canceled();
            }
        }

        public virtual void CancelAfter(int millisecondsDelay)
        {
            IsCancellationRequested = true;

            var timerCallback = new TimerCallback((state) => Cancel());
            var timer = new Timer(timerCallback, null, millisecondsDelay, -1);
        }

        public virtual void CancelAfter(TimeSpan delay)
        {
            CancelAfter((int)delay.TotalMilliseconds);
        }
    }
}
