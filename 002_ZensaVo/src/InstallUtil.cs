using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ZensaVo
{
    /// <summary>
    /// File-system helpers of the install: the diagnostic log, the write check with its ACL repair
    /// and fallback folders, and ending a running copy of the app before its files are replaced.
    /// </summary>
    public static class InstallUtil
    {
        /// <summary>
        /// The setup's diagnostic log, kept in the temp folder so it survives a failed install.
        /// </summary>
        public static readonly string DiagLogPath = Path.Combine(Path.GetTempPath(), "NorroZaAI_setup.log");

        private static readonly object diagLock = new object();

        /// <summary>
        /// Appends one time-stamped line to the diagnostic log. Any failure is ignored: logging
        /// must never stop the install.
        /// </summary>
        public static void Diag(string text)
        {
            try
            {
                lock (diagLock)
                {
                    File.AppendAllText(DiagLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Creates the folder if needed, then writes and deletes a probe file in it. On failure
        /// `err` holds the exception type and message; on success it is empty.
        /// </summary>
        public static bool TryEnsureWritable(string dir, out string err)
        {
            err = "";
            if (string.IsNullOrEmpty(dir))
            {
                err = "目录为空";
                return false;
            }
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                err = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Gives the current user full control of the folder (inherited by its files and
        /// subfolders) and clears a read-only attribute. Failures are only reported to `log`,
        /// which may be null; the caller checks the result with TryEnsureWritable again.
        /// </summary>
        public static void TryRepairAcl(string dir, Action<string> log)
        {
            try
            {
                Directory.CreateDirectory(dir);
                DirectoryInfo info = new DirectoryInfo(dir);
                if ((info.Attributes & FileAttributes.ReadOnly) != 0)
                    info.Attributes &= ~FileAttributes.ReadOnly;

                DirectorySecurity sec = info.GetAccessControl();
                sec.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                info.SetAccessControl(sec);
                Report(log, "已为当前用户授予目录完全控制权限：" + dir);
            }
            catch (Exception ex)
            {
                Report(log, "修复目录权限失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Ends every running NorroZaAI process and waits up to 5 s for each to exit, so its files
        /// can be overwritten. `log` may be null.
        /// </summary>
        public static void KillRunningApp(Action<string> log)
        {
            Process[] running;
            try { running = Process.GetProcessesByName("NorroZaAI"); }
            catch (Exception ex)
            {
                Report(log, "无法列出正在运行的程序：" + ex.Message);
                return;
            }
            foreach (Process p in running)
            {
                try
                {
                    Report(log, "结束正在运行的 NorroZaAI（PID " + p.Id + "）");
                    p.Kill();
                    p.WaitForExit(5000);
                }
                catch (Exception ex)
                {
                    Report(log, "结束进程失败：" + ex.Message);
                }
                finally
                {
                    p.Dispose();
                }
            }
        }

        /// <summary>
        /// The usual per-user folders a NorroZaAI install can go to without administrator rights,
        /// in order of preference. Folders the system does not define are left out.
        /// </summary>
        public static string[] FallbackDirs()
        {
            List<string> dirs = new List<string>();
            AddUnder(dirs, Environment.SpecialFolder.LocalApplicationData, "Programs", "NorroZaAI");
            AddUnder(dirs, Environment.SpecialFolder.LocalApplicationData, "NorroZaAI");
            AddUnder(dirs, Environment.SpecialFolder.UserProfile, "NorroZaAI");
            AddUnder(dirs, Environment.SpecialFolder.MyDocuments, "NorroZaAI");
            AddUnder(dirs, Environment.SpecialFolder.DesktopDirectory, "NorroZaAI");
            return dirs.ToArray();
        }

        /// <summary>
        /// Returns the first fallback folder, other than `dir` itself, that passes
        /// TryEnsureWritable, or null with the last failure in `err`.
        /// </summary>
        public static string FindWritableFallback(string dir, out string err)
        {
            err = "";
            string self = Normalize(dir);
            foreach (string d in FallbackDirs())
            {
                if (string.Equals(Normalize(d), self, StringComparison.OrdinalIgnoreCase)) continue;
                string e;
                if (TryEnsureWritable(d, out e)) return d;
                err = d + " -> " + e;
            }
            return null;
        }

        private static void AddUnder(List<string> dirs, Environment.SpecialFolder folder, params string[] parts)
        {
            string path = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(path)) return;
            foreach (string part in parts) path = Path.Combine(path, part);
            // Some special folders are the same place (e.g. Documents and the profile on Mono).
            foreach (string d in dirs)
                if (string.Equals(d, path, StringComparison.OrdinalIgnoreCase)) return;
            dirs.Add(path);
        }

        private static string Normalize(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return "";
            try { return Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch (Exception) { return dir; }
        }

        private static void Report(Action<string> log, string line)
        {
            Diag(line);
            if (log != null) log(line);
        }
    }
}
