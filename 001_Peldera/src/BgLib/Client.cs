/*
 * Receives decoded BGLib responses and events through one public virtual method per message type,
 * each named ble_rsp_* or ble_evt_* and grouped by subsystem (system, flash, attributes,
 * connection, attclient, sm, gap, hardware, test). Every method body is empty, so a consumer
 * subclasses Client and overrides only the handlers it needs, and any handler left alone ignores
 * its message. The class holds no fields, so handlers share no state unless a subclass adds some.
 * Nothing here requires the handlers to be called in any order, and each call gets one message
 * object and returns nothing.
 */
namespace Peldera.BgLib
{
    /* base Client class for BGLib C# implementation */
    public class Client
    {

        /* ***** system methods and events ***** */


        /* method-related handlers */
        public virtual void ble_rsp_system_hello(ble_msg_system_hello_rsp_t msg) { }
        public virtual void ble_rsp_system_address_get(ble_msg_system_address_get_rsp_t msg) { }
        public virtual void ble_rsp_system_reg_write(ble_msg_system_reg_write_rsp_t msg) { }
        public virtual void ble_rsp_system_reg_read(ble_msg_system_reg_read_rsp_t msg) { }
        public virtual void ble_rsp_system_get_counters(ble_msg_system_get_counters_rsp_t msg) { }
        public virtual void ble_rsp_system_get_connections(ble_msg_system_get_connections_rsp_t msg) { }
        public virtual void ble_rsp_system_read_memory(ble_msg_system_read_memory_rsp_t msg) { }
        public virtual void ble_rsp_system_get_info(ble_msg_system_get_info_rsp_t msg) { }
        public virtual void ble_rsp_system_endpoint_tx(ble_msg_system_endpoint_tx_rsp_t msg) { }
        public virtual void ble_rsp_system_whitelist_append(ble_msg_system_whitelist_append_rsp_t msg) { }
        public virtual void ble_rsp_system_whitelist_remove(ble_msg_system_whitelist_remove_rsp_t msg) { }
        public virtual void ble_rsp_system_whitelist_clear(ble_msg_system_whitelist_clear_rsp_t msg) { }
        public virtual void ble_rsp_system_endpoint_rx(ble_msg_system_endpoint_rx_rsp_t msg) { }
        public virtual void ble_rsp_system_endpoint_set_watermarks(ble_msg_system_endpoint_set_watermarks_rsp_t msg) { }

        /* event-related handlers */
        public virtual void ble_evt_system_boot(ble_msg_system_boot_evt_t msg) { }
        /// <summary>
        /// The debug event's only field is a raw data byte array, passed on undecoded.
        /// </summary>
        public virtual void ble_evt_system_debug(ble_msg_system_debug_evt_t msg) { }
        /// <summary>
        /// The rx watermark message names the endpoint that fired, and its data byte is nonzero
        /// when data is available.
        /// </summary>
        public virtual void ble_evt_system_endpoint_watermark_rx(ble_msg_system_endpoint_watermark_rx_evt_t msg) { }
        /// <summary>
        /// This mirrors the rx case, but here a nonzero data byte means transmit space is free, not
        /// that data has arrived.
        /// </summary>
        public virtual void ble_evt_system_endpoint_watermark_tx(ble_msg_system_endpoint_watermark_tx_evt_t msg) { }
        /// <summary>
        /// reason uses the ErrorCode type even for the zero timeout case, and address is a 16-bit
        /// instruction address.
        /// </summary>
        public virtual void ble_evt_system_script_failure(ble_msg_system_script_failure_evt_t msg) { }


        /* ***** flash methods and events ***** */


        /* method-related handlers */
        public virtual void ble_rsp_flash_ps_defrag(ble_msg_flash_ps_defrag_rsp_t msg) { }
        public virtual void ble_rsp_flash_ps_dump(ble_msg_flash_ps_dump_rsp_t msg) { }
        public virtual void ble_rsp_flash_ps_erase_all(ble_msg_flash_ps_erase_all_rsp_t msg) { }
        public virtual void ble_rsp_flash_ps_save(ble_msg_flash_ps_save_rsp_t msg) { }
        public virtual void ble_rsp_flash_ps_load(ble_msg_flash_ps_load_rsp_t msg) { }
        public virtual void ble_rsp_flash_ps_erase(ble_msg_flash_ps_erase_rsp_t msg) { }
        public virtual void ble_rsp_flash_erase_page(ble_msg_flash_erase_page_rsp_t msg) { }
        public virtual void ble_rsp_flash_write_words(ble_msg_flash_write_words_rsp_t msg) { }

        /* event-related handlers */
        public virtual void ble_evt_flash_ps_key(ble_msg_flash_ps_key_evt_t msg) { }


        /* ***** attributes methods and events ***** */


        /* method-related handlers */
        public virtual void ble_rsp_attributes_write(ble_msg_attributes_write_rsp_t msg) { }
        public virtual void ble_rsp_attributes_read(ble_msg_attributes_read_rsp_t msg) { }
        public virtual void ble_rsp_attributes_read_type(ble_msg_attributes_read_type_rsp_t msg) { }
        public virtual void ble_rsp_attributes_user_read_response(ble_msg_attributes_user_read_response_rsp_t msg) { }
        public virtual void ble_rsp_attributes_user_write_response(ble_msg_attributes_user_write_response_rsp_t msg) { }

        /* event-related handlers */
        public virtual void ble_evt_attributes_value(ble_msg_attributes_value_evt_t msg) { }
        /// <summary>
        /// maxsize is a byte, so one request never asks for more than 255 bytes, starting at
        /// offset.
        /// </summary>
        public virtual void ble_evt_attributes_user_read_request(ble_msg_attributes_user_read_request_evt_t msg) { }
        /// <summary>
        /// Unlike most attribute events, the status message has no connection field, only a handle
        /// and a flags byte.
        /// </summary>
        public virtual void ble_evt_attributes_status(ble_msg_attributes_status_evt_t msg) { }


        /* ***** connection methods and events ***** */


        /* method-related handlers */
        public virtual void ble_rsp_connection_disconnect(ble_msg_connection_disconnect_rsp_t msg) { }
        public virtual void ble_rsp_connection_get_rssi(ble_msg_connection_get_rssi_rsp_t msg) { }
        public virtual void ble_rsp_connection_update(ble_msg_connection_update_rsp_t msg) { }
        public virtual void ble_rsp_connection_version_update(ble_msg_connection_version_update_rsp_t msg) { }
        public virtual void ble_rsp_connection_channel_map_get(ble_msg_connection_channel_map_get_rsp_t msg) { }
        public virtual void ble_rsp_connection_channel_map_set(ble_msg_connection_channel_map_set_rsp_t msg) { }
        public virtual void ble_rsp_connection_features_get(ble_msg_connection_features_get_rsp_t msg) { }
        public virtual void ble_rsp_connection_get_status(ble_msg_connection_get_status_rsp_t msg) { }
        public virtual void ble_rsp_connection_raw_tx(ble_msg_connection_raw_tx_rsp_t msg) { }

        /* event-related handlers */
        public virtual void ble_evt_connection_status(ble_msg_connection_status_evt_t msg) { }
        public virtual void ble_evt_connection_version_ind(ble_msg_connection_version_ind_evt_t msg) { }
        /// <summary>
        /// features is a byte-array bitmask, so an override has to test the bits itself.
        /// </summary>
        public virtual void ble_evt_connection_feature_ind(ble_msg_connection_feature_ind_evt_t msg) { }
        /// <summary>
        /// data arrives as an unparsed byte array for the given connection.
        /// </summary>
        public virtual void ble_evt_connection_raw_rx(ble_msg_connection_raw_rx_evt_t msg) { }
        /// <summary>
        /// The disconnect reason shares the ErrorCode type with attclient procedure results.
        /// </summary>
        public virtual void ble_evt_connection_disconnected(ble_msg_connection_disconnected_evt_t msg) { }


        /* ***** attclient methods and events ***** */


        /* method-related handlers */
        public virtual void ble_rsp_attclient_find_by_type_value(ble_msg_attclient_find_by_type_value_rsp_t msg) { }
        public virtual void ble_rsp_attclient_read_by_group_type(ble_msg_attclient_read_by_group_type_rsp_t msg) { }
        public virtual void ble_rsp_attclient_read_by_type(ble_msg_attclient_read_by_type_rsp_t msg) { }
        public virtual void ble_rsp_attclient_find_information(ble_msg_attclient_find_information_rsp_t msg) { }
        public virtual void ble_rsp_attclient_read_by_handle(ble_msg_attclient_read_by_handle_rsp_t msg) { }
        public virtual void ble_rsp_attclient_attribute_write(ble_msg_attclient_attribute_write_rsp_t msg) { }
        public virtual void ble_rsp_attclient_write_command(ble_msg_attclient_write_command_rsp_t msg) { }
        public virtual void ble_rsp_attclient_indicate_confirm(ble_msg_attclient_indicate_confirm_rsp_t msg) { }
        public virtual void ble_rsp_attclient_read_long(ble_msg_attclient_read_long_rsp_t msg) { }
        public virtual void ble_rsp_attclient_prepare_write(ble_msg_attclient_prepare_write_rsp_t msg) { }
        public virtual void ble_rsp_attclient_execute_write(ble_msg_attclient_execute_write_rsp_t msg) { }
        public virtual void ble_rsp_attclient_read_multiple(ble_msg_attclient_read_multiple_rsp_t msg) { }

        /* event-related handlers */
        public virtual void ble_evt_attclient_indicated(ble_msg_attclient_indicated_evt_t msg) { }
        /// <summary>
        /// result is paired with chrhandle, so an override can tell which characteristic handle the
        /// completion refers to.
        /// </summary>
        public virtual void ble_evt_attclient_procedure_completed(ble_msg_attclient_procedure_completed_evt_t msg) { }
        /// <summary>
        /// Each message gives one group as a first-to-last handle range, for example start 1 and
        /// end 5 covering five handles. Because Client keeps no state, an override that needs a
        /// full list must collect the groups itself.
        /// </summary>
        public virtual void ble_evt_attclient_group_found(ble_msg_attclient_group_found_evt_t msg) { }
        /// <summary>
        /// Gives both the declaration handle chrdecl and the value handle value, along with a
        /// properties byte and the UUID bytes.
        /// </summary>
        public virtual void ble_evt_attclient_attribute_found(ble_msg_attclient_attribute_found_evt_t msg) { }
        /// <summary>
        /// Each message carries one handle and its UUID bytes.
        /// </summary>
        public virtual void ble_evt_attclient_find_information_found(ble_msg_attclient_find_information_found_evt_t msg) { }
        /// <summary>
        /// value is a raw byte array tagged with a type byte and is not decoded here.
        /// </summary>
        public virtual void ble_evt_attclient_attribute_value(ble_msg_attclient_attribute_value_evt_t msg) { }
        /// <summary>
        /// The only data is a byte array named handles; there is no separate count field.
        /// </summary>
        public virtual void ble_evt_attclient_read_multiple_response(ble_msg_attclient_read_multiple_response_evt_t msg) { }


        /* ***** sm methods and events ***** */


        /* method-related handlers */
        public virtual void ble_rsp_sm_encrypt_start(ble_msg_sm_encrypt_start_rsp_t msg) { }
        public virtual void ble_rsp_sm_set_bondable_mode(ble_msg_sm_set_bondable_mode_rsp_t msg) { }
        public virtual void ble_rsp_sm_delete_bonding(ble_msg_sm_delete_bonding_rsp_t msg) { }
        public virtual void ble_rsp_sm_set_parameters(ble_msg_sm_set_parameters_rsp_t msg) { }
        public virtual void ble_rsp_sm_passkey_entry(ble_msg_sm_passkey_entry_rsp_t msg) { }
        /// <summary>
        /// The response holds just a byte count of bonds; the entries themselves are not part of
        /// this message.
        /// </summary>
        public virtual void ble_rsp_sm_get_bonds(ble_msg_sm_get_bonds_rsp_t msg) { }
        /// <summary>
        /// The set_oob_data response type declares no fields, so an override learns only that it
        /// arrived.
        /// </summary>
        public virtual void ble_rsp_sm_set_oob_data(ble_msg_sm_set_oob_data_rsp_t msg) { }

        /* event-related handlers */
        public virtual void ble_evt_sm_smp_data(ble_msg_sm_smp_data_evt_t msg) { }
        /// <summary>
        /// result here is a plain ushort, not ErrorCode, with 0 meaning success.
        /// </summary>
        public virtual void ble_evt_sm_bonding_fail(ble_msg_sm_bonding_fail_evt_t msg) { }
        public virtual void ble_evt_sm_passkey_display(ble_msg_sm_passkey_display_evt_t msg) { }
        /// <summary>
        /// Carries only the bonding handle; the passkey itself is not in this message.
        /// </summary>
        public virtual void ble_evt_sm_passkey_request(ble_msg_sm_passkey_request_evt_t msg) { }
        /// <summary>
        /// keys is a bitmask and mitm is a nonzero flag, both reported per bond handle.
        /// </summary>
        public virtual void ble_evt_sm_bond_status(ble_msg_sm_bond_status_evt_t msg) { }


        /* ***** gap methods and events ***** */


        /* method-related handlers */
        public virtual void ble_rsp_gap_set_privacy_flags(ble_msg_gap_set_privacy_flags_rsp_t msg) { }
        public virtual void ble_rsp_gap_set_mode(ble_msg_gap_set_mode_rsp_t msg) { }
        /// <summary>
        /// The discover response holds only an ErrorCode result and no device data.
        /// </summary>
        public virtual void ble_rsp_gap_discover(ble_msg_gap_discover_rsp_t msg) { }
        /// <summary>
        /// Returns the new connection handle as a raw byte, whereas events use the Connection type
        /// for that role.
        /// </summary>
        public virtual void ble_rsp_gap_connect_direct(ble_msg_gap_connect_direct_rsp_t msg) { }
        public virtual void ble_rsp_gap_end_procedure(ble_msg_gap_end_procedure_rsp_t msg) { }
        /// <summary>
        /// Same shape as connect_direct: an ErrorCode result plus a byte connection_handle.
        /// </summary>
        public virtual void ble_rsp_gap_connect_selective(ble_msg_gap_connect_selective_rsp_t msg) { }
        public virtual void ble_rsp_gap_set_filtering(ble_msg_gap_set_filtering_rsp_t msg) { }
        public virtual void ble_rsp_gap_set_scan_parameters(ble_msg_gap_set_scan_parameters_rsp_t msg) { }
        public virtual void ble_rsp_gap_set_adv_parameters(ble_msg_gap_set_adv_parameters_rsp_t msg) { }
        public virtual void ble_rsp_gap_set_adv_data(ble_msg_gap_set_adv_data_rsp_t msg) { }
        public virtual void ble_rsp_gap_set_directed_connectable_mode(ble_msg_gap_set_directed_connectable_mode_rsp_t msg) { }

        /* event-related handlers */
        public virtual void ble_evt_gap_scan_response(ble_msg_gap_scan_response_evt_t msg) { }
        /// <summary>
        /// Both modes arrive as raw bytes, discover 0 to 4 and connect 0 to 3. For example,
        /// discover 2 with connect 2 means general discoverable and undirected connectable, per the
        /// tables on those fields.
        /// </summary>
        public virtual void ble_evt_gap_mode_changed(ble_msg_gap_mode_changed_evt_t msg) { }


        /* ***** hardware methods and events ***** */


        /* method-related handlers */
        public virtual void ble_rsp_hardware_io_port_config_irq(ble_msg_hardware_io_port_config_irq_rsp_t msg) { }
        public virtual void ble_rsp_hardware_set_soft_timer(ble_msg_hardware_set_soft_timer_rsp_t msg) { }
        /// <summary>
        /// This response carries only a result. Sample values are in the separate adc_result event
        /// type.
        /// </summary>
        public virtual void ble_rsp_hardware_adc_read(ble_msg_hardware_adc_read_rsp_t msg) { }
        public virtual void ble_rsp_hardware_io_port_config_direction(ble_msg_hardware_io_port_config_direction_rsp_t msg) { }
        public virtual void ble_rsp_hardware_io_port_config_function(ble_msg_hardware_io_port_config_function_rsp_t msg) { }
        public virtual void ble_rsp_hardware_io_port_config_pull(ble_msg_hardware_io_port_config_pull_rsp_t msg) { }
        public virtual void ble_rsp_hardware_io_port_write(ble_msg_hardware_io_port_write_rsp_t msg) { }
        /// <summary>
        /// Along with the result, returns the port and one data byte holding that port's input
        /// value.
        /// </summary>
        public virtual void ble_rsp_hardware_io_port_read(ble_msg_hardware_io_port_read_rsp_t msg) { }
        public virtual void ble_rsp_hardware_spi_config(ble_msg_hardware_spi_config_rsp_t msg) { }
        /// <summary>
        /// Returns the channel and the transferred bytes in data along with the result.
        /// </summary>
        public virtual void ble_rsp_hardware_spi_transfer(ble_msg_hardware_spi_transfer_rsp_t msg) { }
        /// <summary>
        /// A result of 0 means success, and data holds the bytes read from the device.
        /// </summary>
        public virtual void ble_rsp_hardware_i2c_read(ble_msg_hardware_i2c_read_rsp_t msg) { }
        /// <summary>
        /// There is no result field; written counts the bytes that succeeded. For example, sending
        /// 4 bytes and getting written 2 means a partial write.
        /// </summary>
        public virtual void ble_rsp_hardware_i2c_write(ble_msg_hardware_i2c_write_rsp_t msg) { }
        /// <summary>
        /// The set_txpower response type is empty, so msg has nothing to read.
        /// </summary>
        public virtual void ble_rsp_hardware_set_txpower(ble_msg_hardware_set_txpower_rsp_t msg) { }
        public virtual void ble_rsp_hardware_timer_comparator(ble_msg_hardware_timer_comparator_rsp_t msg) { }

        /* event-related handlers */
        public virtual void ble_evt_hardware_io_port_status(ble_msg_hardware_io_port_status_evt_t msg) { }
        /// <summary>
        /// The handle byte tells which timer fired: 0 to 3 are 32-bit timers and 4 or 5 are 16-bit.
        /// </summary>
        public virtual void ble_evt_hardware_soft_timer(ble_msg_hardware_soft_timer_evt_t msg) { }
        /// <summary>
        /// value is a signed short, so samples can be negative; input names the ADC input.
        /// </summary>
        public virtual void ble_evt_hardware_adc_result(ble_msg_hardware_adc_result_evt_t msg) { }


        /* ***** test methods and events ***** */


        /* method-related handlers */
        public virtual void ble_rsp_test_phy_tx(ble_msg_test_phy_tx_rsp_t msg) { }
        /// <summary>
        /// This response is empty; the received-packet count is reported later by phy_end's
        /// counter.
        /// </summary>
        public virtual void ble_rsp_test_phy_rx(ble_msg_test_phy_rx_rsp_t msg) { }
        /// <summary>
        /// counter is a ushort, so it can hold at most 65535.
        /// </summary>
        public virtual void ble_rsp_test_phy_end(ble_msg_test_phy_end_rsp_t msg) { }
        /// <summary>
        /// The phy_reset response type has no fields.
        /// </summary>
        public virtual void ble_rsp_test_phy_reset(ble_msg_test_phy_reset_rsp_t msg) { }
        /// <summary>
        /// channel_map is a byte array of blocked channels.
        /// </summary>
        public virtual void ble_rsp_test_get_channel_map(ble_msg_test_get_channel_map_rsp_t msg) { }
        /// <summary>
        /// What output contains depends on the input given to the debug request.
        /// </summary>
        public virtual void ble_rsp_test_debug(ble_msg_test_debug_rsp_t msg) { }
    }
}
