// Stand-in for the CefSharp Chromium browser library (not available here): only the members this program uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using CefSharp.WinForms;

namespace CefSharp
{
    public enum LogSeverity { Default, Verbose, Info, Warning, Error, Fatal }
    public enum CefFocusSource { FocusedForNavigation, FocusedForSystem }
    public enum KeyType { RawKeyDown, KeyUp, Char }
    [Flags] public enum CefEventFlags { None = 0, ControlDown = 4 }
    public enum CefErrorCode { None = 0, Failed = -2, CertAuthorityInvalid = -202 }
    public enum CefReturnValue { Cancel, Continue }

    public interface IWebBrowser { void Find(string searchText, bool forward, bool matchCase, bool findNext); }
    public interface IBrowser { bool IsPopup { get; } bool HasDocument { get; } IBrowserHost GetHost(); }
    public interface IBrowserHost : IDisposable { void CloseBrowser(bool forceClose); }
    public interface IFrame { bool IsMain { get; } Task<JavascriptResponse> EvaluateScriptAsync(string script, TimeSpan? timeout = null); }
    public interface IRequest { string Url { get; } }
    public interface ICallback { }
    public interface IResourceHandler { }
    public interface ISchemeHandlerFactory { IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request); }
    public interface ISslInfo { X509Certificate2 X509Certificate { get; } }
    public interface IRequestCallback : IDisposable { bool IsDisposed { get; } void Continue(bool allow); }
    public interface IBeforeDownloadCallback : IDisposable { bool IsDisposed { get; } void Continue(string downloadPath, bool showDialog); }
    public interface IDownloadItemCallback { }
    public interface IContextMenuHandler { }
    public interface IJsDialogHandler { }

    public interface IRequestHandler
    {
        bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);
    }

    public interface IFocusHandler
    {
        void OnGotFocus(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool OnSetFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFocusSource source);
        void OnTakeFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, bool next);
    }

    public interface IKeyboardHandler
    {
        bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
        bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
    }

    public interface IDownloadHandler
    {
        bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod);
        bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public class DownloadItem { public string SuggestedFileName, FullPath; public bool IsInProgress; }
    public class ConsoleMessageEventArgs : EventArgs { public LogSeverity Level; public string Message, Source; public int Line; }
    public class FrameLoadEndEventArgs : EventArgs { public IFrame Frame; public int HttpStatusCode; }
    public class JavascriptResponse { public bool Success; public object Result; }

    public class LoadUrlAsyncResponse
    {
        public readonly CefErrorCode ErrorCode;
        public readonly int HttpStatusCode;
        public bool Success => ErrorCode == CefErrorCode.None && HttpStatusCode == 200;
        public LoadUrlAsyncResponse(CefErrorCode errorCode, int httpStatusCode) { ErrorCode = errorCode; HttpStatusCode = httpStatusCode; }
    }

    public class ResourceHandler : IResourceHandler
    {
        public string MimeType;
        public Stream Stream;
        /// <summary>
        /// autoDisposeStream and charset are ignored here; in CefSharp they control whether the
        /// stream is disposed and which charset is sent with the response.
        /// </summary>
        public ResourceHandler(string mimeType, Stream stream, bool autoDisposeStream, Encoding charset) { MimeType = mimeType; Stream = stream; }
        public virtual CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback) => CefReturnValue.Continue;
    }

    public class CefCustomScheme { public string SchemeName; public ISchemeHandlerFactory SchemeHandlerFactory; }
    public static class CefSharpSettings { public static bool WcfEnabled; }
    public class BindingOptions { public static readonly BindingOptions DefaultBinder = new BindingOptions(); }
    public class JavascriptBindingSettings { public bool LegacyBindingEnabled; }

    public class JavascriptObjectRepository
    {
        public readonly JavascriptBindingSettings Settings = new JavascriptBindingSettings();
        public readonly Dictionary<string, object> Objects = new Dictionary<string, object>();
        public void Register(string name, object objectToBind, bool isAsync, BindingOptions options) => Objects[name] = objectToBind;
    }

    public class Cookie { public string Name, Value, Domain; }

    public class CookieManager
    {
        public readonly List<Cookie> Cookies = new List<Cookie>();
        /// <summary>
        /// Stores the cookie at once, ignoring url and callback, and replaces any cookie with the
        /// same name and domain; CefSharp hands the cookie to Chromium's cookie store, which sets
        /// it asynchronously and also matches on path.
        /// </summary>
        public bool SetCookie(string url, Cookie cookie, object callback)
        {
            lock (Cookies)
            {
                Cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain);
                Cookies.Add(cookie);
            }
            return true;
        }
    }

    public static class Cef
    {
        static readonly CookieManager cookies = new CookieManager();
        public static bool IsInitialized { get; private set; }
        public static CefSettings Settings { get; private set; }
        /// <summary>
        /// Only records the settings and reports success; CefSharp starts the Chromium browser
        /// process here and cannot be initialized again after Shutdown, which this stub allows.
        /// </summary>
        public static Task<bool> InitializeAsync(CefSettings settings, bool performDependencyCheck, object app)
        {
            Settings = settings;
            IsInitialized = true;
            return Task.FromResult(true);
        }
        public static void Shutdown() => IsInitialized = false;
        public static CookieManager GetGlobalCookieManager(object callback) => cookies;
    }
}

namespace CefSharp.Handler
{
    public class RequestHandler : IRequestHandler
    {
        bool IRequestHandler.OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
            => OnCertificateError(chromiumWebBrowser, browser, errorCode, requestUrl, sslInfo, callback);
        protected virtual bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback) => false;
    }
}

// BWHc.cs only imports this namespace.
namespace CefSharp.Web { class HtmlString { } }
