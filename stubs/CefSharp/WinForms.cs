// Stand-in for the CefSharp Chromium browser library (not available here): only the members this program uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class CefSettings
    {
        public readonly List<string> CefCommandLineArgs = new List<string>();
        public readonly List<CefCustomScheme> CefCustomSchemes = new List<CefCustomScheme>();
        public string Locale, CachePath;
        public void SetOffScreenRenderingBestPerformanceArgs() { }
        public void EnablePrintPreview() { }
        public void RegisterScheme(CefCustomScheme scheme) => CefCustomSchemes.Add(scheme);
    }

    // Loads pages over HTTP without rendering them; it is its own (only) main frame.
    public class ChromiumWebBrowser : Control, IWebBrowser, IFrame
    {
        readonly Task<LoadUrlAsyncResponse> initialLoad;
        public readonly List<string> Scripts = new List<string>();
        public readonly JavascriptObjectRepository JavascriptObjectRepository = new JavascriptObjectRepository();
        public IRequestHandler RequestHandler;
        public IFocusHandler FocusHandler;
        public IContextMenuHandler MenuHandler;
        public IJsDialogHandler JsDialogHandler;
        public IDownloadHandler DownloadHandler;
        public Handler.LifeSpanHandler LifeSpanHandler;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public string Address { get; private set; }
        public bool IsBrowserInitialized => true;
        public bool DevToolsShown { get; private set; }
        public int PrintCount { get; private set; }
        public string FindText { get; private set; }

        /// <summary>
        /// Starts an HTTP fetch of the address instead of rendering the page as CefSharp does.
        /// </summary>
        public ChromiumWebBrowser(string address) => initialLoad = LoadUrlAsync(address);

        public Task<LoadUrlAsyncResponse> WaitForInitialLoadAsync() => initialLoad;

        public Task<LoadUrlAsyncResponse> LoadUrlAsync(string url)
        {
            Address = url;
            return Task.Run(() => Fetch(url));
        }

        static LoadUrlAsyncResponse Fetch(string url)
        {
            try
            {
                var u = new Uri(url);
                // Any scheme other than http or https is reported as a successful 200 load without
                // being fetched.
                if (u.Scheme != "http" && u.Scheme != "https")
                    return new LoadUrlAsyncResponse(CefErrorCode.None, 200);
                var req = WebRequest.CreateHttp(u);
                var jar = Cef.GetGlobalCookieManager(null).Cookies;
                string cookies;
                lock (jar)
                    cookies = string.Join("; ", jar.Where(c =>
                    {
                        var d = c.Domain?.TrimStart('.').ToLowerInvariant();
                        return d != null && (u.Host == d || u.Host.EndsWith("." + d));
                    }).Select(c => c.Name + "=" + c.Value));
                if (cookies != "")
                    req.Headers[HttpRequestHeader.Cookie] = cookies;
                using (var r = (HttpWebResponse)req.GetResponse())
                    return new LoadUrlAsyncResponse(CefErrorCode.None, (int)r.StatusCode);
            }
            catch (WebException e) when (e.Response is HttpWebResponse r)
            {
                using (r) return new LoadUrlAsyncResponse(CefErrorCode.None, (int)r.StatusCode);
            }
            catch (Exception)
            {
                return new LoadUrlAsyncResponse(CefErrorCode.Failed, 0);
            }
        }

        public IFrame GetMainFrame() => this;
        bool IFrame.IsMain => true;

        /// <summary>
        /// The script is only recorded and always reports success with no result; CefSharp runs it
        /// in the page.
        /// </summary>
        public Task<JavascriptResponse> EvaluateScriptAsync(string script, TimeSpan? timeout = null)
        {
            lock (Scripts) Scripts.Add(script);
            return Task.FromResult(new JavascriptResponse { Success = true });
        }

        // What a console message of the page raises.
        public void OnConsoleMessage(ConsoleMessageEventArgs e) => ConsoleMessage?.Invoke(this, e);
        public void ShowDevTools() => DevToolsShown = true;
        public void CloseDevTools() => DevToolsShown = false;
        public void Print() => PrintCount++;
        public void Find(string searchText, bool forward, bool matchCase, bool findNext) => FindText = searchText;
    }
}

namespace CefSharp.WinForms.Handler
{
    public enum PopupCreation { Cancel, Continue }

    public class LifeSpanHandler
    {
        // Arguments: browser control, browser, frame, target url, target frame name, disposition, user gesture, browser settings.
        public Func<IWebBrowser, IBrowser, IFrame, string, string, object, bool, object, PopupCreation> BeforePopupCreated;
        public LifeSpanHandler(object popupHost) { }
        public void OnBeforePopupCreated(Func<IWebBrowser, IBrowser, IFrame, string, string, object, bool, object, PopupCreation> handler) => BeforePopupCreated = handler;
    }
}
