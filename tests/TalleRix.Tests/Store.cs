using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Newtonsoft.Json.Linq;
using TalleRix.Core;
using TalleRix.DataModel.ClientData;
using TalleRix.DataModel.Core;
using TalleRix.DataModel.Data;
using TalleRix.DataModel.DataSource;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalleRix.Tests
{
    /// <summary>
    /// Opens a fresh per-owner store the way the program does (Init behind the app-id check, then
    /// InitDataSource) under a temporary application-data folder, and tears it down afterwards.
    /// The kit cloud address points at a closed port on this machine, so the cloud tasks the
    /// store starts fail at once without leaving it. The sensor manager is made without its
    /// constructor, which only starts the USB dongle watch (WMI, not served by Mono) and the
    /// network-change listener; the store jobs use neither.
    /// </summary>
    public class Store : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "tallerix-tests-" + Guid.NewGuid().ToString("N"));

        public readonly string Owner = "owner-" + Guid.NewGuid().ToString("N") + "@example.com";
        public readonly LBSensorManager Manager;
        private LBActDatabase actDB;
        private LBAggregateDatabase aggregateDB;

        public Store()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            LBCloud.BaseAddress = "http://localhost:9/";
            Manager = (LBSensorManager)FormatterServices.GetUninitializedObject(typeof(LBSensorManager));
            Manager.Init("LB0100-4", false).Wait();
            Manager.InitDataSource(Owner, "secret", "sensor-1");
            actDB = LBActDatabase.Instance;
            aggregateDB = LBAggregateDatabase.Instance;
        }

        public string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaveRia", "Storage", Owner); }
        }

        public LBClientDataSource Client
        {
            get { return Manager.ClientDataSource; }
        }

        public SQLiteConnection ActConnection
        {
            get { return actDB.DBConnection; }
        }

        public SQLiteConnection AggregateConnection
        {
            get { return aggregateDB.DBConnection; }
        }

        /// <summary>
        /// Terminates the data source and waits until both databases are closed, then a moment
        /// more for the terminator thread to drop the closed singletons.
        /// </summary>
        public void Close()
        {
            if (actDB == null)
            {
                return;
            }
            SQLiteConnection act = ActConnection, aggregate = AggregateConnection;
            Client.Terminate();
            Until(() => act.State == System.Data.ConnectionState.Closed && !actDB.Open
                && aggregate.State == System.Data.ConnectionState.Closed && !aggregateDB.Open);
            Thread.Sleep(100);
            actDB = null;
        }

        public void Dispose()
        {
            Close();
            Directory.Delete(Root, true);
        }

        public static void Until(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(20);
            }
        }

        public static JObject Act(int tlocal, string code, int pct)
        {
            return JObject.FromObject(new { t = tlocal - 3600, tlocal = tlocal, delta = 300, act = code, pct = pct });
        }

        /// <summary>Local 5-minute slot end on 2024-03-05, in tlocal seconds.</summary>
        public static int Slot(int hour, int minute)
        {
            return (int)(new DateTime(2024, 3, 5, hour, minute, 0, DateTimeKind.Utc) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public void Ingest(params JObject[] acts)
        {
            bool? written = null;
            LBDataSource.Instance.InsertRawActs(new LinkedList<JObject>(acts), ok => written = ok);
            Until(() => written.HasValue);
            Assert.True(written.Value);
        }

        public static long Count(SQLiteConnection connection, string sql)
        {
            return Convert.ToInt64(new SQLiteCommand(sql, connection).ExecuteScalar());
        }

        public static long CountInFile(string path, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + path + ";Read Only=True"))
            {
                connection.Open();
                return Convert.ToInt64(new SQLiteCommand(sql, connection).ExecuteScalar());
            }
        }
    }

    /// <summary>Collects the answers of LBClientDataSource requests by ticket.</summary>
    public class Answers : ILBClientDataHandler
    {
        private readonly Dictionary<int, object> results = new Dictionary<int, object>();

        public object this[int ticket]
        {
            get
            {
                Assert.NotEqual(LBClientDataSource.TicketError, ticket);
                object result = null;
                Store.Until(() => { lock (results) { return results.TryGetValue(ticket, out result); } });
                return result;
            }
        }

        private void Add(int id, object result)
        {
            lock (results) { results.Add(id, result); }
        }

        public void onOldestTLocalResults(int id, DateTime tlocal) { Add(id, tlocal); }
        public void onHourlyDataResults(int id, LinkedList<LBAggregateData> data) { Add(id, data); }
        public void onUptoLastFullHourlyDataResults(int id, LinkedList<LBAggregateData> data) { Add(id, data); }
        public void onRangeDataResults(int id, LinkedList<LBAggregateData> data) { Add(id, data); }
        public void onOrbDataResults(int id, LBAggregateData data, LBOrbType type) { Add(id, Tuple.Create(data, type)); }
        public void onGoalResults(int id, LBGoalData data, LBOrbType type) { Add(id, Tuple.Create(data, type)); }
        public void onGoalRangeResults(int id, LinkedList<LBGoalData> data) { Add(id, data); }
    }
}
