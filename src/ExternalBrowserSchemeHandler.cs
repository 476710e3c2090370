/*
 * Handles sysbrowser URLs by rebuilding the embedded http or https address and starting it with
 * the system's default handler. The request is then cancelled, so the embedded browser loads
 * nothing.
 */
using CefSharp;
using System;
using System.Diagnostics;

namespace JalnoVio
{
    public class ExternalBrowserSchemeHandler : ResourceHandler
    {
        public ExternalBrowserSchemeHandler() : base("text/html", null, false, null)
        { }

        public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            Uri uri = new Uri(request.Url);
            string cmd = string.Format("{0}:{1}", uri.Authority, uri.PathAndQuery);
            Uri target;
            if (Uri.TryCreate(cmd, UriKind.Absolute, out target) &&
                (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                Process.Start(cmd);
            return CefReturnValue.Cancel;
        }
    }

    public class ExternalBrowserSchemeHandlerFactory : ISchemeHandlerFactory
    {
        public const string SchemeName = "sysbrowser";

        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            return new ExternalBrowserSchemeHandler();
        }
    }
}
