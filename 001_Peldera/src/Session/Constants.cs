/*
 * Gathers the numeric protocol and memory-layout constants used by the session code: packet
 * framing sizes, packet and property type codes, capability, option and status bit flags, program
 * and storage ranges, and direct test mode values. Only the two DTM helpers do any work: each ORs
 * two values into one. They are instance methods, so calling them needs a Constants object.
 */
namespace Peldera.Session {
public class Constants {
    public const int BULK_TRANSFER_MAX_CHUNKS = 14;

    /// <summary>
    /// The two preamble values open each packet, and PACKET_PREAMBLE_SIZE counts them.
    /// </summary>
    public const int PREAMBLE_0 = 90;
    public const int PREAMBLE_1 = 79;
    public const int PACKET_PREAMBLE_SIZE = 2;
    public const int PACKET_TYPE_SIZE = 2;
    public const int PACKET_LENGTH_SIZE = 2;
    /// <summary>
    /// The header is the preamble, the type and the length: 2 + 2 + 2 = 6.
    /// </summary>
    public const int PACKET_HEADER_SIZE = 6;
    public const int PACKET_CRC_SIZE = 2;
    public const int PACKET_FOOTER_SIZE = 2;
    /// <summary>
    /// The overhead counts the 6-byte header plus one 2-byte trailer: 6 + 2 = 8, so the CRC and the
    /// footer sizes are not added separately.
    /// </summary>
    public const int PACKET_OVERHEAD = 8;

    public const int EEPROM_PAGE_SIZE = 256;
    public const int EEPROM_PAGES_PER_SECTOR = 16;
    /// <summary>
    /// The sector size is the page size times the pages per sector: 256 * 16 = 4096.
    /// </summary>
    public const int EEPROM_SECTOR_SIZE = 4096;

    /// <summary>
    /// 256 pages of 512 bytes span 131072 bytes. Boot covers 0 to 8191, base 8192 to 65535, and
    /// plugin 65536 to 131071, and each start is the previous start plus its length.
    /// </summary>
    public const int PROGRAM_PAGE_SIZE = 512;
    public const int PROGRAM_PAGE_COUNT = 256;
    public const int PROGRAM_BOOT_START = 0;
    public const int PROGRAM_BOOT_LENGTH = 8192;
    public const int PROGRAM_BASE_START = 8192;
    public const int PROGRAM_BASE_LENGTH = 57344;
    public const int PROGRAM_PLUGIN_START = 65536;
    public const int PROGRAM_PLUGIN_LENGTH = 65536;

    /// <summary>
    /// Each capability value is a distinct single bit, so several can be ORed into one flags word.
    /// DECRYPT sits in the upper 16 bits, apart from the rest.
    /// </summary>
    public const int CAPABILITY_UPDATE = 0x00000001;
    public const int CAPABILITY_DECRYPT = 0x00010000;
    public const int CAPABILITY_ENCRYPTED = 0x00000002;
    public const int CAPABILITY_TEMPERATURE = 0x00000004;
    public const int CAPABILITY_LOGGING = 0x00000008;
    public const int CAPABILITY_BATTERY_MODEL = 0x00000010;
    public const int CAPABILITY_INDICATE = 0x00000020;
    public const int CAPABILITY_RESET = 0x00000040;

    public const int UPDATE_METADATA_VERSION = 3;

    public const int UPDATE_FLAGS_ENCRYPTED = 0x00000001;

    public const int METADATA_SOFT_ID_LENGTH = 32;

    /// <summary>
    /// Session options, inactive reasons, logging, communication and storage-area values are also
    /// single bits that combine with OR.
    /// </summary>
    public const int SESSION_OPTIONS_PLUGIN = 0x1;
    public const int SESSION_OPTIONS_ACTIVE = 0x2;
    public const int SESSION_OPTIONS_MTU19 = 0x4;

    public const int INACTIVE_BY_USER = 0x1;
    public const int INACTIVE_BY_MODE = 0x2;
    public const int INACTIVE_BY_LOW_BATTERY = 0x4;

    public const int PACKET_GET_PROPERTY = 1;
    public const int PACKET_SET_PROPERTY = 2;
    public const int PACKET_MINT = 3;
    public const int PACKET_UPLOAD = 4;
    public const int PACKET_MOTOR_ON = 5;
    public const int PACKET_INDICATOR_ON_V0 = 6;
    public const int PACKET_UPDATE_ERASE = 7;
    public const int PACKET_UPDATE_COMMIT = 8;
    public const int PACKET_BLUETOOTH_TEST = 9;
    public const int PACKET_ENTER_MODE = 10;
    public const int PACKET_NOTIFY_PROPERTY = 11;
    public const int PACKET_RESTART = 12;
    public const int PACKET_DISCONNECT = 13;
    public const int PACKET_INDICATOR_ON = 14;
    /// <summary>
    /// PACKET_PELDERA_BASE and LP_PACKET_JSON share 32768 (0x8000), so the JSON packet is the first
    /// code at that base.
    /// </summary>
    public const int PACKET_PELDERA_BASE = 32768;
    public const int LP_PACKET_JSON = 32768;

    public const int PROPERTY_VERSION = 1;
    public const int PROPERTY_RTC = 2;
    public const int PROPERTY_QUIET = 3;
    public const int PROPERTY_SENSING_TIME = 4;
    public const int PROPERTY_HARDWARE_ID = 5;
    public const int PROPERTY_COMMUNICATION = 6;
    public const int PROPERTY_BATTERY_STATE = 7;
    public const int PROPERTY_STORAGE_STATES = 8;
    public const int PROPERTY_UPDATE_METADATA = 9;
    public const int PROPERTY_UPDATE_CRCS = 10;
    public const int PROPERTY_TOUCH_SETTINGS = 11;
    public const int PROPERTY_BLUETOOTH_TEST_REPORT = 12;
    public const int PROPERTY_ACCELEROMETER_SETTINGS = 13;
    public const int PROPERTY_PLUGIN_INACTIVE = 14;
    public const int PROPERTY_TOUCH_INACTIVE = 15;
    public const int PROPERTY_SOFT_ID = 16;
    public const int PROPERTY_STACK_USAGE = 17;
    public const int PROPERTY_ACCELEROMETER_SELF_TEST = 18;
    public const int PROPERTY_RTC_SELF_TEST = 19;
    public const int PROPERTY_MODE_SETTINGS = 20;
    public const int PROPERTY_DEBUG_LOCK = 21;
    public const int PROPERTY_UPDATE_METADATA_V2 = 22;
    public const int PROPERTY_BATTERY_STATE_V2 = 23;
    public const int PROPERTY_LOGGING = 24;
    public const int PROPERTY_RESET = 25;
    /// <summary>
    /// The property codes run from 1 to 25 without gaps, then jump to 30 for echo.
    /// </summary>
    public const int PROPERTY_ECHO = 30;

    public const int LOGGING_DIAGNOSTICS = 0x1;
    public const int LOGGING_ASSERTIONS = 0x2;

    public const int COMMUNICATION_UPLOAD = 0x1;
    public const int COMMUNICATION_PLUGIN = 0x2;
    public const int COMMUNICATION_ACTIVE = 0x4;

    public const int STORAGE_AREA_IS_DATA_SERIES = 0x1;
    public const int STORAGE_AREA_FLUSH_ON_IDLE = 0x2;
    public const int STORAGE_AREA_UPLOAD = 0x4;

    public const int PAGE_SENSING = 1;
    public const int PAGE_DIAGNOSTICS = 2;
    public const int PAGE_PELDERA_BASE = 128;

    /// <summary>
    /// Start and count ranges: update base 0 to 511, update plugin 512 to 1023, diagnostics 1024 to
    /// 1151, sensing 1152 to 1663, and plugin base 2048 to 4095. The values 1664 to 2047 belong to
    /// no range.
    /// </summary>
    public const int STORAGE_UPDATE_FIRMWARE_BASE_START = 0;
    public const int STORAGE_UPDATE_FIRMWARE_BASE_COUNT = 512;
    public const int STORAGE_UPDATE_FIRMWARE_PLUGIN_START = 512;
    public const int STORAGE_UPDATE_FIRMWARE_PLUGIN_COUNT = 512;
    public const int STORAGE_DIAGNOSTICS_START = 1024;
    public const int STORAGE_DIAGNOSTICS_COUNT = 128;
    public const int STORAGE_SENSING_START = 1152;
    public const int STORAGE_SENSING_COUNT = 512;
    public const int STORAGE_PLUGIN_BASE_START = 2048;
    public const int STORAGE_PLUGIN_BASE_COUNT = 2048;

    /// <summary>
    /// Direct test mode commands take only the top two bits of a byte (0, 64, 128, 192). That
    /// leaves the lower six bits for frequencies 0 to 39.
    /// </summary>
    public const int DTM_CMD_LE_RESET = 0;
    public const int DTM_CMD_LE_RECEIVER_TEST = 64;
    public const int DTM_CMD_LE_TRANSMITTER_TEST = 128;
    public const int DTM_CMD_LE_TEST_END = 192;
    public const int DTM_FREQUENCY_2402MHZ = 0;
    public const int DTM_FREQUENCY_2480MHZ = 39;
    /// <summary>
    /// 148 is 37 * 4, so the length sits above the low two bits, which are left for packet types 0
    /// to 3.
    /// </summary>
    public const int DTM_LENGTH_37 = 148;
    public const int DTM_PACKET_TYPE_RANDOM = 0;
    public const int DTM_PACKET_TYPE_F0 = 1;
    public const int DTM_PACKET_TYPE_AA = 2;
    public const int DTM_PACKET_TYPE_VENDOR = 3;
    public const int LED_STYLE_STEADY = 1;
    public const int LED_STYLE_BREATHE = 2;

    /// <summary>
    /// Example: DTM_MSB(DTM_CMD_LE_TRANSMITTER_TEST, DTM_FREQUENCY_2480MHZ) gives 128 | 39 = 167.
    /// The OR only combines cleanly while each argument keeps to its own bits.
    /// </summary>
    public int DTM_MSB(int cmd, int frequency) {
        return ((cmd | frequency));
    }

    /// <summary>
    /// Example: DTM_LSB(DTM_LENGTH_37, DTM_PACKET_TYPE_AA) gives 148 | 2 = 150.
    /// </summary>
    public int DTM_LSB(int length, int type) {
        return ((length | type));
    }
}
}
