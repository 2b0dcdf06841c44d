using System;
using System.Runtime.InteropServices;

namespace PeldaVio
{
    /// <summary>
    /// Sets the look of a window's title bar through the desktop window manager.
    /// </summary>
    class WIN32Interop
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_CAPTION_COLOR = 35;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static void UseDarkMode(IntPtr hwnd, bool on)
        {
            int value = on ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
        }

        /// <summary>
        /// color is a COLORREF: 0x00BBGGRR.
        /// </summary>
        public static void SetTitleBkColor(IntPtr hwnd, int color)
        {
            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref color, sizeof(int));
        }
    }
}
