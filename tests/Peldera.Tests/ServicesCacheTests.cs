/*
 * Round-trips a service through the cache file. During SetServicesForPeripheral, the Manager's
 * cache writes BluetoothServicesCache.txt into the monitor's cacheDirectory. A fresh ServicesCache
 * then loads that text and must give back the service, its characteristic and the descriptor's
 * handle. The directory is unique to each run and is deleted in finally, even when an assertion
 * fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Peldera.Bluetooth;
using Peldera.Session;
using Xunit;

namespace Peldera.Tests {
    public class ServicesCacheTests {
        [Fact]
        public void CacheFileReadsBackWithShortUuidsInOrder() {
            string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try {
                var monitor = new Monitor();
                monitor.cacheDirectory = directory;
                // Attribute UUIDs arrive low byte first, as Manager takes them from the dongle.
                var characteristic = new Characteristic {
                    _uuid = Uuid.NewFromReversedData(new Profile().CustomUuid(0x0201).ReversedData()),
                    _handle = 17,
                    _attributes = new List<Peldera.Bluetooth.Attribute> { new Peldera.Bluetooth.Attribute(Uuid.NewFromReversedData(new byte[] { 0x02, 0x29 }), 18) }
                };
                // Handles 16 to 18 span the service: the characteristic sits at 17 and its one
                // descriptor at 18.
                var service = new Service { _uuid = new Profile().CustomUuid(0x0002), _start = 16, _end = 18 };
                service._characteristics.Add(characteristic);

                ((Manager)monitor.manager)._servicesCache.SetServicesForPeripheral("06:05:04:03:02:01", new List<Service> { service });
                // A separate instance, so everything checked below must come from the file's text
                // alone.
                var cache = new ServicesCache();
                cache.SetContent(File.ReadAllText(Path.Combine(directory, "BluetoothServicesCache.txt")));

                Service read = cache.GetServicesForPeripheral("06:05:04:03:02:01")[0];
                Assert.Equal(service.uuid, read.uuid);
                var readCharacteristic = (Characteristic)read.GetCharacteristic(characteristic.uuid);
                // The descriptor was built from the reversed bytes 0x02, 0x29, so finding it by
                // the standard UUID shows that the short 16-bit form survives the file. 18 is the
                // handle it was given.
                Assert.Equal(18, readCharacteristic.GetAttributeForUuid(Standard.clientCharacteristicConfigurationUuid)._handle);
            }
            finally {
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
            }
        }
    }
}
