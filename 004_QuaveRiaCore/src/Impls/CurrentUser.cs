/*
 * Holds account, sensor and profile settings for one user and converts them to and from a
 * pipe-separated string. Fields are position-based: fourteen core fields, then optionally two
 * posture-alert fields, then two coach-vibration fields. Numbers in OwnerMetadata are written and
 * read with the invariant culture; the settings fields use the current culture.
 */
using System;
using System.Globalization;
using TalleRix.Core;

namespace QuaveRia.Core.Impls
{
    public class CurrentUser
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string SensorId { get; set; }
        public string HardwareId { get; set; }
        public LBOwnerMetadata OwnerMetadata { get; set; }
        public bool IsPostureAlertEnabled { get; set; }
        public int PostureAlertDelay { get; set; }

        public bool IsCoachVibrationsEnabled { get; set; }
        public int CoachVibrationsDelay { get; set; }

        public CurrentUser()
        {
            OwnerMetadata = new LBOwnerMetadata();
        }

        /// <summary>
        /// Always writes 18 fields. No value may contain '|', since FromSerializedString splits on
        /// every pipe and the fields would move.
        /// </summary>
        public static string ToSerializedString(CurrentUser user)
        {
            var values = new[]
                {
                    user.Email,
                    user.Password,
                    user.SensorId,
                    user.HardwareId,
                    user.OwnerMetadata.GetAge().ToString(CultureInfo.InvariantCulture),
                    user.OwnerMetadata.GetAppRated().ToString(CultureInfo.InvariantCulture),
                    user.OwnerMetadata.GetBirthDate(),
                    user.OwnerMetadata.GetFname(),
                    user.OwnerMetadata.GetGender(),
                    user.OwnerMetadata.GetHeight().ToString(CultureInfo.InvariantCulture),
                    user.OwnerMetadata.GetLname(),
                    user.OwnerMetadata.GetOwner(),
                    user.OwnerMetadata.GetStandingDesk().ToString(CultureInfo.InvariantCulture),
                    user.OwnerMetadata.GetWeight().ToString(CultureInfo.InvariantCulture),                    
                    user.IsPostureAlertEnabled.ToString(),
                    user.PostureAlertDelay.ToString(),
                    user.IsCoachVibrationsEnabled.ToString(),
                    user.CoachVibrationsDelay.ToString()
                };

            return string.Join("|", values);
        }

        public static CurrentUser FromSerializedString(string data)
        {
            var user = new CurrentUser();

            var values = data.Split('|');

            // Fewer than 14 fields throws ArgumentException; a field that does not parse throws
            // from the Parse calls.
            if (values.Length < 14)
            {
                throw new ArgumentException("data");
            }

            user.Email = values[0];
            user.Password = values[1];
            user.SensorId = values[2];
            user.HardwareId = values[3];
            user.OwnerMetadata.SetAge(int.Parse(values[4], CultureInfo.InvariantCulture));
            user.OwnerMetadata.SetAppRated(int.Parse(values[5], CultureInfo.InvariantCulture));
            user.OwnerMetadata.SetBirthDate(values[6]);
            user.OwnerMetadata.SetFname(values[7]);
            user.OwnerMetadata.SetGender(values[8]);
            user.OwnerMetadata.SetHeight(double.Parse(values[9], CultureInfo.InvariantCulture));
            user.OwnerMetadata.SetLname(values[10]);
            user.OwnerMetadata.SetOwner(values[11]);
            user.OwnerMetadata.SetStandingDesk(int.Parse(values[12], CultureInfo.InvariantCulture));
            user.OwnerMetadata.SetWeight(double.Parse(values[13], CultureInfo.InvariantCulture));
            
            // Exactly 16 fields reads the alert settings and exactly 18 reads all four. Any other
            // count, e.g. 15 or 17, leaves them at false and 0.
            if (values.Length == 16)
            {
                user.IsPostureAlertEnabled = bool.Parse(values[14]);
                user.PostureAlertDelay = int.Parse(values[15]);
            }

            if (values.Length == 18)
            {
                user.IsPostureAlertEnabled = bool.Parse(values[14]);
                user.PostureAlertDelay = int.Parse(values[15]);
                user.IsCoachVibrationsEnabled = bool.Parse(values[16]);
                user.CoachVibrationsDelay = int.Parse(values[17]);
            }

            return user;
        }
    }
}
