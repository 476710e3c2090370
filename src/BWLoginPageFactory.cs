/*
 * Picks the HTML login page: a "-login" argument first, then text-resource keys under
 * welcome/html, then a fallback page. The ref-based verifyPage resolves a key to a uri or to
 * inline content, checking each uri with the private verifyPage; the "-login" and "-hybridbase"
 * arguments set BWVars.BaseUrl, on which relative paths are then built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using BWSmartClientCore;
namespace JalnoVio
{
    public class BWLoginPageFactory
    {
        public static bool verifyPage(ref string uri, ref string htmlContent, string def, params string[] path)
        {
            BWLAF.Default.prepareTextResource(ref uri, ref htmlContent, def, path);
            // When no uri came out, the keyed value is taken as a path relative to BWVars.BaseUrl,
            // and the result depends only on whether that address is available.
            if (String.IsNullOrEmpty(uri))
            {
                string rPath = BWLAF.Default.getValue(String.Empty ,path);
                if (!String.IsNullOrEmpty(rPath))
                {
                    uri = BWSysUtils.buildPath(BWVars.BaseUrl, rPath);
                    return BWLoginPageFactory.verifyPage(ref uri);
                }
            }
            return !String.IsNullOrEmpty(htmlContent);
        }
        public static BWLoginPageIfc createDefaultPage(BWController c)
        {
            string path = null;
            string content = null;
            // The return value is ignored, so the page takes whatever path and content the lookup
            // left.
            BWLoginPageFactory.verifyPage(ref path, ref content, "JalnoVioRes.Synergy_LoginFallBack.html", "welcome", "html", "defsrc");
            return new BWHtmlLoginPage(c, path, content);
        }
        public static BWLoginPageIfc createPage( BWController c, bool autoLogin)
        {
            BWLoginPageIfc page;
            String uri = String.Empty;
            String content = String.Empty;
            Dictionary<String, String> arguments = BWRuntime.getArgDict();
            // TryGetValue sets uri to null when the key is missing, which the later empty checks
            // treat as no page yet.
            if (arguments.TryGetValue("-login", out uri))
            {
                if (verifyPage(ref uri))
                {

                    Uri parent = new Uri(uri);
                    string[] segment = uri.Split(new Char[] { '/' });
                    Array.Resize<string>(ref segment, segment.Length - 1);
                    string parentUri = string.Join("/",segment);
                    Console.WriteLine(parentUri);
                    BWVars.BaseUrl = parentUri;
                }
            }
            else if (arguments.TryGetValue("-hybridbase", out uri))
            {
                BWVars.BaseUrl = uri;
                uri = String.Empty;
            }
            // An auto-login tries the autosrc key first, and the src key is tried only if that
            // gave no uri.
            if (String.IsNullOrEmpty(uri) & autoLogin)
            {
                verifyPage(ref uri, ref content, String.Empty, "welcome", "html", "autosrc");
            }
            if (String.IsNullOrEmpty(uri))
            {
                verifyPage(ref uri, ref content, String.Empty, "welcome", "html", "src");
            }
            // Only a uri selects the HTML page, so content found without a uri still leads to the
            // default page.
            if (!String.IsNullOrEmpty(uri)) page = new BWHtmlLoginPage(c, uri, content);
            else page = createDefaultPage(c);
            if (autoLogin) page.enablePane(false);
            return page;
        }
        static bool verifyPage(ref string uri)
        {
            var p = BWSysUtils.createLocalUri(uri);
            if (!BWWebUtils.isUriAvailable(p))
            {
                // Nulling the uri lets callers fall through to the resource lookups.
                uri = null;
                return false;
            }
            return true;
        }
    }

}
