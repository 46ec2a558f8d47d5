using System;
using System.Collections.Generic;
using System.IO;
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

        [Fact]
        public void P4_SecondStartSkipsGattDiscoveryAndStillNotifies() {
            var sensor = new StandInSensor("Peldera", 1);
            string cache;
            using (var first = new DeviceBench(null, sensor)) {
                first.Start();
                var device = first.Open(sensor);
                first.Do(() => device.Close());
                first.Until(() => device.state == DeviceState.Closed);
                cache = first.cacheDirectory;
            }
            Assert.True(File.Exists(Path.Combine(cache, "BluetoothServicesCache.txt")));
            using (var second = new DeviceBench(cache, sensor)) {
                second.Start();
                second.Open(sensor);
                Assert.DoesNotContain(new KeyValuePair<byte, byte>(4, 1), second.dongle.Commands); // read_by_group_type
            }
        }

        [Fact]
        public void P6_CloseAndDeviceDisconnectEndClosed() {
            var sensor = new StandInSensor("Peldera", 1);
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Open(sensor);
                Assert.Equal(DeviceState.Closing, bench.Do(() => { device.Close(); return device.state; }));
                bench.Until(() => device.state == DeviceState.Closed);
                Assert.False(sensor.IsConnected);
                Assert.Null(bench.Do(() => device.version));

                bench.Do(() => device.Open());
                bench.Until(() => device.state == DeviceState.Open);
                bench.Do(() => device.TxDisconnect());
                bench.Until(() => device.state == DeviceState.Closed);
                Assert.True(bench.Do(() => device.saidGoodbye));
            }
        }

        [Fact]
        public void P7_ReadPropertiesAnswersEachCallback() {
            var sensor = new StandInSensor("Peldera", 1) { SensingTime = 123456, Logging = 3, PluginInactive = 4, TouchInactive = 1 };
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Open(sensor);
                bench.Do(() => device.TxGetProperty(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 11, 13, 14, 15, 16, 17, 20, 21, 22, 23, 24 }));
                bench.Until(() => bench.deviceCalls.Of("DeviceLogging").Length == 1);
                var c = bench.deviceCalls;
                Assert.Equal(sensor.Minor, c.Last<Session.Version>("DeviceVersion").minor);
                Assert.True(c.Last<bool>("DeviceRtc", 2));
                Assert.InRange((c.Last<DateTime>("DeviceRtc") - DateTime.Now).TotalSeconds, -2, 2);
                Assert.False(c.Last<bool>("DeviceQuiet"));
                Assert.Equal(Epoch.ToDateTime(123456), c.Last<DateTime>("DeviceSensingTime"));
                Assert.Equal("fedcba9876543210", c.Last<string>("DeviceHardwareId"));
                Assert.True(c.Last<Dictionary<string, bool>>("DeviceCommunication")["active"]);
                Assert.Equal(0.8, c.Last<BatteryState>("DeviceBatteryState").batteryCharge, 3);
                Assert.Equal(31.5, c.Last<BatteryState>("DeviceBatteryStateV2").temperature, 2);
                Assert.Equal(new byte[] { 1, 2 }, c.Last<StorageState[]>("DeviceStorageStates").Select(x => x.type).ToArray());
                Assert.Equal(2, c.Last<UpdateMetadata[]>("DeviceUpdateMetadata").Length);
                Assert.Equal(1u, c.Last<UpdateMetadata[]>("DeviceUpdateMetadataV2")[1].revision);
                Assert.Equal(sensor.TouchSettings[3], c.Last<TouchSettings>("DeviceTouchSettings").buttonThreshold);
                Assert.Equal(AccelerometerRate.Hz25, c.Last<AccelerometerSettings>("DeviceAccelerometerSettings").rate);
                Assert.True(c.Last<Dictionary<string, bool>>("DevicePluginInactive")["low battery"]);
                Assert.True(c.Last<Dictionary<string, bool>>("DeviceTouchInactive")["user"]);
                Assert.Equal(sensor.SoftId, c.Last<byte[]>("DeviceSoftId"));
                Assert.Equal(3, c.Last<ModeSettings>("DeviceModeSettings").vibrateCycles);
                Assert.False(c.Last<bool>("DeviceDebugLock"));
                Assert.Equal(3u, c.Last<uint>("DeviceLogging"));
            }
        }

        [Fact]
        public void P8_SettingsWrittenAreReadBack() {
            var sensor = new StandInSensor("Peldera", 1);
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Open(sensor);
                var soft = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
                bench.Do(() => {
                    device.TxSetQuiet(true);
                    device.TxSetSensingTime(new DateTime(2026, 1, 2));
                    device.TxSetLoggingFlags(2);
                    device.TxSetAccelerometerSettings(new AccelerometerSettings { lowPower = true, rate = AccelerometerRate.Hz100, scale = AccelerometerScale.G8 });
                    device.TxSetTouchSettings(new TouchSettings { lowPower = 9, atiTarget = 8, buttonAtiBase = 7, buttonThreshold = 6, wearAtiBase = 5, wearThreshold = 4 });
                    device.TxSetPluginInactive(new Dictionary<string, bool> { { "mode", true } });
                    device.TxSetTouchInactive(new Dictionary<string, bool> { { "user", true }, { "low battery", true } });
                    device.TxSetDebugLock();
                    device.TxMint(soft);
                    device.active = false;
                    device.TxGetProperty(new byte[] { 3, 4, 24, 13, 11, 14, 15, 21, 16 });
                });
                bench.Until(() => bench.deviceCalls.Of("DeviceSoftId").Length == 2);
                var c = bench.deviceCalls;
                Assert.True(c.Last<bool>("DeviceQuiet"));
                Assert.Equal(new DateTime(2026, 1, 2), c.Last<DateTime>("DeviceSensingTime"));
                Assert.Equal(2u, c.Last<uint>("DeviceLogging"));
                Assert.Equal(AccelerometerScale.G8, c.Last<AccelerometerSettings>("DeviceAccelerometerSettings").scale);
                Assert.Equal(4, c.Last<TouchSettings>("DeviceTouchSettings").wearThreshold);
                Assert.True(c.Last<Dictionary<string, bool>>("DevicePluginInactive")["mode"]);
                Assert.True(c.Last<Dictionary<string, bool>>("DeviceTouchInactive")["low battery"]);
                Assert.True(c.Last<bool>("DeviceDebugLock"));
                Assert.Equal(soft, c.Last<byte[]>("DeviceSoftId"));
                Assert.False(c.Last<Dictionary<string, bool>>("DeviceCommunication")["active"]);
                Assert.Equal(3, sensor.Communication);
            }
        }
    }

    [CollectionDefinition("stand-in dongle", DisableParallelization = true)]
    public class StandInDongleCollection { }
}
