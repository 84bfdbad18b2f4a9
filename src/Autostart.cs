using System;
using DeadCenter.Core;
using Microsoft.Win32;

namespace DeadCenter
{
    /// <summary>
    /// Start with Windows: the current user's Run entry, which starts this exe with --autostart.
    /// </summary>
    public static class Autostart
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "DeadCenter";

        public static bool IsSet
        {
            get { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k?.GetValue(Name) != null; }
        }

        public static void Set(bool on)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                    if (on) k.SetValue(Name, "\"" + System.Reflection.Assembly.GetEntryAssembly().Location + "\" --autostart");
                    else k.DeleteValue(Name, false);
            }
            catch (Exception ex) { Log.Error("Autostart", ex); }
        }
    }
}
