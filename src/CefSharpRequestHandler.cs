/*
 * Decides certificate errors asynchronously: true is returned at once, and a background task later
 * continues or cancels the request. Only an invalid certificate authority can be accepted, and
 * only when the configured chain-status flags include UntrustedRoot and BWCert.validate accepts
 * the certificate. Every other certificate error is rejected.
 */
using BWSmartClientCore;
using CefSharp;
using CefSharp.Handler;
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace JalnoVio
{
    public class CefSharpRequestHandler : RequestHandler
    {
        protected override bool OnCertificateError(IWebBrowser chromiumWebBrowser,
            IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            Task.Run(() =>
            {
                // The callback can already be disposed by the time the task runs, and then nothing
                // is done.
                if (callback.IsDisposed)
                    return;
                using (callback)
                {
                    // Enum.Parse accepts one member name or comma-separated names, so
                    // "UntrustedRoot, NotTimeValid" yields both bits, while "NoError" yields none.
                    var allowedStatusFlags = (X509ChainStatusFlags)Enum.Parse(typeof(X509ChainStatusFlags),
                        BWSubsys.Default.getValue("NoError", new string[] { "system", "usercerts" }));
                    if (errorCode == CefErrorCode.CertAuthorityInvalid)
                    {
                        // check when there is at least root certificate ctrl flag
                        bool allow = ((allowedStatusFlags & X509ChainStatusFlags.UntrustedRoot) == X509ChainStatusFlags.UntrustedRoot) &&
                                (BWCert.validate(sslInfo.X509Certificate));

                        callback.Continue(allow);
                    }
                    else
                    {
                        callback.Continue(false);
                    }
                }
            });
            return true;
        }
    }
}
