/*
 * Raises an event for each download start and progress update, lets every download proceed through
 * a save dialog, and closes popups that never showed a page once their non-PDF download finishes.
 */
using CefSharp;
using System;

namespace JalnoVio
{
    class CSDownloadHandler : IDownloadHandler
    {
        public event EventHandler<DownloadItem> OnBeforeDownloadFired;
        public event EventHandler<DownloadItem> OnDownloadUpdatedFired;

        public bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            OnBeforeDownloadFired?.Invoke(this, downloadItem);
            if (!callback.IsDisposed)
            {
                using (callback)
                {
                    // The suggested file name seeds the dialog, and the using block disposes the
                    // callback once Continue has been called.
                    callback.Continue(downloadItem.SuggestedFileName, showDialog: true);
                }
            }

            return true;
        }

        public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
            OnDownloadUpdatedFired?.Invoke(this, downloadItem);

            // A popup with no document has shown no page. Once the download is no longer in
            // progress, such a window is closed, except when the file ends in .pdf or .PDF.
            if (!downloadItem.IsInProgress && browser.IsPopup && !browser.HasDocument)
            {
                if (!string.IsNullOrEmpty(downloadItem.FullPath) && !downloadItem.FullPath.EndsWith(".pdf") && !downloadItem.FullPath.EndsWith(".PDF"))
                {
                    browser.GetHost().CloseBrowser(false);
                    browser.GetHost().Dispose();
                }
            }
        }

        public bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod)
        {
            return true;
        }

    }
}
