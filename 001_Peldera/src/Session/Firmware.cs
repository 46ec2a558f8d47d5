/*
 * Holds one firmware image and moves it between Intel HEX text and memory. FirmwareInfoFor fills
 * the fixed memory layout for a Type; Read then parses HEX records plus ';name=value' trailer
 * lines, packs all data records into one zero-filled buffer starting at the lowest address and
 * padded to whole pages, fills in missing digests for a clear image and checks the range. AsHex
 * and Save write the same format back. Crypt switches the buffer between clear and AES-encrypted
 * form page by page and keeps both SHA-1 digests current, and Copy gives an independent duplicate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Principal;
using System.IO;
using System.Reflection.Emit;

namespace Peldera.Session {
    public class Firmware {
        /// <summary>
        /// Intel HEX record type codes, matched against the type byte of each line in Read and
        /// written by Line.
        /// </summary>
        private const int HexDataRecord = 0;
        private const int HexEndOfFileRecord = 1;
        private const int HexExtendedSegmentAddressRecord = 2;
        private const int HexStartSegmentAddressRecord = 3;
        private const int HexExtendedLinearAddressRecord = 4;
        private const int HexStartLinearAddressRecord = 5;
        /// <summary>
        /// A data record placed at its absolute address: the current segment or linear base plus
        /// the line's 16-bit offset.
        /// </summary>
        private class HexRecord {
            internal uint address;
            internal byte[] data;
        }
        public class Loader {
            private const int BYTES_PER_LINE = 32;

            /// <summary>
            /// Reads one HEX line from left to right. Every byte through ParseHexByte, checksum
            /// byte included, goes into an 8-bit sum that wraps modulo 256, so a correct line
            /// leaves it at zero.
            /// </summary>
            private class HexScanner {
                private string s;
                private int index = 0;
                private byte checksum = 0;
                internal HexScanner(string s) {
                    this.s = s;
                }
                private char GetCharacter() {
                    // A line that ends mid-record throws here.
                    if (index >= s.Length) { throw new Exception("Unexpected End Of Line"); }
                    return s[index++];
                }
                internal void ParseMark() {
                    char c = GetCharacter();
                    if (c != ':') { throw new Exception("Unexpected Mark"); }
                }
                /// <summary>
                /// Both letter cases are accepted, so b and B both give 11.
                /// </summary>
                private int ParseHexNibble() {
                    char c = GetCharacter();
                    if (('0' <= c) && (c <= '9')) {
                        return c - '0';
                    }
                    if (('a' <= c) && (c <= 'f')) {
                        return 10 + (c - 'a');
                    }
                    if (('A' <= c) && (c <= 'F')) {
                        return 10 + (c - 'A');
                    }
                    throw new Exception("Unexpected Hex Character");
                }
                internal int ParseHexByte() { 
                    int hn = ParseHexNibble();    
                    int ln = ParseHexNibble();
                    int b = (hn << 4) | ln;
                    checksum += (byte)b;
                    return b;
                }
                /// <summary>
                /// High byte first: 1234 gives 0x1234.
                /// </summary>
                internal int ParseHexWord() {
                    int h = ParseHexByte();
                    int l = ParseHexByte();
                    return (h << 8) | l;
                }
                internal byte[] ParseHexData(int length) {
                    List<byte> data = new List<byte>();
                    for (int n = 0; n < length; n++) {
                        data.Add((byte)ParseHexByte());
                    }
                    return data.ToArray();
                }
                /// <summary>
                /// Example: :01001000AB44 sums 0x01 + 0x00 + 0x10 + 0x00 + 0xAB + 0x44 = 0x100,
                /// which wraps to 0; changing any digit leaves a nonzero sum and throws.
                /// </summary>
                internal void ParseChecksum() {
                    ParseHexByte();
                    if (checksum != 0) { throw new Exception("Unexpected Checksum"); }
                }
            }

            /// <summary>
            /// Builds the layout, then reads and parses the whole file just for the revision, so
            /// each call rereads the file and throws whatever Read throws.
            /// </summary>
            public static UInt32 RevisionForType(Firmware.Type type) {
                return Parse(type).revision;
            }

            /// <summary>
            /// The image must start on a 4 KiB boundary and lie wholly inside the program area.
            /// Example: Base allows 0x2000..0x10000. The full length of the image is used in the
            /// comparison.
            /// </summary>
            private static Boolean CheckAddressSectorRange(Firmware firmware) {
                uint address = firmware.address;
                uint length = (uint)firmware.data.Length;
                if (address % 0x1000 != 0) { return false; }
                if (address < firmware.programAddress) { return false; }
                if (address + length > firmware.programAddress + firmware.programLength) { return false; }
                return true;
            }

            /// <summary>
            /// Fills only layout, name and path; data, digests and revision stay unset until Read.
            /// Base's program area spans 8 KiB to 64 KiB and Plugin's 64 KiB to 128 KiB; their
            /// EEPROM areas are the first and second 128 KiB. A value outside both cases leaves the
            /// layout at zero.
            /// </summary>
            public static Firmware FirmwareInfoFor(Firmware.Type type) {
                Firmware firmware = new Firmware();
                firmware.type = type;
                switch (type) {
                    case Type.Base:
                        firmware.eepromAddress = 0x00000000;
                        firmware.eepromLength = (128 * 1024);
                        firmware.programAddress = (8 * 1024);
                        firmware.programLength = (56 * 1024);
                        firmware.name = "LUMObase";
                        break;
                    case Type.Plugin:
                        firmware.eepromAddress = (128 * 1024);
                        firmware.eepromLength = (128 * 1024);
                        firmware.programAddress = (64 * 1024);
                        firmware.programLength = (64 * 1024);
                        firmware.name = "LUMOplugin";
                        break;
                }
                firmware.path = firmware.name + ".hex";
                return firmware;
            }

            /// <summary>
            /// The checksum is the two's complement of the 8-bit sum of length, both address bytes,
            /// type and data. Example: type 0 at 0x0010 with data AB sums to 0x11 + 0xAB = 0xBC,
            /// whose complement plus one is 0x44, giving :01001000ab44.
            /// </summary>
            private static String Line(byte type, UInt16 address, byte[] data) {
                byte length = (byte)data.Length;
                byte hi = (byte)(address >> 8);
                byte lo = (byte)(address >> 0);
                StringBuilder line = new StringBuilder(String.Format(":{0:x2}{1:x2}{2:x2}{3:x2}", length, hi, lo, type));
                byte checksum = (byte)(length + hi + lo + type);
                for (int n = 0; n < length; n++) {
                    byte byt = data[n];
                    line.AppendFormat("{0:x2}", byt);
                    checksum += byt;
                }
                checksum = (byte)((~checksum) + 1);
                line.AppendFormat("{0:x2}\n", checksum);
                return line.ToString();
            }

            /// <summary>
            /// Two lower-case hex digits per byte with no separator; HexToData reverses it.
            /// </summary>
            private static String DataToHex(byte[] data) {
                StringBuilder hex = new StringBuilder();
                for (int n = 0; n < data.Length; n++) {
                    byte byt = data[n];
                    hex.AppendFormat("{0:x2}", byt);
                }
                return hex.ToString();
            }

            /// <summary>
            /// Takes two characters at a time, so the text must have even length; hex digits of
            /// either case parse.
            /// </summary>
            private static byte[] HexToData(String hex) {
                List<byte> data = new List<byte>(16);
                for (int n = 0; n < hex.Length; n += 2) {
                    data.Add(Convert.ToByte(hex.Substring(n, 2), 16));
                }
                return data.ToArray();
            }

            /// <summary>
            /// Emits one extended linear address record, then data records of BYTES_PER_LINE bytes
            /// whose 16-bit addresses are the low half of address + offset, then the end record and
            /// the trailer lines Read understands. Example: 70 bytes at 0x00012000 give a base
            /// record holding 00 01 and data records at 0x2000, 0x2020 and 0x2040 with 32, 32 and 6
            /// bytes. digest, encryptedInitialization and encryptedDigest must be set, since each
            /// is hex-encoded.
            /// </summary>
            public static String AsHex(Firmware firmware) {
                StringBuilder hex = new StringBuilder();
                List<byte> data = new List<byte>(firmware.data);
                int count = data.Count();
                UInt32 address = firmware.address;
                // The upper 16 bits of the address go high byte first, as Read takes them.
                byte hi = (byte)(address >> 24);
                byte lo = (byte)(address >> 16);
                hex.Append(Line(HexExtendedLinearAddressRecord, 0, new byte[] { hi, lo }));
                int p = 0;
                while (p < count) {
                    int n = BYTES_PER_LINE;
                    if (p + n > count) {
                        n = count - p;
                    }
                    UInt16 lineAddress = (UInt16)(address + p);
                    byte[] lineData = data.GetRange(p, n).ToArray();
                    hex.Append(Line(HexDataRecord, lineAddress, lineData));
                    p += n;
                }
                hex.Append(Line(HexEndOfFileRecord, 0, new byte[] { }));
                hex.AppendFormat(";revision={0}\n", firmware.revision);
                hex.AppendFormat(";digest={0}\n", DataToHex(firmware.digest));
                hex.AppendFormat(";encrypted={0}\n", firmware.encrypted ? "true" : "false");
                hex.AppendFormat(";encrypted_initialization={0}\n", DataToHex(firmware.encryptedInitialization));
                hex.AppendFormat(";encrypted_digest={0}\n", DataToHex(firmware.encryptedDigest));
                return hex.ToString();
            }

            /// <summary>
            /// File.WriteAllText replaces any existing file at path.
            /// </summary>
            public static void Save(Firmware firmware) {
                File.WriteAllText(firmware.path, AsHex(firmware));
            }

            /// <summary>
            /// Fills firmware in place from HEX text. The layout must already be set, as
            /// FirmwareInfoFor does, because packing and the range check read programAddress,
            /// eepromPageSize and programLength. Any error throws out of the whole call, with
            /// fields from earlier trailer lines already set.
            /// </summary>
            public static void Read(Firmware firmware, String content) {
                List<HexRecord> records = new List<HexRecord>();

                // Base added to each later data record; zero until a segment or linear address
                // record sets it.
                UInt32 segmentAddress = 0;

                string[] lines = content.Split(new Char[] { '\r', '\n' });
                foreach (string line in lines) {
                    if (line.Length > 0) {
                        // Trailer lines are matched by prefix and each Substring skips exactly its
                        // prefix, e.g. ;revision= is 10 characters. ;encrypted= does not catch
                        // ;encrypted_initialization= because the next character differs.
                        if (line.StartsWith(";revision=")) {
                            firmware.revision = Convert.ToUInt32(line.Substring(10));
                        }
                        else if (line.StartsWith(";digest=")) {
                            firmware.digest = HexToData(line.Substring(8));
                        }
                        else if (line.StartsWith(";encrypted=")) {
                            firmware.encrypted = Convert.ToBoolean(line.Substring(11));
                        }
                        else if (line.StartsWith(";encrypted_initialization=")) {
                            firmware.encryptedInitialization = HexToData(line.Substring(26));
                        }
                        else if (line.StartsWith(";encrypted_digest=")) {
                            firmware.encryptedDigest = HexToData(line.Substring(18));
                        }
                        else if (line.StartsWith(";symbol ")) {
                            string[] parts = line.Split(new Char[] { ' ' });
                            string name = parts[2];
                            UInt32 address = Convert.ToUInt32(parts[1]);
                            firmware.symbols[name] = address;
                        }
                        else {
                            // Any other non-empty line must be a whole HEX record with a correct
                            // checksum, or the read stops.
                            HexScanner scanner = new HexScanner(line);

                            scanner.ParseMark();
                            int recordLength = scanner.ParseHexByte();
                            int recordAddress = scanner.ParseHexWord();
                            int recordType = scanner.ParseHexByte();
                            byte[] recordData = scanner.ParseHexData(recordLength);
                            scanner.ParseChecksum();

                            switch (recordType) {
                                // The end record and both start address records carry nothing that
                                // is kept.
                                case HexEndOfFileRecord:
                                    break;
                                case HexExtendedSegmentAddressRecord: {
                                    UInt32 hi = (UInt32)recordData[0];
                                    UInt32 lo = (UInt32)recordData[1];
                                    // The segment base is the 16-bit value times 16: data 12 34
                                    // gives 0x12340.
                                    segmentAddress = (hi << 12) | (lo << 4);
                                    break;
                                }
                                case HexStartSegmentAddressRecord:
                                    break;
                                case HexExtendedLinearAddressRecord: {
                                    UInt32 hi = (UInt32)recordData[0];
                                    UInt32 lo = (UInt32)recordData[1];
                                    // The linear base is the 16-bit value as the upper half: data
                                    // 00 01 gives 0x00010000.
                                    segmentAddress = (hi << 24) | (lo << 16);
                                    break;
                                }
                                case HexStartLinearAddressRecord:
                                    break;
                                case HexDataRecord:
                                    HexRecord record = new HexRecord();
                                    record.address = (uint)(segmentAddress + recordAddress);
                                    record.data = recordData;
                                    records.Add(record);
                                    break;
                                // An unknown record type stops the whole read.
                                default:
                                    throw new Exception("Unexpected type");
                            }
                        }
                    }
                }

                // get the firmware-related ranges
                uint lowAddress = firmware.programAddress;
                // Both bounds start at programAddress, so the packed range always includes it,
                // even when every record lies above it; records below it pull lowAddress down and
                // then fail the range check. Example: on Base, 32 bytes at 0x2000 and 16 at 0x2020
                // give 0x2000 to 0x2030, a length of 0x30.
                uint highAddress = lowAddress;
                foreach (HexRecord record in records) {
                    uint low = record.address;
                    if (low < lowAddress) {
                        lowAddress = low;
                    }
                    if (low > highAddress) {
                        highAddress = low;
                    }
                    uint high = (uint)(low + record.data.Length);
                    if (high < lowAddress) {
                        lowAddress = high;
                    }
                    if (high > highAddress) {
                        highAddress = high;
                    }
                }

                firmware.address = lowAddress;
                uint length = highAddress - lowAddress;

                // round the length up to a whole page
                uint page = (length + firmware.eepromPageSize - 1) / firmware.eepromPageSize;
                length = page * firmware.eepromPageSize;

                // build the packed firmware data
                byte[] data = new byte[length];
                foreach (HexRecord record in records) {
                    uint offset = record.address - firmware.address;
                    Array.Copy(record.data, 0, data, offset, record.data.Length);
                }
                firmware.data = data;

                // sign it if it doesn't look encrypted
                if (!firmware.encrypted) {
                    if (firmware.digest == null) {
                        SHA1 hash = SHA1.Create();
                        firmware.digest = hash.ComputeHash(firmware.data);
                    }
                    if (firmware.encryptedInitialization == null) {
                        firmware.encryptedInitialization = new byte[16];
                    }
                    if (firmware.encryptedDigest == null) {
                        firmware.encryptedDigest = firmware.digest;
                    }
                }

                // check the limits for legitimacy
                if (!CheckAddressSectorRange(firmware)) { throw new Exception("Unexpected address range"); }
            }

            public static void Load(Firmware firmware) {
                Read(firmware, Resource.ReadAllText(firmware.path));
            }

            /// <summary>
            /// FirmwareInfoFor must run before Load so that Read finds the layout it needs.
            /// </summary>
            public static Firmware Parse(Firmware.Type type) {
                Firmware firmware = FirmwareInfoFor(type);
                Load(firmware);
                return firmware;
            }
        }

        public enum Type {
            Base,
            Plugin
        }

        internal Firmware.Type _type;
        internal String _name;
        internal String _path;

        internal UInt32 _eepromAddress;
        internal UInt32 _eepromLength;
        /// <summary>
        /// Block size for the page rounding in Read and for each cipher run in Crypt; the
        /// constructor sets it from Constants.EEPROM_PAGE_SIZE.
        /// </summary>
        internal UInt32 _eepromPageSize;

        internal UInt32 _programAddress;
        internal UInt32 _programLength;

        internal UInt32 _revision;

        /// <summary>
        /// SHA-1 of the clear data, while _encryptedDigest holds SHA-1 of the encrypted data; Crypt
        /// refreshes the one matching the state before and after it switches.
        /// </summary>
        internal byte[] _digest;

        internal Boolean _encrypted;
        /// <summary>
        /// Read from and written to the ;encrypted_initialization= trailer line.
        /// </summary>
        internal byte[] _encryptedInitialization;
        internal byte[] _encryptedDigest;

        /// <summary>
        /// Filled from ;symbol lines by Read.
        /// </summary>
        internal Dictionary<string, UInt32> _symbols;

        /// <summary>
        /// Lowest address of the packed image, the address of data[0].
        /// </summary>
        internal UInt32 _address;
        /// <summary>
        /// Packed image, a whole number of pages after Read.
        /// </summary>
        internal byte[] _data;

        public Type type {
             get {
                 return _type;
             }
            set {
                _type = value;
            }
        }
        public String name {
            get {
                return _name;
            }
            set {
                _name = value;
            }
        }
        public String path {
            get {
                return _path;
            }
            set {
                _path = value;
            }
        }

        public UInt32 eepromAddress {
            get {
                return _eepromAddress;
            }
            set {
                _eepromAddress = value;
            }
        }
        public UInt32 eepromLength {
            get {
                return _eepromLength;
            }
            set {
                _eepromLength = value;
            }
        }
        public UInt32 eepromPageSize {
            get {
                return _eepromPageSize;
            }
            set {
                _eepromPageSize = value;
            }
        }

        public uint programAddress {
            get {
                return _programAddress;
            }
            set {
                _programAddress = value;
            }
        }
        public uint programLength {
            get {
                return _programLength;
            }
            set {
                _programLength = value;
            }
        }

        public UInt32 revision {
            get {
                return _revision;
            }
            set {
                _revision = value;
            }
        }

        public byte[] digest {
            get {
                return _digest;
            }
            set {
                _digest = value;
            }
        }

        public bool encrypted {
            get {
                return _encrypted;
            }
            set {
                _encrypted = value;
            }
        }

        public byte[] encryptedInitialization {
            get {
                return _encryptedInitialization;
            }
            set {
                _encryptedInitialization = value;
            }
        }

        public byte[] encryptedDigest {
            get {
                return _encryptedDigest;
            }
            set {
                _encryptedDigest = value;
            }
        }

        public Dictionary<String, UInt32> symbols {
            get {
                return _symbols;
            }
            set {
                _symbols = value;
            }
        }

        public UInt32 address {
            get {
                return _address;
            }
            set {
                _address = value;
            }
        }
        public byte[] data {
            get {
                return _data;
            }
            set {
                _data = value;
            }
        }

        /// <summary>
        /// Page size and an empty symbol map are set here so Read can use both.
        /// </summary>
        public Firmware() {
            _eepromPageSize = Constants.EEPROM_PAGE_SIZE;
            _symbols = new Dictionary<string, uint>();
        }

        /// <summary>
        /// Duplicates every array and the symbol map, so digest and encryptedDigest that share one
        /// array after Read become separate arrays. All four byte arrays must be non-null, since
        /// ToArray is called on each.
        /// </summary>
        public Firmware Copy() {
            return new Firmware {
                _type = _type,
                _name = _name,
                _path = _path,
                _eepromAddress = _eepromAddress,
                _eepromLength = _eepromLength,
                _eepromPageSize = _eepromPageSize,
                _programAddress = _programAddress,
                _programLength = _programLength,
                _revision = _revision,
                _digest = _digest.ToArray(),
                _encrypted = _encrypted,
                _encryptedInitialization = _encryptedInitialization.ToArray(),
                _encryptedDigest = _encryptedDigest.ToArray(),
                _symbols = new Dictionary<string, uint>(_symbols),
                _address = _address,
                _data = _data.ToArray()
            };
        }

        /// <summary>
        /// Switches the image between clear and encrypted form. The digest for the current state is
        /// recomputed, the data is transformed page by page, the flag flips, and the digest for the
        /// new state is computed, so after encrypting digest covers the clear data and
        /// encryptedDigest the ciphertext. Data must be a whole number of pages, as Read leaves it,
        /// and the page size a multiple of 16, because no padding is used.
        /// </summary>
        public void Crypt(byte[] key, byte[] iv) {
            SHA1 hash = SHA1.Create();
            if (encrypted) {
                encryptedDigest = hash.ComputeHash(data);
            }
            else {
                digest = hash.ComputeHash(data);
            }

            int block = (int)_eepromPageSize;
            List<byte> clear = new List<byte>(data);
            int count = (clear.Count() + block - 1) / block;

            List<byte> cipher = new List<byte>();
            for (int n = 0; n < count; n++) {
                // Each page is its own CBC run starting again from iv, so no page's result depends
                // on another page.
                byte[] initial = clear.GetRange(n * block, block).ToArray();
                AesCryptoServiceProvider aes = new AesCryptoServiceProvider();
                aes.BlockSize = 128;
                aes.KeySize = 128;
                // iv must be 16 bytes to match the 128-bit block.
                aes.IV = iv;
                aes.Key = key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                // The flag before switching picks the direction: decrypt when encrypted, encrypt
                // otherwise.
                ICryptoTransform transform = encrypted ? aes.CreateDecryptor() : aes.CreateEncryptor();
                byte[] final = transform.TransformFinalBlock(initial, 0, initial.Length);
                cipher.AddRange(final);
            }
            data = cipher.ToArray();

            encrypted = !encrypted;
            if (encrypted) {
                encryptedDigest = hash.ComputeHash(data);
            }
            else {
                digest = hash.ComputeHash(data);
            }
        }
    }
}
