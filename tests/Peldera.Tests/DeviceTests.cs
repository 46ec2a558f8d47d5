/*
 * Exercises the Bluetooth and session layers end to end. Each test builds a DeviceBench,
 * optionally with StandInSensor objects, starts the monitor, opens devices and then waits with
 * Until for client callbacks or for sensor state. Most calls into monitor or device objects go
 * through bench.Do. Calls objects act as observers and record each callback with its arguments,
 * which tests read back with Of and Last. Two tests at the end skip the bench and drive a Device
 * or a Gateway directly, and all tests share one xUnit collection that runs with parallelization
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Peldera.BgLib;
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
        /// <summary>
        /// Dongle arrival and removal must both reach an IDongleClient and move the manager between
        /// PoweredOff and PoweredOn.
        /// </summary>
        [Fact]
        public void DonglePluggedAndPulled() {
            using (var bench = new DeviceBench()) {
                // Records each IDongleClient callback with its arguments, so the test can wait on
                // call counts and read the port name passed to DongleFound.
                var dongleCalls = new Calls(typeof(IDongleClient));
                // The dongle object is created, wired to the recorder and started inside bench.Do,
                // the same way it is stopped at the end.
                var dongle = bench.Do(() => {
                    var d = Bluetooth.Factory.newDongle();
                    // The client is set before Start, so a DongleFound raised during Start is
                    // still recorded.
                    d.client = dongleCalls.As<IDongleClient>();
                    d.Start();
                    return d;
                });
                // plug: false leaves the dongle out at start, so the Plug below is a live arrival
                // rather than one found during startup.
                bench.Start(plug: false);
                // With no dongle present, the manager must not yet report PoweredOn.
                Assert.NotEqual(ManagerState.PoweredOn, bench.Do(() => bench.monitor.manager.state));

                bench.dongle.Plug();
                bench.Until(() => bench.monitor.manager.state == ManagerState.PoweredOn);
                bench.Until(() => dongleCalls.Of("DongleFound").Length == 1);
                // Argument 0 of the last DongleFound call must be the port name the dongle was
                // plugged on.
                Assert.Equal(bench.dongle.PortName, dongleCalls.Last<string>("DongleFound", 0));

                bench.dongle.Pull();
                bench.Until(() => bench.monitor.manager.state == ManagerState.PoweredOff);
                bench.Until(() => dongleCalls.Of("DongleRemoved").Length == 1);
                // Stops the dongle object started at the top before the bench is disposed.
                bench.Do(() => dongle.Stop());
            }
        }

        /// <summary>
        /// The monitor's connectivity callback carries a null error while a dongle works, and an
        /// Error whose code is the manager state once the dongle is gone.
        /// </summary>
        [Fact]
        public void ConnectivityStateAndErrorReachTheClient() {
            using (var bench = new DeviceBench()) {
                bench.Start();
                // c[1] is the second recorded argument; a null there is a connectivity change
                // without an error.
                bench.Until(() => bench.monitorCalls.Of("MonitorConnectivityChange").Any(c => c[1] == null));
                Assert.Null(bench.Do(() => bench.monitor.connectivityError));

                bench.dongle.Pull();
                bench.Until(() => bench.monitor.connectivityError != null);
                var error = bench.monitorCalls.Last<Error>("MonitorConnectivityChange");
                // The error code is ManagerState.PoweredOff cast to int.
                Assert.Equal((int)ManagerState.PoweredOff, error.code);
                Assert.Contains("no Bluetooth dongle was found", error.localizedDescription);
            }
        }

        /// <summary>
        /// A serial port held open elsewhere must drive the manager to Unusable, and the reported
        /// error must advise a replug.
        /// </summary>
        [Fact]
        public void PortThatCannotBeOpenedLeavesTheManagerUnusable() {
            using (var bench = new DeviceBench()) {
                // Plugged before Start so that the port exists and can be taken below.
                bench.dongle.Plug();
                // The using block keeps the port open for the whole wait and releases it before
                // the bench is disposed.
                using (Serial.OpenPort(bench.dongle.PortName)) { // held by another program
                    // plug: false because the dongle is already plugged.
                    bench.Start(plug: false);
                    bench.Until(() => bench.monitor.manager.state == ManagerState.Unusable);
                    Assert.Contains("unplug and replug", bench.monitorCalls.Last<Error>("MonitorConnectivityChange").localizedDescription);
                }
            }
        }

        /// <summary>
        /// Discovery must report each sensor once however many scan responses arrive, keep RSSI
        /// negative, scan actively with the expected interval and window, and follow the sensor's
        /// button state.
        /// </summary>
        [Fact]
        public void ScanDiscoversEachSensorOnceWithSignedRssiAndButtonPress() {
            // Rssi -61 is checked later to show the value arrives signed; read as an unsigned byte
            // it would be 195.
            var a = new StandInSensor("Peldera", 1) { Rssi = -61 };
            var b = new StandInSensor("Other", 2);
            using (var bench = new DeviceBench(null, a, b)) {
                bench.Start();
                // Discovered returns the IDevice for a; b is only waited for.
                var device = bench.Discovered(a);
                bench.Discovered(b);
                // Lets repeated scan responses arrive, so the count below shows they are not
                // reported again.
                Thread.Sleep(200); // several more scan responses from each
                Assert.Equal(2, bench.monitorCalls.Of("MonitorDiscoveredDevice").Length);
                Assert.Equal(-61, bench.Do(() => device.rssi));
                // Interval and window are compared as the raw values the dongle was given.
                Assert.Equal(new ushort[] { 75, 50 }, new[] { bench.dongle.ScanInterval, bench.dongle.ScanWindow });
                Assert.True(bench.dongle.ActiveScan);

                a.Pressed = true;
                // A press sets buttonPressDate; a release returns it to the default DateTime,
                // whose Ticks is 0.
                bench.Until(() => device.buttonPressDate.Ticks != 0);
                // Assert.Same: the press callback passes the very device object that discovery
                // handed out.
                Assert.Same(device, bench.monitorCalls.Last<IDevice>("MonitorPressChange"));
                a.Pressed = false;
                bench.Until(() => device.buttonPressDate.Ticks == 0);
            }
        }

        /// <summary>
        /// Opening must pass through Opening to Open, fill in the device's version, identity,
        /// battery, metadata and flags from the sensor, and set the sensor's clock.
        /// </summary>
        [Fact]
        public void OpenRunsTheHelloHandshake() {
            var sensor = new StandInSensor("Peldera", 1);
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Open(sensor);
                // Exactly two state changes are recorded, so Open is reached without any closing
                // in between.
                Assert.Equal(new[] { DeviceState.Opening, DeviceState.Open }, bench.deviceCalls.Of("DeviceStateChanged").Select(c => (DeviceState)c[1]).ToArray());
                bench.Do(() => {
                    Assert.Equal(1, device.version.major);
                    Assert.Equal(sensor.Capabilities, device.version.capabilities);
                    Assert.Equal("fedcba9876543210", device.hardwareId);
                    Assert.Equal(sensor.SoftId, device.softId);
                    // Precision 2 rounds both sides to two decimals before comparing the
                    // floating-point battery values.
                    Assert.Equal(3.9, device.batteryState.batteryVoltage, 2);
                    Assert.Equal(31.5, device.batteryState.temperature, 2);
                    Assert.Equal(1u, device.baseMetadata.revision);
                    Assert.Equal(1u, device.pluginMetadata.revision);
                    Assert.False(device.quiet);
                    Assert.False(device.baseOutOfDate);
                });
                // The sensor's clock offset must be within -2..2 of the host's clock after the
                // open.
                Assert.InRange(sensor.RtcOffset.Value, -2, 2);
                Assert.Equal(7, sensor.Communication);
            }
        }

        /// <summary>
        /// GATT information cached on disk by one bench must let a later bench open the same sensor
        /// without service discovery.
        /// </summary>
        [Fact]
        public void SecondStartSkipsGattDiscoveryAndStillNotifies() {
            var sensor = new StandInSensor("Peldera", 1);
            // One directory is shared by both benches and deleted at the end.
            string cache = DeviceBench.NewCacheDirectory();
            using (var first = new DeviceBench(cache, sensor)) {
                first.Start();
                var device = first.Open(sensor);
                // The first bench is closed and disposed before the file is checked, so the cache
                // must be on disk by then.
                first.Do(() => device.Close());
                first.Until(() => device.state == DeviceState.Closed);
            }
            Assert.True(File.Exists(Path.Combine(cache, "BluetoothServicesCache.txt")));
            using (var second = new DeviceBench(cache, sensor)) {
                second.Start();
                second.Open(sensor);
                // Each dongle command is logged as a byte pair; the absence of this pair shows
                // that service discovery was skipped.
                Assert.DoesNotContain(new KeyValuePair<byte, byte>(4, 1), second.dongle.Commands); // read_by_group_type
            }
            Directory.Delete(cache, true);
        }

        /// <summary>
        /// Both a local Close and a disconnect from the device must end in Closed and clear what
        /// the open filled in.
        /// </summary>
        [Fact]
        public void CloseAndDeviceDisconnectEndClosed() {
            var sensor = new StandInSensor("Peldera", 1);
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Open(sensor);
                // Reading state in the same Do as Close shows that Close switches to Closing at
                // once.
                Assert.Equal(DeviceState.Closing, bench.Do(() => { device.Close(); return device.state; }));
                bench.Until(() => device.state == DeviceState.Closed);
                Assert.False(sensor.IsConnected);
                // version goes back to null once the device is closed, so version data is not kept
                // across opens.
                Assert.Null(bench.Do(() => device.version));

                // The same device object can be opened again after Closed.
                bench.Do(() => device.Open());
                bench.Until(() => device.state == DeviceState.Open);
                // After a TxDisconnect, the close must be marked with saidGoodbye.
                bench.Do(() => device.TxDisconnect());
                bench.Until(() => device.state == DeviceState.Closed);
                Assert.True(bench.Do(() => device.saidGoodbye));
            }
        }

        /// <summary>
        /// One batch of property ids must produce one callback per property, with the sensor's
        /// values decoded.
        /// </summary>
        [Fact]
        public void ReadPropertiesAnswersEachCallback() {
            // Values chosen so that each can be recognised in its callback: Logging 3 comes back
            // as 3, PluginInactive 4 as the "low battery" flag and TouchInactive 1 as the "user"
            // flag.
            var sensor = new StandInSensor("Peldera", 1) { SensingTime = 123456, Logging = 3, PluginInactive = 4, TouchInactive = 1 };
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Open(sensor);
                bench.Do(() => device.TxGetProperty(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 11, 13, 14, 15, 16, 17, 20, 21, 22, 23, 24 }));
                // Only DeviceLogging is awaited, so the other assertions rely on their callbacks
                // having arrived before it.
                bench.Until(() => bench.deviceCalls.Of("DeviceLogging").Length == 1);
                var c = bench.deviceCalls;
                Assert.Equal(sensor.Minor, c.Last<Session.Version>("DeviceVersion").minor);
                // Argument 2 of DeviceRtc must be true; argument 1 is the clock, expected within
                // two seconds of now.
                Assert.True(c.Last<bool>("DeviceRtc", 2));
                Assert.InRange((c.Last<DateTime>("DeviceRtc") - DateTime.Now).TotalSeconds, -2, 2);
                Assert.False(c.Last<bool>("DeviceQuiet"));
                // The raw sensing time 123456 must arrive as the DateTime that Epoch.ToDateTime
                // gives for it.
                Assert.Equal(Epoch.ToDateTime(123456), c.Last<DateTime>("DeviceSensingTime"));
                Assert.Equal("fedcba9876543210", c.Last<string>("DeviceHardwareId"));
                Assert.True(c.Last<Dictionary<string, bool>>("DeviceCommunication")["active"]);
                // Precision 3 compares the charge as a fraction rounded to three decimals.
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

        /// <summary>
        /// Values written through the setters must be the ones read back by a following property
        /// read.
        /// </summary>
        [Fact]
        public void SettingsWrittenAreReadBack() {
            var sensor = new StandInSensor("Peldera", 1);
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Open(sensor);
                // Thirty-two bytes, 1 through 32, recognisable when they return as the soft id.
                var soft = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
                // Writes and reads are issued in one Do, writes first; the reads return the
                // written values only if the sensor handles them in order.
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
                    // Clearing active changes the communication value the sensor holds; see the
                    // checks at the end.
                    device.active = false;
                    device.TxGetProperty(new byte[] { 3, 4, 24, 13, 11, 14, 15, 21, 16 });
                });
                // The wait ends on the second DeviceSoftId report.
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
                // After Open the sensor holds 7, as the handshake test shows; with active cleared
                // it holds 3, so active accounts for 4 of that value.
                Assert.Equal(3, sensor.Communication);
            }
        }

        /// <summary>
        /// Self tests, reset cause, an echo round trip and a radio test report must each reach
        /// their own callback.
        /// </summary>
        [Fact]
        public void SelfTestsResetCauseEchoAndRadioTest() {
            var sensor = new StandInSensor("Peldera", 1);
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Open(sensor);
                // Ask returns the value delivered by the named callback; the RTC and reset answers
                // from the same batch are then read from the recorder.
                var selfTest = bench.Ask<AccelerometerSelfTest>(device, d => d.TxGetProperty(new byte[] { 18, 19, 25 }), "DeviceAccelerometerSelfTest");
                // Raw readings are cast to int so that they compare exactly.
                Assert.Equal(new[] { 300, -300, 2648, 0, 0, 2048 }, new[] { selfTest.sx, selfTest.sy, selfTest.sz, selfTest.ax, selfTest.ay, selfTest.az }.Select(v => (int)v));
                Assert.Equal(32768u, bench.deviceCalls.Last<uint>("DeviceRTCSelfTest"));
                Assert.Equal(1u, bench.deviceCalls.Last<Reset>("DeviceReset").cause);
                // The echoed value must come back unchanged.
                Assert.Equal(0xdeadbeefu, bench.Ask<uint>(device, d => d.TxEcho(0xdeadbeef), "DeviceEcho"));
                // The test report is fetched as property 12 after the radio test command.
                var report = bench.Ask<BluetoothTestReport>(device, d => {
                    d.TxBluetoothTest(2.0, 128 | 39, 148 | 2);
                    d.TxGetProperty(new byte[] { 12 });
                }, "DeviceBluetoothTestReport");
                Assert.Equal(3200, report.packetCount);
            }
        }

        /// <summary>
        /// Motor, indicator, restart and storage-mode commands must reach the sensor with their
        /// arguments, and restart and storage mode both end the connection.
        /// </summary>
        [Fact]
        public void MotorLedRestartAndStorageModeReachTheDevice() {
            var sensor = new StandInSensor("Peldera", 1);
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Open(sensor);
                // The echo is sent last, so its reply comes after both commands and their recorded
                // values can be read.
                bench.Ask<uint>(device, d => {
                    d.TxMotorOn(1.5, 80, true);
                    d.TxIndicatorOn(2.0, Constants.LED_STYLE_BREATHE, 255, 128, 0, 500u);
                    d.TxEcho(1);
                }, "DeviceEcho");
                // The true flag is recorded as 1.
                Assert.Equal(new double[] { 1.5, 80, 1 }, sensor.LastMotor);
                // LED_STYLE_BREATHE is recorded as 2, and the final 500u as 500.
                Assert.Equal(new double[] { 2.0, 2, 255, 128, 0, 500 }, sensor.LastIndicator);

                // A restart closes the device, and the sensor records the mode it was given.
                bench.Do(() => device.TxRestart(RestartMode.Fault));
                bench.Until(() => device.state == DeviceState.Closed);
                Assert.Equal(RestartMode.Fault, sensor.LastRestart);

                // Reopened on the same device object before storage mode is tested.
                bench.Do(() => device.Open());
                bench.Until(() => device.state == DeviceState.Open);
                bench.Do(() => device.TxEnterStorageMode());
                bench.Until(() => device.state == DeviceState.Closed);
                Assert.True(sensor.StorageMode);
            }
        }

        /// <summary>
        /// Logged sensing and diagnostic records must upload, decode into callbacks and be cleared
        /// from the sensor once acknowledged.
        /// </summary>
        [Fact]
        public void LoggedPagesUploadAsSensingAndDiagnosticsAndAreAcknowledged() {
            var sensor = new StandInSensor("Peldera", 1);
            // Record i has time 800000000 + i, followed by i, -i and 2048, so record 19 has y -19
            // and time 800000019.
            for (short i = 0; i < 20; ++i) sensor.LogSensing(800000000 + i, i, (short)-i, 2048);
            // The first diagnostic record, which the checks below expect to decode as a reset with
            // cause 2.
            sensor.LogDiagnostic(800000000, 1, new byte[] { 0, 0, 0, 2, 0x2f, 0xaf, 0x08, 0x00 });
            // The second diagnostic payload holds a 16-bit float 3.5, which is exact in that
            // format, followed by a true flag.
            var battery = new Packet();
            battery.PutFloat16(3.5f);
            battery.PutBool(true);
            sensor.LogDiagnostic(800000001, 2, battery.data);
            using (var bench = new DeviceBench(null, sensor)) {
                // de-DE writes decimals with a comma, so a culture-dependent formatter on the
                // thread bench.Do runs on would print 3,5.
                bench.Do(() => Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE"));
                bench.Start();
                bench.Open(sensor);
                bench.Until(() => bench.deviceCalls.Of("DeviceDiagnostic").Length == 2);
                // The 20 sensing records arrive as two uploads, 18 and then 2.
                Assert.Equal(new[] { 18, 2 }, bench.deviceCalls.Of("DeviceSensingUpload").Select(c => ((Sensing[])c[1]).Length));
                var sensing = bench.deviceCalls.Of("DeviceSensing").Select(c => (Sensing)c[1]).ToArray();
                Assert.Equal(20, sensing.Length);
                Assert.Equal(-19, sensing[19].y);
                Assert.Equal(800000019, sensing[19].time, 3);
                var diagnostics = bench.deviceCalls.Of("DeviceDiagnostic").Select(c => ((Diagnostic)c[1]).json).ToArray();
                Assert.Contains("\"_type\": \"reset\"", diagnostics[0]);
                Assert.Contains("\"cause\":2", diagnostics[0]);
                // The decimal point stays a point whatever the culture.
                Assert.Contains("\"voltage\":3.5, \"charging\":true", diagnostics[1]);
                // Three pages are acknowledged in all, after which the sensor keeps no records.
                bench.Until(() => sensor.UploadedPages == 3);
                Assert.Empty(sensor.SensingRecords);
                Assert.Empty(sensor.DiagnosticRecords);
            }
        }

        /// <summary>
        /// A JSON command must get a parsed reply and reach the sensor exactly once.
        /// </summary>
        [Fact]
        public void JsonCommandGetsItsReply() {
            var sensor = new StandInSensor("Peldera", 1);
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Open(sensor);
                var json = bench.Ask<JsonMessage>(device, d => d.TxJson("GET_LIVE"), "DeviceJsonMessage");
                // The reply echoes the command in its CMD field.
                Assert.Equal("GET_LIVE", json.message["CMD"]);
                Assert.Contains("\"HWID\":\"fedcba9876543210\"", json.jsonString);
                Assert.Equal(new[] { "GET_LIVE" }, sensor.JsonCommands);
            }
        }

        /// <summary>
        /// Observer that commits an update as soon as it is ready, so the update runs to its end
        /// without further calls from the test.
        /// </summary>
        class CommitWhenReady : DeviceClientObservable {
            public override void DeviceUpdateReady(IDevice device) { device.SubmitUpdateCommit(); }
        }

        /// <summary>
        /// With base metadata at revision 0, open must transfer the image into sensor storage,
        /// commit it and close, and the sensor then reports revision 1.
        /// </summary>
        [Fact]
        public void OutOfDateFirmwareIsTransferredVerifiedAndCommitted() {
            var sensor = new StandInSensor("Peldera", 1);
            sensor.Metadatas[0].revision = 0;
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Discovered(sensor);
                var executorCalls = new Calls(typeof(Executor.ClientObservable));
                // Both observers are added in the same Do as Open, before any update event can
                // fire.
                bench.Do(() => {
                    device.observable.AddObserver(new CommitWhenReady()); // as LBSensor commits
                    device.executor.observable.AddObserver(executorCalls.As<Executor.IClient>());
                    device.Open();
                });
                bench.Until(() => bench.deviceCalls.Of("DeviceUpdateReady").Length == 1);
                // The image held by the device must match the start of sensor storage byte for
                // byte.
                var image = bench.Do(() => device.baseFirmware.data);
                Assert.Equal(image, sensor.Storage.Take(image.Length));

                bench.Until(() => device.state == DeviceState.Closed);
                // No ExecutorResuming means the finished transfer was not restarted after the
                // close.
                Assert.Empty(executorCalls.Of("ExecutorResuming")); // the finished transfer is not resumed
                // The sensor and the metadata callback both report revision 1 after the commit.
                Assert.Equal(1u, sensor.Metadatas[0].revision);
                Assert.Equal(1u, bench.deviceCalls.Last<UpdateMetadata[]>("DeviceUpdateMetadataV2")[0].revision);
            }
        }

        /// <summary>
        /// Once the device is open, RSSI polling must pick up a new value, and a radar pong must
        /// arrive after polling stops.
        /// </summary>
        [Fact]
        public void RssiAndRadarPongOnceOpen() {
            var sensor = new StandInSensor("Peldera", 1);
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Open(sensor);
                // Changed after the open, so -70 can only come from polling.
                sensor.Rssi = -70;
                bench.Do(() => device.StartRssi());
                bench.Until(() => device.rssi == -70);
                bench.Do(() => device.StopRssi());
                // _pong is read on Device itself, not through IDevice.
                bench.Until(() => ((Device)device)._pong != null, 7000);
                var pong = bench.Do(() => ((Device)device)._pong);
                Assert.Equal(1.0, pong.accelerationZ, 3);
                Assert.True(pong.isPluginActive);
                Assert.Equal(3.9, pong.batteryVoltage, 2);
            }
        }

        /// <summary>
        /// Sequential task that sends step 7 on Begin and again on Restart, and completes when the
        /// step reply comes back; the log shows which path ran.
        /// </summary>
        class EchoTask : SequentialTask {
            readonly List<string> _log;
            public EchoTask(IDevice device, List<string> log) : base(device) { _log = log; }
            protected override void Begin() { _log.Add("echo start"); TxStep(7); }
            protected override void Restart() { _log.Add("echo resume"); TxStep(7); }
            protected override void Step(byte step) { _log.Add("echo step " + step); Completed(); }
        }

        /// <summary>
        /// The executor's priority order, the restart of an interrupted sequential task and the
        /// survival of a throwing task all show in one log.
        /// </summary>
        [Fact]
        public void TasksRunInOrderThroughTheExecutor() {
            var sensor = new StandInSensor("Peldera", 1);
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Open(sensor);
                var log = new List<string>();
                bench.Do(() => {
                    // EchoTask goes first at default priority; tasks at priorities 5, -1 and -2
                    // follow.
                    device.executor.Submit(new EchoTask(device, log));
                    device.executor.Submit(new BlockTask(device, "block", d => log.Add("block")) { priority = 5 });
                    device.executor.Submit(new BlockTask(device, "failing", d => { log.Add("failing"); throw new InvalidOperationException(); }) { priority = -1 });
                    device.executor.Submit(new BlockTask(device, "after", d => log.Add("after")) { priority = -2 });
                });
                bench.Until(() => device.executor.IsIdle());
                // The higher-priority block runs while the echo waits for its step, so the echo is
                // restarted rather than continued; the throwing task does not stop the one after
                // it.
                Assert.Equal(new[] { "echo start", "block", "echo resume", "echo step 7", "failing", "after" }, log);
            }
        }

        /// <summary>
        /// A connect that times out and one refused while another is in progress must both end
        /// Closed, and a device closed mid-connect must open later.
        /// </summary>
        [Fact]
        public void RefusedAndTimedOutConnectsAreReportedAndClose() {
            var away = new StandInSensor("Away", 1);
            var near = new StandInSensor("Near", 2);
            using (var bench = new DeviceBench(null, away, near)) {
                bench.Start();
                var first = bench.Discovered(away);
                var second = bench.Discovered(near);
                // With away removed from the dongle, its connect never completes and must time
                // out.
                bench.dongle.Remove(away);
                bench.Do(() => {
                    ((Manager)bench.monitor.manager)._connectTimeout = TimeSpan.FromMilliseconds(300);
                    first.Open();
                    second.Open(); // refused: the dongle is still connecting the first
                });
                // The refused second device closes while the first is still Opening.
                bench.Until(() => second.state == DeviceState.Closed);
                Assert.Equal(DeviceState.Opening, bench.Do(() => first.state));
                bench.Until(() => first.state == DeviceState.Closed);
                // The timeout must send end_procedure to the dongle.
                Assert.Contains(new KeyValuePair<byte, byte>(6, 4), bench.dongle.Commands); // end_procedure
                bench.Do(() => { second.Open(); second.Close(); }); // closed before connect_direct is answered
                bench.Until(() => second.state == DeviceState.Closed);
                // With nothing pending, the same device now opens normally.
                bench.Do(() => second.Open());
                bench.Until(() => second.state == DeviceState.Open);
            }
        }

        /// <summary>
        /// After StopScan, sensors that appear later must not be reported.
        /// </summary>
        [Fact]
        public void StopScanEndsDiscovery() {
            var sensor = new StandInSensor("Peldera", 1);
            // No sensor at start, so any discovery could only come from the one added after
            // stopping.
            using (var bench = new DeviceBench(null)) {
                bench.Start();
                bench.Until(() => bench.dongle.IsDiscovering);
                bench.Do(() => bench.monitor.manager.StopScan());
                bench.Until(() => !bench.dongle.IsDiscovering);
                bench.dongle.Add(sensor);
                // Gives the sensor time to be seen had scanning continued.
                Thread.Sleep(200);
                Assert.Empty(bench.monitorCalls.Of("MonitorDiscoveredDevice"));
            }
        }

        /// <summary>
        /// A sensor whose characteristics carry 19 bytes must still open and answer an echo.
        /// </summary>
        [Fact]
        public void SensorWith19ByteCharacteristicsOpens() {
            var sensor = new StandInSensor("Peldera", 1, mtu19: true);
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Open(sensor);
                Assert.Equal(0x1234u, bench.Ask<uint>(device, d => d.TxEcho(0x1234), "DeviceEcho"));
            }
        }

        /// <summary>
        /// Built with ping: false, the sensor lacks a characteristic the open needs, so the device
        /// must go through Closing to Closed and drop the link.
        /// </summary>
        [Fact]
        public void SensorLackingACharacteristicIsClosed() {
            var sensor = new StandInSensor("Peldera", 1, ping: false);
            using (var bench = new DeviceBench(null, sensor)) {
                bench.Start();
                var device = bench.Discovered(sensor);
                bench.Do(() => device.Open());
                // Three state changes: Opening, then Closing and Closed, without reaching Open.
                bench.Until(() => bench.deviceCalls.Of("DeviceStateChanged").Length == 3);
                Assert.Equal(new[] { DeviceState.Opening, DeviceState.Closing, DeviceState.Closed }, bench.deviceCalls.Of("DeviceStateChanged").Select(c => (DeviceState)c[1]).ToArray());
                Assert.False(sensor.IsConnected);
            }
        }

        /// <summary>
        /// A stray Z byte before a complete frame must not cost the frame that follows it.
        /// </summary>
        [Fact]
        public void FrameRightAfterAStrayZIsKept() {
            var calls = new Calls(typeof(DeviceClientObservable));
            // Built without a bench: the device needs only a Monitor and a Peripheral with an
            // identifier.
            var device = new Device(new Session.Monitor(), new Peripheral { _identifier = "06:05:04:03:02:01" });
            device.observable.AddObserver(calls.As<IDeviceClient>());
            // Builds a complete echo reply frame carrying the value 5.
            var echo = new Packet();
            echo.Start(1);
            echo.PutUInt8(30);
            echo.PutUInt32(5);
            echo.Complete();
            device.BulkTransferSuccess(new[] { (byte)'Z' }.Concat(echo.data).ToArray());
            // Checked right after the call with no wait, so the callback must be raised within
            // BulkTransferSuccess.
            Assert.Equal(5u, calls.Last<uint>("DeviceEcho"));
        }

        /// <summary>
        /// ISerial that keeps the last buffer written and ignores error subscriptions.
        /// </summary>
        class Wire : ISerial {
            public byte[] written;
            public event EventHandler SerialErrorEventHandler { add { } remove { } }
            public void SerialWrite(byte[] data) { written = data; }
        }

        /// <summary>
        /// Negative sbyte and short arguments are packed as two's complement, and null or double
        /// arguments are refused.
        /// </summary>
        [Fact]
        public void GatewayPacksSignedArgumentsAndRefusesOthers() {
            var wire = new Wire();
            var gateway = new Gateway();
            // Only the serial side is given; the first argument is null.
            gateway.Initialize(null, wire);
            gateway.SendCommand(1, 2, (sbyte)-1, (short)-2);
            // After the four header bytes, sbyte -1 packs as 0xff and short -2 as 0xfe 0xff, low
            // byte first; the 3 in the header counts those three argument bytes.
            Assert.Equal(new byte[] { 0, 3, 1, 2, 0xff, 0xfe, 0xff }, wire.written);
            // The (object) cast passes one null argument rather than a null argument array.
            Assert.Throws<ArgumentException>(() => gateway.SendCommand(3, 0, (object)null));
            Assert.Throws<ArgumentException>(() => gateway.SendCommand(3, 0, 1.5));
        }
    }

    /// <summary>
    /// DisableParallelization keeps these tests from running alongside tests of any other
    /// collection; within a collection, xUnit already runs tests one at a time.
    /// </summary>
    [CollectionDefinition("stand-in dongle", DisableParallelization = true)]
    public class StandInDongleCollection { }
}
