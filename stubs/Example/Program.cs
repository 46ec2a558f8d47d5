// The library's example: QuaveRia.Core's managers built as the WPF ViewModelLocator builds them and
// driven as the main window and its top menu drive them, against the stand-in dongle and sensor
// (stubs/Dongle) and the kit cloud stand-in (stubs/Cloud), both run inside this process. It makes
// the account in the cloud, connects to the sensor holding the records it is given, syncs them into
// the store and prints today's good posture hours and steps, the hourly feed and the battery.
// Usage: Example [RECORDS_FILE] (default: records.txt beside the program; see that file's format).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using Cloud;
using GalaSoft.MvvmLight.Ioc;
using Peldera.Stubs;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Helpers;
using QuaveRia.Core.Impls;
using QuaveRia.Core.Models;
using TalleRix.Core;
using TalleRix.Globals;

namespace Example
{
    public static class Program
    {
        const string Email = "example@example.com", Password = "secret";

        static Dispatcher _ui;

        public static int Main(string[] args)
        {
            var records = ReadRecords(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "records.txt"));

            // A fresh application-data folder (Mono's is XDG_CONFIG_HOME) holds this run's store.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "quaveria-example-" + Guid.NewGuid().ToString("N")));
            var cloud = new CloudServer(FreePort());
            cloud.Start();
            LBCloud.BaseAddress = cloud.BaseAddress + "/";
            // Core's own hosts are not started: its connectivity probe meets a closed local port, so
            // the app-update check stays off.
            HostSettings.ConnectivityProbeUrl = "http://127.0.0.1:" + FreePort() + "/";

            var sensor = new PostureSensor("QuaveRia sensor", 0x21) { Owner = Email, BatteryCharge = 0.72 };
            sensor.Records.AddRange(records);
            var dongle = new StandInDongle("STANDIN-EXAMPLE");
            dongle.Add(sensor);
            dongle.Plug();

            // The program's services, registered as ViewModelLocator registers them; the window
            // side (dialog, version) is the console's.
            SimpleIoc.Default.Register<ISensorManager, TalleRixSensorManager>();
            SimpleIoc.Default.Register<IDialog, ConsoleDialog>();
            SimpleIoc.Default.Register<ICurrentUserManager, CurrentUserManager>();
            SimpleIoc.Default.Register<ICallbacksMonitor, DataSourceCallbacksMonitor>();
            SimpleIoc.Default.Register<IAppDownloader, S3AppDownloader>();
            SimpleIoc.Default.Register<IOrbsManager, OrbsManager>();
            SimpleIoc.Default.Register<IAnalytics, AnalyticsSegmentIo>();
            SimpleIoc.Default.Register<IThresholdManager, ThresholdManager>();
            SimpleIoc.Default.Register<IApplicationInformation, ApplicationInformation>();

            // Peldera and the sensor manager live on the UI thread, as in the program.
            _ui = StartDispatcher();
            var sensorManager = Ui(() => SimpleIoc.Default.GetInstance<ISensorManager>());
            var orbsManager = Ui(() => SimpleIoc.Default.GetInstance<IOrbsManager>());
            var currentUserManager = SimpleIoc.Default.GetInstance<ICurrentUserManager>();
            var thresholdManager = SimpleIoc.Default.GetInstance<IThresholdManager>();

            Console.WriteLine("Init: " + sensorManager.InitAsync(false).Result);
            var created = new BlockingCollection<LBConstants.StatusCodes>();
            sensorManager.CreateAccountAsync(Email, Password, status => created.Add(status));
            Console.WriteLine("Kit cloud account: " + Next(created));

            // The user as onboarding stores it: credentials and the linked sensor's ids.
            var user = new CurrentUser
            {
                Email = Email,
                Password = Password,
                SensorId = BitConverter.ToString(sensor.HardwareId.Reverse().ToArray()).Replace("-", ""),
                HardwareId = new Peldera.BgLib.Address { data = sensor.Address }.ToString()
            };
            currentUserManager.SetCurrentUser(user);

            // MainWindowViewModel.InitSensorAsync, then its auto-connect.
            sensorManager.InitDataSource(user.Email, user.Password, user.SensorId);
            orbsManager.Init();
            sensorManager.RegisterForDataRecoveryNotification();
            var results = new BlockingCollection<LBSensor.LBConnectionResult>();
            Ui(() => sensorManager.AutoConnectToSensor(user.HardwareId, user.Email, user.Password, result => results.Add(result)));
            LBSensor.LBConnectionResult connection;
            while ((connection = Next(results)) == LBSensor.LBConnectionResult.Searching || connection == LBSensor.LBConnectionResult.Discovered) { }
            Console.WriteLine("Connection: " + connection);
            if (connection != LBSensor.LBConnectionResult.Success) return 1;

            // AutoConnectResponseDelegate on success, then the top menu's SensorConnected.
            sensorManager.RegisterForDataSyncProgressUpdate();
            sensorManager.SendOwnerMetadataToSensor(user.OwnerMetadata);
            sensorManager.RegisterForDataRecoveryNotification();
            thresholdManager.InitThresholds();
            orbsManager.RegisterSensor();
            var battery = new BlockingCollection<double>();
            sensorManager.GetBatteryState((charge, temperature, charging) => battery.Add(charge));
            sensorManager.IsSensorConnected = true;
            Until(() => sensorManager.IsDataSyncComplete && sensor.Records.Count == 0);
            Console.WriteLine("Synced {0} records", records.Count);

            var totals = new ConcurrentDictionary<SensorProperty, int>();
            orbsManager.SensorPropertyValueChanged += (sender, info) => totals[info.SensorProperty] = info.Value;
            orbsManager.StartTodayOrbs();
            Until(() => totals.ContainsKey(SensorProperty.TotalGoodPostureHours) && totals.ContainsKey(SensorProperty.TotalSteps));
            Console.WriteLine("Today: {0} good posture hours, {1} steps", totals[SensorProperty.TotalGoodPostureHours], totals[SensorProperty.TotalSteps]);

            var feeds = new BlockingCollection<SortedDictionary<int, Tuple<PostureLevelType, ActivityLevelType>>>();
            orbsManager.RequestDailyHourlyDataForCurrentOrbs(feed => feeds.Add(feed));
            Console.WriteLine("Hourly feed:");
            foreach (var hour in Next(feeds))
                Console.WriteLine("  {0:00}:00  posture {1,-10}  activity {2}", hour.Key, hour.Value.Item1, hour.Value.Item2);

            // The top menu's reading of the charge.
            Console.WriteLine("Battery: {0} %", (int)Math.Min(100 * Next(battery) + 0.5, 100));

            var terminated = new ManualResetEvent(false);
            sensorManager.ClientDataSourceTerminate(() => terminated.Set());
            terminated.WaitOne(10000);
            Ui(() => sensorManager.Stop());
            cloud.Dispose();
            return 0;
        }

        /// <summary>
        /// Each line: hours back from the current hour, slot length in seconds, activity code, value.
        /// </summary>
        static List<Dictionary<string, object>> ReadRecords(string path)
        {
            var hour = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour);
            return File.ReadAllLines(path).Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Select(f => PostureSensor.Record((long)(hour.AddHours(-int.Parse(f[0])) - new DateTime(1970, 1, 1)).TotalSeconds,
                    int.Parse(f[1]), f[2], int.Parse(f[3])))
                .ToList();
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Dispatcher StartDispatcher()
        {
            Dispatcher dispatcher = null;
            var started = new ManualResetEvent(false);
            new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => started.Set()));
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            started.WaitOne();
            return dispatcher;
        }

        static T Ui<T>(Func<T> f)
        {
            T result = default(T);
            Ui(() => { result = f(); });
            return result;
        }

        /// <summary>
        /// Runs on the UI thread and waits (Mono's WindowsBase can deadlock a cross-thread Invoke).
        /// </summary>
        static void Ui(Action a)
        {
            Exception error = null;
            var done = new ManualResetEvent(false);
            _ui.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                try { a(); } catch (Exception e) { error = e; }
                done.Set();
            }));
            done.WaitOne();
            if (error != null) throw error;
        }

        static T Next<T>(BlockingCollection<T> queue)
        {
            T item;
            if (!queue.TryTake(out item, 30000)) throw new TimeoutException();
            return item;
        }

        static void Until(Func<bool> condition)
        {
            var end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                Thread.Sleep(50);
            }
        }
    }

    class ConsoleDialog : IDialog
    {
        public void ShowMessage(string message) { Console.WriteLine(message); }
        public void ShowMessage(string message, string title) { Console.WriteLine(title + ": " + message); }
        public void ShowMessage(string message, string title, string message2) { ShowMessage(message + " " + message2, title); }
        public void ShowMessage(string message, string title, string message2, string message3) { ShowMessage(message + " " + message2 + " " + message3, title); }
        public void ShowConfirm(string message, string title, Action<bool> callback) { ShowMessage(message, title); callback(false); }
        public void ShowConfirm(string message, string title, Action<bool> callback, string message2) { ShowConfirm(message + " " + message2, title, callback); }
        public void ShowConfirm(string message, string title, Action<bool> callback, string message2, string message3) { ShowConfirm(message + " " + message2 + " " + message3, title, callback); }
    }

    class ApplicationInformation : IApplicationInformation
    {
        public Version Version { get { return typeof(Program).Assembly.GetName().Version; } }
    }
}
