/*
 * Gives a window a dark title bar and rounded corners through the Desktop Window Manager. On build
 * 22621 or later, it then extends the frame over the whole client area and asks for the transient
 * backdrop. The result is true only when that last backdrop call returns zero, and any exception
 * yields false.
 */
using System;
using System.Runtime.InteropServices;

namespace DeadCenter
{
    internal static class Dwm
    {
        enum Attr
        {
            UseImmersiveDarkMode = 20,
            WindowCornerPreference = 33,
            SystemBackdropType = 38,
        }

        enum Corner { Round = 2 }
        enum Backdrop { Auto = 0, None = 1, MainWindow = 2, Transient = 3 }

        [StructLayout(LayoutKind.Sequential)]
        struct MARGINS { public int Left, Right, Top, Bottom; }

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [DllImport("dwmapi.dll")]
        static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

        public static bool TryEnableAcrylic(IntPtr hwnd)
        {
            try
            {
                int on = 1, corner = (int)Corner.Round;
                DwmSetWindowAttribute(hwnd, (int)Attr.UseImmersiveDarkMode, ref on, 4);
                DwmSetWindowAttribute(hwnd, (int)Attr.WindowCornerPreference, ref corner, 4);

                if (Environment.OSVersion.Version.Build < 22621) return false;

                // Margins of -1 on every side extend the frame across the entire client area, so
                // the backdrop shows behind all content.
                var m = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
                DwmExtendFrameIntoClientArea(hwnd, ref m);

                int backdrop = (int)Backdrop.Transient;
                return DwmSetWindowAttribute(hwnd, (int)Attr.SystemBackdropType, ref backdrop, 4) == 0;
            }
            catch { return false; }
        }
    }
}
