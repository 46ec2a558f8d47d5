/*
 * Defines response types, one per reply kind of the system, flash, attributes, connection,
 * attclient and sm command groups. Each is a plain set of public fields deriving from Response.
 * None has methods or constructors, so every field keeps its default value until it is assigned.
 */
using System;

namespace Peldera.BgLib
{
	/// <summary>
	/// Has no fields, so an instance carries nothing beyond its type; the same holds for every
	/// empty response class below.
	/// </summary>
	public class ble_msg_system_hello_rsp_t : Response
	{
	}

	public class ble_msg_system_address_get_rsp_t : Response
	{
		/// <summary>
		/// Address wraps the six raw bytes that BinaryDecoder.GetAddress reads without a length
		/// prefix.
		/// </summary>
		public Address address;

	}

	public class ble_msg_system_reg_write_rsp_t : Response
	{
		/// <summary>
		/// ErrorCode wraps a 16-bit value, which BinaryDecoder.GetErrorCode reads from two
		/// little-endian bytes.
		/// </summary>
		public ErrorCode result;

	}

	public class ble_msg_system_reg_read_rsp_t : Response
	{
		/// <summary>
		/// A plain UInt16, not an Address, so it holds a number rather than six raw bytes.
		/// </summary>
		public UInt16 address;
		public byte value;

	}

	public class ble_msg_system_get_counters_rsp_t : Response
	{
		public byte txok;
		public byte txretry;
		public byte rxok;
		public byte rxfail;
		public byte mbuf;

	}

	public class ble_msg_system_get_connections_rsp_t : Response
	{
		public byte maxconn;

	}

	public class ble_msg_system_read_memory_rsp_t : Response
	{
		/// <summary>
		/// A 32-bit value, the type BinaryDecoder.GetUInt32 returns from four little-endian bytes.
		/// </summary>
		public uint address;
		/// <summary>
		/// BinaryDecoder.GetByteArray returns arrays of at most 255 bytes, because its length
		/// prefix is one byte.
		/// </summary>
		public byte[] data;

	}

	public class ble_msg_system_get_info_rsp_t : Response
	{
		public UInt16 major;
		public UInt16 minor;
		public UInt16 patch;
		public UInt16 build;
		public UInt16 ll_version;
		public byte protocol_version;
		public byte hw;

	}

	public class ble_msg_system_endpoint_tx_rsp_t : Response
	{
		public ErrorCode result;

	}

	public class ble_msg_system_whitelist_append_rsp_t : Response
	{
		public ErrorCode result;

	}

	public class ble_msg_system_whitelist_remove_rsp_t : Response
	{
		public ErrorCode result;

	}

	public class ble_msg_system_whitelist_clear_rsp_t : Response
	{
	}

	public class ble_msg_system_endpoint_rx_rsp_t : Response
	{
		public ErrorCode result;
		public byte[] data;

	}

	public class ble_msg_system_endpoint_set_watermarks_rsp_t : Response
	{
		public ErrorCode result;

	}

	public class ble_msg_flash_ps_defrag_rsp_t : Response
	{
	}

	public class ble_msg_flash_ps_dump_rsp_t : Response
	{
	}

	public class ble_msg_flash_ps_erase_all_rsp_t : Response
	{
	}

	public class ble_msg_flash_ps_save_rsp_t : Response
	{
		public ErrorCode result;

	}

	public class ble_msg_flash_ps_load_rsp_t : Response
	{
		public ErrorCode result;
		public byte[] value;

	}

	public class ble_msg_flash_ps_erase_rsp_t : Response
	{
	}

	public class ble_msg_flash_erase_page_rsp_t : Response
	{
		public ErrorCode result;

	}

	public class ble_msg_flash_write_words_rsp_t : Response
	{
	}

	public class ble_msg_attributes_write_rsp_t : Response
	{
		public ErrorCode result;

	}

	public class ble_msg_attributes_read_rsp_t : Response
	{
		public UInt16 handle;
		public UInt16 offset;
		public ErrorCode result;
		public byte[] value;

	}

	public class ble_msg_attributes_read_type_rsp_t : Response
	{
		public UInt16 handle;
		public ErrorCode result;
		public byte[] value;

	}

	public class ble_msg_attributes_user_read_response_rsp_t : Response
	{
	}

	public class ble_msg_attributes_user_write_response_rsp_t : Response
	{
	}

	public class ble_msg_connection_disconnect_rsp_t : Response
	{
		/// <summary>
		/// Connection wraps the one-byte handle that BinaryDecoder.GetConnection reads.
		/// </summary>
		public Connection connection;
		public ErrorCode result;

	}

	public class ble_msg_connection_get_rssi_rsp_t : Response
	{
		public Connection connection;
		/// <summary>
		/// DBM wraps one byte, which BinaryDecoder.GetDBM reads.
		/// </summary>
		public DBM rssi;

	}

	public class ble_msg_connection_update_rsp_t : Response
	{
		public Connection connection;
		public ErrorCode result;

	}

	public class ble_msg_connection_version_update_rsp_t : Response
	{
		public Connection connection;
		public ErrorCode result;

	}

	public class ble_msg_connection_channel_map_get_rsp_t : Response
	{
		public Connection connection;
		public byte[] map;

	}

	public class ble_msg_connection_channel_map_set_rsp_t : Response
	{
		public Connection connection;
		public ErrorCode result;

	}

	public class ble_msg_connection_features_get_rsp_t : Response
	{
		public Connection connection;
		public ErrorCode result;

	}

	public class ble_msg_connection_get_status_rsp_t : Response
	{
		public Connection connection;

	}

	public class ble_msg_connection_raw_tx_rsp_t : Response
	{
		public Connection connection;

	}

	public class ble_msg_attclient_find_by_type_value_rsp_t : Response
	{
		public Connection connection;
		public ErrorCode result;

	}

	public class ble_msg_attclient_read_by_group_type_rsp_t : Response
	{
		public Connection connection;
		public ErrorCode result;

	}

	public class ble_msg_attclient_read_by_type_rsp_t : Response
	{
		public Connection connection;
		public ErrorCode result;

	}

	public class ble_msg_attclient_find_information_rsp_t : Response
	{
		public Connection connection;
		public ErrorCode result;

	}

	public class ble_msg_attclient_read_by_handle_rsp_t : Response
	{
		public Connection connection;
		public ErrorCode result;

	}

	public class ble_msg_attclient_attribute_write_rsp_t : Response
	{
		/// <summary>
		/// A plain byte rather than a Connection, so the result of GetConnection cannot be assigned
		/// here; GetUInt8 gives the matching one-byte value.
		/// </summary>
		public byte connection;
		public ErrorCode result;

	}

	public class ble_msg_attclient_write_command_rsp_t : Response
	{
		public byte connection;
		public ErrorCode result;

	}

	public class ble_msg_attclient_indicate_confirm_rsp_t : Response
	{
		/// <summary>
		/// Holds only a result, with no connection field, unlike its neighbours.
		/// </summary>
		public ErrorCode result;

	}

	public class ble_msg_attclient_read_long_rsp_t : Response
	{
		public byte connection;
		public ErrorCode result;

	}

	public class ble_msg_attclient_prepare_write_rsp_t : Response
	{
		public byte connection;
		public ErrorCode result;

	}

	public class ble_msg_attclient_execute_write_rsp_t : Response
	{
		public byte connection;
		public ErrorCode result;

	}

	public class ble_msg_attclient_read_multiple_rsp_t : Response
	{
		public Connection connection;
		public ErrorCode result;

	}

	public class ble_msg_sm_encrypt_start_rsp_t : Response
	{
		/// <summary>
		/// A plain byte named handle rather than a Connection, so it takes GetUInt8 directly.
		/// </summary>
		public byte handle;
		public ErrorCode result;

	}

	public class ble_msg_sm_set_bondable_mode_rsp_t : Response
	{
	}

	public class ble_msg_sm_delete_bonding_rsp_t : Response
	{
		public ErrorCode result;

	}

	public class ble_msg_sm_set_parameters_rsp_t : Response
	{
	}

	public class ble_msg_sm_passkey_entry_rsp_t : Response
	{
		public ErrorCode result;

	}
}
