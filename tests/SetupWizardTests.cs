using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZensaVo;

namespace Tests
{
    /// <summary>
    /// The wizard driven through its own controls, on an STA thread with a shown form (run inside
    /// xvfb-run). TestMode points the shortcuts into a temporary root.
    /// </summary>
    [Collection("Setup")]
    public class SetupWizardTests : IDisposable
    {
        /// <summary>
        /// A unique root for each test instance, removed in Dispose.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "zensavo-wizard-" + Guid.NewGuid().ToString("N"));

        public SetupWizardTests()
        {
            // Set for the whole process, so the shared Setup collection keeps the other setup
            // tests from running alongside.
            Environment.SetEnvironmentVariable(TestMode.EnvVar, root);
        }

        public void Dispose()
        {
            // Cleared so later code uses the real desktop and Start menu again.
            Environment.SetEnvironmentVariable(TestMode.EnvVar, null);
            try { Directory.Delete(root, true); } catch (Exception) { }
        }

        [Fact]
        public void WholeWizardInstallsPayloadShortcutsAndUninstallEntry()
        {
            // A space and CJK characters in the install path.
            string dir = Path.Combine(root, "安装 目录", "NorroZaAI");
            List<string> files = new List<string>();
            using (Stream s = typeof(SetupForm).Assembly.GetManifestResourceStream("payload.zip"))
            using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry e in zip.Entries)
                    if (e.Name.Length > 0) files.Add(e.FullName);
            }
            Assert.Contains("NorroZaAI.exe", files);

            OnUi(f =>
            {
                ToPathPage(f);
                // The path page reports the payload's file count.
                Assert.Contains("文件数：" + files.Count + " 个", Get<Label>(f, "lblPathInfo").Text);
                Get<TextBox>(f, "txtPath").Text = dir;
                Click(f, "btnNext");
                // Step 3 is the progress page; the install carries on after the click returns.
                Assert.Equal(3, Get<int>(f, "currentStep"));
                // Up to 60 seconds for the whole install.
                WaitFor(() => Get<int>(f, "currentStep") == 4, 60000);
                Assert.Equal(dir, Get<Label>(f, "lblFinishDir").Text);
                Assert.Equal(100, Get<OrangeBar>(f, "bar").Value);
                Assert.Contains("安装完成", Get<TextBox>(f, "txtLog").Text);
                // 完成 without 立即运行 just closes the wizard.
                Get<CheckBox>(f, "chkRun").Checked = false;
                Click(f, "btnNext");
                // 完成 disposes the form.
                Assert.True(f.IsDisposed);
            });

            // The uninstall entry is deleted even when an assertion fails.
            try
            {
                // SetupForm names each file by its zip path with '\' separators.
                foreach (string name in files)
                    Assert.True(File.Exists(Path.Combine(dir, name.Replace('/', '\\'))), name);
                Assert.True(File.Exists(Path.Combine(dir, "app.ico")));
                string exe = Path.Combine(dir, "NorroZaAI.exe");
                Assert.Equal(exe, ParsedLink.Read(File.ReadAllBytes(Path.Combine(root, "Desktop", "金和视频AI.lnk"))).LocalBasePath);
                Assert.Equal(exe, ParsedLink.Read(File.ReadAllBytes(Path.Combine(root, "StartMenu", "金和视频AI", "金和视频AI.lnk"))).LocalBasePath);
                // The payload carries the install guide, so the Start menu links it too.
                Assert.Contains("安装与部署说明.md", files);
                Assert.Equal(Path.Combine(dir, "安装与部署说明.md"), ParsedLink.Read(File.ReadAllBytes(Path.Combine(root, "StartMenu", "金和视频AI", "安装与部署说明（含管理员账号）.lnk"))).LocalBasePath);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallEntry.KeyPath))
                {
                    Assert.NotNull(k);
                    Assert.Equal(dir, k.GetValue("InstallLocation"));
                }
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(UninstallEntry.KeyPath, false); }
        }

        [Fact]
        public void PathPageRejectsEmptyAndRelativePaths()
        {
            OnUi(f =>
            {
                ToPathPage(f);
                TextBox path = Get<TextBox>(f, "txtPath");
                Label err = Get<Label>(f, "lblPathErr");

                // Whitespace only counts as empty.
                path.Text = "  ";
                Click(f, "btnNext");
                Assert.Equal(2, Get<int>(f, "currentStep"));
                Assert.Equal("请填写安装位置。", err.Text);

                // A relative path, built with this platform's separator.
                path.Text = "Apps" + Path.DirectorySeparatorChar + "NorroZaAI";
                Click(f, "btnNext");
                Assert.Equal(2, Get<int>(f, "currentStep"));
                Assert.StartsWith("请输入完整路径", err.Text);
                // A rejected path never starts the install.
                Assert.False(Get<bool>(f, "installing"));
            });
        }

        [Fact]
        public void DecliningTheOverwriteLeavesTheRunningAppAlone()
        {
            string dir = Path.Combine(root, "NorroZaAI");
            Directory.CreateDirectory(dir);
            // An existing NorroZaAI.exe is what makes the wizard ask before overwriting; an empty
            // file is enough.
            File.WriteAllBytes(Path.Combine(dir, "NorroZaAI.exe"), new byte[0]);
            // A running program named NorroZaAI: a copy of sleep under that name.
            string app = Path.Combine(root, "bin", "NorroZaAI");
            Directory.CreateDirectory(Path.GetDirectoryName(app));
            // This needs a host with /bin/sleep. The copy takes the app's name so the process list
            // shows it under that name.
            File.Copy("/bin/sleep", app);
            // 120 seconds outlasts the test, so an early exit can only come from the wizard.
            using (System.Diagnostics.Process running = System.Diagnostics.Process.Start(app, "120"))
            {
                try
                {
                    OnUi(f =>
                    {
                        ToPathPage(f);
                        Get<TextBox>(f, "txtPath").Text = dir;
                        // Armed before the click, because the box opens inside the click and
                        // blocks until answered.
                        Answer(f, DialogResult.No);
                        Click(f, "btnNext");
                        Assert.Equal(2, Get<int>(f, "currentStep"));
                    });
                    // Declining must leave the running process alone.
                    Assert.False(running.HasExited);
                }
                finally { if (!running.HasExited) running.Kill(); }
            }
        }

        /// <summary>
        /// Welcome → agreement, where 同意 stays disabled until the text is scrolled to its end
        /// (moving the caret there, as Ctrl+End does) → path page.
        /// </summary>
        private static void ToPathPage(SetupForm f)
        {
            Assert.Equal(0, Get<int>(f, "currentStep"));
            Click(f, "btnNext");
            Assert.Equal(1, Get<int>(f, "currentStep"));

            CheckBox agree = Get<CheckBox>(f, "chkAgree");
            RoundButton next = Get<RoundButton>(f, "btnNext");
            RichTextBox rtb = Get<RichTextBox>(f, "rtbLicense");
            Assert.False(agree.Enabled);
            Assert.False(next.Enabled);

            // Halfway down is not enough; the end of the text is.
            rtb.Focus();
            // Caret halfway down the license text.
            rtb.Select(rtb.TextLength / 2, 0);
            rtb.ScrollToCaret();
            Pump();
            Assert.False(agree.Enabled);
            rtb.Select(rtb.TextLength, 0);
            rtb.ScrollToCaret();
            // Enabling may arrive through later messages, so this polls instead of checking once.
            WaitFor(() => agree.Enabled, 5000);

            agree.Checked = true;
            Assert.True(next.Enabled);
            Click(f, "btnNext");
            Assert.Equal(2, Get<int>(f, "currentStep"));
        }

        // ---- driving ----

        /// <summary>
        /// Runs `body` on an STA thread with the wizard shown. A message box left open would block
        /// that thread, so the test fails on a timeout instead of hanging.
        /// </summary>
        private static void OnUi(Action<SetupForm> body)
        {
            Exception error = null;
            Thread t = new Thread(() =>
            {
                SetupForm f = null;
                try
                {
                    f = new SetupForm();
                    f.Show();
                    Pump();
                    body(f);
                }
                catch (Exception ex) { error = ex; }
                finally { if (f != null && !f.IsDisposed) f.Dispose(); }
            });
            t.SetApartmentState(ApartmentState.STA);
            // A background thread, so a stuck wizard does not keep the test process alive.
            t.IsBackground = true;
            t.Start();
            // Three minutes at most; a message box left open would otherwise hang the run.
            Assert.True(t.Join(TimeSpan.FromMinutes(3)), "the wizard did not finish (a message box may be open): see " + InstallUtil.DiagLogPath);
            // Rethrown on the test thread with the original stack.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        private static void Click(SetupForm f, string button)
        {
            Get<RoundButton>(f, button).PerformClick();
            Pump();
        }

        /// <summary>
        /// Answers the next message box the wizard opens with `answer` (Mono's MessageBox is a
        /// form in Application.OpenForms).
        /// </summary>
        private static void Answer(SetupForm f, DialogResult answer)
        {
            // A Windows Forms timer ticks on the UI thread, which keeps pumping while the modal
            // box is open.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += delegate
            {
                foreach (Form box in Application.OpenForms)
                    if (box != f) { t.Dispose(); box.DialogResult = answer; return; }
            };
            t.Start();
        }

        private static void Pump()
        {
            // Several short rounds, so messages posted by earlier handlers also run.
            for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(5); }
        }

        private static void WaitFor(Func<bool> done, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private static T Get<T>(object o, string field)
        {
            // Private fields are read by name, so renaming one in SetupForm breaks these tests
            // only at run time.
            return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }
    }
}
