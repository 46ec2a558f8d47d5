/*
 * Counts callbacks that have not yet returned and reports when the count leaves or returns to
 * zero: AllCallbacksReturnedChanged gets false on the step from 0 to 1 and true on the step from 1
 * to 0. Once IsTerminatedCalled is true, increments log and throw. The lock is static, so all
 * instances share it, and the event is raised while the lock is held.
 */
using System;
using System.Reflection;
using QuaveRia.Core.Contracts;
using log4net;

namespace QuaveRia.Core.Impls
{
    public class DataSourceCallbacksMonitor : ICallbacksMonitor
    {
        #region Constants
        private static readonly object LockCounter = new object();
        #endregion Constants

        #region Private Members
        private readonly ILog _log;
        private int _counter;

        #endregion Private Members

        #region Events

        public event EventHandler<bool> AllCallbacksReturnedChanged;

        #endregion Events

        #region Init
        public DataSourceCallbacksMonitor()
        {
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _counter = 0;
        }
        #endregion Init

        #region ICallbacksMonitor Implementation

        public void IncrementCallbackCalls()
        {
            lock (LockCounter)
            {
                if (IsTerminatedCalled)
                {
                    _log.ErrorFormat("DataSourceCallbacksMonitor: IncrementCallbackCalls called but IsTerminatedCalled=True");
                    throw new Exception("IncrementCallbackCalls called but IsTerminatedCalled=True");
                }

                _counter++;
                if (_counter == 1 && AllCallbacksReturnedChanged != null)
                {
                    AllCallbacksReturnedChanged(this, false);
                }
            }
        }

        public void DecrementCallbackCalls()
        {
            lock (LockCounter)
            {
                // A decrement below zero logs, resets the counter to 0 and raises no event; e.g.
                // decrementing at 0 gives -1, which is logged and cleared.
                _counter--;
                if (_counter == 0 && AllCallbacksReturnedChanged != null)
                {
                    AllCallbacksReturnedChanged(this, true);
                }

                else if (_counter < 0)
                {
                    _log.ErrorFormat("DataSourceCallbacksMonitor: Counter < 0 ! (value{0})", _counter);
                    _counter = 0;
                }
            }
        }

        public bool IsTerminatedCalled { get; set; }

        /// <summary>
        /// Reads the counter without taking the lock.
        /// </summary>
        public bool HaveAllCallbacksReturned
        {
            get { return _counter == 0; }
        }
        #endregion ICallbacksMonitor Implementation
    }
}
