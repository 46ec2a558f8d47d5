using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Peldera.Bluetooth;
using Peldera.Session;
using Peldera.Stubs;
using Xunit;

namespace Peldera.Tests {
    /// <summary>
    /// Peldera's device jobs, started through the monitor, over the stand-in dongle and sensor.
    /// </summary>
    [Collection("stand-in dongle")]
    public class DeviceTests {
        [Fact]
        public void P1_DonglePluggedAndPulled() {
            using (var bench = new DeviceBench()) {
                var dongleCalls = new Calls(typeof(IDongleClient));
                var dongle = bench.Do(() => {
                    var d = Bluetooth.Factory.newDongle();
                    d.client = dongleCalls.As<IDongleClient>();
                    d.Start();
                    return d;
                });
                bench.Start(plug: false);
                Assert.NotEqual(ManagerState.PoweredOn, bench.Do(() => bench.monitor.manager.state));

                bench.dongle.Plug();
                bench.Until(() => bench.monitor.manager.state == ManagerState.PoweredOn);
                bench.Until(() => dongleCalls.Of("DongleFound").Length == 1);
                Assert.Equal(bench.dongle.PortName, dongleCalls.Last<string>("DongleFound", 0));

                bench.dongle.Pull();
                bench.Until(() => bench.monitor.manager.state == ManagerState.PoweredOff);
                bench.Until(() => dongleCalls.Of("DongleRemoved").Length == 1);
                bench.Do(() => dongle.Stop());
            }
        }

        [Fact]
        public void P2_ConnectivityStateAndErrorReachTheClient() {
            using (var bench = new DeviceBench()) {
                bench.Start();
                bench.Until(() => bench.monitorCalls.Of("MonitorConnectivityChange").Any(c => c[1] == null));
                Assert.Null(bench.Do(() => bench.monitor.connectivityError));

                bench.dongle.Pull();
                bench.Until(() => bench.monitor.connectivityError != null);
                var error = bench.monitorCalls.Last<Error>("MonitorConnectivityChange");
                Assert.Equal((int)ManagerState.PoweredOff, error.code);
                Assert.Contains("no Bluetooth dongle was found", error.localizedDescription);
            }
        }

        [Fact]
        public void P3_ScanDiscoversEachSensorOnceWithSignedRssiAndButtonPress() {
            var a = new StandInSensor("Peldera", 1) { Rssi = -61 };
            var b = new StandInSensor("Other", 2);
            using (var bench = new DeviceBench(null, a, b)) {
                bench.Start();
                var device = bench.Discovered(a);
                bench.Discovered(b);
                Thread.Sleep(200); // several more scan responses from each
                Assert.Equal(2, bench.monitorCalls.Of("MonitorDiscoveredDevice").Length);
                Assert.Equal(-61, bench.Do(() => device.rssi));
                Assert.Equal(new ushort[] { 75, 50 }, new[] { bench.dongle.ScanInterval, bench.dongle.ScanWindow });
                Assert.True(bench.dongle.ActiveScan);

                a.Pressed = true;
                bench.Until(() => device.buttonPressDate.Ticks != 0);
                Assert.Same(device, bench.monitorCalls.Last<IDevice>("MonitorPressChange"));
                a.Pressed = false;
                bench.Until(() => device.buttonPressDate.Ticks == 0);
            }
        }

        [Fact]
        public void P5_OpenRunsTheHelloHandshake() {
            var sensor = new StandInSensor("Peldera", 1);
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Open(sensor);
                Assert.Equal(new[] { DeviceState.Opening, DeviceState.Open }, bench.deviceCalls.Of("DeviceStateChanged").Select(c => (DeviceState)c[1]).ToArray());
                bench.Do(() => {
                    Assert.Equal(1, device.version.major);
                    Assert.Equal(sensor.Capabilities, device.version.capabilities);
                    Assert.Equal("fedcba9876543210", device.hardwareId);
                    Assert.Equal(sensor.SoftId, device.softId);
                    Assert.Equal(3.9, device.batteryState.batteryVoltage, 2);
                    Assert.Equal(31.5, device.batteryState.temperature, 2);
                    Assert.Equal(1u, device.baseMetadata.revision);
                    Assert.Equal(1u, device.pluginMetadata.revision);
                    Assert.False(device.quiet);
                    Assert.False(device.baseOutOfDate);
                });
                Assert.InRange(sensor.RtcOffset.Value, -2, 2);
                Assert.Equal(7, sensor.Communication);
            }
        }
    }

    [CollectionDefinition("stand-in dongle", DisableParallelization = true)]
    public class StandInDongleCollection { }
}
