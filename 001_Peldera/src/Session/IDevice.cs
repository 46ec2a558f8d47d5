/*
 * Declares the session-level device: its state, identity, firmware, battery and update status,
 * plus Open and Close, task submission and a family of Tx methods. IDeviceClient lists one
 * callback per kind of device report, and each callback takes the device first. Clients subscribe
 * through observable or notifyObservable, whose notifier forwards every IDeviceClient call to each
 * added observer.
 */
using System;
using System.Collections.Generic;
using Peldera.Bluetooth;

namespace Peldera.Session {

    /// <summary>
    /// Closed is declared first, so a default DeviceState is Closed.
    /// </summary>
    public enum DeviceState {
        Closed,
        Opening,
        Open,
        Closing,
    }

    /// <summary>
    /// Graceful is declared first, so a default RestartMode is Graceful.
    /// </summary>
    public enum RestartMode {
        Graceful,
        Fault,
        WatchdogTimeout
    }

    public interface IDeviceClient {
        void DeviceStateChanged(IDevice device, DeviceState state);
        void DeviceVersion(IDevice device, Version version);
        void DeviceHardwareId(IDevice device, String hardwareId);
        void DeviceBatteryState(IDevice device, BatteryState batteryState);
        /// <summary>
        /// DeviceBatteryStateV2 has the same signature as DeviceBatteryState, and
        /// DeviceUpdateMetadataV2 matches DeviceUpdateMetadata the same way. An implementer must
        /// still supply every one of them.
        /// </summary>
        void DeviceBatteryStateV2(IDevice device, BatteryState batteryState);
        void DeviceStorageStates(IDevice device, StorageState[] storageStates);
        void DeviceBluetoothTestReport(IDevice device, BluetoothTestReport report);
        void DeviceAccelerometerSelfTest(IDevice device, AccelerometerSelfTest selfTest);
        void DeviceAccelerometerSettings(IDevice device, AccelerometerSettings settings);
        void DeviceTouchSettings(IDevice device, TouchSettings settings);
        void DeviceModeSettings(IDevice device, ModeSettings settings);
        /// <summary>
        /// Communication, plugin-inactive and touch-inactive settings travel as String-to-Boolean
        /// maps, the same shape that TxSetCommunication, TxSetPluginInactive and TxSetTouchInactive
        /// take.
        /// </summary>
        void DeviceCommunication(IDevice device, Dictionary<String, Boolean> communication);
        void DevicePluginInactive(IDevice device, Dictionary<String, Boolean> inactive);
        void DeviceTouchInactive(IDevice device, Dictionary<String, Boolean> inactive);
        void DeviceSoftId(IDevice device, byte[] value);
        void DeviceEcho(IDevice device, UInt32 value);
        void DeviceUpdateMetadata(IDevice device, UpdateMetadata[] metadatas);
        void DeviceUpdateMetadataV2(IDevice device, UpdateMetadata[] metadatas);
        /// <summary>
        /// Carries the same address and length parameters as TxUpdateGetCRCs. Where that method
        /// takes a count, this one carries a UInt32 array of CRCs.
        /// </summary>
        void DeviceUpdateGetCRCs(IDevice device, UInt32 address, UInt32 length, UInt32[] crcs);
        void DeviceUpdateTransfer(IDevice device);
        void DeviceUpdateReady(IDevice device);
        void DeviceRtc(IDevice device, DateTime date, Boolean isSet);
        void DeviceRTCSelfTest(IDevice device, UInt32 count);
        void DeviceQuiet(IDevice device, Boolean quiet);
        void DeviceSensingTime(IDevice device, DateTime date);
        void DeviceSensingUpload(IDevice device, Sensing[] sensings);
        void DeviceSensing(IDevice device, Sensing sensing);
        void DeviceLogging(IDevice device, UInt32 flags);
        void DeviceDiagnosticUpload(IDevice device, Diagnostic[] diagnostics);
        void DeviceDiagnostic(IDevice device, Diagnostic diagnostic);
        void DeviceJsonMessage(IDevice device, JsonMessage jsonMessage);
        void DeviceDebugLock(IDevice device, Boolean locked);
        void DeviceReset(IDevice device, Reset reset);
    }

    public interface IDevice : IDisposable {
        /// <summary>
        /// Both are Observable&lt;IDeviceClient, DeviceClientObservable&gt;. AddObserver registers
        /// an IDeviceClient, and a call on GetNotifier reaches each registered observer; one
        /// observer's exception does not stop the rest.
        /// </summary>
        Observable<IDeviceClient, DeviceClientObservable> observable { get; }
        Observable<IDeviceClient, DeviceClientObservable> notifyObservable { get; }
        Executor executor { get; }
        bool firmwareUpdateEnabled { get; set; }
        bool spontaneity { get; set; }
        DeviceState state { get; }
        bool active { get; set; }
        Version version { get; }
        string hardwareId { get; }
        byte[] softId { get; }
        UpdateMetadata baseMetadata { get; }
        UpdateMetadata pluginMetadata { get; }
        BatteryState batteryState { get; }
        bool quiet { get; }
        bool baseOutOfDate { get; }
        bool pluginOutOfDate { get; }
        bool isUpdateReady { get; }
        bool saidGoodbye { get; }
        Firmware baseFirmware { get; }
        Firmware pluginFirmware { get; }
        IMonitor monitor { get; }
        IPeripheral peripheral { get; }
        /// <summary>
        /// uuid is a String and rssi below is a Double, unlike the Uuid and float types that
        /// IPeripheral uses.
        /// </summary>
        String uuid { get; }
        Dictionary<string, object> advertisementData { get; }
        Double rssi { get; }
        DateTime discoveryDate { get; }
        DateTime buttonPressDate { get; }
        void Open();
        void Close();
        void StartRssi();
        void StopRssi();
        void SubmitTaskWithDescription(String description, Action<IDevice> block);
        void SubmitUpdateCommit();
        void TxCommunicationState();
        void TxMint(byte[] softId);
        void TxEcho(UInt32 value);
        void TxGetProperty(byte[] properties);
        void TxSetRtc(DateTime date);
        void TxSetQuiet(Boolean quiet);
        void TxSetSensingTime(DateTime date);
        void TxSetLoggingFlags(UInt32 flags);
        void TxSetAccelerometerSettings(AccelerometerSettings settings);
        void TxSetTouchSettings(TouchSettings settings);
        /// <summary>
        /// Obsolete members still compile, with a warning at each call site.
        /// </summary>
        [Obsolete]
        void TxSetModeSettings(ModeSettings settings);
        void TxSetCommunication(Dictionary<String, Boolean> communication);
        void TxUpdateErase(UInt32 address, UInt32 length);
        void TxUpdateGetCRCs(UInt32 address, UInt32 length, UInt32 count);
        void TxUpdateCommit(UpdateMetadata[] metadatas);
        void TxDisconnect();
        void TxEnterStorageMode();
        [Obsolete]
        void TxEnterIdleMode();
        void TxRestart();
        void TxRestart(RestartMode mode);
        void TxMotorOn(Double duration, Byte level, Boolean reverse);
        [Obsolete]
        void TxIndicatorOn(Double duration, Byte style, Byte red, Byte green, Byte blue, Byte current);
        /// <summary>
        /// Byte converts implicitly to UInt32 but not back. So a last argument of type Byte, or an
        /// int constant such as 5, binds to the Obsolete overload above. To reach this one, pass
        /// 5u, a uint variable, or a constant above 255 such as 300.
        /// </summary>
        void TxIndicatorOn(Double duration, Byte style, Byte red, Byte green, Byte blue, UInt32 pause);
        void TxBluetoothTest(Double duration, Byte msb, Byte lsb);
        void TxSetPluginInactive(Dictionary<String, Boolean> inactive);
        void TxSetTouchInactive(Dictionary<String, Boolean> inactive);
        void TxSetDebugLock();
        void TxJson(String jsonCommand);
    }

}
