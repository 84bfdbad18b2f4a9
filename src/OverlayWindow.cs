/*
 * Keeps a crosshair image centred on a chosen monitor. Apply stores settings and both designs.
 * Redraw renders the main and aim-down-sights art at the window's DPI scale and positions it, and
 * Place swaps the image and moves the window. While the crosshair is shown, an 8 ms timer polls
 * the aim key, and a 1.5 s timer redraws on monitor change and re-asserts topmost. Display changes
 * cause a redraw at once and again after 400 ms and 1500 ms.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DeadCenter.Core;

namespace DeadCenter
{
    /// <summary>
    /// The crosshair itself. A click-through window with no border, no title and no focus.
    ///
    /// It does not stay in the middle of the screen when windows move about: while the crosshair
    /// is up it polls where the crosshair's own monitor actually is, so it follows along.
    /// </summary>
    public sealed class OverlayWindow : Window
    {
        const int WM_DISPLAYCHANGE = 0x007E;

        readonly Image _img = new Image { Stretch = Stretch.None, SnapsToDevicePixels = true };
        IntPtr _hwnd;
        Crosshair _design;
        int _monitor;
        int _offX, _offY;

        // Aim-down-sights.
        readonly DispatcherTimer _aim = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
        { Interval = TimeSpan.FromMilliseconds(8) };
        readonly DispatcherTimer _watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        bool _aimToggle, _aiming, _wasDown;
        string _aimAction = "hide";
        int _aimKey = 0x02;   // VK_RBUTTON
        bool _showingAim;
        Crosshair _aimDesign;
        (ImageSource img, double w, double h, int x, int y, int size) _mainArt, _aimArt;
        Displays.Monitor _placedOn;

        public OverlayWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            Focusable = false;
            IsHitTestVisible = false;
            Title = "DeadCenter crosshair";
            UseLayoutRounding = true;

            RenderOptions.SetBitmapScalingMode(_img, BitmapScalingMode.NearestNeighbor);
            Content = _img;

            // Parked off-screen at 1×1 until the first Redraw, which only runs once the window
            // handle exists.
            Left = Top = -10000;
            Width = Height = 1;

            SourceInitialized += (_, __) =>
            {
                _hwnd = new WindowInteropHelper(this).Handle;
                Native.MakeClickThrough(_hwnd);
                HwndSource.FromHwnd(_hwnd).AddHook(WndProc);
                Redraw();
            };

            _aim.Tick += (_, __) =>
            {
                bool now = Native.KeyDown(_aimKey);
                // In toggle mode only an up-to-down edge flips _aiming, so holding the key across
                // many ticks flips it once; otherwise aiming just mirrors the key.
                if (_aimToggle)
                { if (now && !_wasDown) _aiming = !_aiming; }
                else _aiming = now;
                _wasDown = now;

                // "hide" fades to zero opacity rather than hiding the window, so it keeps its
                // position and topmost state.
                double alpha = _aimAction == "hide" && _aiming ? 0 : 1;
                if (Opacity != alpha) Opacity = alpha;

                // "show" and "dot" are handled alike here: both swap in the aim design's art, and
                // Place runs only when that choice changes.
                bool want = _aiming && _aimDesign != null && (_aimAction == "show" || _aimAction == "dot");
                if (want != _showingAim) Place(want);
            };

            _watch.Tick += (_, __) =>
            {
                if (_hwnd == IntPtr.Zero || !IsVisible) return;
                // A redraw happens only when the monitor's bounds or primary flag differ from the
                // last placement.
                if (!Displays.Find(_monitor).SameAs(_placedOn)) Redraw();
                Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0,
                    0x0013);   // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
            };

            DpiChanged += (_, __) => Redraw();
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
            Closed += (_, __) => { Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplayChanged; };
        }

        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // handled stays false, so WPF still processes the message.
            if (msg == WM_DISPLAYCHANGE) RecentreSoon();
            return IntPtr.Zero;
        }

        // Displays announce themselves early, Windows has not always moved the monitors yet.
        void OnDisplayChanged(object sender, EventArgs e) => Dispatcher.BeginInvoke((Action)RecentreSoon);

        /// <summary>Redraws at once and again once everything has settled, if it has not already.</summary>
        void RecentreSoon()
        {
            Redraw();
            foreach (int ms in new[] { 400, 1500 })
            {
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
                // Each timer stops itself after one tick, so the two later redraws fire once each.
                t.Tick += (_, __) => { t.Stop(); Redraw(); };
                t.Start();
            }
        }

        public void Apply(AppSettings s)
        {
            _design = s.Current.Clone();
            _monitor = s.Monitor;
            _offX = s.OffsetX;
            _offY = s.OffsetY;
            _aimAction = s.AimAction ?? "hide";
            _aimKey = s.AimKey;
            // Switching mode clears _aiming, so toggle mode always starts unaimed.
            if (_aimToggle != s.AimToggle) _aiming = false;
            _aimToggle = s.AimToggle;
            _aimDesign = s.AimDesign()?.Clone();
            Redraw();
        }

        public void ShowCrosshair()
        {
            if (!IsVisible) Show();
            Opacity = 1;
            _aiming = false;
            _aim.Start();
            _watch.Start();
            Redraw();
        }

        public void HideCrosshair()
        {
            _aim.Stop();
            _watch.Stop();
            Hide();
        }

        void Redraw()
        {
            if (_design == null || _hwnd == IntPtr.Zero) return;
            var m = Displays.Find(_monitor);
            var r = m.Bounds;
            // For example, on a move from a 100% to a 150% monitor, pass one renders at scale 1.0
            // and Place moves the window. The DPI then reads 1.5, and pass two renders again;
            // there are at most two passes.
            for (int pass = 0; pass < 2; pass++)
            {
                double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;   // rasterise for the monitor we are actually on
                _mainArt = Make(_design, scale, r);
                _aimArt = _aimDesign == null ? default : Make(_aimDesign, scale, r);
                Place(_showingAim && _aimDesign != null);
                // Placed on a monitor of a different size, Windows reports a new scale: make it again for that.
                if (Math.Abs(VisualTreeHelper.GetDpi(this).DpiScaleX - scale) < 0.01) break;
            }
            _placedOn = m;
        }

        (ImageSource img, double w, double h, int x, int y, int size) Make(Crosshair c, double scale, System.Drawing.Rectangle r)
        {
            // Rendering at 96×scale DPI makes one image pixel one screen pixel, and dividing by
            // scale gives the WPF size, so 30 px at 1.5 is 20 units. For position, a monitor at
            // Left 0 and 1920 wide, with art.Center 15 and no offset, gives x = 960 - 15 = 945.
            var art = CrosshairArt.Render(c, 96 * scale);
            return (art.Image,
                    art.Size / scale, art.Size / scale,
                    r.Left + r.Width / 2 - art.Center + _offX,
                    r.Top + r.Height / 2 - art.Center + _offY,
                    art.Size);
        }

        void Place(bool aim)
        {
            var a = aim ? _aimArt : _mainArt;
            // Without art or a handle nothing changes, including _showingAim.
            if (a.img == null || _hwnd == IntPtr.Zero) return;
            _showingAim = aim;
            _img.Source = a.img;
            Width = a.w;
            Height = a.h;
            // SetWindowPos places the window in physical pixels, the same units Make computed.
            Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, a.x, a.y, a.size, a.size, 0x0010);   // SWP_NOACTIVATE
        }
    }
}
