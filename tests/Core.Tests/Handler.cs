/*
 * Test data handler whose result callbacks, apart from the oldest-tlocal one, all go through
 * Answer. Arrived is set before the wait on Release, so a test can see that a request reached the
 * handler while its answer is still held. The monitor is decremented only after the data is
 * stored, so HaveAllCallbacksReturned turning true means Answers already holds the result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using QuaveRia.Core.Contracts;
using TalleRix.DataModel.ClientData;
using TalleRix.DataModel.Data;

namespace Core.Tests
{
    /// <summary>
    /// A data handler that, like the program's own, gives each answer back to the callbacks
    /// monitor; it holds its answer until released, so a request can be kept outstanding.
    /// </summary>
    public class HeldHandler : ILBClientDataHandler
    {
        private readonly ICallbacksMonitor _monitor;
        public readonly ManualResetEvent Release = new ManualResetEvent(false);
        public readonly List<object> Answers = new List<object>();
        public volatile bool Arrived;

        public HeldHandler(ICallbacksMonitor monitor, bool held = true)
        {
            _monitor = monitor;
            // An unheld handler answers at once because the event starts out set.
            if (!held) Release.Set();
        }

        private void Answer(object data)
        {
            Arrived = true;
            Release.WaitOne();
            lock (Answers) Answers.Add(data);
            _monitor.DecrementCallbackCalls();
        }

        public void onOldestTLocalResults(int id, DateTime tlocal) { }
        public void onHourlyDataResults(int id, LinkedList<LBAggregateData> data) { Answer(data); }
        public void onUptoLastFullHourlyDataResults(int id, LinkedList<LBAggregateData> data) { Answer(data); }
        public void onRangeDataResults(int id, LinkedList<LBAggregateData> data) { Answer(data); }
        public void onOrbDataResults(int id, LBAggregateData data, LBOrbType type) { Answer(data); }
        public void onGoalResults(int id, LBGoalData data, LBOrbType type) { Answer(data); }
        public void onGoalRangeResults(int id, LinkedList<LBGoalData> data) { Answer(data); }
    }
}
