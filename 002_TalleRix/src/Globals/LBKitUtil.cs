using System;
using System.Security.Cryptography;
using System.Text;

namespace TalleRix.Globals
{
    /// <summary>
    /// Small helpers shared by the data model and the hourly judgements.
    /// </summary>
    public class LBKitUtil
    {
        /// <summary>
        /// MD5 of the UTF-8 text as 32 lower-case hex digits; used for the password sent to the
        /// cloud and for the act de-duplication key.
        /// </summary>
        public static string MD5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Local wall-clock time as seconds since 1970, the same scale as tlocal.
        /// </summary>
        public static long GetNowInSeconds()
        {
            return (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
