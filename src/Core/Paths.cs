/*
 * Builds the per-user application-data folder path and its images subfolder path; neither
 * directory is created here.
 */
using System;
using System.IO;

namespace DeadCenter.Core
{
    public static class Paths
    {
        public static readonly string Folder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeadCenter");
        public static string Images => Path.Combine(Folder, "images");
    }
}
