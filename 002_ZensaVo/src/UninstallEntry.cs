using System;
using System.IO;
using Microsoft.Win32;

namespace ZensaVo
{
    /// <summary>
    /// The per-user entry that lists NorroZaAI in「设置 → 应用」/「程序和功能」, under
    /// HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\NorroZaAI.
    /// </summary>
    public static class UninstallEntry
    {
        public const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NorroZaAI";

        /// <summary>
        /// Creates or overwrites the entry. The uninstall command is the Uninstall.exe that the
        /// payload ships in the install folder, and the icon is the app.ico written there.
        /// `sizeKb` is the installed size in KB; `log` may be null. Registry errors are thrown so
        /// the install reports them.
        /// </summary>
        public static void Write(string installDir, long sizeKb, Action<string> log)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                if (k == null) throw new InvalidOperationException("无法创建卸载注册表项：HKCU\\" + KeyPath);
                k.SetValue("DisplayName", "金和视频AI", RegistryValueKind.String);
                k.SetValue("DisplayVersion", AppInfo.Version, RegistryValueKind.String);
                k.SetValue("Publisher", "金和网络科技", RegistryValueKind.String);
                k.SetValue("InstallLocation", installDir, RegistryValueKind.String);
                k.SetValue("DisplayIcon", Path.Combine(installDir, "app.ico"), RegistryValueKind.String);
                k.SetValue("UninstallString", "\"" + Path.Combine(installDir, "Uninstall.exe") + "\"", RegistryValueKind.String);
                // EstimatedSize is a DWORD in KB.
                k.SetValue("EstimatedSize", (int)Math.Min(sizeKb, int.MaxValue), RegistryValueKind.DWord);
            }
            if (log != null) log("卸载信息：HKCU\\" + KeyPath + "（" + sizeKb + " KB）");
        }
    }
}
