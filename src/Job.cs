/*
 * Runs a delegate on its own thread and lets callers block until it ends, queue follow-up work, or
 * cancel it. Execute starts the thread. When ExecuteCore returns or throws, the finally block
 * marks the job completed under LockObject, and Callback signals JobWaitEvent and starts the
 * queued continuations. The Wait overloads block on JobWaitEvent. All except Wait(TimeSpan) return
 * true only when the job is neither canceled nor faulted, and the millisecond overloads abort the
 * worker thread when time runs out. Job<T> keeps the delegate's return value in Result, and Run
 * creates and starts jobs through JobFactory.Current.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PcPosDll
{
    public class Job : IAsyncResult
    {
        /// <summary>
        /// JobFactory sets this before Execute, and Execute gives it to the worker thread.
        /// </summary>
        public string Name;
        /// <summary>
        /// Guards IsCompleted and Jobs together with ContinueWith's check. A continuation is
        /// therefore either queued before Callback walks the list or started directly, and none is
        /// lost.
        /// </summary>
        private object LockObject = new object();
        /// <summary>
        /// A missing token source is replaced by a private one. The Canceled handler marks the job
        /// canceled and releases waiters only once Execute has created Thread, so a cancel that
        /// comes before Execute changes nothing.
        /// </summary>
        protected Job(JobCancellationTokenSource token = null, object state = null)
        {
            Jobs = new List<Job>();
            AsyncState = state;
            Token = token ?? new JobCancellationTokenSource();
            JobWaitEvent = new ManualResetEvent(false);
            JobWaiResultEvent = new ManualResetEvent(false);
            Token.Canceled += () =>
            {
                if (Thread != null)
                {
                    IsCanceled = true;
                    JobWaitEvent.Set();
                }
            };
        }
        /// <summary>
        /// Releases Wait callers and flags the job canceled, but does not stop the worker thread.
        /// </summary>
        protected internal virtual void Cancel()
        {
            JobWaitEvent.Set();
            IsCanceled = true;
        }
        /// <summary>
        /// Only stores the action; nothing runs until Execute is called.
        /// </summary>
        public Job(Action action, JobCancellationTokenSource token = null, object state = null)
            : this(token, state)
        {
            this.Action = action;
        }

        /// <summary>
        /// Written by the worker thread when the delegate throws. A thread abort leaves it null, so
        /// an aborted job does not count as faulted.
        /// </summary>
        public virtual Exception Exception { get; protected set; }

        protected virtual JobCancellationTokenSource Token { get; private set; }

        protected virtual Action Action { get; private set; }

        /// <summary>
        /// Null until Execute. Every Wait overload throws while it is null, and the constructor's
        /// cancel handler ignores cancels until it is set.
        /// </summary>
        protected virtual Thread Thread { get; set; }

        /// <summary>
        /// Continuations added by ContinueWith while this job runs; Callback starts them in the
        /// order they were added.
        /// </summary>
        protected virtual List<Job> Jobs { get; private set; }

        /// <summary>
        /// Job&lt;T&gt; overrides this to capture the return value.
        /// </summary>
        protected virtual void ExecuteCore()
        {
            this.Action();
        }

        public virtual object AsyncState { get; protected set; }

        #region IAsyncResult Members

        /// <summary>
        /// Wait blocks on this handle. It is set on completion and on cancellation and is never
        /// reset in this class, so once it is set, every later Wait returns at once.
        /// </summary>
        public virtual ManualResetEvent JobWaitEvent { get; set; }

        public virtual ManualResetEvent JobWaiResultEvent { get; set; }

        /// <summary>
        /// This is the token's handle, not JobWaitEvent, so it is signaled when the token source is
        /// canceled, not when the job finishes.
        /// </summary>
        public virtual WaitHandle AsyncWaitHandle
        {
            get { return Token.Token.WaitHandle; }
        }

        public virtual bool CompletedSynchronously
        {
            get { return false; }
        }

        public virtual bool IsCompleted { get; protected set; }
        public virtual bool IsCanceled { get; protected set; }

        public virtual bool IsFaulted
        {
            get { return !(Exception == null); }
        }

        public virtual bool IsTimeOut { get; protected set; }

        #endregion

        /// <summary>
        /// The finally block runs whatever the delegate does, so waiters are released and
        /// continuations started even after an exception.
        /// </summary>
        public virtual void Execute()
        {
            // Clears the token's handle so AsyncWaitHandle starts unsignaled; a token canceled
            // earlier keeps IsCancellationRequested true.
            Token.Token.ResetEvent.Reset();
            Thread = new Thread(() =>
            {
                try
                {
                    ExecuteCore();
                }
                catch (ThreadAbortException)
                {
                    // An abort from Wait or from a cancel handler is not recorded as a failure.
                    Exception = null;
                }
                catch (Exception ex)
                {
                    Exception = ex;
                }
                finally
                {
                    lock (LockObject)
                    {
                        IsCompleted = true;
                        Callback();
                    }
                }
            });
            Thread.Start();
            Thread.Name = Name;
        }
        /// <summary>
        /// Wraps the action in a new job with its own token source unless one is passed, so
        /// canceling this job does not cancel the continuation. It is queued while this job runs
        /// and started at once if this job is already complete.
        /// </summary>
        public virtual void ContinueWith(Action action, JobCancellationTokenSource token = null, object state = null)
        {
            var job = new Job(action, token, state);

            lock (LockObject)
            {
                if (IsCompleted)
                    job.Execute();
                else
                    Jobs.Add(job);
            }
        }
        /// <summary>
        /// Works like the Action overload, but builds a Job&lt;T&gt;; since the job is not
        /// returned, its Result cannot be read by the caller.
        /// </summary>
        public virtual void ContinueWith<T>(Func<T> action, JobCancellationTokenSource token = null, object state = null)
        {
            var job = new Job<T>(action, token, state);

            lock (LockObject)
            {
                if (IsCompleted)
                    job.Execute();
                else
                    Jobs.Add(job);
            }
        }

        /// <summary>
        /// Runs on the worker thread with LockObject held. Setting JobWaitEvent before the loop
        /// releases waiters first, and each continuation starts its own thread, so the loop does
        /// not wait for them.
        /// </summary>
        protected virtual void Callback()
        {
            IsCompleted = true;

            JobWaitEvent.Set();

            foreach (var job in Jobs)
            {
                job.Execute();
            }
        }

        /// <summary>
        /// Example: a delegate that throws sets Exception, so this returns false once the thread
        /// has ended.
        /// </summary>
        public virtual bool Wait()
        {
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");



            var output = JobWaitEvent.WaitOne();

            var result = false;

            lock (LockObject)
            {
                if (output)
                {
                    if (!IsCanceled && !IsFaulted)
                    {
                        result = true;
                    }
                    else if (!IsCanceled && IsFaulted)
                    {
                        result = false;
                    }
                    else if (IsCanceled && !IsFaulted)
                    {
                        result = false;
                    }
                    else if (IsCanceled && IsFaulted)
                    {
                        result = false;
                    }
                    else
                    {
                        result = false;
                    }

                }
                else
                {
                    IsTimeOut = true;

                    if (Thread != null)
                    {
                        Thread.Abort();
                    }
                    result = false;
                }
            }
            return result;
        }
        /// <summary>
        /// On expiry this sets IsTimeOut, aborts the worker thread and returns false. The abort is
        /// caught in Execute, which leaves Exception null and still marks the job complete and
        /// starts its continuations.
        /// </summary>
        public virtual bool Wait(int millisecondsTimeout)
        {
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");

            var output = JobWaitEvent.WaitOne(millisecondsTimeout);

            var result = false;

            lock (LockObject)
            {
                if (output)
                {
                    if (!IsCanceled && !IsFaulted)
                    {
                        result = true;
                    }
                    else if (!IsCanceled && IsFaulted)
                    {
                        result = false;
                    }
                    else if (IsCanceled && !IsFaulted)
                    {
                        result = false;
                    }
                    else if (IsCanceled && IsFaulted)
                    {
                        result = false;
                    }
                    else
                    {
                        result = false;
                    }

                }
                else
                {
                    IsTimeOut = true;

                    if (Thread != null)
                    {
                        // The lock is released around Abort so that the worker's finally block,
                        // which also takes LockObject, is not held up by this thread.
                        Monitor.Exit(LockObject);
                        Thread.Abort();
                        Monitor.Enter(LockObject);
                    }

                    result = false;
                }
            }
            return result;
        }
        /// <summary>
        /// Canceling the given source marks the job canceled, aborts the worker thread and sets
        /// JobWaitEvent, so the wait returns false. The handler runs on whichever thread calls
        /// Cancel, or on the timer thread for a delayed cancel.
        /// </summary>
        public virtual bool Wait(int millisecondsTimeout, JobCancellationTokenSource token)
        {
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");

            token.Canceled += () =>
            {
                lock (LockObject)
                {
                    IsCanceled = true;
                    if (Thread != null)
                    {
                        Monitor.Exit(LockObject);
                        Thread.Abort();
                        Monitor.Enter(LockObject);
                    }

                    JobWaitEvent.Set();
                }
            };
            var output = JobWaitEvent.WaitOne(millisecondsTimeout);

            var result = false;

            lock (LockObject)
            {
                if (output)
                {
                    if (!IsCanceled && !IsFaulted)
                    {
                        result = true;
                    }
                    else if (!IsCanceled && IsFaulted)
                    {
                        result = false;
                    }
                    else if (IsCanceled && !IsFaulted)
                    {
                        result = false;
                    }
                    else if (IsCanceled && IsFaulted)
                    {
                        result = false;
                    }
                    else
                    {
                        result = false;
                    }

                }
                else
                {
                    IsTimeOut = true;

                    if (Thread != null)
                    {
                        Monitor.Exit(LockObject);
                        Thread.Abort();
                        Monitor.Enter(LockObject);
                    }

                    result = false;
                }
            }
            return result;
        }
        /// <summary>
        /// This overload has no timeout: it returns when the job completes or the given source is
        /// canceled.
        /// </summary>
        public virtual bool Wait(JobCancellationTokenSource token)
        {
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");

            token.Canceled += () =>
            {
                lock (LockObject)
                {
                    IsCanceled = true;
                    if (Thread != null)
                    {
                        Monitor.Exit(LockObject);
                        Thread.Abort();
                        Monitor.Enter(LockObject);
                    }

                    JobWaitEvent.Set();
                }
            };

            var output = JobWaitEvent.WaitOne();

            var result = false;

            lock (LockObject)
            {
                if (output)
                {
                    if (!IsCanceled && !IsFaulted)
                    {
                        result = true;
                    }
                    else if (!IsCanceled && IsFaulted)
                    {
                        result = false;
                    }
                    else if (IsCanceled && !IsFaulted)
                    {
                        result = false;
                    }
                    else if (IsCanceled && IsFaulted)
                    {
                        result = false;
                    }
                    else
                    {
                        result = false;
                    }

                }
                else
                {
                    IsTimeOut = true;

                    if (Thread != null)
                    {
                        Thread.Abort();
                    }

                    result = false;
                }
            }

            return result;
        }
        /// <summary>
        /// This overload neither aborts nor checks IsFaulted. It returns IsCompleted when the job
        /// is not canceled and false when it is, so a job that threw before the timeout yields
        /// true.
        /// </summary>
        public virtual bool Wait(TimeSpan timeout)
        {
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");

            JobWaitEvent.WaitOne(timeout);

            return !IsCanceled ? IsCompleted : !IsCanceled;
        }


        /// <summary>
        /// The returned job is already named and running.
        /// </summary>
        public static Job Run(Action action, string name, JobCancellationTokenSource token = null, object state = null)
        {
            return JobFactory.Current.StartNew(action, name, token, state);
        }
        public static Job<T> Run<T>(Func<T> action, string name, JobCancellationTokenSource token = null, object state = null)
        {
            return JobFactory.Current.StartNew<T>(action, name, token, state);
        }
    }
    /// <summary>
    /// Result is assigned on the worker thread only when Func returns; if Func throws or the thread
    /// is aborted, Result keeps default(T).
    /// </summary>
    public class Job<T> : Job, IDisposable
    {

        protected virtual Func<T> Func { get; private set; }

        public virtual T Result { get; protected set; }

        public Job(Func<T> func, JobCancellationTokenSource token = null, object state = null)
            : base(token, state)
        {
            this.Func = func;
        }
        protected override void ExecuteCore()
        {
            Result = this.Func();
        }
        /// <summary>
        /// Only suppresses finalization; neither the events nor the token source are released.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
