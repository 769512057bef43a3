/*
 * Builds the settings screen as a scrollable WPF element tree: a static factory creates a private
 * view whose constructor assembles a header, two columns of cards (account, storage, general and
 * update, about), a full-width admin card for administrators, and a footer. Each card comes from
 * its own builder method and is wrapped by the shared Card helper, while small helpers build label
 * rows, path rows and stat tiles. Buttons call back into the shared AppCtx to navigate, show
 * dialogs and toasts, log out, check for updates or reset demo data. Storage figures are read from
 * disk once, while the page is being built. Logout and demo reset each end in a dialog that can
 * relaunch the executable and shut down the running application.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorroZa.Framework;
using NorroZa.Shell;
using NorroZa.Services;

namespace NorroZa.Pages
{
    /// <summary>
    /// "设置"页面：账户信息、存储目录、通用与更新、关于。
    /// 不包含 API 配置（由管理员在后台统一配置）。
    /// </summary>
    public static class SettingsPage
    {
        /// <summary>
        /// Each call builds a complete new view, so every visit to the page reflects the current
        /// context state rather than a cached tree.
        /// </summary>
        public static FrameworkElement Create(AppCtx ctx)
        {
            // The view object is needed only to run its constructor; callers keep just its Root,
            // so no other reference to the view outlives this method.
            var v = new SettingsView(ctx);
            return v.Root;
        }

        /// <summary>
        /// Holds the context and the outer panel while the cards are built; all work happens in the
        /// constructor and in button handlers that capture this instance.
        /// </summary>
        private sealed class SettingsView
        {
            private readonly AppCtx _ctx;
            /// <summary>
            /// Outer vertical panel that receives, in order, the header, the two-column grid, the
            /// optional admin card and the footer; it becomes the ScrollViewer content.
            /// </summary>
            private readonly StackPanel _page;

            public SettingsView(AppCtx ctx)
            {
                _ctx = ctx;
                _page = new StackPanel { Margin = new Thickness(30, 22, 30, 30) };

                // Header actions
                var actions = new StackPanel { Orientation = Orientation.Horizontal };
                // Administrators get a primary admin-console button and a secondary update button;
                // other users get the update button alone, styled as primary, so the header always
                // has exactly one primary action.
                if (_ctx.IsAdmin)
                {
                    var adminBtn = Ui.Button("管理后台", "Btn.Primary", (_, __) => _ctx.Navigate("admin"));
                    adminBtn.Margin = new Thickness(0, 0, 10, 0);
                    actions.Children.Add(adminBtn);
                    var updateBtn = Ui.Button("检查更新", "Btn.Secondary", (_, __) => ShowUpdateDialog());
                    actions.Children.Add(updateBtn);
                }
                else
                {
                    var updateBtn = Ui.Button("检查更新", "Btn.Primary", (_, __) => ShowUpdateDialog());
                    actions.Children.Add(updateBtn);
                }

                _page.Children.Add(Components.Header("设置", "管理账户、存储与本地数据；AI 接口与站点参数仅由管理员在管理后台配置。", actions));

                // 两列布局
                var grid = new Grid();
                // Two equal star columns split the width evenly; the 14-unit inner margins on each
                // column leave a 28-unit gap between them.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var leftCol = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
                var rightCol = new StackPanel { Margin = new Thickness(14, 0, 0, 0) };
                // Only the right column needs an explicit column index, because Grid places
                // children in column 0 by default.
                Grid.SetColumn(rightCol, 1);
                grid.Children.Add(leftCol);
                grid.Children.Add(rightCol);

                _page.Children.Add(grid);

                // The left column holds the account and storage cards and the right column holds
                // the general and about cards; each card stacks vertically inside its column.
                leftCol.Children.Add(BuildAccountCard());
                leftCol.Children.Add(BuildStorageCard());

                rightCol.Children.Add(BuildGeneralCard());
                rightCol.Children.Add(BuildAboutCard());

                // 管理员工具卡片占据底部整行
                if (_ctx.IsAdmin)
                    _page.Children.Add(BuildAdminCard());

                // 页脚
                var footer = Ui.Text("云帧视频AI v" + VersionText() + "  ·  数据保存在本机目录  ·  仅管理员可配置 AI 接口", "Text.Caption");
                footer.HorizontalAlignment = HorizontalAlignment.Center;
                footer.Margin = new Thickness(0, 20, 0, 4);
                _page.Children.Add(footer);

                // Horizontal scrolling is disabled so the star columns shrink to the viewport
                // width, and vertical scrolling appears only when the content is taller than the
                // window.
                var root = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Background = Ui.Brush("#F6F6F3"),
                    Content = _page
                };
                Root = root;
            }

            public FrameworkElement Root { get; private set; }

            private string VersionText()
            {
                var version = _ctx.Update.CurrentVersion;
                if (string.IsNullOrEmpty(version) || version == "0.0.0.0")
                    return "1.0.0";
                return version;
            }

            /// <summary>
            /// Every card is a section title above the given body, inside a white rounded border
            /// with a 16-unit bottom margin that spaces the cards in a column.
            /// </summary>
            private Border Card(string title, string hint, UIElement body)
            {
                var stack = new StackPanel();
                stack.Children.Add(Components.SectionTitle(title, hint));
                stack.Children.Add(body);
                return new Border
                {
                    Background = Brushes.White,
                    BorderBrush = Ui.Brush("#E9E9E4"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(18, 16, 18, 16),
                    Margin = new Thickness(0, 0, 0, 16),
                    Child = stack
                };
            }

            /// <summary>
            /// Builds the account card in two modes. With no current user it shows fallback texts
            /// and a wrapped notice, and leaves out the tags, detail rows and logout button. With a
            /// user it shows role and membership tags, four detail rows and a logout action.
            /// </summary>
            private FrameworkElement BuildAccountCard()
            {
                var user = _ctx.CurrentUser;
                var body = new StackPanel();

                // 头像 + 昵称
                var head = new StackPanel { Orientation = Orientation.Horizontal };
                var avatar = new Border
                {
                    Width = 52, Height = 52,
                    CornerRadius = new CornerRadius(26),
                    Background = Ui.Brush("#1D201C")
                };
                // The avatar shows the first character of the display name, or a fixed single
                // character when there is no user or the name is null or empty, so Substring is
                // never called on an empty string.
                var initial = new TextBlock
                {
                    Text = user == null || string.IsNullOrEmpty(user.DisplayName) ? "云" : user.DisplayName.Substring(0, 1),
                    Foreground = Brushes.White,
                    FontSize = 20,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                avatar.Child = initial;
                head.Children.Add(avatar);

                var headText = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                var name = Ui.Text(user == null ? "未登录" : user.DisplayName, "Text.H1");
                name.FontSize = 17;
                headText.Children.Add(name);
                var email = Ui.Text(user == null ? "请重新启动应用登录账号" : user.Email, "Text.Caption");
                email.Margin = new Thickness(0, 4, 0, 0);
                headText.Children.Add(email);

                var tags = new WrapPanel { Margin = new Thickness(0, 7, 0, 0) };
                // Tags are added only for a signed-in user; the empty WrapPanel is still added, so
                // the layout keeps its spacing either way.
                if (user != null)
                {
                    tags.Children.Add(Ui.Tag(user.IsAdmin ? "管理员" : "普通用户", user.IsAdmin ? "Tag.Blue" : "Tag.Gray"));
                    var membership = _ctx.Membership;
                    // An active membership shows tier and remaining days. For example, tier "Pro"
                    // with 12 days left reads "Pro · 剩 12 天" in the green style; otherwise a gray
                    // "not subscribed" tag appears.
                    var memberTag = Ui.Tag(membership.Active ? membership.TierName + " · 剩 " + membership.DaysLeft + " 天" : "未开通会员",
                        membership.Active ? "Tag.Green" : "Tag.Gray");
                    memberTag.Margin = new Thickness(6, 0, 0, 0);
                    tags.Children.Add(memberTag);
                }
                headText.Children.Add(tags);
                head.Children.Add(headText);
                body.Children.Add(head);

                // Divider
                var divider = new Border { Height = 1, Background = Ui.Brush("#E9E9E4"), Margin = new Thickness(0, 14, 0, 8) };
                body.Children.Add(divider);

                if (user == null)
                {
                    var text = Ui.Text("当前没有登录账户。请重新启动应用并使用邮箱登录。", "Text.Caption");
                    text.TextWrapping = TextWrapping.Wrap;
                    body.Children.Add(text);
                }
                else
                {
                    // The expiry date is shown only for an active membership; inactive members get
                    // a hint pointing them to the membership center instead.
                    body.Children.Add(InfoRow("会员状态", _ctx.Membership.Active
                        ? _ctx.Membership.TierName + "（到期 " + Fmt.Date(_ctx.Membership.ExpireAt) + "）"
                        : "未开通会员，可在会员中心了解权益"));
                    // The first figure is TotalPoints, with Points and GiftPoints shown in
                    // brackets after it; this code only formats the values and does not add them
                    // up.
                    body.Children.Add(InfoRow("积分余额", Fmt.Num(user.TotalPoints) + " 积分（可用 " + Fmt.Num(user.Points) + " · 赠送 " + Fmt.Num(user.GiftPoints) + "）"));
                    body.Children.Add(InfoRow("注册时间", Fmt.DateTime(user.CreatedAt)));
                    body.Children.Add(InfoRow("邀请码", string.IsNullOrEmpty(user.InviteCode) ? "-" : user.InviteCode));
                }

                // Actions
                var actionPanel = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
                var go = Ui.Button("前往个人中心", "Btn.Secondary", (_, __) => _ctx.Navigate("account"));
                go.Margin = new Thickness(0, 0, 10, 8);
                actionPanel.Children.Add(go);

                var membershipBtn = Ui.Button("会员中心", "Btn.Secondary", (_, __) => _ctx.Navigate("membership"));
                membershipBtn.Margin = new Thickness(0, 0, 10, 8);
                actionPanel.Children.Add(membershipBtn);

                // Logout is offered only when someone is signed in; the navigation buttons above
                // are shown in both modes.
                if (user != null)
                {
                    var logoutBtn = Ui.Button("退出登录", "Btn.Danger", (_, __) => ConfirmLogout());
                    logoutBtn.Margin = new Thickness(0, 0, 10, 8);
                    actionPanel.Children.Add(logoutBtn);
                }
                body.Children.Add(actionPanel);

                // An empty hint is passed when signed out, so the section title carries no
                // subtitle in that mode.
                return Card("账户信息", user == null ? "" : "账号资料与会员状态", body);
            }

            /// <summary>
            /// Nothing changes if the user declines the confirmation. Otherwise the session is
            /// ended, the context is persisted with Save and the header is refreshed, in that
            /// order, before the follow-up dialog is built.
            /// </summary>
            private void ConfirmLogout()
            {
                if (!_ctx.Confirm("退出登录", "退出后需要重新输入邮箱和密码才能继续使用，确定退出吗？"))
                    return;
                // Logout runs before Save, so the persisted state no longer has the session; the
                // header refresh afterwards then shows the signed-out state.
                _ctx.Auth.Logout();
                _ctx.Save();
                _ctx.RefreshHeader();

                var wrap = new StackPanel();
                var box = new Border
                {
                    Background = Ui.Brush("#F7F7F4"),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14)
                };
                var boxStack = new StackPanel();
                boxStack.Children.Add(Ui.Text("已退出登录", "Text.H1"));
                var rec = Ui.Text("为了安全，桌面端需要通过登录页重新进入。点击下方按钮重启应用并登录其他账号。", "Text.Body");
                rec.TextWrapping = TextWrapping.Wrap;
                rec.Margin = new Thickness(0, 10, 0, 0);
                boxStack.Children.Add(rec);
                box.Child = boxStack;
                wrap.Children.Add(box);

                var actionRow = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
                var restartBtn = Ui.Button("重新启动并登录", "Btn.Primary", (_, __) => RestartApp());
                restartBtn.Margin = new Thickness(0, 0, 10, 8);
                actionRow.Children.Add(restartBtn);
                // "Later" only closes the dialog; the application keeps running in the signed-out
                // state already saved above.
                var cancelBtn = Ui.Button("稍后", "Btn.Secondary", (_, __) => _ctx.CloseDialog());
                cancelBtn.Margin = new Thickness(0, 0, 10, 8);
                actionRow.Children.Add(cancelBtn);
                wrap.Children.Add(actionRow);

                _ctx.ShowDialog("已退出登录", wrap, 540, 340);
            }

            /// <summary>
            /// Starts a new instance from the entry assembly's file location and then shuts down
            /// this one. If the location is empty, the file is missing or Process.Start throws, no
            /// new process starts, but Shutdown still runs, so the application simply closes.
            /// </summary>
            private void RestartApp()
            {
                try
                {
                    var entry = Assembly.GetEntryAssembly();
                    string exe = entry == null ? "" : entry.Location;
                    if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
                    {
                        var psi = new ProcessStartInfo();
                        psi.FileName = exe;
                        // The working directory is set to the executable's folder when it can be
                        // found, so the new process resolves relative paths the way a normal
                        // launch from that folder would.
                        var dir = Path.GetDirectoryName(exe);
                        if (!string.IsNullOrEmpty(dir))
                            psi.WorkingDirectory = dir;
                        psi.UseShellExecute = true;
                        Process.Start(psi);
                    }
                }
                catch (Exception) { }
                // Sits outside the try block, so shutdown happens whether or not the relaunch
                // succeeded.
                Application.Current.Shutdown();
            }

            /// <summary>
            /// All figures here are measured once, when the card is built; the clean button
            /// captures tmpSize from this moment, so the confirmation reports the size as of page
            /// load.
            /// </summary>
            private FrameworkElement BuildStorageCard()
            {
                var body = new StackPanel();

                body.Children.Add(PathRow("数据目录", Store.DataDir, "打开", () => OpenFolder(Store.DataDir)));
                body.Children.Add(PathRow("下载目录", Store.DownloadsDir, "打开", () => OpenFolder(Store.DownloadsDir)));

                var divider = new Border { Height = 1, Background = Ui.Brush("#E9E9E4"), Margin = new Thickness(0, 12, 0, 12) };
                body.Children.Add(divider);

                long size = _ctx.Library.StorageBytes();
                int imgs = _ctx.Library.AssetCount("image");
                int vids = _ctx.Library.AssetCount("video");
                int projects = _ctx.Library.MyProjects().Count;

                // The same _tmp subfolder of AssetsDir is used again in CleanTemp; the two paths
                // must stay identical, or the size shown and the files deleted would differ.
                string tmpDir = Path.Combine(Store.AssetsDir, "_tmp");
                long tmpSize = DirSize(tmpDir);

                long dataSize = 0;
                // The data file's size stays 0 when the file is missing or cannot be read, so a
                // bad file leaves the tile at zero instead of failing the page.
                try { if (File.Exists(Store.DataFile)) dataSize = new FileInfo(Store.DataFile).Length; } catch (Exception) { }

                // A 2x2 grid of stat tiles. The margins of 8 on the inner sides of each tile leave
                // a 16-unit gap both across and down.
                var grid = new Grid();
                for (int i = 0; i < 2; i++)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var mini1 = MiniStat("作品占用", Ui.Bytes(size), "资产库文件");
                mini1.Margin = new Thickness(0, 0, 8, 8);
                grid.Children.Add(mini1);

                // The asset total is images plus videos. For example, 5 images and 3 videos show
                // 8, with "图片 5 · 视频 3" as the hint.
                var mini2 = MiniStat("资产数量", Fmt.Num(imgs + vids), "图片 " + Fmt.Num(imgs) + " · 视频 " + Fmt.Num(vids));
                mini2.Margin = new Thickness(8, 0, 0, 8);
                Grid.SetColumn(mini2, 1);
                grid.Children.Add(mini2);

                var mini3 = MiniStat("项目数量", Fmt.Num(projects), "我的项目");
                mini3.Margin = new Thickness(0, 0, 8, 0);
                Grid.SetRow(mini3, 1);
                grid.Children.Add(mini3);

                var mini4 = MiniStat("临时文件", Ui.Bytes(tmpSize), "数据文件 " + Ui.Bytes(dataSize));
                mini4.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetRow(mini4, 1);
                Grid.SetColumn(mini4, 1);
                grid.Children.Add(mini4);

                body.Children.Add(grid);

                var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
                var openBtn = Ui.Button("打开数据目录", "Btn.Secondary", (_, __) => OpenFolder(Store.DataDir));
                openBtn.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(openBtn);
                var openDl = Ui.Button("打开下载目录", "Btn.Secondary", (_, __) => OpenFolder(Store.DownloadsDir));
                openDl.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(openDl);
                // Passes the size measured at build time, for the confirmation text only;
                // CleanTemp enumerates the files again when it runs.
                var cleanBtn = Ui.Button("清理临时文件", "Btn.Secondary", (_, __) => CleanTemp(tmpSize));
                cleanBtn.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(cleanBtn);
                body.Children.Add(actions);

                var note = Ui.Text("账户、作品与生成记录均保存在本机，可在数据目录中备份或迁移。清理临时文件不会影响资产库作品。", "Text.Caption");
                note.TextWrapping = TextWrapping.Wrap;
                note.Margin = new Thickness(0, 8, 0, 0);
                body.Children.Add(note);

                return Card("存储与数据", "本机目录", body);
            }

            /// <summary>
            /// A compact tile showing a caption, a large value and a one-line hint; the hint is
            /// trimmed with an ellipsis instead of wrapping, so long text cannot make one tile
            /// taller than its neighbour.
            /// </summary>
            private Border MiniStat(string label, string value, string hint)
            {
                var stack = new StackPanel();
                var l = Ui.Text(label, "Text.Caption");
                l.FontSize = 11;
                stack.Children.Add(l);
                var v = Ui.Text(value, "Text.ValueSm");
                v.FontSize = 18;
                v.Margin = new Thickness(0, 3, 0, 0);
                stack.Children.Add(v);
                var h = Ui.Text(hint, "Text.Caption");
                h.FontSize = 10;
                h.Margin = new Thickness(0, 2, 0, 0);
                h.TextTrimming = TextTrimming.CharacterEllipsis;
                h.TextWrapping = TextWrapping.NoWrap;
                stack.Children.Add(h);
                return new Border
                {
                    Background = Ui.Brush("#F7F7F4"),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(11, 9, 11, 9),
                    Child = stack
                };
            }

            /// <summary>
            /// Each file is deleted in its own try block, so one locked file does not stop the
            /// rest. The count includes successful deletes only. Files in _tmp's subfolders are
            /// deleted too, as DirSize counts them; the folders themselves stay.
            /// </summary>
            private void CleanTemp(long size)
            {
                // Declining the confirmation returns before any file is touched and before the
                // toast or navigation.
                if (!_ctx.Confirm("清理临时文件", "将删除工具生成缓存中的临时文件（约 " + Ui.Bytes(size) + "），不会影响资产库作品。确定清理吗？"))
                    return;
                int removed = 0;
                try
                {
                    string tmp = Path.Combine(Store.AssetsDir, "_tmp");
                    // A missing _tmp folder is not an error; removed stays 0 and the toast reports
                    // zero files.
                    if (Directory.Exists(tmp))
                    {
                        string[] files = Directory.GetFiles(tmp, "*", SearchOption.AllDirectories);
                        for (int i = 0; i < files.Length; i++)
                        {
                            try { File.Delete(files[i]); removed++; } catch (Exception) { }
                        }
                    }
                }
                catch (Exception) { }
                // The count covers only files that were actually deleted, so it can be lower than
                // the number of files found.
                Toast("已清理 " + removed + " 个临时文件");
                // Navigating to "settings" again is what can update the storage figures, because
                // BuildStorageCard reads them only once, when it builds the card.
                _ctx.Navigate("settings");
            }

            /// <summary>
            /// Lays out a fixed 62-unit label column, a stretching path column and an auto-sized
            /// button column, so long paths take the free space and the button keeps its natural
            /// width.
            /// </summary>
            private FrameworkElement PathRow(string label, string path, string buttonText, Action onClick)
            {
                var grid = new Grid();
                grid.Margin = new Thickness(0, 0, 0, 8);
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var lab = Ui.Text(label, "Text.Caption");
                lab.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(lab);

                var pathBox = new Border
                {
                    Background = Ui.Brush("#F7F7F4"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 7, 10, 7)
                };
                var pathText = Ui.Text(path, "Text.Caption");
                pathText.FontSize = 11.5;
                // Long paths are cut with an ellipsis on one line, and the tooltip below still
                // carries the full text.
                pathText.TextTrimming = TextTrimming.CharacterEllipsis;
                pathText.TextWrapping = TextWrapping.NoWrap;
                pathText.Foreground = Ui.Brush("#434840");
                pathText.ToolTip = path;
                pathBox.Child = pathText;
                pathBox.Margin = new Thickness(0, 0, 8, 0);
                Grid.SetColumn(pathBox, 1);
                grid.Children.Add(pathBox);

                // A null action is ignored, so callers may pass null to get a button that does
                // nothing.
                var btn = Ui.Button(buttonText, "Btn.Small", (_, __) => { if (onClick != null) onClick(); });
                btn.Height = 32;
                Grid.SetColumn(btn, 2);
                grid.Children.Add(btn);

                return grid;
            }

            /// <summary>
            /// Shows static application facts plus the computed version, then buttons for the
            /// update check and the changelog dialog.
            /// </summary>
            private FrameworkElement BuildGeneralCard()
            {
                var body = new StackPanel();
                body.Children.Add(InfoRow("当前版本", "v" + VersionText()));
                body.Children.Add(InfoRow("界面语言", "简体中文（Microsoft YaHei UI）"));
                body.Children.Add(InfoRow("数据存储", "本机数据目录，不自动上传云端"));
                body.Children.Add(InfoRow("AI 服务", "由管理员在管理后台统一配置，普通用户不可见"));

                var divider = new Border { Height = 1, Background = Ui.Brush("#E9E9E4"), Margin = new Thickness(0, 12, 0, 12) };
                body.Children.Add(divider);

                var actions = new WrapPanel();
                var check = Ui.Button("检查更新", "Btn.Primary", (_, __) => ShowUpdateDialog());
                check.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(check);

                var changelogBtn = Ui.Button("版本说明", "Btn.Secondary", (_, __) => ShowChangelog());
                changelogBtn.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(changelogBtn);

                body.Children.Add(actions);
                return Card("通用与更新", "应用信息", body);
            }

            private void ShowUpdateDialog()
            {
                string result = _ctx.Update.Check();
                // The replacement is skipped for a null or empty result, which avoids calling
                // Replace on null.
                if (!string.IsNullOrEmpty(result))
                    result = result.Replace("0.0.0.0", VersionText());
                var stack = new StackPanel();
                var versions = new WrapPanel();
                var current = Ui.Tag("当前版本 v" + VersionText(), "Tag.Gray");
                current.Margin = new Thickness(0, 0, 8, 8);
                versions.Children.Add(current);
                var latest = Ui.Tag("已是最新版本", "Tag.Green");
                latest.Margin = new Thickness(0, 0, 8, 8);
                versions.Children.Add(latest);
                stack.Children.Add(versions);

                var resultBox = new Border
                {
                    Background = Ui.Brush("#F7F7F4"),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14)
                };
                var resultStack = new StackPanel();
                var resultText = Ui.Text(result, "Text.Body");
                resultText.TextWrapping = TextWrapping.Wrap;
                resultStack.Children.Add(resultText);
                // Changelog entries are appended under the result text, each prefixed with a
                // bullet.
                var notes = _ctx.Update.Changelog();
                for (int i = 0; i < notes.Count; i++)
                {
                    var line = Ui.Text("· " + notes[i], "Text.Caption");
                    line.TextWrapping = TextWrapping.Wrap;
                    // The first entry gets a 10-unit top gap to separate it from the result text;
                    // later entries use 4.
                    line.Margin = new Thickness(0, i == 0 ? 10 : 4, 0, 0);
                    resultStack.Children.Add(line);
                }
                resultBox.Child = resultStack;
                stack.Children.Add(resultBox);

                var actionRow = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
                var close = Ui.Button("关闭", "Btn.Primary", (_, __) => _ctx.CloseDialog());
                close.Margin = new Thickness(0, 0, 10, 8);
                actionRow.Children.Add(close);
                stack.Children.Add(actionRow);

                _ctx.ShowDialog("检查更新", stack, 620, 460);
            }

            /// <summary>
            /// Lists the same Changelog entries as the update dialog, but on its own, in body text
            /// with a 7-unit gap between items; the first item has no top gap.
            /// </summary>
            private void ShowChangelog()
            {
                var log = _ctx.Update.Changelog();
                var stack = new StackPanel();
                var headline = Ui.Text("版本说明", "Text.H1");
                stack.Children.Add(headline);
                var version = Ui.Text("云帧视频AI v" + VersionText() + " 更新记录", "Text.Caption");
                version.Margin = new Thickness(0, 5, 0, 12);
                stack.Children.Add(version);

                var box = new Border
                {
                    Background = Ui.Brush("#F7F7F4"),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14)
                };
                var list = new StackPanel();
                for (int i = 0; i < log.Count; i++)
                {
                    var item = Ui.Text("· " + log[i], "Text.Body");
                    item.TextWrapping = TextWrapping.Wrap;
                    item.Margin = new Thickness(0, i == 0 ? 0 : 7, 0, 0);
                    list.Children.Add(item);
                }
                box.Child = list;
                stack.Children.Add(box);

                var actionRow = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
                var close = Ui.Button("关闭", "Btn.Primary", (_, __) => _ctx.CloseDialog());
                actionRow.Children.Add(close);
                stack.Children.Add(actionRow);

                _ctx.ShowDialog("版本说明", stack, 620, 480);
            }

            /// <summary>
            /// Builds the product card: a logo tile with a play glyph, the name and the slogan from
            /// the site settings, a few fixed info rows, link buttons and a footer line.
            /// </summary>
            private FrameworkElement BuildAboutCard()
            {
                var body = new StackPanel();
                var head = new StackPanel { Orientation = Orientation.Horizontal };
                var logo = new Border
                {
                    Width = 42, Height = 42,
                    CornerRadius = new CornerRadius(12),
                    Background = Ui.Brush("#1D201C")
                };
                var logoIcon = Ui.Ico(Glyph.Play, 15, Brushes.White);
                logoIcon.HorizontalAlignment = HorizontalAlignment.Center;
                logoIcon.VerticalAlignment = VerticalAlignment.Center;
                logo.Child = logoIcon;
                head.Children.Add(logo);

                var headText = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                headText.Children.Add(Ui.Text("云帧视频AI", "Text.H2"));
                // The slogan comes from the loaded site settings, so it changes with the admin
                // configuration rather than being fixed here.
                var slogan = Ui.Text(_ctx.Data.Settings.SiteSlogan, "Text.Caption");
                slogan.Margin = new Thickness(0, 3, 0, 0);
                headText.Children.Add(slogan);
                head.Children.Add(headText);
                body.Children.Add(head);

                var divider = new Border { Height = 1, Background = Ui.Brush("#E9E9E4"), Margin = new Thickness(0, 14, 0, 8) };
                body.Children.Add(divider);

                body.Children.Add(InfoRow("版本号", "v" + VersionText()));
                body.Children.Add(InfoRow("发布者", "云帧科技（演示版）"));
                body.Children.Add(InfoRow("官方网站", "https://studio.example （演示占位）"));
                body.Children.Add(InfoRow("技术支持", "support@studio.example （演示占位）"));
                body.Children.Add(InfoRow("数据目录", Store.DataDir));

                var actionPanel = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
                var site = Ui.Button("访问官网", "Btn.Link", (_, __) => OpenUrl("https://studio.example"));
                site.Margin = new Thickness(0, 0, 14, 6);
                actionPanel.Children.Add(site);
                // Both agreement buttons open a read-only text dialog through
                // Components.ShowTextDialog, with a single acknowledge button and the same final
                // null argument.
                var eula = Ui.Button("用户协议", "Btn.Link", (_, __) => Components.ShowTextDialog(_ctx, "用户协议（占位）",
                    "《云帧视频AI 用户协议》（正式版发布前占位）\n\n" +
                    "1. 本应用为 AI 视频与图像创作工具，当前版本中的演示内容仅供体验。\n" +
                    "2. 用户应确保上传素材拥有合法使用权，不得生成违法违规内容。\n" +
                    "3. 积分、会员与订单数据以管理后台配置为准，演示环境不产生真实交易。\n" +
                    "4. 正式用户协议文本将在发布版本中补充并展示。", "我知道了", null));
                eula.Margin = new Thickness(0, 0, 14, 6);
                actionPanel.Children.Add(eula);
                var privacy = Ui.Button("隐私政策", "Btn.Link", (_, __) => Components.ShowTextDialog(_ctx, "隐私政策（占位）",
                    "《云帧视频AI 隐私政策》（正式版发布前占位）\n\n" +
                    "1. 账户、作品与生成记录保存在本机数据目录，不会自动上传云端。\n" +
                    "2. 仅在调用管理员已配置的 AI 接口时，才会将提示词或参考图发送给对应服务商。\n" +
                    "3. 用户可在设置中打开数据目录，自行备份或迁移本机数据。\n" +
                    "4. 正式隐私政策文本将在发布版本中补充并展示。", "我知道了", null));
                privacy.Margin = new Thickness(0, 0, 0, 6);
                actionPanel.Children.Add(privacy);
                body.Children.Add(actionPanel);

                var footer = Ui.Text("© 2026 云帧视频AI · 保留所有权利", "Text.Caption");
                footer.Margin = new Thickness(0, 12, 0, 0);
                footer.FontSize = 10.5;
                body.Children.Add(footer);

                return Card("关于", "产品信息", body);
            }

            /// <summary>
            /// Built only when the constructor finds IsAdmin set. It offers the admin console and
            /// the destructive demo reset, with a warning caption under the buttons.
            /// </summary>
            private FrameworkElement BuildAdminCard()
            {
                var body = new StackPanel();
                var text = Ui.Text("当前账户为管理员。所有 AI 接口、模型、用户、订单、公告与站点参数都在管理后台统一配置；普通用户页面不展示任何 API 配置。", "Text.Body");
                text.TextWrapping = TextWrapping.Wrap;
                body.Children.Add(text);

                var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
                var adminBtn = Ui.Button("进入管理后台", "Btn.Primary", (_, __) => _ctx.Navigate("admin"));
                adminBtn.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(adminBtn);
                var reset = Ui.Button("重置演示数据", "Btn.Danger", (_, __) => ConfirmResetDemo());
                reset.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(reset);
                body.Children.Add(actions);

                var rec = Ui.Text("重置演示数据会清空本机所有演示数据并恢复出厂演示内容，操作不可恢复，请谨慎使用。", "Text.Caption");
                rec.TextWrapping = TextWrapping.Wrap;
                rec.Margin = new Thickness(0, 4, 0, 0);
                body.Children.Add(rec);

                // 管理员卡片占据底部一整行
                var card = Card("管理员", "仅管理员可见", body);
                // The card margin is zeroed because this card is the last element before the
                // footer, which adds its own top spacing, and the background is tinted slightly to
                // set it apart.
                card.Margin = new Thickness(0, 0, 0, 0);
                card.Background = Ui.Brush("#FCFCFA");
                return card;
            }

            /// <summary>
            /// Requires administrator rights and two confirmations, the second naming the data
            /// directory. The reset then runs stop, reset, reinitialise and refresh as one try
            /// block. Any exception skips the remaining steps, shows a toast with the message and
            /// returns without the restart dialog.
            /// </summary>
            private void ConfirmResetDemo()
            {
                // The rights are checked again here even though the button appears only for
                // administrators, so calling this method alone still cannot reset data for other
                // users.
                if (!_ctx.IsAdmin)
                {
                    Toast("仅管理员可以重置演示数据");
                    return;
                }
                if (!_ctx.Confirm("重置演示数据", "将删除本机所有演示数据（账户、作品、任务、公告、订单与配置），并恢复出厂演示内容。操作不可恢复，确定继续吗？"))
                    return;
                if (!_ctx.Confirm("再次确认", "即将重置数据目录：\n" + Store.DataDir + "\n\n重置完成后应用需要重新启动并登录。"))
                    return;

                try
                {
                    // Generation is stopped first, so nothing in the generation service is still
                    // running when Store.ResetDemo replaces the stored data.
                    _ctx.Generation.Stop();
                    Store.ResetDemo();
                    // Init reloads the context from the freshly reset store before the header is
                    // redrawn, so the header shows the reset state rather than the old data.
                    _ctx.Init();
                    _ctx.RefreshHeader();
                }
                catch (Exception ex)
                {
                    Toast("重置失败：" + ex.Message);
                    return;
                }

                var wrap = new StackPanel();
                var box = new Border
                {
                    Background = Ui.Brush("#F7F7F4"),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14)
                };
                var boxStack = new StackPanel();
                boxStack.Children.Add(Ui.Text("演示数据已重置", "Text.H1"));
                var rec = Ui.Text("数据已恢复为出厂演示内容，当前登录状态已失效。请重新启动应用，并使用管理员或演示账号登录。", "Text.Body");
                rec.TextWrapping = TextWrapping.Wrap;
                rec.Margin = new Thickness(0, 10, 0, 0);
                boxStack.Children.Add(rec);
                box.Child = boxStack;
                wrap.Children.Add(box);

                var actionRow = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
                // The dialog offers a relaunch or a plain exit, and has no button that leaves the
                // application running on the reset data.
                var restartBtn = Ui.Button("立即重启", "Btn.Primary", (_, __) => RestartApp());
                restartBtn.Margin = new Thickness(0, 0, 10, 8);
                actionRow.Children.Add(restartBtn);
                var exitBtn = Ui.Button("退出应用", "Btn.Secondary", (_, __) => Application.Current.Shutdown());
                exitBtn.Margin = new Thickness(0, 0, 10, 8);
                actionRow.Children.Add(exitBtn);
                wrap.Children.Add(actionRow);

                _ctx.ShowDialog("重置完成", wrap, 560, 360);
            }

            /// <summary>
            /// Two-column row with a fixed 72-unit label and a wrapping value; a null or empty
            /// value shows "-", so callers need not check for missing data themselves.
            /// </summary>
            private FrameworkElement InfoRow(string label, string value)
            {
                var grid = new Grid();
                grid.Margin = new Thickness(0, 0, 0, 8);
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var l = Ui.Text(label, "Text.Caption");
                l.FontSize = 11.5;
                l.VerticalAlignment = VerticalAlignment.Top;
                grid.Children.Add(l);

                var v = Ui.Text(string.IsNullOrEmpty(value) ? "-" : value, "Text.Body");
                v.FontSize = 12.5;
                v.TextWrapping = TextWrapping.Wrap;
                v.Foreground = Ui.Brush("#434840");
                Grid.SetColumn(v, 1);
                grid.Children.Add(v);

                return grid;
            }

            /// <summary>
            /// An empty or null path only shows a toast. Otherwise the folder is created if needed
            /// and opened in Explorer; any exception is reported as a toast instead of being
            /// thrown.
            /// </summary>
            private void OpenFolder(string path)
            {
                try
                {
                    if (string.IsNullOrEmpty(path))
                    {
                        Toast("目录不可用");
                        return;
                    }
                    // CreateDirectory does nothing for an existing folder, and it ensures Explorer
                    // receives a folder that exists, even before anything has been written there.
                    Directory.CreateDirectory(path);
                    // The path is wrapped in quotes so that a folder name with spaces reaches
                    // Explorer as a single argument.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "\"" + path + "\"",
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    Toast("打开目录失败：" + ex.Message);
                }
            }

            private void OpenUrl(string url)
            {
                try
                {
                    // UseShellExecute must be true for a URL to be passed to the system's default
                    // handler; without it, Process.Start would try to run the URL as an executable
                    // file.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    Toast("打开链接失败：" + ex.Message);
                }
            }

            /// <summary>
            /// Sums file sizes under the folder and all its subfolders. A file that cannot be read
            /// is skipped and the sum continues; if the enumeration itself throws, the result is 0.
            /// </summary>
            private long DirSize(string dir)
            {
                long total = 0;
                try
                {
                    // A missing folder counts as 0 bytes, the same value the storage tile shows
                    // for an empty _tmp.
                    if (!Directory.Exists(dir)) return 0;
                    string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                    for (int i = 0; i < files.Length; i++)
                    {
                        try { total += new FileInfo(files[i]).Length; }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
                return total;
            }

            private void Toast(string message)
            {
                // Does nothing when the context is null, so the error paths above can call this
                // without checking the context first.
                if (_ctx != null)
                    _ctx.Toast(message);
            }
        }
    }
}
