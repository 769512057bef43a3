/*
 * Builds the admin "About" tab and holds the small WPF building helpers that the AdminView partial
 * class shares. BuildAbout reads the version, data directory, current user and API-configured
 * flags from _ctx. It stacks several Panel cards made of InfoRow rows and button rows, then hands
 * the result to TabShell. The seed button runs SeedDemoOps, which adds sample orders through
 * MakeOrder and MakePaidOrder and sample call logs through AddDemoLog, but only into lists that
 * are empty, and then saves once. The helpers below resolve styles and brushes from application
 * resources and build text, buttons, inputs, two-column forms, cards and grid column widths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Services;
using NorroZa.Shell;
using Ui = NorroZa.Framework.Ui;

namespace NorroZa.Pages
{
    /// <summary>管理后台页面（仅 role=admin 可见，API 配置、演示数据、版本与数据目录）。</summary>
    internal sealed partial class AdminView
    {
        #region 关于 / 演示

        /// <summary>
        /// Builds a new element tree on every call. The sections are added to root top to bottom in
        /// the order written, and the header pill row goes to TabShell separately rather than into
        /// root.
        /// </summary>
        private FrameworkElement BuildAbout()
        {
            var root = new StackPanel();

            // 应用信息
            string version = "1.0.0";
            // If reading CurrentVersion throws, the empty catch keeps the "1.0.0" fallback, so the
            // tab still renders.
            try { version = _ctx.Update.CurrentVersion; } catch { }
            string dataDir = Store.DataDir;
            // The fixed admin account is only displayed here as text. SeedDemoOps looks up the
            // same literal when it creates the admin's demo orders.
            string adminEmail = "admin@fennorix.local";
            // This is an empty string when nobody is signed in, and the "当前登录" row then shows "-".
            string myEmail = _ctx.CurrentUser == null ? "" : _ctx.CurrentUser.Email;
            // Read once and used only for the three configured or demo flags in the badge line
            // near the end.
            var api = _ctx.Data.Settings.Api;

            var appBody = new StackPanel();
            appBody.Children.Add(InfoRow("应用名称", "金和视频AI · 桌面版", null));
            appBody.Children.Add(InfoRow("版本", "v" + version, null));
            appBody.Children.Add(InfoRow("运行环境", ".NET Framework 4.8 · WPF（Windows 桌面）", null));
            appBody.Children.Add(InfoRow("安装时间", Fmt.DateTime(_ctx.Data.InstallDate), null));
            appBody.Children.Add(InfoRow("数据保存时间", Fmt.DateTime(_ctx.Data.SavedAt), null));
            // This is the only row with a "前往" link, and it jumps to tab index 7 through ShowTab.
            appBody.Children.Add(InfoRow("站点名称", _ctx.Data.Settings.SiteName, () => ShowTab(7)));
            root.Children.Add(Panel("应用信息", "本机运行信息，不含任何网络上报", appBody));

            // 数据与账户
            var body = new StackPanel();
            body.Children.Add(InfoRow("数据目录", dataDir, null));
            var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
            // The lambda captures the dataDir string read above, so the button opens the path as
            // it was when the tab was built.
            var bOpenDir = Btn("打开数据目录", "Btn.Secondary", (s, e) => OpenFolder(dataDir));
            bOpenDir.Height = 30; bOpenDir.Margin = new Thickness(0, 0, 8, 8);
            actions.Children.Add(bOpenDir);
            var bCopyDir = Btn("复制路径", "Btn.Secondary", (s, e) => Components.CopyText(_ctx, dataDir));
            bCopyDir.Height = 30; bCopyDir.Margin = new Thickness(0, 0, 8, 8);
            actions.Children.Add(bCopyDir);
            var bOpenDl = Btn("打开下载目录", "Btn.Secondary", (s, e) => OpenFolder(Store.DownloadsDir));
            bOpenDl.Height = 30; bOpenDl.Margin = new Thickness(0, 0, 8, 8);
            actions.Children.Add(bOpenDl);
            body.Children.Add(actions);
            body.Children.Add(InfoRow("管理员账号", adminEmail + "（首次安装自动创建；密码不在界面中展示）", null));
            body.Children.Add(InfoRow("当前登录", (myEmail.Length == 0 ? "-" : myEmail) + (_ctx.IsAdmin ? " · 管理员" : ""), null));
            body.Children.Add(InfoRow("配置文件", "data.json（含 API Key，仅保存在本机，请勿外发）", null));
            root.Children.Add(Panel("数据与账户", "本机数据目录与管理员账户说明", body));

            // 快捷入口
            var quickBody = new StackPanel();
            var qrow = new WrapPanel();
            // Each entry is used as an index into TabTitles and passed to ShowTab, so each must be
            // a valid tab index. 0, 6 and 9 are not offered here.
            int[] quick = { 1, 2, 3, 4, 5, 7, 8 };
            foreach (int idx in quick)
            {
                // Copying to a loop-local gives each click handler its own index value.
                int captured = idx;
                var b = Btn(TabTitles[captured], "Btn.Secondary", (s, e) => ShowTab(captured));
                b.Height = 30; b.Margin = new Thickness(0, 0, 8, 8);
                qrow.Children.Add(b);
            }
            quickBody.Children.Add(qrow);
            root.Children.Add(Panel("快捷入口", "常用管理功能", quickBody));

            // 演示与维护
            var maint = new StackPanel();
            var demoHint = TextOf("演示环境可补充示例订单与调用日志，便于演示订单管理与调用日志功能；重复执行不会重复写入。", "Text.Caption");
            demoHint.TextWrapping = TextWrapping.Wrap; demoHint.FontSize = 10.5;
            demoHint.Margin = new Thickness(0, 0, 0, 10);
            maint.Children.Add(demoHint);
            var mrow = new WrapPanel();
            var bSeed = Btn("补充演示订单与日志", "Btn.Secondary", (s, e) =>
            {
                // The handler stops only when both lists already have entries. If either one is
                // empty it goes on, and SeedDemoOps fills only the empty list, which is why
                // running it twice writes nothing twice.
                if (_ctx.Data.Orders.Count > 0 && _ctx.Data.Logs.Count > 0)
                {
                    Toast("订单与调用日志已存在，无需补充");
                    return;
                }
                // If the user declines the confirmation, the handler returns before any data is
                // written or saved.
                if (!_ctx.Confirm("补充演示数据", "将写入 6 条演示订单（含已支付 / 待支付）与若干调用日志，用于演示管理后台。仅建议在演示环境使用。"))
                    return;
                SeedDemoOps(_ctx);
                Toast("演示订单与调用日志已补充");
                // After seeding, the view switches to tab index 9 so the new records can be seen.
                ShowTab(9);
            });
            bSeed.Height = 30; bSeed.Margin = new Thickness(0, 0, 8, 8);
            mrow.Children.Add(bSeed);
            var bCheck = Btn("检查更新", "Btn.Secondary", (s, e) =>
            {
                // The Check() text is shown first. Each changelog entry is then added as its own
                // "· " line below a heading.
                string info = _ctx.Update.Check();
                var cl = new System.Text.StringBuilder();
                var log = _ctx.Update.Changelog();
                for (int i = 0; i < log.Count; i++) cl.AppendLine("· " + log[i]);
                Components.ShowTextDialog(_ctx, "检查更新", info + "\n\n更新日志：\n" + cl.ToString());
            });
            bCheck.Height = 30; bCheck.Margin = new Thickness(0, 0, 8, 8);
            mrow.Children.Add(bCheck);
            var bBack = Btn("返回总览", "Btn.Secondary", (s, e) => ShowTab(0));
            bBack.Height = 30; bBack.Margin = new Thickness(0, 0, 8, 8);
            mrow.Children.Add(bBack);
            maint.Children.Add(mrow);
            root.Children.Add(Panel("演示与维护", "本地演示数据与版本检查", maint));

            // 安全说明
            var safety = new StackPanel();
            var sHint = TextOf(
                "· 所有 API Key / Base URL 只保存在本机 data.json，不会上传到任何服务器；普通用户页面不出现任何配置入口。\n"
                + "· 管理后台入口仅对 Role=admin 的账户显示。\n"
                + "· 建议定期备份数据目录；API Key 配置请通过安全渠道交接，不要截图外发。", "Text.Caption");
            sHint.TextWrapping = TextWrapping.Wrap; sHint.LineHeight = 20;
            safety.Children.Add(sHint);
            root.Children.Add(Panel("安全说明", "管理员配置安全须知", safety));

            // 徽章
            var tbadge = TextOf(
                "金和视频AI · 管理后台 · v" + version +
                " · 文本 " + (api.TextConfigured ? "已配置" : "演示") +
                " / 图片 " + (api.ImageConfigured ? "已配置" : "演示") +
                " / 视频 " + (api.VideoConfigured ? "已配置" : "演示"),
                "Text.Caption");
            tbadge.Margin = new Thickness(4, 0, 0, 8);
            root.Children.Add(tbadge);
            // This row holds only the pill and appears in the TabShell header, not among the cards
            // in root.
            var actions2 = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            actions2.Children.Add(Components.Pill("管理员专属页面", "#F3EFEA", "#7E6A5C", "#E6DED4"));

            return TabShell("关于", "版本、数据目录与管理员账号说明", actions2, root);
        }

        /// <summary>
        /// Lays out one row in three columns: a fixed 96-pixel label, a star-width value that
        /// wraps, and an auto-width column. A null or empty value is shown as "-". The "前往" link
        /// button is created only when onClick is non-null, otherwise the third column stays empty.
        /// </summary>
        private FrameworkElement InfoRow(string label, string value, Action onClick)
        {
            var row = new Grid();
            row.Margin = new Thickness(0, 0, 0, 9);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var l = TextOf(label, "Text.Caption"); l.FontSize = 11.5;
            row.Children.Add(l);
            var v = TextOf(string.IsNullOrEmpty(value) ? "-" : value, "Text.Body");
            v.FontSize = 12.5; v.Foreground = BrushOf("BrText"); v.TextWrapping = TextWrapping.Wrap;
            Grid.SetColumn(v, 1);
            row.Children.Add(v);
            if (onClick != null)
            {
                var b = Btn("前往", "Btn.Link", (s, e) => onClick());
                b.Height = 24; b.Padding = new Thickness(6, 0, 6, 0); b.FontSize = 11.5;
                Grid.SetColumn(b, 2);
                row.Children.Add(b);
            }
            return row;
        }

        /// <summary>
        /// Creates the directory first so Explorer is never asked to open a missing path. The path
        /// is quoted so spaces survive as one argument. Any exception is swallowed, so a failed
        /// click does nothing visible.
        /// </summary>
        private static void OpenFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>演示订单与调用日志。</summary>
        public static void SeedDemoOps(AppCtx ctx)
        {
            // A null context returns at once without writing anything.
            if (ctx == null) return;
            bool changed = false;
            if (ctx.Data.Orders.Count == 0)
            {
                // Prefers the fixed demo email and otherwise takes the first non-admin user in
                // Users. If neither exists, the four user orders are skipped.
                User u = ctx.Auth.FindByEmail("demo@fennorix.local") ?? ctx.Data.Users.Find(x => !x.IsAdmin);
                User admin = ctx.Auth.FindByEmail("admin@fennorix.local");
                if (u != null)
                {
                    // The two paid orders go through MakePaidOrder, which also credits points,
                    // writes a PointsTx and may apply a membership tier.
                    MakePaidOrder(ctx, u, "Plus 套餐", 30m, 3150, "plus", 30, DateTime.Now.AddDays(-4).AddHours(-2));
                    MakePaidOrder(ctx, u, "随用随充", 10m, 1000, "", 0, DateTime.Now.AddDays(-1).AddHours(-3));
                    // Orders created with "待支付" or "已关闭" status go through MakeOrder only, so
                    // balances and tiers stay untouched.
                    MakeOrder(ctx, u, "Pro 套餐", 50m, 5400, "pro", 30, "待支付", DateTime.Now.AddHours(-5));
                    MakeOrder(ctx, u, "新人首充", 9.9m, 1200, "", 0, "已关闭", DateTime.Now.AddDays(-6).AddHours(-1));
                }
                // Admin orders are created only if the fixed admin email resolves to a user.
                if (admin != null)
                {
                    MakePaidOrder(ctx, admin, "Home AI Ultra", 199m, 23000, "ultra", 30, DateTime.Now.AddDays(-2).AddHours(-4));
                    MakeOrder(ctx, admin, "Studio Plus", 599m, 75000, "studio", 90, "待支付", DateTime.Now.AddHours(-2));
                }
                // This is set even when neither user was found and no order was added, so Save
                // still runs in that case.
                changed = true;
            }
            if (ctx.Data.Logs.Count == 0)
            {
                // Logs without an explicit email go to the signed-in user, or to the fixed admin
                // email when nobody is signed in.
                string me = ctx.CurrentUser == null ? "admin@fennorix.local" : ctx.CurrentUser.Email;
                AddDemoLog(ctx, me, "text", "chat", "https://api.deepseek.com/v1/chat/completions", 200, 1840, "ok", DateTime.Now.AddMinutes(-126));
                AddDemoLog(ctx, me, "image", "generate", "https://api.openai.com/v1/images/generations", 200, 8620, "ok", DateTime.Now.AddMinutes(-98));
                AddDemoLog(ctx, me, "video", "create", "https://ark.cn-beijing.volces.com/api/v3/contents/generations/tasks", 200, 1240, "ok", DateTime.Now.AddMinutes(-64));
                AddDemoLog(ctx, me, "video", "poll", "https://ark.cn-beijing.volces.com/api/v3/contents/generations/tasks/cgt-88231", 200, 420, "ok", DateTime.Now.AddMinutes(-61));
                AddDemoLog(ctx, me, "text", "chat", "https://api.deepseek.com/v1/chat/completions", 401, 316, "接口返回 401：invalid api key，请检查管理后台 API Key", DateTime.Now.AddMinutes(-42));
                AddDemoLog(ctx, "demo@fennorix.local", "image", "generate", "https://api.openai.com/v1/images/generations", 200, 11240, "ok", DateTime.Now.AddMinutes(-33));
                AddDemoLog(ctx, "demo@fennorix.local", "video", "poll", "https://ark.cn-beijing.volces.com/api/v3/contents/generations/tasks/cgt-88244", 500, 880, "上游服务暂时不可用，请稍后重试", DateTime.Now.AddMinutes(-18));
                // Status 0 with 120000 ms stands for a request that got no HTTP response and hit a
                // timeout, which matches its message.
                AddDemoLog(ctx, "demo@fennorix.local", "text", "chat", "https://api.deepseek.com/v1/chat/completions", 0, 120000, "请求超时：请检查网络与代理设置", DateTime.Now.AddMinutes(-7));
                changed = true;
            }
            // A single save covers both the order and the log additions.
            if (changed) ctx.Save();
        }

        /// <summary>
        /// Builds an order with an empty OfferId and the "演示支付" method, appends it to
        /// ctx.Data.Orders and returns it. It does not change points or membership.
        /// </summary>
        private static RechargeOrder MakeOrder(AppCtx ctx, User u, string title, decimal amount, int points, string tier, int days, string status, DateTime createdAt)
        {
            var o = new RechargeOrder
            {
                Id = Store.NewId("RO"),
                UserEmail = u.Email,
                OfferId = "",
                Title = title,
                Amount = amount,
                Points = points,
                MembershipTier = tier,
                MembershipDays = days,
                PayMethod = "演示支付",
                Status = status,
                CreatedAt = createdAt
            };
            ctx.Data.Orders.Add(o);
            return o;
        }

        /// <summary>创建并立即支付（演示用）。</summary>
        private static RechargeOrder MakePaidOrder(AppCtx ctx, User u, string title, decimal amount, int points, string tier, int days, DateTime createdAt)
        {
            // PaidAt is three minutes after createdAt. TransactionId is "DEMO" followed by
            // createdAt as 14 digits of year through second.
            var o = MakeOrder(ctx, u, title, amount, points, tier, days, "已支付", createdAt);
            o.PaidAt = createdAt.AddMinutes(3);
            o.TransactionId = "DEMO" + createdAt.ToString("yyyyMMddHHmmss");
            // Points are added before the transaction is built so Balance records the total after
            // the recharge. For example, with Points 100 and GiftPoints 20, a 3150 recharge gives
            // Points 3250 and Balance 3270.
            u.Points += points;
            var tx = new PointsTx
            {
                Id = Store.NewId("tx"), UserEmail = u.Email, Type = "充值",
                Description = "充值 " + title + " · " + points + " 积分",
                Change = points, Balance = u.Points + u.GiftPoints, RefId = o.Id,
                CreatedAt = o.PaidAt
            };
            ctx.Data.PointsTxs.Add(tx);
            // A tier is applied only when both the tier name and the day count are given. "随用随充"
            // passes "" and 0, so it only adds points.
            if (!string.IsNullOrEmpty(tier) && days > 0)
                ctx.Billing.ApplyTier(u, tier, days);
            return o;
        }

        /// <summary>
        /// Builds one ApiLog with a fresh "LOG" id and appends it to ctx.Data.Logs without saving.
        /// SeedDemoOps saves after adding all of them.
        /// </summary>
        private static void AddDemoLog(AppCtx ctx, string email, string provider, string action,
            string endpoint, int status, long ms, string message, DateTime at)
        {
            var log = new ApiLog
            {
                Id = Store.NewId("LOG"),
                UserEmail = email,
                Provider = provider,
                Action = action,
                Endpoint = endpoint,
                Status = status,
                ElapsedMs = ms,
                Message = message,
                CreatedAt = at
            };
            ctx.Data.Logs.Add(log);
        }

        #endregion

        #region 共用 UI 工具

        /// <summary>
        /// Returns null when there is no running Application, the key is empty, or the resource is
        /// missing or is not a Style.
        /// </summary>
        private static Style StyleOf(string key)
        {
            if (Application.Current == null || string.IsNullOrEmpty(key)) return null;
            return Application.Current.TryFindResource(key) as Style;
        }

        /// <summary>
        /// Looks the key up first as an application resource. If that fails it parses the key as a
        /// color string such as "#F3EFEA". An empty key gives Transparent, and an unparsable string
        /// gives Gray.
        /// </summary>
        private static Brush BrushOf(string key)
        {
            if (string.IsNullOrEmpty(key)) return Brushes.Transparent;
            if (Application.Current != null)
            {
                object r = Application.Current.TryFindResource(key);
                Brush b = r as Brush;
                if (b != null) return b;
            }
            try { return (Brush)new BrushConverter().ConvertFromString(key); }
            catch { return Brushes.Gray; }
        }

        private static TextBlock TextOf(string text, string styleKey)
        {
            // A null text becomes "", so callers can pass possibly-null values directly.
            return Ui.Text(text ?? "", styleKey);
        }

        private static TextBlock LabelText(string text)
        {
            var t = TextOf(text, "Text.Label");
            t.Margin = new Thickness(0, 0, 0, 6);
            return t;
        }

        private static TextBlock HintText(string text)
        {
            var t = TextOf(text, "Text.Caption");
            t.FontSize = 10.5;
            t.TextWrapping = TextWrapping.Wrap;
            return t;
        }

        /// <summary>
        /// Every button in this class goes through here, so Ui.Button decides the style lookup and
        /// how the click handler is attached.
        /// </summary>
        private static Button Btn(string text, string style, RoutedEventHandler onClick)
        {
            return Ui.Button(text, style, onClick);
        }

        /// <summary>
        /// Makes a compact button: it is 26 high, MinWidth 0 lets short labels shrink, and it has
        /// smaller padding and font plus right and bottom spacing for wrap rows.
        /// </summary>
        private static Button MiniBtn(string text, string style, RoutedEventHandler onClick)
        {
            var b = Btn(text, style, onClick);
            b.Height = 26; b.MinWidth = 0;
            b.Padding = new Thickness(9, 0, 9, 0);
            b.FontSize = 11.5;
            b.Margin = new Thickness(0, 0, 6, 4);
            return b;
        }

        private static CheckBox Chk(string text, bool value)
        {
            return new CheckBox { Style = StyleOf("Check"), Content = text, IsChecked = value };
        }

        /// <summary>
        /// A null value shows as empty text. The hint appears only as a tooltip, and only when it
        /// is non-empty.
        /// </summary>
        private static TextBox InputText(string value, string hint)
        {
            var t = new TextBox { Style = StyleOf("Input") };
            t.Text = value ?? "";
            if (!string.IsNullOrEmpty(hint)) t.ToolTip = hint;
            return t;
        }

        /// <summary>
        /// Puts a placeholder TextBlock over the TextBox in the same Grid cell. IsHitTestVisible
        /// false lets clicks pass through to the box. The placeholder is visible only while the
        /// text is empty, and onChanged receives the full text on every change.
        /// </summary>
        private static FrameworkElement SearchInput(string placeholder, string initial, Action<string> onChanged, double width)
        {
            var tb = new TextBox
            {
                Style = StyleOf("Input"),
                Height = 32, FontSize = 12.5,
                ToolTip = placeholder,
                Text = initial ?? ""
            };
            var ph = TextOf(placeholder, "Text.Caption");
            ph.FontSize = 11.5; ph.Foreground = BrushOf("BrText3");
            ph.Margin = new Thickness(12, 0, 0, 0); ph.VerticalAlignment = VerticalAlignment.Center;
            ph.IsHitTestVisible = false;
            ph.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            tb.TextChanged += (s, e) =>
            {
                ph.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (onChanged != null) onChanged(tb.Text);
            };
            // ph is added after tb so it is drawn on top of the box.
            return new Grid { Width = width, Children = { tb, ph } };
        }

        /// <summary>
        /// Resizes the segments to 32 high only when Components.Segmented returns a StackPanel.
        /// Children that are not ToggleButtons are left as they are, and any other root is returned
        /// unchanged.
        /// </summary>
        private static FrameworkElement Segmented32(string[] labels, int selected, Action<int> onSelect)
        {
            var g = Components.Segmented(labels, selected, onSelect);
            var sp = g as StackPanel;
            if (sp != null)
            {
                for (int i = 0; i < sp.Children.Count; i++)
                {
                    var tb = sp.Children[i] as System.Windows.Controls.Primitives.ToggleButton;
                    if (tb != null) { tb.Height = 32; tb.Padding = new Thickness(12, 0, 12, 0); }
                }
            }
            return g;
        }

        /// <summary>
        /// Stacks the label, the input and an optional hint. The hint is trimmed to one line with
        /// an ellipsis instead of wrapping.
        /// </summary>
        private static StackPanel Field(string label, UIElement input, string hint)
        {
            var sp = new StackPanel();
            sp.Children.Add(LabelText(label));
            sp.Children.Add(input);
            if (!string.IsNullOrEmpty(hint))
            {
                var h = TextOf(hint, "Text.Caption");
                h.FontSize = 10.5; h.Margin = new Thickness(0, 5, 0, 0);
                h.TextTrimming = TextTrimming.CharacterEllipsis;
                sp.Children.Add(h);
            }
            return sp;
        }

        /// <summary>
        /// Uses two equal star columns. The 10-pixel inner margins make a 20-pixel gutter and
        /// replace any margin the inputs already had. A null side leaves its column empty.
        /// </summary>
        private static Grid Form2(UIElement a, UIElement b)
        {
            var g = new Grid();
            g.Margin = new Thickness(0, 0, 0, 12);
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (a != null)
            {
                var fa = a as FrameworkElement;
                if (fa != null) fa.Margin = new Thickness(0, 0, 10, 0);
                g.Children.Add(a);
            }
            if (b != null)
            {
                var fb = b as FrameworkElement;
                if (fb != null) fb.Margin = new Thickness(10, 0, 0, 0);
                Grid.SetColumn(b, 1);
                g.Children.Add(b);
            }
            return g;
        }

        /// <summary>
        /// bg and border go through BrushOf, so they may be resource keys or color strings. The
        /// icon is aligned to the top so it stays by the first line of wrapped text.
        /// </summary>
        private static Border InfoCard(string glyph, string text, string bg, string border)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var icon = Ui.Ico(glyph, 14, BrushOf("BrAccentDark"));
            icon.Margin = new Thickness(0, 1, 10, 0);
            icon.VerticalAlignment = VerticalAlignment.Top;
            row.Children.Add(icon);
            var t = TextOf(text, "Text.Caption");
            t.TextWrapping = TextWrapping.Wrap; t.LineHeight = 19; t.FontSize = 11.5;
            t.Foreground = BrushOf("BrText2");
            Grid.SetColumn(t, 1);
            row.Children.Add(t);
            return new Border
            {
                Background = BrushOf(bg),
                BorderBrush = BrushOf(border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 11, 14, 11),
                Margin = new Thickness(0, 0, 0, 14),
                Child = row
            };
        }

        /// <summary>
        /// Same as the four-argument overload with no badge.
        /// </summary>
        private static Border Panel(string title, string hint, UIElement body)
        {
            return Panel(title, hint, null, body);
        }

        /// <summary>
        /// head has no column definitions, so the badge shares the title's cell and is pushed to
        /// the right and centered vertically. A long title can therefore run under it.
        /// </summary>
        private static Border Panel(string title, string hint, UIElement badge, UIElement body)
        {
            var sp = new StackPanel();
            var head = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            var left = new StackPanel();
            var ttl = TextOf(title, "Text.H2");
            ttl.FontSize = 15;
            left.Children.Add(ttl);
            if (!string.IsNullOrEmpty(hint))
            {
                var sub = TextOf(hint, "Text.Caption");
                sub.Margin = new Thickness(0, 5, 0, 0);
                sub.TextTrimming = TextTrimming.CharacterEllipsis;
                left.Children.Add(sub);
            }
            head.Children.Add(left);
            if (badge != null)
            {
                var fb = badge as FrameworkElement;
                if (fb != null)
                {
                    fb.HorizontalAlignment = HorizontalAlignment.Right;
                    fb.VerticalAlignment = VerticalAlignment.Center;
                }
                head.Children.Add(badge);
            }
            sp.Children.Add(head);
            sp.Children.Add(body);
            return new Border { Style = StyleOf("Card"), Margin = new Thickness(0, 0, 0, 14), Child = sp };
        }

        private static Border Pill(string text, string styleKey)
        {
            return Ui.Tag(text, styleKey);
        }

        /// <summary>
        /// The white background is fixed; only the border color comes from resources.
        /// </summary>
        private static Border TableCard(StackPanel host)
        {
            return new Border
            {
                Background = Brushes.White,
                BorderBrush = BrushOf("BrLine"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(0, 0, 0, 14),
                Child = host
            };
        }

        /// <summary>
        /// "2*" gives star width 2. For "*", TryParse fails on the empty number and sets w to 0,
        /// and the w &lt;= 0 check turns it back into 1. A plain "120" gives 120 pixels, and an
        /// unparsable or non-positive width becomes 60 pixels. The invariant culture lets "1.5*"
        /// parse the same under any locale.
        /// </summary>
        private static GridLength[] Cols(params string[] specs)
        {
            var r = new GridLength[specs.Length];
            for (int i = 0; i < specs.Length; i++)
            {
                string s = specs[i].Trim();
                if (s.EndsWith("*", StringComparison.Ordinal))
                {
                    var num = s.Substring(0, s.Length - 1).Trim();
                    double w = 1;
                    double.TryParse(num, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out w);
                    if (w <= 0) w = 1;
                    r[i] = new GridLength(w, GridUnitType.Star);
                }
                else
                {
                    double w = 0;
                    double.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out w);
                    r[i] = new GridLength(w <= 0 ? 60 : w, GridUnitType.Pixel);
                }
            }
            return r;
        }

        /// <summary>
        /// Only appends definitions and never clears existing ones, so it should be called on a
        /// grid with no columns yet.
        /// </summary>
        private static void ApplyCols(Grid g, GridLength[] cols)
        {
            for (int i = 0; i < cols.Length; i++)
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = cols[i] });
        }

        #endregion
    }
}
