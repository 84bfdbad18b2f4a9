using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace DeadCenter
{
    /// <summary>
    /// Queries the real monitor layout through user32 directly.
    ///
    /// Windows Forms' Screen.AllScreens has proven unreliable on this problem:
    /// mixed-DPI setups come back with bounds in physical pixels that disagree with the
    /// virtual desktop, and the list can lag behind a display change. Asking USER32 for
    /// each monitor's rcMonitor is immediate and exact.
    /// </summary>
    public static class Displays
    {
        delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, ref RECT rect, IntPtr data);

        [DllImport("user32.dll")]
        static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO info);

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public int dwFlags; }

        /// <summary>
        /// Change detection compares only the bounds and the primary flag.
        /// </summary>
        public struct Monitor
        {
            public Rectangle Bounds;
            public bool Primary;
            public bool SameAs(Monitor o) => Bounds == o.Bounds && Primary == o.Primary;
        }

        /// <summary>All monitors, in the order Windows enumerates them, in virtual-desktop coordinates.</summary>
        public static List<Monitor> All()
        {
            var list = new List<Monitor>();
            // The callback returns true to keep enumerating. A monitor whose info cannot be read
            // is skipped, which shifts the numbers of the monitors after it.
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr h, IntPtr dc, ref RECT r, IntPtr d) =>
            {
                // cbSize must be set to the struct size, or GetMonitorInfo fails.
                var mi = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
                if (GetMonitorInfo(h, ref mi))
                    list.Add(new Monitor
                    {
                        Bounds = Rectangle.FromLTRB(mi.rcMonitor.Left, mi.rcMonitor.Top, mi.rcMonitor.Right, mi.rcMonitor.Bottom),
                        Primary = (mi.dwFlags & 1) != 0,   // MONITORINFOF_PRIMARY
                    });
                return true;
            }, IntPtr.Zero);
            return list;
        }

        /// <summary>
        /// Monitor by 1-based number, in enumeration order.
        /// Falls back to primary when the chosen monitor has gone — e.g. a laptop undocked.
        /// </summary>
        public static Monitor Find(int monitor)
        {
            var all = All();
            // If nothing was enumerated, the Windows Forms primary screen is used.
            if (all.Count == 0) return new Monitor { Bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds, Primary = true };
            // Numbers out of range, including 0 and negatives, fall through to the primary
            // monitor.
            if (monitor >= 1 && monitor <= all.Count) return all[monitor - 1];
            var p = all.Find(m => m.Primary);
            // List.Find returns a default (zero-width) Monitor when none is flagged primary. The
            // first enumerated monitor is then used.
            return p.Bounds.Width > 0 ? p : all[0];
        }
    }
}
