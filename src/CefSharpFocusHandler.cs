/*
 * Base focus handler that routes CefSharp's focus callbacks through protected virtual methods, so
 * a subclass overrides only the events it cares about. By default nothing happens and OnSetFocus
 * returns false, letting the browser take focus.
 */
using CefSharp;

namespace JalnoVio
{
    public class CefSharpFocusHandler : IFocusHandler
    {
        void IFocusHandler.OnGotFocus(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            OnGotFocus(chromiumWebBrowser, browser);
        }
        protected virtual void OnGotFocus(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }
        bool IFocusHandler.OnSetFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFocusSource source)
        {
            return OnSetFocus(chromiumWebBrowser, browser, source);
        }
        /// <summary>
        /// Returning true cancels the browser taking focus; a subclass can do this for chosen focus
        /// sources.
        /// </summary>
        protected virtual bool OnSetFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFocusSource source)
        {
            return false;
        }
        void IFocusHandler.OnTakeFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, bool next)
        {
            OnTakeFocus(chromiumWebBrowser, browser, next);
        }
        protected virtual void OnTakeFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, bool next)
        { }
    }

}
