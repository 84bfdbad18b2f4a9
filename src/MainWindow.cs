using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace DeadCenter
{
    /// <summary>
    /// The main window: one page at a time, picked by the buttons along the top. Closing it only
    /// hides it; the app lives on in the tray.
    /// </summary>
    public sealed class MainWindow : Window
    {
        readonly Dictionary<string, FrameworkElement> _pages;
        readonly ContentControl _page = new ContentControl();
        bool _forceClose;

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

            _pages = new Dictionary<string, FrameworkElement>
            {
                ["design"] = new StackPanel(),
                ["settings"] = new StackPanel(),
                ["key"] = new StackPanel(),
            };
            var nav = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 12, 12, 0) };
            foreach (var (page, label) in new[] { ("design", "Crosshairs"), ("settings", "Settings"), ("key", "License key") })
            {
                var b = new Button { Content = label, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
                b.Click += (_, __) => SelectPage(page);
                nav.Children.Add(b);
            }
            var root = new DockPanel();
            DockPanel.SetDock(nav, Dock.Top);
            root.Children.Add(nav);
            root.Children.Add(new ScrollViewer { Content = _page, Padding = new Thickness(12), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
            SelectPage("design");

            SourceInitialized += (_, __) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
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
    }
}
