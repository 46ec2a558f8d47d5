using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Diagnostics;
using TalleRix.Globals;
using TalleRix.DataModel.Data;
using TalleRix.DataModel.Manager;

namespace TalleRix.DataModel.Worker
{
    /// <summary>
    /// Runs queued database jobs one at a time in FIFO order on a single thread. The thread is
    /// started when work arrives and ends once the queue is empty.
    /// </summary>
    class LBDatabaseWorker
    {
        private ConcurrentQueue<LBDatabaseJob> jobs;
        private Boolean accepting;
        private Thread worker;
        private String name;
        private Object instanceLock;
        private LBDatabaseWorkerCallback terminationFunc;
        private Int64 counter;

        private LBDatabaseWorker()
        {
        }

        public LBDatabaseWorker(String label, LBDatabaseWorkerCallback terminateCallback)
        {
            this.jobs = new ConcurrentQueue<LBDatabaseJob>();
            this.accepting = true;
            this.name = label;
            this.instanceLock = new Object();
            this.terminationFunc = terminateCallback;
        }

        public Boolean AddTask(LBDatabaseTask task, params object[] args)
        {
            return AddTaskWithResult(task, null, args);
        }

        /// <summary>
        /// Returns false once Terminate has been called; the job is then dropped and its callback
        /// is never run.
        /// </summary>
        public Boolean AddTaskWithResult(LBDatabaseTask task, LBDatabaseTaskCallback callback, params object[] args)
        {
            lock (instanceLock) // To really 100% ensure only one worker thread is made
            {
                if (this.accepting) // Because you can't unlock your lock if the tread has stopped
                {
                    jobs.Enqueue(new LBDatabaseJob(task, callback, args));

                    // A new thread starts only when none is running. The counter gives each thread
                    // a distinct name, such as "Act-DB-3".
                    if (worker == null || worker.IsAlive == false)
                    {
                        worker = new Thread(new ThreadStart(ExecuteJobs));
                        worker.Name = this.name + "-" + counter++;
                        worker.Start();
                    }

                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// After this no jobs are accepted. If no thread is running, the termination callback runs
        /// at once, on the caller's thread; otherwise ExecuteJobs runs it once the queue has
        /// drained.
        /// </summary>
        public void Terminate()
        {
            lock (instanceLock)
            {
                accepting = false;
                if (worker == null || worker.IsAlive == false)
                {
                    if (this.terminationFunc != null)
                    {
                        this.terminationFunc(true);
                    }
                }
            }
        }

        /// <summary>
        /// Runs until the queue is empty. A task that throws counts as failed: its callback gets
        /// false and the next job runs.
        /// </summary>
        private void ExecuteJobs()
        {
            LBDatabaseJob job = null;

            while (true)
            {
                // The queue is found empty and the thread let go under the lock that
                // AddTaskWithResult and Terminate take: a job queued meanwhile starts a new thread
                // instead of waiting for the next one, and the termination runs exactly once.
                lock (instanceLock)
                {
                    if (this.jobs.IsEmpty)
                    {
                        // The termination callback runs only after every queued job has run, so the
                        // database is still open for them.
                        if (!this.accepting && this.terminationFunc != null)
                        {
                            this.terminationFunc(true);
                        }
                        this.worker = null;
                        return;
                    }
                }
                if (this.jobs.TryDequeue(out job) == true)
                {
                    if (job.Task != null)
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        bool taskResult;
                        try
                        {
                            taskResult = job.Task(job.Args);
                        }
                        catch (Exception e)
                        {
                            log4net.LogManager.GetLogger(typeof(LBDatabaseWorker)).Error(e.Message, e);
                            taskResult = false;
                        }
                        if (job.TaskCallback != null)
                        {
                            job.TaskCallback(taskResult);
                        }
                        sw.Stop();
                    }
                }

                job = null;
            }
        }
    }
}
