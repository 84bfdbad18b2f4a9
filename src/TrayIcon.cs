using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DeadCenter.Core;

namespace DeadCenter
{
    /// <summary>
    /// The tray icon and its menu.
    ///
    /// WPF's own ContextMenu is unsatisfying: it activates a window to show, which is
    /// why tray menus usually arrive with their first item already highlighted, and it
    /// paints in the system's menu colours. Windows Forms' NotifyIcon shows its menu
    /// without taking activation, and its dark look comes from DarkColors below.
    /// </summary>
    public sealed class TrayIcon : IDisposable
    {
        readonly NotifyIcon _icon;
        readonly ToolStripMenuItem _toggleItem;

        public event Action OpenRequested, ToggleRequested, NextRequested, QuitRequested;

        public TrayIcon()
        {
            // The menu background matches ToolStripDropDownBackground in DarkColors. Keep the two
            // in step.
            var menu = new ContextMenuStrip
            {
                Renderer = new ToolStripProfessionalRenderer(new DarkColors()),
                ShowImageMargin = false,
                BackColor = Color.FromArgb(30, 20, 26),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f),
            };

            // Bold marks the same action that a left click on the icon performs.
            var open = new ToolStripMenuItem("Open DeadCenter", null, (_, __) => OpenRequested?.Invoke())
                { Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            menu.Items.Add(open);

            _toggleItem = new ToolStripMenuItem("Show crosshair", null, (_, __) => ToggleRequested?.Invoke());
            menu.Items.Add(_toggleItem);
            menu.Items.Add(new ToolStripMenuItem("Next crosshair", null, (_, __) => NextRequested?.Invoke()));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Quit DeadCenter", null, (_, __) => QuitRequested?.Invoke()));

            // Items default to the system's highlight-on-hover and can pick up
            // the OS theme's text colour; force ours so nothing turns dark on dark.
            foreach (ToolStripItem i in menu.Items)
            {
                // Set per item so every entry uses white text and the same padding.
                i.ForeColor = Color.White;
                i.Padding = new Padding(6, 4, 6, 4);
            }

            // Visible = true puts the icon in the tray as soon as this is constructed.
            _icon = new NotifyIcon
            {
                Icon = LoadIcon(),
                Text = "DeadCenter",
                Visible = true,
                ContextMenuStrip = menu,
            };

            // Left click opens the app. Right click shows the menu (default behaviour).
            _icon.MouseClick += (_, e) =>
            {
                // The right button is left to NotifyIcon, which opens ContextMenuStrip by itself.
                if (e.Button == MouseButtons.Left) OpenRequested?.Invoke();
            };
        }

        public void SetStatus(bool showing, string crosshair)
        {
            // NotifyIcon.Text is limited to 63 characters.
            string t = "DeadCenter · " + (showing ? crosshair : "crosshair hidden");
            // A long crosshair name is cut to 63 characters. Assigning more makes NotifyIcon throw
            // an ArgumentException.
            _icon.Text = t.Length > 63 ? t.Substring(0, 63) : t;
            // The label names the action the item will take next.
            _toggleItem.Text = showing ? "Hide crosshair" : "Show crosshair";
        }

        /// <summary>One-time nudge when the window is first closed, so quitting is discoverable.</summary>
        public void ShowHint(string keys)
        {
            // The timeout is given in milliseconds.
            _icon.ShowBalloonTip(4000, "DeadCenter is still running",
                $"Your crosshair keeps working from here ({keys}). Right-click this icon to quit.", ToolTipIcon.None);
        }

        static Icon LoadIcon()
        {
            // Any failure reading the embedded icon falls back to the stock application icon, so
            // the tray slot is never empty.
            try
            {
                var res = System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/Assets/DeadCenter.ico"));
                // GetResourceStream can return null, which also leads to the fallback.
                if (res != null)
                    using (res.Stream)
                        // SmallIconSize is what the shell expects for a tray slot.
                        return new Icon(res.Stream, SystemInformation.SmallIconSize);
            }
            catch { }
            return SystemIcons.Application;
        }

        public void Dispose()
        {
            // Hiding before disposing takes the icon out of the tray at once.
            _icon.Visible = false;
            _icon.Dispose();
        }

        /// <summary>
        /// Image-margin colours match the background even though ShowImageMargin is off.
        /// </summary>
        sealed class DarkColors : ProfessionalColorTable
        {
            public override Color MenuItemSelected => Color.FromArgb(70, 40, 48);
            public override Color MenuItemBorder => Color.FromArgb(110, 60, 70);
            public override Color MenuBorder => Color.FromArgb(70, 50, 58);
            public override Color ToolStripDropDownBackground => Color.FromArgb(30, 20, 26);
            public override Color ImageMarginGradientBegin => Color.FromArgb(30, 20, 26);
            public override Color ImageMarginGradientMiddle => Color.FromArgb(30, 20, 26);
            public override Color ImageMarginGradientEnd => Color.FromArgb(30, 20, 26);
            public override Color SeparatorDark => Color.FromArgb(70, 50, 58);
            public override Color SeparatorLight => Color.FromArgb(70, 50, 58);
        }
    }
}
