using System;
using System.IO;

namespace DeadCenter.Tests
{
    /// <summary>
    /// Points the app's settings folder (Paths.Folder, from ApplicationData, which Mono takes
    /// from XDG_CONFIG_HOME) at a fresh temp folder before anything reads it.
    /// </summary>
    static class Sandbox
    {
        static Sandbox()
        {
            string dir = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        public static void Use() { }
    }
}
