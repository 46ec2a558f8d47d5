/*
 * Tests the Executor's scheduling with a fake task that writes each lifecycle call into a shared
 * log, so each test can assert the exact order of start, suspend, resume and cancel calls. Tasks
 * are submitted with priorities, the test reports completion through Completed, and then it checks
 * the log, the task states or IsIdle.
 */
using System.Collections.Generic;
using Peldera.Session;
using Xunit;

namespace Peldera.Tests {
    public class ExecutorTests {
        /// <summary>
        /// Suspending writes nothing, so the log holds only Start, Suspend, Resume and Cancel
        /// calls; state is read back after the executor sets it.
        /// </summary>
        class Task : Executor.ITask {
            string _name;
            List<string> _log;
            public Task(string name, double priority, List<string> log) { _name = name; this.priority = priority; _log = log; }
            public double priority { get; set; }
            public uint order { get; set; }
            public Executor.TaskState state { get; set; }
            public void Start() { _log.Add(_name + " start"); }
            public void Suspending() { }
            public void Suspend() { _log.Add(_name + " suspend"); }
            public void Resume() { _log.Add(_name + " resume"); }
            public void Cancel() { _log.Add(_name + " cancel"); }
        }

        /// <summary>
        /// xUnit builds a new instance for each fact, so every test starts with an empty log and a
        /// new executor.
        /// </summary>
        List<string> log = new List<string>();
        Executor executor = new Executor();

        [Fact]
        public void RunsPendingTasksByPriority() {
            var first = new Task("first", 10, log);
            var low = new Task("low", 1, log);
            var high = new Task("high", 5, log);
            var peer = new Task("peer", 10, log);
            // The first task is submitted while nothing runs and starts at once; the other three
            // wait.
            executor.Submit(first);
            executor.Submit(low);
            executor.Submit(high);
            executor.Submit(peer);

            // Each completion starts the highest pending priority: peer (10) before high (5)
            // before low (1).
            executor.Completed(first);
            executor.Completed(peer);
            executor.Completed(high);
            executor.Completed(low);

            Assert.Equal(new[] { "first start", "peer start", "high start", "low start" }, log);
            Assert.True(executor.IsIdle());
        }

        [Fact]
        public void OutrankedTaskIsSuspendedThenResumed() {
            var background = new Task("background", 1, log);
            var hello = new Task("hello", 100, log);
            // Background starts because the executor is idle; hello (100) then outranks it, so
            // background is suspended before hello starts.
            executor.Submit(background);
            executor.Submit(hello);

            Assert.Same(hello, executor.CurrentTask);
            Assert.Equal(Executor.TaskState.Suspended, background.state);

            // Completing hello resumes background instead of starting it again, and its state goes
            // back to Ready.
            executor.Completed(hello);

            Assert.Equal(new[] { "background start", "background suspend", "hello start", "background resume" }, log);
            Assert.Equal(Executor.TaskState.Ready, background.state);
        }

        [Fact]
        public void CancelAllCancelsRunningAndPendingTasks() {
            var running = new Task("running", 10, log);
            var pending = new Task("pending", 1, log);
            executor.Submit(running);
            executor.Submit(pending);

            // The pending task is cancelled before the running one, and it never starts.
            executor.CancelAll();

            Assert.Equal(new[] { "running start", "pending cancel", "running cancel" }, log);
            Assert.True(executor.IsIdle());
        }
    }
}
