/*
 * Runs the update check and the link checks of the real managers against a CloudServer on a free
 * loopback port. The server serves the folders under a temporary directory as buckets. xUnit
 * builds a new instance for each test, so each test gets its own directory and server from the
 * constructor and loses both in Dispose. Each test builds a Program first and only then points
 * HostSettings at the server, because the Program constructor resets the connectivity probe URL.
 * The tests then drive the managers and wait on their callbacks or events.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Cloud;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Helpers;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// The update check and the MyFitnessPal link against the cloud stand-in, the settings
    /// pointing the hosts the code names at it.
    /// </summary>
    public class HostsTests : IDisposable
    {
        /// <summary>
        /// The folder under _buckets that the version listing reads; Upload puts its files here.
        /// </summary>
        private const string Bucket = "sample-binaries-bucket";
        /// <summary>
        /// A new Guid in the name keeps each test's files apart.
        /// </summary>
        private readonly string _buckets = Path.Combine(Path.GetTempPath(), "core-hosts-" + Guid.NewGuid().ToString("N"));
        private readonly CloudServer _hosts;

        public HostsTests()
        {
            Directory.CreateDirectory(Path.Combine(_buckets, Bucket));
            _hosts = new CloudServer(FreePort(), _buckets);
            _hosts.Start();
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused loopback port. The port is read from the
        /// bound endpoint, and the listener is stopped so the server can take the port.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// These settings are static, so this must run after new Program(), whose constructor sets
        /// ConnectivityProbeUrl to localhost port 9. The {0} in the link URLs is where the email
        /// goes.
        /// </summary>
        private void PointHostsAtStandIn()
        {
            HostSettings.ConnectivityProbeUrl = _hosts.BaseAddress + "/";
            HostSettings.MfpCheckLinkUrl = _hosts.BaseAddress + "/app/mfp/check_link/?email={0}";
            HostSettings.MfpRevokeUrl = _hosts.BaseAddress + "/app/mfp/revoke/?email={0}";
            HostSettings.S3Endpoint = _hosts.BaseAddress;
        }

        /// <summary>
        /// Adds an object to the bucket by writing a file named by its key.
        /// </summary>
        private void Upload(string key, string content)
        {
            File.WriteAllText(Path.Combine(_buckets, Bucket, key), content);
        }

        public void Dispose()
        {
            // The server is stopped before the directory it serves from is deleted.
            _hosts.Dispose();
            Directory.Delete(_buckets, true);
        }

        [Fact]
        public void ANewerVersionInTheBucketIsFoundAndDownloadedForInstall()
        {
            using (var program = new Program())
            {
                PointHostsAtStandIn();
                Upload("windows_lift_client_1.8.5", "old");
                Upload("windows_lift_client_1.9.0", "same");
                Upload("windows_lift_client_1.10.0", "newer setup");
                ApplicationInformation.Current = new Version(1, 9, 0, 0);
                var orbs = program.Get<IOrbsManager>();
                string installer = null;
                orbs.InstallNewApplication += (sender, path) => installer = path;

                // Init starts the version check; the newer file is downloaded and its local path
                // is handed to InstallNewApplication, which the content check below verifies.
                orbs.Init();

                Program.Until(() => installer != null);
                Assert.Equal("newer setup", File.ReadAllText(installer));
                File.Delete(installer);
                // Lets Init's chain of month requests finish before the program is disposed.
                program.HistoryLoaded();
                var downloader = program.Get<IAppDownloader>();
                // The newest key is 1.10.0, so 1.9.9 counts as outdated while an equal or higher
                // version counts as latest.
                Assert.False(downloader.IsLatestVersion(new Version(1, 9, 9)));
                Assert.True(downloader.IsLatestVersion(new Version(1, 10, 0)));
                Assert.True(downloader.IsLatestVersion(new Version(2, 0, 0)));
            }
        }

        [Fact]
        public void AFailedDownloadCallsBackWithoutAFileAndIsNotOfferedForInstall()
        {
            using (var program = new Program(openStore: false))
            {
                PointHostsAtStandIn();
                Upload("windows_lift_client_2.0.0", "setup");
                var downloader = program.Get<IAppDownloader>();
                // The listing still shows 2.0.0, so a download is attempted; deleting the file
                // afterwards makes the download itself fail.
                Assert.False(downloader.IsLatestVersion(new Version(1, 9, 0)));
                File.Delete(Path.Combine(_buckets, Bucket, "windows_lift_client_2.0.0"));

                var done = new ManualResetEvent(false);
                // The initial value is non-null, so the null asserted below can only come from the
                // callback.
                string path = "not called";
                downloader.DownloadLatestVersion(p => { path = p; done.Set(); });

                Assert.True(done.WaitOne(10000));
                Assert.Null(path);
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "QuaveRiaSetup.exe")));
            }

            using (var program = new Program())
            {
                PointHostsAtStandIn();
                var failing = new FailingDownloader();
                // The container entry is swapped for FailingDownloader before OrbsManager is
                // resolved, so the manager is built with it.
                program.Ioc.Unregister<IAppDownloader>();
                program.Ioc.Register<IAppDownloader>(() => failing);
                var orbs = program.Get<IOrbsManager>();
                var offered = false;
                orbs.InstallNewApplication += (sender, file) => offered = true;

                orbs.Init();

                Assert.True(failing.CalledBack.WaitOne(10000));
                Assert.False(offered);
                program.HistoryLoaded();
            }
        }

        /// <summary>
        /// Reports every version as outdated so that Init asks for a download, and answers that
        /// download at once with null.
        /// </summary>
        private class FailingDownloader : IAppDownloader
        {
            public readonly ManualResetEvent CalledBack = new ManualResetEvent(false);

            public bool IsLatestVersion(Version currentVersion) { return false; }

            public void DownloadLatestVersion(Action<string> appDownloadedCallback)
            {
                appDownloadedCallback(null);
                // The event is set only after the callback has returned, so when the test wakes,
                // the manager has already handled the null path.
                CalledBack.Set();
            }

            public void AbortDownload(object sender, EventArgs e) { }
        }

        [Fact]
        public void MyFitnessPalLinkIsCheckedAndRevoked()
        {
            using (var program = new Program(openStore: false))
            {
                PointHostsAtStandIn();
                // For linked to come back true, the '+' in this address has to survive the query
                // string, where an unescaped '+' reads as a space.
                _hosts.Link("runner+1@example.com");
                var mfp = program.Get<IMyfitnesspalManager>();
                bool? linked = null, other = null;
                var revoked = false;

                // Both checks are in flight at once; the wait below needs both answers.
                mfp.IsEmailConnectedToMfp("runner+1@example.com", value => linked = value);
                mfp.IsEmailConnectedToMfp("walker@example.com", value => other = value);
                Program.Until(() => linked.HasValue && other.HasValue);
                Assert.True(linked);
                Assert.False(other);

                mfp.DisconnectEmailToMfp("runner+1@example.com", () => revoked = true);
                Program.Until(() => revoked);
                Assert.False(_hosts.IsLinked("runner+1@example.com"));
                linked = null;
                mfp.IsEmailConnectedToMfp("runner+1@example.com", value => linked = value);
                Program.Until(() => linked.HasValue);
                Assert.False(linked);
            }
        }

        [Fact]
        public void OfflineTheLinkReadsAsNotLinked()
        {
            using (var program = new Program(openStore: false))
            {
                PointHostsAtStandIn();
                _hosts.Link("runner@example.com");
                // With the probe at localhost port 9, the manager is expected to see no connection
                // and answer at once, which is why linked is asserted without waiting.
                HostSettings.ConnectivityProbeUrl = "http://localhost:9/";
                bool? linked = null;
                program.Get<IMyfitnesspalManager>().IsEmailConnectedToMfp("runner@example.com", value => linked = value);
                Assert.False(linked);

                // Online, but with the link service out of reach, the answer still comes.
                PointHostsAtStandIn();
                HostSettings.MfpCheckLinkUrl = "http://localhost:9/?email={0}";
                linked = null;
                program.Get<IMyfitnesspalManager>().IsEmailConnectedToMfp("runner@example.com", value => linked = value);
                Program.Until(() => linked.HasValue);
                Assert.False(linked);
            }
        }
    }
}
