using System;
using System.IO;

namespace ZensaVo
{
    /// <summary>
    /// The setup's test switch. When the environment variable ZENSAVO_TEST_ROOT names a folder,
    /// the shortcuts go under that folder instead of the user's real desktop and Start menu.
    /// </summary>
    public static class TestMode
    {
        public const string EnvVar = "ZENSAVO_TEST_ROOT";

        public static string Root
        {
            get { return Environment.GetEnvironmentVariable(EnvVar) ?? ""; }
        }

        public static bool Enabled
        {
            get { return Root.Length > 0; }
        }

        public static string DesktopDir
        {
            get
            {
                if (Enabled) return Path.Combine(Root, "Desktop");
                return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
        }

        /// <summary>
        /// The Start menu's Programs folder, where CreateShortcuts adds its own 金和视频AI folder.
        /// </summary>
        public static string StartMenuDir
        {
            get
            {
                if (Enabled) return Path.Combine(Root, "StartMenu");
                return Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            }
        }
    }
}
