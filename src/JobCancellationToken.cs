/*
 * A cancellation flag plus a manual-reset wait handle, which JobCancellationTokenSource sets
 * together when it cancels. Identity is a Guid assigned at construction. Equals, == and != and
 * GetHashCode all compare that Guid rather than references, and two null tokens compare equal.
 */
using System;
using System.Threading;

namespace PcPosDll
{
    public class JobCancellationToken : IDisposable
    {
        protected Guid Id { get; set; }

        /// <summary>
        /// The canceled argument only sets the flag; the wait handle starts unsignaled even when it
        /// is true.
        /// </summary>
        public JobCancellationToken(bool canceled)
        {
            Id = Guid.NewGuid();
            ResetEvent = new ManualResetEvent(false);
            IsCancellationRequested = canceled;
        }

        /// <summary>
        /// Checks whether this token is capable of being in the canceled state.
        /// </summary>
        public bool CanBeCanceled
        {
            // Example: a token built with canceled set to true reports false here from the start.
            get
            {
                return !IsCancellationRequested;
            }
        }

        /// <summary>
        /// Gets whether cancellation has been requested for this token.
        /// </summary>
        public bool IsCancellationRequested { get; set; }

        /// <summary>
        /// Gets a System.Threading.WaitHandle that is signaled when the token is canceled.
        /// </summary>
        public WaitHandle WaitHandle
        {
            get { return ResetEvent; }
        }

        /// <summary>
        /// Set by the source's Cancel and reset by Job.Execute. Dispose closes it and sets it to
        /// null, after which WaitHandle returns null.
        /// </summary>
        protected internal virtual ManualResetEvent ResetEvent { get; private set; }

        public static bool operator !=(JobCancellationToken left, JobCancellationToken right)
        {
            if (ReferenceEquals(left, null) && ReferenceEquals(right, null))
            {
                return false;
            }

            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
            {
                return true;
            }

            return left.Id != right.Id;
        }

        public static bool operator ==(JobCancellationToken left, JobCancellationToken right)
        {
            if (ReferenceEquals(left, null) && ReferenceEquals(right, null))
            {
                return true;
            }

            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
            {
                return false;
            }

            return left.Id == right.Id;
        }

        public virtual bool Equals(JobCancellationToken other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            return this == other;
        }

        public override bool Equals(object other)
        {
            // Any object that is not a JobCancellationToken becomes null through as, so Equals
            // returns false for it.
            return Equals(other as JobCancellationToken);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        #region IDisposable Members

        public virtual void Dispose()
        {
            // The source's Cancel checks this flag and skips signaling a token that has been
            // disposed.
            IsDisposed = true;
            ResetEvent.Close();
            ResetEvent = null;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets whether the token has been disposed.
        /// </summary>
        public virtual bool IsDisposed { get; private set; }
        #endregion
    }
}
