/*
 * Runs one task at a time from a priority-sorted pending list and preempts the running task when a
 * higher-priority task is queued. Submit, Completed and the cancel paths each change the current
 * task or the pending list and then call Update, which suspends, starts or resumes tasks as
 * needed. Preemption moves a task from Ready through Suspending and Suspendable to Suspended,
 * after which it rejoins the pending list and later comes back through Start with Resume.
 * Listeners on the observable are notified at each step, and callers must report the end of the
 * running task through Completed so that the next task can start.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.Session
{
    public class Executor
    {
        /// <summary>
        /// Ready covers both a new task and a running one, and any other state makes Start treat
        /// the task as resumed rather than started.
        /// </summary>
        public enum TaskState
        {
            Ready,
            Suspending,
            Suspendable,
            Suspended
        }

        public interface ITask
        {
            double priority { get; set; }
            uint order { get; set; }
            TaskState state { get; set; }

            void Start();
            void Suspending(); // about to suspend
            void Suspend(); // suspended
            void Resume();

            void Cancel();
        }

        /// <summary>
        /// Gives empty default bodies for every IClient callback, so a listener overrides only the
        /// ones it needs; MarshalByRefObject lets instances be used by reference across application
        /// domains.
        /// </summary>
        public class ClientObservable : MarshalByRefObject, IClient
        {
            public virtual void ExecutorSubmitted(Executor executor, ITask task) { }
            public virtual void ExecutorStarting(Executor executor, ITask task) { }
            public virtual void ExecutorSuspending(Executor executor, ITask task) { }
            public virtual void ExecutorSuspended(Executor executor, ITask task) { }
            public virtual void ExecutorResuming(Executor executor, ITask task) { }
            public virtual void ExecutorCanceling(Executor executor, ITask task) { }
            public virtual void ExecutorCompleted(Executor executor, ITask task) { }
        }

        public interface IClient
        {
            void ExecutorSubmitted(Executor executor, ITask task);
            void ExecutorStarting(Executor executor, ITask task);
            void ExecutorSuspending(Executor executor, ITask task);
            void ExecutorSuspended(Executor executor, ITask task);
            void ExecutorResuming(Executor executor, ITask task);
            void ExecutorCanceling(Executor executor, ITask task);
            void ExecutorCompleted(Executor executor, ITask task);
        }

        public const string LoggingCategory = "ZOExecutor";

        /// <summary>
        /// Sorts higher priority first and, on equal priority, higher order first, so the most
        /// recent of equally ranked tasks runs first; for example, (priority 2, order 5) precedes
        /// (priority 1, order 9), which precedes (priority 1, order 3).
        /// </summary>
        private class TaskComparer : IComparer<ITask>
        {
            public const int OrderedAscending = -1;
            public const int OrderedSame = 0;
            public const int OrderedDescending = 1;

            public int Compare(ITask a, ITask b)
            {
                if (a.priority > b.priority)
                    return OrderedAscending;
                if (a.priority < b.priority)
                    return OrderedDescending;
                if (a.order > b.order)
                    return OrderedAscending;
                if (a.order < b.order)
                    return OrderedDescending;
                else
                    return OrderedSame;
            }
        }

        private Observable<IClient, ClientObservable> _observable;
        public Observable<IClient, ClientObservable> observable
        { get { return _observable; } }
        private ITask _currentTask;
        private List<ITask> _pendingTasks;
        private List<ITask> _finishedTasks;
        /// <summary>
        /// The last order number handed out by Submit, which TaskComparer uses as its tie-breaker.
        /// </summary>
        private uint _order;

        public ITask CurrentTask { get { return _currentTask; } }

        public Executor()
        {
            _observable = new Observable<IClient, ClientObservable>();
            _pendingTasks = new List<ITask>();
            _finishedTasks = new List<ITask>();
        }

        public bool IsIdle()
        {
            return _currentTask == null && _pendingTasks.Count() == 0;
        }

        /// <summary>
        /// A task that is not Ready was suspended earlier, so it is set back to Ready and resumed
        /// instead of being started again.
        /// </summary>
        private void Start(ITask task)
        {
            _currentTask = task;
            if (_currentTask.state != TaskState.Ready)
            {
                Logging.Debug(LoggingCategory, "executor resuming " + _currentTask,
                    "c:\\dev\\Peldera\\win-devicelib\\PelderaSession\\Executor.cs", 190);
                _currentTask.state = TaskState.Ready;
                _observable.GetNotifier().ExecutorResuming(this, _currentTask);
                _currentTask.Resume();
            }
            else
            {
                Logging.Debug(LoggingCategory, "executor starting " + _currentTask,
                    "c:\\dev\\Peldera\\win-devicelib\\PelderaSession\\Executor.cs", 198);
                _observable.GetNotifier().ExecutorStarting(this, _currentTask);
                _currentTask.Start();
            }
        }

        /// <summary>
        /// Marks the current task as safe to suspend and reruns Update, which then carries out the
        /// actual suspension.
        /// </summary>
        private void CurrentTaskIsNowSuspendable()
        {
            Logging.Debug(LoggingCategory, "executor suspendable " + _currentTask,
                "c:\\dev\\Peldera\\win-devicelib\\PelderaSession\\Executor.cs", 207);
            _currentTask.state = TaskState.Suspendable;
            Update();
        }

        private void SuspendingCurrentTask()
        {
            CurrentTaskIsNowSuspendable();
        }

        private void Update()
        {
            // While the task is still Suspending, scheduling waits, and Update does nothing until
            // the task reaches Suspendable.
            if (_currentTask != null && _currentTask.state == TaskState.Suspending)
                return;
            // Do we need to suspend the current task?
            if (_currentTask != null && _currentTask.state == TaskState.Suspendable)
            {
                Logging.Debug(LoggingCategory, "executor suspended " + _currentTask,
                    "c:\\dev\\Peldera\\win-devicelib\\PelderaSession\\Executor.cs", 227);
                _currentTask.state = TaskState.Suspended;
                _currentTask.Suspend();
                _observable.GetNotifier().ExecutorSuspended(this, _currentTask);
                // Move it to the head of the pending tasks to give it a chance to run.
                _pendingTasks.Insert(0, _currentTask);
                // Clearing the current task lets the branch below start the best pending task in
                // this same pass; the suspended task keeps its priority and order, so the sort
                // places it among the others.
                _currentTask = null;
            }
            // Nothing to do if there are no pending tasks.
            if (_pendingTasks.Count() == 0)
            {
                _order = 0; // New batch of tasks.
            }
            else
            {
                // Make sure the tasks are sorted according to priority.
                TaskComparer cmp = new TaskComparer();
                _pendingTasks.Sort(cmp);
                // See if we need to suspend the current task if its priority is lower
                // than the highet priority pending task.
                if (_currentTask != null)
                {
                    // Take a look at the highest priority pending task and see if the 
                    // current task needs to be suspended.
                    ITask highest = _pendingTasks.First();
                    // Only a higher priority outranks the current task; the order only breaks
                    // ties within the queue.
                    if (highest.priority > _currentTask.priority)
                    {
                        // Must suspend the current task.
                        Logging.Debug(LoggingCategory, 
                            "executor suspending " + _currentTask, 
                            "c:\\dev\\Peldera\\win-devicelib\\PelderaSession\\Executor.cs", 247);
                        _observable.GetNotifier().ExecutorSuspending(this, _currentTask);
                        _currentTask.state = TaskState.Suspending;
                        _currentTask.Suspending(); // Allow the task to clean up as necessary.
                        // This call is synchronous, so the state goes straight to Suspendable, and
                        // the nested Update suspends this task and starts the highest pending one
                        // before control returns here.
                        SuspendingCurrentTask(); // Let us know when it's done.                
                    }
                }
                else
                {
                    // With no current task, the first entry after sorting is removed before Start,
                    // so a task is never both current and pending.
                    ITask task = _pendingTasks.First();
                    _pendingTasks.RemoveAt(0);
                    Start(task); // Start it.
                }
            }
            Logging.Debug(LoggingCategory, string.Format("executor has {0} current tasks and {1} pending tasks",
                _currentTask == null ? 0 : 1,  _pendingTasks.Count()),
                "c:\\dev\\Peldera\\win-devicelib\\PelderaSession\\Executor.cs", 264);
        }

        /// <summary>
        /// Notifies listeners, numbers and queues the task, and then Update starts it at once if
        /// nothing is running, or preempts the current task if the new one has strictly higher
        /// priority; a task of equal priority waits.
        /// </summary>
        public void Submit(ITask task)
        {
            Logging.Debug(LoggingCategory, "executor submitted " + task, 
                "c:\\dev\\Peldera\\win-devicelib\\PelderaSession\\Executor.cs", 276);
            _observable.GetNotifier().ExecutorSubmitted(this, task);
            // The pre-increment gives the first task of a batch order 1.
            task.order = ++_order;
            _pendingTasks.Add(task);
            Update();
        }

        private void Flush()
        {
            _finishedTasks.Clear();
        }

        /// <summary>
        /// Records the task in _finishedTasks, and Flush empties that list straight away.
        /// </summary>
        private void Finish(ITask task)
        {
            _finishedTasks.Add(task);
            Flush();
        }

        /// <summary>
        /// Clears the current slot whatever task is passed in, and Update then starts the next
        /// pending task if there is one.
        /// </summary>
        public void Completed(ITask task)
        {
            Finish(task);
            _currentTask = null;
            Logging.Debug(LoggingCategory, "executor completed " + task,
                "c:\\dev\\Peldera\\win-devicelib\\PelderaSession\\Executor.cs", 305);
            _observable.GetNotifier().ExecutorCompleted(this, task);
            Update();
        }

        /// <summary>
        /// Handles a task that is current, pending or neither; for a task that is neither, only the
        /// notification is sent before Update runs.
        /// </summary>
        private void Cancel(ITask task)
        {
            Logging.Debug(LoggingCategory, "executor canceling " + task,
                "c:\\dev\\Peldera\\win-devicelib\\PelderaSession\\Executor.cs", 317);
            _observable.GetNotifier().ExecutorCanceling(this, task);
            if (task == _currentTask)
            {
                Finish(task);
                _currentTask = null;
                task.Cancel();
            }
            if (_pendingTasks.Contains(task))
            {
                Finish(task);
                _pendingTasks.Remove(task);
                task.Cancel();
            }
            Update();
        }

        public void CancelAll()
        {
            // Iterates over a copy because each Cancel removes from _pendingTasks, and the current
            // task is cancelled last, when no pending tasks remain, so its Update finds nothing to
            // start.
            foreach (ITask task in _pendingTasks.ToArray())
                Cancel(task);
            if (_currentTask != null)
                Cancel(_currentTask);
        }
    }
}
