/*
 * Asks a web service whether an email is linked, or asks it to revoke the link, by putting the
 * escaped email into URL templates from HostSettings. Both calls return at once and pass their
 * result to a callback when the asynchronous download ends. An empty or whitespace email returns
 * without ever invoking the callback. GetStringFromWebService hands an empty string to the
 * callback on every failure, so the callers treat empty text as a failed response.
 */
using System;
using System.Net;
using System.Reflection;
using System.Text;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Helpers;
using log4net;

namespace QuaveRia.Core.Impls
{
    public class MyfitnesspalManager : IMyfitnesspalManager
    {
        #region Private Members
        private readonly ILog _log;
        #endregion Private Members

        #region Init
        public MyfitnesspalManager()
        {
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        #endregion Init

        #region IMyfitnesspalManager implementation
        public void IsEmailConnectedToMfp(string email, Action<bool> callback)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            GetStringFromWebService(string.Format(HostSettings.MfpCheckLinkUrl, Uri.EscapeDataString(email)),
                result =>
                {
                    bool isEmailConnectedToMfp;
                    // A response containing is_linked counts as linked if the character 1 appears
                    // anywhere in it; an empty response, as produced offline or on error, gives
                    // false.
                    if (string.IsNullOrWhiteSpace(result) || !result.Contains("is_linked"))
                    {
                        _log.WarnFormat("MyFitnessPal: Bad return message: format: {0}]", result);
                        isEmailConnectedToMfp = false;
                    }
                    else
                    {
                        isEmailConnectedToMfp = result.Contains("1");
                    }

                    if (callback != null)
                    {
                        callback(isEmailConnectedToMfp);
                    }
                });
        }

        public void DisconnectEmailToMfp(string email, Action callback)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            GetStringFromWebService(string.Format(HostSettings.MfpRevokeUrl, Uri.EscapeDataString(email)),
                result =>
                {
                    // The callback runs whether or not revocation succeeded; an empty failure
                    // response also logs this warning.
                    if (!result.Contains("success"))
                    {
                        _log.WarnFormat("MyFitnessPal: Could not revoke token. [returned message:{0}]", result);
                    }

                    if (callback != null)
                    {
                        callback();
                    }
                });
        }
        #endregion IMyfitnesspalManager

        #region Private Methods

        /// <summary>
        /// Being offline or a synchronous start failure delivers an empty string. An async download
        /// error is logged and also delivers an empty string.
        /// </summary>
        private void GetStringFromWebService(string url, Action<string> downloadCompletedAction)
        {
            // The blocking connectivity probe runs first; when offline, the callback gets an empty
            // string synchronously, before this method returns.
            if (!NetworkHelper.CheckForInternetConnection())
            {
                if (downloadCompletedAction != null)
                {
                    downloadCompletedAction(string.Empty);
                }
                return;
            }
            
            using (var webClient = new WebClient())
            {
                webClient.Encoding = Encoding.UTF8;
                try
                {
                    // The handler is attached before the download starts so completion is always
                    // handled; on error it passes an empty string instead of args.Result.
                    webClient.DownloadStringCompleted += (sender, args) =>
                    {
                        if (args.Error != null)
                        {
                            _log.ErrorFormat("Cannot Reach MyFitnessPal Endpoint. (err:{0})", args.Error);
                            if (downloadCompletedAction != null)
                            {
                                downloadCompletedAction(string.Empty);
                            }
                            return;
                        }

                        if (downloadCompletedAction != null)
                        {
                            downloadCompletedAction(args.Result);
                        }
                    };
                    // A malformed URL makes the Uri constructor throw, and the catch turns that
                    // into an empty-string callback.
                    webClient.DownloadStringAsync(new Uri(url));
                }
                catch (Exception)
                {
                    if (downloadCompletedAction != null)
                    {
                        downloadCompletedAction(string.Empty);
                    }
                    return;
                }
            }
        }
        #endregion Private Methods
    }
}
