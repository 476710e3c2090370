namespace JalnoVio
{
    /// <summary>
    /// Window messages that CefSharpKeyboardHandler hands to the WinForms message filter.
    /// </summary>
    internal enum WM : uint
    {
        KEYDOWN = 0x0100,
        KEYUP = 0x0101,
        CHAR = 0x0102,
        SYSKEYDOWN = 0x0104,
        SYSKEYUP = 0x0105,
        SYSCHAR = 0x0106
    }
}
