using System.Security.Cryptography;
using System.Text;

namespace QuaveRia.Core.Helpers
{
    public static class AnalyticsHelper
    {
        /// <summary>
        /// The analytics user id: the SHA-256 of the trimmed, lower-cased email as lower-case hex,
        /// so one address always gives one id and the address itself is not the id.
        /// </summary>
        public static string HashEmailForAnalytics(string email)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()));
                var hex = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
