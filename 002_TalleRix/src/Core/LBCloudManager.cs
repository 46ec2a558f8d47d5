using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using TalleRix.Globals;

namespace TalleRix.Core
{
    /// <summary>
    /// Kit cloud account, profile, threshold and firmware calls, one instance per application id.
    /// Each call answers through its delegate. The requests themselves go through LBCloud; the
    /// password goes out as its MD5 hash, as the data source sends it. While InternetAvailable is
    /// false no request is sent and each call answers with its no-internet code.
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

        private static readonly log4net.ILog CloudLogger = log4net.LogManager.GetLogger(typeof(LBCloudManager));

        /// <summary>
        /// The cloud's one-word replies to the account calls and the codes they stand for.
        /// </summary>
        private static readonly Dictionary<string, LBConstants.StatusCodes> replyCodes = new Dictionary<string, LBConstants.StatusCodes>
        {
            { "able2lock", LBConstants.StatusCodes.eable2lock },
            { "not_found", LBConstants.StatusCodes.eNotFound },
            { "bad_account", LBConstants.StatusCodes.eBadAccount },
            { "account_created", LBConstants.StatusCodes.eAccountCreated },
            { "file_already_exists", LBConstants.StatusCodes.eFileAlreadyExists },
            { "error_creating_account", LBConstants.StatusCodes.eError_creating_account },
            { "password_reset_ok", LBConstants.StatusCodes.ePasswordResetOK },
            { "email_not_found", LBConstants.StatusCodes.eEmailNotFoundFromWebservice },
            { "ok", LBConstants.StatusCodes.eOK }
        };

        /// <summary>
        /// Keys of the default thresholds in the cloud's reply.
        /// </summary>
        private static readonly Dictionary<string, LBConstants.DefaultThresholds> thresholdKeys = new Dictionary<string, LBConstants.DefaultThresholds>
        {
            { "posture_lower_threshold", LBConstants.DefaultThresholds.kLBCloudClassificationPostureLowerThreshold },
            { "posture_upper_threshold", LBConstants.DefaultThresholds.kLBCloudClassificationPostureUpperThreshold },
            { "movement_lower_threshold", LBConstants.DefaultThresholds.kLBCloudClassificationMovementLowerThreshold },
            { "movement_upper_threshold", LBConstants.DefaultThresholds.kLBCloudClassificationMovementUpperThreshold }
        };

        private readonly string applicationId;

        /// <summary>
        /// The owner's profile as last downloaded or uploaded; the resting calorie rate comes from it.
        /// </summary>
        private LBOwnerMetadata ownerMetadata;

        private LBCloudManager(string appId)
        {
            this.applicationId = appId;
            this.InternetAvailable = true;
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

        /// <summary>
        /// Resting calories burnt per second (Mifflin-St Jeor, from the metric weight, height, age and
        /// gender of the owner's profile), added to the activity calories of a time span. Zero while no
        /// profile with weight and height is known.
        /// </summary>
        public double getSMRInSec()
        {
            LBOwnerMetadata metadata = this.ownerMetadata;
            if (metadata == null || metadata.GetWeight() <= 0 || metadata.GetHeight() <= 0)
            {
                return 0;
            }
            double kcalPerDay = 10 * metadata.GetWeight() + 6.25 * metadata.GetHeight() - 5 * metadata.GetAge() + (metadata.GetGender() == "m" ? 5 : -161);
            return Math.Max(kcalPerDay, 0) / 86400.0;
        }

        public async void GetDefaultPostureAndActivityThresholds(DownloadLiftThresholdsDelegate callback)
        {
            if (!InternetAvailable)
            {
                callback(LBConstants.StatusCodes.eDisconnected, null);
                return;
            }
            JObject reply = ParseObject(await Send("default_thresholds", Args(), null));
            if (reply == null)
            {
                callback(LBConstants.StatusCodes.eFailure, null);
                return;
            }
            var thresholds = new Dictionary<LBConstants.DefaultThresholds, string>();
            foreach (KeyValuePair<string, LBConstants.DefaultThresholds> key in thresholdKeys)
            {
                if (reply[key.Key] != null)
                {
                    thresholds[key.Value] = (string)reply[key.Key];
                }
            }
            callback(thresholds.Count == thresholdKeys.Count ? LBConstants.StatusCodes.kLBStatusSuccess : LBConstants.StatusCodes.eFailure,
                thresholds.Count == thresholdKeys.Count ? thresholds : null);
        }

        public async void CheckForFirmwareUpdates(Dictionary<string, string> parameters, FirmwareUpdatesDelegate callback)
        {
            JObject reply = InternetAvailable ? ParseObject(await Send("check_firmware", parameters, null)) : null;
            callback(reply == null ? null : reply.ToObject<Dictionary<string, string>>());
        }

        public async void CheckLogin(string username, string password, LoginDelegate callback)
        {
            callback(await Call("login", Args(username, password), LBConstants.StatusCodes.eFailure));
        }

        public async void CreateAccount(string username, string password, CreateAccountDelegate callback)
        {
            callback(await Call("create_account", Args(username, password), LBConstants.StatusCodes.eError_creating_account));
        }

        public async void ResetPassword(string username, string sensorId, ResetPasswordDelegate callback)
        {
            callback(await Call("reset_password", Args(username), LBConstants.StatusCodes.eResetPasswordFailure));
        }

        public async void ChangePassword(string username, string oldPassword, string newPassword, ChangePasswordDelegate callback)
        {
            Dictionary<string, string> args = Args(username, oldPassword);
            args.Add("new_passwd", LBKitUtil.MD5Hash(newPassword));
            callback(await Call("change_password", args, LBConstants.StatusCodes.eFailure));
        }

        public async void DownloadProfileMetadata(string username, string password, string sensorId, DownloadUserMetadataDelegate callback)
        {
            if (!InternetAvailable)
            {
                callback(LBConstants.StatusCodes.eDisconnected, null);
                return;
            }
            string reply = await Send("retrieve_owner_metadata", Args(username, password), null);
            JObject json = ParseObject(reply);
            if (json == null)
            {
                callback(reply == null ? LBConstants.StatusCodes.eDisconnected
                    : reply.Contains("not_found") || reply.Contains("bad_account") ? LBConstants.StatusCodes.eDataEmpty
                    : LBConstants.StatusCodes.eFailure, null);
                return;
            }
            var metadata = new LBOwnerMetadata();
            metadata.SetOwner((string)json["owner"]);
            metadata.SetFname((string)json["fname"]);
            metadata.SetLname((string)json["lname"]);
            metadata.SetBirthDate((string)json["birth_date"]);
            metadata.SetGender((string)json["gender"]);
            metadata.SetHeight((double?)json["height"] ?? 0);
            metadata.SetWeight((double?)json["weight"] ?? 0);
            metadata.SetStandingDesk((int?)json["standing_desk"] ?? 0);
            metadata.SetAppRated((int?)json["app_rated"] ?? 0);
            metadata.SetAge((int?)json["age"] ?? 0);
            this.ownerMetadata = metadata;
            callback(LBConstants.StatusCodes.eOK, metadata);
        }

        public async void UploadProfileMetadata(string username, string password, string sensorId, LBOwnerMetadata metadata, UploadUserMetadataDelegate callback)
        {
            if (!InternetAvailable)
            {
                callback(LBConstants.StatusCodes.SensorNoInternet);
                return;
            }
            var json = new JObject
            {
                { "owner", username }, { "fname", metadata.GetFname() }, { "lname", metadata.GetLname() },
                { "birth_date", metadata.GetBirthDate() }, { "gender", metadata.GetGender() },
                { "height", metadata.GetHeight() }, { "weight", metadata.GetWeight() },
                { "standing_desk", metadata.GetStandingDesk() }, { "app_rated", metadata.GetAppRated() }, { "age", metadata.GetAge() }
            };
            string reply = await Send("store_owner_metadata", Args(username, password), json.ToString(Formatting.None));
            if (reply == "ok")
            {
                this.ownerMetadata = metadata;
            }
            callback(reply == null ? LBConstants.StatusCodes.SensorNoInternet
                : reply == "ok" ? LBConstants.StatusCodes.SensorUploadUserMetadataSuccess : LBConstants.StatusCodes.SensorUploadUserMetadataFail);
        }

        public async void DownloadUserImage(string username, string password, DownloadUserImageDelegate callback)
        {
            string reply = InternetAvailable ? await Send("retrieve_owner_image", Args(username, password), null) : null;
            byte[] image = null;
            try
            {
                image = reply == null || reply.StartsWith("ERROR") ? null : Convert.FromBase64String(reply);
            }
            catch (FormatException)
            {
            }
            callback(image != null ? LBConstants.StatusCodes.SensorDownloadUserImageSuccess
                : reply == null ? LBConstants.StatusCodes.eDisconnected : LBConstants.StatusCodes.eFailure, image);
        }

        public async void UploadUserImage(string username, string password, byte[] imageData, UploadUserImageDelegate callback)
        {
            if (!InternetAvailable)
            {
                callback(LBConstants.StatusCodes.SensorNoInternet);
                return;
            }
            Dictionary<string, string> args = Args(username, password);
            args.Add("image", Convert.ToBase64String(imageData));
            string reply = await Send("store_owner_image", args, null);
            callback(reply == null ? LBConstants.StatusCodes.SensorNoInternet
                : reply == "ok" ? LBConstants.StatusCodes.SensorUploadUserImageSuccess
                : reply.Contains("too_large") ? LBConstants.StatusCodes.SensorUploadUserImageFailSizeTooLarge
                : LBConstants.StatusCodes.SensorUploadUserImageFail);
        }

        /// <summary>
        /// The form arguments every call carries: the login, the MD5 of the password when there is
        /// one, and the application id.
        /// </summary>
        private Dictionary<string, string> Args(string username = null, string password = null)
        {
            var args = new Dictionary<string, string>();
            if (username != null)
            {
                args.Add("login", username);
            }
            if (password != null)
            {
                args.Add("passwd", LBKitUtil.MD5Hash(password));
            }
            args.Add("app_id", this.applicationId);
            return args;
        }

        /// <summary>
        /// Sends an account call and turns the cloud's one-word reply (alone or after "ERROR: ") into
        /// its status code; no reply is eDisconnected, an unknown one the given failure code.
        /// </summary>
        private async Task<LBConstants.StatusCodes> Call(string endpoint, Dictionary<string, string> args, LBConstants.StatusCodes failure)
        {
            if (!InternetAvailable)
            {
                return LBConstants.StatusCodes.eDisconnected;
            }
            string reply = await Send(endpoint, args, null);
            if (reply == null)
            {
                return LBConstants.StatusCodes.eDisconnected;
            }
            string word = reply.Trim();
            if (word.StartsWith("ERROR: "))
            {
                word = word.Substring("ERROR: ".Length);
            }
            LBConstants.StatusCodes code;
            return replyCodes.TryGetValue(word, out code) ? code : failure;
        }

        /// <summary>
        /// Posts to the endpoint with the arguments as a form, or in the query with body as JSON;
        /// null when the cloud cannot be reached.
        /// </summary>
        private static async Task<string> Send(string endpoint, Dictionary<string, string> args, string jsonBody)
        {
            try
            {
                return await LBCloud.SendJsonPostRequestAsync(endpoint, args, jsonBody ?? "", jsonBody != null);
            }
            catch (Exception e) when (e is WebException || e is HttpRequestException || e is TaskCanceledException)
            {
                CloudLogger.Error(e.Message, e);
                return null;
            }
        }

        private static JObject ParseObject(string reply)
        {
            try
            {
                return reply != null && reply.TrimStart().StartsWith("{") ? JObject.Parse(reply) : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
