using System;
using System.Collections.Generic;
using TalleRix.DataModel.Data;

namespace TalleRix.DataModel.ClientData
{
    /// <summary>
    /// Receives the answers to LBClientDataSource requests; each call carries the ticket that
    /// the request returned.
    /// </summary>
    public interface ILBClientDataHandler
    {
        void onOldestTLocalResults(int id, DateTime tlocal);
        void onHourlyDataResults(int id, LinkedList<LBAggregateData> data);
        void onUptoLastFullHourlyDataResults(int id, LinkedList<LBAggregateData> data);
        void onRangeDataResults(int id, LinkedList<LBAggregateData> data);
        void onOrbDataResults(int id, LBAggregateData data, LBOrbType type);
        void onGoalResults(int id, LBGoalData data, LBOrbType type);
        void onGoalRangeResults(int id, LinkedList<LBGoalData> data);
    }

    public enum LBOrbType
    {
        Steps,
        GoodPostureTime
    }
}
