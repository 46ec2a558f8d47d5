/*
 * Runs LBSensorManager and its per-owner store against an in-process CloudServer. Each
 * CloudSession has its own config root, loopback server and newly created owner account. Open
 * starts the data source for that owner. Tests then add acts or cloud documents and poll through
 * Store.Until until the uploads, downloads or goal merges they expect have landed. Dispose stops
 * the server, winds down the data source and deletes the root, so each session starts with its own
 * server, owner and files.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Cloud;
using Newtonsoft.Json.Linq;
using TalleRix.Core;
using TalleRix.DataModel.Core;
using TalleRix.DataModel.DataSource;
using TalleRix.DataModel.Manager;
using TalleRix.Globals;
using Xunit;
using Codes = TalleRix.Globals.LBConstants.StatusCodes;

namespace TalleRix.Tests
{
    /// <summary>
    /// The program's sensor manager and per-owner store as Store opens them, but with the kit cloud
    /// being the stand-in, started on a free loopback port, where the owner's account is made
    /// before a test puts its cloud data in place and opens the store.
    /// </summary>
    public class CloudSession : IDisposable
    {
        public readonly CloudServer Server;
        /// <summary>
        /// Unique to each session. The constructor points XDG_CONFIG_HOME here and Dispose deletes
        /// it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "tallerix-cloud-" + Guid.NewGuid().ToString("N"));
        public readonly string Owner = "owner-" + Guid.NewGuid().ToString("N") + "@example.com";
        public readonly LBSensorManager Manager = SensorRig.Do(() => LBSensorManager.GetInstance());

        public CloudSession(string cloudPassword = "secret")
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            // Binding port 0 lets the system pick a free loopback port. The listener is stopped so
            // that CloudServer can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Server = new CloudServer(((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            Server.Start();
            LBCloud.BaseAddress = Server.BaseAddress;
            // Init runs without the app id check, which InitIsRefusedByTheAppIdCheck shows would
            // otherwise refuse it.
            Manager.Init("LB0100-4", false).Wait();
            // The account is made with cloudPassword, but Open always signs in with "secret", so
            // any other password makes the owner's own sign-in fail.
            Assert.Equal(Codes.eAccountCreated, Ask<Codes>(done => Cloud.CreateAccount(Owner, cloudPassword, c => done(c))));
        }

        public LBCloudManager Cloud
        {
            get { return Manager.CloudMgr; }
        }

        private bool opened;

        public void Open()
        {
            opened = true;
            Manager.InitDataSource(Owner, "secret", "sensor-1");
        }

        public void Ingest(params JObject[] acts)
        {
            bool? written = null;
            // Waits for the insert callback instead of returning at once, so the acts are in the
            // store before a test polls for their upload.
            LBDataSource.Instance.InsertRawActs(new LinkedList<JObject>(acts), ok => written = ok);
            Store.Until(() => written.HasValue);
            Assert.True(written.Value);
        }

        public string Param(string key)
        {
            return LBActDatabaseManager.Instance.FetchParameter(key);
        }

        public long Slots(string where = "1")
        {
            // With the default condition 1, every row of the aggregate table is counted.
            // SyncBringsActs passes a tlocal match instead.
            return Store.Count(LBAggregateDatabase.Instance.DBConnection, "select count(*) from aggregate where " + where);
        }

        /// <summary>The operating system's word that the network went down or came back.</summary>
        public void Network(bool up)
        {
            // Calls the manager's private InternetStateChanged handler directly, with
            // NetworkAvailabilityEventArgs built through its non-public constructor. The manager
            // reacts as it would to a real network change while the machine's network stays as it
            // is.
            typeof(LBSensorManager).GetMethod("InternetStateChanged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Manager, new[] { null,
                Activator.CreateInstance(typeof(NetworkAvailabilityEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { up }, null) });
        }

        /// <summary>
        /// Turns a callback call into a blocking one: the callback's argument becomes the task
        /// result, and no answer within ten seconds fails the test. A second callback would throw
        /// from SetResult.
        /// </summary>
        public static T Ask<T>(Action<Action<T>> call)
        {
            var answer = new TaskCompletionSource<T>();
            call(answer.SetResult);
            Assert.True(answer.Task.Wait(10000), "no answer");
            return answer.Task.Result;
        }

        /// <summary>
        /// Stops the cloud tasks and lets the replies under way land before the store is closed, so
        /// none of them writes into the store the next test opens.
        /// </summary>
        public void Dispose()
        {
            Server.Dispose();
            if (opened)
            {
                LBDataSource.Instance.HasInternet = false;
                Thread.Sleep(500);
                // The store instances are captured before Terminate, so the wait below checks the
                // very stores this session had open.
                LBActDatabase act = LBActDatabase.Instance;
                LBAggregateDatabase aggregate = LBAggregateDatabase.Instance;
                Manager.ClientDataSource.Terminate();
                FieldInfo current = typeof(LBDataSource).GetField("dataSource", BindingFlags.NonPublic | BindingFlags.Static);
                Store.Until(() => !act.Open && !aggregate.Open && current.GetValue(null) == null);
            }
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }
    }

    public class CloudTests
    {
        [Fact]
        public void InitIsRefusedByTheAppIdCheckAndSucceedsWithoutIt()
        {
            using (var session = new CloudSession())
            {
                // The same manager can be initialised again: with the app id check it fails,
                // without it it succeeds.
                Assert.Equal(Codes.InitFailure, session.Manager.Init("LB0100-4", true).Result);
                Assert.Equal(Codes.InitSuccess, session.Manager.Init("LB0100-4", false).Result);
            }
        }

        [Fact]
        public void ActsBeforeTheNewestSlotAreUploadedAndTheUploadMarkAdvances()
        {
            using (var session = new CloudSession())
            {
                session.Open();
                int slot = Store.Slot(10, 5);
                // The third act comes 300 seconds, one five-minute slot, after the other two, so
                // it lies in the newest slot and is held back. Only the first two go up, and the
                // mark stops at 2.
                session.Ingest(Store.Act(slot, "SG", 60), Store.Act(slot, "C_STEPS", 120), Store.Act(slot + 300, "SG", 40));

                // The upload writes the mark, then the time of the upload.
                Store.Until(() => session.Param(LBParamsDatabase.KeyLastUploadedActId) == "2" && session.Param(LBParamsDatabase.KeyLastSuccessfulUploadTime) != null);
                // Acts reach the server in insert order and carry the sensor id that was given to
                // Open.
                Assert.Equal(new[] { "SG", "C_STEPS" }, session.Server.ActsOf(session.Owner).Select(a => (string)a["act"]));
                Assert.Equal("sensor-1", (string)session.Server.ActsOf(session.Owner)[0]["sensor_id"]);
                Assert.NotNull(session.Param(LBParamsDatabase.KeyLastSuccessfulUploadTime));
            }
        }

        [Theory]
        [InlineData("secret", true)]
        [InlineData("other", false)]
        public void HistoryRecoveryFillsTheEmptyStoreAndReportsItsRealResult(string cloudPassword, bool complete)
        {
            using (var session = new CloudSession(cloudPassword))
            {
                // 600 slots of two acts take two pages of at most 1000 acts.
                int first = Store.Slot(0, 5);
                // Each pair shares one slot, and each slot starts 300 seconds after the previous
                // one: 1200 acts in all.
                session.Server.AddActs(session.Owner, Enumerable.Range(0, 600).SelectMany(i =>
                    new[] { Store.Act(first + 300 * i, "SG", 50), Store.Act(first + 300 * i, "W", 10) }), CloudServer.Now);
                bool? result = null;
                // Registered before Open, so the result cannot arrive before anyone listens.
                session.Manager.RegisterForDataRecoveryNotification(r => result = r);
                session.Open();

                Store.Until(() => result.HasValue);
                Assert.Equal(complete, result.Value);
                // With the matching password the 600 slots arrive as one aggregate row each, two
                // acts to a row. With the wrong one the store stays empty.
                Store.Until(() => session.Slots() == (complete ? 600 : 0));
            }
        }

        [Fact]
        public void SyncBringsActsAnotherSensorUploadedSinceTheLastUpload()
        {
            using (var session = new CloudSession())
            {
                session.Open();
                int slot = Store.Slot(9, 5);
                session.Ingest(Store.Act(slot, "SG", 60));
                // Waiting for the first upload makes the other sensor's act, stamped with
                // CloudServer.Now, newer than that upload.
                Store.Until(() => session.Param(LBParamsDatabase.KeyLastSuccessfulUploadTime) != null);
                // 600 seconds on, two slots after the local act, and tagged with another sensor's
                // id.
                var other = Store.Act(slot + 600, "SG", 30);
                other["sensor_id"] = "sensor-2";
                session.Server.AddActs(session.Owner, new[] { other }, CloudServer.Now);

                session.Manager.CurrentSensor = new LBSensor(session.Manager);
                // Going down and then up again starts the sync that must bring the other sensor's
                // act into the aggregate table.
                session.Network(false);
                session.Network(true);
                Store.Until(() => session.Slots("tlocal = " + (slot + 600)) == 1);
            }
        }

        [Fact]
        public void GoalsComeFromTheCloudAndLocalChangesGoBack()
        {
            using (var session = new CloudSession())
            {
                int day = Store.Slot(0, 0);
                // The cloud goals document is a JSON array. Each goal has the day's tlocal, a
                // change time t, posture seconds and steps.
                session.Server.StoreDocument(session.Owner + "#goals", "[{\"tlocal\":" + day + ",\"t\":" + (day + 60) + ",\"posture\":3600,\"steps\":5000}]");
                session.Open();
                Store.Until(() => session.Manager.ClientDataSource.RequestGoals().Any(g => g.StepsGoal == 5000 && g.GoodPostureSecondsGoal == 3600));
                // The pull is done once a sync time is recorded and no local goal is left marked
                // dirty.
                Store.Until(() => session.Param(LBParamsDatabase.KeyLastGoalSync) != null && session.Param(LBParamsDatabase.KeyDirtyLocalGoals) == "0");
                Thread.Sleep(200);

                session.Manager.ClientDataSource.UpdateCurrentGoals(7200, 8000);
                Store.Until(() => JArray.Parse(session.Server.Document(session.Owner + "#goals")).Any(g => (double)g["steps"] == 8000));
                var goals = JArray.Parse(session.Server.Document(session.Owner + "#goals"));
                // The local change arrives as a second goal after the cloud's 5000-step one,
                // keeping its 7200 posture seconds.
                Assert.Equal(new[] { 5000.0, 8000.0 }, goals.Select(g => (double)g["steps"]));
                Assert.Equal(7200, (double)goals[1]["posture"]);

                // Another device changes the older goal; today's local goal, newer than any in the
                // cloud, goes up with the merge.
                Store.Until(() => session.Param(LBParamsDatabase.KeyDirtyLocalGoals) == "0");
                int synced = int.Parse(session.Param(LBParamsDatabase.KeyLastGoalSync));
                // The recorded sync time is a whole number. Waiting until CloudServer.Now exceeds
                // it puts the other device's edit after that sync.
                Store.Until(() => CloudServer.Now > synced);
                session.Server.StoreDocument(session.Owner + "#goals", "[{\"tlocal\":" + day + ",\"t\":" + (day + 120) + ",\"posture\":3600,\"steps\":6000}]");
                session.Manager.ClientDataSource.UpdateCurrentGoals(7200, 9000);
                Store.Until(() => JArray.Parse(session.Server.Document(session.Owner + "#goals")).Any(g => (double)g["steps"] == 9000));
                // The 8000-step goal is gone: the newer local 9000 took its place, while the older
                // goal took the cloud's 6000.
                Assert.Equal(new[] { 6000.0, 9000.0 }, JArray.Parse(session.Server.Document(session.Owner + "#goals")).Select(g => (double)g["steps"]));
            }
        }

        [Fact]
        public void BothSidesEmptyGetTheDefaultGoals()
        {
            using (var session = new CloudSession())
            {
                session.Open();
                Store.Until(() => session.Server.Document(session.Owner + "#goals") != null);
                var goal = (JObject)JArray.Parse(session.Server.Document(session.Owner + "#goals")).Single();
                // With no goals on either side, the defaults of 14400 posture seconds and 10000
                // steps are written to the cloud as one goal and also show up locally.
                Assert.Equal(14400, (double)goal["posture"]);
                Assert.Equal(10000, (double)goal["steps"]);
                Assert.Equal(10000, session.Manager.ClientDataSource.RequestGoals().Single().StepsGoal);
            }
        }

        [Fact]
        public void CloudThresholdsReplaceTheBuiltInOnesWhateverTheCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German culture writes decimals with a comma. Setting it on this thread and as the
            // default for new threads means culture-dependent parsing of the cloud thresholds
            // would read them wrongly.
            CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var session = new CloudSession())
                {
                    LBSensorManager manager = session.Manager;
                    // Reaching 1800 steps shows the cloud values have replaced the built-in ones.
                    // The posture thresholds 0.35 and 0.65 then show the decimals were read
                    // correctly.
                    Store.Until(() => manager.DefaultStepsUpperThreshold == 1800);
                    Assert.Equal(0.35, manager.DefaultPostureLowerThreshold);
                    Assert.Equal(0.65, manager.DefaultPostureUpperThreshold);
                    Assert.Equal(600, manager.DefaultStepsLowerThreshold);
                }
            }
            finally
            {
                // Null returns new threads to the system culture.
                CultureInfo.DefaultThreadCurrentCulture = null;
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AccountCalls()
        {
            using (var session = new CloudSession())
            {
                LBCloudManager cloud = session.Cloud;
                string user = session.Owner;
                Func<string, string, Codes> login = (u, p) => CloudSession.Ask<Codes>(done => cloud.CheckLogin(u, p, c => done(c)));

                Assert.Equal(Codes.eFileAlreadyExists, CloudSession.Ask<Codes>(done => cloud.CreateAccount(user, "secret", c => done(c))));
                // eable2lock is what a correct sign-in answers here. A wrong password and an
                // unknown address each get their own code.
                Assert.Equal(Codes.eable2lock, login(user, "secret"));
                Assert.Equal(Codes.eBadAccount, login(user, "wrong"));
                Assert.Equal(Codes.eNotFound, login("nobody@example.com", "secret"));
                Assert.Equal(Codes.ePasswordResetOK, CloudSession.Ask<Codes>(done => cloud.ResetPassword(user, null, c => done(c))));
                Assert.Equal(Codes.eEmailNotFoundFromWebservice, CloudSession.Ask<Codes>(done => cloud.ResetPassword("nobody@example.com", null, c => done(c))));
                Assert.Equal(Codes.eOK, CloudSession.Ask<Codes>(done => cloud.ChangePassword(user, "secret", "secret2", c => done(c))));
                Assert.Equal(Codes.eable2lock, login(user, "secret2"));

                var profile = new LBOwnerMetadata();
                profile.SetFname("Ada");
                profile.SetGender("F");
                profile.SetHeight(170);
                profile.SetWeight(60);
                profile.SetAge(40);
                Assert.Equal(Codes.SensorUploadUserMetadataSuccess, CloudSession.Ask<Codes>(done => cloud.UploadProfileMetadata(user, "secret2", null, profile, c => done(c))));
                var down = CloudSession.Ask<Tuple<Codes, LBOwnerMetadata>>(done => cloud.DownloadProfileMetadata(user, "secret2", null, (c, m) => done(Tuple.Create(c, m))));
                Assert.Equal(Codes.DownloadSucceeded, down.Item1);
                // Gender goes up as F and comes back in lower case.
                Assert.Equal(new object[] { user, "Ada", "f", 170.0, 60.0, 40 }, new object[] { down.Item2.GetOwner(), down.Item2.GetFname(), down.Item2.GetGender(), down.Item2.GetHeight(), down.Item2.GetWeight(), down.Item2.GetAge() });
                // For this female profile with weight 60, height 170 and age 40, the daily figure
                // is 600 + 1062.5 − 200 − 161 = 1301.5. Divided by 86400 seconds that is about
                // 0.0150637 per second, checked to 9 decimals.
                Assert.Equal((10 * 60 + 6.25 * 170 - 5 * 40 - 161) / 86400, cloud.getSMRInSec(), 9);
                // The old password no longer works after the change.
                Assert.Equal(Codes.OperationFailedInvalidLogin, CloudSession.Ask<Tuple<Codes, LBOwnerMetadata>>(done => cloud.DownloadProfileMetadata(user, "secret", null, (c, m) => done(Tuple.Create(c, m)))).Item1);

                byte[] image = Enumerable.Range(0, CloudServer.ImageSizeLimit).Select(i => (byte)i).ToArray();
                // A picture of exactly ImageSizeLimit bytes is accepted and one byte more is
                // refused. The accepted bytes come back unchanged.
                Assert.Equal(Codes.SensorUploadUserImageFailSizeTooLarge, CloudSession.Ask<Codes>(done => cloud.UploadUserImage(user, "secret2", image.Concat(new byte[1]).ToArray(), c => done(c))));
                Assert.Equal(Codes.SensorUploadUserImageSuccess, CloudSession.Ask<Codes>(done => cloud.UploadUserImage(user, "secret2", image, c => done(c))));
                var picture = CloudSession.Ask<Tuple<Codes, byte[]>>(done => cloud.DownloadUserImage(user, "secret2", (c, b) => done(Tuple.Create(c, b))));
                Assert.Equal(Codes.SensorDownloadUserImageSuccess, picture.Item1);
                Assert.Equal(image, picture.Item2);

                // The cloud manager outlives the test: leave it no profile to count resting calories from.
                Assert.Equal(Codes.SensorUploadUserMetadataSuccess, CloudSession.Ask<Codes>(done => cloud.UploadProfileMetadata(user, "secret2", null, new LBOwnerMetadata(), c => done(c))));
            }
        }

        [Fact]
        public void GoingOfflineAndBackRestartsTheCloudTasks()
        {
            using (var session = new CloudSession())
            {
                session.Open();
                session.Manager.CurrentSensor = new LBSensor(session.Manager);

                session.Network(false);
                // While offline, a sign-in check is answered with eDisconnected without reaching
                // the server.
                Assert.Equal(Codes.eDisconnected, CloudSession.Ask<Codes>(done => session.Cloud.CheckLogin(session.Owner, "secret", c => done(c))));
                int slot = Store.Slot(11, 5);
                session.Ingest(Store.Act(slot, "SG", 70));
                // For 1.5 seconds nothing may reach the server while offline.
                Thread.Sleep(1500);
                Assert.Empty(session.Server.ActsOf(session.Owner));

                session.Network(true);
                // Back online, the held act is uploaded without another Ingest.
                Store.Until(() => session.Server.ActsOf(session.Owner).Count == 1);
                Assert.Equal(Codes.eable2lock, CloudSession.Ask<Codes>(done => session.Cloud.CheckLogin(session.Owner, "secret", c => done(c))));
            }
        }
    }
}
