/*
 * Turns mailto requests into a mailto: link started through the shell. The address comes from the
 * receiver query parameter, and the other parameters are passed on. The request is always
 * cancelled.
 */
using BWSmartClientCore;
using CefSharp;
using System;
using System.Diagnostics;
using System.Linq;

namespace JalnoVio
{
    public class MailtoSchemeHandler : ResourceHandler
    {
        public MailtoSchemeHandler() : base("text/html", null, false, null)
        { }

        public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            try
            {
                Uri uri = new Uri(request.Url);
                string query = uri.Query.StartsWith("?") ? uri.Query.Substring(1) : uri.Query;
                var dict = query.Split('&').Select(q => q.Split('=')).ToDictionary(k => k[0], v => v[1]);
                string msg = string.Format("mailto:{0}", dict["receiver"]);
                dict.Remove("receiver");
                if (dict.Count > 0)
                {
                    string args = string.Join("&", dict.Select(x => x.Key + "=" + x.Value).ToArray());
                    msg += "?" + args;
                }
                Process.Start(msg);
            }
            catch (Exception ex)
            {
                BWLog.error("mailto: " + request.Url, ex);
            }
            return CefReturnValue.Cancel;
        }
    }

    public class MailtoSchemeHandlerFactory : ISchemeHandlerFactory
    {
        public const string SchemeName = "mailto";

        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            return new MailtoSchemeHandler();
        }
    }
}
