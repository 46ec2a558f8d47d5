/*
 * Wraps a delegate as an executor task. Start runs the delegate against the given device
 * synchronously, then reports completion to that same device's executor. The suspending, suspend,
 * resume and cancel hooks are empty, so a started block always runs to its end, and a block that
 * has not started has nothing to undo. ToString returns the supplied description.
 */
using System;

namespace Peldera.Session {
    public class BlockTask : Executor.ITask {
        public double priority { get; set; }

        public uint order { get; set; }

        public Executor.TaskState state { get; set; }

        private IDevice _device;
        private string _description;
        private Action<IDevice> _block;

        public BlockTask(IDevice device, string description, Action<IDevice> block) {
            _device = device;
            _description = description;
            _block = block;
        }

        public override string ToString() {
            return _description;
        }

        public void Start() {
            // Completed is called even if the block throws, so the executor is told this
            // task finished.
            try {
                _block(_device);
            } finally {
                _device.executor.Completed(this);
            }
        }

        public void Suspending() {
        }

        public void Suspend() {
        }

        public void Resume() {
        }

        public void Cancel() {
        }
    }
}
