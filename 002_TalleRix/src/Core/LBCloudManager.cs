using System;
using System.Collections.Generic;

using TalleRix.Globals;

namespace TalleRix.Core
{
    /// <summary>
    /// Kit cloud account, profile, threshold and firmware calls, one instance per application id.
    /// Each call answers through its delegate. The requests themselves go through LBCloud.
    /// </summary>
    public class LBCloudManager
    {
        public delegate void LoginDelegate(LBConstants.StatusCodes statusCode);
        public delegate void CreateAccountDelegate(LBConstants.StatusCodes statusCode);
        public delegate void ResetPasswordDelegate(LBConstants.StatusCodes statusCode);
        public delegate void ChangePasswordDelegate(LBConstants.StatusCodes statusCode);
        public delegate void DownloadUserMetadataDelegate(LBConstants.StatusCodes statusCode, LBOwnerMetadata metadata);
        public delegate void UploadUserMetadataDelegate(LBConstants.StatusCodes statusCode);
        public delegate void DownloadUserImageDelegate(LBConstants.StatusCodes statusCode, byte[] image);
        public delegate void UploadUserImageDelegate(LBConstants.StatusCodes statusCode);
        public delegate void DownloadLiftThresholdsDelegate(LBConstants.StatusCodes statusCode, Dictionary<LBConstants.DefaultThresholds, string> thresholds);
        public delegate void FirmwareUpdatesDelegate(Dictionary<string, string> responseDict);

        private static readonly Dictionary<string, LBCloudManager> instances = new Dictionary<string, LBCloudManager>();

        private readonly string applicationId;

        /// <summary>
        /// Resting calories burnt per second, added to the activity calories of a time span.
        /// </summary>
        private double smrInSec = 0;

        private LBCloudManager(string appId)
        {
            this.applicationId = appId;
        }

        public static LBCloudManager GetInstance(string appId)
        {
            lock (instances)
            {
                LBCloudManager mgr;
                if (!instances.TryGetValue(appId, out mgr))
                {
                    mgr = new LBCloudManager(appId);
                    instances.Add(appId, mgr);
                }
                return mgr;
            }
        }

        public bool InternetAvailable { get; set; }

        public double getSMRInSec()
        {
            return this.smrInSec;
        }

        public void GetDefaultPostureAndActivityThresholds(DownloadLiftThresholdsDelegate callback)
        {
        }

        public void CheckForFirmwareUpdates(Dictionary<string, string> parameters, FirmwareUpdatesDelegate callback)
        {
        }

        public void CheckLogin(string username, string password, LoginDelegate callback)
        {
        }

        public void CreateAccount(string username, string password, CreateAccountDelegate callback)
        {
        }

        public void DownloadProfileMetadata(string username, string password, string sensorId, DownloadUserMetadataDelegate callback)
        {
        }

        public void UploadProfileMetadata(string username, string password, string sensorId, LBOwnerMetadata metadata, UploadUserMetadataDelegate callback)
        {
        }

        public void ResetPassword(string username, string sensorId, ResetPasswordDelegate callback)
        {
        }

        public void ChangePassword(string username, string oldPassword, string newPassword, ChangePasswordDelegate callback)
        {
        }

        public void DownloadUserImage(string username, string password, DownloadUserImageDelegate callback)
        {
        }

        public void UploadUserImage(string username, string password, byte[] imageData, UploadUserImageDelegate callback)
        {
        }
    }
}
