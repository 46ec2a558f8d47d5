/*
 * Holds one queued unit of work for LBDatabaseWorker: the task delegate, an optional callback that
 * receives the task's bool result, and the argument array passed to the task.
 */
using System;

namespace TalleRix.DataModel.Worker
{
    class LBDatabaseJob
    {
        private LBDatabaseTask task;
        private LBDatabaseTaskCallback callback;
        private Object[] args;

        private LBDatabaseJob()
        {
        }

        /// <summary>
        /// The constructor is the only place the fields are set; callback may be null.
        /// </summary>
        public LBDatabaseJob(LBDatabaseTask t, LBDatabaseTaskCallback c, params Object[] p)
        {
            this.task = t;
            this.callback = c;
            this.args = p;
        }

        public LBDatabaseTask Task
        {
            get { return this.task; }
        }

        public LBDatabaseTaskCallback TaskCallback
        {
            get { return this.callback; }
        }

        public Object[] Args
        {
            get { return this.args; }
        }
    }
}
