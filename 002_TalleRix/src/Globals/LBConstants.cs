namespace TalleRix.Globals
{
    /// <summary>
    /// Status codes and threshold keys shared by the sensor manager, the cloud manager and their
    /// callers. Where callers use two names for one meaning, the names are given equal values.
    /// </summary>
    public class LBConstants
    {
        public enum StatusCodes
        {
            // start-up
            InitSuccess,
            SUCCESS = InitSuccess,
            kLBStatusSuccess = InitSuccess,
            InitFailure,
            InitFailNotSupportedSensor = InitFailure,
            Fail,
            InitAlreadyInProgress = Fail,
            DONGLE_NOT_FOUND = Fail,
            AlreadyInit,
            NoInternetError,

            // account, profile and image calls of the kit cloud
            eOK,
            DownloadSucceeded = eOK,
            eDisconnected,
            OperationAbortedNoInternet = eDisconnected,
            SensorNoInternet = eDisconnected,
            eFailure,
            OperationFailed = eFailure,
            eDataEmpty,
            OperationFailedInvalidLogin = eDataEmpty,
            eable2lock,
            eNotFound,
            eBadAccount,
            eAccountCreated,
            eFileAlreadyExists,
            eError_creating_account,
            ePasswordResetOK,
            eEmailNotFoundFromWebservice,
            eResetPasswordFailure,
            SensorUploadUserMetadataSuccess,
            SensorUploadUserMetadataFail,
            SensorUploadUserImageSuccess,
            SensorUploadUserImageFailSizeTooLarge,
            SensorUploadUserImageFail,
            SensorDownloadUserImageSuccess,

            // firmware
            LBNewAppAvailable,
            SensorIsRebooting = LBNewAppAvailable,
            LBFirmwareUpdateFailure,
            FailedToUpdateFirmware = LBFirmwareUpdateFailure
        }

        /// <summary>
        /// Keys of the default posture and activity thresholds; the kLBCloudClassification names
        /// are the same four keys.
        /// </summary>
        public enum DefaultThresholds
        {
            DefaultPostureLowerThreshold,
            DefaultPostureUpperThreshold,
            DefaultStepsLowerThreshold,
            DefaultStepsUpperThreshold,
            kLBCloudClassificationPostureLowerThreshold = DefaultPostureLowerThreshold,
            kLBCloudClassificationPostureUpperThreshold = DefaultPostureUpperThreshold,
            kLBCloudClassificationMovementLowerThreshold = DefaultStepsLowerThreshold,
            kLBCloudClassificationMovementUpperThreshold = DefaultStepsUpperThreshold
        }
    }
}
