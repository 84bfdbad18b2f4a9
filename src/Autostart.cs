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

        /// <summary>True only when the entry starts this exe, so one left by a moved copy is written again.</summary>
        public static bool IsSet
        {
            get { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k?.GetValue(Name) as string == Command; }
        }

        static string Command => "\"" + System.Reflection.Assembly.GetEntryAssembly().Location + "\" --autostart";

        public static void Set(bool on)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                    if (on) k.SetValue(Name, Command);
                    else k.DeleteValue(Name, false);
            }
            catch (Exception ex) { Log.Error("Autostart", ex); }
        }
    }
}
