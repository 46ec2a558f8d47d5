/*
 * Describes a monitor that reports discovered devices, press changes and connectivity errors to
 * one client, and exposes its manager and cache directory.
 */
using Peldera.Bluetooth;
using System;

namespace Peldera.Session {

    public interface IMonitorClient {
        void MonitorDiscoveredDevice(IMonitor monitor, IDevice device);
        void MonitorPressChange(IMonitor monitor, IDevice device);
        void MonitorConnectivityChange(IMonitor monitor, Error error);
    }

    public interface IMonitor : IDisposable {
        IMonitorClient client { get; set; }
        String cacheDirectory { get; set; }
        Error connectivityError { get; }
        IManager manager { get; }
        void Start(); // asynchronous
        void Stop(); // synchronous
    }

}
