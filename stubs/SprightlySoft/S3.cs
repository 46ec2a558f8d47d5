// Stand-in for SprightlySoft's S3 client library (no registry serves it), with only the members
// QuaveRia.Core calls: Download (BuildS3RequestURL, GetS3AuthorizationValue, DownloadFile, Abort)
// and ListBucket. It does real HTTP with the framework's HttpWebRequest against a path-style S3
// endpoint (bucket in the path) and signs requests with S3 signature version 2.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace SprightlySoftAWS.S3
{
    public class S3Request
    {
        private HttpWebRequest _request;

        public string ResponseString { get; protected set; } = string.Empty;
        public string ErrorDescription { get; protected set; } = string.Empty;
        public string LogData { get; protected set; } = string.Empty;

        public string BuildS3RequestURL(bool useSsl, string host, string bucket, string key, string query)
        {
            var url = new StringBuilder(useSsl ? "https://" : "http://").Append(host).Append('/');
            if (!string.IsNullOrEmpty(bucket))
            {
                url.Append(bucket).Append('/');
                if (!string.IsNullOrEmpty(key)) url.Append(string.Join("/", key.Split('/').Select(Uri.EscapeDataString)));
            }
            if (!string.IsNullOrEmpty(query)) url.Append('?').Append(query);
            return url.ToString();
        }

        /// <summary>
        /// "AWS accessKey:signature", the signature being the Base64 HMAC-SHA1 of the request's
        /// method, content headers, date, x-amz-* headers and path (S3 signature version 2).
        /// </summary>
        public string GetS3AuthorizationValue(string url, string method, Dictionary<string, string> extraHeaders, string accessKey, string secretKey)
        {
            var headers = (extraHeaders ?? new Dictionary<string, string>()).ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value.Trim());
            string value;
            var toSign = new StringBuilder(method).Append('\n');
            toSign.Append(headers.TryGetValue("content-md5", out value) ? value : "").Append('\n');
            toSign.Append(headers.TryGetValue("content-type", out value) ? value : "").Append('\n');
            toSign.Append(headers.ContainsKey("x-amz-date") ? "" : headers.TryGetValue("date", out value) ? value : "").Append('\n');
            foreach (var header in headers.Where(h => h.Key.StartsWith("x-amz-")).OrderBy(h => h.Key, StringComparer.Ordinal))
                toSign.Append(header.Key).Append(':').Append(header.Value).Append('\n');
            toSign.Append(new Uri(url).AbsolutePath);

            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secretKey)))
                return "AWS " + accessKey + ":" + Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign.ToString())));
        }

        public void Abort()
        {
            var request = _request;
            if (request != null) request.Abort();
        }

        /// <summary>
        /// Sends the request and hands the response stream to readBody. On an HTTP error the body
        /// is kept in ResponseString; on a local error ResponseString stays empty.
        /// </summary>
        protected bool Send(string url, string method, Dictionary<string, string> headers, Action<Stream> readBody)
        {
            ResponseString = string.Empty;
            ErrorDescription = string.Empty;
            LogData = method + " " + url + "\n";
            try
            {
                _request = (HttpWebRequest)WebRequest.Create(url);
                _request.Method = method;
                if (headers != null)
                    foreach (var header in headers) _request.Headers[header.Key] = header.Value;

                using (var response = (HttpWebResponse)_request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    LogData += (int)response.StatusCode + " " + response.StatusDescription + "\n";
                    readBody(stream);
                }
                return true;
            }
            catch (WebException ex)
            {
                ErrorDescription = ex.Message;
                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    using (response)
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        ResponseString = reader.ReadToEnd();
                        LogData += (int)response.StatusCode + " " + response.StatusDescription + "\n" + ResponseString;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                ErrorDescription = ex.Message;
                return false;
            }
            finally
            {
                _request = null;
            }
        }
    }

    public class Download : S3Request
    {
        /// <summary>Saves the response body to localFilePath; a failed download leaves no file.</summary>
        public bool DownloadFile(string requestUrl, string requestMethod, Dictionary<string, string> extraRequestHeaders, string localFilePath, bool resume)
        {
            var success = Send(requestUrl, requestMethod, extraRequestHeaders, body =>
            {
                using (var file = new FileStream(localFilePath, resume ? FileMode.Append : FileMode.Create))
                    body.CopyTo(file);
            });
            if (!success && !resume && File.Exists(localFilePath)) File.Delete(localFilePath);
            return success;
        }
    }

    /// <summary>The ListBucket method lives here because a class cannot hold a method of its own name.</summary>
    public class ListBucketBase : S3Request
    {
        public ArrayList BucketItemsArrayList { get; private set; } = new ArrayList();

        public bool ListBucket(bool useSsl, string requestHost, string bucketName, string marker, string prefix, string awsAccessKeyId, string awsSecretAccessKey)
        {
            BucketItemsArrayList = new ArrayList();
            var query = "marker=" + Uri.EscapeDataString(marker ?? "") + "&prefix=" + Uri.EscapeDataString(prefix ?? "");
            var url = BuildS3RequestURL(useSsl, requestHost, bucketName, "", query);
            var headers = new Dictionary<string, string> { { "x-amz-date", DateTime.UtcNow.ToString("r") } };
            headers.Add("Authorization", GetS3AuthorizationValue(url, "GET", headers, awsAccessKeyId, awsSecretAccessKey));

            string xml = null;
            if (!Send(url, "GET", headers, body => { using (var reader = new StreamReader(body)) xml = reader.ReadToEnd(); }))
                return false;

            try
            {
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(xml);
                foreach (XmlNode contents in doc.DocumentElement.ChildNodes)
                {
                    if (contents.LocalName != "Contents") continue;
                    var item = new BucketItemObject();
                    foreach (XmlNode field in contents.ChildNodes)
                        if (field.LocalName == "Key") item.KeyName = field.InnerText;
                    BucketItemsArrayList.Add(item);
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorDescription = ex.Message;
                ResponseString = xml;
                return false;
            }
        }

        public class BucketItemObject
        {
            public string KeyName { get; set; }
        }
    }

    public class ListBucket : ListBucketBase
    {
    }
}
