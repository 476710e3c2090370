using CefSharp;

namespace JalnoVio
{
    /// <summary>
    /// Context menu handler of the hybrid browser; the browser keeps its default menu.
    /// </summary>
    public class CefSharpMenuHandler : IContextMenuHandler
    {
    }
}
