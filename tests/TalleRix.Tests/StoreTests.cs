/*
 * Integration tests for the TalleRix data layer, each run against a Store fixture disposed at the
 * end of the test. The fixture exposes a folder, SQLite connections to the act and aggregate
 * databases, an owner and a client. Ingested acts are stored in the act database and pivoted into
 * aggregate rows without blocking, so tests poll with Store.Until before they assert. Client reads
 * pass an Answers object, and the value each Request method returns is the index into Answers that
 * holds the result. The tests cover schema and parameters, duplicate acts, goals, aggregate
 * queries, atomic and failed batch writes, signing in again during teardown, and draining queued
 * writes on close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TalleRix.Core;
using TalleRix.DataModel.ClientData;
using TalleRix.DataModel.Core;
using TalleRix.DataModel.Data;
using TalleRix.DataModel.DataSource;
using TalleRix.DataModel.Manager;
using Xunit;

namespace TalleRix.Tests
{
    public class StoreTests
    {
        [Fact]
        public void InitDataSourceCreatesBothDatabasesWithSchemaAndParams()
        {
            using (var store = new Store())
            {
                Assert.True(File.Exists(Path.Combine(store.Folder, "TalleRix.ActStorage")));
                Assert.True(File.Exists(Path.Combine(store.Folder, "TalleRix.AggregateStorage")));
                // sqlite_master lists the schema, so a count of 4 means every named table exists.
                Assert.Equal(4, Store.Count(store.ActConnection, "select count(*) from sqlite_master where type='table' and name in ('act','diag','params','version')"));
                Assert.Equal(3, Store.Count(store.AggregateConnection, "select count(*) from sqlite_master where type='table' and name in ('aggregate','goals','version')"));
                // The parameters are written in the background, so the test waits for the sensor
                // id before reading it.
                Store.Until(() => LBActDatabaseManager.Instance.FetchParameter(LBParamsDatabase.KeyLastSeenSensorId) != null);
                Assert.Equal(store.Owner, LBActDatabaseManager.Instance.FetchParameter(LBParamsDatabase.KeyLastSeenOwner));
                // The expected id matches the "sensor-1" passed to InitDataSource in the sign-in
                // test.
                Assert.Equal("sensor-1", LBActDatabaseManager.Instance.FetchParameter(LBParamsDatabase.KeyLastSeenSensorId));
            }
        }

        [Fact]
        public void IngestedActsLandInActOnceAndArePivotedIntoAggregate()
        {
            using (var store = new Store())
            {
                // Slot gives a local time on 2024-03-05 at the given hour and minute, as the
                // oldest activity check later shows.
                int slot = Store.Slot(10, 5);
                store.Ingest(Store.Act(slot, "SG", 60), Store.Act(slot, "C_STEPS", 120), Store.Act(slot + 300, "SG", 40), Store.Act(slot + 600, "XX", 5));
                // This repeats the first act exactly, so the act count stays at 4 and does not
                // reach 5.
                store.Ingest(Store.Act(slot, "SG", 60));

                // Every new act is kept, but one whose code has no column makes no aggregate row.
                Assert.Equal(4, Store.Count(store.ActConnection, "select count(*) from act where sensorid = 'sensor-1'"));
                // Two rows are expected: SG and C_STEPS at slot merge into one row, slot + 300
                // makes the second, and XX makes none.
                Store.Until(() => Store.Count(store.AggregateConnection, "select count(*) from aggregate") == 2);
                // Count reads a single scalar here, so it also returns a column value: SG feeds
                // sit_good and C_STEPS feeds total_steps.
                Assert.Equal(60, Store.Count(store.AggregateConnection, "select sit_good from aggregate where tlocal = " + slot));
                Assert.Equal(120, Store.Count(store.AggregateConnection, "select total_steps from aggregate where tlocal = " + slot));
                Assert.Equal(40, Store.Count(store.AggregateConnection, "select sit_good from aggregate where tlocal = " + (slot + 300)));
            }
        }

        [Fact]
        public void GoalsWrittenAreReadBackWholeAndPerDay()
        {
            using (var store = new Store())
            {
                DateTime today = DateTime.Today, yesterday = today.AddDays(-1);
                // The arguments are the posture seconds goal and then the steps goal, as the
                // assertions below show.
                store.Client.UpdateCurrentGoals(7200, 8000);
                Store.Until(() => store.Client.RequestGoals().Any());
                LBGoal goal = store.Client.RequestGoals().Single();
                Assert.Equal(7200, goal.GoodPostureSecondsGoal);
                Assert.Equal(8000, goal.StepsGoal);
                Assert.Equal(today, goal.Date);

                var answers = new Answers();
                // Daily orb goal requests answer with a tuple of goal data and the orb type asked
                // for.
                var steps = (Tuple<LBGoalData, LBOrbType>)answers[store.Client.RequestDailyStepsOrbGoal(answers, today.Year, today.Month, today.Day)];
                var posture = (Tuple<LBGoalData, LBOrbType>)answers[store.Client.RequestDailyPostureOrbGoal(answers, today.Year, today.Month, today.Day)];
                var before = (Tuple<LBGoalData, LBOrbType>)answers[store.Client.RequestDailyStepsOrbGoal(answers, yesterday.Year, yesterday.Month, yesterday.Day)];
                Assert.Equal(LBOrbType.Steps, steps.Item2);
                Assert.Equal(8000, steps.Item1.StepsGoal);
                Assert.Equal(LBOrbType.GoodPostureTime, posture.Item2);
                Assert.Equal(7200, posture.Item1.GoodPostureSecondsGoal);
                // Yesterday has no goal written, and its steps goal comes back as 10000.
                Assert.Equal(10000, before.Item1.StepsGoal);
            }
        }

        [Fact]
        public void AggregateQueriesAnswerWithTheSumsIngested()
        {
            using (var store = new Store())
            {
                // Three slots: 10:05 and 10:10 share hour 10, and 14:05 is alone in hour 14.
                store.Ingest(
                    Store.Act(Store.Slot(10, 5), "SG", 50), Store.Act(Store.Slot(10, 5), "C_STEPS", 100),
                    Store.Act(Store.Slot(10, 5), "C_CALS", 10), Store.Act(Store.Slot(10, 5), "C_BGSEC", 1200),
                    Store.Act(Store.Slot(10, 10), "SG", 30), Store.Act(Store.Slot(10, 10), "C_STEPS", 50),
                    Store.Act(Store.Slot(10, 10), "C_CALS", 5), Store.Act(Store.Slot(10, 10), "C_BGSEC", 600),
                    Store.Act(Store.Slot(14, 5), "SG", 70), Store.Act(Store.Slot(14, 5), "C_STEPS", 200),
                    Store.Act(Store.Slot(14, 5), "C_CALS", 20), Store.Act(Store.Slot(14, 5), "C_BGSEC", 200));
                Store.Until(() => Store.Count(store.AggregateConnection, "select count(*) from aggregate") == 3);
                var client = store.Client;
                var answers = new Answers();

                // Hour 10 sums its two slots: steps 100 + 50 = 150, and posture time 1200 + 600 =
                // 1800 from C_BGSEC. Adjusted calories read 35 in both hours, the day's 10 + 5 +
                // 20.
                var hourly = ((LinkedList<LBAggregateData>)answers[client.RequestDailyHourlyData(answers, 2024, 3, 5)]).ToList();
                Assert.Equal(new[] { 150, 200 }, hourly.Select(h => h.TotalSteps));
                Assert.Equal(new[] { 1800, 200 }, hourly.Select(h => h.TotalGoodPostureTime));
                Assert.Equal(new[] { 2, 1 }, hourly.Select(h => h.NSlots));
                Assert.Equal(new[] { 35, 35 }, hourly.Select(h => h.TotalAdjustedCalories));

                // Up to hour 14 only hour 10 is complete, giving 150; with hour 0 no hour is
                // complete and the answer is null.
                var upto = (LinkedList<LBAggregateData>)answers[client.RequestDailyDataUptoLastFullHour(answers, 2024, 3, 5, 14)];
                Assert.Equal(150, upto.Single().TotalSteps);
                Assert.Null(answers[client.RequestDailyDataUptoLastFullHour(answers, 2024, 3, 5, 0)]);

                // One row covers the whole day: steps 150 + 200 = 350 and posture 1800 + 200 =
                // 2000.
                var day = ((LinkedList<LBAggregateData>)answers[client.RequestRangeData(answers, new DateTime(2024, 3, 5), new DateTime(2024, 3, 6))]).Single();
                Assert.Equal(350, day.TotalSteps);
                Assert.Equal(2000, day.TotalGoodPostureTime);
                Assert.Equal(1, day.TotalGoodPostureHours);
                Assert.Equal(35, day.TotalAdjustedCalories);

                var hourSteps = (Tuple<LBAggregateData, LBOrbType>)answers[client.RequestHourStepsOrbData(answers, 2024, 3, 5, 10)];
                var hourPosture = (Tuple<LBAggregateData, LBOrbType>)answers[client.RequestHourPostureOrbData(answers, 2024, 3, 5, 10)];
                var daySteps = (Tuple<LBAggregateData, LBOrbType>)answers[client.RequestDailyStepsOrbData(answers, 2024, 3, 5)];
                var dayPosture = (Tuple<LBAggregateData, LBOrbType>)answers[client.RequestDailyPostureOrbData(answers, 2024, 3, 5)];
                // The hour orb's TotalCalories is the raw sum for hour 10, 10 + 5 = 15.
                Assert.Equal(Tuple.Create(150, 15, LBOrbType.Steps), Tuple.Create(hourSteps.Item1.TotalSteps, hourSteps.Item1.TotalCalories, hourSteps.Item2));
                Assert.Equal(Tuple.Create(1800, LBOrbType.GoodPostureTime), Tuple.Create(hourPosture.Item1.TotalGoodPostureTime, hourPosture.Item2));
                Assert.Equal(350, daySteps.Item1.TotalSteps);
                Assert.Equal(2000, dayPosture.Item1.TotalGoodPostureTime);

                // The oldest act is the 10:05 slot, which fixes Slot(10, 5) as 2024-03-05 10:05.
                Assert.Equal(new DateTime(2024, 3, 5, 10, 5, 0), (DateTime)answers[client.RequestOldestActivityTime(answers)]);

                // A read while a batch of summaries is being written sees all of the batch or none.
                bool? written = null;
                // The rows sit 300 apart in the 3000 slots before Slot(0, 0), and the callback
                // sets written when the batch ends.
                LBAggregateDatabaseManager.Instance.InsertAggregateData(new LinkedList<LBAggregateData>(Enumerable.Range(1, 3000).Select(i =>
                    new LBAggregateData { [LBAggregateDatabase.AggColumnTLocal] = Store.Slot(0, 0) - 300 * i })), ok => written = ok);
                var seen = new HashSet<int>();
                // The read repeats until the write reports, recording the total slot count seen
                // each time.
                while (!written.HasValue)
                {
                    // The range runs from the earliest inserted slot to just before Slot(0, 0), so
                    // it covers all 3000 rows.
                    seen.Add(LBAggregateDatabaseManager.Instance.FetchDailyAggregatedRows(Store.Slot(0, 0) - 300 * 3000, Store.Slot(0, 0) - 1, new[] { "total_steps" }).Sum(d => d.NSlots));
                }
                // Subset requires seen to lie within {0, 3000}; any partial count fails.
                Assert.Subset(new HashSet<int> { 0, 3000 }, seen);
            }
        }

        [Fact]
        public void AFailedWriteIsRolledBackAndLaterWritesStillLand()
        {
            using (var store = new Store())
            {
                // A derived total is no column of the aggregate table, so its insert fails.
                var bad = new LBAggregateData();
                bad[LBAggregateDatabase.AggColumnTimestamp] = Store.Slot(8, 5);
                bad.TotalAdjustedCalories = 1;
                bool? written = null;
                // The callback gets false once the failed insert is rolled back.
                LBAggregateDatabaseManager.Instance.InsertAggregateData(new LinkedList<LBAggregateData>(new[] { bad }), ok => written = ok);
                Store.Until(() => written.HasValue);
                Assert.False(written.Value);

                // A normal ingest after the failure still produces a row, so the failure leaves
                // the database writable.
                store.Ingest(Store.Act(Store.Slot(9, 5), "SG", 10));
                Store.Until(() => Store.Count(store.AggregateConnection, "select count(*) from aggregate") == 1);
                store.Close();
                // Reading the file after Close shows that the row was saved and that the failed
                // row left nothing.
                Assert.Equal(1, Store.CountInFile(Path.Combine(store.Folder, "TalleRix.AggregateStorage"), "select count(*) from aggregate"));
            }
        }

        [Fact]
        public void SigningInAgainWhileTheOldStoreDrainsKeepsTheNewStoreOpen()
        {
            using (var store = new Store())
            {
                // The old workers are held on the callbacks of their last jobs while the data
                // source is torn down and the owner signs in again.
                var held = new ManualResetEvent(false);
                LBActDatabaseManager oldAct = LBActDatabaseManager.Instance;
                LBAggregateDatabaseManager oldAggregate = LBAggregateDatabaseManager.Instance;
                // Both callbacks block on held, keeping the old workers busy on their last jobs.
                oldAct.UpsertParameter("held", "1", ok => held.WaitOne());
                oldAggregate.InsertDailyGoalData(Store.Slot(0, 0), 7200, 8000, ok => held.WaitOne());
                store.Client.Terminate();
                FieldInfo dataSource = typeof(LBDataSource).GetField("dataSource", BindingFlags.NonPublic | BindingFlags.Static);
                // Teardown is done when the private static dataSource field, read by reflection,
                // becomes null.
                Store.Until(() => dataSource.GetValue(null) == null);
                store.Manager.InitDataSource(store.Owner, "secret", "sensor-1");
                LBActDatabaseManager act = LBActDatabaseManager.Instance;
                LBAggregateDatabaseManager aggregate = LBAggregateDatabaseManager.Instance;

                // Releasing held lets the old workers finish; the wait below ends when their
                // worker fields clear.
                held.Set();
                FieldInfo actWorker = typeof(LBActDatabaseManager).GetField("actWorker", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo aggregateWorker = typeof(LBAggregateDatabaseManager).GetField("aggregateWorker", BindingFlags.NonPublic | BindingFlags.Instance);
                Store.Until(() => actWorker.GetValue(oldAct) == null && aggregateWorker.GetValue(oldAggregate) == null);

                // The old managers finishing neither replace nor close the new instances.
                Assert.Same(act, LBActDatabaseManager.Instance);
                Assert.Same(aggregate, LBAggregateDatabaseManager.Instance);
                store.Ingest(Store.Act(Store.Slot(9, 5), "SG", 10));
                Assert.Equal(store.Owner, act.FetchParameter(LBParamsDatabase.KeyLastSeenOwner));
                // One slot in the day range proves the new aggregate database took the ingest.
                Assert.Equal(1, aggregate.FetchDailyAggregatedRows(Store.Slot(0, 5), Store.Slot(23, 55), new[] { "sit_good" }).Single().NSlots);
            }
        }

        [Fact]
        public void TeardownRunsQueuedWritesThenClosesBothDatabases()
        {
            using (var store = new Store())
            {
                // The writes are queued directly with no callback, so nothing waits for them
                // before Close.
                LBDataSource.Instance.InsertRawActs(new LinkedList<Newtonsoft.Json.Linq.JObject>(new[] {
                    Store.Act(Store.Slot(9, 5), "SG", 10), Store.Act(Store.Slot(9, 10), "SG", 20) }), null);
                store.Close();

                // Both files hold two rows, so Close ran the queued act insert and its pivot
                // before closing.
                Assert.Equal(2, Store.CountInFile(Path.Combine(store.Folder, "TalleRix.ActStorage"), "select count(*) from act"));
                Assert.Equal(2, Store.CountInFile(Path.Combine(store.Folder, "TalleRix.AggregateStorage"), "select count(*) from aggregate"));
            }
        }
    }
}
