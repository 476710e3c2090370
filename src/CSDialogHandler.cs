using CefSharp;

namespace JalnoVio
{
    /// <summary>
    /// JavaScript dialog handler of the hybrid browser; the browser shows its default dialogs.
    /// </summary>
    public class CSDialogHandler : IJsDialogHandler
    {
    }
}
