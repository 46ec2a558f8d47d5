using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Peldera.Stubs;
using TalleRix.Core;
using TalleRix.DataModel.Core;
using Xunit;

namespace TalleRix.Tests
{
    /// <summary>
    /// Runs the sensor manager as the program does: built and called on a dispatcher thread (the
    /// app's UI thread, where Peldera runs too), behind the app-id check (Init without the cloud
    /// check), with the stand-in dongle plugged in and stand-in sensors in its range. The data go
    /// to a temporary application-data folder and the kit cloud points at a closed local port.
    /// </summary>
    public sealed class SensorRig : IDisposable
    {
        public const string Password = "secret";
        public static readonly StandInDongle Dongle = new StandInDongle("STANDIN-TALLERIX");
        static readonly Dispatcher ui = StartDispatcher();

        static SensorRig()
        {
            Dongle.Plug();
        }

        public readonly string Root = Path.Combine(Path.GetTempPath(), "tallerix-sensor-" + Guid.NewGuid().ToString("N"));
        public readonly string User = "user-" + Guid.NewGuid().ToString("N") + "@example.com";
        public readonly LBSensorManager Manager;
        public readonly BlockingCollection<LBSensor.LBConnectionResult> Results = new BlockingCollection<LBSensor.LBConnectionResult>();
        public readonly PostureSensor Sensor;

        public SensorRig()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            LBCloud.BaseAddress = "http://localhost:9/";
            Manager = Do(() => LBSensorManager.GetInstance());
            Manager.Init("LB0100-4", false).Wait();
            Manager.RegisterSensorAutoConnectHandler(result => Results.Add(result));
            Sensor = new PostureSensor("Sensor", 0x11);
            Dongle.Add(Sensor);
        }

        static Dispatcher StartDispatcher()
        {
            Dispatcher dispatcher = null;
            var started = new ManualResetEvent(false);
            var thread = new Thread(() => { dispatcher = Dispatcher.CurrentDispatcher; started.Set(); Dispatcher.Run(); });
            thread.IsBackground = true;
            thread.Start();
            started.WaitOne();
            return dispatcher;
        }

        /// <summary>
        /// Runs on the dispatcher thread and waits (Mono's Dispatcher has BeginInvoke with a
        /// priority, not Invoke).
        /// </summary>
        public static T Do<T>(Func<T> f)
        {
            T result = default(T);
            Exception exception = null;
            var done = new ManualResetEvent(false);
            ui.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                try { result = f(); } catch (Exception e) { exception = e; }
                done.Set();
            }));
            Assert.True(done.WaitOne(10000), "dispatcher is stuck");
            if (exception != null) throw new Exception("on the dispatcher", exception);
            return result;
        }

        public static void Do(Action a) { Do(() => { a(); return 0; }); }

        /// <summary>The sensor's hardware id, as Peldera names its address.</summary>
        public string HardwareId
        {
            get { return new Peldera.BgLib.Address { data = Sensor.Address }.ToString(); }
        }

        public LBSensor Current
        {
            get { return Manager.CurrentSensor; }
        }

        public static T Next<T>(BlockingCollection<T> queue, int timeout = 10000)
        {
            T item;
            Assert.True(queue.TryTake(out item, timeout), "timed out");
            return item;
        }

        public static void Until(Func<bool> condition, int timeout = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Onboarding: the user's credentials, listening, and a press of the sensor's button.
        /// </summary>
        public void Pair()
        {
            Manager.SetUserCredentials(User, Password);
            Do(() => Manager.StartListening());
            Assert.Equal(LBSensor.LBConnectionResult.Searching, Next(Results));
            Sensor.Pressed = true;
            Assert.Equal(LBSensor.LBConnectionResult.Discovered, Next(Results));
            Sensor.Pressed = false;
        }

        /// <summary>
        /// Returns the sensor's later states: the connect result comes before the Open state.
        /// </summary>
        public BlockingCollection<LBSensorProperties.State> Connect()
        {
            var states = new BlockingCollection<LBSensorProperties.State>();
            Manager.RegisterForDeviceStateNotifications(state => states.Add(state));
            Sensor.Owner = User;
            Pair();
            Assert.Equal(LBSensor.LBConnectionResult.OkConnected, Next(Results));
            while (Next(states) != LBSensorProperties.State.Open) { }
            return states;
        }

        /// <summary>
        /// Stops listening and drops the link and the data source, with no sensor left in range.
        /// </summary>
        public void Dispose()
        {
            LBSensor current = Manager.CurrentSensor;
            Do(() => Manager.Stop());
            Manager.UnregisterFromDeviceStateNotification();
            Manager.CurrentSensor = null;
            Dongle.Remove(Sensor);
            if (current != null && Manager.ClientDataSource != null)
            {
                LBActDatabase act = LBActDatabase.Instance;
                LBAggregateDatabase aggregate = LBAggregateDatabase.Instance;
                Manager.ClientDataSource.Terminate();
                Until(() => !act.Open && !aggregate.Open);
                Thread.Sleep(100);
            }
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>A disposed manager is not used again: the next rig builds a new one.</summary>
        public static void ForgetManager()
        {
            typeof(LBSensorManager).GetField("sensorMgr", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
