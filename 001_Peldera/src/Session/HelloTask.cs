using Peldera.Session;
using System;
using System.Collections.Generic;

namespace Peldera.Session
{
    /// <summary>
    /// Handshake run on each new connection. Each step checks what the previous step's replies
    /// stored on the device, then sends the next requests; any missing reply closes the connection.
    /// </summary>
    class HelloTask : SequentialTask
    {
        public const string LoggingCategory = "HelloTask";

        /// <summary>
        /// Step numbers are sent with TxStep and come back to Step as a byte, so the values must
        /// stay within a byte.
        /// </summary>
        private enum HelloStep : int
        {
            GetVersion = 0,
            GetProperties,
            SetTime,
            SetCommunication,
        }

        public HelloTask(IDevice device) : base(device)
        {
            // Priority value passed to the base task; its ordering effect is defined there.
            this.priority = 100;
        }

        protected override void TimedOut()
        {
            // A handshake that never finishes leaves the device unusable, so the connection is
            // closed rather than left half open.
            this._device.Close();
        }

        protected override void Begin()
        {
            // Communication flags are all cleared first so the device sends nothing else while the
            // handshake reads its properties.
            this._device.TxSetCommunication(new Dictionary<string, bool>() { { "upload", false }, { "plugin", false }, { "active", false } });
            this._device.TxGetProperty(new byte[] { Constants.PROPERTY_VERSION, Constants.PROPERTY_HARDWARE_ID, Constants.PROPERTY_SOFT_ID, Constants.PROPERTY_RTC, Constants.PROPERTY_QUIET, Constants.PROPERTY_PLUGIN_INACTIVE, Constants.PROPERTY_TOUCH_INACTIVE });
            // Step GetVersion runs only after the property replies queued above, so the version
            // check sees them.
            TxStep((byte)HelloStep.GetVersion);
        }

        public override void DeviceVersion(IDevice iDevice, Version version)
        {
            Device device = (Device)iDevice;

            device._version = version;
        }

        public override void DeviceHardwareId(IDevice iDevice, string hardwareId)
        {
            Device device = (Device)iDevice;

            device._hardwareId = hardwareId;
        }

        public override void DeviceSoftId(IDevice iDevice, byte[] softId)
        {
            Device device = (Device)iDevice;

            device._softId = softId;
        }


        /// <summary>
        /// Only logs the clock state; the clock is set later in SetTime whatever this reports.
        /// </summary>
        public override void DeviceRtc(IDevice iDevice, DateTime date, bool isSet)
        {
            if (isSet)
            {
                // Positive seconds mean the device clock is behind the host clock.
                Logging.Debug(LoggingCategory, $"device time {date} is offset by {(DateTime.Now - date).TotalSeconds} seconds");
            }
            else
            {
                Logging.Debug(LoggingCategory, $"device time is NOT set, it is currently at {Epoch.ToDouble(date)} seconds since the epoch");
            }
        }

        public override void DeviceBatteryState(IDevice iDevice, BatteryState batteryState)
        {
            Device device = (Device)iDevice;

            device._batteryState = batteryState;
        }

        /// <summary>
        /// Both battery reply formats fill the same field, so the GetProperties check passes with
        /// either.
        /// </summary>
        public override void DeviceBatteryStateV2(IDevice iDevice, BatteryState batteryState)
        {
            Device device = (Device)iDevice;

            device._batteryState = batteryState;
        }

        public override void DeviceQuiet(IDevice iDevice, bool quiet)
        {
            Device device = (Device)iDevice;

            device._quiet = quiet;
        }

        /// <summary>
        /// Expects at least two entries: index 0 is base metadata, index 1 is plugin metadata.
        /// Fewer entries throw IndexOutOfRangeException.
        /// </summary>
        public override void DeviceUpdateMetadata(IDevice iDevice, UpdateMetadata[] metadatas)
        {
            Device device = (Device)iDevice;

            device._baseMetadata = metadatas[0];
            device._pluginMetadata = metadatas[1];
        }

        public override void DeviceUpdateMetadataV2(IDevice iDevice, UpdateMetadata[] metadatas)
        {
            Device device = (Device)iDevice;

            device._baseMetadata = metadatas[0];
            device._pluginMetadata = metadatas[1];
        }

        protected override void Step(byte value)
        {
            Device device = (Device)this._device;

            switch ((HelloStep)value)
            {
                default:
                    break;

                case HelloStep.GetVersion:
                    {
                        // Without a version the capability bits below cannot be read, so the
                        // handshake stops here.
                        if (device._version == null)
                        {
                            Logging.Log(LoggingCategory, Logging.Level.Warning, "hello did not receive version properties, closing connection");
                            this._device.Close();
                            this.Completed();
                            return;
                        }

                        List<byte> properties = new List<byte>();

                        // Capability bit 4 chooses property 23 over 7 and bit 2 chooses 22 over 9,
                        // so each pair requests one reply format. For example, capabilities 6 asks
                        // for 23 and 22, and 0 asks for 7 and 9.
                        if ((device._version.capabilities & 4) != 0)
                        {
                            properties.Add(Constants.PROPERTY_BATTERY_STATE_V2);
                        }
                        else
                        {
                            properties.Add(Constants.PROPERTY_BATTERY_STATE);
                        }
                        
                        if ((device._version.capabilities & 2) != 0)
                        {
                            properties.Add(Constants.PROPERTY_UPDATE_METADATA_V2);
                        }
                        else
                        {
                            properties.Add(Constants.PROPERTY_UPDATE_METADATA);
                        }
                        
                        this._device.TxGetProperty(properties.ToArray());
                        TxStep((byte)HelloStep.GetProperties);
                    }
                    break;

                case HelloStep.GetProperties:
                    // Battery state and both metadata entries must all be present before the clock
                    // is set and the device opened.
                    if (device._batteryState == null || device._baseMetadata == null || device._pluginMetadata == null)
                    {
                        Logging.Log(LoggingCategory, Logging.Level.Warning, "hello did not receive battery state or update metadata properties, closing connection");
                        this._device.Close();
                        this.Completed();
                        return;
                    }

                    // The host's local time is written to the device.
                    this._device.TxSetRtc(DateTime.Now);
                    TxStep((byte)HelloStep.SetTime);
                    break;

                case HelloStep.SetTime:
                    this._device.TxCommunicationState();
                    TxStep((byte)HelloStep.SetCommunication);
                    break;

                case HelloStep.SetCommunication:
                    // The device is marked Open only after every step has succeeded.
                    device.SetState(DeviceState.Open);
                    this.Completed();
                    break;
            }
        }
    }
}
