/*
 * A version check and download contract. The download reports back through a string callback, and
 * AbortDownload has an event-handler signature, so it can be attached directly to an event.
 */
using System;

namespace QuaveRia.Core.Contracts
{
    public interface IAppDownloader
    {
        bool IsLatestVersion(Version currentVersion);
        void DownloadLatestVersion(Action<string> appDownloadedCallback);
        void AbortDownload(object sender, EventArgs e);
    }
}
