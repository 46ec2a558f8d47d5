/*
 * Byte-backed codes for advertising-data types, address types, and advertising, scan, connect and
 * discovery modes and policies. Each value casts straight to one byte.
 */
namespace Peldera.BgLib {
    /// <summary>
    /// Service-list codes come as more/all pairs for the 16-, 32- and 128-bit widths, numbered 0x02
    /// through 0x07.
    /// </summary>
    public enum gap_ad_types : byte {
        ad_type_none = 0x00,
        ad_type_flags = 0x01,
        ad_type_services_16bit_more = 0x02,
        ad_type_services_16bit_all = 0x03,
        ad_type_services_32bit_more = 0x04,
        ad_type_services_32bit_all = 0x05,
        ad_type_services_128bit_more = 0x06,
        ad_type_services_128bit_all = 0x07,
        ad_type_localname_short = 0x08,
        ad_type_localname_complete = 0x09,
        ad_type_txpower = 0x0A,
    }

    public enum gap_address_type : byte {
        address_type_public = 0x00,
        address_type_random = 0x01,
    }

    public enum gap_advertising_policy : byte {
        adv_policy_all = 0x00,
        adv_policy_whitelist_scan = 0x01,
        adv_policy_whitelist_connect = 0x02,
        /// <summary>
        /// This value equals adv_policy_whitelist_scan OR-ed with adv_policy_whitelist_connect
        /// (0x01 | 0x02).
        /// </summary>
        adv_policy_whitelist_all = 0x03,
    }

    public enum gap_connectable_mode : byte {
        non_connectable = 0x00,
        directed_connectable = 0x01,
        undirected_connectable = 0x02,
        scannable_connectable = 0x03,
    }

    public enum gap_discover_mode : byte {
        discover_limited = 0x00,
        discover_generic = 0x01,
        discover_observation = 0x02,
    }

    public enum gap_discoverable_mode : byte {
        non_discoverable = 0x00,
        limited_discoverable = 0x01,
        general_discoverable = 0x02,
        broadcast = 0x03,
        user_data = 0x04,
    }

    public enum gap_scan_policy : byte {
        scan_policy_all = 0x00,
        scan_policy_whitelist = 0x01,
    }

}
