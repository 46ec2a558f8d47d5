using System;
using System.Collections.Generic;
using System.Linq;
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
    }

    [CollectionDefinition("stand-in dongle", DisableParallelization = true)]
    public class StandInDongleCollection { }
}
