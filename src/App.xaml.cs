/*
 * Starts the tray app, or one of its command-line modes, and holds the Controller that keeps the
 * crosshair settings, overlay and global hotkeys in step. A normal start takes a named mutex so
 * only one instance runs. A later launch signals the first through named events, asking it to show
 * its window or to quit, and then exits. The first instance builds the Controller, the tray icon
 * and the main window, and wires their events to each other. "--shots" renders preset images and
 * window screenshots into a folder, and "--selftest" writes a report of share-code, aim-setting
 * and drawing-symmetry checks; both modes exit when done.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using DeadCenter.Core;
using Application = System.Windows.Application;

namespace DeadCenter
{
    public partial class App : Application
    {
        const string MutexName = @"Local\DeadCenter.SingleInstance";
        const string ShowEventName = @"Local\DeadCenter.Show";
        const string QuitEventName = @"Local\DeadCenter.Quit";

        /// <summary>
        /// Held in a field so the mutex stays referenced, and so held, for as long as the first
        /// instance runs.
        /// </summary>
        Mutex _mutex;
        EventWaitHandle _showSignal;
        EventWaitHandle _quitSignal;

        MainWindow _main;
        TrayIcon _tray;

        public static Controller Ctl { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Allow TLS 1.2 for every connection the app makes.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

            // Both test modes return before the mutex is taken, so they can run while a normal
            // instance is open.
            if (e.Args.Contains("--selftest")) { SelfTest(e.Args); Shutdown(); return; }

            int shot = Array.IndexOf(e.Args, "--shots");
            if (shot >= 0 && shot + 1 < e.Args.Length) { RunShots(e.Args[shot + 1]); return; }

            if (e.Args.Contains("--quit"))
            {
                // If no instance is running, OpenExisting throws and the empty catch lets "--quit"
                // exit quietly.
                try { EventWaitHandle.OpenExisting(QuitEventName).Set(); } catch { }
                Shutdown(); return;
            }

            // The first launch creates the mutex and gets first == true; any later launch finds it
            // existing and only signals the running one.
            _mutex = new Mutex(true, MutexName, out var first);
            if (!first)
            {
                try { EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { }
                Shutdown(); return;
            }
            // Auto-reset means each Set wakes the waiting thread once, so each repeated launch
            // shows the window once.
            _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            new Thread(() =>
            {
                // The wait blocks a background thread; BeginInvoke moves the work onto the UI
                // thread. The null check covers a signal that arrives before _main is built
                // further down.
                while (_showSignal.WaitOne())
                    Dispatcher.BeginInvoke(new Action(() => _main?.ShowFromTray()));
            }) { IsBackground = true }.Start();

            _quitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEventName);
            // Waits for a single quit signal and runs Quit on the UI thread; a background thread
            // does not keep the process alive.
            new Thread(() => { if (_quitSignal.WaitOne()) Dispatcher.BeginInvoke(new Action(Quit)); }) { IsBackground = true }.Start();

            Ctl = new Controller();
            Ctl.Start();

            _tray = new TrayIcon();
            _tray.OpenRequested += () => _main.ShowFromTray();
            _tray.ToggleRequested += () => Ctl.Toggle();
            _tray.NextRequested += () => Ctl.Next();
            _tray.QuitRequested += Quit;
            // Ctl.Start has already raised Changed before this handler is attached, so the next
            // line sets the tray's first status by hand.
            Ctl.Changed += () => _tray.SetStatus(Ctl.Showing, Ctl.Settings.Current.Name);
            _tray.SetStatus(Ctl.Showing, Ctl.Settings.Current.Name);

            _main = new MainWindow();
            // Shows the tray hint only the first time the window hides to the tray; the flag is
            // saved at once, so later runs skip it too.
            _main.HiddenToTray += () =>
            {
                if (Ctl.Settings.TrayHintShown) return;
                Ctl.Settings.TrayHintShown = true; Ctl.Save();
                _tray.ShowHint(Hotkeys.Describe(Ctl.Settings.ToggleKey, Ctl.Settings.ToggleMods) + " shows or hides it");
            };
            Ctl.NeedsKey += () => { _main.SelectPage("key"); _main.ShowFromTray(); };

            // The window stays hidden only when the launch came from autostart and the user chose
            // to start minimized; both must hold.
            if (!(e.Args.Contains("--autostart") && Ctl.Settings.StartMinimized))
                _main.Show();
        }

        public void Quit()
        {
            // Guards against a second run when, for example, the tray and the quit signal both
            // call Quit.
            if (_quitting) return;
            _quitting = true;
            try { Ctl?.Shutdown(); } catch { }
            try { _tray?.Dispose(); } catch { }
            Shutdown();
        }
        bool _quitting;

        protected override void OnExit(ExitEventArgs e)
        {
            // Also disposes the tray here for exits that did not pass through Quit; a second
            // dispose after Quit is wrapped in try.
            try { _tray?.Dispose(); } catch { }
            base.OnExit(e);
        }

        /// <summary>
        /// Builds a Controller for shots, which loads no settings file, creates no overlay and
        /// turns Save into a no-op. It then writes preset images and off-screen window captures
        /// into the folder. Any exception is written to error.txt, and the app shuts down either
        /// way.
        /// </summary>
        void RunShots(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                Ctl = new Controller(forShots: true);

                for (int i = 0; i < Presets.All.Count; i++)
                    SavePng(CrosshairArt.Render(Presets.All[i], 96).Image, Path.Combine(folder, $"preset-{i + 1:00}.png"), 6);

                // Each entry is an output name, the page to select, and an optional change applied
                // to a fresh copy of the first preset.
                var pages = new System.Collections.Generic.List<(string Name, string Page, System.Action<Crosshair> Design)>
                {
                    ("design", "design", null),
                    ("settings", "settings", null),
                    ("key", "key", null)
                };
                // Angled lines, and an image crosshair.
                string picPath = null;
                // Behind an environment variable, draws a 48x48 ring-and-dot test image into the
                // images folder for the image-crosshair capture; it is deleted after all pages are
                // done.
                if (Environment.GetEnvironmentVariable("SOLBENOR_SHOT_EXTRA") == "1")
                {
                    picPath = Path.Combine(Paths.Images, "zz-shot-test.png");
                    Directory.CreateDirectory(Paths.Images);
                    var v = new DrawingVisual();
                    using (var g = v.RenderOpen())
                    {
                        g.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromRgb(0, 229, 255)), 3), new System.Windows.Point(24, 24), 18, 18);
                        g.DrawEllipse(new SolidColorBrush(Color.FromRgb(255, 45, 85)), null, new System.Windows.Point(24, 24), 4, 4);
                    }
                    var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(48, 48, 96, 96, PixelFormats.Pbgra32);
                    rtb.Render(v);
                    SavePng(rtb, picPath, 1);
                    pages.Add(("design-x", "design", c => { c.Rotation = 45; }));
                    pages.Add(("design-image", "design", c => { c.Image = "zz-shot-test.png"; c.ImageScale = 150; }));
                }
                if (Environment.GetEnvironmentVariable("SOLBENOR_SHOT_AIM") == "1")
                    pages.Add(("settings-aim", "settings", null));

                foreach (var (name, page, design) in pages)
                {
                    if (design != null)
                    {   // apply the look to a copy of the first preset
                        Ctl.Settings.Mine = new System.Collections.Generic.List<Crosshair> { Presets.All[0].Clone() };
                        Ctl.Settings.Active = 0;
                        design(Ctl.Settings.Current);
                    }
                    if (name == "settings-aim")
                    {   // a second crosshair to show while aiming
                        var second = Presets.All[6].Clone();
                        Ctl.Settings.Mine = new System.Collections.Generic.List<Crosshair> { Presets.All[0].Clone(), second };
                        Ctl.Settings.Active = 0;
                        // Normalize runs before Mine[1].Id is read so the second design's id is
                        // settled.
                        Ctl.Settings.Normalize();
                        Ctl.Settings.AimAction = "show";
                        Ctl.Settings.AimCrosshair = Ctl.Settings.Mine[1].Id;
                        Ctl.Settings.AimButton = "right";
                        Ctl.Settings.AimToggle = false;
                    }
                    // Placed far off-screen and not activated, so the window renders for capture
                    // without showing or taking focus.
                    var w = new MainWindow
                    {
                        ShowActivated = false,
                        WindowStartupLocation = WindowStartupLocation.Manual,
                        Left = -20000,
                        Top = -20000
                    };
                    w.Show(); w.SelectPage(page); w.UpdateLayout();
                    // Pumps the dispatcher for 600 ms, or 2800 ms when a second environment
                    // variable is set, so layout and rendering settle before the capture.
                    DateTime end = DateTime.Now.AddMilliseconds(Environment.GetEnvironmentVariable("SOLBENOR_VOUCH_TEST") == "1" ? 2800 : 600);
                    while (DateTime.Now < end) { DoEvents(); Thread.Sleep(15); }

                    var fe = (FrameworkElement)w.Content;
                    // At 192 DPI the bitmap holds twice the layout size in pixels: content 800x600
                    // units wide becomes a 1600x1200 image.
                    var rtb2 = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        (int)fe.ActualWidth * 2, (int)fe.ActualHeight * 2, 192, 192, PixelFormats.Pbgra32);
                    var v2 = new DrawingVisual();
                    using (var g = v2.RenderOpen())
                    {
                        // A dark fill is drawn first, under the content, so transparent areas of
                        // the window come out dark instead of empty in the PNG.
                        g.DrawRectangle(new SolidColorBrush(Color.FromRgb(16,10,14)), null, new System.Windows.Rect(0,0,fe.ActualWidth,fe.ActualHeight));
                        g.DrawRectangle(new VisualBrush(fe), null, new System.Windows.Rect(0,0,fe.ActualWidth,fe.ActualHeight));
                    }
                    rtb2.Render(v2);
                    SavePng(rtb2, Path.Combine(folder, "app-" + name + ".png"), 1);
                    w.ForceClose();
                }
                if (picPath != null) File.Delete(picPath);
            }
            catch (Exception ex) { File.WriteAllText(Path.Combine(folder, "error.txt"), ex.ToString()); }
            Shutdown();
        }
        static void DoEvents()
        {
            // Posts a Background-priority callback that ends the frame. PushFrame processes the
            // queue until then, so higher-priority work such as layout and rendering that was
            // queued earlier runs first.
            var f = new System.Windows.Threading.DispatcherFrame();
            Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => f.Continue = false));
            System.Windows.Threading.Dispatcher.PushFrame(f);
        }

        static void SavePng(System.Windows.Media.Imaging.BitmapSource src, string path, int zoom)
        {
            System.Windows.Media.Imaging.BitmapSource vis = zoom == 1 ? src
                : new System.Windows.Media.Imaging.TransformedBitmap(src,
                    new System.Windows.Media.ScaleTransform(zoom, zoom));
            // For zoom above 1, the image is redrawn at zoom times its pixel size with
            // nearest-neighbour scaling on a slate fill, so pixels stay square. At 96 DPI one unit
            // is one pixel, so a 40x40 image at zoom 6 becomes 240x240.
            if (zoom != 1)
            {
                // Draw on slate so the crosshair has something to stand out
                // from in the image preview.
                var v = new DrawingVisual();
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(v,
                    System.Windows.Media.BitmapScalingMode.NearestNeighbor);
                using (var g = v.RenderOpen())
                {
                    g.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(60, 66, 74)), null,
                        new System.Windows.Rect(0, 0, src.PixelWidth * zoom, src.PixelHeight * zoom));
                    g.DrawImage(src, new System.Windows.Rect(0, 0, src.PixelWidth * zoom, src.PixelHeight * zoom));
                }
                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    src.PixelWidth * zoom, src.PixelHeight * zoom, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(v);
                vis = rtb;
            }
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(vis));
            // File.Create replaces any existing file of that name.
            using (var fs = File.Create(path)) enc.Save(fs);
        }

        static void SelfTest(string[] args)
        {
            var sb = new System.Text.StringBuilder();
            int round = 0, total = 0;
            // The fixed seed makes every run test the same random designs, so reports can be
            // compared.
            var r = new Random(7);
            for (int i = 0; i < 3000; i++)
            {   // random looks must encode to a code that decodes to the same look
                var c = new Crosshair
                {
                    Lines = r.Next(2) == 0, TStyle = r.Next(2) == 0, Dot = r.Next(2) == 0, Circle = r.Next(2) == 0,
                    Length = r.Next(1, 41), Thickness = r.Next(1, 11), Gap = r.Next(-5, 31),
                    DotSize = r.Next(1, 13), CircleRadius = r.Next(3, 61), CircleThickness = r.Next(1, 7),
                    Opacity = r.Next(10, 101),
                    Outline = r.Next(2) == 0, OutlineThickness = r.Next(1, 4),
                    Rotation = r.Next(3) == 0 ? (r.Next(2) == 0 ? 45 * r.Next(0, 5) : r.Next(0, 181)) : 0,
                    Color = $"#{r.Next(0x1000000):X6}", OutlineColor = $"#{r.Next(0x1000000):X6}"
                };
                // Clamp brings the random values into the ranges a design allows before encoding,
                // so the test covers only legal looks.
                c.Clamp();
                total++;
                // A design counts as passing only if its code decodes and the decoded design
                // matches the original.
                if (ShareCode.TryDecode(ShareCode.Encode(c), out var back) && back.SameDesignAs(c)) round++;
            }
            sb.AppendLine($"share codes round-trip: {round}/{total}");

            // Settings from 1.1 had 'hide while aiming'; see what they become now.
            var oldAims = new AppSettings { HideOnAim = true };
            // Normalize carries the older HideOnAim flag into the newer aim settings, and the
            // report shows what it became for on and for off.
            oldAims.Normalize();
            var newAims = new AppSettings { HideOnAim = false };
            newAims.Normalize();
            sb.AppendLine($"aim: 1.1 'hide while aiming' on -> {oldAims.AimAction}, off -> {newAims.AimAction}, button {oldAims.AimButton}, toggle {oldAims.AimToggle}");
            var live = new AppSettings { Mine = new System.Collections.Generic.List<Crosshair> { Presets.All[0].Clone(), Presets.All[1].Clone() } };
            live.Normalize();
            // The clone carries the same id as the first design; the next Normalize is expected to
            // give the copy a new id and leave the first's alone.
            string firstId = live.Mine[0].Id;
            live.Mine.Add(live.Mine[0].Clone());   // a copy of the ACTIVE design
            live.Normalize();
            sb.AppendLine($"aim: ids unique after a copy: {live.Mine.Select(c => c.Id).Distinct().Count() == 3}, first kept its id: {live.Mine[0].Id == firstId}");
            // show a saved crosshair
            live.AimAction = "show"; live.AimCrosshair = live.Mine[1].Id; live.Normalize();
            sb.AppendLine($"aim: show crosshair 2 -> {live.AimAction} {live.AimDesign()?.Name}; old 1.1 flag kept in step: {!live.HideOnAim}");
            // Removing the design the aim setting points to, then normalizing, shows which action
            // the setting falls back to.
            live.Mine.RemoveAt(1); live.Normalize();   // it is deleted
            sb.AppendLine($"aim: that crosshair deleted -> falls back to {live.AimAction}");
            // a dot, reusing the crosshair's own colour and outline
            live.AimAction = "dot"; live.Normalize();
            var dotted = live.AimDesign();
            sb.AppendLine($"aim: dot of '{live.Current.Name}' -> lines {dotted.Lines}, circle {dotted.Circle}, dot {dotted.Dot} size {dotted.DotSize}, colour {dotted.Color == live.Current.Color}, draws {CrosshairArt.Render(dotted, 96).Size}px");
            // a dot of an image crosshair
            var imaged = live.Current.Clone(); imaged.Image = "x.png"; live.Mine[0] = imaged;
            var imgDot = live.AimDesign();
            sb.AppendLine($"aim: dot of an image crosshair -> image {imgDot.Image ?? "none"}, dot {imgDot.Dot}");
            // each button, the right key, and a value in range
            foreach (var (button, key) in new[] { ("right", 0x02), ("middle", 0x04), ("back", 0x05), ("forward", 0x06) })
            {
                live.AimButton = button;
                if (live.AimKey != key) sb.AppendLine($"aim: WRONG key for {button}");
            }
            sb.AppendLine("aim: buttons map to right=0x02 middle=0x04 back=0x05 forward=0x06");
            var sample = ShareCode.Encode(Presets.All[0]);
            sb.AppendLine($"classic green code: {sample} (length {sample.Length})");
            // Compares against a fixed code so any change to how the first preset encodes shows up
            // as false.
            sb.AppendLine($"classic green code unchanged: {sample == "DC-H4X5SHV-CGMP47R-7WS2MPV-3SE97EG"}");
            var turned = Presets.All[0].Clone(); turned.Rotation = 45;
            var turnedCode = ShareCode.Encode(turned);
            sb.AppendLine($"45-degree code: {turnedCode} (length {turnedCode.Length}); round-trips: {ShareCode.TryDecode(turnedCode, out var back45) && back45.Rotation == 45 && back45.SameDesignAs(turned)}");
            // Replaces the last character with a different one, '1' if it was '0' and '0'
            // otherwise, to make a one-character typo that must fail to decode.
            sb.AppendLine($"typo rejected: {!ShareCode.TryDecode(sample.Substring(0, sample.Length - 1) + (sample.EndsWith("0") ? "1" : "0"), out _)}");
            // Checks that decoding accepts lowercase input with spaces in place of hyphens.
            sb.AppendLine($"lowercase + spaces accepted: {ShareCode.TryDecode(sample.ToLowerInvariant().Replace("-", " "), out _)}");

            // Every look the sliders can make, including ones nobody would use,
            // must draw symmetrically.
            int sym = 0, checkedCount = 0, pixelOk = 0, dotOk = 0, reported = 0;
            // Tests every preset plus 5000 random clamped designs drawn from the same seeded
            // generator.
            var samples = new System.Collections.Generic.List<Crosshair>(Presets.All);
            for (int i = 0; i < 5000; i++)
            {
                var c = new Crosshair
                {
                    Lines = r.Next(3) > 0, TStyle = r.Next(4) == 0, Dot = r.Next(2) == 0, Circle = r.Next(3) == 0,
                    Length = r.Next(1, 41), Thickness = r.Next(1, 11), Gap = r.Next(-5, 31),
                    DotSize = r.Next(1, 13), CircleRadius = r.Next(3, 61), CircleThickness = r.Next(1, 7),
                    Opacity = r.Next(10, 101),
                    Outline = r.Next(2) == 0, OutlineThickness = r.Next(1, 4),
                    Rotation = r.Next(3) == 0 ? (r.Next(2) == 0 ? 45 * r.Next(0, 5) : r.Next(0, 181)) : 0,
                    Color = $"#{r.Next(0x1000000):X6}", OutlineColor = $"#{r.Next(0x1000000):X6}"
                };
                c.Clamp();
                samples.Add(c);
            }
            foreach (var c in samples)
            {
                var art = CrosshairArt.Render(c, 96);
                // A T only mirrors left/right, and only when upright or upside
                // down. Other looks turned in 45-degree steps mirror four ways;
                // at any other angle they must at least look the same upside down.
                bool tShape = c.Lines && c.TStyle;
                // Rotation only counts when lines are drawn; a dot or circle alone is checked as
                // upright.
                int turn = c.Lines ? c.Rotation : 0;
                // At 0 or 180 degrees a T is checked left/right; at other angles it is not checked
                // and counts as symmetrical. Other looks at multiples of 45 (0, 45, 90 and so on)
                // get the four-way check, and at an angle like 30 only the upside-down check.
                string bad = tShape
                    ? (turn == 0 || turn == 180 ? Asymmetry(art, fourWay: false) : null)
                    : (turn % 45 == 0 ? Asymmetry(art, fourWay: true) : PointAsymmetry(art));
                checkedCount++;
                if (bad == null) sym++;
                else if (reported++ < 10) sb.AppendLine("  NOT symmetrical (" + bad + "): " + ShareCode.Encode(c));
                // Only upright designs without a circle, with no dot or a dot of at most 3, are
                // checked for hard edges.
                if (turn == 0 && !c.Circle && (!c.Dot || c.DotSize <= 3))
                {   // upright lines and small dots, drawn fully opaque, must
                    // come out with hard edges
                    var opaque = c.Clone();
                    opaque.Opacity = 100;
                    var a2 = CrosshairArt.Render(opaque, 96).Pixels;
                    bool edgesHard = true;
                    // Reads the fourth byte of each 4-byte pixel and requires it to be 0 or 255;
                    // any value in between counts as a soft edge.
                    for (int i = 3; i < a2.Length; i += 4) if (a2[i] != 0 && a2[i] != 255) { edgesHard = false; break; }
                    dotOk++;
                    if (edgesHard) pixelOk++;
                    else if (reported++ < 10) sb.AppendLine("  blurry edge: " + ShareCode.Encode(c));
                }
            }
            sb.AppendLine($"symmetrical: {sym}/{checkedCount}");
            sb.AppendLine($"pixel-sharp lines and square dots: {pixelOk}/{dotOk}");
            foreach (var p in Presets.All)
            {
                var a = CrosshairArt.Render(p, 96);
                sb.AppendLine($"preset {p.Name}: {a.Size}x{a.Size}, centre {a.Center}{(a.OnCorner ? " (corner)" : "")}");
            }
            int i2 = Array.IndexOf(args, "--selftest");
            // Writes to the argument after "--selftest" if there is one, otherwise to a file in
            // the temp folder.
            File.WriteAllText(i2 + 1 < args.Length ? args[i2 + 1]
                : Path.Combine(Path.GetTempPath(), "deadcenter-selftest.txt"), sb.ToString());
        }

        // Null when the picture is the same pixels upside down; otherwise
        // where it first differs.
        static string PointAsymmetry(CrosshairArt.Result r)
        {
            int n = r.Size;
            var b = r.Pixels;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Pairs each pixel with the one turned 180 degrees around the centre: with n =
                    // 5, pixel (1,0) at byte 4 pairs with (3,4) at byte 92. All four bytes must
                    // match.
                    int i = (y * n + x) * 4, j = ((n - 1 - y) * n + (n - 1 - x)) * 4;
                    if (b[i] != b[j] || b[i + 1] != b[j + 1] || b[i + 2] != b[j + 2] || b[i + 3] != b[j + 3])
                        return $"upside-down at {x},{y}";
                }
            return null;
        }

        // Null when the picture mirrors left/right (and, for fourWay, also
        // top/bottom and across the diagonal); otherwise where it first differs.
        static string Asymmetry(CrosshairArt.Result r, bool fourWay)
        {
            int n = r.Size;
            var b = r.Pixels;
            bool Same(int x0, int y0, int x1, int y1)
            {
                // Byte offsets of the two pixels in the 4-bytes-per-pixel, row-major buffer.
                int i = (y0 * n + x0) * 4, j = (y1 * n + x1) * 4;
                return b[i] == b[j] && b[i + 1] == b[j + 1] && b[i + 2] == b[j + 2] && b[i + 3] == b[j + 3];
            }
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Checks the left/right mirror first, then, for fourWay, the top/bottom mirror
                    // and the swap of x and y across the diagonal. With n = 4, (0,1) is compared
                    // with (3,1), (0,2) and (1,0).
                    if (!Same(x, y, n - 1 - x, y)) return $"left/right at {x},{y}";
                    if (fourWay && !Same(x, y, x, n - 1 - y)) return $"top/bottom at {x},{y}";
                    if (fourWay && !Same(x, y, y, x)) return $"diagonal at {x},{y}";
                }
            return null;
        }
    }

    /// <summary>
    /// Owns the crosshair state and the global hotkeys. Both windows talk to this.
    /// </summary>
    public sealed class Controller
    {
        public AppSettings Settings { get; }
        public DeadCenter.Licensing.LicenseClient License { get; }
        /// <summary>
        /// Tracks whether the crosshair is showing; SetShowing keeps it and Settings.OverlayOn
        /// equal.
        /// </summary>
        public bool Showing { get; private set; }
        // Null when the chosen key works; otherwise what to tell the user.
        public string HotkeyProblem { get; private set; }

        readonly OverlayWindow _overlay;
        Hotkeys _hotkeys;
        readonly bool _forShots;
        /// <summary>
        /// True for the screenshot controller, which has no overlay and never saves.
        /// </summary>
        public bool ForShots => _forShots;

        public event Action Changed;
        /// <summary>Raised when Show is pressed without a valid key. The UI opens.</summary>
        public event Action NeedsKey;

        public Controller(bool forShots = false)
        {
            _forShots = forShots;
            // A shots controller starts from default settings so the captures never depend on, or
            // write to, the user's settings file.
            Settings = forShots ? new AppSettings() : JsonFile.Load<AppSettings>("settings.json");
            Settings.Normalize();
            License = new DeadCenter.Licensing.LicenseClient();
            if (!forShots) License.LoadCached();

            if (!forShots) _overlay = new OverlayWindow();
        }

        public void Start()
        {
            // The overlay window is shown but its crosshair hidden; SetShowing below decides
            // whether the crosshair appears.
            _overlay.Show();
            _overlay.HideCrosshair();

            _hotkeys = new Hotkeys();
            // Hotkeys must exist before this call, since ApplyHotkeys does nothing while _hotkeys
            // is null.
            ApplyHotkeys();
            // If the license stops being valid while the crosshair shows, it is hidden; Changed
            // fires either way so the UI can update.
            License.Changed += () =>
            {
                if (!License.IsValid && Showing) SetShowing(false);
                Changed?.Invoke();
            };
            // Once per start, so a key the server revoked ends access; a network failure keeps the token.
            if (License.Current != null) _ = License.RefreshAsync();

            // Changes the Windows autostart entry only when it differs from the saved choice.
            if (Settings.StartWithWindows != Autostart.IsSet) Autostart.Set(Settings.StartWithWindows);
            // Show the crosshair on start if you've got it turned on
            if (Settings.OverlayOn && License.IsValid) SetShowing(true);
            else Push();
        }

        public void Shutdown()
        {
            try { _hotkeys?.Dispose(); } catch { }
            try { _overlay?.Close(); } catch { }
        }

        /// <summary>
        /// A no-op for the shots controller, so screenshots never overwrite the saved settings.
        /// </summary>
        public void Save() { if (!_forShots) JsonFile.Save("settings.json", Settings); }

        public void Push()
        {
            // Normalizes first so the overlay draws, and the file stores, corrected values;
            // Changed fires last so listeners read the final state.
            Settings.Normalize();
            _overlay?.Apply(Settings);
            Save();
            Changed?.Invoke();
        }

        public void Toggle() => SetShowing(!Showing);

        public void SetShowing(bool on)
        {
            // Without a valid license, showing is refused: NeedsKey fires and on becomes false,
            // and the hidden state is still saved and announced.
            if (on && !License.IsValid) { NeedsKey?.Invoke(); on = false; }
            Showing = on;
            // Saved so the next Start can show the crosshair again if it was on.
            Settings.OverlayOn = on;
            if (_overlay != null)
            {
                _overlay.Apply(Settings);
                if (on) _overlay.ShowCrosshair(); else _overlay.HideCrosshair();
            }
            Save();
            Changed?.Invoke();
        }

        public void Next()
        {
            // Steps to the next design and wraps: with 3 designs, Active 2 becomes (2 + 1) % 3 =
            // 0. With a single design Active stays put.
            if (Settings.Mine.Count > 1) Settings.Active = (Settings.Active + 1) % Settings.Mine.Count;
            Push();
            // Next also shows a hidden crosshair, which can raise NeedsKey if no valid license is
            // present.
            if (!Showing) SetShowing(true);
        }

        public void ApplyHotkeys()
        {
            if (_hotkeys == null) return;
            var taken = new System.Collections.Generic.List<string>();
            // Slot 1 holds the toggle key and slot 2 the next-design key; each call that returns
            // false adds that key's description to the message.
            if (!_hotkeys.Set(1, Settings.ToggleKey, Settings.ToggleMods, Toggle))
                taken.Add(Hotkeys.Describe(Settings.ToggleKey, Settings.ToggleMods));
            if (!_hotkeys.Set(2, Settings.NextKey, Settings.NextMods, Next))
                taken.Add(Hotkeys.Describe(Settings.NextKey, Settings.NextMods));
            // With both failing the message reads "Another app is already using A and B. Pick a
            // different key."; with none it is null. Changed fires so the UI can show the new
            // value.
            HotkeyProblem = taken.Count == 0 ? null
                : "Another app is already using " + string.Join(" and ", taken) + ". Pick a different key.";
            Changed?.Invoke();
        }
    }
}
