using System.Configuration;

namespace QuaveRia.Core.Helpers
{
    /// <summary>
    /// Addresses of the outside servers Core calls. Each defaults to the host the code names; an
    /// appSettings key of the same name in the app's config points it elsewhere (e.g. at a
    /// stand-in on 127.0.0.1).
    /// </summary>
    public static class HostSettings
    {
        public static string MfpCheckLinkUrl { get; set; } = Read("MfpCheckLinkUrl", "https://api.posture-coach.example/app/mfp/check_link/?email={0}");

        public static string MfpRevokeUrl { get; set; } = Read("MfpRevokeUrl", "https://api.posture-coach.example/app/mfp/revoke/?email={0}");

        public static string ConnectivityProbeUrl { get; set; } = Read("ConnectivityProbeUrl", "http://www.google.com");

        /// <summary>Scheme and host of the S3 endpoint the app update is listed and fetched from.</summary>
        public static string S3Endpoint { get; set; } = Read("S3Endpoint", "https://s3-us-west-2.amazonaws.com");

        private static string Read(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }
    }
}
