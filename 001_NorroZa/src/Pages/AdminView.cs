/*
 * Builds the admin console as a WPF element tree. The root has three parts: a header showing the
 * current user and a refresh button, a wrapping bar of segment toggle buttons, and a content host
 * that is filled with a freshly built view each time a tab is shown. ShowTab is the one switch
 * point: it clamps the index, syncs the toggle states, calls one per-tab builder and swaps the
 * host content, showing an error card if the builder throws. The filter and query strings are
 * instance fields, so switching or refreshing tabs does not reset them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using NorroZa.Models;
using NorroZa.Services;
using NorroZa.Shell;

namespace NorroZa.Pages
{
    internal sealed partial class AdminView
    {
        /// <summary>
        /// Shared application context, read for the current user's email and used to raise toasts.
        /// </summary>
        private readonly AppCtx _ctx;
        private readonly Border _root;
        private readonly ContentControl _host;
        /// <summary>
        /// Index of the tab on screen. The refresh button rebuilds this tab, and ShowTab overwrites
        /// it with the clamped index.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Filled in the same order as TabTitles, so button i belongs to tab i and ShowTab can
        /// check exactly the one whose position equals the index.
        /// </summary>
        private readonly List<ToggleButton> _tabButtons = new List<ToggleButton>();

        // 后台各页的简易状态（筛选 / 关键字）
        private const int DailyAdjustLimit = 10000;
        private string _modelKind = "";
        private string _modelQuery = "";
        private string _userQuery = "";
        private string _orderStatus = "";
        private string _orderQuery = "";
        private string _logProvider = "";
        // 连接测试进行中（TestRow 置位，结果回到界面线程后清除）
        private bool _testing;

        /// <summary>
        /// initialTab is not validated here. Values outside the TabTitles range fall back to tab 0
        /// inside ShowTab.
        /// </summary>
        public AdminView(AppCtx ctx, int initialTab)
        {
            _ctx = ctx;
            _tab = initialTab;
            // _host must exist before BuildRoot runs, because BuildRoot places it in the third
            // grid row.
            _host = new ContentControl();
            // 各 Tab 内部自行铺满视口宽度，避免内容被放在 ContentControl 的
            // 默认 HorizontalContentAlignment（居中）下而塌缩成一个细条
            _host.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            _host.VerticalContentAlignment = VerticalAlignment.Stretch;
            // The root must be built before ShowTab, since ShowTab sets IsChecked on the buttons
            // BuildRoot adds to _tabButtons. Called earlier, no button would be highlighted.
            _root = BuildRoot();
            ShowTab(initialTab);
        }

        public FrameworkElement Root
        {
            get { return _root; }
        }

        /// <summary>
        /// Maps an environment variable to a starting tab index. The value is trimmed and
        /// lower-cased, then matched against an English key, the Chinese tab title or the digit.
        /// For example, " Models " becomes "models" and returns 2. Empty, missing or unrecognised
        /// values such as "10" return 0.
        /// </summary>
        public static int InitialTabFromEnv()
        {
            string raw = Environment.GetEnvironmentVariable("FENNORIX_ADMIN_TAB");
            if (string.IsNullOrEmpty(raw)) return 0;
            raw = raw.Trim().ToLowerInvariant();
            if (raw == "overview" || raw == "总览" || raw == "0") return 0;
            if (raw == "api" || raw == "api接入设置" || raw == "apisettings" || raw == "1") return 1;
            if (raw == "models" || raw == "模型管理" || raw == "2") return 2;
            if (raw == "users" || raw == "用户管理" || raw == "3") return 3;
            if (raw == "offers" || raw == "packages" || raw == "套餐管理" || raw == "4") return 4;
            if (raw == "orders" || raw == "订单管理" || raw == "5") return 5;
            if (raw == "announce" || raw == "announcements" || raw == "公告管理" || raw == "6") return 6;
            if (raw == "site" || raw == "settings" || raw == "站点设置" || raw == "7") return 7;
            if (raw == "logs" || raw == "调用日志" || raw == "8") return 8;
            if (raw == "about" || raw == "关于" || raw == "9") return 9;
            return 0;
        }

        // ------------------------------------------------------------------
        // 总壳：标题 + 分段切换条 + 内容区
        // ------------------------------------------------------------------
        private Border BuildRoot()
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            grid.Children.Add(BuildHeader());

            // 分段切换条
            var switcher = new Border
            {
                Background = Brushes.White,
                BorderBrush = BrushOf("BrLine"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(8, 8, 8, 8),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var sw = new WrapPanel { Orientation = Orientation.Horizontal };
            // One segment toggle is created per tab title, and together they act as a
            // single-choice group.
            for (int i = 0; i < TabTitles.Length; i++)
            {
                var tb = new ToggleButton();
                tb.Style = StyleOf("Segment");
                tb.Content = TabTitles[i];
                tb.Height = 30;
                tb.FontSize = 12;
                tb.Padding = new Thickness(13, 0, 13, 0);
                tb.Margin = new Thickness(0, 0, 6, 6);
                // A per-iteration copy is needed because a C# for loop shares one variable across
                // iterations. Capturing i directly would make every button call
                // ShowTab(TabTitles.Length), which clamps to 0.
                int idx = i;
                // A ToggleButton flips its own IsChecked on click. ShowTab then resets every
                // button, so clicking the already-active tab leaves it checked instead of
                // unchecking it.
                tb.Click += delegate { ShowTab(idx); };
                _tabButtons.Add(tb);
                sw.Children.Add(tb);
            }
            switcher.Child = sw;
            Grid.SetRow(switcher, 1);
            grid.Children.Add(switcher);

            Grid.SetRow(_host, 2);
            grid.Children.Add(_host);

            return new Border
            {
                Background = BrushOf("BrBg"),
                Padding = new Thickness(28, 18, 28, 22),
                Child = grid
            };
        }

        private FrameworkElement BuildHeader()
        {
            var actions = new WrapPanel();
            actions.Orientation = Orientation.Horizontal;
            actions.VerticalAlignment = VerticalAlignment.Center;

            var badge = Components.Pill("仅管理员可见", "#EAF1EC", "#5F8070", "#DCE8DF");
            badge.Margin = new Thickness(0, 0, 8, 0);
            actions.Children.Add(badge);

            // With no signed-in user, the badge shows a generic admin label instead of an email.
            string who = _ctx.CurrentUser == null ? "管理员" : _ctx.CurrentUser.Email;
            var whoBox = new Border
            {
                Background = Brushes.White,
                BorderBrush = BrushOf("BrLine"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 8, 0)
            };
            var whoLabel = TextOf(who, "Text.Caption");
            whoLabel.FontSize = 11;
            whoBox.Child = whoLabel;
            actions.Children.Add(whoBox);

            // Refresh discards the current view and runs the tab's builder again, so any data the
            // builder reads is loaded anew before the toast appears.
            var refresh = Btn("刷新", "Btn.Secondary", delegate { ShowTab(_tab); Toast("页面数据已刷新"); });
            refresh.Height = 30;
            refresh.FontSize = 12;
            refresh.Padding = new Thickness(14, 0, 14, 0);
            actions.Children.Add(refresh);

            return Components.Header("管理后台", "AI 接口、模型计费、用户与站点参数的统一配置中心 · 所有配置仅保存在本机", actions);
        }

        // ------------------------------------------------------------------
        // 各 Tab 构建
        // ------------------------------------------------------------------

        // 通用：某个后台页的「标题 + 右侧操作」加可滚动内容区
        private Grid TabShell(string title, string hint, UIElement actions, FrameworkElement body)
        {
            // Shared layout for a tab: an auto-height header row with the title and optional
            // one-line hint on the left and optional actions on the right, then a star row holding
            // the body in a vertical scroll viewer.
            var g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var head = new Grid();
            head.Margin = new Thickness(2, 0, 2, 12);
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var t = TextOf(title, "Text.H2"); t.FontSize = 17;
            left.Children.Add(t);
            if (!string.IsNullOrEmpty(hint))
            {
                var h = TextOf(hint, "Text.Caption"); h.Margin = new Thickness(0, 5, 0, 0);
                h.TextTrimming = TextTrimming.CharacterEllipsis;
                // The hint stays on one line and is cut with an ellipsis, so a long hint never
                // pushes the actions column down.
                h.TextWrapping = TextWrapping.NoWrap;
                left.Children.Add(h);
            }
            head.Children.Add(left);
            if (actions != null)
            {
                FrameworkElement fa = actions as FrameworkElement;
                if (fa != null)
                {
                    fa.HorizontalAlignment = HorizontalAlignment.Right;
                    fa.VerticalAlignment = VerticalAlignment.Center;
                    // If the caller left the left margin at 0, the whole margin is replaced with a
                    // 12px left gap from the title, and any other sides the caller set are
                    // dropped.
                    if (fa.Margin.Left == 0) fa.Margin = new Thickness(12, 0, 0, 0);
                }
                Grid.SetColumn(actions, 1);
                head.Children.Add(actions);
            }
            g.Children.Add(head);

            var sv = new ScrollViewer();
            sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Disabling horizontal scrolling gives the body the viewport width, so wide content
            // wraps or stretches instead of scrolling sideways.
            sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            // Overwrites any margin the caller set on the body.
            body.Margin = new Thickness(0, 0, 6, 6);
            sv.Content = body;
            Grid.SetRow(sv, 1);
            g.Children.Add(sv);
            return g;
        }

        private void ShowTab(int index)
        {
            // Out-of-range indices, including negatives, fall back to tab 0, so _tab always holds
            // a valid index.
            if (index < 0 || index >= TabTitles.Length) index = 0;
            _tab = index;
            for (int i = 0; i < _tabButtons.Count; i++)
                _tabButtons[i].IsChecked = (i == index);

            FrameworkElement view = null;
            // Builders run inside the click handler, so catching here keeps one failing tab from
            // escaping the event. The switcher stays usable and other tabs can still be opened.
            try
            {
                if (index == 0) view = BuildOverview();
                else if (index == 1) view = BuildApi();
                else if (index == 2) view = BuildModels();
                else if (index == 3) view = BuildUsers();
                else if (index == 4) view = BuildOffers();
                else if (index == 5) view = BuildOrders();
                else if (index == 6) view = BuildAnnouncements();
                else if (index == 7) view = BuildSite();
                else if (index == 8) view = BuildLogs();
                else view = BuildAbout();
            }
            catch (Exception ex)
            {
                view = ErrorCard(ex);
            }
            _host.Content = view;
        }

        private Border ErrorCard(Exception ex)
        {
            var sp = new StackPanel { Margin = new Thickness(6, 12, 6, 12) };
            sp.Children.Add(TextOf("页面加载失败", "Text.H1"));
            // ex.ToString() includes the exception type, message and stack trace, and the text
            // wraps so it fits inside the card.
            var msg = TextOf(ex.ToString(), "Text.Body");
            msg.TextWrapping = TextWrapping.Wrap;
            msg.Foreground = BrushOf("BrRed");
            msg.Margin = new Thickness(0, 10, 0, 0);
            sp.Children.Add(msg);
            return new Border { Style = StyleOf("Card"), Background = Brushes.White, Child = sp };
        }

        private void Toast(string msg)
        {
            // Toasts are silently dropped when there is no context.
            if (_ctx != null) _ctx.Toast(msg);
        }
    }
}
