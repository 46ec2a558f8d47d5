/*
 * Checks firmware image handling: parsing the embedded base and plugin images, saving an image and
 * loading it back, page-wise encryption with Crypt, and rejection of bad Intel HEX text by
 * Loader.Read. Each test starts from Loader.Parse or Loader.FirmwareInfoFor and compares data,
 * addresses and digests against SHA-1 values computed here.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Peldera.Session;
using Xunit;

namespace Peldera.Tests {
    public class FirmwareTests {
        /// <summary>
        /// SHA-1 of the given bytes, the digest the tests expect Firmware to hold.
        /// </summary>
        static byte[] Sha1(byte[] data) { return SHA1.Create().ComputeHash(data); }

        [Fact]
        public void ParsesTheEmbeddedImages() {
            Firmware baseFirmware = Firmware.Loader.Parse(Firmware.Type.Base);
            Firmware pluginFirmware = Firmware.Loader.Parse(Firmware.Type.Plugin);

            Assert.Equal(0x2000u, baseFirmware.address);
            Assert.Equal(0x10000u, pluginFirmware.address);
            Assert.Equal(256, baseFirmware.data.Length);
            // digest must be the SHA-1 of the plaintext data.
            Assert.Equal(Sha1(baseFirmware.data), baseFirmware.digest);
            Assert.False(baseFirmware.encrypted);
        }

        [Fact]
        public void SavedImageReadsBack() {
            Firmware firmware = Firmware.Loader.Parse(Firmware.Type.Plugin);
            // 512 bytes, 0 through 255 twice.
            firmware.data = Enumerable.Range(0, 512).Select(n => (byte)n).ToArray();
            firmware.revision = 7;
            firmware.digest = Sha1(firmware.data);
            firmware.path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".hex");
            try {
                Firmware.Loader.Save(firmware);
                // FirmwareInfoFor gives a fresh Firmware for the type; only its path is set before
                // Load reads the saved file.
                Firmware read = Firmware.Loader.FirmwareInfoFor(Firmware.Type.Plugin);
                read.path = firmware.path;
                Firmware.Loader.Load(read);

                Assert.Equal(firmware.address, read.address);
                Assert.Equal(firmware.data, read.data);
                Assert.Equal(7u, read.revision);
                Assert.Equal(firmware.digest, read.digest);
            }
            finally {
                // Removes the temporary file even when an assertion fails.
                File.Delete(firmware.path);
            }
        }

        [Fact]
        public void CryptEncryptsEachPageAloneAndDecryptsBack() {
            Firmware firmware = Firmware.Loader.Parse(Firmware.Type.Base);
            // One 256-byte page of n * 7, truncated to a byte, which is then repeated to make two
            // equal pages.
            byte[] page = Enumerable.Range(0, 256).Select(n => (byte)(n * 7)).ToArray();
            byte[] plain = page.Concat(page).ToArray();
            firmware.data = plain;
            byte[] key = Enumerable.Range(1, 16).Select(n => (byte)n).ToArray();
            byte[] iv = new byte[16];

            // Crypt toggles: this call encrypts, and the second identical call decrypts.
            firmware.Crypt(key, iv);

            Assert.True(firmware.encrypted);
            Assert.NotEqual(plain, firmware.data);
            // Every page starts over with the same IV, so equal pages encrypt alike.
            Assert.Equal(firmware.data.Take(256), firmware.data.Skip(256));
            // digest stays that of the plaintext, while encryptedDigest covers the ciphertext.
            Assert.Equal(Sha1(plain), firmware.digest);
            Assert.Equal(Sha1(firmware.data), firmware.encryptedDigest);

            firmware.Crypt(key, iv);

            Assert.False(firmware.encrypted);
            Assert.Equal(plain, firmware.data);
        }

        /// <summary>
        /// Each case feeds Intel HEX text to Read and expects an Exception with exactly that
        /// message.
        /// </summary>
        [Theory]
        // checksum byte off by one
        [InlineData(":020000040000fa\n:0420000001020304d3\n", "Unexpected Checksum")]
        // data below the base program area
        [InlineData(":020000040000fa\n:0410000001020304e2\n", "Unexpected address range")]
        // data from 0x2000 to just past 0x12000: over 64 KiB, beyond the base program area
        [InlineData(":020000040000fa\n:01200000558a\n:020000040001f9\n:01200000558a\n", "Unexpected address range")]
        public void ReadRejectsBadImages(string hex, string message) {
            Firmware firmware = Firmware.Loader.FirmwareInfoFor(Firmware.Type.Base);
            // Assert.Throws matches the exact type, so Read must throw Exception itself, not a
            // subclass.
            Assert.Equal(message, Assert.Throws<Exception>(() => Firmware.Loader.Read(firmware, hex)).Message);
        }
    }
}
