/*
 * Sends analytics to Segment through its static Analytics client, keyed by a hashed user email.
 * Init must run first to set up the client. Identify collects the current user's profile, age,
 * sensor firmware version and app version into traits, sends them, and then stores the hashed id
 * in _userId. Track, Page and Screen send named events for that id, with names taken from the
 * enums' Description text. Until Identify succeeds, or after Reset, they log a warning and send
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TalleRix.Core;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Helpers;
using Segment;
using Segment.Logger;
using Segment.Model;

namespace QuaveRia.Core.Impls
{
    public class AnalyticsSegmentIo : IAnalytics
    {
        #region Constants
        private const string SegmentIoKey = "YOUR_SEGMENT_WRITE_KEY";
        /// <summary>
        /// The lock is static, so it serializes identify calls across every instance of this class.
        /// </summary>
        private static readonly object LockObject = new object();
        #endregion Constants

        #region Private Members
        /// <summary>
        /// Empty until Identify succeeds; Track, Page, Screen and Flush each check it first and do
        /// nothing while it is empty or whitespace.
        /// </summary>
        private string _userId;
        private readonly log4net.ILog _log;
        private readonly ICurrentUserManager _currentUserManager;
        private readonly IThresholdManager _thresholdManager;
        private readonly ISensorManager _sensorManager;
        private readonly IApplicationInformation _applicationInformation;
        private readonly IOrbsManager _orbsManager;
        #endregion Private Members

        #region Properties
        public DateTime OnboardingStartDate { get; set; }
        #endregion Properties

        #region Init
        public AnalyticsSegmentIo(ICurrentUserManager currentUserManager,
            IThresholdManager thresholdManager,
            ISensorManager sensorManager,
            IApplicationInformation applicationInformation,
            IOrbsManager orbsManager)
        {
            _currentUserManager = currentUserManager;
            _thresholdManager = thresholdManager;
            _sensorManager = sensorManager;
            _applicationInformation = applicationInformation;
            _orbsManager = orbsManager;
            _log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }
        #endregion Init

        #region Analytics call comeback
        private void Logging_Handler(Level level, string message, Dict args)
        {
            if (args != null)
            {
                message = args.Keys.Aggregate(message, (current, key) => current + $" {key ?? ""}: {args[key]},");
            }

            switch (level)
            {
                case Level.Debug:
                    _log.DebugFormat("[Analytics] {0}", message);
                    break;
                case Level.Info:
                    _log.InfoFormat("[Analytics] {0}", message);
                    break;
                case Level.Warn:
                    _log.WarnFormat("[Analytics] {0}", message);
                    break;
                case Level.Error:
                    _log.ErrorFormat("[Analytics] {0}", message);
                    break;
            }
        }
        #endregion Analytics call comeback

        #region IAnalytics Members
        public void Init()
        {
            // This must run before any call that uses Analytics.Client; the user id is cleared so
            // nothing is sent until Identify runs.
            Analytics.Initialize(SegmentIoKey);
            _userId = string.Empty;
        }

        public void Reset()
        {
            _userId = string.Empty;
            // This also marks the battery level unknown with -1, and later trait dictionaries
            // report that value as batteryLevel.
            _orbsManager.BatteryValue = -1;
        }

        public void Identify()
        {
            // A missing user, or an email that is empty or whitespace, stops here and leaves
            // _userId unchanged.
            var user = _currentUserManager.GetCurrentUser();

            if (user == null || string.IsNullOrWhiteSpace(user.Email))
            {
                _log.ErrorFormat("AnalyticsSegmentIo: Cannot Identify() user with a null or empty userId");
                return;
            }
            // Age comes from the owner's stored birth date parsed with the invariant culture; a
            // string that does not parse also leaves age at 0.
            DateTime birthdate;
            var age = 0;
            // Without OwnerMetadata the age stays 0, as GetUserInfoDictionary also allows for.
            if (user.OwnerMetadata != null && DateTime.TryParse(user.OwnerMetadata.GetBirthDate(), CultureInfo.InvariantCulture, DateTimeStyles.None, out birthdate))
            {
                age = CalculateAge.FromDateTime(birthdate);
            }

            var sensorProperties = _sensorManager.GetSensorProperties();
            // prm stays empty when the sensor manager has no properties to report.
            var prm = string.Empty;
            if (sensorProperties != null)
            {
                prm = sensorProperties.PrmFirmwareVersion;
            }
            IdentifySensorEventBack(user, age, prm);
        }

        /// <summary>
        /// Traits are built and sent under the static lock, so concurrent identifies cannot
        /// interleave their client calls and _userId writes; the id sent is the hashed email.
        /// </summary>
        private void IdentifySensorEventBack(CurrentUser user, int age, string prm)
        {
            lock (LockObject)
            {
                var userInfoDictionary = GetUserInfoDictionary(user, age, prm);

                Identify(AnalyticsHelper.HashEmailForAnalytics(user.Email), userInfoDictionary);
            }
        }

        /// <summary>
        /// A null user yields an empty dictionary after a log entry; a user without OwnerMetadata
        /// still gets every key, with empty strings and zeros for the profile fields.
        /// </summary>
        private Dictionary<string, object> GetUserInfoDictionary(CurrentUser user, int age, string prm)
        {
            if (user == null)
            {
                _log.ErrorFormat("AnalyticsSegmentIo: GetUserInfoDictionary called with a user null");
                return new Dictionary<string, object>();
            }
            var gender = string.Empty;
            double height = 0;
            double weight = 0;
            var firstname = string.Empty;
            var lastname = string.Empty;
      
            if (user.OwnerMetadata != null)
            {
                // Gender "m" in any case maps to male, any other non-null value to female, and
                // null to an empty string.
                gender = user.OwnerMetadata.GetGender() != null ? (user.OwnerMetadata.GetGender().ToLower() == "m" ? "male" : "female") : string.Empty;
                height = user.OwnerMetadata.GetHeight();
                weight = user.OwnerMetadata.GetWeight();
                firstname = user.OwnerMetadata.GetFname();
                lastname = user.OwnerMetadata.GetLname();
            }

            var version = this._applicationInformation.Version;

            // secondsFromGmt is local time minus UTC, e.g. about 7200 in a UTC+2 zone; appVersion
            // joins all four version parts, as in 1.2.3.4.
            var userInfoDictionary = new Dictionary<string, object>
            {
                {"email", user.Email},
                {"age", age},
                {"prm", prm},
                {"gender", gender},
                {"height", height},
                {"weight", weight},
                {"firstname", firstname},
                {"lastname", lastname},
                {"coachVibrationsDelay", user.CoachVibrationsDelay},
                {"coachVibrations", user.IsCoachVibrationsEnabled ? "On" : "Off"},
                {"platform", "Windows"},
                {"appVersion", $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}"},
                {"secondsFromGmt", (DateTime.Now - DateTime.UtcNow).TotalSeconds},
                {"batteryLevel", _orbsManager.BatteryValue}
            };

            return userInfoDictionary;
        }

        /// <summary>
        /// Null traits send an empty trait set; _userId is set only after the client call returns
        /// without throwing.
        /// </summary>
        public void Identify(string userId, Dictionary<string, object> traitsDictionary)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                _log.ErrorFormat("AnalyticsSegmentIo: Cannot Identify() user with a null or empty userId");
                return;
            }

            var traits = new Traits();
            if (traitsDictionary != null)
            {
                foreach (var item in traitsDictionary)
                {
                    traits.Add(item.Key, item.Value);
                }
            }

            Analytics.Client.Identify(userId, traits);
            _userId = userId;
        }

        public void Track(AnalyticsTrackEventsType trackEventTypeTracked, Dictionary<string, object> propertiesDictionary)
        {
            if (string.IsNullOrWhiteSpace(_userId))
            {
                _log.WarnFormat("AnalyticsSegmentIo: Cannot Track() user: userId is empty.");
                return;
            }

            // For sign-in events the caller's dictionary is thrown away and replaced by the
            // current user's profile, with prm empty. With no current user the replacement is
            // empty, so the event goes out without properties.
            if (trackEventTypeTracked == AnalyticsTrackEventsType.ExistingUserSignIn ||
                trackEventTypeTracked == AnalyticsTrackEventsType.NewUserSignIn)
            {
                var currentUser = _currentUserManager.GetCurrentUser();

                DateTime birthdate;
                var age = 0;
                if (currentUser?.OwnerMetadata != null && DateTime.TryParse(currentUser.OwnerMetadata.GetBirthDate(), CultureInfo.InvariantCulture, DateTimeStyles.None, out birthdate))
                {
                    age = CalculateAge.FromDateTime(birthdate);
                }

                propertiesDictionary = GetUserInfoDictionary(currentUser, age, string.Empty);
            }

            // A null or empty dictionary sends the bare event; the name is the enum's Description
            // text, or empty when the member has none.
            if (propertiesDictionary != null && propertiesDictionary.Count > 0)
            {
                var properties = new Properties();

                foreach (KeyValuePair<string, object> keyValuePair in propertiesDictionary)
                {
                    properties.Add(keyValuePair.Key, keyValuePair.Value);
                }
                Analytics.Client.Track(_userId, trackEventTypeTracked.ToDescriptionString(), properties);
            }
            else
            {
                Analytics.Client.Track(_userId, trackEventTypeTracked.ToDescriptionString());
            }
        }

        /// <summary>
        /// Uses the same identity gate and property copying as Track, but without the sign-in
        /// substitution.
        /// </summary>
        public void Page(AnalyticsPageEventsType pageEventTypeTracked, Dictionary<string, object> propertiesDictionary)
        {
            if (string.IsNullOrWhiteSpace(_userId))
            {
                _log.WarnFormat("AnalyticsSegmentIo: Cannot Page() user: userId is empty.");
                return;
            }

            if (propertiesDictionary != null && propertiesDictionary.Count > 0)
            {
                var properties = new Properties();
                foreach (KeyValuePair<string, object> keyValuePair in propertiesDictionary)
                {
                    properties.Add(keyValuePair.Key, keyValuePair.Value);
                }
                Analytics.Client.Page(_userId, pageEventTypeTracked.ToDescriptionString(), properties);
            }
            else
            {
                Analytics.Client.Page(_userId, pageEventTypeTracked.ToDescriptionString());
            }
        }

        /// <summary>
        /// Mirrors Page but sends a Segment screen call under the same page-event names.
        /// </summary>
        public void Screen(AnalyticsPageEventsType pageEventTypeTracked, Dictionary<string, object> propertiesDictionary)
        {
            if (string.IsNullOrWhiteSpace(_userId))
            {
                _log.WarnFormat("AnalyticsSegmentIo: Cannot Screen() user: userId is empty.");
                return;
            }

            if (propertiesDictionary != null && propertiesDictionary.Count > 0)
            {
                var properties = new Properties();
                foreach (KeyValuePair<string, object> keyValuePair in propertiesDictionary)
                {
                    properties.Add(keyValuePair.Key, keyValuePair.Value);
                }
                Analytics.Client.Screen(_userId, pageEventTypeTracked.ToDescriptionString(), properties);
            }
            else
            {
                Analytics.Client.Screen(_userId, pageEventTypeTracked.ToDescriptionString());
            }
        }

        /// <summary>
        /// Queued events are flushed only after a user has been identified; before that the client
        /// is not touched.
        /// </summary>
        public void Flush()
        {
            if (string.IsNullOrWhiteSpace(_userId))
            {
                return;
            }

            Analytics.Client.Flush();
        }

        /// <summary>
        /// Disposes the static Segment client, which every instance shares.
        /// </summary>
        public void Dispose()
        {
            Analytics.Dispose();
        }
        #endregion
    }
}
