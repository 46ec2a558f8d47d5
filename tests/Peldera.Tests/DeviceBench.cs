/*
 * Sets up test plumbing for Peldera: a dispatcher thread on which the monitor is built and driven,
 * a dongle with its sensors, and proxies that record the calls the monitor and devices make. Tests
 * call Start, then Discovered or Open to find a sensor and attach the device recorder, then Ask to
 * send and wait for the answering callback. Do runs each action on the dispatcher and blocks until
 * it is done. The recorded calls are read from the test thread, so every read and write of the
 * list is locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Windows.Threading;
using Peldera.Session;
using Peldera.Stubs;
using Xunit;

namespace Peldera.Tests {
    /// <summary>
    /// Records every call made on the interface or observable type it stands for.
    /// </summary>
    class Calls : RealProxy {
        public readonly List<KeyValuePair<string, object[]>> list = new List<KeyValuePair<string, object[]>>();

        public Calls(Type type) : base(type) { }

        public T As<T>() { return (T)GetTransparentProxy(); }

        /// <summary>
        /// Equals and GetHashCode are answered by the proxy itself and not recorded; every other
        /// call is logged with its arguments and returns null.
        /// </summary>
        public override IMessage Invoke(IMessage msg) {
            var call = (IMethodCallMessage)msg;
            // Observers are compared when they are removed.
            if (call.MethodName == "Equals") return new ReturnMessage(ReferenceEquals(GetTransparentProxy(), call.InArgs[0]), null, 0, call.LogicalCallContext, call);
            if (call.MethodName == "GetHashCode") return new ReturnMessage(GetHashCode(), null, 0, call.LogicalCallContext, call);
            lock (list) list.Add(new KeyValuePair<string, object[]>(call.MethodName, call.InArgs));
            return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
        }

        /// <summary>
        /// Returns the argument arrays of all recorded calls with that name, in call order.
        /// </summary>
        public object[][] Of(string name) {
            lock (list) return list.Where(c => c.Key == name).Select(c => c.Value).ToArray();
        }

        /// <summary>
        /// arg indexes into the arguments of the most recent call; when no such call exists, the
        /// default of T is returned.
        /// </summary>
        public T Last<T>(string name, int arg = 1) {
            var calls = Of(name);
            return calls.Length == 0 ? default(T) : (T)calls.Last()[arg];
        }

        public string[] Names() {
            lock (list) return list.Select(c => c.Key).ToArray();
        }
    }

    /// <summary>
    /// The host of a monitor: a dispatcher thread that builds and runs Peldera, a stand-in dongle
    /// on its own port and the stand-in sensors in its range.
    /// </summary>
    sealed class DeviceBench : IDisposable {
        /// <summary>
        /// A counter shared by all benches, so each dongle gets its own name.
        /// </summary>
        static int _ports;

        public readonly StandInDongle dongle = new StandInDongle("STANDIN" + Interlocked.Increment(ref _ports));
        public readonly Calls monitorCalls = new Calls(typeof(IMonitorClient));
        public readonly Calls deviceCalls = new Calls(typeof(DeviceClientObservable));
        public readonly string cacheDirectory;
        /// <summary>
        /// Only a directory this bench made is deleted on Dispose; a directory passed in is left in
        /// place.
        /// </summary>
        readonly bool _ownsCache;
        public IMonitor monitor;
        readonly Dispatcher _dispatcher;
        // Mono's Dispatcher.Run shares one frame between all dispatchers, so each pushes its own.
        readonly DispatcherFrame _frame = new DispatcherFrame();

        public DeviceBench(string cacheDirectory = null, params StandInSensor[] sensors) {
            _ownsCache = cacheDirectory == null;
            this.cacheDirectory = cacheDirectory ?? NewCacheDirectory();
            foreach (var sensor in sensors) dongle.Add(sensor);
            var started = new ManualResetEvent(false);
            Dispatcher dispatcher = null;
            // The thread hands out its Dispatcher and signals before PushFrame, which runs the
            // loop until _frame.Continue is set to false in Dispose. The thread is a background
            // thread, so it does not keep the process alive.
            var thread = new Thread(() => { dispatcher = Dispatcher.CurrentDispatcher; started.Set(); Dispatcher.PushFrame(_frame); });
            thread.IsBackground = true;
            thread.Start();
            started.WaitOne();
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Runs on the dispatcher thread and waits (Mono's Dispatcher has BeginInvoke with a
        /// priority, not Invoke).
        /// </summary>
        public static string NewCacheDirectory() { return Path.Combine(Path.GetTempPath(), "peldera-" + Guid.NewGuid()); }

        /// <summary>
        /// Queues f at Normal priority and blocks for up to 10 seconds. An exception thrown on the
        /// dispatcher is caught there and rethrown here, wrapped with the original as its inner
        /// exception.
        /// </summary>
        public T Do<T>(Func<T> f) {
            T result = default(T);
            Exception exception = null;
            var done = new ManualResetEvent(false);
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => {
                try { result = f(); } catch (Exception e) { exception = e; }
                done.Set();
            }));
            Assert.True(done.WaitOne(10000), "dispatcher is stuck");
            if (exception != null) throw new Exception("on the dispatcher", exception);
            return result;
        }

        public void Do(Action a) { Do(() => { a(); return 0; }); }

        /// <summary>
        /// The condition is evaluated on the dispatcher every 10 ms, until it holds or timeout
        /// milliseconds pass.
        /// </summary>
        public void Until(Func<bool> condition, int timeout = 5000) {
            var end = DateTime.Now.AddMilliseconds(timeout);
            while (!Do(condition)) {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(10);
            }
        }

        public void Start(bool plug = true) {
            if (plug) dongle.Plug();
            Do(() => {
                monitor = Factory.newMonitor();
                // The recorder is set as the client before Start, so callbacks raised during
                // start-up are recorded.
                monitor.client = monitorCalls.As<IMonitorClient>();
                monitor.cacheDirectory = cacheDirectory;
                monitor.Start();
            });
        }

        public IDevice Discovered(StandInSensor sensor) {
            // Argument 1 of MonitorDiscoveredDevice is the device; a trailing '*' on its
            // peripheral name is ignored when matching the sensor.
            Until(() => monitorCalls.Of("MonitorDiscoveredDevice").Any(c => ((IDevice)c[1]).peripheral.name.TrimEnd('*') == sensor.Name));
            var device = (IDevice)monitorCalls.Of("MonitorDiscoveredDevice").Select(c => c[1]).First(d => ((IDevice)d).peripheral.name.TrimEnd('*') == sensor.Name);
            Do(() => device.observable.AddObserver(deviceCalls.As<IDeviceClient>()));
            return device;
        }

        public IDevice Open(StandInSensor sensor) {
            var device = Discovered(sensor);
            Do(() => device.Open());
            Until(() => device.state == DeviceState.Open);
            return device;
        }

        /// <summary>
        /// Sends through the device on the dispatcher and waits for the callback it answers with.
        /// </summary>
        public T Ask<T>(IDevice device, Action<IDevice> tx, string callback, int arg = 1) {
            // Counting first means only a callback that arrives after this send satisfies the
            // wait.
            int count = deviceCalls.Of(callback).Length;
            Do(() => tx(device));
            Until(() => deviceCalls.Of(callback).Length > count);
            return deviceCalls.Last<T>(callback, arg);
        }

        public void Dispose() {
            try {
                // If stopping the monitor throws, the finally block still releases the dongle, the
                // cache and the dispatcher thread.
                Do(() => { if (monitor != null) { monitor.Stop(); monitor.Dispose(); } });
            } finally {
                dongle.Dispose();
                if (_ownsCache && Directory.Exists(cacheDirectory)) Directory.Delete(cacheDirectory, true);
                // Setting Continue to false ends the PushFrame loop started in the constructor, so
                // the dispatcher thread can exit.
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => _frame.Continue = false));
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => { }));
            }
        }
    }
}
