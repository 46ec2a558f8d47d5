using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Newtonsoft.Json.Linq;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Helpers;
using QuaveRia.Core.Impls;
using TalleRix.Core;
using TalleRix.DataModel.DataSource;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests
{
    /// <summary>
    /// Core's managers joined the way the WPF ViewModelLocator joins them, in a container of their
    /// own, over a fresh per-owner TalleRix store under a temporary application-data folder. The
    /// window-side services (dialog, application version) are the small doubles below. The kit
    /// cloud points at a closed local port. LBSensorManager is made without its constructor, which
    /// only starts the USB dongle watch that Mono cannot run; the store and the managers use
    /// neither.
    /// </summary>
    public class Program : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Owner = "owner-" + Guid.NewGuid().ToString("N") + "@example.com";
        public readonly SimpleIoc Ioc = new SimpleIoc();
        private readonly bool _storeOpened;

        static Program()
        {
            var type = typeof(LBSensorManager);
            var manager = FormatterServices.GetUninitializedObject(type);
            type.GetField("KitLogger", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, LogManager.GetLogger(type));
            type.GetField("DongleNotificationClient", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(manager, FormatterServices.GetUninitializedObject(type.GetNestedType("DongleNotification", BindingFlags.NonPublic)));
            type.GetField("sensorMgr", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, manager);
        }

        public Program(bool openStore = true)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            LBCloud.BaseAddress = "http://localhost:9/";
            HostSettings.ConnectivityProbeUrl = "http://localhost:9/";

            Ioc.Register<ISensorManager, TalleRixSensorManager>();
            Ioc.Register<IDialog, Dialog>();
            Ioc.Register<ICurrentUserManager, CurrentUserManager>();
            Ioc.Register<ICallbacksMonitor, DataSourceCallbacksMonitor>();
            Ioc.Register<IAppDownloader, S3AppDownloader>();
            Ioc.Register<IOrbsManager, OrbsManager>();
            Ioc.Register<IAnalytics, AnalyticsSegmentIo>();
            Ioc.Register<IThresholdManager, ThresholdManager>();
            Ioc.Register<IApplicationInformation, ApplicationInformation>();
            Ioc.Register<ICoachTextManager>(() => new CoachTextFromFile(GetCoachMessages()));
            Ioc.Register<ICoachManager, CoachManager>();
            Ioc.Register<IPostureAlertManager, PostureAlertManager>();
            Ioc.Register<ICoachVibrationsManager, CoachVibrationsManager>();
            Ioc.Register<IMyfitnesspalManager, MyfitnesspalManager>();

            _storeOpened = openStore;
            if (openStore)
            {
                Assert.Equal(TalleRix.Globals.LBConstants.StatusCodes.InitSuccess, Sensor.InitAsync(false).Result);
                Sensor.InitDataSource(Owner, "secret", "sensor-1");
            }
        }

        public T Get<T>() { return Ioc.GetInstance<T>(); }

        public ISensorManager Sensor { get { return Get<ISensorManager>(); } }

        public ICallbacksMonitor Monitor { get { return Get<ICallbacksMonitor>(); } }

        /// <summary>The WPF ViewModelLocator's reading of the coach texts, from this assembly.</summary>
        public static string GetCoachMessages()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaveRia.Wpf.Resources.CoachingOrbText.txt"))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>Acts as the sensor uploads them: local time, 5-minute slot, code, value.</summary>
        public static JObject Act(DateTime slot, string code, int pct)
        {
            var tlocal = (int)(slot - new DateTime(1970, 1, 1)).TotalSeconds;
            return JObject.FromObject(new { t = tlocal, tlocal = tlocal, delta = 300, act = code, pct = pct });
        }

        public void Ingest(params JObject[] acts)
        {
            bool? written = null;
            LBDataSource.Instance.InsertRawActs(new LinkedList<JObject>(acts), ok => written = ok);
            Until(() => written.HasValue);
            Assert.True(written.Value);
        }

        /// <summary>
        /// Waits until OrbsManager.Init's chain of month requests has gone back its 24 months and
        /// every answer is in.
        /// </summary>
        public void HistoryLoaded()
        {
            var months = typeof(OrbsManager).GetField("_historicalNumberMonthsLoaded", BindingFlags.NonPublic | BindingFlags.Instance);
            Until(() => (int)months.GetValue(Get<IOrbsManager>()) > 24 && Monitor.HaveAllCallbacksReturned, 30);
            Thread.Sleep(100);
        }

        public static void Until(Func<bool> condition, int seconds = 10, string what = "")
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out " + what);
                Thread.Sleep(20);
            }
        }

        /// <summary>Signs out as the program does and waits until the store is closed.</summary>
        public void Dispose()
        {
            if (_storeOpened)
            {
                if (!Monitor.IsTerminatedCalled)
                {
                    var terminated = false;
                    Sensor.ClientDataSourceTerminate(() => terminated = true);
                    Until(() => terminated, what: "terminate callback");
                }
                var dataSource = typeof(LBDataSource).GetField("dataSource", BindingFlags.NonPublic | BindingFlags.Static);
                Until(() => dataSource.GetValue(null) == null, what: "store closed");
            }
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    public class Dialog : IDialog
    {
        public readonly List<string> Shown = new List<string>();
        public bool Answer { get; set; }

        public void ShowMessage(string message) { Shown.Add(message); }
        public void ShowMessage(string message, string title) { Shown.Add(message); }
        public void ShowMessage(string message, string title, string message2) { Shown.Add(message); }
        public void ShowMessage(string message, string title, string message2, string message3) { Shown.Add(message); }
        public void ShowConfirm(string message, string title, Action<bool> callback) { Shown.Add(message); callback(Answer); }
        public void ShowConfirm(string message, string title, Action<bool> callback, string message2) { ShowConfirm(message, title, callback); }
        public void ShowConfirm(string message, string title, Action<bool> callback, string message2, string message3) { ShowConfirm(message, title, callback); }
    }

    public class ApplicationInformation : IApplicationInformation
    {
        public static Version Current = new Version(1, 9, 0, 0);

        public Version Version { get { return Current; } }
    }
}
