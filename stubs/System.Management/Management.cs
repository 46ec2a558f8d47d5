// Stand-in for WMI's System.Management, which Mono does not implement. An unsigned assembly of
// that name, loaded instead of the framework's on non-Windows builds. It holds only the members
// Peldera's Dongle calls: the Win32_SerialPort query lists the ports plugged in through
// Win32SerialPorts, and the __InstanceCreationEvent / __InstanceDeletionEvent watchers fire, on a
// thread of their own as WMI does, when one is plugged in or pulled out.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Management
{
    /// <summary>
    /// The serial ports this machine has, as WMI would list them; the stand-in dongles plug
    /// themselves in and pull themselves out here.
    /// </summary>
    public static class Win32SerialPorts
    {
        static readonly Dictionary<string, string> _pnpDeviceIdByDeviceId = new Dictionary<string, string>();
        static readonly List<ManagementEventWatcher> _started = new List<ManagementEventWatcher>();

        public static void Plug(string deviceId, string pnpDeviceId)
        {
            lock (_started) _pnpDeviceIdByDeviceId[deviceId] = pnpDeviceId;
            Fire("__InstanceCreationEvent");
        }

        public static void Pull(string deviceId)
        {
            lock (_started) _pnpDeviceIdByDeviceId.Remove(deviceId);
            Fire("__InstanceDeletionEvent");
        }

        internal static List<ManagementObject> List()
        {
            lock (_started)
                return _pnpDeviceIdByDeviceId.Select(p => new ManagementObject(new Dictionary<string, object>
                    { { "DeviceID", p.Key }, { "PNPDeviceID", p.Value }, { "Status", null }, { "LastErrorCode", null },
                      { "ErrorDescription", null }, { "ErrorCleared", null } })).ToList();
        }

        internal static void Started(ManagementEventWatcher watcher, bool started)
        {
            lock (_started) { _started.Remove(watcher); if (started) _started.Add(watcher); }
        }

        static void Fire(string eventClassName)
        {
            ManagementEventWatcher[] watchers;
            lock (_started) watchers = _started.Where(w => w._query.EventClassName == eventClassName).ToArray();
            foreach (var watcher in watchers)
                ThreadPool.QueueUserWorkItem(_ => watcher.Raise());
        }
    }

    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties) { _properties = properties; }

        public object this[string propertyName] { get { return _properties[propertyName]; } }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties) { }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { _objects = objects; }

        public IEnumerator GetEnumerator() { return _objects.GetEnumerator(); }
    }

    public class ManagementObjectSearcher
    {
        readonly string _query;

        public ManagementObjectSearcher(string scope, string queryString) { _query = queryString; }

        public ManagementObjectCollection Get()
        {
            // Only the serial port class exists on this machine.
            bool serialPorts = _query.EndsWith("Win32_SerialPort", StringComparison.OrdinalIgnoreCase);
            return new ManagementObjectCollection(serialPorts ? Win32SerialPorts.List() : new List<ManagementObject>());
        }
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) { Options = new ConnectionOptions(); }

        public ConnectionOptions Options { get; set; }
    }

    public class EventQuery
    {
    }

    public class WqlEventQuery : EventQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        internal readonly WqlEventQuery _query;

        public ManagementEventWatcher(ManagementScope scope, EventQuery query) { _query = (WqlEventQuery)query; }

        public event EventArrivedEventHandler EventArrived;

        public void Start() { Win32SerialPorts.Started(this, true); }

        public void Stop() { Win32SerialPorts.Started(this, false); }

        public void Dispose() { Stop(); }

        internal void Raise()
        {
            var handler = EventArrived;
            if (handler != null) handler(this, new EventArrivedEventArgs());
        }
    }
}
