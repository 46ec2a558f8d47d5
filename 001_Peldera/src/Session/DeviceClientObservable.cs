/*
 * Provides a do-nothing implementation of the IDeviceClient callbacks, so a subclass overrides
 * only the notifications it handles and inherits silent no-ops for the rest. Each method takes the
 * reporting device plus a payload and returns nothing, so an ignored callback has no effect on its
 * caller. The class holds no state and needs no call order.
 */
using System;
using System.Collections.Generic;

namespace Peldera.Session
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets an instance be used across an application-domain
    /// boundary through a proxy, so callbacks run on the subclass object where it was created, not
    /// on a copy. Being abstract, only subclasses can be instantiated.
    /// </summary>
    public abstract class DeviceClientObservable : MarshalByRefObject, IDeviceClient
    {
        public virtual void DeviceStateChanged(IDevice device, DeviceState state)
        {
        }

        public virtual void DeviceVersion(IDevice device, Version version)
        {
        }

        public virtual void DeviceHardwareId(IDevice device, string hardwareId)
        {
        }

        public virtual void DeviceBatteryState(IDevice device, BatteryState batteryState)
        {
        }

        /// <summary>
        /// This V2 callback has the same signature as DeviceBatteryState but is a separate virtual
        /// member, so overriding one does not route calls for the other to it.
        /// </summary>
        public virtual void DeviceBatteryStateV2(IDevice device, BatteryState batteryState)
        {
        }

        public virtual void DeviceStorageStates(IDevice device, StorageState[] storageStates)
        {
        }

        public virtual void DeviceBluetoothTestReport(IDevice device, BluetoothTestReport report)
        {
        }

        public virtual void DeviceAccelerometerSelfTest(IDevice device, AccelerometerSelfTest selfTest)
        {
        }

        public virtual void DeviceAccelerometerSettings(IDevice device, AccelerometerSettings settings)
        {
        }

        public virtual void DeviceTouchSettings(IDevice device, TouchSettings settings)
        {
        }

        public virtual void DeviceModeSettings(IDevice device, ModeSettings settings)
        {
        }

        /// <summary>
        /// The base bodies never read their arguments, so a null dictionary or array here causes no
        /// exception unless an override dereferences it.
        /// </summary>
        public virtual void DeviceCommunication(IDevice device, Dictionary<string, bool> communication)
        {
        }

        public virtual void DevicePluginInactive(IDevice device, Dictionary<string, bool> inactive)
        {
        }

        public virtual void DeviceTouchInactive(IDevice device, Dictionary<string, bool> inactive)
        {
        }

        public virtual void DeviceSoftId(IDevice device, byte[] value)
        {
        }

        public virtual void DeviceEcho(IDevice device, uint value)
        {
        }

        public virtual void DeviceUpdateMetadata(IDevice device, UpdateMetadata[] metadatas)
        {
        }

        /// <summary>
        /// Like the battery pair, this is independent of DeviceUpdateMetadata, and a subclass
        /// needing both must override both.
        /// </summary>
        public virtual void DeviceUpdateMetadataV2(IDevice device, UpdateMetadata[] metadatas)
        {
        }

        public virtual void DeviceUpdateGetCRCs(IDevice device, uint address, uint length, uint[] crcs)
        {
        }

        public virtual void DeviceUpdateTransfer(IDevice device)
        {
        }

        public virtual void DeviceUpdateReady(IDevice device)
        {
        }

        public virtual void DeviceRtc(IDevice device, DateTime date, bool isSet)
        {
        }

        public virtual void DeviceRTCSelfTest(IDevice device, uint count)
        {
        }

        public virtual void DeviceQuiet(IDevice device, bool quiet)
        {
        }

        public virtual void DeviceSensingTime(IDevice device, DateTime date)
        {
        }

        public virtual void DeviceSensingUpload(IDevice device, Sensing[] sensings)
        {
        }

        public virtual void DeviceSensing(IDevice device, Sensing sensing)
        {
        }

        public virtual void DeviceLogging(IDevice device, uint flags)
        {
        }

        public virtual void DeviceDiagnosticUpload(IDevice device, Diagnostic[] diagnostics)
        {
        }

        public virtual void DeviceDiagnostic(IDevice device, Diagnostic diagnostic)
        {
        }

        public virtual void DeviceJsonMessage(IDevice device, JsonMessage jsonMessage)
        {
        }

        public virtual void DeviceDebugLock(IDevice device, bool locked)
        {
        }

        /// <summary>
        /// Because every base body is empty, an override gains nothing by calling base.
        /// </summary>
        public virtual void DeviceReset(IDevice device, Reset reset)
        {
        }
    }
}
