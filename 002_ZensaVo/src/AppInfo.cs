using System;
using System.IO;

namespace ZensaVo
{
    /// <summary>
    /// What the wizard installs: the version shown on its pages and written to the uninstall
    /// entry, and the folder it proposes.
    /// </summary>
    public static class AppInfo
    {
        public const string Version = "1.0.0";

        /// <summary>
        /// A per-user folder (%LOCALAPPDATA%\Programs\NorroZaAI), so the install needs no
        /// administrator rights and matches the per-user uninstall entry.
        /// </summary>
        public static string DefaultInstallDir
        {
            get
            {
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"), "NorroZaAI");
            }
        }
    }
}
