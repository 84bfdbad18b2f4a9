/*
 * Builds the settings window in code: three pages of controls, each tied to the app's settings by
 * a getter and setter pair rather than by data binding. Each control adds a load action to _loads
 * that copies its value out of the settings, and hooks its change event to Edit, which applies the
 * new value and calls App.Ctl.Push. Load runs all load actions at start and whenever
 * App.Ctl.Changed fires. While it runs, _loading is set, so the change events its own writes raise
 * don't feed back into Edit. Closing the window hides it unless ForceClose asked for a real close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DeadCenter.Core;
using DeadCenter.Licensing;

namespace DeadCenter
{
    /// <summary>
    /// The main window: one page at a time, picked by the buttons along the top. Closing it only
    /// hides it; the app lives on in the tray.
    /// </summary>
    public sealed class MainWindow : Window
    {
        /// <summary>
        /// Built once in the constructor and kept, so each page keeps its controls and their state;
        /// SelectPage only swaps which one _page shows, and an unknown name throws
        /// KeyNotFoundException.
        /// </summary>
        readonly Dictionary<string, FrameworkElement> _pages;
        readonly ContentControl _page = new ContentControl();
        /// <summary>
        /// Set only by ForceClose; while it is false the Closing handler cancels every close and
        /// hides the window instead.
        /// </summary>
        bool _forceClose;
        // Each puts one control's value from the settings; _loading keeps their change events quiet meanwhile.
        readonly List<Action> _loads = new List<Action>();
        /// <summary>
        /// True only while Load runs. Setting a slider's value or a list's SelectedIndex raises the
        /// same events a user's change does, and Edit drops them while this is set.
        /// </summary>
        bool _loading;

        /// <summary>
        /// Both are read through App.Ctl on every use, so each delegate acts on the design that is
        /// active when it runs, not the one active when the page was built.
        /// </summary>
        static AppSettings S => App.Ctl.Settings;
        static Crosshair C => App.Ctl.Settings.Current;

        public event Action HiddenToTray;

        public MainWindow()
        {
            Title = "DeadCenter";
            Width = 560;
            Height = 680;
            Background = new SolidColorBrush(Color.FromRgb(30, 20, 26));
            Foreground = Brushes.White;
            // CheckBoxes take their text colour from the system theme; white keeps it readable on the dark.
            Resources[typeof(CheckBox)] = new Style(typeof(CheckBox)) { Setters = { new Setter(ForegroundProperty, Brushes.White) } };

            // Building the pages registers their load actions in _loads, which is why Load below
            // can only run after this.
            _pages = new Dictionary<string, FrameworkElement>
            {
                ["design"] = DesignPage(),
                ["settings"] = SettingsPage(),
                ["key"] = KeyPage(),
            };
            var nav = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 12, 12, 0) };
            // Each pair is a page key for SelectPage and the text on its button.
            foreach (var (page, label) in new[] { ("design", "Crosshairs"), ("settings", "Settings"), ("key", "License key") })
                nav.Children.Add(Button(label, () => SelectPage(page)));
            var root = new DockPanel();
            DockPanel.SetDock(nav, Dock.Top);
            root.Children.Add(nav);
            root.Children.Add(new ScrollViewer { Content = _page, Padding = new Thickness(12), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
            SelectPage("design");
            // All three pages exist by now, so every load action is in _loads and the controls
            // show the settings from the start.
            Load();
            App.Ctl.Changed += Load;
            // Unhooked on Closed so the controller stops refreshing controls of a window that is
            // gone.
            Closed += (_, __) => App.Ctl.Changed -= Load;

            // The window handle exists only from SourceInitialized on, so the backdrop is set up
            // here and not in the constructor.
            SourceInitialized += (_, __) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                // When TryEnableAcrylic returns false, the dark brush set in the constructor
                // stays.
                if (Dwm.TryEnableAcrylic(hwnd))
                {   // the backdrop shows only where neither WPF nor the window paints
                    Background = Brushes.Transparent;
                    HwndSource.FromHwnd(hwnd).CompositionTarget.BackgroundColor = Colors.Transparent;
                }
            };
            Closing += (_, e) =>
            {
                if (_forceClose) return;
                e.Cancel = true;
                Hide();
                HiddenToTray?.Invoke();
            };
        }

        public void ShowFromTray()
        {
            Show();
            // Show alone leaves a minimised window minimised; restoring it before Activate brings
            // it up in front.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>"design", "settings" or "key".</summary>
        public void SelectPage(string page) => _page.Content = _pages[page];

        public void ForceClose()
        {
            _forceClose = true;
            Close();
        }

        void Load()
        {
            _loading = true;
            try { foreach (var load in _loads) load(); }
            finally { _loading = false; }
        }

        /// <summary>Applies a change made in a control: normalise, overlay, save, Changed; then `after`.</summary>
        void Edit(Action change, Action after = null)
        {
            // Changes raised by Load's own writes stop here, so they are neither pushed nor
            // followed by after.
            if (_loading) return;
            change();
            App.Ctl.Push();
            // Runs only after Push, so it sees the settings as Push left them.
            after?.Invoke();
        }

        FrameworkElement DesignPage()
        {
            var p = new StackPanel();
            Header(p, "Your crosshairs");
            // The user's designs by name; picking one sets S.Active to its index.
            p.Children.Add(Choice(new ListBox { Height = 120 }, () => S.Mine.Select(c => c.Name), () => S.Active, i => S.Active = i));

            var presets = new ComboBox { ItemsSource = Presets.All.Select(c => c.Name).ToList(), SelectedIndex = 0, Width = 160 };
            // Add appends a clone of the chosen preset and makes it active: with three designs the
            // new one is index 3. Delete removes the active design and selects the one before it,
            // so deleting index 2 selects 1, and deleting index 0 stays on 0.
            Row(p, presets,
                Button("Add", () => Edit(() => { S.Mine.Add(Presets.All[presets.SelectedIndex].Clone()); S.Active = S.Mine.Count - 1; })),
                Button("Delete selected", () => Edit(() => { S.Mine.RemoveAt(S.Active); S.Active = Math.Max(0, S.Active - 1); })));

            Header(p, "Preview");
            var preview = new Image { Stretch = Stretch.None, SnapsToDevicePixels = true, Margin = new Thickness(0, 8, 0, 8) };
            // Stretch.None and nearest-neighbour scaling keep the bitmap's pixels hard-edged
            // instead of smoothing them.
            RenderOptions.SetBitmapScalingMode(preview, BitmapScalingMode.NearestNeighbor);
            // Drawn at the screen's own density, as the overlay draws it.
            _loads.Add(() => preview.Source = CrosshairArt.Render(C, VisualTreeHelper.GetDpi(this).PixelsPerInchX).Image);
            p.Children.Add(new Border { Child = preview, Background = Brushes.DimGray, Height = 140, HorizontalAlignment = HorizontalAlignment.Left, Width = 140 });

            Header(p, "Design");
            Text(p, "Name", () => C.Name, v => C.Name = v);
            Check(p, "Lines", () => C.Lines, v => C.Lines = v);
            Check(p, "T shape (no top line)", () => C.TStyle, v => C.TStyle = v);
            Check(p, "Dot", () => C.Dot, v => C.Dot = v);
            Check(p, "Circle", () => C.Circle, v => C.Circle = v);
            // Each slider's two numbers are its range in whole steps; Gap alone reaches below
            // zero, down to -5.
            Slider(p, "Length", 1, 40, () => C.Length, v => C.Length = v);
            Slider(p, "Thickness", 1, 10, () => C.Thickness, v => C.Thickness = v);
            Slider(p, "Gap", -5, 30, () => C.Gap, v => C.Gap = v);
            Slider(p, "Dot size", 1, 12, () => C.DotSize, v => C.DotSize = v);
            Slider(p, "Circle radius", 3, 60, () => C.CircleRadius, v => C.CircleRadius = v);
            Slider(p, "Circle thickness", 1, 6, () => C.CircleThickness, v => C.CircleThickness = v);
            Text(p, "Colour (#RRGGBB)", () => C.Color, v => C.Color = v);
            Slider(p, "Opacity %", 10, 100, () => C.Opacity, v => C.Opacity = v);
            Check(p, "Outline", () => C.Outline, v => C.Outline = v);
            Slider(p, "Outline thickness", 1, 3, () => C.OutlineThickness, v => C.OutlineThickness = v);
            Text(p, "Outline colour", () => C.OutlineColor, v => C.OutlineColor = v);
            Slider(p, "Rotation", 0, 180, () => C.Rotation, v => C.Rotation = v);

            Header(p, "Image crosshair");
            var image = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            // A design with no image shows "none".
            _loads.Add(() => image.Text = C.Image ?? "none");
            Row(p, Button("Pick a PNG…", PickImage), Button("Clear", () => Edit(() => C.Image = null)), image);
            Slider(p, "Image scale %", 25, 200, () => C.ImageScale, v => C.ImageScale = v);

            Header(p, "Share code");
            var code = new TextBox { IsReadOnly = true, Width = 300 };
            // Encoded again on every Load, so the code follows the active design as it is edited
            // or another is selected.
            _loads.Add(() => code.Text = ShareCode.Encode(C));
            Row(p, code, Button("Copy", () => Clipboard.SetText(code.Text)));
            var paste = new TextBox { Width = 300 };
            var pasted = new TextBlock();
            Row(p, paste, Button("Add from code", () =>
            {
                // A code that doesn't decode leaves the box as typed, shows the message and adds
                // nothing; a good one clears the message and the box, then is added and made
                // active, as Add does with a preset.
                if (!ShareCode.TryDecode(paste.Text, out var shared)) { pasted.Text = "That isn't a crosshair code."; return; }
                pasted.Text = "";
                paste.Text = "";
                Edit(() => { S.Mine.Add(shared); S.Active = S.Mine.Count - 1; });
            }));
            p.Children.Add(pasted);
            return p;
        }

        FrameworkElement SettingsPage()
        {
            var p = new StackPanel();
            Header(p, "Hotkeys");
            HotkeyRow(p, "Show / hide", () => S.ToggleKey, v => S.ToggleKey = v, () => S.ToggleMods, v => S.ToggleMods = v);
            HotkeyRow(p, "Next crosshair", () => S.NextKey, v => S.NextKey = v, () => S.NextMods, v => S.NextMods = v);
            var problem = new TextBlock { Foreground = Brushes.Orange, TextWrapping = TextWrapping.Wrap };
            // Empty when the controller reports no hotkey problem.
            _loads.Add(() => problem.Text = App.Ctl.HotkeyProblem ?? "");
            p.Children.Add(problem);

            Header(p, "Position");
            // 0 is the primary monitor; the others go by their 1-based number, as Displays.Find reads it.
            var monitors = new List<string> { "Primary monitor" };
            // Each number is monitors.Count before the add: with two displays they become "Monitor
            // 1" and "Monitor 2" at indexes 1 and 2. The displays are read once, when the page is
            // built.
            foreach (var m in Displays.All()) monitors.Add($"Monitor {monitors.Count} ({m.Bounds.Width}×{m.Bounds.Height}{(m.Primary ? ", primary" : "")})");
            p.Children.Add(Line("Monitor", Choice(new ComboBox(), () => monitors, () => S.Monitor, i => S.Monitor = i), null));
            Slider(p, "Offset X", -200, 200, () => S.OffsetX, v => S.OffsetX = v);
            Slider(p, "Offset Y", -200, 200, () => S.OffsetY, v => S.OffsetY = v);

            Header(p, "While aiming");
            // actions and said share indexes: said[i] is the text shown for actions[i]. An
            // AimAction not in actions gives IndexOf -1, which leaves the box with nothing
            // selected.
            var actions = new[] { "hide", "none", "dot", "show" };
            var said = new[] { "hides", "stays as it is", "shrinks to its dot", "switches to another crosshair" };
            p.Children.Add(Line("The crosshair", Choice(new ComboBox(), () => said, () => Array.IndexOf(actions, S.AimAction), i =>
            {
                // Normalize turns a "show" without one of the user's crosshairs into "hide", so one is picked first.
                if (actions[i] == "show" && !S.Mine.Any(c => c.Id == S.AimCrosshair)) S.AimCrosshair = (S.Mine.FirstOrDefault(c => c != S.Current) ?? S.Current).Id;
                S.AimAction = actions[i];
            }), null));
            var buttons = new[] { "right", "middle", "back", "forward" };
            // Each label is AimButtonName of a throwaway AppSettings, so the list uses the same
            // words the settings give for a button; buttons and words share indexes.
            var words = buttons.Select(b => new AppSettings { AimButton = b }.AimButtonName).ToList();
            p.Children.Add(Line("Aim button", Choice(new ComboBox(), () => words, () => Array.IndexOf(buttons, S.AimButton), i => S.AimButton = buttons[i]), null));
            Check(p, "Click on, click off (instead of holding)", () => S.AimToggle, v => S.AimToggle = v);
            // FindIndex gives -1 when AimCrosshair matches no design, leaving nothing selected. A
            // choice stores the design's Id, not its index, so it names a design rather than a
            // place in the list.
            var aimed = Choice(new ComboBox(), () => S.Mine.Select(c => c.Name), () => S.Mine.FindIndex(c => c.Id == S.AimCrosshair), i => S.AimCrosshair = S.Mine[i].Id);
            // Re-evaluated on every Load, so the box can be used only while the action is "show".
            _loads.Add(() => aimed.IsEnabled = S.AimAction == "show");
            p.Children.Add(Line("Switch to", aimed, null));

            Header(p, "Start-up");
            // One click changes both the stored setting and the Run entry; Autostart.Set logs a
            // registry error rather than throwing.
            Check(p, "Start with Windows", () => S.StartWithWindows, v => { S.StartWithWindows = v; Autostart.Set(v); });
            Check(p, "Start minimised to the tray", () => S.StartMinimized, v => S.StartMinimized = v);
            return p;
        }

        FrameworkElement KeyPage()
        {
            var p = new StackPanel();
            // Captured once; the load actions below ask it for its current state on each Load.
            var license = App.Ctl.License;
            Header(p, "License");
            var locked = new TextBlock { Foreground = Brushes.Orange, TextWrapping = TextWrapping.Wrap };
            _loads.Add(() => locked.Text = license.LastLockMessage ?? "");
            p.Children.Add(locked);
            var licensed = new TextBlock();
            _loads.Add(() => licensed.Text = license.IsValid ? license.Current.PlanText + " license, key " + license.Current.MaskedKey : "");
            p.Children.Add(licensed);

            // Without a valid license: the key box, and where to buy one.
            var entry = new StackPanel();
            // The key box and buy link show only while there is no valid license.
            _loads.Add(() => entry.Visibility = license.IsValid ? Visibility.Collapsed : Visibility.Visible);
            entry.Children.Add(new TextBlock { Text = "Paste your license key to show the crosshair.", Margin = new Thickness(0, 0, 0, 6) });
            var key = new TextBox { Width = 300 };
            var result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
            // Declared before it is assigned so the click handler can refer to this same button.
            Button activate = null;
            activate = Button("Activate", async () =>
            {
                // Disabled while the request runs, so a second click can't start a second
                // activation; the finally re-enables it even when ActivateAsync throws.
                activate.IsEnabled = false;
                result.Text = "Checking…";
                try { result.Text = (await license.ActivateAsync(key.Text)).Message ?? ""; }
                finally { activate.IsEnabled = true; }
            });
            Row(entry, key, activate);
            entry.Children.Add(result);
            var buy = new Hyperlink(new Run("Buy a license key")) { NavigateUri = new Uri(AppConfig.BuyUrl), Foreground = Brushes.LightSkyBlue };
            // A Hyperlink outside a navigation host doesn't navigate by itself, so RequestNavigate
            // opens the address with Process.Start.
            buy.RequestNavigate += (_, e) => System.Diagnostics.Process.Start(e.Uri.AbsoluteUri);
            entry.Children.Add(new TextBlock(buy));
            p.Children.Add(entry);
            return p;
        }

        /// <summary>A key name as Hotkeys reads it, and its modifiers; a change registers both keys again.</summary>
        void HotkeyRow(Panel p, string label, Func<string> key, Action<string> setKey, Func<string> mods, Action<string> setMods)
        {
            // The key is trimmed and upper-cased before it is stored, so " f8 " becomes "F8";
            // ApplyHotkeys then runs as Edit's after step.
            Text(p, label, key, v => setKey(v.Trim().ToUpperInvariant()), App.Ctl.ApplyHotkeys);
            // The left margin of 140 matches Line's label width, so the boxes sit under the key
            // box.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(140, 0, 0, 4) };
            // Content shows "Ctrl" for "CTRL"; Tag keeps the upper-case word that is stored and
            // compared.
            var boxes = new[] { "CTRL", "ALT", "SHIFT", "WIN" }.Select(m => new CheckBox { Content = m.Substring(0, 1) + m.Substring(1).ToLowerInvariant(), Tag = m, Margin = new Thickness(0, 0, 12, 0) }).ToList();
            foreach (var box in boxes)
            {
                // Ticked when the stored modifiers, split on spaces, contain this box's word.
                _loads.Add(() => box.IsChecked = mods().Split(' ').Contains((string)box.Tag));
                // The value is rebuilt from all four boxes in the fixed order CTRL ALT SHIFT WIN:
                // ticking Shift and then Ctrl stores "CTRL SHIFT", the space-separated form
                // Hotkeys reads.
                box.Click += (_, __) => Edit(() => setMods(string.Join(" ", boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag))), App.Ctl.ApplyHotkeys);
                row.Children.Add(box);
            }
            p.Children.Add(row);
        }

        /// <summary>A list or drop-down of names; its items are replaced only when the names change.</summary>
        T Choice<T>(T box, Func<IEnumerable<string>> items, Func<int> get, Action<int> set) where T : Selector
        {
            _loads.Add(() =>
            {
                var names = items().ToList();
                // Load runs after every edit; ItemsSource is replaced only when the names differ,
                // so the list isn't rebuilt each time.
                if (!names.SequenceEqual(box.Items.Cast<string>())) box.ItemsSource = names;
                // Set after the items so the index refers to the current list; -1 leaves nothing
                // selected.
                box.SelectedIndex = get();
            });
            // Replacing the items or a get of -1 leaves SelectedIndex at -1, which is no choice
            // and is not pushed.
            box.SelectionChanged += (_, __) => { if (box.SelectedIndex >= 0) Edit(() => set(box.SelectedIndex)); };
            return box;
        }

        /// <summary>Copies the chosen PNG into the images folder; the design keeps only its file name.</summary>
        void PickImage()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "PNG images|*.png" };
            // A cancelled dialog changes nothing.
            if (dlg.ShowDialog(this) != true) return;
            // Only the file name is kept, and the copy overwrites a file of the same name already
            // in Paths.Images.
            string name = Path.GetFileName(dlg.FileName), dest = Path.Combine(Paths.Images, name);
            try
            {
                Directory.CreateDirectory(Paths.Images);
                // Skipped when the chosen file already is the destination, compared without regard
                // to case, because File.Copy onto the same file throws.
                if (!string.Equals(Path.GetFullPath(dlg.FileName), dest, StringComparison.OrdinalIgnoreCase)) File.Copy(dlg.FileName, dest, true);
            }
            catch (Exception ex) { Log.Error("Copy image", ex); MessageBox.Show(this, "Couldn't copy that picture: " + ex.Message, "DeadCenter"); return; }
            // Reached only after the copy succeeds; a failure has already returned with the design
            // unchanged.
            Edit(() => C.Image = name);
        }

        static void Header(Panel p, string text) =>
            p.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 14, 0, 6) });

        static void Row(Panel p, params UIElement[] items)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            foreach (var i in items) row.Children.Add(i);
            p.Children.Add(row);
        }

        static Button Button(string text, Action onClick)
        {
            var b = new Button { Content = text, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
            b.Click += (_, __) => onClick();
            return b;
        }

        void Check(Panel p, string label, Func<bool> get, Action<bool> set)
        {
            var box = new CheckBox { Content = label, Margin = new Thickness(0, 3, 0, 3) };
            _loads.Add(() => box.IsChecked = get());
            // IsChecked is a nullable bool; == true counts null as unchecked.
            box.Click += (_, __) => Edit(() => set(box.IsChecked == true));
            p.Children.Add(box);
        }

        void Slider(Panel p, string label, int min, int max, Func<int> get, Action<int> set)
        {
            // Snapping to ticks of 1 keeps the value whole, so the int cast in ValueChanged loses
            // nothing.
            var slider = new Slider { Minimum = min, Maximum = max, TickFrequency = 1, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
            var value = new TextBlock { Width = 40, TextAlignment = TextAlignment.Right };
            _loads.Add(() => { int v = get(); slider.Value = v; value.Text = v.ToString(); });
            slider.ValueChanged += (_, __) => Edit(() => set((int)slider.Value));
            p.Children.Add(Line(label, slider, value));
        }

        /// <summary>Text is taken when the box loses focus or on Enter, so half-typed values don't apply.</summary>
        void Text(Panel p, string label, Func<string> get, Action<string> set, Action after = null)
        {
            var box = new TextBox();
            _loads.Add(() => box.Text = get());
            // A text equal to the stored value is not applied, so focusing the box and leaving it
            // pushes nothing.
            box.LostFocus += (_, __) => { if (box.Text != get()) Edit(() => set(box.Text), after); };
            box.KeyDown += (_, e) => { if (e.Key == Key.Enter && box.Text != get()) Edit(() => set(box.Text), after); };
            p.Children.Add(Line(label, box, null));
        }

        static DockPanel Line(string label, FrameworkElement control, FrameworkElement after)
        {
            // The label docks left at width 140 and after docks right; control is added last, and
            // as the DockPanel's last child it fills the space between them.
            var line = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var name = new TextBlock { Text = label, Width = 140, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(name, Dock.Left);
            line.Children.Add(name);
            if (after != null) { DockPanel.SetDock(after, Dock.Right); line.Children.Add(after); }
            line.Children.Add(control);
            return line;
        }
    }
}
