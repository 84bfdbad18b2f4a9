using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Interop;

namespace DeadCenter
{
    /// <summary>
    /// The system-wide hotkeys. They are registered on a hidden window made on the UI thread, so
    /// WM_HOTKEY, and the action it runs, arrive on that thread.
    /// </summary>
    public sealed class Hotkeys : IDisposable
    {
        const int WM_HOTKEY = 0x0312;
        const int MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8, MOD_NOREPEAT = 0x4000;

        [DllImport("user32.dll")]
        static extern bool RegisterHotKey(IntPtr hwnd, int id, int mods, int vk);

        [DllImport("user32.dll")]
        static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern short VkKeyScan(char ch);

        // A hidden window (style 0) that only receives WM_HOTKEY.
        readonly HwndSource _window = new HwndSource(0, 0, 0, 0, 0, "DeadCenter hotkeys", IntPtr.Zero);
        readonly Dictionary<int, Action> _actions = new Dictionary<int, Action>();

        public Hotkeys()
        {
            _window.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                if (msg == WM_HOTKEY && _actions.TryGetValue(wParam.ToInt32(), out var a)) { handled = true; a(); }
                return IntPtr.Zero;
            });
        }

        /// <summary>
        /// Replaces whatever the id held. False when the name is no key or another app holds it;
        /// the id then holds nothing.
        /// </summary>
        public bool Set(int id, string key, string mods, Action onPress)
        {
            if (_actions.Remove(id)) UnregisterHotKey(_window.Handle, id);
            int vk = Vk(key);
            // MOD_NOREPEAT: holding the key down fires once, not once per key repeat.
            if (vk == 0 || !RegisterHotKey(_window.Handle, id, Mods(mods) | MOD_NOREPEAT, vk)) return false;
            _actions[id] = onPress;
            return true;
        }

        /// <summary>Modifiers then key, e.g. "Ctrl+Shift+F8".</summary>
        public static string Describe(string key, string mods)
        {
            var parts = new List<string>();
            int m = Mods(mods);
            if ((m & MOD_CONTROL) != 0) parts.Add("Ctrl");
            if ((m & MOD_ALT) != 0) parts.Add("Alt");
            if ((m & MOD_SHIFT) != 0) parts.Add("Shift");
            if ((m & MOD_WIN) != 0) parts.Add("Win");
            parts.Add(key);
            return string.Join("+", parts);
        }

        static int Mods(string mods)
        {
            var words = (mods ?? "").ToUpperInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return (words.Contains("CTRL") ? MOD_CONTROL : 0) | (words.Contains("ALT") ? MOD_ALT : 0)
                 | (words.Contains("SHIFT") ? MOD_SHIFT : 0) | (words.Contains("WIN") ? MOD_WIN : 0);
        }

        /// <summary>
        /// One character goes through the keyboard layout ("`" is VK_OEM_3 on a US layout); a
        /// longer name is a Keys name such as "F8" or "SPACE". 0 when it is no key.
        /// </summary>
        static int Vk(string key)
        {
            if (string.IsNullOrEmpty(key)) return 0;
            if (key.Length == 1) { short s = VkKeyScan(key[0]); return s == -1 ? 0 : s & 0xFF; }
            // Digits would parse as enum values, and modifier flags lie above 0xFF.
            return !char.IsDigit(key[0]) && Enum.TryParse(key, true, out Keys k) && (int)k > 0 && (int)k <= 0xFF ? (int)k : 0;
        }

        public void Dispose()
        {
            foreach (int id in _actions.Keys) UnregisterHotKey(_window.Handle, id);
            _actions.Clear();
            _window.Dispose();
        }
    }
}
