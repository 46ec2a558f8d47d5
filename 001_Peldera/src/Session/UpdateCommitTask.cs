/*
 * Runs the final stage of a firmware update as a short sequence of steps on a device. The Commit
 * step sends update metadata for whichever base and plugin firmware images were supplied, clears
 * the device's update-ready flag and asks for a status property. If a base image was included, the
 * next step is Close, which closes the device; otherwise the next step is Done. Done records
 * success and signals completion to the SequentialTask base. Begin and Restart both rerun the
 * current step, which starts at Commit.
 */
using System;
using System.Collections.Generic;

namespace Peldera.Session
{
    public class UpdateCommitTask : SequentialTask
    {
        public bool Result { get { return _result; } }

        public UpdateCommitTask(IDevice device, Firmware baseFirmware, Firmware pluginFirmware)
            : base(device)
        {
            _baseFirmware = baseFirmware;
            _pluginFirmware = pluginFirmware;
        }

        public override string ToString()
        {
            return "commit firmware update";
        }

        /// <summary>
        /// Encrypted images get flags 1 and version 3; plain images get flags 0 and version 2. The
        /// time field comes from the current local time, converted through Epoch.ToUInt32.
        /// </summary>
        private static UpdateMetadata MetadataForFirmware(Firmware firmware)
        {
            return new UpdateMetadata
            {
                type = (byte)firmware.type,
                flags = (uint)(firmware.encrypted ? 1 : 0),
                version = (uint)(firmware.encrypted ? 3 : 2),
                revision = firmware.revision,
                length = (uint)firmware.data.Length,
                time = Epoch.ToUInt32(DateTime.Now),
                digest = firmware.digest,
                encryptedInitialization = firmware.encryptedInitialization,
                encryptedDigest = firmware.encryptedDigest,
            };
        }

        /// <summary>
        /// Casts the incoming step number to UpdateStep and runs it. A number that matches no case
        /// hits the default branch in DoStep and does nothing.
        /// </summary>
        protected override void Step(byte step)
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, string.Format("step {0}", step));
            _step = (UpdateStep)step;
            DoStep();
        }

        void StepCommit()
        {
            // Base metadata always comes before plugin metadata; a null firmware is left out, and
            // passing both as null sends an empty array.
            var metadatas = new List<UpdateMetadata>();
            if (_baseFirmware != null)
            {
                metadatas.Add(MetadataForFirmware(_baseFirmware));
            }
            if (_pluginFirmware != null)
            {
                metadatas.Add(MetadataForFirmware(_pluginFirmware));
            }
            _device.TxUpdateCommit(metadatas.ToArray());
            ((Device)_device)._isUpdateReady = false;
            // Requests StatusF1 when the device reports that capability bit, and the plain Status
            // property otherwise.
            if ((_device.version.capabilities & (uint)Device.Capability.StatusF1) != 0)
            {
                _device.TxGetProperty(new byte[] { (byte)Device.Property.StatusF1 });
            }
            else
            {
                _device.TxGetProperty(new byte[] { (byte)Device.Property.Status });
            }
            TxStep((byte)(_baseFirmware != null ? UpdateStep.Close : UpdateStep.Done));
        }

        void StepClose()
        {
            _device.Close();
            // Closing the device ends the task right away rather than waiting for another step.
            StepDone();
        }

        void StepDone()
        {
            _result = true;
            Completed();
        }

        void DoStep()
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, string.Format("doStep {0}", _step));
            switch (_step)
            {
                default: break;
                case UpdateStep.Commit: StepCommit(); break;
                case UpdateStep.Close: StepClose(); break;
                case UpdateStep.Done: StepDone(); break;
            }
        }

        protected override void Begin()
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, "begin");
            DoStep();
        }

        protected override void Restart()
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, "restart");
            DoStep();
        }

        public const string LoggingCategory = "ZOUpdateCommitTask";
        enum UpdateStep
        {
            Commit = 0,
            Close,
            Done,
        }

        /// <summary>
        /// Stays false until StepDone runs, so Result reports success only after the final step.
        /// </summary>
        bool _result;
        Firmware _baseFirmware;
        Firmware _pluginFirmware;
        UpdateStep _step;
    }
}
