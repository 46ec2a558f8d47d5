using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Helpers;
using log4net;
using System.Collections;
using System.Xml;
using SprightlySoftAWS.S3;

namespace QuaveRia.Core.Impls
{
    /// <summary>
    /// Finds the newest app build in an S3 bucket by key name and downloads it to a fixed file in
    /// the temp folder on a background worker.
    /// </summary>
    public class S3AppDownloader : IAppDownloader
    {
        private const string BucketName = "sample-binaries-bucket";
        private const string AccessKey = "YOUR_AWS_ACCESS_KEY";
        private const string SecretKey = "YOUR_AWS_SECRET_KEY";

        private const string AppPrefix = "windows_lift_client_";

        private const string RequestMethod = "GET";
        private const string LocalFilename = "QuaveRiaSetup.exe";

        private readonly Download _s3Download;
        private readonly ILog _log;
        private readonly BackgroundWorker _downloadBackgroundWorker;
        private Action<string> _appDownloadedCallback;
        private string _keyNameToDownload;

        public S3AppDownloader()
        {
           _log =  LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
           _s3Download = new Download();
            _keyNameToDownload = String.Empty;
            _downloadBackgroundWorker = new BackgroundWorker();
            _downloadBackgroundWorker.DoWork += new DoWorkEventHandler(DownloadBackgroundWorker_DoWork);
            _downloadBackgroundWorker.RunWorkerCompleted += DownloadBackgroundWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// Returns true, meaning no update, when the bucket lists nothing or the newest key is not
        /// three whole numbers after the prefix. The key found is kept for DownloadLatestVersion.
        /// </summary>
        public bool IsLatestVersion(Version currentVersion)
        {
            // list all the keys
            var keyNames = ListBucketItems();

            // get the last one
            // we are only interested in the app version
            _keyNameToDownload = keyNames.LastOrDefault();

            if (string.IsNullOrWhiteSpace(_keyNameToDownload))
                return true;

            // For example, "windows_lift_client_1.10.2" gives 1, 10 and 2.
            var components = _keyNameToDownload.Replace(AppPrefix, string.Empty).Split('.');
        
            if (components.Length != 3)
                return true;            
        
            int major, minor, revision;

            if (!int.TryParse(components[0], out major) ||
                !int.TryParse(components[1], out minor) ||
                !int.TryParse(components[2], out revision))
                return true;

            var downloadedVersion = new Version(major, minor, revision);

            return currentVersion >= downloadedVersion;
        }

        public void DownloadLatestVersion(Action<string> appDownloadedCallback)
        {
            if (appDownloadedCallback == null)
            {
                throw new ArgumentNullException("appDownloadedCallback");
            }

            _appDownloadedCallback = appDownloadedCallback;
            
            // Reuses the key from IsLatestVersion when there is one, otherwise lists the bucket
            // again, and with none found the callback gets null. The key is cleared once the URL
            // is built, so a later call without IsLatestVersion lists anew.
            if (string.IsNullOrWhiteSpace(_keyNameToDownload))
            {
                // list all the keys
                var keyNames = ListBucketItems();

                // get the last one
                // we are only interested in the app version
                _keyNameToDownload = keyNames.LastOrDefault();

                if (string.IsNullOrWhiteSpace(_keyNameToDownload))
                {
                    _appDownloadedCallback.Invoke(null);
                    return;
                }
            }

            // build the AWS S3 request url for the file
            var requestUrl = _s3Download.BuildS3RequestURL(S3Endpoint.Scheme == Uri.UriSchemeHttps, S3Endpoint.Authority, BucketName, _keyNameToDownload, string.Empty);

            // clean the file to be downloaded
            _keyNameToDownload = string.Empty;

            // create a dictionary of extra http headers to be used in the request
            var extraRequestHeaders = new Dictionary<string, string> {{"x-amz-date", DateTime.UtcNow.ToString("r")}};

            // get the value of the authorization header required for an S3 request
            var authorizationValue = _s3Download.GetS3AuthorizationValue(requestUrl, RequestMethod, extraRequestHeaders,
                                                                         AccessKey, SecretKey);

            // add the authorization header to the extra request header dictionary
            extraRequestHeaders.Add("Authorization", authorizationValue);

            // create a hashtable to hold all of the parameter for the S3 request
            var requestHashTable = new Hashtable();
            // The headers hold x-amz-date, which was in place before the authorization value was
            // computed over it, and Authorization, added only after.
            requestHashTable.Add("RequestURL", requestUrl);
            requestHashTable.Add("RequestMethod", RequestMethod);
            requestHashTable.Add("ExtraRequestHeaders", extraRequestHeaders);
            requestHashTable.Add("LocalFilePath", GetLocalFilePath(LocalFilename));

            // If an old setup file cannot be deleted, the download is not started. RunWorkerAsync
            // throws if a previous download is still running.
            try
            {
                DeletePreviousFile(GetLocalFilePath(LocalFilename));
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Unable to delete old setup file in the temp folder: {0}", ex);
                return;
            }

            // perform an Amazon S3 download of the resource on the background thread
            _downloadBackgroundWorker.RunWorkerAsync(requestHashTable);
        }

        /// <summary>
        /// Has an event handler signature so it can be attached directly to a cancel event.
        /// </summary>
        public void AbortDownload(object sender, EventArgs e)
        {
            _s3Download.Abort();
        }

        /// <summary>
        /// The DoWork event handler that performs the Amazon S3 resource download
        /// </summary>
        /// <param name="sender">The object that initiated the DownLoadAsync call</param>
        /// <param name="e">S3 request parameters</param>
        private void DownloadBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Extract the S3 request parameters from the hashtable
            var htArguments = e.Argument as Hashtable;
            // Without a hashtable, e.Result stays null, which the completed handler reads as
            // failure.
            if (htArguments != null)
            {
                // perform the download and store its success flag as the result
                e.Result = _s3Download.DownloadFile(htArguments["RequestURL"].ToString(),
                                                   htArguments["RequestMethod"].ToString(),
                                                   htArguments["ExtraRequestHeaders"] as Dictionary<string, string>,
                                                   htArguments["LocalFilePath"].ToString(),
                                                   false);
            }
        }

        /// <summary>
        /// The RunWorkerCompleted delegate that logs the result of the background operation.
        /// If the file was downloaded successfully its path is passed to the callback, otherwise it is deleted
        /// </summary>
        /// <param name="sender">The object that initiated the DownLoadAsync call</param>
        /// <param name="e">Result of the Async Task operation</param>
        private void DownloadBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Convert.ToBoolean(null) is false, so a missing result counts as failure.
            var success = Convert.ToBoolean(e.Result);
            if (success)
            {
                _log.DebugFormat("S3AppDownloader new version downloaded with success");
            }
            else
            {
               
                // in case we failed we should try to delete the file
                if (File.Exists(GetLocalFilePath(LocalFilename)))
                {
                    File.Delete(GetLocalFilePath(LocalFilename));
                }
               
                string errorDescription;

                // An empty response means S3 sent no body, so the downloader's own error text is
                // used. Otherwise the body is S3's XML error document.
                if (_s3Download.ResponseString == String.Empty)
                {
                    // there may have been a local error, try to retrieve a meaningful message for the error
                    errorDescription = _s3Download.ErrorDescription;
                }
                else
                {
                    var xmlDoc = new XmlDocument();
                    // With no resolver, the parser does not fetch DTDs or entities the response
                    // refers to.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(_s3Download.ResponseString);

                    // We have been able to retrieve a valid AWS S3 response.  For an unsuccessful download, obtain 
                    // the text of the server error
                    var messageNode = xmlDoc.SelectSingleNode("/Error/Message");
                    errorDescription = (messageNode != null) ? messageNode.InnerText : String.Empty;
                }

                // log the error
                _log.ErrorFormat("S3AppDownloader: Error while downloading new version: {0}", errorDescription);
                
            }

            // The callback gets the file path on success and null on failure.
            if (_appDownloadedCallback != null)
            {
                _appDownloadedCallback.Invoke(success ? GetLocalFilePath(LocalFilename) : null);
            }
        }

        /// <summary>
        /// A failed listing is logged and yields an empty list. Keys that are not versions sort
        /// first, since null orders before any Version, so the last key is the highest version.
        /// </summary>
        private IList<string> ListBucketItems()
        {
            var keyNames = new List<string>();
            var s3ListBucket = new ListBucket();
            var success = s3ListBucket.ListBucket(S3Endpoint.Scheme == Uri.UriSchemeHttps, S3Endpoint.Authority, BucketName, string.Empty, AppPrefix, AccessKey, SecretKey);

        
            if (success)
            {
                keyNames.AddRange(s3ListBucket.BucketItemsArrayList.Cast<ListBucket.BucketItemObject>().Select(bucketItem => bucketItem.KeyName));             
            }
            else
            {
                _log.ErrorFormat("S3AppDownloader.ListBucketItems error: {0}", s3ListBucket.ErrorDescription);
                _log.ErrorFormat("S3AppDownloader.ListBucketItems logData: {0}", s3ListBucket.LogData);
            }

            // Ordered by the version in the key name, compared as numbers (1.10.0 after 1.9.0).
            return keyNames.OrderBy(KeyVersion).ThenBy(keyName => keyName, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The version in a key name, or null when it is not three whole numbers.
        /// </summary>
        private static Version KeyVersion(string keyName)
        {
            // A key like "windows_lift_client_1.9.0" parses to 1.9.0.
            int major, minor, revision;
            var components = keyName.Replace(AppPrefix, string.Empty).Split('.');
            if (components.Length != 3 ||
                !int.TryParse(components[0], out major) ||
                !int.TryParse(components[1], out minor) ||
                !int.TryParse(components[2], out revision))
                return null;

            return new Version(major, minor, revision);
        }

        private static void DeletePreviousFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Parsed from HostSettings on each access, and its scheme decides between https and http.
        /// </summary>
        private static Uri S3Endpoint
        {
            get { return new Uri(HostSettings.S3Endpoint); }
        }

        /// <summary>
        /// The file name is fixed within the temp folder, so each download replaces the previous
        /// one.
        /// </summary>
        private static string GetLocalFilePath(string fileName)
        {
            return Path.Combine(Path.GetTempPath(), fileName);
        }
    }
}
