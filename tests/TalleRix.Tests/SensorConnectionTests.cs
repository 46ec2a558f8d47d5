/*
 * Exercises LBSensorManager's dongle and sensor connection paths through SensorRig, whose dongle
 * can be plugged in, pulled out, and have sensors added or removed. The manager's callbacks feed
 * BlockingCollections, and SensorRig.Next takes their values one at a time. Each test therefore
 * asserts the exact sequence of states and results the app would see.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using TalleRix.Core;
using Xunit;
using Result = TalleRix.Core.LBSensor.LBConnectionResult;
using DongleState = TalleRix.Core.LBSensorManager.DongleConnectionState;
using State = TalleRix.Core.LBSensorProperties.State;

namespace TalleRix.Tests
{
    public class SensorConnectionTests
    {
        [Fact]
        public void DonglePlugAndPullReachTheAppWithTheAdapterState()
        {
            using (var rig = new SensorRig())
            {
                var plugged = new BlockingCollection<bool>();
                var adapter = new BlockingCollection<DongleState>();
                rig.Manager.RegisterDongleConnectedStateHandler(connected => plugged.Add(connected));
                rig.Manager.RegisterDongleConnectionStateHandler((state, description) => adapter.Add(state));
                SensorRig.Do(() => rig.Manager.StartListening());
                // Earlier adapter states are skipped. Only once PoweredOn is seen is the dongle
                // ready to be pulled.
                while (SensorRig.Next(adapter) != DongleState.PoweredOn) { }

                SensorRig.Dongle.Pull();
                Assert.False(SensorRig.Next(plugged));
                Assert.Equal(DongleState.PoweredOff, SensorRig.Next(adapter));
                // After a pull the polled state is PoweredOff. After the plug below it is
                // DongleConnectionStateSuccess rather than PoweredOn.
                Assert.Equal(DongleState.PoweredOff, rig.Manager.GetDongleState());
                // The Bluetooth manager's own dongle monitor hears of the pull on its own WMI event,
                // maybe after the app did; a port back before then counts as never gone. A user
                // plugs again later: once that monitor watches for the port again.
                object dongle = rig.Manager.DeviceMonitor.manager.GetType().GetProperty("dongle").GetValue(rig.Manager.DeviceMonitor.manager);
                // Waits, reading through SensorRig.Do, for the private _serialPortName of the
                // Bluetooth manager's dongle to clear before plugging in again.
                SensorRig.Until(() => SensorRig.Do(() => dongle.GetType().GetField("_serialPortName", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dongle) == null));

                SensorRig.Dongle.Plug();
                Assert.True(SensorRig.Next(plugged));
                Assert.Equal(DongleState.PoweredOn, SensorRig.Next(adapter));
                Assert.Equal(DongleState.DongleConnectionStateSuccess, rig.Manager.GetDongleState());
            }
        }

        [Fact]
        public void PairingWithASensorOwnedByAnotherGoesOnOnceItIsErased()
        {
            using (var rig = new SensorRig())
            {
                rig.Sensor.Owner = "other@example.com";
                rig.Pair();
                // Pairing stops with ErrorOwnerExclusivity and leaves the other owner on the
                // sensor untouched.
                Assert.Equal(Result.ErrorOwnerExclusivity, SensorRig.Next(rig.Results));
                Assert.Equal("other@example.com", rig.Sensor.Owner);

                // Erasing the sensor lets the same pairing go on to OkConnected without calling
                // Pair again.
                rig.Current.EraseDataFromSensor();
                Assert.Equal(Result.OkConnected, SensorRig.Next(rig.Results));
                Assert.Equal(rig.User, rig.Sensor.Owner);
                Assert.Equal(rig.HardwareId, rig.Current.SensorProperties.HardwareId);
                // Compared in lower case, so the letter case in which the sensor reports its id
                // does not matter.
                Assert.Equal("fedcba9876543210", rig.Current.SensorProperties.SensorId.ToLowerInvariant());
                Assert.Equal("1.2", rig.Current.SensorProperties.SensorPlatform);
                Assert.Equal("1", rig.Current.SensorProperties.BaseFirmwareVersion);
                Assert.True(rig.Current.SensorProperties.IsConnected);
            }
        }

        [Fact]
        public void ALinkLostBeforeTheSensorIsClaimedReachesTheAppAsFailed()
        {
            using (var rig = new SensorRig())
            {
                // Once the dongle is asked to connect, the dispatcher (where Peldera opens the
                // device and the claim goes out) waits for the link and the sensor leaves.
                rig.Manager.RegisterForDeviceStateNotifications(state =>
                {
                    // The handler sees every state change, but only Opening queues the removal.
                    if (state == State.Opening)
                        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                        {
                            SensorRig.Until(() => rig.Sensor.IsConnected);
                            SensorRig.Dongle.Remove(rig.Sensor);
                        }));
                });
                rig.Pair();
                Assert.Equal(Result.ConnectionFailed, SensorRig.Next(rig.Results));
                // A failed claim leaves no current sensor behind.
                Assert.Null(rig.Current);
            }
        }

        [Fact]
        public void AutoConnectFindsTheKnownSensor()
        {
            using (var rig = new SensorRig())
            {
                // The sensor already belongs to this user, so auto-connect meets no exclusivity
                // error.
                rig.Sensor.Owner = rig.User;
                SensorRig.Do(() => rig.Manager.AutoConnectToSensor(rig.HardwareId, rig.User, SensorRig.Password, result => rig.Results.Add(result)));
                Assert.Equal(Result.Searching, SensorRig.Next(rig.Results));
                Assert.Equal(Result.Discovered, SensorRig.Next(rig.Results));
                Assert.Equal(Result.Success, SensorRig.Next(rig.Results));
                Assert.Equal(rig.HardwareId, rig.Current.SensorProperties.HardwareId);
                Assert.True(rig.Sensor.IsConnected);
            }
        }

        [Fact]
        public void AutoReconnectConnectsWhenTheSensorIsBackInRange()
        {
            using (var rig = new SensorRig())
            {
                var states = rig.Connect();
                SensorRig.Dongle.Remove(rig.Sensor);
                Assert.Equal(State.Disconnected, SensorRig.Next(states));

                // The app listens again right away; the earlier monitor gives up the dongle.
                var back = new ManualResetEventSlim();
                // The callback only signals that the sensor is back. Results still arrive through
                // rig.Results: here Searching then Success, with no Discovered step between them.
                SensorRig.Do(() => rig.Manager.StartListeningForAutoReconnect(rig.HardwareId, rig.User, SensorRig.Password, () => back.Set()));
                SensorRig.Dongle.Add(rig.Sensor);
                Assert.True(back.Wait(10000));
                Assert.Equal(Result.Searching, SensorRig.Next(rig.Results));
                Assert.Equal(Result.Success, SensorRig.Next(rig.Results));
                Assert.True(rig.Sensor.IsConnected);
            }
        }

        [Fact]
        public void SignOutStopAndDisposeLetTheSensorAndDongleGo()
        {
            using (var rig = new SensorRig())
            {
                var states = rig.Connect();
                rig.Manager.SignOut();
                // Sign-out closes the link in two reported steps, Closing then Disconnected. The
                // rig's own sensor may notice later, hence the wait below.
                Assert.Equal(State.Closing, SensorRig.Next(states));
                Assert.Equal(State.Disconnected, SensorRig.Next(states));
                Assert.False(rig.Current.SensorProperties.IsConnected);
                SensorRig.Until(() => !rig.Sensor.IsConnected);

                SensorRig.Do(() => rig.Manager.Stop());
                // Stop must leave the dongle no longer scanning.
                Assert.False(SensorRig.Dongle.IsDiscovering);

                var plugged = new BlockingCollection<bool>();
                rig.Manager.RegisterDongleConnectedStateHandler(connected => plugged.Add(connected));
                // The handler is registered before Dispose, so after the pull and plug below no
                // value may arrive within half a second.
                SensorRig.Do(() => rig.Manager.Dispose());
                SensorRig.ForgetManager();
                SensorRig.Dongle.Pull();
                SensorRig.Dongle.Plug();
                Assert.False(plugged.TryTake(out _, 500));
            }
        }
    }
}
