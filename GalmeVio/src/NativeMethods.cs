/*
 * Win32 user32 imports and the SW_RESTORE command value, used to restore a window from its handle
 * and bring it to the foreground.
 */
namespace GalmeVio
{
    static class NativeMethods
    {
        // https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-showwindow
        public const int SW_RESTORE = 9;

        /// <summary>
        /// Returns whether the window was visible before the call, marshalled from the Win32 BOOL.
        /// </summary>
        [System.Runtime.InteropServices.DllImportAttribute("user32.dll", EntryPoint = "ShowWindow")]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
        public static extern bool ShowWindow([System.Runtime.InteropServices.InAttribute()] System.IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImportAttribute("user32.dll", EntryPoint = "SetForegroundWindow")]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(System.IntPtr hWnd);
    }
}
