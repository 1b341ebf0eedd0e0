/*
 * Runs two kinds of storage cleanup on one background thread: age-based cleanup with a cutoff
 * time, and size-based cleanup. Callers post requests under a lock. Age requests merge into the
 * earliest pending cutoff, size requests collapse into one flag, and an auto-reset event wakes the
 * worker. The worker runs one job per loop, counts an exception as a failure, puts a failed job
 * back in the queue and waits the retry delay. Requests posted before Start stay queued until the
 * worker starts, and Stop ends the loop and disposes the event.
 */
using System;
using System.Threading;

namespace AICameraServer.Modules
{
    internal sealed class StorageCleanupCoordinator
    {
        private readonly object m_sync = new object();
        private readonly AutoResetEvent m_signal = new AutoResetEvent(false);
        private readonly Func<DateTime, bool> m_runAgeCleanup;
        private readonly Func<bool> m_runSizeCleanup;
        private readonly TimeSpan m_retryDelay;
        /// <summary>
        /// Null means no age cleanup is pending. Otherwise it holds the earliest requested cutoff,
        /// in UTC.
        /// </summary>
        private DateTime? m_pendingAgeCutoffUtc;
        private bool m_sizePending;
        private bool m_started;
        private bool m_stopping;
        private Thread m_worker;

        internal StorageCleanupCoordinator(
            Func<DateTime, bool> runAgeCleanup,
            Func<bool> runSizeCleanup,
            TimeSpan retryDelay)
        {
            m_runAgeCleanup = runAgeCleanup ?? throw new ArgumentNullException(nameof(runAgeCleanup));
            m_runSizeCleanup = runSizeCleanup ?? throw new ArgumentNullException(nameof(runSizeCleanup));
            if (retryDelay < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(retryDelay));
            }

            m_retryDelay = retryDelay;
        }

        internal bool RequestAgeCleanup(DateTime cutoff)
        {
            // Normalizing before the lock lets cutoffs from different callers be compared in one
            // time base.
            var normalizedCutoff = NormalizeUtc(cutoff);
            lock (m_sync)
            {
                if (m_stopping)
                {
                    return false;
                }

                // Keeps the earliest cutoff: a request for 10:00 followed by one for 09:00 leaves
                // 09:00 pending.
                if (!m_pendingAgeCutoffUtc.HasValue || normalizedCutoff < m_pendingAgeCutoffUtc.Value)
                {
                    m_pendingAgeCutoffUtc = normalizedCutoff;
                }

                m_signal.Set();
                return true;
            }
        }

        internal bool RequestManualCleanup(DateTime cutoff)
        {
            // Because of the short-circuit, a rejected age request means no size request is
            // posted.
            return RequestAgeCleanup(cutoff) && RequestSizeCleanup();
        }

        internal bool RequestSizeCleanup()
        {
            lock (m_sync)
            {
                if (m_stopping)
                {
                    return false;
                }

                m_sizePending = true;
                m_signal.Set();
                return true;
            }
        }

        internal void Start()
        {
            lock (m_sync)
            {
                // Start runs only once, and it does nothing after Stop has run.
                if (m_started || m_stopping)
                {
                    return;
                }

                m_started = true;
                m_worker = new Thread(Run)
                {
                    IsBackground = true,
                    Name = "Storage cleanup coordinator"
                };
                m_worker.Start();
            }
        }

        internal void Stop()
        {
            Thread worker;
            lock (m_sync)
            {
                if (m_stopping)
                {
                    return;
                }

                m_stopping = true;
                worker = m_worker;
                // Wakes the worker from WaitOne so that it sees m_stopping and returns.
                m_signal.Set();
            }

            // The join is skipped when Stop runs on the worker thread itself, because joining
            // there would never return.
            if (worker != null && worker.IsAlive && !ReferenceEquals(worker, Thread.CurrentThread))
            {
                worker.Join();
            }

            // Requests made after this return false before they touch the event, because
            // m_stopping is already set under the lock.
            m_signal.Dispose();
        }

        private void Run()
        {
            bool ageFailed = false;
            while (true)
            {
                DateTime cutoff = default(DateTime);
                bool runAge = false;
                bool runSize = false;
                lock (m_sync)
                {
                    if (m_stopping)
                    {
                        return;
                    }

                    // Age cleanup runs first. The exception is when the previous age run failed
                    // and a size job is pending: then the size job gets a turn, so a failing age
                    // cleanup cannot keep blocking it.
                    if (m_pendingAgeCutoffUtc.HasValue && !(ageFailed && m_sizePending))
                    {
                        cutoff = m_pendingAgeCutoffUtc.Value;
                        m_pendingAgeCutoffUtc = null;
                        runAge = true;
                    }
                    else if (m_sizePending)
                    {
                        m_sizePending = false;
                        runSize = true;
                    }
                }

                if (!runAge && !runSize)
                {
                    // A Set that arrived while a job was running stays latched, so this wait
                    // returns at once and the state is checked again.
                    m_signal.WaitOne();
                    continue;
                }

                bool completed;
                try
                {
                    completed = runAge ? m_runAgeCleanup(cutoff) : m_runSizeCleanup();
                }
                catch
                {
                    completed = false;
                }

                // Only a failed age run sets this flag. A successful run, or any size run, clears
                // it.
                ageFailed = runAge && !completed;
                if (!completed)
                {
                    lock (m_sync)
                    {
                        if (m_stopping)
                        {
                            return;
                        }

                        if (runAge)
                        {
                            // Puts the failed cutoff back, merged with any request that arrived
                            // during the run, and keeps the earlier of the two.
                            if (!m_pendingAgeCutoffUtc.HasValue || cutoff < m_pendingAgeCutoffUtc.Value)
                            {
                                m_pendingAgeCutoffUtc = cutoff;
                            }
                        }
                        else
                        {
                            m_sizePending = true;
                        }
                    }

                    // A new request or Stop sets the event and ends this delay early. A zero delay
                    // retries at once.
                    m_signal.WaitOne(m_retryDelay);
                }
            }
        }

        private static DateTime NormalizeUtc(DateTime value)
        {
            // ToUniversalTime treats Unspecified values as local time.
            return value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        }
    }
}
