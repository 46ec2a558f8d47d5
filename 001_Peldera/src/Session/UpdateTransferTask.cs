using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.Session
{
    /// <summary>
    /// First stage of a firmware update: for each image present, erases its storage area, sends
    /// the image there page by page and checks the page CRCs the device reports. When every image
    /// checks out the update is ready to be committed (see UpdateCommitTask).
    /// </summary>
    public class UpdateTransferTask : SequentialTask
    {
        public bool Result { get { return _result; } }

        public UpdateTransferTask(IDevice device, Firmware baseFirmware, Firmware pluginFirmware)
            : base(device)
        {
            if (baseFirmware != null) _firmwares.Add(baseFirmware);
            if (pluginFirmware != null) _firmwares.Add(pluginFirmware);
        }

        public override string ToString()
        {
            return "transfer firmware update";
        }

        Firmware firmware { get { return _firmwares[_index]; } }

        uint pageSize { get { return firmware.eepromPageSize; } }

        uint pageCount { get { return (uint)((firmware.data.Length + pageSize - 1) / pageSize); } }

        protected override void Step(byte step)
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, string.Format("step {0}", step));
            _step = (UpdateStep)step;
            DoStep();
        }

        void StepErase()
        {
            _offset = 0;
            _crcs = null;
            _device.TxUpdateErase(firmware.eepromAddress, firmware.eepromLength);
            TxStep((byte)UpdateStep.Transfer);
        }

        /// <summary>
        /// Sends the page at the current offset; DeviceUpdateTransfer moves on to the next one.
        /// </summary>
        void StepTransfer()
        {
            if (_offset >= firmware.data.Length)
            {
                _device.TxUpdateGetCRCs(firmware.eepromAddress, (uint)firmware.data.Length, pageCount);
                TxStep((byte)UpdateStep.Verify);
                return;
            }
            int length = (int)Math.Min(pageSize, firmware.data.Length - _offset);
            byte[] page = new byte[length];
            Array.Copy(firmware.data, _offset, page, 0, length);
            ((Device)_device).txUpdateTransfer(firmware.eepromAddress + (uint)_offset, page);
        }

        /// <summary>
        /// Each page's CRC must match the one the device computed over what it stored.
        /// </summary>
        void StepVerify()
        {
            bool verified = _crcs != null && _crcs.Length == pageCount;
            for (uint n = 0; verified && n < pageCount; n++)
            {
                var page = firmware.data.Skip((int)(n * pageSize)).Take((int)pageSize);
                verified = _crcs[n] == Crc.Crc16(page);
            }
            if (!verified)
            {
                Logging.Log(LoggingCategory, Logging.Level.Warning, string.Format("{0} firmware did not verify", firmware.type));
                Completed();
                return;
            }
            if (++_index < _firmwares.Count)
            {
                _step = UpdateStep.Erase;
                DoStep();
                return;
            }
            StepReady();
        }

        void StepReady()
        {
            Device device = (Device)_device;
            device._isUpdateReady = true;
            _result = true;
            device.observable.GetNotifier().DeviceUpdateReady(device);
            Completed();
        }

        void DoStep()
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, string.Format("doStep {0}", _step));
            switch (_step)
            {
                default: break;
                case UpdateStep.Erase: StepErase(); break;
                case UpdateStep.Transfer: StepTransfer(); break;
                case UpdateStep.Verify: StepVerify(); break;
            }
        }

        public override void DeviceUpdateTransfer(IDevice device)
        {
            if (Executor.TaskState.Ready == state && _step == UpdateStep.Transfer)
            {
                StartTimer();
                _offset += (int)pageSize;
                StepTransfer();
            }
        }

        public override void DeviceUpdateGetCRCs(IDevice device, uint address, uint length, uint[] crcs)
        {
            if (address == firmware.eepromAddress)
                _crcs = crcs;
        }

        protected override void Begin()
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, "begin");
            if (_firmwares.Count == 0)
            {
                Completed();
                return;
            }
            DoStep();
        }

        /// <summary>
        /// Resumes at the last recorded step; a transfer resends the page that was in flight.
        /// </summary>
        protected override void Restart()
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, "restart");
            DoStep();
        }

        public new const string LoggingCategory = "ZOUpdateTransferTask";
        enum UpdateStep
        {
            Erase = 0,
            Transfer,
            Verify,
        }

        bool _result;
        List<Firmware> _firmwares = new List<Firmware>();
        int _index;
        int _offset;
        uint[] _crcs;
        UpdateStep _step;
    }
}
