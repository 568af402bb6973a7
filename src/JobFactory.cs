/*
 * Creates a job, names it and starts it before returning it. Current exposes one shared factory
 * instance, which is created on first use.
 */
using System;

namespace PcPosDll
{
    public class JobFactory
    {
        private static readonly object syncObject = new object();
        private static JobFactory current;

        public Job StartNew(Action action, string name, JobCancellationTokenSource token = null, object state = null)
        {
            var job = new Job(action, token, state);
            job.Name = name;
            job.Execute();
            return job;
        }

        public Job<T> StartNew<T>(Func<T> action, string name, JobCancellationTokenSource token = null, object state = null)
        {
            Job<T> job = new Job<T>(action, token, state);
            job.Name = name;
            job.Execute();
            return job;
        }

        public static JobFactory Current
        {
            get
            {
                // The outer check skips the lock once an instance exists. The inner check stops
                // two threads that both saw null from each creating one.
                if (current == null)
                {
                    lock (syncObject)
                    {
                        if (current == null)
                            current = new JobFactory();
                    }
                }
                return current;
            }
            set
            {
                // Replaces the shared instance without taking syncObject.
                current = value;
            }
        }
    }
}
