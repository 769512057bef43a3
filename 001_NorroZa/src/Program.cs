/*
 * Parses the command line into one of five modes and starts the WPF application to match: normal
 * login followed by the main shell, an offline demo shell, a render that saves a window as PNG and
 * exits, or one of two console check runs that print a report and set the exit code. Run always
 * builds the Application and its resources first, then fixes the data directory, then creates the
 * shared AppCtx. The render modes hand the shown window to CaptureWindow, whose timer captures it
 * and then shuts the app down. The two check modes return without ever calling app.Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Services;
using NorroZa.Shell;

namespace NorroZa
{
    /// <summary>程序入口</summary>
    public static class Program
    {
        /// <summary>
        /// WPF windows need a single-threaded apartment on the thread that creates them.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Run(args);
        }

        /// <summary>统一入口：既支持双击启动，也支持 exe 自检（主控自动复验必须能跑通整程序）</summary>
        public static void Run(string[] args)
        {
            string mode = "normal";        // normal | render | render-login | selftest | apitest
            string page = "home";
            string output = null;
            string dataDir = null;
            string role = "admin";
            // These defaults are used when --render gives no width or height, and they become the
            // shell window's size.
            int width = 1440, height = 900;
            bool demo = false;
            string selftestOut = null;
            string apiOut = null;
            // Flags are matched exactly and may come in any order. Unknown arguments are ignored,
            // and a later mode flag overrides an earlier one, e.g. --selftest a.txt --apitest
            // b.txt ends in apitest mode.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--render")
                {
                    // --render reads up to four values: page, output, width, height. Values that
                    // are missing come back null, and the defaults then stay. Width and height are
                    // taken only when the next value is a number, so a flag after them stays a flag.
                    mode = "render"; page = Next(args, ref i); output = Next(args, ref i);
                    int n;
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out n)) { i++; width = n; }
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out n)) { i++; height = n; }
                }
                else if (a == "--render-login")
                {
                    // --render-login takes only an output path, and the login window keeps its own
                    // size.
                    mode = "render-login"; output = Next(args, ref i);
                }
                else if (a == "--data-dir") dataDir = Next(args, ref i);
                else if (a == "--role") { string r = Next(args, ref i); if (!string.IsNullOrEmpty(r)) role = r; }
                else if (a == "--demo") demo = true;
                else if (a == "--selftest") { mode = "selftest"; selftestOut = Next(args, ref i); }
                else if (a == "--apitest") { mode = "apitest"; apiOut = Next(args, ref i); }
            }

            var app = new Application();
            // With OnExplicitShutdown, closing windows does not end app.Run; only
            // Application.Shutdown does.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Any exception that escapes a dispatcher callback is logged through Boot.Log and
            // marked handled, so the UI loop keeps running instead of ending the process.
            app.DispatcherUnhandledException += (s, e) => { Boot.Log(e.Exception); e.Handled = true; };
            // Loading the App resource dictionary is a precondition. If it fails, a message box
            // shows the error and Run returns before any context or window exists.
            try { app.Resources.MergedDictionaries.Add(XamlLoader.LoadDict("App")); }
            catch (Exception rex) { MessageBox.Show("界面资源加载失败：" + rex.Message); return; }

            // 渲染模式的数据目录必须在创建 AppCtx 之前定好
            bool renderMode = mode.StartsWith("render");
            // Render modes default to a render_data folder beside the executable unless --data-dir
            // names another folder.
            if (renderMode) Store.DataDirOverride = string.IsNullOrEmpty(dataDir) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "render_data") : dataDir;
            // An explicit --data-dir applies in every mode, not only when rendering.
            if (!string.IsNullOrEmpty(dataDir)) Store.DataDirOverride = dataDir;
            var ctx = new AppCtx();

            // The check modes run synchronously on this thread. The Environment.ExitCode they set
            // becomes the process exit code once Main returns.
            if (mode == "selftest") { RunSelfTest(ctx, selftestOut); return; }
            if (mode == "apitest") { RunApiTest(ctx, apiOut); return; }

            if (mode == "render-login")
            {
                // The login window is shown without any login or demo session, so the capture
                // shows the logged-out screen.
                var lw = new LoginWindow(ctx); lw.Show();
                CaptureWindow(app, lw, output, 0, 0);
                app.Run();
                return;
            }

            // Render and demo both sign in offline with the --role value and skip session restore
            // and the login dialog.
            if (renderMode || demo)
            {
                ctx.Auth.BeginOfflineDemo(role);
                if (mode == "render")
                {
                    var sw = new ShellWindow(ctx);
                    ctx.Shell = sw; sw.Width = width; sw.Height = height;
                    sw.WindowStartupLocation = WindowStartupLocation.Manual; sw.Left = 10; sw.Top = 10;
                    sw.Show();
                    // 工作室/画布需要先选中一个项目
                    if (page == "studio" || page == "canvas")
                    {
                        var pjs = ctx.Library.MyProjects();
                        // With no projects, PendingProjectId is left unchanged and the page opens
                        // without a preselected project.
                        if (pjs.Count > 0) { ctx.PendingProjectId = pjs[0].Id; if (page == "canvas") ctx.PendingProjectId = pjs[0].Id; }
                    }
                    // A null or empty page, e.g. from --render with no values after it, falls back
                    // to home.
                    sw.Navigate(string.IsNullOrEmpty(page) ? "home" : page);
                    // Width and height of 0 make CaptureWindow fall back to the window's own Width
                    // and Height, which are the values set above.
                    CaptureWindow(app, sw, output, 0, 0);
                    app.Run();
                    return;
                }
                // 演示模式正常启动 → 直接进主界面
                var dsw = new ShellWindow(ctx); ctx.Shell = dsw;
                app.MainWindow = dsw;
                dsw.Show();
                app.Run();
                return;
            }

            // 正常模式：恢复会话/登录
            string phone;
            // A restored session goes straight to the shell without the login dialog.
            if (!ctx.Auth.TryRestoreSession(out phone))
            {
                var lw = new LoginWindow(ctx);
                // ShowDialog blocks until the login window closes. The shell opens only if the
                // result is true and the user is logged in; otherwise data is saved and Run
                // returns.
                var ok = lw.ShowDialog();
                if (ok != true || !ctx.Auth.IsLoggedIn) { ctx.Save(); return; }
            }
            var main = new ShellWindow(ctx); ctx.Shell = main;
            app.MainWindow = main;
            main.Show();
            app.Run();
        }

        /// <summary>
        /// Advances i past the value it returns, so the caller's loop skips it. At the end of args
        /// it returns null and leaves i unchanged, e.g. args {"--data-dir"} yields null.
        /// </summary>
        private static string Next(string[] args, ref int i)
        {
            if (i + 1 < args.Length) { i++; return args[i]; }
            return null;
        }

        /// <summary>把指定窗口渲染成 PNG 后自动退出（主控视觉验收）</summary>
        private static void CaptureWindow(Application app, Window w, string outPath, int width, int height)
        {
            // Without an output path, nothing is captured and shutdown is requested at once.
            if (string.IsNullOrEmpty(outPath)) { app.Shutdown(); return; }
            // Non-positive sizes fall back to the window's Width and Height. They are used only
            // when the content reports no layout size.
            if (width <= 0) width = (int)w.Width;
            if (height <= 0) height = (int)w.Height;
            DispatcherTimer timer = new DispatcherTimer();
            // The capture runs once, 1400 ms later on the dispatcher, after the window has been
            // shown and app.Run has begun processing layout and rendering.
            timer.Interval = TimeSpan.FromMilliseconds(1400);
            timer.Tick += (s, e) =>
            {
                // Stopping the timer first makes the tick fire only once.
                timer.Stop();
                try
                {
                    FrameworkElement root = w.Content as FrameworkElement;
                    if (root == null) throw new InvalidOperationException("窗口内容为空");
                    root.UpdateLayout();
                    // The window's content element is rendered, not the window frame. If layout
                    // reports a size below 1 pixel, the fallback width or height is used instead.
                    double ww = root.ActualWidth, hh = root.ActualHeight;
                    if (ww < 1) ww = width;
                    if (hh < 1) hh = height;
                    // At 96 DPI one device-independent unit is one pixel, so a root 1440 units
                    // wide gives a 1440-pixel-wide PNG.
                    var bmp = new RenderTargetBitmap((int)ww, (int)hh, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bmp.Render(root);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    string dir = Path.GetDirectoryName(outPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // FileMode.Create overwrites any existing file at the path.
                    using (var fs = new FileStream(outPath, FileMode.Create)) enc.Save(fs);
                    // The RENDER_OK or RENDER_FAIL line, plus exit code 3 on failure, reports the
                    // outcome to whatever launched the process.
                    Console.Out.WriteLine("RENDER_OK " + outPath);
                }
                catch (Exception ex)
                {
                    Boot.Log(ex);
                    Console.Error.WriteLine("RENDER_FAIL " + ex.Message);
                    Environment.ExitCode = 3;
                }
                // Shutdown runs after both success and failure, which ends app.Run in Run.
                app.Shutdown();
            };
            timer.Start();
        }

        /// <summary>外部接口自检 —— 测试文本 / 图片 / 视频接口连接与图片真实生成</summary>
        private static void RunApiTest(AppCtx ctx, string outPath)
        {
            StringBuilder sb = new StringBuilder();
            int pass = 0, fail = 0;
            sb.AppendLine("星流创作台 外部接口自检 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("数据目录: " + Store.DataDir);
            sb.AppendLine("");
            // An offline admin session is attempted first. Any exception is ignored, and the
            // checks still run.
            try { ctx.Auth.BeginOfflineDemo("admin"); } catch { }

            // Each check runs act and then verify. An exception from either counts as FAIL, with
            // the exception type and message, so verify throws to turn a bad result into a
            // failure. Checks run in order and independently of one another.
            Action<string, Func<object>, Action<object>> test = (name, act, verify) =>
            {
                try
                {
                    object r = act();
                    if (verify != null) verify(r);
                    pass++; sb.AppendLine("[PASS] " + name);
                }
                catch (Exception ex) { fail++; sb.AppendLine("[FAIL] " + name + " -> " + ex.GetType().Name + ": " + ex.Message); }
            };

            // Gateway tasks are awaited with .Result on this thread. A faulted task throws an
            // AggregateException, which is the type the FAIL line then names.
            test("文本模型连接",
                 () => ctx.ApiGateway.TestAsync("text").Result,
                 r => { ApiTestResult t = (ApiTestResult)r; sb.AppendLine("  " + (t.Ok ? "OK" : "FAIL") + " " + t.ElapsedMs + "ms " + t.Message); if (!t.Ok) throw new Exception(t.Message); });

            test("图片接口连接",
                 () => ctx.ApiGateway.TestAsync("image").Result,
                 r => { ApiTestResult t = (ApiTestResult)r; sb.AppendLine("  " + (t.Ok ? "OK" : "FAIL") + " " + t.ElapsedMs + "ms " + t.Message); if (!t.Ok) throw new Exception(t.Message); });

            test("视频接口连接",
                 () => ctx.ApiGateway.TestAsync("video").Result,
                 r => { ApiTestResult t = (ApiTestResult)r; sb.AppendLine("  " + (t.Ok ? "OK" : "FAIL") + " " + t.ElapsedMs + "ms " + t.Message); if (!t.Ok) throw new Exception(t.Message); });

            test("图片真实生成",
                 () =>
                 {
                     // Uses the first model returned for the image kind. With none, the check
                     // fails before any request is sent.
                     var models = ctx.Library.Models("image");
                     if (models.Count == 0) throw new Exception("没有启用图片模型");
                     var m = models[0];
                     var refs = new List<string>();
                     // Requests one image at 1K with no reference images.
                     return ctx.ApiGateway.GenerateImagesAsync(m, "一只白色陶瓷杯放在米色背景上，柔和侧光，极简商业摄影", "1K", 1, refs).Result;
                 },
                 r =>
                 {
                     List<ImageGenResult> list = (List<ImageGenResult>)r;
                     sb.AppendLine("  结果数量=" + list.Count);
                     if (list.Count == 0) throw new Exception("没有返回图片");
                     ImageGenResult first = list[0];
                     // Remote URLs are cut to their first 120 characters in the report.
                     if (!string.IsNullOrEmpty(first.RemoteUrl)) sb.AppendLine("  remote=" + first.RemoteUrl.Substring(0, Math.Min(120, first.RemoteUrl.Length)));
                     if (!string.IsNullOrEmpty(first.LocalPath)) sb.AppendLine("  local=" + first.LocalPath);
                 });

            sb.AppendLine("");
            sb.AppendLine("合计: PASS=" + pass + "  FAIL=" + fail);
            // The report is written as UTF-8 with a byte order mark. A write failure is ignored,
            // and the report still goes to the console.
            if (!string.IsNullOrEmpty(outPath))
            {
                try
                {
                    string d = Path.GetDirectoryName(outPath);
                    if (!string.IsNullOrEmpty(d) && !Directory.Exists(d)) Directory.CreateDirectory(d);
                    File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(true));
                }
                catch { }
            }
            Console.Out.WriteLine(sb.ToString());
            // Exit code 5 if any check failed, 0 otherwise.
            Environment.ExitCode = fail > 0 ? 5 : 0;
        }

        /// <summary>自检：跑一遍全部核心业务逻辑 + 充值/绘图/视频任务 + 累计积分（相当于一次离线功能测试）</summary>
        private static void RunSelfTest(AppCtx ctx, string outPath)
        {
            StringBuilder sb = new StringBuilder();
            int pass = 0, fail = 0;
            sb.AppendLine("星流创作台 自检报告 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("数据目录: " + Store.DataDir);
            sb.AppendLine("");

            // Each step is a single action. All steps share ctx and run in order, so later steps
            // rely on state left by earlier ones, such as the admin login from the first step.
            Action<string, Action> test = (name, act) =>
            {
                try { act(); pass++; sb.AppendLine("[PASS] " + name); }
                catch (Exception ex) { fail++; sb.AppendLine("[FAIL] " + name + " -> " + ex.GetType().Name + ": " + ex.Message); }
            };

            test("管理员登录", () =>
            {
                string msg;
                if (!ctx.Auth.Login("admin@studio.example", Seed.AdminPassword, false, out msg)) throw new Exception(msg);
                if (!ctx.Auth.IsAdmin) throw new Exception("不是管理员角色");
            });
            test("模型目录", () =>
            {
                if (ctx.Library.Models("video").Count == 0) throw new Exception("没有视频模型");
                if (ctx.Library.Models("image").Count == 0) throw new Exception("没有图片模型");
            });
            test("积分报价", () =>
            {
                ModelDef m = ctx.Library.DefaultModel("video");
                int pts = ctx.Billing.Quote(m, "720p", 1, 5);
                if (pts <= 0) throw new Exception("视频报价为 0");
            });
            test("生成图片（演示模式）", () =>
            {
                ModelDef m = ctx.Library.DefaultModel("image");
                string err;
                GenerationTask t = ctx.Generation.Submit("自检绘图，极简产品摄影，柔光背景", m, "1:1", "1K", 1, 0, null, "", "", "selftest", out err);
                if (t == null) throw new Exception(err);
                // Polls every 300 ms for up to 25 seconds. A task still running at the deadline
                // fails on the status check below.
                DateTime wait = DateTime.Now.AddSeconds(25);
                while (DateTime.Now < wait && t.IsRunning) System.Threading.Thread.Sleep(300);
                if (t.Status != "已完成") throw new Exception("任务状态：" + t.Status + " " + t.Error);
                if (t.AssetIds == null || t.AssetIds.Count == 0) throw new Exception("没有生成资产");
            });
            test("生成视频（演示模式）", () =>
            {
                ModelDef m = ctx.Library.DefaultModel("video");
                if (m == null) throw new Exception("没有视频模型");
                string err;
                GenerationTask t = ctx.Generation.Submit("自检视频，缓慢推进的山谷晨雾", m, "16:9", "720p", 1, 5, null, "", "", "selftest", out err);
                if (t == null) throw new Exception(err);
                // The video task gets 30 seconds. The argument after the count is 5 here and 0 for
                // the image task.
                DateTime wait = DateTime.Now.AddSeconds(30);
                while (DateTime.Now < wait && t.IsRunning) System.Threading.Thread.Sleep(300);
                if (t.Status != "已完成") throw new Exception("任务状态：" + t.Status + " " + t.Error);
            });
            test("充值下单与支付", () =>
            {
                List<RechargeOffer> offers = ctx.Billing.Offers();
                RechargeOffer offer = null;
                // Takes the first offer that is either not first-charge-only or allowed because
                // this is the first charge. If none qualifies, the last offer is used, and an
                // empty list throws there and fails the step.
                for (int i = 0; i < offers.Count; i++) if (!offers[i].FirstOnly || ctx.Billing.IsFirstCharge()) { offer = offers[i]; break; }
                if (offer == null) offer = offers[offers.Count - 1];
                string err;
                RechargeOrder o = ctx.Billing.CreateOrder(offer, "演示支付", out err);
                if (o == null) throw new Exception(err);
                if (!ctx.Billing.PayOrder(o, out err)) throw new Exception(err);
            });
            test("邀请注册与奖励", () =>
            {
                User inviter = ctx.Auth.FindByEmail("admin@studio.example");
                if (inviter == null) throw new Exception("找不到管理员账户");
                string code = inviter.InviteCode;
                int before = inviter.TotalPoints;
                // A timestamp down to milliseconds makes the address differ on each run, so
                // registration does not reuse an earlier account.
                string mail = "selftest" + DateTime.Now.ToString("HHmmssfff") + "@studio.example";
                ctx.Auth.SendCode(mail);
                string msg;
                if (!ctx.Auth.Register(mail, "Test@12345", "自检用户", code, "886688", out msg)) throw new Exception(msg);
                User nu = ctx.Auth.FindByEmail(mail);
                // Checks that the new account got at least 300 points, that the inviter's total
                // rose, and that an invite row links the two emails.
                if (nu == null || nu.TotalPoints < 300) throw new Exception("注册赠送积分未到账");
                if (inviter.TotalPoints <= before) throw new Exception("邀请人奖励未到账");
                bool found = false;
                for (int i = 0; i < ctx.Data.Invites.Count; i++)
                    if (ctx.Data.Invites[i].UserEmail == inviter.Email && ctx.Data.Invites[i].InviteeEmail == mail) found = true;
                if (!found) throw new Exception("邀请记录未写入");
                // 回到管理员账户
                if (!ctx.Auth.Login("admin@studio.example", Seed.AdminPassword, false, out msg)) throw new Exception("重新登录管理员失败: " + msg);
            });
            test("文件夹/项目/画布数据", () =>
            {
                // The folder is renamed but kept, while the project is deleted at the end. The
                // first asset, if any, is moved into the folder and placed on a 220x220 node at
                // 97,53.
                Folder f = ctx.Library.CreateFolder("自检文件夹");
                if (f == null) throw new Exception("新建文件夹失败");
                List<Asset> assets = ctx.Library.MyAssets("", "", false, "", "");
                if (assets.Count > 0) ctx.Library.MoveAsset(assets[0], f.Id);
                Project p = ctx.Library.CreateProject("自检项目", "canvas");
                if (p == null) throw new Exception("新建项目失败");
                CanvasNode node = new CanvasNode();
                node.AssetId = (assets.Count > 0 ? assets[0].Id : ""); node.X = 97; node.Y = 53; node.W = 220; node.H = 220;
                p.Nodes.Add(node);
                ctx.Library.SaveProject(p);
                ctx.Library.RenameFolder(f, "自检文件夹2");
                if (ctx.Library.MyFolders().Count == 0) throw new Exception("文件夹列表为空");
                ctx.Library.DeleteProject(p);
            });
            test("提示词工具（演示模式）", () =>
            {
                string outText = ctx.ApiGateway.ChatAsync("你是提示词优化助手", "优化：琥珀色镜片产品图", null, null).Result;
                if (string.IsNullOrEmpty(outText)) throw new Exception("文本工具没有返回内容");
            });
            test("API 配置持久化", () =>
            {
                // 写入再以 UTF-8 读出
                string before = ctx.Data.Settings.Api.TextModel;
                ctx.Data.Settings.Api.TextModel = "selftest-model";
                ctx.Save();
                // Reads the saved data file as raw text to confirm the marker reached disk, not
                // just memory.
                string raw = File.ReadAllText(Store.DataFile, Encoding.UTF8);
                if (raw.IndexOf("selftest-model", StringComparison.Ordinal) < 0) throw new Exception("保存后配置文件中未找到模型配置");
                // 还原原配置
                ctx.Data.Settings.Api.TextModel = before;
                ctx.Save();
            });
            test("页面渲染", () =>
            {
                // Each page key is built through PageFactory and run through measure, arrange and
                // layout at 1200x760. A null page or any exception during layout fails the step.
                string[] pages = new string[]
                {
                    "home", "studio", "video", "assets", "tools", "projects", "recent",
                    "membership", "recharge", "credits", "invite", "account", "announce", "settings", "admin"
                };
                for (int i = 0; i < pages.Length; i++)
                {
                    FrameworkElement v = PageFactory.Create(ctx, pages[i]);
                    if (v == null) throw new Exception(pages[i] + " 页面为空");
                    v.Measure(new Size(1200, 760)); v.Arrange(new Rect(0, 0, 1200, 760)); v.UpdateLayout();
                }
            });

            sb.AppendLine("");
            sb.AppendLine("合计: PASS=" + pass + "  FAIL=" + fail);
            // Uses the same report file format and exit codes as the API check.
            if (!string.IsNullOrEmpty(outPath))
            {
                try
                {
                    string d = Path.GetDirectoryName(outPath);
                    if (!string.IsNullOrEmpty(d) && !Directory.Exists(d)) Directory.CreateDirectory(d);
                    File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(true));
                }
                catch { }
            }
            Console.Out.WriteLine(sb.ToString());
            Environment.ExitCode = fail > 0 ? 5 : 0;
        }
    }
}
