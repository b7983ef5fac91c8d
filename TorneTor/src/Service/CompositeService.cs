/*
 * Drives a subclass's IServiceComponent list in a loop on one dedicated background thread. Start
 * creates the thread, Run loops until stopped and waits on runRequested between passes. Stop,
 * Resume and RequestRun all set that event to cut the wait short. The lifecycle lock guards only
 * the thread field and the stopped flag, while paused and stopped are read by the worker without
 * locking. Subclasses must assign Components before Start, since the worker enumerates it on every
 * pass.
 */
using TorneTor.Resource;
using log4net;
using System;
using System.Threading;

namespace TorneTor.Service
{
    /// <summary>
    /// Runs its components one after another on a thread of its own, then waits for the interval
    /// or for RequestRun. A component that throws is handed to the UncaughtExceptionResource and
    /// the next one still runs. While paused, the thread keeps waiting but runs nothing.
    /// </summary>
    public abstract class CompositeService : BackgroundService
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(CompositeService));

        private readonly UncaughtExceptionResource uncaughtExceptionResource;
        private readonly TimeSpan interval;
        private readonly ThreadPriority threadPriority;
        /// <summary>
        /// An AutoResetEvent lets one wait through per Set, so several RequestRun calls made during
        /// a pass cause just one extra pass.
        /// </summary>
        private readonly AutoResetEvent runRequested = new AutoResetEvent(false);
        private readonly object lifecycleLock = new object();

        private Thread thread;
        /// <summary>
        /// Starts true, so a service that was never started counts as stopped. Volatile, so the
        /// worker sees Stop and Pause without taking the lock.
        /// </summary>
        private volatile bool stopped = true;
        private volatile bool paused;

        protected IServiceComponent[] Components { get; set; }

        protected CompositeService(UncaughtExceptionResource uncaughtExceptionResource, TimeSpan interval, ThreadPriority threadPriority)
        {
            this.uncaughtExceptionResource = uncaughtExceptionResource;
            this.interval = interval;
            this.threadPriority = threadPriority;
        }

        public void Start()
        {
            lock (lifecycleLock)
            {
                // Calling Start on a running service does nothing. After Stop the field is null
                // again, so a later Start creates a fresh thread.
                if (thread != null)
                {
                    return;
                }
                stopped = false;
                thread = new Thread(Run)
                {
                    Name = GetType().Name,
                    Priority = threadPriority,
                    IsBackground = true
                };
                thread.Start();
            }
        }

        /// <summary>
        /// Waits for the component that is running to finish.
        /// </summary>
        public void Stop()
        {
            Thread stoppedThread;
            lock (lifecycleLock)
            {
                stoppedThread = thread;
                thread = null;
                stopped = true;
            }
            // Wakes the worker from its interval wait so it sees stopped and leaves the loop at
            // once.
            runRequested.Set();
            // When a component calls Stop on its own worker thread, joining would wait for itself
            // forever, so the join is skipped.
            if (stoppedThread != null && stoppedThread != Thread.CurrentThread)
            {
                stoppedThread.Join();
            }
        }

        public void Pause()
        {
            paused = true;
        }

        public void Resume()
        {
            paused = false;
            // Resuming triggers a pass right away instead of at the end of the current interval.
            runRequested.Set();
        }

        public void RequestRun()
        {
            runRequested.Set();
        }

        private void Run()
        {
            while (!stopped)
            {
                if (!paused)
                {
                    RunComponents();
                }
                // Returns on a signal or after the interval. A RequestRun made during the pass
                // leaves the event set, so this wait returns immediately and another pass follows.
                runRequested.WaitOne(interval);
            }
        }

        private void RunComponents()
        {
            foreach (var component in Components)
            {
                // Checked only between components, so Stop or Pause takes effect once the running
                // component returns, never during it.
                if (stopped || paused)
                {
                    return;
                }
                try
                {
                    component.DoWork();
                }
                catch (Exception e)
                {
                    logger.Error(string.Format("{0} failed in {1}.", component.GetType().Name, GetType().Name), e);
                    uncaughtExceptionResource.HandleException(e);
                }
            }
        }
    }
}
