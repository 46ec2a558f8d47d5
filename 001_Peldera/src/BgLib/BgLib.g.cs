using System.IO.Ports;
using Peldera.DeviceLib;

namespace Peldera.BgLib
{
    public class BgApi
    {
        public ILogger bgLibLogger;
        public IGateway bgLibGateway;

        public void Initialize(ILogger logger, IGateway gateway)
        {
            bgLibLogger = logger;
            bgLibGateway = gateway;
        }

        public void ble_cmd_system_reset(byte boot_in_dfu)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system reset");
            bgLibGateway.SendCommand(
                0
                ,(byte)0
                ,boot_in_dfu
                );
        }

        public void ble_cmd_system_hello()
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system hello");
            bgLibGateway.SendCommand(0, (byte)1);
        }

        public void ble_cmd_system_address_get()
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system address_get");
            bgLibGateway.SendCommand(0, (byte)2);
        }

        public void ble_cmd_system_reg_write(ushort address, byte value)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system reg_write");
            bgLibGateway.SendCommand(
                0
                ,(byte)3
                ,address
                ,value
                );
        }

        public void ble_cmd_system_reg_read(ushort address)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system reg_read");
            bgLibGateway.SendCommand(
                0
                ,(byte)4
                ,address
                );
        }

        public void ble_cmd_system_get_counters()
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system get_counters");
            bgLibGateway.SendCommand(0, (byte)5);
        }

        public void ble_cmd_system_get_connections()
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system get_connections");
            bgLibGateway.SendCommand(0, (byte)6);
        }

        public void ble_cmd_system_read_memory(uint address, byte length)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system read_memory");
            bgLibGateway.SendCommand(
                0
                ,(byte)7
                ,address
                ,length
                );
        }

        public void ble_cmd_system_get_info()
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system get_info");
            bgLibGateway.SendCommand(0, (byte)8);
        }

        public void ble_cmd_system_endpoint_tx(byte endpoint, byte[] data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system endpoint_tx");
            bgLibGateway.SendCommand(
                0
                ,(byte)9
                ,endpoint
                ,data
                );
        }

        public void ble_cmd_system_whitelist_append(Address address, byte address_type)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system whitelist_append");
            bgLibGateway.SendCommand(
                0
                ,(byte)10
                ,address
                ,address_type
                );
        }

        public void ble_cmd_system_whitelist_remove(Address address, byte address_type)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system whitelist_remove");
            bgLibGateway.SendCommand(
                0
                ,(byte)11
                ,address
                ,address_type
                );
        }

        public void ble_cmd_system_whitelist_clear()
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system whitelist_clear");
            bgLibGateway.SendCommand(0, (byte)12);
        }

        public void ble_cmd_system_endpoint_rx(byte endpoint, byte size)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system endpoint_rx");
            bgLibGateway.SendCommand(
                0
                ,(byte)13
                ,endpoint
                ,size
                );
        }

        public void ble_cmd_system_endpoint_set_watermarks(byte endpoint, byte rx, byte tx)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd system endpoint_set_watermarks");
            bgLibGateway.SendCommand(
                0
                ,(byte)14
                ,endpoint
                ,rx
                ,tx
                );
        }

        public void ble_cmd_flash_ps_defrag()
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd flash ps_defrag");
            bgLibGateway.SendCommand(1, (byte)0);
        }

        public void ble_cmd_flash_ps_dump()
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd flash ps_dump");
            bgLibGateway.SendCommand(1, (byte)1);
        }

        public void ble_cmd_flash_ps_erase_all()
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd flash ps_erase_all");
            bgLibGateway.SendCommand(1, (byte)2);
        }

        public void ble_cmd_flash_ps_save(ushort key, byte[] value)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd flash ps_save");
            bgLibGateway.SendCommand(
                1
                ,(byte)3
                ,key
                ,value
                );
        }

        public void ble_cmd_flash_ps_load(ushort key)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd flash ps_load");
            bgLibGateway.SendCommand(
                1
                ,(byte)4
                ,key
                );
        }

        public void ble_cmd_flash_ps_erase(ushort key)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd flash ps_erase");
            bgLibGateway.SendCommand(
                1
                ,(byte)5
                ,key
                );
        }

        public void ble_cmd_flash_erase_page(byte page)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd flash erase_page");
            bgLibGateway.SendCommand(
                1
                ,(byte)6
                ,page
                );
        }

        public void ble_cmd_flash_write_words(ushort address, byte[] words)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd flash write_words");
            bgLibGateway.SendCommand(
                1
                ,(byte)7
                ,address
                ,words
                );
        }

        public void ble_cmd_attributes_write(ushort handle, byte offset, byte[] value)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attributes write");
            bgLibGateway.SendCommand(
                2
                ,(byte)0
                ,handle
                ,offset
                ,value
                );
        }

        public void ble_cmd_attributes_read(ushort handle, ushort offset)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attributes read");
            bgLibGateway.SendCommand(
                2
                ,(byte)1
                ,handle
                ,offset
                );
        }

        public void ble_cmd_attributes_read_type(ushort handle)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attributes read_type");
            bgLibGateway.SendCommand(
                2
                ,(byte)2
                ,handle
                );
        }

        public void ble_cmd_attributes_user_read_response(Connection connection, byte att_error, byte[] value)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attributes user_read_response");
            bgLibGateway.SendCommand(
                2
                ,(byte)3
                ,connection
                ,att_error
                ,value
                );
        }

        public void ble_cmd_attributes_user_write_response(Connection connection, byte att_error)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attributes user_write_response");
            bgLibGateway.SendCommand(
                2
                ,(byte)4
                ,connection
                ,att_error
                );
        }

        public void ble_cmd_connection_disconnect(Connection connection)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd connection disconnect");
            bgLibGateway.SendCommand(
                3
                ,(byte)0
                ,connection
                );
        }

        public void ble_cmd_connection_get_rssi(Connection connection)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd connection get_rssi");
            bgLibGateway.SendCommand(
                3
                ,(byte)1
                ,connection
                );
        }

        public void ble_cmd_connection_update(Connection connection, ushort interval_min, ushort interval_max, ushort latency, ushort timeout)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd connection update");
            bgLibGateway.SendCommand(
                3
                ,(byte)2
                ,connection
                ,interval_min
                ,interval_max
                ,latency
                ,timeout
                );
        }

        public void ble_cmd_connection_version_update(Connection connection)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd connection version_update");
            bgLibGateway.SendCommand(
                3
                ,(byte)3
                ,connection
                );
        }

        public void ble_cmd_connection_channel_map_get(Connection connection)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd connection channel_map_get");
            bgLibGateway.SendCommand(
                3
                ,(byte)4
                ,connection
                );
        }

        public void ble_cmd_connection_channel_map_set(Connection connection, byte[] map)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd connection channel_map_set");
            bgLibGateway.SendCommand(
                3
                ,(byte)5
                ,connection
                ,map
                );
        }

        public void ble_cmd_connection_features_get(Connection connection)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd connection features_get");
            bgLibGateway.SendCommand(
                3
                ,(byte)6
                ,connection
                );
        }

        public void ble_cmd_connection_get_status(Connection connection)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd connection get_status");
            bgLibGateway.SendCommand(
                3
                ,(byte)7
                ,connection
                );
        }

        public void ble_cmd_connection_raw_tx(Connection connection, byte[] data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd connection raw_tx");
            bgLibGateway.SendCommand(
                3
                ,(byte)8
                ,connection
                ,data
                );
        }

        public void ble_cmd_attclient_find_by_type_value(Connection connection, ushort start, ushort end, ushort uuid, byte[] value)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attclient find_by_type_value");
            bgLibGateway.SendCommand(
                4
                ,(byte)0
                ,connection
                ,start
                ,end
                ,uuid
                ,value
                );
        }

        public void ble_cmd_attclient_read_by_group_type(Connection connection, ushort start, ushort end, byte[] uuid)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attclient read_by_group_type");
            bgLibGateway.SendCommand(
                4
                ,(byte)1
                ,connection
                ,start
                ,end
                ,uuid
                );
        }

        public void ble_cmd_attclient_read_by_type(Connection connection, ushort start, ushort end, byte[] uuid)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attclient read_by_type");
            bgLibGateway.SendCommand(
                4
                ,(byte)2
                ,connection
                ,start
                ,end
                ,uuid
                );
        }

        public void ble_cmd_attclient_find_information(Connection connection, ushort start, ushort end)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attclient find_information");
            bgLibGateway.SendCommand(
                4
                ,(byte)3
                ,connection
                ,start
                ,end
                );
        }

        public void ble_cmd_attclient_read_by_handle(Connection connection, ushort chrhandle)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attclient read_by_handle");
            bgLibGateway.SendCommand(
                4
                ,(byte)4
                ,connection
                ,chrhandle
                );
        }

        public void ble_cmd_attclient_attribute_write(byte connection, ushort atthandle, byte[] data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attclient attribute_write");
            bgLibGateway.SendCommand(
                4
                ,(byte)5
                ,connection
                ,atthandle
                ,data
                );
        }

        public void ble_cmd_attclient_write_command(byte connection, ushort atthandle, byte[] data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attclient write_command");
            bgLibGateway.SendCommand(
                4
                ,(byte)6
                ,connection
                ,atthandle
                ,data
                );
        }

        public void ble_cmd_attclient_indicate_confirm(byte connection)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attclient indicate_confirm");
            bgLibGateway.SendCommand(
                4
                ,(byte)7
                ,connection
                );
        }

        public void ble_cmd_attclient_read_long(byte connection, ushort chrhandle)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attclient read_long");
            bgLibGateway.SendCommand(
                4
                ,(byte)8
                ,connection
                ,chrhandle
                );
        }

        public void ble_cmd_attclient_prepare_write(byte connection, ushort atthandle, ushort offset, byte[] data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attclient prepare_write");
            bgLibGateway.SendCommand(
                4
                ,(byte)9
                ,connection
                ,atthandle
                ,offset
                ,data
                );
        }

        public void ble_cmd_attclient_execute_write(Connection connection, byte commit)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attclient execute_write");
            bgLibGateway.SendCommand(
                4
                ,(byte)10
                ,connection
                ,commit
                );
        }

        public void ble_cmd_attclient_read_multiple(Connection connection, byte[] handles)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd attclient read_multiple");
            bgLibGateway.SendCommand(
                4
                ,(byte)11
                ,connection
                ,handles
                );
        }

        public void ble_cmd_sm_encrypt_start(byte handle, byte bonding)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd sm encrypt_start");
            bgLibGateway.SendCommand(
                5
                ,(byte)0
                ,handle
                ,bonding
                );
        }

        public void ble_cmd_sm_set_bondable_mode(byte bondable)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd sm set_bondable_mode");
            bgLibGateway.SendCommand(
                5
                ,(byte)1
                ,bondable
                );
        }

        public void ble_cmd_sm_delete_bonding(byte handle)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd sm delete_bonding");
            bgLibGateway.SendCommand(
                5
                ,(byte)2
                ,handle
                );
        }

        public void ble_cmd_sm_set_parameters(byte mitm, byte min_key_size, byte io_capabilities)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd sm set_parameters");
            bgLibGateway.SendCommand(
                5
                ,(byte)3
                ,mitm
                ,min_key_size
                ,io_capabilities
                );
        }

        public void ble_cmd_sm_passkey_entry(byte handle, uint passkey)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd sm passkey_entry");
            bgLibGateway.SendCommand(
                5
                ,(byte)4
                ,handle
                ,passkey
                );
        }

        public void ble_cmd_sm_get_bonds()
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd sm get_bonds");
            bgLibGateway.SendCommand(5, (byte)5);
        }

        public void ble_cmd_sm_set_oob_data(byte[] oob)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd sm set_oob_data");
            bgLibGateway.SendCommand(
                5
                ,(byte)6
                ,oob
                );
        }

        public void ble_cmd_gap_set_privacy_flags(byte peripheral_privacy, byte central_privacy)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd gap set_privacy_flags");
            bgLibGateway.SendCommand(
                6
                ,(byte)0
                ,peripheral_privacy
                ,central_privacy
                );
        }

        public void ble_cmd_gap_set_mode(byte discover, byte connect)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd gap set_mode");
            bgLibGateway.SendCommand(
                6
                ,(byte)1
                ,discover
                ,connect
                );
        }

        public void ble_cmd_gap_discover(byte mode)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd gap discover");
            bgLibGateway.SendCommand(
                6
                ,(byte)2
                ,mode
                );
        }

        public void ble_cmd_gap_connect_direct(Address address, byte addr_type, ushort conn_interval_min, ushort conn_interval_max, ushort timeout, ushort latency)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd gap connect_direct");
            bgLibGateway.SendCommand(
                6
                ,(byte)3
                ,address
                ,addr_type
                ,conn_interval_min
                ,conn_interval_max
                ,timeout
                ,latency
                );
        }

        public void ble_cmd_gap_end_procedure()
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd gap end_procedure");
            bgLibGateway.SendCommand(6, (byte)4);
        }

        public void ble_cmd_gap_connect_selective(ushort conn_interval_min, ushort conn_interval_max, ushort timeout, ushort latency)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd gap connect_selective");
            bgLibGateway.SendCommand(
                6
                ,(byte)5
                ,conn_interval_min
                ,conn_interval_max
                ,timeout
                ,latency
                );
        }

        public void ble_cmd_gap_set_filtering(byte scan_policy, byte adv_policy, byte scan_duplicate_filtering)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd gap set_filtering");
            bgLibGateway.SendCommand(
                6
                ,(byte)6
                ,scan_policy
                ,adv_policy
                ,scan_duplicate_filtering
                );
        }

        public void ble_cmd_gap_set_scan_parameters(ushort scan_interval, ushort scan_window, byte active)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd gap set_scan_parameters");
            bgLibGateway.SendCommand(
                6
                ,(byte)7
                ,scan_interval
                ,scan_window
                ,active
                );
        }

        public void ble_cmd_gap_set_adv_parameters(ushort adv_interval_min, ushort adv_interval_max, byte adv_channels)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd gap set_adv_parameters");
            bgLibGateway.SendCommand(
                6
                ,(byte)8
                ,adv_interval_min
                ,adv_interval_max
                ,adv_channels
                );
        }

        public void ble_cmd_gap_set_adv_data(byte set_scanrsp, byte[] adv_data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd gap set_adv_data");
            bgLibGateway.SendCommand(
                6
                ,(byte)9
                ,set_scanrsp
                ,adv_data
                );
        }

        public void ble_cmd_gap_set_directed_connectable_mode(Address address, byte addr_type)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd gap set_directed_connectable_mode");
            bgLibGateway.SendCommand(
                6
                ,(byte)10
                ,address
                ,addr_type
                );
        }

        public void ble_cmd_hardware_io_port_config_irq(byte port, byte enable_bits, byte falling_edge)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd hardware io_port_config_irq");
            bgLibGateway.SendCommand(
                7
                ,(byte)0
                ,port
                ,enable_bits
                ,falling_edge
                );
        }

        public void ble_cmd_hardware_set_soft_timer(uint time, byte handle, byte single_shot)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd hardware set_soft_timer");
            bgLibGateway.SendCommand(
                7
                ,(byte)1
                ,time
                ,handle
                ,single_shot
                );
        }

        public void ble_cmd_hardware_adc_read(byte input, byte decimation, byte reference_selection)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd hardware adc_read");
            bgLibGateway.SendCommand(
                7
                ,(byte)2
                ,input
                ,decimation
                ,reference_selection
                );
        }

        public void ble_cmd_hardware_io_port_config_direction(byte port, byte direction)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd hardware io_port_config_direction");
            bgLibGateway.SendCommand(
                7
                ,(byte)3
                ,port
                ,direction
                );
        }

        public void ble_cmd_hardware_io_port_config_function(byte port, byte function)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd hardware io_port_config_function");
            bgLibGateway.SendCommand(
                7
                ,(byte)4
                ,port
                ,function
                );
        }

        public void ble_cmd_hardware_io_port_config_pull(byte port, byte tristate_mask, byte pull_up)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd hardware io_port_config_pull");
            bgLibGateway.SendCommand(
                7
                ,(byte)5
                ,port
                ,tristate_mask
                ,pull_up
                );
        }

        public void ble_cmd_hardware_io_port_write(byte port, byte mask, byte data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd hardware io_port_write");
            bgLibGateway.SendCommand(
                7
                ,(byte)6
                ,port
                ,mask
                ,data
                );
        }

        public void ble_cmd_hardware_io_port_read(byte port, byte mask)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd hardware io_port_read");
            bgLibGateway.SendCommand(
                7
                ,(byte)7
                ,port
                ,mask
                );
        }

        public void ble_cmd_hardware_spi_config(byte channel, byte polarity, byte phase, byte bit_order, byte baud_e, byte baud_m)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd hardware spi_config");
            bgLibGateway.SendCommand(
                7
                ,(byte)8
                ,channel
                ,polarity
                ,phase
                ,bit_order
                ,baud_e
                ,baud_m
                );
        }

        public void ble_cmd_hardware_spi_transfer(byte channel, byte[] data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd hardware spi_transfer");
            bgLibGateway.SendCommand(
                7
                ,(byte)9
                ,channel
                ,data
                );
        }

        public void ble_cmd_hardware_i2c_read(byte address, byte stop, byte length)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd hardware i2c_read");
            bgLibGateway.SendCommand(
                7
                ,(byte)10
                ,address
                ,stop
                ,length
                );
        }

        public void ble_cmd_hardware_i2c_write(byte address, byte stop, byte[] data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd hardware i2c_write");
            bgLibGateway.SendCommand(
                7
                ,(byte)11
                ,address
                ,stop
                ,data
                );
        }

        public void ble_cmd_hardware_set_txpower(DBM power)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd hardware set_txpower");
            bgLibGateway.SendCommand(
                7
                ,(byte)12
                ,power
                );
        }

        public void ble_cmd_hardware_timer_comparator(byte timer, byte channel, byte mode, ushort comparator_value)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd hardware timer_comparator");
            bgLibGateway.SendCommand(
                7
                ,(byte)13
                ,timer
                ,channel
                ,mode
                ,comparator_value
                );
        }

        public void ble_cmd_test_phy_tx(byte channel, byte length, byte type)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd test phy_tx");
            bgLibGateway.SendCommand(
                8
                ,(byte)0
                ,channel
                ,length
                ,type
                );
        }

        public void ble_cmd_test_phy_rx(byte channel)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd test phy_rx");
            bgLibGateway.SendCommand(
                8
                ,(byte)1
                ,channel
                );
        }

        public void ble_cmd_test_phy_end()
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd test phy_end");
            bgLibGateway.SendCommand(8, (byte)2);
        }

        public void ble_cmd_test_phy_reset()
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd test phy_reset");
            bgLibGateway.SendCommand(8, (byte)3);
        }

        public void ble_cmd_test_get_channel_map()
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd test get_channel_map");
            bgLibGateway.SendCommand(8, (byte)4);
        }

        public void ble_cmd_test_debug(byte[] input)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: send cmd test debug");
            bgLibGateway.SendCommand(
                8
                ,(byte)5
                ,input
                );
        }
    }
}
