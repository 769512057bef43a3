/*
 * Builds the main window from the XAML tree loaded as "Shell", binds named elements to fields and
 * wires header buttons and chips to Navigate. Navigate is the central path: it normalizes the key,
 * keeps non-admins out of "admin", stores the key on the shared context, retitles the header,
 * restyles the sidebar through SetSelected, asks PageFactory for the page and finally refreshes
 * the header. BuildNav must have filled the three nav dictionaries before Navigate runs, which the
 * constructor ensures before Loaded fires. A toast, cleared by a timer, and a modal dialog layer
 * sit over the content. Closing saves the context and stops generation, and Closed ends the
 * application.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorroZa.Framework;
using NorroZa.Models;

namespace NorroZa.Shell
{
    /// <summary>主窗口：左侧栏 + 顶栏弹窗 + 内容宿主。用户端/管理后台统一在此，管理项仅管理员可见。</summary>
    public class ShellWindow : Window
    {
        /// <summary>
        /// Shared application context. It supplies the user, membership, invite and announcement
        /// data, and carries the current page key between runs of Loaded and Navigate.
        /// </summary>
        readonly AppCtx _ctx;

        Grid _root;
        ContentControl _host;
        StackPanel _navPanel;
        TextBlock _title, _tag, _points, _member, _bell;
        Border _chipMember, _chipPoints, _chipAdmin, _badgeBell;
        TextBlock _userName, _userEmail, _avatar, _role;
        TextBlock _inviteHint;

        // Toast
        Border _toast;
        TextBlock _toastText;
        DispatcherTimer _toastTimer;

        // 弹窗层
        Grid _dialogLayer;
        Border _dialogCard;
        ContentControl _dialogHost;
        TextBlock _dialogTitle;

        /// <summary>
        /// These three dictionaries are keyed by nav key and filled together by BuildNav.
        /// SetSelected indexes the label and icon maps with keys taken from _navItems, so the three
        /// maps must always hold the same keys.
        /// </summary>
        readonly Dictionary<string, Border> _navItems = new Dictionary<string, Border>();
        readonly Dictionary<string, TextBlock> _navLabels = new Dictionary<string, TextBlock>();
        readonly Dictionary<string, TextBlock> _navIcons = new Dictionary<string, TextBlock>();

        /// <summary>
        /// The hover handlers compare against this value so that they never overwrite the selected
        /// item's background.
        /// </summary>
        string _currentKey = "home";
        public string CurrentKey { get { return _currentKey; } }

        public ShellWindow(AppCtx ctx)
        {
            _ctx = ctx;
            Title = "星帆视频AI - 一站式 AI 视频与图像创作工作台";
            Width = 1420; Height = 900;
            MinWidth = 1180; MinHeight = 720;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Ui.Brush("#F6F6F3");
            FontFamily = new FontFamily("Microsoft YaHei UI");
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // The FindName lookups below depend on elements with these names existing in the
            // loaded tree. Several later members null-check the resulting fields before using
            // them.
            _root = (Grid)XamlLoader.Load("Shell");
            Content = _root;

            _host = (ContentControl)_root.FindName("ContentHost");
            _navPanel = (StackPanel)_root.FindName("NavPanel");
            _title = (TextBlock)_root.FindName("TxtPageTitle");
            _tag = (TextBlock)_root.FindName("TxtPageTag");
            _points = (TextBlock)_root.FindName("TxtPoints");
            _member = (TextBlock)_root.FindName("TxtMember");
            _chipMember = (Border)_root.FindName("ChipMember");
            _chipAdmin = (Border)_root.FindName("ChipAdmin");
            _chipPoints = (Border)_root.FindName("ChipPoints");
            _badgeBell = (Border)_root.FindName("BadgeBell");
            _bell = (TextBlock)_root.FindName("TxtBell");
            _userName = (TextBlock)_root.FindName("TxtUserName");
            _userEmail = (TextBlock)_root.FindName("TxtUserEmail");
            _avatar = (TextBlock)_root.FindName("TxtAvatar");
            _role = (TextBlock)_root.FindName("TxtRole");
            _inviteHint = (TextBlock)_root.FindName("TxtInviteHint");

            _toast = (Border)_root.FindName("Toast");
            _toastText = (TextBlock)_root.FindName("ToastText");

            _dialogLayer = (Grid)_root.FindName("DialogLayer");
            _dialogCard = (Border)_root.FindName("DialogCard");
            _dialogHost = (ContentControl)_root.FindName("DialogHost");
            _dialogTitle = (TextBlock)_root.FindName("TxtDialogTitle");

            ((Button)_root.FindName("BtnNewProject")).Click += delegate { _ctx.OpenStudio("", "", ""); };
            ((Button)_root.FindName("BtnRecharge")).Click += delegate { Navigate("recharge"); };
            ((Button)_root.FindName("BtnInvite")).Click += delegate { Navigate("invite"); };
            ((Button)_root.FindName("BtnBell")).Click += delegate { Navigate("announce"); };
            _chipPoints.MouseLeftButtonUp += delegate { Navigate("credits"); };
            _chipMember.MouseLeftButtonUp += delegate { Navigate("membership"); };
            _chipAdmin.MouseLeftButtonUp += delegate { Navigate("admin"); };
            ((Border)_root.FindName("UserChip")).MouseLeftButtonUp += delegate { Navigate("account"); };

            ((Button)_root.FindName("BtnDialogClose")).Click += delegate { CloseDialogContent(); };
            // Only a click whose OriginalSource is the mask itself closes the dialog; clicks
            // inside the card report a different source and leave it open.
            _dialogLayer.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                // 点遮罩关闭
                if (e.OriginalSource == _dialogLayer) CloseDialogContent();
            };
            // Escape calls CloseDialogContent even when no dialog is open, which then only
            // collapses an already collapsed layer.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) CloseDialogContent(); };

            // This runs before Loaded, so the first Navigate call finds nav items to highlight.
            BuildNav();

            // Each toast stays up for 2600 ms. The Tick handler stops the timer so that it fires
            // once per ShowToast call.
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2600) };
            _toastTimer.Tick += delegate { _toastTimer.Stop(); _toast.Visibility = Visibility.Collapsed; };

            // The header is filled first, then the last page stored on the context is restored,
            // falling back to "home". Navigate refreshes the header again at its end.
            Loaded += delegate
            {
                RefreshHeader();
                Navigate(string.IsNullOrEmpty(_ctx.CurrentPageKey) ? "home" : _ctx.CurrentPageKey);
            };
            // Exceptions from saving or stopping generation are swallowed, so a failure here
            // cannot block the window from closing.
            Closing += delegate { try { _ctx.Save(); _ctx.Generation.Stop(); } catch (Exception) { } };
            // Closing this window shuts down the whole application, whatever shutdown mode is
            // configured.
            Closed += delegate { Application.Current.Shutdown(); };
        }

        /// <summary>构建左侧栏导航（管理项按管理员显示）。</summary>
        public void BuildNav()
        {
            // Clearing both the panel and the dictionaries makes BuildNav safe to call again to
            // rebuild the sidebar.
            _navPanel.Children.Clear();
            _navItems.Clear(); _navLabels.Clear(); _navIcons.Clear();
            var nav = PageFactory.Nav(_ctx);
            // A group header is inserted whenever an entry's Group differs from the previous
            // entry's. Groups stay together only if their entries are contiguous: groups A, A, B
            // produce headers before index 0 and index 2, while A, B, A would show A twice. The
            // first header gets a 2 px top margin and later headers get 14 px.
            string curGroup = null;
            for (int i = 0; i < nav.Count; i++)
            {
                NavEntry ent = nav[i];
                if (ent.Group != curGroup)
                {
                    curGroup = ent.Group;
                    var gh = new TextBlock { Text = ent.Group, FontSize = 10.5,
                        Foreground = Ui.Brush("#A2A69D"), Margin = new Thickness(20, i == 0 ? 2 : 14, 0, 5) };
                    _navPanel.Children.Add(gh);
                }

                var item = new Border
                {
                    CornerRadius = new CornerRadius(8), Height = 34,
                    Margin = new Thickness(10, 0, 10, 1), Padding = new Thickness(11, 0, 10, 0),
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand
                };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(23) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var icon = new TextBlock
                {
                    Text = ent.Glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 14, Foreground = ent.Accent ? Ui.Brush("#5F8070") : Ui.Brush("#747A71"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var txt = new TextBlock
                {
                    Text = ent.Title, FontSize = 12.5,
                    Foreground = Ui.Brush("#434840"), VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(txt, 1);
                grid.Children.Add(icon); grid.Children.Add(txt);
                item.Child = grid;

                // The key is copied into a variable declared inside the loop, so each closure
                // below captures its own entry's key rather than a shared loop variable.
                string key = ent.Key;
                item.MouseLeftButtonUp += delegate { Navigate(key); };
                item.MouseEnter += delegate
                {
                    if (_currentKey != key) item.Background = Ui.Brush("#F7F7F4");
                };
                item.MouseLeave += delegate
                {
                    if (_currentKey != key) item.Background = Brushes.Transparent;
                };
                _navPanel.Children.Add(item);
                // If two entries share a key, the later one overwrites the dictionary slots. The
                // earlier Border stays in the panel but is no longer restyled by SetSelected.
                _navItems[key] = item; _navLabels[key] = txt; _navIcons[key] = icon;
            }
        }

        /// <summary>
        /// Every item is reset to the default look before the target is highlighted. A key with no
        /// nav entry therefore leaves the whole sidebar unselected.
        /// </summary>
        void SetSelected(string key)
        {
            foreach (var kv in _navItems)
            {
                kv.Value.Background = Brushes.Transparent;
                TextBlock lbl = _navLabels[kv.Key];
                TextBlock ico = _navIcons[kv.Key];
                lbl.Foreground = Ui.Brush("#434840");
                lbl.FontWeight = FontWeights.Normal;
                ico.Foreground = Ui.Brush("#747A71");
            }
            Border cur;
            if (_navItems.TryGetValue(key, out cur))
            {
                cur.Background = Ui.Brush("#EFF2EC");
                _navLabels[key].Foreground = Ui.Brush("#141613");
                _navLabels[key].FontWeight = FontWeights.SemiBold;
                _navIcons[key].Foreground = Ui.Brush("#141613");
            }
        }

        /// <summary>导航到指定页（管理后台页仅管理员可进）。</summary>
        public void Navigate(string key)
        {
            if (string.IsNullOrEmpty(key)) key = "home";
            // Only the exact key "admin" is checked here. Any other key goes through to
            // PageFactory unchanged.
            if (key == "admin" && !_ctx.IsAdmin) key = "home";   // 防呆：无权回用户端
            _currentKey = key;
            // Loaded reads this stored key to choose the starting page.
            _ctx.CurrentPageKey = key;
            if (_title != null) _title.Text = PageFactory.TitleOf(key);
            if (_tag != null) _tag.Text = PageFactory.TagOf(key);
            SetSelected(key);
            // If page creation throws, the error panel takes the page's place. The title, tag and
            // selection set above remain, so the sidebar stays usable.
            try
            {
                _host.Content = PageFactory.Create(_ctx, key);
            }
            catch (Exception ex)
            {
                _host.Content = PageFactory.ErrorPanel(ex);
            }
            // Refreshing after the page is built lets the header show any changes made during page
            // construction.
            RefreshHeader();
        }

        /// <summary>刷新顶栏：积分、会员、管理员标识、未读、邀请提示。</summary>
        public void RefreshHeader()
        {
            // When no user is signed in, the user-related fields keep their previous text, but the
            // unread badge below is still updated.
            User u = _ctx.CurrentUser;
            if (u != null)
            {
                if (_points != null) _points.Text = Fmt.Num(u.TotalPoints);
                if (_userName != null) _userName.Text = u.DisplayName;
                if (_userEmail != null) _userEmail.Text = u.Email;
                // Substring(0, 1) takes the first UTF-16 code unit of the display name. An empty
                // or null name falls back to "星".
                if (_avatar != null) _avatar.Text = string.IsNullOrEmpty(u.DisplayName) ? "星" : u.DisplayName.Substring(0, 1);
                if (_role != null) _role.Text = u.IsAdmin ? "管理员" : "";
                // The plain count text is set first and then replaced with the reward wording
                // whenever at least one person has been invited.
                if (_inviteHint != null) _inviteHint.Text = "已邀请 " + _ctx.Invite.InvitedCount + " 人 · 双方得积分";
                if (_inviteHint != null && _ctx.Invite.InvitedCount > 0)
                    _inviteHint.Text = "已邀请 " + _ctx.Invite.InvitedCount + " 人 · 奖励 " + Fmt.Num(_ctx.Invite.RewardPoints);
                if (_chipAdmin != null) _chipAdmin.Visibility = u.IsAdmin ? Visibility.Visible : Visibility.Collapsed;

                if (_chipMember != null && _member != null)
                {
                    // The three cases are checked in order: admin first, then active membership,
                    // then none. An admin whose TierName is empty or "未开通" sees "管理员". Otherwise
                    // the tier and days are shown: TierName "Pro" with DaysLeft 12 gives "Pro · 剩
                    // 12 天".
                    MembershipInfo m = _ctx.Membership;
                    // 管理员：无会员等级时显示为管理员
                    if (u.IsAdmin)
                    {
                        _member.Text = string.IsNullOrEmpty(m.TierName) || m.TierName == "未开通" ? "管理员" : (m.TierName + " · 剩 " + m.DaysLeft + " 天");
                        _member.Foreground = Ui.Brush("#5F8070");
                        _chipMember.Background = Ui.Brush("#EAF1EC");
                        _chipMember.BorderBrush = Ui.Brush("#DCE8DF");
                    }
                    else if (m.Active)
                    {
                        _member.Text = m.TierName + " · 剩 " + m.DaysLeft + " 天";
                        _member.Foreground = Ui.Brush("#5F8070");
                        _chipMember.Background = Ui.Brush("#EAF1EC");
                        _chipMember.BorderBrush = Ui.Brush("#DCE8DF");
                    }
                    else
                    {
                        _member.Text = "未开通会员";
                        _member.Foreground = Ui.Brush("#5C6159");
                        _chipMember.Background = Ui.Brush("White");
                        _chipMember.BorderBrush = Ui.Brush("#E9E9E4");
                    }
                }
            }

            // 未读公告
            int unread = _ctx.Announce.UnreadCount;
            if (_badgeBell != null)
            {
                _badgeBell.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (_bell != null) _bell.Text = unread > 99 ? "99+" : unread.ToString();
            }

        }

        /// <summary>轻提示（替代 MessageBox）。</summary>
        public void ShowToast(string msg)
        {
            // Null or empty messages are ignored and leave any current toast as it is.
            if (_toast == null || string.IsNullOrEmpty(msg)) return;
            _toastText.Text = msg;
            _toast.Visibility = Visibility.Visible;
            // Stopping before starting restarts the countdown, so the newest message always gets
            // the full 2600 ms.
            _toastTimer.Stop(); _toastTimer.Start();
        }

        /// <summary>弹出窗口内弹窗（遮罩+居中卡片）。</summary>
        public void ShowDialogContent(string title, FrameworkElement content, double width, double height)
        {
            _dialogTitle.Text = title;
            _dialogHost.Content = content;
            // A width of 0 or less defaults to 620. A height of 0 or less becomes NaN, which lets
            // the card size to its content, with a floor of 160 from MinHeight.
            _dialogCard.Width = width <= 0 ? 620 : width;
            _dialogCard.Height = height <= 0 ? double.NaN : height;
            _dialogCard.MinHeight = 160;
            _dialogLayer.Visibility = Visibility.Visible;
        }

        /// <summary>关闭弹窗。</summary>
        public void CloseDialogContent()
        {
            // Setting the host's content to null drops the reference to the shown element, so the
            // next ShowDialogContent starts from empty.
            if (_dialogLayer == null) return;
            _dialogLayer.Visibility = Visibility.Collapsed;
            _dialogHost.Content = null;
        }
    }
}
