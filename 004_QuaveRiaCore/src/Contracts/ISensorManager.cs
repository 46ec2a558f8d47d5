/*
 * Lists everything the app asks of the TalleRix layer: settable state flags, one awaitable
 * initialisation, cloud account calls, data requests answered through ILBClientDataHandler, and
 * paired register/unregister or subscribe/unsubscribe calls for sensor notifications. Sensor
 * settings such as buzzer mode, posture alert and coach vibrations have getters that answer
 * through delegates and setters that return nothing. The unsubscribe calls take the delegate to
 * remove, so a caller should keep the instance it subscribed with.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalleRix.Core;
using TalleRix.DataModel.ClientData;
using TalleRix.Globals;

namespace QuaveRia.Core.Contracts
{
    /// <summary>
    /// Wraps the TalleRix sensor, dongle and cloud APIs. Most calls report results through TalleRix
    /// delegates, not return values.
    /// </summary>
    public interface ISensorManager
    {
        /// <summary>
        /// RegisterForDataRecoveryNotification takes no delegate, so within this contract recovery
        /// completion is seen only through this event or IsRecoveryComplete.
        /// </summary>
        event EventHandler DataRecoveryCompleted;
        /// <summary>
        /// RegisterForDataSyncProgressUpdate takes no delegate either, so this event and
        /// IsDataSyncComplete are where sync progress surfaces. The tuple pairs a TalleRix sync
        /// stage with an int.
        /// </summary>
        event EventHandler<Tuple<LBSensor.DataSyncProgress, int>> DataSyncProgressUpdated;
        /// <summary>
        /// This event sits beside the delegate passed to RegisterDongleConnectionState, which may
        /// be null.
        /// </summary>
        event EventHandler<bool> DongleStateChanged;
        /// <summary>
        /// These flags have public setters, so they are state that any holder of the interface can
        /// change.
        /// </summary>
        bool IsSensorConnected { get; set; }
        bool IsFirmwareUpdating { get; set; }
        bool IsDongleConnected { get; set; }
        bool CanFirmwareBeUpdated { get; set; }
        bool CanAutoReconnect { get; set; }
        /// <summary>
        /// InitAsync is the only member here that returns a Task. forceCheckAppIdWithCloud defaults
        /// to true, so a caller must pass false explicitly to turn that check off.
        /// </summary>
        Task<LBConstants.StatusCodes> InitAsync(bool forceCheckAppIdWithCloud = true);
        bool IsRecoveryComplete { get; }
        bool IsDataSyncComplete { get; }
        /// <summary>
        /// Despite the Async suffix, this and the other cloud calls return void and deliver their
        /// result through the LBCloudManager delegate.
        /// </summary>
        void CheckLoginAsync(string username, string password, LBCloudManager.LoginDelegate callback);
        void CreateAccountAsync(string username, string password, LBCloudManager.CreateAccountDelegate callback);
        void DownloadProfileMetadataAsync(string username, string password, LBCloudManager.DownloadUserMetadataDelegate callback);
        void UploadProfileMetadataAsync(string username, string password, LBOwnerMetadata dataToUpload, LBCloudManager.UploadUserMetadataDelegate callback);
        void ResetPasswordAsync(string username, LBCloudManager.ResetPasswordDelegate callback);
        void DownloadUserImageAsync(string username, string password, LBCloudManager.DownloadUserImageDelegate callback);
        void UploadUserImageAsync(string username, string password, byte[] fileData, LBCloudManager.UploadUserImageDelegate callback);
        /// <summary>
        /// Takes no callback, so completion of the setup cannot be observed through this contract.
        /// </summary>
        void SetupUserAsync(string username, string password);

        void RegisterSensorAutoConnectHandler(LBSensor.AutoConnectResponseDelegate callback);
        void DisconnectCurrentSensor();
        void EraseDataFromCurrentSensorAsync();
        /// <summary>
        /// The callback defaults to null; UnregisterDongleConnectionStateHandler is the matching
        /// removal call.
        /// </summary>
        void RegisterDongleConnectionState(LBSensorManager.DongleConnectionStateDelegate callback = null);
        void RequestQualitativePostureForToday(ILBClientDataHandler clientDataHandler);
        void RequestQualitativeStepsForToday(ILBClientDataHandler clientDataHandler);
        /// <summary>
        /// A synchronous judgement that takes explicit lower and upper thresholds, the same shape
        /// as IThresholdManager's steps pair. The posture variant takes no arguments.
        /// </summary>
        LBHourlyJudgements.HourlyJudgementConstant GetActivityJudgementForCurrentHour(int liveSteps, int stepsUntilHour, int numberOfSlots, double lowerThreshold, double upperThreshold);
        void StartListening();
        void RegisterForCalibrationStatusUpdate(LBSensor.CalibrationResponseDelegate calibrationResponseDelegate);
        void UnregisterCalibrationStatusUpdate();
        /// <summary>
        /// Start takes the session duration and three delegates, Continue re-attaches two of them,
        /// and Stop takes only the posture-change delegate, so callers keep that instance to pass
        /// back.
        /// </summary>
        void StartCoachingSession(int duration,
            LBSensor.PostureChangeDelegate postureChangeDelegate,
            LBSensor.SessionEndDelegate sessionEndDelegate,
            LBSensor.SessionStartDelegate sessionStartDelegate);
        void ContinueCoachingSession(LBSensor.PostureChangeDelegate postureChangeDelegate,
            LBSensor.SessionEndDelegate sessionEndDelegate);

        void StopCoachingSession(LBSensor.PostureChangeDelegate postureChangeDelegate);
        void RegisterForBuzzerSessionUpdate(LBSensor.SessionEndDelegate sessionEndDelegate);
        void RequestQuantitativePostureForToday(ILBClientDataHandler clientDataHandler);
        void RequestQuantitativeStepsForToday(ILBClientDataHandler clientDataHandler);
        void SendOwnerMetadataToSensor(LBOwnerMetadata lbOwnerMetadata);
        void RegisterForDataSyncProgressUpdate();
        LBHourlyJudgements.HourlyJudgementConstant GetPostureJudgementForCurrentHour();
        void GetCurrentBuzzerSession(LBSensor.SessionResponseDelegate sessionResponseDelegate);
        void SubscribeForPostureChangeNotifications(LBSensor.PostureChangeDelegate postureChangeDelegate);
        void UnsubscribeFromPostureChangeNotifications(LBSensor.PostureChangeDelegate postureChangeDelegate);
        void RegisterForBuzzerSessionStartUpdate(LBSensor.SessionStartDelegate sessionStartDelegate);
        void UnregisterFromBuzzerSessionStartUpdate(LBSensor.SessionStartDelegate sessionStartDelegate);
        /// <summary>
        /// Connects using the owner's credentials and reports through the connect-response
        /// delegate.
        /// </summary>
        void ConnectPromiscuousWithOwner(string username, string password, LBSensor.ConnectResponseDelegate connectResponseDelegate);
        void SubscribeForSensorPropertyUpdateNotifications(LBSensor.PropertyUpdateDelegate propertyUpdateDelegate);
        void UnsubscribeFromSensorPropertyNotifications(LBSensor.PropertyUpdateDelegate propertyUpdateDelegate);
        void UnregisterDongleConnectionStateHandler();
        LBSensorProperties GetSensorProperties();
        /// <summary>
        /// Takes the range first and the handler last, whereas RequestDailyHourlyData takes the
        /// handler first and the date second.
        /// </summary>
        void RequestRangeData(DateTime startTime, DateTime endTime, ILBClientDataHandler clientDataHandler);
        void DownloadFirmware(LBSensor.DownloadFirmwareCompletionDelegate downloadFirmwareCompletionDelegate);
        void Stop();
        void RequestDailyHourlyData(ILBClientDataHandler lbClientDataHandler, DateTime date);
        void RegisterForDataRecoveryNotification();
        void UnregisterFromDataRecoveryNotification();
        /// <summary>
        /// ClientDataSourceTerminate is the counterpart call, and it finishes through an Action
        /// callback, not synchronously.
        /// </summary>
        void InitDataSource(string sensorOwner, string password, string sensorId);
        void GetBatteryState(LBSensor.BatteryChargeDelegate batteryChargeDelegate);
        void ClientDataSourceTerminate(Action dataSourceTerminatedCallback);
        /// <summary>
        /// Firmware download and firmware update are separate calls; the update reports both
        /// completion and progress through two delegates.
        /// </summary>
        void UpdateFirmware(LBSensor.UpdateFirmwareCompletionDelegate updateFirmwareCompletionDelegate, LBSensor.FirmwareUpdateProgressDelegate firmwareUpdateProgressDelegate);
        void GetDefaultPostureAndActivityThresholds(LBCloudManager.DownloadLiftThresholdsDelegate downloadLiftThresholdsDelegate);
        void AutoConnectToSensor(string hardwareId, string username, string password, LBSensor.AutoConnectResponseDelegate autoConnectResponseDelegate);
        /// <summary>
        /// Unlike the other FromSensor getters, this one takes no delegate, so nothing in this
        /// contract hands its answer straight back.
        /// </summary>
        void GetBuzzerModeFromSensor();
        /// <summary>
        /// BuzzerMode is the TalleRix type that SensorModeReceived also carries.
        /// </summary>
        void SetBuzzerModeOnSensor(LBSensor.BuzzerMode buzzerMode);
        /// <summary>
        /// The session length is given in seconds.
        /// </summary>
        void SetBuzzerSessionLengthOnSensor(int durationInSeconds);
        void ChangePassword(string username, string oldPassword, string newPassword, LBCloudManager.ChangePasswordDelegate changePasswordDelegate);
        /// <summary>
        /// The posture-alert start and end times are set together in one call, but they are read
        /// back through two separate delegate calls.
        /// </summary>
        void GetPostureAlertFromSensor(LBSensor.PostureAlertIsEnabledDelegate postureAlertIsEnabledDelegate);
        void SetPostureAlertOnSensor(bool isEnabled);
        void GetPostureAlertLengthFromSensor(LBSensor.PostureAlertGetLengthDelegate postureAlertGetLengthDelegate);
        void SetPostureAlertLengthOnSensor(int seconds);
        void GetPostureAlertStartTimeFromSensor(LBSensor.PostureAlertGetStartTimeDelegate postureAlertGetStartTimeDelegate);
        void GetPostureAlertEndTimeFromSensor(LBSensor.PostureAlertGetEndTimeDelegate postureAlertGetEndTimeDelegate);
        void SetPostureAlertStartAndEndTimeOnSensor(TimeSpan startTime, TimeSpan endTime);
        void RegisterForRecArrivalNotification(LBSensor.RecArrivalDelegate arrivalDelegate);
        /// <summary>
        /// Needs the hardware id and credentials again, and reports through a back-in-range
        /// delegate.
        /// </summary>
        void StartListeningForAutoReconnect(string hardwareId, string username, string password, LBSensorManager.SensorBackInRangeDelegate sensorBackInRangeDelegate);
        void RegisterForDeviceStateNotifications(LBSensorManager.DeviceStateDelegate deviceStateDelegate);
        void UnregisterFromDeviceStateNotification();
        /// <summary>
        /// Goals are read synchronously, while SetCustomGoals reports through an optional callback
        /// that defaults to null.
        /// </summary>
        IEnumerable<LBGoal> RequestGoals();
        void SetCustomGoals(int postureGoal, int stepsGoal, Action valuesInTheCloudCallback = null);
        void GetCoachVibrationsLengthFromSensor(LBSensor.CoachVibrationsGetLengthDelegate coachVibrationsGetLengthDelegate);
        void SetCoachVibrationsLengthOnSensor(int seconds);
        /// <summary>
        /// Enabling or disabling the vibrations takes a session-start delegate, as
        /// StartCoachingSession does.
        /// </summary>
        void SetCoachVibrations(bool enable, LBSensor.SessionStartDelegate sessionStartDelegate);
        void BuzzSensor();
        void KillBuzzerSession();
    }
}
