/*
 * Turns response and event packets into typed message structs and hands each one to a matching
 * method on a Client. DispatchResponse and DispatchEvent first switch on the header's class byte
 * and then on its command byte to pick one private handler. Each handler logs a debug line and
 * wraps the payload in a BinaryDecoder. It then reads fields in a fixed wire order into a fresh
 * struct, logs any result code that is not a success, and calls the bgLibClient method of the same
 * name. Initialize must have stored the logger and client before any packet is dispatched. Class
 * and command pairs that no switch lists are dropped with no log and no callback.
 */
namespace Peldera.BgLib
{
    /// <summary>
    /// Apart from the two references set in Initialize, the class keeps no state between calls:
    /// there is no queue, buffer or pending-request table. Each DispatchResponse or DispatchEvent
    /// call decodes one message and delivers it synchronously before returning. Any exception
    /// thrown by a decoder or a client callback therefore propagates straight back to whoever
    /// called the dispatch method.
    /// </summary>
    public class Dispatch : Peldera.BgLib.IDispatch
    {
        /// <summary>
        /// Passed to every Logging call in the handlers, both the debug trace at entry and the
        /// error line for failed result codes. It is public, so it can be reassigned after
        /// Initialize, and the next dispatched message uses the new value.
        /// </summary>
        public ILogger bgLibLogger;
        /// <summary>
        /// Receives every decoded message. Each handler ends by calling the method whose name is
        /// its own name without the dispatch_ prefix. If this field is still null when a known
        /// class and command pair arrives, that call throws NullReferenceException after the
        /// payload has already been decoded.
        /// </summary>
        public Client bgLibClient;

        /// <summary>
        /// Stores both collaborators and must run before the first DispatchResponse or
        /// DispatchEvent call, because every handler calls through bgLibClient. Calling it again
        /// replaces both references, and later messages go to the new client. Neither argument is
        /// checked, so a null is stored as given and only fails when it is first used.
        /// </summary>
        public void Initialize(ILogger logger, Client client)
        {
            bgLibLogger = logger;
            bgLibClient = client;
        }

        /// <summary>
        /// The hello reply carries no decoded fields. The client receives a struct as constructed,
        /// and the callback itself is the signal that the reply came back. Any payload bytes are
        /// left unread.
        /// </summary>
        private void dispatch_ble_rsp_system_hello(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response system hello");
            Peldera.BgLib.ble_msg_system_hello_rsp_t data_retval = new Peldera.BgLib.ble_msg_system_hello_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_system_hello(data_retval);
        }

        /// <summary>
        /// The payload starts with a single address, read through GetAddress. Nothing after the
        /// address is examined, so any trailing bytes have no effect on what the client receives.
        /// </summary>
        private void dispatch_ble_rsp_system_address_get(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response system address_get");
            Peldera.BgLib.ble_msg_system_address_get_rsp_t data_retval = new Peldera.BgLib.ble_msg_system_address_get_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.address = binary_decoder.GetAddress();

            bgLibClient.ble_rsp_system_address_get(data_retval);
        }

        /// <summary>
        /// Reads only the result code. A code that fails IsSuccess produces an error log line built
        /// from the code's ToString text. The struct is still delivered afterwards, so the client
        /// also sees failed writes and must check result itself.
        /// </summary>
        private void dispatch_ble_rsp_system_reg_write(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response system reg_write");
            Peldera.BgLib.ble_msg_system_reg_write_rsp_t data_retval = new Peldera.BgLib.ble_msg_system_reg_write_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            // IsSuccess decides only whether an error line is written. It does not gate delivery:
            // the callback below runs on both the success and the failure path.
            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error system reg_write " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_system_reg_write(data_retval);
        }

        /// <summary>
        /// Decodes a 16-bit register address followed by an 8-bit value. The Get calls take
        /// consecutive fields with no offsets, so their order must match the wire layout. For
        /// example, with a three-byte payload the first two bytes form address and the third
        /// becomes value.
        /// </summary>
        private void dispatch_ble_rsp_system_reg_read(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response system reg_read");
            Peldera.BgLib.ble_msg_system_reg_read_rsp_t data_retval = new Peldera.BgLib.ble_msg_system_reg_read_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            // The address must be read before the value. Swapping these two calls would build the
            // address from the wrong bytes and take the value from the middle of the address.
            data_retval.address = binary_decoder.GetUInt16();
            data_retval.value = binary_decoder.GetUInt8();

            bgLibClient.ble_rsp_system_reg_read(data_retval);
        }

        /// <summary>
        /// Five one-byte counters are read in a fixed order: txok, txretry, rxok, rxfail and then
        /// mbuf. For example, payload bytes 3, 0, 7, 1, 2 give txok 3, txretry 0, rxok 7, rxfail 1
        /// and mbuf 2.
        /// </summary>
        private void dispatch_ble_rsp_system_get_counters(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response system get_counters");
            Peldera.BgLib.ble_msg_system_get_counters_rsp_t data_retval = new Peldera.BgLib.ble_msg_system_get_counters_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.txok = binary_decoder.GetUInt8();
            data_retval.txretry = binary_decoder.GetUInt8();
            data_retval.rxok = binary_decoder.GetUInt8();
            data_retval.rxfail = binary_decoder.GetUInt8();
            data_retval.mbuf = binary_decoder.GetUInt8();

            bgLibClient.ble_rsp_system_get_counters(data_retval);
        }

        /// <summary>
        /// Only maxconn is taken from the payload, as one unsigned byte, so its range is 0 to 255.
        /// </summary>
        private void dispatch_ble_rsp_system_get_connections(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response system get_connections");
            Peldera.BgLib.ble_msg_system_get_connections_rsp_t data_retval = new Peldera.BgLib.ble_msg_system_get_connections_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.maxconn = binary_decoder.GetUInt8();

            bgLibClient.ble_rsp_system_get_connections(data_retval);
        }

        /// <summary>
        /// Reads a 32-bit address, then passes the rest of the payload to GetByteArray for data.
        /// The address has to be consumed first, otherwise the byte array would begin four bytes
        /// too early and include the address bytes.
        /// </summary>
        private void dispatch_ble_rsp_system_read_memory(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response system read_memory");
            Peldera.BgLib.ble_msg_system_read_memory_rsp_t data_retval = new Peldera.BgLib.ble_msg_system_read_memory_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.address = binary_decoder.GetUInt32();
            data_retval.data = binary_decoder.GetByteArray();

            bgLibClient.ble_rsp_system_read_memory(data_retval);
        }

        /// <summary>
        /// Decodes five 16-bit fields (major, minor, patch, build, ll_version) and then two 8-bit
        /// fields (protocol_version, hw), which is twelve bytes when each Get reads its type's
        /// width. The boot event handler decodes exactly the same sequence, so a change to this
        /// layout has to be mirrored there.
        /// </summary>
        private void dispatch_ble_rsp_system_get_info(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response system get_info");
            Peldera.BgLib.ble_msg_system_get_info_rsp_t data_retval = new Peldera.BgLib.ble_msg_system_get_info_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.major = binary_decoder.GetUInt16();
            data_retval.minor = binary_decoder.GetUInt16();
            data_retval.patch = binary_decoder.GetUInt16();
            data_retval.build = binary_decoder.GetUInt16();
            data_retval.ll_version = binary_decoder.GetUInt16();
            // The two single-byte fields come after all five 16-bit ones. Moving protocol_version
            // earlier would shift every later field by one byte.
            data_retval.protocol_version = binary_decoder.GetUInt8();
            data_retval.hw = binary_decoder.GetUInt8();

            bgLibClient.ble_rsp_system_get_info(data_retval);
        }

        /// <summary>
        /// The reply holds only the result code. A failure is logged at error level under the name
        /// "system endpoint_tx", and the struct is then forwarded whatever the outcome.
        /// </summary>
        private void dispatch_ble_rsp_system_endpoint_tx(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response system endpoint_tx");
            Peldera.BgLib.ble_msg_system_endpoint_tx_rsp_t data_retval = new Peldera.BgLib.ble_msg_system_endpoint_tx_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error system endpoint_tx " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_system_endpoint_tx(data_retval);
        }

        /// <summary>
        /// Result-only reply. The error text joins the class and command names, here "system
        /// whitelist_append", so a log line can be matched to this handler. Delivery to the client
        /// does not depend on the check.
        /// </summary>
        private void dispatch_ble_rsp_system_whitelist_append(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response system whitelist_append");
            Peldera.BgLib.ble_msg_system_whitelist_append_rsp_t data_retval = new Peldera.BgLib.ble_msg_system_whitelist_append_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error system whitelist_append " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_system_whitelist_append(data_retval);
        }

        /// <summary>
        /// Result-only reply, handled the same way as whitelist_append. A failing code is logged
        /// and then passed on inside the struct to ble_rsp_system_whitelist_remove.
        /// </summary>
        private void dispatch_ble_rsp_system_whitelist_remove(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response system whitelist_remove");
            Peldera.BgLib.ble_msg_system_whitelist_remove_rsp_t data_retval = new Peldera.BgLib.ble_msg_system_whitelist_remove_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error system whitelist_remove " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_system_whitelist_remove(data_retval);
        }

        /// <summary>
        /// Delivered with no decoded fields. The client learns only that the clear was answered,
        /// because the struct reaches the callback as constructed.
        /// </summary>
        private void dispatch_ble_rsp_system_whitelist_clear(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response system whitelist_clear");
            Peldera.BgLib.ble_msg_system_whitelist_clear_rsp_t data_retval = new Peldera.BgLib.ble_msg_system_whitelist_clear_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_system_whitelist_clear(data_retval);
        }

        /// <summary>
        /// The result code is read and checked before the data field. The error line is therefore
        /// written in the middle of decoding, and GetByteArray still runs on failure, so the client
        /// gets both the code and whatever bytes follow it.
        /// </summary>
        private void dispatch_ble_rsp_system_endpoint_rx(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response system endpoint_rx");
            Peldera.BgLib.ble_msg_system_endpoint_rx_rsp_t data_retval = new Peldera.BgLib.ble_msg_system_endpoint_rx_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error system endpoint_rx " + data_retval.result.ToString());
            }

            // This runs after the IsSuccess branch on both paths. Moving it above the result read
            // would misplace the code, because the decoder reads fields in sequence.
            data_retval.data = binary_decoder.GetByteArray();

            bgLibClient.ble_rsp_system_endpoint_rx(data_retval);
        }

        /// <summary>
        /// Result-only reply for the watermark setting. A non-success code is logged and still
        /// forwarded, the same as the other result-only system replies.
        /// </summary>
        private void dispatch_ble_rsp_system_endpoint_set_watermarks(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response system endpoint_set_watermarks");
            Peldera.BgLib.ble_msg_system_endpoint_set_watermarks_rsp_t data_retval = new Peldera.BgLib.ble_msg_system_endpoint_set_watermarks_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error system endpoint_set_watermarks " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_system_endpoint_set_watermarks(data_retval);
        }

        /// <summary>
        /// The boot event decodes the same seven fields in the same order as the get_info reply. It
        /// arrives unsolicited through DispatchEvent (class 0x00, command 0x00) rather than as the
        /// answer to a request.
        /// </summary>
        private void dispatch_ble_evt_system_boot(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event system boot");
            Peldera.BgLib.ble_msg_system_boot_evt_t data_retval = new Peldera.BgLib.ble_msg_system_boot_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.major = binary_decoder.GetUInt16();
            data_retval.minor = binary_decoder.GetUInt16();
            data_retval.patch = binary_decoder.GetUInt16();
            data_retval.build = binary_decoder.GetUInt16();
            data_retval.ll_version = binary_decoder.GetUInt16();
            data_retval.protocol_version = binary_decoder.GetUInt8();
            data_retval.hw = binary_decoder.GetUInt8();

            bgLibClient.ble_evt_system_boot(data_retval);
        }

        /// <summary>
        /// The whole payload goes to data through one GetByteArray call. No fixed-width fields come
        /// before it.
        /// </summary>
        private void dispatch_ble_evt_system_debug(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event system debug");
            Peldera.BgLib.ble_msg_system_debug_evt_t data_retval = new Peldera.BgLib.ble_msg_system_debug_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.data = binary_decoder.GetByteArray();

            bgLibClient.ble_evt_system_debug(data_retval);
        }

        /// <summary>
        /// Two single bytes: endpoint first, then data. Here data is one 8-bit number, not a byte
        /// array as in the endpoint_rx reply.
        /// </summary>
        private void dispatch_ble_evt_system_endpoint_watermark_rx(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event system endpoint_watermark_rx");
            Peldera.BgLib.ble_msg_system_endpoint_watermark_rx_evt_t data_retval = new Peldera.BgLib.ble_msg_system_endpoint_watermark_rx_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.endpoint = binary_decoder.GetUInt8();
            data_retval.data = binary_decoder.GetUInt8();

            bgLibClient.ble_evt_system_endpoint_watermark_rx(data_retval);
        }

        /// <summary>
        /// Same two-byte layout as the rx watermark event, endpoint then data, but it is forwarded
        /// to the tx callback.
        /// </summary>
        private void dispatch_ble_evt_system_endpoint_watermark_tx(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event system endpoint_watermark_tx");
            Peldera.BgLib.ble_msg_system_endpoint_watermark_tx_evt_t data_retval = new Peldera.BgLib.ble_msg_system_endpoint_watermark_tx_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.endpoint = binary_decoder.GetUInt8();
            data_retval.data = binary_decoder.GetUInt8();

            bgLibClient.ble_evt_system_endpoint_watermark_tx(data_retval);
        }

        /// <summary>
        /// Reads a 16-bit address and then a reason decoded as an error code. Unlike most handlers,
        /// this one checks a field named reason rather than result. A non-success reason is logged
        /// at error level and the event is forwarded either way.
        /// </summary>
        private void dispatch_ble_evt_system_script_failure(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event system script_failure");
            Peldera.BgLib.ble_msg_system_script_failure_evt_t data_retval = new Peldera.BgLib.ble_msg_system_script_failure_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.address = binary_decoder.GetUInt16();
            // The address comes before the reason on the wire, so GetErrorCode must run second for
            // the reason to start at the right offset.
            data_retval.reason = binary_decoder.GetErrorCode();

            if (!data_retval.reason.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error system script_failure " + data_retval.reason.ToString());
            }

            bgLibClient.ble_evt_system_script_failure(data_retval);
        }

        /// <summary>
        /// No fields are decoded, so the callback carries only the fact that the defrag reply
        /// arrived.
        /// </summary>
        private void dispatch_ble_rsp_flash_ps_defrag(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response flash ps_defrag");
            Peldera.BgLib.ble_msg_flash_ps_defrag_rsp_t data_retval = new Peldera.BgLib.ble_msg_flash_ps_defrag_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_flash_ps_defrag(data_retval);
        }

        /// <summary>
        /// Forwarded with no decoded fields. Only the arrival of the reply is reported to the
        /// client.
        /// </summary>
        private void dispatch_ble_rsp_flash_ps_dump(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response flash ps_dump");
            Peldera.BgLib.ble_msg_flash_ps_dump_rsp_t data_retval = new Peldera.BgLib.ble_msg_flash_ps_dump_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_flash_ps_dump(data_retval);
        }

        /// <summary>
        /// No payload field is read, and the struct reaches ble_rsp_flash_ps_erase_all as
        /// constructed.
        /// </summary>
        private void dispatch_ble_rsp_flash_ps_erase_all(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response flash ps_erase_all");
            Peldera.BgLib.ble_msg_flash_ps_erase_all_rsp_t data_retval = new Peldera.BgLib.ble_msg_flash_ps_erase_all_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_flash_ps_erase_all(data_retval);
        }

        /// <summary>
        /// Result-only reply. A failure code is logged with its text, then forwarded so the client
        /// can act on it.
        /// </summary>
        private void dispatch_ble_rsp_flash_ps_save(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response flash ps_save");
            Peldera.BgLib.ble_msg_flash_ps_save_rsp_t data_retval = new Peldera.BgLib.ble_msg_flash_ps_save_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error flash ps_save " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_flash_ps_save(data_retval);
        }

        /// <summary>
        /// The result code comes before the stored value. The value is decoded even when the result
        /// fails, so on failure the client receives the failing code together with whatever value
        /// bytes were present.
        /// </summary>
        private void dispatch_ble_rsp_flash_ps_load(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response flash ps_load");
            Peldera.BgLib.ble_msg_flash_ps_load_rsp_t data_retval = new Peldera.BgLib.ble_msg_flash_ps_load_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error flash ps_load " + data_retval.result.ToString());
            }

            // This is reached on both branches of the check above. Keeping it after the result
            // read preserves the wire order of code first, then value.
            data_retval.value = binary_decoder.GetByteArray();

            bgLibClient.ble_rsp_flash_ps_load(data_retval);
        }

        /// <summary>
        /// Delivered with no decoded fields, so the client only learns that the erase was answered.
        /// </summary>
        private void dispatch_ble_rsp_flash_ps_erase(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response flash ps_erase");
            Peldera.BgLib.ble_msg_flash_ps_erase_rsp_t data_retval = new Peldera.BgLib.ble_msg_flash_ps_erase_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_flash_ps_erase(data_retval);
        }

        /// <summary>
        /// Result-only reply for a page erase. Failures are logged under "flash erase_page" and
        /// still delivered.
        /// </summary>
        private void dispatch_ble_rsp_flash_erase_page(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response flash erase_page");
            Peldera.BgLib.ble_msg_flash_erase_page_rsp_t data_retval = new Peldera.BgLib.ble_msg_flash_erase_page_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error flash erase_page " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_flash_erase_page(data_retval);
        }

        /// <summary>
        /// No field is read from the payload, and the struct goes to the client as constructed.
        /// </summary>
        private void dispatch_ble_rsp_flash_write_words(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response flash write_words");
            Peldera.BgLib.ble_msg_flash_write_words_rsp_t data_retval = new Peldera.BgLib.ble_msg_flash_write_words_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_flash_write_words(data_retval);
        }

        /// <summary>
        /// Reads a 16-bit key and then the key's value as a byte array. The key must be read first
        /// so that the byte array starts right after it.
        /// </summary>
        private void dispatch_ble_evt_flash_ps_key(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event flash ps_key");
            Peldera.BgLib.ble_msg_flash_ps_key_evt_t data_retval = new Peldera.BgLib.ble_msg_flash_ps_key_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.key = binary_decoder.GetUInt16();
            data_retval.value = binary_decoder.GetByteArray();

            bgLibClient.ble_evt_flash_ps_key(data_retval);
        }

        /// <summary>
        /// Result-only reply. A non-success code is logged under "attributes write" and the struct
        /// is forwarded regardless.
        /// </summary>
        private void dispatch_ble_rsp_attributes_write(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attributes write");
            Peldera.BgLib.ble_msg_attributes_write_rsp_t data_retval = new Peldera.BgLib.ble_msg_attributes_write_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attributes write " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_attributes_write(data_retval);
        }

        /// <summary>
        /// Handle and offset (16 bits each) come before the result code, and value comes after it.
        /// All four fields are read whether or not the result succeeds. For example, if each 16-bit
        /// read takes two bytes, the error code starts at the fifth payload byte.
        /// </summary>
        private void dispatch_ble_rsp_attributes_read(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attributes read");
            Peldera.BgLib.ble_msg_attributes_read_rsp_t data_retval = new Peldera.BgLib.ble_msg_attributes_read_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.handle = binary_decoder.GetUInt16();
            data_retval.offset = binary_decoder.GetUInt16();
            // The error code sits between the two 16-bit fields and the value, so it cannot be
            // read first as it is in the result-only replies.
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attributes read " + data_retval.result.ToString());
            }

            data_retval.value = binary_decoder.GetByteArray();

            bgLibClient.ble_rsp_attributes_read(data_retval);
        }

        /// <summary>
        /// A 16-bit handle, then the result code, then the value. As in the plain read reply, the
        /// value is decoded after the check, so it is present on both the success and the failure
        /// path.
        /// </summary>
        private void dispatch_ble_rsp_attributes_read_type(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attributes read_type");
            Peldera.BgLib.ble_msg_attributes_read_type_rsp_t data_retval = new Peldera.BgLib.ble_msg_attributes_read_type_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.handle = binary_decoder.GetUInt16();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attributes read_type " + data_retval.result.ToString());
            }

            data_retval.value = binary_decoder.GetByteArray();

            bgLibClient.ble_rsp_attributes_read_type(data_retval);
        }

        /// <summary>
        /// No fields are decoded from this reply, and the callback is only a notice that it
        /// arrived.
        /// </summary>
        private void dispatch_ble_rsp_attributes_user_read_response(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attributes user_read_response");
            Peldera.BgLib.ble_msg_attributes_user_read_response_rsp_t data_retval = new Peldera.BgLib.ble_msg_attributes_user_read_response_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_attributes_user_read_response(data_retval);
        }

        /// <summary>
        /// Forwarded as constructed, with no payload field read.
        /// </summary>
        private void dispatch_ble_rsp_attributes_user_write_response(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attributes user_write_response");
            Peldera.BgLib.ble_msg_attributes_user_write_response_rsp_t data_retval = new Peldera.BgLib.ble_msg_attributes_user_write_response_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_attributes_user_write_response(data_retval);
        }

        /// <summary>
        /// Decodes a connection, an 8-bit reason, a 16-bit handle, a 16-bit offset and the value
        /// bytes. This reason is a plain number read with GetUInt8, not an error code, so no value
        /// of it is ever logged as an error.
        /// </summary>
        private void dispatch_ble_evt_attributes_value(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event attributes value");
            Peldera.BgLib.ble_msg_attributes_value_evt_t data_retval = new Peldera.BgLib.ble_msg_attributes_value_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();
            data_retval.reason = binary_decoder.GetUInt8();
            data_retval.handle = binary_decoder.GetUInt16();
            data_retval.offset = binary_decoder.GetUInt16();
            data_retval.value = binary_decoder.GetByteArray();

            bgLibClient.ble_evt_attributes_value(data_retval);
        }

        /// <summary>
        /// Decodes connection, 16-bit handle, 16-bit offset and a one-byte maxsize. maxsize is read
        /// as a byte, so it can express at most 255.
        /// </summary>
        private void dispatch_ble_evt_attributes_user_read_request(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event attributes user_read_request");
            Peldera.BgLib.ble_msg_attributes_user_read_request_evt_t data_retval = new Peldera.BgLib.ble_msg_attributes_user_read_request_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();
            data_retval.handle = binary_decoder.GetUInt16();
            data_retval.offset = binary_decoder.GetUInt16();
            data_retval.maxsize = binary_decoder.GetUInt8();

            bgLibClient.ble_evt_attributes_user_read_request(data_retval);
        }

        /// <summary>
        /// Two fields: a 16-bit handle followed by a one-byte flags value. The flags are passed on
        /// undecoded.
        /// </summary>
        private void dispatch_ble_evt_attributes_status(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event attributes status");
            Peldera.BgLib.ble_msg_attributes_status_evt_t data_retval = new Peldera.BgLib.ble_msg_attributes_status_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.handle = binary_decoder.GetUInt16();
            data_retval.flags = binary_decoder.GetUInt8();

            bgLibClient.ble_evt_attributes_status(data_retval);
        }

        /// <summary>
        /// The connection is read first and the result code second. On failure the logged line
        /// shows only the code, but the client receives the connection as well, so it can tell
        /// which link the failure belongs to.
        /// </summary>
        private void dispatch_ble_rsp_connection_disconnect(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response connection disconnect");
            Peldera.BgLib.ble_msg_connection_disconnect_rsp_t data_retval = new Peldera.BgLib.ble_msg_connection_disconnect_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetConnection();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error connection disconnect " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_connection_disconnect(data_retval);
        }

        /// <summary>
        /// Reads the connection and then a signal strength through GetDBM. There is no result code,
        /// so nothing in this reply is logged as an error.
        /// </summary>
        private void dispatch_ble_rsp_connection_get_rssi(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response connection get_rssi");
            Peldera.BgLib.ble_msg_connection_get_rssi_rsp_t data_retval = new Peldera.BgLib.ble_msg_connection_get_rssi_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();
            data_retval.rssi = binary_decoder.GetDBM();

            bgLibClient.ble_rsp_connection_get_rssi(data_retval);
        }

        /// <summary>
        /// Connection then result code. A failing code is logged and the struct is forwarded with
        /// both fields set.
        /// </summary>
        private void dispatch_ble_rsp_connection_update(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response connection update");
            Peldera.BgLib.ble_msg_connection_update_rsp_t data_retval = new Peldera.BgLib.ble_msg_connection_update_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetConnection();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error connection update " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_connection_update(data_retval);
        }

        /// <summary>
        /// Same layout and handling as the update reply: connection first, then a result code that
        /// is logged when it is not a success.
        /// </summary>
        private void dispatch_ble_rsp_connection_version_update(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response connection version_update");
            Peldera.BgLib.ble_msg_connection_version_update_rsp_t data_retval = new Peldera.BgLib.ble_msg_connection_version_update_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetConnection();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error connection version_update " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_connection_version_update(data_retval);
        }

        /// <summary>
        /// Connection followed by the channel map as a byte array. There is no result field to
        /// check.
        /// </summary>
        private void dispatch_ble_rsp_connection_channel_map_get(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response connection channel_map_get");
            Peldera.BgLib.ble_msg_connection_channel_map_get_rsp_t data_retval = new Peldera.BgLib.ble_msg_connection_channel_map_get_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();
            data_retval.map = binary_decoder.GetByteArray();

            bgLibClient.ble_rsp_connection_channel_map_get(data_retval);
        }

        /// <summary>
        /// Connection then result code. A non-success result is logged under "connection
        /// channel_map_set" and still delivered.
        /// </summary>
        private void dispatch_ble_rsp_connection_channel_map_set(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response connection channel_map_set");
            Peldera.BgLib.ble_msg_connection_channel_map_set_rsp_t data_retval = new Peldera.BgLib.ble_msg_connection_channel_map_set_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetConnection();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error connection channel_map_set " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_connection_channel_map_set(data_retval);
        }

        /// <summary>
        /// Connection and result code only. The reply carries no feature data, and the failure path
        /// logs and forwards as usual.
        /// </summary>
        private void dispatch_ble_rsp_connection_features_get(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response connection features_get");
            Peldera.BgLib.ble_msg_connection_features_get_rsp_t data_retval = new Peldera.BgLib.ble_msg_connection_features_get_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetConnection();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error connection features_get " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_connection_features_get(data_retval);
        }

        /// <summary>
        /// Only the connection is decoded. The reply has no status fields of its own in this
        /// handler.
        /// </summary>
        private void dispatch_ble_rsp_connection_get_status(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response connection get_status");
            Peldera.BgLib.ble_msg_connection_get_status_rsp_t data_retval = new Peldera.BgLib.ble_msg_connection_get_status_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();

            bgLibClient.ble_rsp_connection_get_status(data_retval);
        }

        /// <summary>
        /// Only the connection is read from the payload before the struct is forwarded.
        /// </summary>
        private void dispatch_ble_rsp_connection_raw_tx(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response connection raw_tx");
            Peldera.BgLib.ble_msg_connection_raw_tx_rsp_t data_retval = new Peldera.BgLib.ble_msg_connection_raw_tx_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();

            bgLibClient.ble_rsp_connection_raw_tx(data_retval);
        }

        /// <summary>
        /// Eight fields are read in order: connection, flags byte, address, address_type byte,
        /// three 16-bit values (conn_interval, timeout, latency) and a final bonding byte. Timeout
        /// comes before latency on the wire. Reordering any two reads would corrupt every field
        /// that follows them.
        /// </summary>
        private void dispatch_ble_evt_connection_status(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event connection status");
            Peldera.BgLib.ble_msg_connection_status_evt_t data_retval = new Peldera.BgLib.ble_msg_connection_status_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();
            data_retval.flags = binary_decoder.GetUInt8();
            data_retval.address = binary_decoder.GetAddress();
            data_retval.address_type = binary_decoder.GetUInt8();
            data_retval.conn_interval = binary_decoder.GetUInt16();
            // The order of these 16-bit reads is fixed by the payload: conn_interval, then
            // timeout, then latency. The names do not follow a sorted order, so keep the sequence
            // as it is.
            data_retval.timeout = binary_decoder.GetUInt16();
            data_retval.latency = binary_decoder.GetUInt16();
            data_retval.bonding = binary_decoder.GetUInt8();

            bgLibClient.ble_evt_connection_status(data_retval);
        }

        /// <summary>
        /// Connection, a one-byte vers_nr, then two 16-bit fields, comp_id and sub_vers_nr. No
        /// value here is checked or logged.
        /// </summary>
        private void dispatch_ble_evt_connection_version_ind(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event connection version_ind");
            Peldera.BgLib.ble_msg_connection_version_ind_evt_t data_retval = new Peldera.BgLib.ble_msg_connection_version_ind_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();
            data_retval.vers_nr = binary_decoder.GetUInt8();
            data_retval.comp_id = binary_decoder.GetUInt16();
            data_retval.sub_vers_nr = binary_decoder.GetUInt16();

            bgLibClient.ble_evt_connection_version_ind(data_retval);
        }

        /// <summary>
        /// Connection followed by the features as a byte array. The feature bits are not
        /// interpreted before delivery.
        /// </summary>
        private void dispatch_ble_evt_connection_feature_ind(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event connection feature_ind");
            Peldera.BgLib.ble_msg_connection_feature_ind_evt_t data_retval = new Peldera.BgLib.ble_msg_connection_feature_ind_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();
            data_retval.features = binary_decoder.GetByteArray();

            bgLibClient.ble_evt_connection_feature_ind(data_retval);
        }

        /// <summary>
        /// Connection followed by the received bytes, taken through GetByteArray.
        /// </summary>
        private void dispatch_ble_evt_connection_raw_rx(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event connection raw_rx");
            Peldera.BgLib.ble_msg_connection_raw_rx_evt_t data_retval = new Peldera.BgLib.ble_msg_connection_raw_rx_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();
            data_retval.data = binary_decoder.GetByteArray();

            bgLibClient.ble_evt_connection_raw_rx(data_retval);
        }

        /// <summary>
        /// Connection and then a reason decoded as an error code. Any disconnect whose reason fails
        /// IsSuccess produces an error-level log line before the client is notified.
        /// </summary>
        private void dispatch_ble_evt_connection_disconnected(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event connection disconnected");
            Peldera.BgLib.ble_msg_connection_disconnected_evt_t data_retval = new Peldera.BgLib.ble_msg_connection_disconnected_evt_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetConnection();
            data_retval.reason = binary_decoder.GetErrorCode();

            if (!data_retval.reason.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error connection disconnected " + data_retval.reason.ToString());
            }

            bgLibClient.ble_evt_connection_disconnected(data_retval);
        }

        /// <summary>
        /// Connection then result code, the same shape as most attclient replies. A failure is
        /// logged with the code's text and the struct is forwarded.
        /// </summary>
        private void dispatch_ble_rsp_attclient_find_by_type_value(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attclient find_by_type_value");
            Peldera.BgLib.ble_msg_attclient_find_by_type_value_rsp_t data_retval = new Peldera.BgLib.ble_msg_attclient_find_by_type_value_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetConnection();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attclient find_by_type_value " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_attclient_find_by_type_value(data_retval);
        }

        /// <summary>
        /// Connection then result code. On failure the error line names "attclient
        /// read_by_group_type" and delivery still follows.
        /// </summary>
        private void dispatch_ble_rsp_attclient_read_by_group_type(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attclient read_by_group_type");
            Peldera.BgLib.ble_msg_attclient_read_by_group_type_rsp_t data_retval = new Peldera.BgLib.ble_msg_attclient_read_by_group_type_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetConnection();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attclient read_by_group_type " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_attclient_read_by_group_type(data_retval);
        }

        /// <summary>
        /// Connection and result code. The struct holds only these two fields when it reaches the
        /// client.
        /// </summary>
        private void dispatch_ble_rsp_attclient_read_by_type(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attclient read_by_type");
            Peldera.BgLib.ble_msg_attclient_read_by_type_rsp_t data_retval = new Peldera.BgLib.ble_msg_attclient_read_by_type_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetConnection();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attclient read_by_type " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_attclient_read_by_type(data_retval);
        }

        /// <summary>
        /// Connection then result code, logged when not a success and forwarded in every case.
        /// </summary>
        private void dispatch_ble_rsp_attclient_find_information(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attclient find_information");
            Peldera.BgLib.ble_msg_attclient_find_information_rsp_t data_retval = new Peldera.BgLib.ble_msg_attclient_find_information_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetConnection();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attclient find_information " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_attclient_find_information(data_retval);
        }

        /// <summary>
        /// Connection then result code. The reply holds no attribute value here; only the
        /// acknowledgement and its code reach the client.
        /// </summary>
        private void dispatch_ble_rsp_attclient_read_by_handle(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attclient read_by_handle");
            Peldera.BgLib.ble_msg_attclient_read_by_handle_rsp_t data_retval = new Peldera.BgLib.ble_msg_attclient_read_by_handle_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetConnection();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attclient read_by_handle " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_attclient_read_by_handle(data_retval);
        }

        /// <summary>
        /// The connection byte is read with GetUInt8 and the result code follows. A failure is
        /// logged and forwarded.
        /// </summary>
        private void dispatch_ble_rsp_attclient_attribute_write(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attclient attribute_write");
            Peldera.BgLib.ble_msg_attclient_attribute_write_rsp_t data_retval = new Peldera.BgLib.ble_msg_attclient_attribute_write_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetUInt8();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attclient attribute_write " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_attclient_attribute_write(data_retval);
        }

        /// <summary>
        /// Connection byte through GetUInt8, then the result code. It is handled the same way as
        /// the attribute_write reply.
        /// </summary>
        private void dispatch_ble_rsp_attclient_write_command(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attclient write_command");
            Peldera.BgLib.ble_msg_attclient_write_command_rsp_t data_retval = new Peldera.BgLib.ble_msg_attclient_write_command_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetUInt8();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attclient write_command " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_attclient_write_command(data_retval);
        }

        /// <summary>
        /// Result code only, with no connection field. A failure is logged under "attclient
        /// indicate_confirm" and still delivered.
        /// </summary>
        private void dispatch_ble_rsp_attclient_indicate_confirm(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attclient indicate_confirm");
            Peldera.BgLib.ble_msg_attclient_indicate_confirm_rsp_t data_retval = new Peldera.BgLib.ble_msg_attclient_indicate_confirm_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attclient indicate_confirm " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_attclient_indicate_confirm(data_retval);
        }

        /// <summary>
        /// Connection byte through GetUInt8, then the result code, logged on failure and forwarded.
        /// </summary>
        private void dispatch_ble_rsp_attclient_read_long(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attclient read_long");
            Peldera.BgLib.ble_msg_attclient_read_long_rsp_t data_retval = new Peldera.BgLib.ble_msg_attclient_read_long_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetUInt8();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attclient read_long " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_attclient_read_long(data_retval);
        }

        /// <summary>
        /// Connection byte then result code. A failed code is logged and the client still receives
        /// the struct.
        /// </summary>
        private void dispatch_ble_rsp_attclient_prepare_write(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attclient prepare_write");
            Peldera.BgLib.ble_msg_attclient_prepare_write_rsp_t data_retval = new Peldera.BgLib.ble_msg_attclient_prepare_write_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetUInt8();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attclient prepare_write " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_attclient_prepare_write(data_retval);
        }

        /// <summary>
        /// Connection byte then result code, using the same decode and forward steps as
        /// prepare_write.
        /// </summary>
        private void dispatch_ble_rsp_attclient_execute_write(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attclient execute_write");
            Peldera.BgLib.ble_msg_attclient_execute_write_rsp_t data_retval = new Peldera.BgLib.ble_msg_attclient_execute_write_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetUInt8();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attclient execute_write " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_attclient_execute_write(data_retval);
        }

        /// <summary>
        /// Connection through GetConnection, then the result code. A failure is logged before
        /// delivery.
        /// </summary>
        private void dispatch_ble_rsp_attclient_read_multiple(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response attclient read_multiple");
            Peldera.BgLib.ble_msg_attclient_read_multiple_rsp_t data_retval = new Peldera.BgLib.ble_msg_attclient_read_multiple_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetConnection();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attclient read_multiple " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_attclient_read_multiple(data_retval);
        }

        /// <summary>
        /// Connection and a 16-bit attrhandle. No result code is present, so nothing here is logged
        /// as an error.
        /// </summary>
        private void dispatch_ble_evt_attclient_indicated(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event attclient indicated");
            Peldera.BgLib.ble_msg_attclient_indicated_evt_t data_retval = new Peldera.BgLib.ble_msg_attclient_indicated_evt_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetConnection();
            data_retval.attrhandle = binary_decoder.GetUInt16();

            bgLibClient.ble_evt_attclient_indicated(data_retval);
        }

        /// <summary>
        /// Connection, then the result code, then a 16-bit chrhandle that is read after the check.
        /// The handle is decoded on both paths, so a failed procedure still reports which
        /// characteristic it concerned.
        /// </summary>
        private void dispatch_ble_evt_attclient_procedure_completed(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event attclient procedure_completed");
            Peldera.BgLib.ble_msg_attclient_procedure_completed_evt_t data_retval = new Peldera.BgLib.ble_msg_attclient_procedure_completed_evt_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.connection = binary_decoder.GetConnection();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error attclient procedure_completed " + data_retval.result.ToString());
            }

            // Reached after the IsSuccess branch whether or not a failure was logged. The handle
            // follows the error code in the payload.
            data_retval.chrhandle = binary_decoder.GetUInt16();

            bgLibClient.ble_evt_attclient_procedure_completed(data_retval);
        }

        /// <summary>
        /// Connection, 16-bit start and end handles, then the uuid as a byte array. The uuid length
        /// is left to GetByteArray, so it is not fixed in this handler.
        /// </summary>
        private void dispatch_ble_evt_attclient_group_found(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event attclient group_found");
            Peldera.BgLib.ble_msg_attclient_group_found_evt_t data_retval = new Peldera.BgLib.ble_msg_attclient_group_found_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();
            data_retval.start = binary_decoder.GetUInt16();
            data_retval.end = binary_decoder.GetUInt16();
            data_retval.uuid = binary_decoder.GetByteArray();

            bgLibClient.ble_evt_attclient_group_found(data_retval);
        }

        /// <summary>
        /// Connection, 16-bit chrdecl, 16-bit value, one-byte properties and the uuid bytes.
        /// Despite its name, value is a 16-bit number here, not a byte array.
        /// </summary>
        private void dispatch_ble_evt_attclient_attribute_found(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event attclient attribute_found");
            Peldera.BgLib.ble_msg_attclient_attribute_found_evt_t data_retval = new Peldera.BgLib.ble_msg_attclient_attribute_found_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();
            data_retval.chrdecl = binary_decoder.GetUInt16();
            data_retval.value = binary_decoder.GetUInt16();
            data_retval.properties = binary_decoder.GetUInt8();
            data_retval.uuid = binary_decoder.GetByteArray();

            bgLibClient.ble_evt_attclient_attribute_found(data_retval);
        }

        /// <summary>
        /// Connection, a 16-bit chrhandle, then the uuid bytes through GetByteArray.
        /// </summary>
        private void dispatch_ble_evt_attclient_find_information_found(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event attclient find_information_found");
            Peldera.BgLib.ble_msg_attclient_find_information_found_evt_t data_retval = new Peldera.BgLib.ble_msg_attclient_find_information_found_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();
            data_retval.chrhandle = binary_decoder.GetUInt16();
            data_retval.uuid = binary_decoder.GetByteArray();

            bgLibClient.ble_evt_attclient_find_information_found(data_retval);
        }

        /// <summary>
        /// Connection, 16-bit atthandle, a one-byte type, then the value bytes. The type byte is
        /// passed through without being interpreted.
        /// </summary>
        private void dispatch_ble_evt_attclient_attribute_value(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event attclient attribute_value");
            Peldera.BgLib.ble_msg_attclient_attribute_value_evt_t data_retval = new Peldera.BgLib.ble_msg_attclient_attribute_value_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();
            data_retval.atthandle = binary_decoder.GetUInt16();
            data_retval.type = binary_decoder.GetUInt8();
            data_retval.value = binary_decoder.GetByteArray();

            bgLibClient.ble_evt_attclient_attribute_value(data_retval);
        }

        /// <summary>
        /// Connection followed by handles taken as one byte array. The bytes are not split into
        /// separate handles before delivery.
        /// </summary>
        private void dispatch_ble_evt_attclient_read_multiple_response(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event attclient read_multiple_response");
            Peldera.BgLib.ble_msg_attclient_read_multiple_response_evt_t data_retval = new Peldera.BgLib.ble_msg_attclient_read_multiple_response_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.connection = binary_decoder.GetConnection();
            data_retval.handles = binary_decoder.GetByteArray();

            bgLibClient.ble_evt_attclient_read_multiple_response(data_retval);
        }

        /// <summary>
        /// A one-byte handle read with GetUInt8, then the result code. A failure is logged and
        /// forwarded with the handle set.
        /// </summary>
        private void dispatch_ble_rsp_sm_encrypt_start(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response sm encrypt_start");
            Peldera.BgLib.ble_msg_sm_encrypt_start_rsp_t data_retval = new Peldera.BgLib.ble_msg_sm_encrypt_start_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.handle = binary_decoder.GetUInt8();
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error sm encrypt_start " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_sm_encrypt_start(data_retval);
        }

        /// <summary>
        /// Delivered with no decoded fields. The callback is the only signal that the bondable mode
        /// reply came back.
        /// </summary>
        private void dispatch_ble_rsp_sm_set_bondable_mode(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response sm set_bondable_mode");
            Peldera.BgLib.ble_msg_sm_set_bondable_mode_rsp_t data_retval = new Peldera.BgLib.ble_msg_sm_set_bondable_mode_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_sm_set_bondable_mode(data_retval);
        }

        /// <summary>
        /// Result-only reply. A non-success code is logged under "sm delete_bonding" and still
        /// forwarded.
        /// </summary>
        private void dispatch_ble_rsp_sm_delete_bonding(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response sm delete_bonding");
            Peldera.BgLib.ble_msg_sm_delete_bonding_rsp_t data_retval = new Peldera.BgLib.ble_msg_sm_delete_bonding_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error sm delete_bonding " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_sm_delete_bonding(data_retval);
        }

        /// <summary>
        /// No field is taken from the payload, and the struct reaches the client as constructed.
        /// </summary>
        private void dispatch_ble_rsp_sm_set_parameters(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response sm set_parameters");
            Peldera.BgLib.ble_msg_sm_set_parameters_rsp_t data_retval = new Peldera.BgLib.ble_msg_sm_set_parameters_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_sm_set_parameters(data_retval);
        }

        /// <summary>
        /// Result-only reply for the passkey entry. A failure is logged and then forwarded for the
        /// client to handle.
        /// </summary>
        private void dispatch_ble_rsp_sm_passkey_entry(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response sm passkey_entry");
            Peldera.BgLib.ble_msg_sm_passkey_entry_rsp_t data_retval = new Peldera.BgLib.ble_msg_sm_passkey_entry_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error sm passkey_entry " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_sm_passkey_entry(data_retval);
        }

        /// <summary>
        /// A single byte, bonds, is decoded and can range from 0 to 255.
        /// </summary>
        private void dispatch_ble_rsp_sm_get_bonds(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response sm get_bonds");
            Peldera.BgLib.ble_msg_sm_get_bonds_rsp_t data_retval = new Peldera.BgLib.ble_msg_sm_get_bonds_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.bonds = binary_decoder.GetUInt8();

            bgLibClient.ble_rsp_sm_get_bonds(data_retval);
        }

        /// <summary>
        /// Forwarded with no decoded fields.
        /// </summary>
        private void dispatch_ble_rsp_sm_set_oob_data(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response sm set_oob_data");
            Peldera.BgLib.ble_msg_sm_set_oob_data_rsp_t data_retval = new Peldera.BgLib.ble_msg_sm_set_oob_data_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_sm_set_oob_data(data_retval);
        }

        /// <summary>
        /// A one-byte handle, a one-byte packet value, then the rest of the data as a byte array.
        /// The two single bytes must be consumed first so that data starts at the right place.
        /// </summary>
        private void dispatch_ble_evt_sm_smp_data(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event sm smp_data");
            Peldera.BgLib.ble_msg_sm_smp_data_evt_t data_retval = new Peldera.BgLib.ble_msg_sm_smp_data_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.handle = binary_decoder.GetUInt8();
            data_retval.packet = binary_decoder.GetUInt8();
            data_retval.data = binary_decoder.GetByteArray();

            bgLibClient.ble_evt_sm_smp_data(data_retval);
        }

        /// <summary>
        /// A one-byte handle, then result read as a plain 16-bit number with GetUInt16. Because
        /// result is not decoded as an error code, it is neither checked with IsSuccess nor logged
        /// as an error here.
        /// </summary>
        private void dispatch_ble_evt_sm_bonding_fail(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event sm bonding_fail");
            Peldera.BgLib.ble_msg_sm_bonding_fail_evt_t data_retval = new Peldera.BgLib.ble_msg_sm_bonding_fail_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.handle = binary_decoder.GetUInt8();
            data_retval.result = binary_decoder.GetUInt16();

            bgLibClient.ble_evt_sm_bonding_fail(data_retval);
        }

        /// <summary>
        /// A one-byte handle followed by a 32-bit passkey. The whole unsigned 32-bit range is
        /// carried through without any bounds check.
        /// </summary>
        private void dispatch_ble_evt_sm_passkey_display(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event sm passkey_display");
            Peldera.BgLib.ble_msg_sm_passkey_display_evt_t data_retval = new Peldera.BgLib.ble_msg_sm_passkey_display_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.handle = binary_decoder.GetUInt8();
            data_retval.passkey = binary_decoder.GetUInt32();

            bgLibClient.ble_evt_sm_passkey_display(data_retval);
        }

        /// <summary>
        /// Only the one-byte handle is decoded before the request is forwarded.
        /// </summary>
        private void dispatch_ble_evt_sm_passkey_request(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event sm passkey_request");
            Peldera.BgLib.ble_msg_sm_passkey_request_evt_t data_retval = new Peldera.BgLib.ble_msg_sm_passkey_request_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.handle = binary_decoder.GetUInt8();

            bgLibClient.ble_evt_sm_passkey_request(data_retval);
        }

        /// <summary>
        /// Four single bytes in order: bond, keysize, mitm and keys. For example, payload bytes 1,
        /// 16, 0, 3 give bond 1, keysize 16, mitm 0 and keys 3.
        /// </summary>
        private void dispatch_ble_evt_sm_bond_status(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event sm bond_status");
            Peldera.BgLib.ble_msg_sm_bond_status_evt_t data_retval = new Peldera.BgLib.ble_msg_sm_bond_status_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.bond = binary_decoder.GetUInt8();
            data_retval.keysize = binary_decoder.GetUInt8();
            data_retval.mitm = binary_decoder.GetUInt8();
            data_retval.keys = binary_decoder.GetUInt8();

            bgLibClient.ble_evt_sm_bond_status(data_retval);
        }

        /// <summary>
        /// No payload field is read, and the struct is delivered as constructed.
        /// </summary>
        private void dispatch_ble_rsp_gap_set_privacy_flags(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response gap set_privacy_flags");
            Peldera.BgLib.ble_msg_gap_set_privacy_flags_rsp_t data_retval = new Peldera.BgLib.ble_msg_gap_set_privacy_flags_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_gap_set_privacy_flags(data_retval);
        }

        /// <summary>
        /// Result-only reply. A failing code is logged under "gap set_mode" and still forwarded.
        /// </summary>
        private void dispatch_ble_rsp_gap_set_mode(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response gap set_mode");
            Peldera.BgLib.ble_msg_gap_set_mode_rsp_t data_retval = new Peldera.BgLib.ble_msg_gap_set_mode_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error gap set_mode " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_gap_set_mode(data_retval);
        }

        /// <summary>
        /// Result-only reply for discovery. Logging does not stop delivery, so the client sees
        /// failures too.
        /// </summary>
        private void dispatch_ble_rsp_gap_discover(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response gap discover");
            Peldera.BgLib.ble_msg_gap_discover_rsp_t data_retval = new Peldera.BgLib.ble_msg_gap_discover_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error gap discover " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_gap_discover(data_retval);
        }

        /// <summary>
        /// The result code comes first and the connection_handle byte after it. The handle is read
        /// even when the result failed, so the client always receives both fields and should trust
        /// the handle only on success.
        /// </summary>
        private void dispatch_ble_rsp_gap_connect_direct(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response gap connect_direct");
            Peldera.BgLib.ble_msg_gap_connect_direct_rsp_t data_retval = new Peldera.BgLib.ble_msg_gap_connect_direct_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error gap connect_direct " + data_retval.result.ToString());
            }

            // Read after the error branch on both paths. Its place after the code matches the
            // payload order.
            data_retval.connection_handle = binary_decoder.GetUInt8();

            bgLibClient.ble_rsp_gap_connect_direct(data_retval);
        }

        /// <summary>
        /// Result-only reply. A non-success code is logged and forwarded.
        /// </summary>
        private void dispatch_ble_rsp_gap_end_procedure(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response gap end_procedure");
            Peldera.BgLib.ble_msg_gap_end_procedure_rsp_t data_retval = new Peldera.BgLib.ble_msg_gap_end_procedure_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error gap end_procedure " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_gap_end_procedure(data_retval);
        }

        /// <summary>
        /// Same layout and handling as connect_direct: result code, error log on failure, then a
        /// one-byte connection_handle.
        /// </summary>
        private void dispatch_ble_rsp_gap_connect_selective(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response gap connect_selective");
            Peldera.BgLib.ble_msg_gap_connect_selective_rsp_t data_retval = new Peldera.BgLib.ble_msg_gap_connect_selective_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error gap connect_selective " + data_retval.result.ToString());
            }

            data_retval.connection_handle = binary_decoder.GetUInt8();

            bgLibClient.ble_rsp_gap_connect_selective(data_retval);
        }

        /// <summary>
        /// Result-only reply. A failure is logged under "gap set_filtering" and the struct is
        /// forwarded regardless.
        /// </summary>
        private void dispatch_ble_rsp_gap_set_filtering(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response gap set_filtering");
            Peldera.BgLib.ble_msg_gap_set_filtering_rsp_t data_retval = new Peldera.BgLib.ble_msg_gap_set_filtering_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error gap set_filtering " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_gap_set_filtering(data_retval);
        }

        /// <summary>
        /// Result-only reply for the scan parameters, logged on failure and always delivered.
        /// </summary>
        private void dispatch_ble_rsp_gap_set_scan_parameters(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response gap set_scan_parameters");
            Peldera.BgLib.ble_msg_gap_set_scan_parameters_rsp_t data_retval = new Peldera.BgLib.ble_msg_gap_set_scan_parameters_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error gap set_scan_parameters " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_gap_set_scan_parameters(data_retval);
        }

        /// <summary>
        /// Result-only reply for the advertising parameters, handled the same way as
        /// set_scan_parameters.
        /// </summary>
        private void dispatch_ble_rsp_gap_set_adv_parameters(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response gap set_adv_parameters");
            Peldera.BgLib.ble_msg_gap_set_adv_parameters_rsp_t data_retval = new Peldera.BgLib.ble_msg_gap_set_adv_parameters_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error gap set_adv_parameters " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_gap_set_adv_parameters(data_retval);
        }

        /// <summary>
        /// Result-only reply. A non-success code is logged under "gap set_adv_data".
        /// </summary>
        private void dispatch_ble_rsp_gap_set_adv_data(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response gap set_adv_data");
            Peldera.BgLib.ble_msg_gap_set_adv_data_rsp_t data_retval = new Peldera.BgLib.ble_msg_gap_set_adv_data_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error gap set_adv_data " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_gap_set_adv_data(data_retval);
        }

        /// <summary>
        /// Result-only reply. A failing code is logged and forwarded, like the other gap setters.
        /// </summary>
        private void dispatch_ble_rsp_gap_set_directed_connectable_mode(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response gap set_directed_connectable_mode");
            Peldera.BgLib.ble_msg_gap_set_directed_connectable_mode_rsp_t data_retval = new Peldera.BgLib.ble_msg_gap_set_directed_connectable_mode_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error gap set_directed_connectable_mode " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_gap_set_directed_connectable_mode(data_retval);
        }

        /// <summary>
        /// Signal strength through GetDBM comes first, then a packet_type byte, the sender address,
        /// an address_type byte, a bond byte and finally the data bytes. Nothing is checked, so
        /// every scan response reaches the client.
        /// </summary>
        private void dispatch_ble_evt_gap_scan_response(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event gap scan_response");
            Peldera.BgLib.ble_msg_gap_scan_response_evt_t data_retval = new Peldera.BgLib.ble_msg_gap_scan_response_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.rssi = binary_decoder.GetDBM();
            data_retval.packet_type = binary_decoder.GetUInt8();
            data_retval.sender = binary_decoder.GetAddress();
            data_retval.address_type = binary_decoder.GetUInt8();
            data_retval.bond = binary_decoder.GetUInt8();
            data_retval.data = binary_decoder.GetByteArray();

            bgLibClient.ble_evt_gap_scan_response(data_retval);
        }

        /// <summary>
        /// Two single bytes, discover then connect, are passed through without interpretation.
        /// </summary>
        private void dispatch_ble_evt_gap_mode_changed(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event gap mode_changed");
            Peldera.BgLib.ble_msg_gap_mode_changed_evt_t data_retval = new Peldera.BgLib.ble_msg_gap_mode_changed_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.discover = binary_decoder.GetUInt8();
            data_retval.connect = binary_decoder.GetUInt8();

            bgLibClient.ble_evt_gap_mode_changed(data_retval);
        }

        /// <summary>
        /// Result-only reply. A failure is logged under "hardware io_port_config_irq" and the
        /// struct is still forwarded.
        /// </summary>
        private void dispatch_ble_rsp_hardware_io_port_config_irq(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response hardware io_port_config_irq");
            Peldera.BgLib.ble_msg_hardware_io_port_config_irq_rsp_t data_retval = new Peldera.BgLib.ble_msg_hardware_io_port_config_irq_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error hardware io_port_config_irq " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_hardware_io_port_config_irq(data_retval);
        }

        /// <summary>
        /// Result-only reply for setting the soft timer, logged on failure and delivered in every
        /// case.
        /// </summary>
        private void dispatch_ble_rsp_hardware_set_soft_timer(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response hardware set_soft_timer");
            Peldera.BgLib.ble_msg_hardware_set_soft_timer_rsp_t data_retval = new Peldera.BgLib.ble_msg_hardware_set_soft_timer_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error hardware set_soft_timer " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_hardware_set_soft_timer(data_retval);
        }

        /// <summary>
        /// Only the result code is decoded. Any converted reading arrives later through the
        /// adc_result event, which this class dispatches separately.
        /// </summary>
        private void dispatch_ble_rsp_hardware_adc_read(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response hardware adc_read");
            Peldera.BgLib.ble_msg_hardware_adc_read_rsp_t data_retval = new Peldera.BgLib.ble_msg_hardware_adc_read_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error hardware adc_read " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_hardware_adc_read(data_retval);
        }

        /// <summary>
        /// Result-only reply. A non-success code is logged and forwarded.
        /// </summary>
        private void dispatch_ble_rsp_hardware_io_port_config_direction(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response hardware io_port_config_direction");
            Peldera.BgLib.ble_msg_hardware_io_port_config_direction_rsp_t data_retval = new Peldera.BgLib.ble_msg_hardware_io_port_config_direction_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error hardware io_port_config_direction " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_hardware_io_port_config_direction(data_retval);
        }

        /// <summary>
        /// Result-only reply, using the same decode, log and forward sequence as the other io_port
        /// configuration replies.
        /// </summary>
        private void dispatch_ble_rsp_hardware_io_port_config_function(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response hardware io_port_config_function");
            Peldera.BgLib.ble_msg_hardware_io_port_config_function_rsp_t data_retval = new Peldera.BgLib.ble_msg_hardware_io_port_config_function_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error hardware io_port_config_function " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_hardware_io_port_config_function(data_retval);
        }

        /// <summary>
        /// Result-only reply, logged when it fails and forwarded afterwards.
        /// </summary>
        private void dispatch_ble_rsp_hardware_io_port_config_pull(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response hardware io_port_config_pull");
            Peldera.BgLib.ble_msg_hardware_io_port_config_pull_rsp_t data_retval = new Peldera.BgLib.ble_msg_hardware_io_port_config_pull_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error hardware io_port_config_pull " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_hardware_io_port_config_pull(data_retval);
        }

        /// <summary>
        /// Result-only reply for a port write.
        /// </summary>
        private void dispatch_ble_rsp_hardware_io_port_write(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response hardware io_port_write");
            Peldera.BgLib.ble_msg_hardware_io_port_write_rsp_t data_retval = new Peldera.BgLib.ble_msg_hardware_io_port_write_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error hardware io_port_write " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_hardware_io_port_write(data_retval);
        }

        /// <summary>
        /// The result code comes first, then a port byte and a data byte. Both bytes are read after
        /// the check, so they are filled in on failure as well.
        /// </summary>
        private void dispatch_ble_rsp_hardware_io_port_read(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response hardware io_port_read");
            Peldera.BgLib.ble_msg_hardware_io_port_read_rsp_t data_retval = new Peldera.BgLib.ble_msg_hardware_io_port_read_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error hardware io_port_read " + data_retval.result.ToString());
            }

            data_retval.port = binary_decoder.GetUInt8();
            data_retval.data = binary_decoder.GetUInt8();

            bgLibClient.ble_rsp_hardware_io_port_read(data_retval);
        }

        /// <summary>
        /// Result-only reply for SPI configuration.
        /// </summary>
        private void dispatch_ble_rsp_hardware_spi_config(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response hardware spi_config");
            Peldera.BgLib.ble_msg_hardware_spi_config_rsp_t data_retval = new Peldera.BgLib.ble_msg_hardware_spi_config_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error hardware spi_config " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_hardware_spi_config(data_retval);
        }

        /// <summary>
        /// The result code comes first, then a one-byte channel and the transferred bytes as a byte
        /// array, all read whatever the result is.
        /// </summary>
        private void dispatch_ble_rsp_hardware_spi_transfer(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response hardware spi_transfer");
            Peldera.BgLib.ble_msg_hardware_spi_transfer_rsp_t data_retval = new Peldera.BgLib.ble_msg_hardware_spi_transfer_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error hardware spi_transfer " + data_retval.result.ToString());
            }

            data_retval.channel = binary_decoder.GetUInt8();
            data_retval.data = binary_decoder.GetByteArray();

            bgLibClient.ble_rsp_hardware_spi_transfer(data_retval);
        }

        /// <summary>
        /// The result code comes before the data bytes. GetByteArray runs on both the success and
        /// the failure path.
        /// </summary>
        private void dispatch_ble_rsp_hardware_i2c_read(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response hardware i2c_read");
            Peldera.BgLib.ble_msg_hardware_i2c_read_rsp_t data_retval = new Peldera.BgLib.ble_msg_hardware_i2c_read_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error hardware i2c_read " + data_retval.result.ToString());
            }

            data_retval.data = binary_decoder.GetByteArray();

            bgLibClient.ble_rsp_hardware_i2c_read(data_retval);
        }

        /// <summary>
        /// Only the one-byte written count is decoded. There is no result code, so this reply never
        /// produces an error log.
        /// </summary>
        private void dispatch_ble_rsp_hardware_i2c_write(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response hardware i2c_write");
            Peldera.BgLib.ble_msg_hardware_i2c_write_rsp_t data_retval = new Peldera.BgLib.ble_msg_hardware_i2c_write_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.written = binary_decoder.GetUInt8();

            bgLibClient.ble_rsp_hardware_i2c_write(data_retval);
        }

        /// <summary>
        /// Delivered with no decoded fields.
        /// </summary>
        private void dispatch_ble_rsp_hardware_set_txpower(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response hardware set_txpower");
            Peldera.BgLib.ble_msg_hardware_set_txpower_rsp_t data_retval = new Peldera.BgLib.ble_msg_hardware_set_txpower_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_hardware_set_txpower(data_retval);
        }

        /// <summary>
        /// Result-only reply. A failing code is logged under "hardware timer_comparator" and then
        /// forwarded.
        /// </summary>
        private void dispatch_ble_rsp_hardware_timer_comparator(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response hardware timer_comparator");
            Peldera.BgLib.ble_msg_hardware_timer_comparator_rsp_t data_retval = new Peldera.BgLib.ble_msg_hardware_timer_comparator_rsp_t();

            BinaryDecoder binary_decoder = new BinaryDecoder(data);
            data_retval.result = binary_decoder.GetErrorCode();

            if (!data_retval.result.IsSuccess())
            {
                Logging.LogError(bgLibLogger, "BgLib: error hardware timer_comparator " + data_retval.result.ToString());
            }

            bgLibClient.ble_rsp_hardware_timer_comparator(data_retval);
        }

        /// <summary>
        /// A 32-bit timestamp comes first, then three single bytes: port, irq and state. The
        /// timestamp must be read first, or the byte fields would be taken from its bytes.
        /// </summary>
        private void dispatch_ble_evt_hardware_io_port_status(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event hardware io_port_status");
            Peldera.BgLib.ble_msg_hardware_io_port_status_evt_t data_retval = new Peldera.BgLib.ble_msg_hardware_io_port_status_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.timestamp = binary_decoder.GetUInt32();
            data_retval.port = binary_decoder.GetUInt8();
            data_retval.irq = binary_decoder.GetUInt8();
            data_retval.state = binary_decoder.GetUInt8();

            bgLibClient.ble_evt_hardware_io_port_status(data_retval);
        }

        /// <summary>
        /// Only a one-byte handle is decoded, so at most 256 distinct timer handles can be told
        /// apart.
        /// </summary>
        private void dispatch_ble_evt_hardware_soft_timer(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event hardware soft_timer");
            Peldera.BgLib.ble_msg_hardware_soft_timer_evt_t data_retval = new Peldera.BgLib.ble_msg_hardware_soft_timer_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder  (data);

            data_retval.handle = binary_decoder.GetUInt8();

            bgLibClient.ble_evt_hardware_soft_timer(data_retval);
        }

        /// <summary>
        /// A one-byte input, then the value through GetInt16. This is the only signed integer read
        /// in this class apart from GetDBM, so negative readings keep their sign.
        /// </summary>
        private void dispatch_ble_evt_hardware_adc_result(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch event hardware adc_result");
            Peldera.BgLib.ble_msg_hardware_adc_result_evt_t data_retval = new Peldera.BgLib.ble_msg_hardware_adc_result_evt_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.input = binary_decoder.GetUInt8();
            data_retval.value = binary_decoder.GetInt16();

            bgLibClient.ble_evt_hardware_adc_result(data_retval);
        }

        /// <summary>
        /// No field is decoded, and the callback marks only the arrival of the reply.
        /// </summary>
        private void dispatch_ble_rsp_test_phy_tx(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response test phy_tx");
            Peldera.BgLib.ble_msg_test_phy_tx_rsp_t data_retval = new Peldera.BgLib.ble_msg_test_phy_tx_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_test_phy_tx(data_retval);
        }

        /// <summary>
        /// Forwarded as constructed, with nothing read from the payload.
        /// </summary>
        private void dispatch_ble_rsp_test_phy_rx(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response test phy_rx");
            Peldera.BgLib.ble_msg_test_phy_rx_rsp_t data_retval = new Peldera.BgLib.ble_msg_test_phy_rx_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_test_phy_rx(data_retval);
        }

        /// <summary>
        /// A single 16-bit counter, so values from 0 to 65535 can be reported.
        /// </summary>
        private void dispatch_ble_rsp_test_phy_end(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response test phy_end");
            Peldera.BgLib.ble_msg_test_phy_end_rsp_t data_retval = new Peldera.BgLib.ble_msg_test_phy_end_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.counter = binary_decoder.GetUInt16();

            bgLibClient.ble_rsp_test_phy_end(data_retval);
        }

        /// <summary>
        /// No payload field is read before the struct is delivered.
        /// </summary>
        private void dispatch_ble_rsp_test_phy_reset(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response test phy_reset");
            Peldera.BgLib.ble_msg_test_phy_reset_rsp_t data_retval = new Peldera.BgLib.ble_msg_test_phy_reset_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            bgLibClient.ble_rsp_test_phy_reset(data_retval);
        }

        /// <summary>
        /// The whole payload goes to channel_map through GetByteArray.
        /// </summary>
        private void dispatch_ble_rsp_test_get_channel_map(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response test get_channel_map");
            Peldera.BgLib.ble_msg_test_get_channel_map_rsp_t data_retval = new Peldera.BgLib.ble_msg_test_get_channel_map_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.channel_map = binary_decoder.GetByteArray();

            bgLibClient.ble_rsp_test_get_channel_map(data_retval);
        }

        /// <summary>
        /// The whole payload is taken as output through one GetByteArray call.
        /// </summary>
        private void dispatch_ble_rsp_test_debug(Header header, System.Collections.Generic.List<byte> data)
        {
            Logging.LogDebug(bgLibLogger, "BgLib: dispatch response test debug");
            Peldera.BgLib.ble_msg_test_debug_rsp_t data_retval = new Peldera.BgLib.ble_msg_test_debug_rsp_t();
            BinaryDecoder binary_decoder = new BinaryDecoder(data);

            data_retval.output = binary_decoder.GetByteArray();

            bgLibClient.ble_rsp_test_debug(data_retval);
        }

        /// <summary>
        /// Routes one response packet with two nested switches. The outer switch matches header.cls
        /// (0x00 to 0x08 are handled), and the inner one matches header.command. For a known pair
        /// exactly one handler runs, and any other pair falls through a default branch with no log
        /// and no callback. For example, cls 0x03 with command 0x01 reaches the get_rssi handler.
        /// The caller must already know the packet is a response, because the same numbers mean
        /// something else in DispatchEvent.
        /// </summary>
        public void DispatchResponse(Header header, System.Collections.Generic.List<byte> data)
        {
            // The class numbers here are the same as in DispatchEvent, but command numbers are
            // counted separately within responses. For example, class 0x00 command 0x01 is hello
            // here but debug among the events.
            switch(header.cls)
            {
                case 0x00:  // class "system"
                {
                    switch(header.command)
                    {
                        case 0x01:  // response "hello"
                            // no error detection for "hello"
                            dispatch_ble_rsp_system_hello(header, data);
                            break;
                        case 0x02:  // response "address_get"
                            // no error detection for "address_get"
                            dispatch_ble_rsp_system_address_get(header, data);
                            break;
                        // In this method, every case without the no-error-detection note calls a
                        // handler that reads a result code and logs failures.
                        case 0x03:  // response "reg_write"
                            dispatch_ble_rsp_system_reg_write(header, data);
                            break;
                        case 0x04:  // response "reg_read"
                            // no error detection for "reg_read"
                            dispatch_ble_rsp_system_reg_read(header, data);
                            break;
                        case 0x05:  // response "get_counters"
                            // no error detection for "get_counters"
                            dispatch_ble_rsp_system_get_counters(header, data);
                            break;
                        case 0x06:  // response "get_connections"
                            // no error detection for "get_connections"
                            dispatch_ble_rsp_system_get_connections(header, data);
                            break;
                        case 0x07:  // response "read_memory"
                            // no error detection for "read_memory"
                            dispatch_ble_rsp_system_read_memory(header, data);
                            break;
                        case 0x08:  // response "get_info"
                            // no error detection for "get_info"
                            dispatch_ble_rsp_system_get_info(header, data);
                            break;
                        case 0x09:  // response "endpoint_tx"
                            dispatch_ble_rsp_system_endpoint_tx(header, data);
                            break;
                        case 0x0a:  // response "whitelist_append"
                            dispatch_ble_rsp_system_whitelist_append(header, data);
                            break;
                        case 0x0b:  // response "whitelist_remove"
                            dispatch_ble_rsp_system_whitelist_remove(header, data);
                            break;
                        case 0x0c:  // response "whitelist_clear"
                            // no error detection for "whitelist_clear"
                            dispatch_ble_rsp_system_whitelist_clear(header, data);
                            break;
                        case 0x0d:  // response "endpoint_rx"
                            dispatch_ble_rsp_system_endpoint_rx(header, data);
                            break;
                        case 0x0e:  // response "endpoint_set_watermarks"
                            dispatch_ble_rsp_system_endpoint_set_watermarks(header, data);
                            break;
                        // An unknown system command ends here silently. Because nothing is logged,
                        // an unlisted command can only be seen as a missing callback.
                        default:
                            break;
                    }
                    break;
                }  // class "system"
                case 0x01:  // class "flash"
                {
                    switch(header.command)
                    {
                        case 0x00:  // response "ps_defrag"
                            // no error detection for "ps_defrag"
                            dispatch_ble_rsp_flash_ps_defrag(header, data);
                            break;
                        case 0x01:  // response "ps_dump"
                            // no error detection for "ps_dump"
                            dispatch_ble_rsp_flash_ps_dump(header, data);
                            break;
                        case 0x02:  // response "ps_erase_all"
                            // no error detection for "ps_erase_all"
                            dispatch_ble_rsp_flash_ps_erase_all(header, data);
                            break;
                        case 0x03:  // response "ps_save"
                            dispatch_ble_rsp_flash_ps_save(header, data);
                            break;
                        case 0x04:  // response "ps_load"
                            dispatch_ble_rsp_flash_ps_load(header, data);
                            break;
                        case 0x05:  // response "ps_erase"
                            // no error detection for "ps_erase"
                            dispatch_ble_rsp_flash_ps_erase(header, data);
                            break;
                        case 0x06:  // response "erase_page"
                            dispatch_ble_rsp_flash_erase_page(header, data);
                            break;
                        case 0x07:  // response "write_words"
                            // no error detection for "write_words"
                            dispatch_ble_rsp_flash_write_words(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "flash"
                // Attribute database replies. The read and read_type handlers decode further
                // fields after the result code.
                case 0x02:  // class "attributes"
                {
                    switch(header.command)
                    {
                        case 0x00:  // response "write"
                            dispatch_ble_rsp_attributes_write(header, data);
                            break;
                        case 0x01:  // response "read"
                            dispatch_ble_rsp_attributes_read(header, data);
                            break;
                        case 0x02:  // response "read_type"
                            dispatch_ble_rsp_attributes_read_type(header, data);
                            break;
                        case 0x03:  // response "user_read_response"
                            // no error detection for "user_read_response"
                            dispatch_ble_rsp_attributes_user_read_response(header, data);
                            break;
                        case 0x04:  // response "user_write_response"
                            // no error detection for "user_write_response"
                            dispatch_ble_rsp_attributes_user_write_response(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "attributes"
                case 0x03:  // class "connection"
                {
                    switch(header.command)
                    {
                        case 0x00:  // response "disconnect"
                            dispatch_ble_rsp_connection_disconnect(header, data);
                            break;
                        case 0x01:  // response "get_rssi"
                            // no error detection for "get_rssi"
                            dispatch_ble_rsp_connection_get_rssi(header, data);
                            break;
                        case 0x02:  // response "update"
                            dispatch_ble_rsp_connection_update(header, data);
                            break;
                        case 0x03:  // response "version_update"
                            dispatch_ble_rsp_connection_version_update(header, data);
                            break;
                        case 0x04:  // response "channel_map_get"
                            // no error detection for "channel_map_get"
                            dispatch_ble_rsp_connection_channel_map_get(header, data);
                            break;
                        case 0x05:  // response "channel_map_set"
                            dispatch_ble_rsp_connection_channel_map_set(header, data);
                            break;
                        case 0x06:  // response "features_get"
                            dispatch_ble_rsp_connection_features_get(header, data);
                            break;
                        case 0x07:  // response "get_status"
                            // no error detection for "get_status"
                            dispatch_ble_rsp_connection_get_status(header, data);
                            break;
                        case 0x08:  // response "raw_tx"
                            // no error detection for "raw_tx"
                            dispatch_ble_rsp_connection_raw_tx(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "connection"
                // Every attclient reply listed here carries a result code that is checked and
                // logged on failure.
                case 0x04:  // class "attclient"
                {
                    switch(header.command)
                    {
                        case 0x00:  // response "find_by_type_value"
                            dispatch_ble_rsp_attclient_find_by_type_value(header, data);
                            break;
                        case 0x01:  // response "read_by_group_type"
                            dispatch_ble_rsp_attclient_read_by_group_type(header, data);
                            break;
                        case 0x02:  // response "read_by_type"
                            dispatch_ble_rsp_attclient_read_by_type(header, data);
                            break;
                        case 0x03:  // response "find_information"
                            dispatch_ble_rsp_attclient_find_information(header, data);
                            break;
                        case 0x04:  // response "read_by_handle"
                            dispatch_ble_rsp_attclient_read_by_handle(header, data);
                            break;
                        case 0x05:  // response "attribute_write"
                            dispatch_ble_rsp_attclient_attribute_write(header, data);
                            break;
                        case 0x06:  // response "write_command"
                            dispatch_ble_rsp_attclient_write_command(header, data);
                            break;
                        case 0x07:  // response "indicate_confirm"
                            dispatch_ble_rsp_attclient_indicate_confirm(header, data);
                            break;
                        case 0x08:  // response "read_long"
                            dispatch_ble_rsp_attclient_read_long(header, data);
                            break;
                        case 0x09:  // response "prepare_write"
                            dispatch_ble_rsp_attclient_prepare_write(header, data);
                            break;
                        case 0x0a:  // response "execute_write"
                            dispatch_ble_rsp_attclient_execute_write(header, data);
                            break;
                        case 0x0b:  // response "read_multiple"
                            dispatch_ble_rsp_attclient_read_multiple(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "attclient"
                case 0x05:  // class "sm"
                {
                    switch(header.command)
                    {
                        case 0x00:  // response "encrypt_start"
                            dispatch_ble_rsp_sm_encrypt_start(header, data);
                            break;
                        case 0x01:  // response "set_bondable_mode"
                            // no error detection for "set_bondable_mode"
                            dispatch_ble_rsp_sm_set_bondable_mode(header, data);
                            break;
                        case 0x02:  // response "delete_bonding"
                            dispatch_ble_rsp_sm_delete_bonding(header, data);
                            break;
                        case 0x03:  // response "set_parameters"
                            // no error detection for "set_parameters"
                            dispatch_ble_rsp_sm_set_parameters(header, data);
                            break;
                        case 0x04:  // response "passkey_entry"
                            dispatch_ble_rsp_sm_passkey_entry(header, data);
                            break;
                        case 0x05:  // response "get_bonds"
                            // no error detection for "get_bonds"
                            dispatch_ble_rsp_sm_get_bonds(header, data);
                            break;
                        case 0x06:  // response "set_oob_data"
                            // no error detection for "set_oob_data"
                            dispatch_ble_rsp_sm_set_oob_data(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "sm"
                // Apart from set_privacy_flags, every gap reply here is checked for a failed
                // result code.
                case 0x06:  // class "gap"
                {
                    switch(header.command)
                    {
                        case 0x00:  // response "set_privacy_flags"
                            // no error detection for "set_privacy_flags"
                            dispatch_ble_rsp_gap_set_privacy_flags(header, data);
                            break;
                        case 0x01:  // response "set_mode"
                            dispatch_ble_rsp_gap_set_mode(header, data);
                            break;
                        case 0x02:  // response "discover"
                            dispatch_ble_rsp_gap_discover(header, data);
                            break;
                        case 0x03:  // response "connect_direct"
                            dispatch_ble_rsp_gap_connect_direct(header, data);
                            break;
                        case 0x04:  // response "end_procedure"
                            dispatch_ble_rsp_gap_end_procedure(header, data);
                            break;
                        case 0x05:  // response "connect_selective"
                            dispatch_ble_rsp_gap_connect_selective(header, data);
                            break;
                        case 0x06:  // response "set_filtering"
                            dispatch_ble_rsp_gap_set_filtering(header, data);
                            break;
                        case 0x07:  // response "set_scan_parameters"
                            dispatch_ble_rsp_gap_set_scan_parameters(header, data);
                            break;
                        case 0x08:  // response "set_adv_parameters"
                            dispatch_ble_rsp_gap_set_adv_parameters(header, data);
                            break;
                        case 0x09:  // response "set_adv_data"
                            dispatch_ble_rsp_gap_set_adv_data(header, data);
                            break;
                        case 0x0a:  // response "set_directed_connectable_mode"
                            dispatch_ble_rsp_gap_set_directed_connectable_mode(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "gap"
                case 0x07:  // class "hardware"
                {
                    switch(header.command)
                    {
                        case 0x00:  // response "io_port_config_irq"
                            dispatch_ble_rsp_hardware_io_port_config_irq(header, data);
                            break;
                        case 0x01:  // response "set_soft_timer"
                            dispatch_ble_rsp_hardware_set_soft_timer(header, data);
                            break;
                        case 0x02:  // response "adc_read"
                            dispatch_ble_rsp_hardware_adc_read(header, data);
                            break;
                        case 0x03:  // response "io_port_config_direction"
                            dispatch_ble_rsp_hardware_io_port_config_direction(header, data);
                            break;
                        case 0x04:  // response "io_port_config_function"
                            dispatch_ble_rsp_hardware_io_port_config_function(header, data);
                            break;
                        case 0x05:  // response "io_port_config_pull"
                            dispatch_ble_rsp_hardware_io_port_config_pull(header, data);
                            break;
                        case 0x06:  // response "io_port_write"
                            dispatch_ble_rsp_hardware_io_port_write(header, data);
                            break;
                        case 0x07:  // response "io_port_read"
                            dispatch_ble_rsp_hardware_io_port_read(header, data);
                            break;
                        case 0x08:  // response "spi_config"
                            dispatch_ble_rsp_hardware_spi_config(header, data);
                            break;
                        case 0x09:  // response "spi_transfer"
                            dispatch_ble_rsp_hardware_spi_transfer(header, data);
                            break;
                        case 0x0a:  // response "i2c_read"
                            dispatch_ble_rsp_hardware_i2c_read(header, data);
                            break;
                        // Both commands marked as having no error detection in this class,
                        // i2c_write and set_txpower, sit between result-checked neighbours. Their
                        // handlers decode a byte count or nothing at all.
                        case 0x0b:  // response "i2c_write"
                            // no error detection for "i2c_write"
                            dispatch_ble_rsp_hardware_i2c_write(header, data);
                            break;
                        case 0x0c:  // response "set_txpower"
                            // no error detection for "set_txpower"
                            dispatch_ble_rsp_hardware_set_txpower(header, data);
                            break;
                        case 0x0d:  // response "timer_comparator"
                            dispatch_ble_rsp_hardware_timer_comparator(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "hardware"
                // The test class replies are all passed through without any result check.
                case 0x08:  // class "test"
                {
                    switch(header.command)
                    {
                        case 0x00:  // response "phy_tx"
                            // no error detection for "phy_tx"
                            dispatch_ble_rsp_test_phy_tx(header, data);
                            break;
                        case 0x01:  // response "phy_rx"
                            // no error detection for "phy_rx"
                            dispatch_ble_rsp_test_phy_rx(header, data);
                            break;
                        case 0x02:  // response "phy_end"
                            // no error detection for "phy_end"
                            dispatch_ble_rsp_test_phy_end(header, data);
                            break;
                        case 0x03:  // response "phy_reset"
                            // no error detection for "phy_reset"
                            dispatch_ble_rsp_test_phy_reset(header, data);
                            break;
                        case 0x04:  // response "get_channel_map"
                            // no error detection for "get_channel_map"
                            dispatch_ble_rsp_test_get_channel_map(header, data);
                            break;
                        case 0x05:  // response "debug"
                            // no error detection for "debug"
                            dispatch_ble_rsp_test_debug(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "test"
                // Any class number above 0x08 ends here. The packet is consumed without a log line
                // or a callback.
                default:
                    break;
            }
        }

        /// <summary>
        /// Routes one event packet with the same two-level switch over header.cls and
        /// header.command as DispatchResponse, but with the event numbering. Known pairs run
        /// exactly one handler and unknown ones are dropped silently. For example, cls 0x04 with
        /// command 0x01 reaches procedure_completed. Only classes 0x00 to 0x07 are listed here, so
        /// an event with class 0x08 is always dropped.
        /// </summary>
        public void DispatchEvent(Header header, System.Collections.Generic.List<byte> data)
        {
            switch(header.cls)
            {
                case 0x00:  // class "system"
                {
                    switch(header.command)
                    {
                        // Command 0x00 in the system class is the boot event, which has no
                        // counterpart at 0x00 among system responses.
                        case 0x00:  // event "boot"
                            dispatch_ble_evt_system_boot(header, data);
                            break;
                        case 0x01:  // event "debug"
                            // no error detection for "debug"
                            dispatch_ble_evt_system_debug(header, data);
                            break;
                        case 0x02:  // event "endpoint_watermark_rx"
                            // no error detection for "endpoint_watermark_rx"
                            dispatch_ble_evt_system_endpoint_watermark_rx(header, data);
                            break;
                        case 0x03:  // event "endpoint_watermark_tx"
                            // no error detection for "endpoint_watermark_tx"
                            dispatch_ble_evt_system_endpoint_watermark_tx(header, data);
                            break;
                        // script_failure is the only system event whose handler checks a decoded
                        // code and logs failures.
                        case 0x04:  // event "script_failure"
                            dispatch_ble_evt_system_script_failure(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "system"
                // The flash class has a single event command, 0x00. Every other command in this
                // class is dropped.
                case 0x01:  // class "flash"
                {
                    switch(header.command)
                    {
                        case 0x00:  // event "ps_key"
                            dispatch_ble_evt_flash_ps_key(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "flash"
                case 0x02:  // class "attributes"
                {
                    switch(header.command)
                    {
                        case 0x00:  // event "value"
                            dispatch_ble_evt_attributes_value(header, data);
                            break;
                        case 0x01:  // event "user_read_request"
                            dispatch_ble_evt_attributes_user_read_request(header, data);
                            break;
                        case 0x02:  // event "status"
                            dispatch_ble_evt_attributes_status(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "attributes"
                case 0x03:  // class "connection"
                {
                    switch(header.command)
                    {
                        case 0x00:  // event "status"
                            dispatch_ble_evt_connection_status(header, data);
                            break;
                        case 0x01:  // event "version_ind"
                            // no error detection for "version_ind"
                            dispatch_ble_evt_connection_version_ind(header, data);
                            break;
                        case 0x02:  // event "feature_ind"
                            // no error detection for "feature_ind"
                            dispatch_ble_evt_connection_feature_ind(header, data);
                            break;
                        case 0x03:  // event "raw_rx"
                            // no error detection for "raw_rx"
                            dispatch_ble_evt_connection_raw_rx(header, data);
                            break;
                        // disconnected is the only connection event whose handler logs, and it
                        // does so when its reason is not a success.
                        case 0x04:  // event "disconnected"
                            dispatch_ble_evt_connection_disconnected(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "connection"
                case 0x04:  // class "attclient"
                {
                    switch(header.command)
                    {
                        case 0x00:  // event "indicated"
                            // no error detection for "indicated"
                            dispatch_ble_evt_attclient_indicated(header, data);
                            break;
                        // Among attclient events, only procedure_completed decodes a result code
                        // and may log an error.
                        case 0x01:  // event "procedure_completed"
                            dispatch_ble_evt_attclient_procedure_completed(header, data);
                            break;
                        case 0x02:  // event "group_found"
                            dispatch_ble_evt_attclient_group_found(header, data);
                            break;
                        case 0x03:  // event "attribute_found"
                            dispatch_ble_evt_attclient_attribute_found(header, data);
                            break;
                        case 0x04:  // event "find_information_found"
                            dispatch_ble_evt_attclient_find_information_found(header, data);
                            break;
                        case 0x05:  // event "attribute_value"
                            dispatch_ble_evt_attclient_attribute_value(header, data);
                            break;
                        case 0x06:  // event "read_multiple_response"
                            dispatch_ble_evt_attclient_read_multiple_response(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "attclient"
                case 0x05:  // class "sm"
                {
                    switch(header.command)
                    {
                        case 0x00:  // event "smp_data"
                            dispatch_ble_evt_sm_smp_data(header, data);
                            break;
                        // The bonding_fail handler keeps its result as a raw 16-bit number, so
                        // this event is delivered without an error-level log.
                        case 0x01:  // event "bonding_fail"
                            dispatch_ble_evt_sm_bonding_fail(header, data);
                            break;
                        case 0x02:  // event "passkey_display"
                            dispatch_ble_evt_sm_passkey_display(header, data);
                            break;
                        case 0x03:  // event "passkey_request"
                            dispatch_ble_evt_sm_passkey_request(header, data);
                            break;
                        case 0x04:  // event "bond_status"
                            dispatch_ble_evt_sm_bond_status(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "sm"
                case 0x06:  // class "gap"
                {
                    switch(header.command)
                    {
                        case 0x00:  // event "scan_response"
                            // no error detection for "scan_response"
                            dispatch_ble_evt_gap_scan_response(header, data);
                            break;
                        case 0x01:  // event "mode_changed"
                            // no error detection for "mode_changed"
                            dispatch_ble_evt_gap_mode_changed(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "gap"
                // The hardware events carry pin state, timer and ADC data. None of their handlers
                // decode a result code.
                case 0x07:  // class "hardware"
                {
                    switch(header.command)
                    {
                        case 0x00:  // event "io_port_status"
                            // no error detection for "io_port_status"
                            dispatch_ble_evt_hardware_io_port_status(header, data);
                            break;
                        case 0x01:  // event "soft_timer"
                            // no error detection for "soft_timer"
                            dispatch_ble_evt_hardware_soft_timer(header, data);
                            break;
                        case 0x02:  // event "adc_result"
                            // no error detection for "adc_result"
                            dispatch_ble_evt_hardware_adc_result(header, data);
                            break;
                        default:
                            break;
                    }
                    break;
                }  // class "hardware"
                // Event classes without a case, including 0x08, end here with no log and no client
                // call.
                default:
                    break;
            }
        }
    }
}
