/*
 * Hands browser key events to WinForms. Each key is turned into the matching window message and
 * offered, on the UI thread, to the application's message filters and then to the host control's
 * preprocessing, so form-level shortcuts work while the browser has focus. Ctrl+F searches the
 * page for the clipboard text.
 */
using CefSharp;
using System;
using System.Windows.Forms;

namespace JalnoVio
{
    class CefSharpKeyboardHandler : IKeyboardHandler
    {
        public bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            bool processed = false;
            isKeyboardShortcut = false;
            // Tab bypasses the WinForms pass entirely and is reported as neither processed nor a
            // shortcut.
            if (windowsKeyCode == (int)Keys.Tab) // Control TAB key ignored - Focus is not moved to the next control.
                return processed;

            var control = browserControl as Control;
            var msgType = 0;
            // Any key type other than these three leaves msgType at 0. isSystemKey selects the SYS
            // variant of each message.
            switch (type)
            {
                case KeyType.RawKeyDown:
                    if (isSystemKey)
                    {
                        msgType = (int)WM.SYSKEYDOWN;
                    }
                    else
                    {
                        msgType = (int)WM.KEYDOWN;
                    }
                    break;
                case KeyType.KeyUp:
                    if (isSystemKey)
                    {
                        msgType = (int)WM.SYSKEYUP;
                    }
                    else
                    {
                        msgType = (int)WM.KEYUP;
                    }
                    break;
                case KeyType.Char:
                    if (isSystemKey)
                    {
                        msgType = (int)WM.SYSCHAR;
                    }
                    else
                    {
                        msgType = (int)WM.CHAR;
                    }
                    break;
            }
            var state = PreProcessControlState.MessageNotNeeded;
            // Invoke runs this block synchronously on the control's UI thread, where filtering and
            // preprocessing must run; state is read only after it returns.
            control.Invoke(new Action(() =>
            {
                var msg = new Message
                {
                    HWnd = control.Handle,
                    Msg = msgType,
                    WParam = new IntPtr(windowsKeyCode),
                    LParam = new IntPtr(nativeKeyCode)
                };
                var filtered = Application.FilterMessage(ref msg);
                if (filtered)
                {
                    state = PreProcessControlState.MessageProcessed;
                }
                else
                {
                    state = control.PreProcessControlMessage(ref msg);
                }
            }));
            // MessageNeeded marks the key as a shortcut, so CEF passes it to OnKeyEvent if the
            // page does not handle it. MessageProcessed means a filter or the control consumed the
            // key, and returning true keeps it from the page.
            if (state == PreProcessControlState.MessageNeeded)
            {
                isKeyboardShortcut = true;
            }
            else if (state == PreProcessControlState.MessageProcessed)
            {
                processed = true;
            }
            return processed;
        }

        public bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            bool handled = false;
            Console.WriteLine(string.Format("OnKeyEvent: KeyType: {0} 0x{1:X} Modifiers: {2}", type, windowsKeyCode, modifiers));
            switch (windowsKeyCode)
            {
                case (int)Keys.F: // CTRL + F
                    {
                        // Only act on key up events to avoid having to handle repeated KeyDown
                        // messages while the button is depressed.
                        if (modifiers == CefEventFlags.ControlDown)
                        {
                            if (type == KeyType.KeyUp)
                            {
                                var text = Clipboard.GetText();
                                // Searches forward and case-insensitively, as a new search rather
                                // than find-next.
                                browserControl.Find(text, true, false, false);
                            }
                        }
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
            // Always false, so the browser's own handling of the key continues.
            return handled;
        }
    }
}
