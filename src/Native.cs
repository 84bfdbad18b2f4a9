using System;
using System.Runtime.InteropServices;

namespace DeadCenter
{
    /// <summary>
    /// The few user32 calls the overlay window needs.
    /// </summary>
    internal static class Native
    {
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        const int GWL_EXSTYLE = -20;
        const int WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000;

        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int vk);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Clicks pass through to the game, the window never takes focus, and the tool-window
        /// style keeps it out of Alt-Tab.
        /// </summary>
        public static void MakeClickThrough(IntPtr hwnd)
        {
            int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        }

        /// <summary>The high bit is set while the key or mouse button is held.</summary>
        public static bool KeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
    }
}
