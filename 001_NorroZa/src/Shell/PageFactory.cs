/*
 * Maps string page keys to sidebar entries, header titles, tag lines and page elements for the
 * shell. Nav builds the sidebar list, TitleOf and TagOf give the header text, and Create builds
 * the page itself. Create turns exceptions into an error panel and unknown keys into a
 * placeholder. "studio" and "canvas" have titles, tags and pages but no Nav entry, so they open
 * only when Create is called with those keys. A key must be spelled the same in all four methods
 * to resolve everywhere.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorroZa.Framework;
using NorroZa.Pages;

namespace NorroZa.Shell
{
    /// <summary>
    /// Key ties an entry to TitleOf, TagOf and Create. Group holds the section label shared by
    /// neighbouring entries.
    /// </summary>
    public class NavEntry
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Glyph { get; set; }
        public string Group { get; set; }
        public bool AdminOnly { get; set; }
        public bool Accent { get; set; }
    }

    public static class PageFactory
    {
        public static List<NavEntry> Nav(AppCtx ctx)
        {
            // None of these thirteen entries sets AdminOnly, so the filter below keeps all of
            // them. The admin entry is appended separately, giving fourteen entries for an admin.
            List<NavEntry> all = new List<NavEntry>();
            all.Add(new NavEntry { Key = "home", Title = "首页", Glyph = Glyph.Home, Group = "创作" });
            all.Add(new NavEntry { Key = "video", Title = "视频专区", Glyph = Glyph.Video, Group = "创作", Accent = true });
            all.Add(new NavEntry { Key = "assets", Title = "资产库", Glyph = Glyph.Library, Group = "创作" });
            all.Add(new NavEntry { Key = "tools", Title = "工具合集", Glyph = Glyph.Tool, Group = "创作" });
            all.Add(new NavEntry { Key = "projects", Title = "我的项目", Glyph = Glyph.Folder, Group = "创作" });
            all.Add(new NavEntry { Key = "recent", Title = "历史记录", Glyph = Glyph.History, Group = "创作" });
            all.Add(new NavEntry { Key = "membership", Title = "会员中心", Glyph = Glyph.Wallet, Group = "账户" });
            all.Add(new NavEntry { Key = "recharge", Title = "充值中心", Glyph = Glyph.Gift, Group = "账户" });
            all.Add(new NavEntry { Key = "credits", Title = "我的积分", Glyph = Glyph.Star, Group = "账户" });
            all.Add(new NavEntry { Key = "invite", Title = "邀请好友", Glyph = Glyph.Share, Group = "账户" });
            all.Add(new NavEntry { Key = "account", Title = "个人中心", Glyph = Glyph.User, Group = "账户" });
            all.Add(new NavEntry { Key = "announce", Title = "公告中心", Glyph = Glyph.Bell, Group = "更多" });
            all.Add(new NavEntry { Key = "settings", Title = "设置", Glyph = Glyph.Settings, Group = "更多" });
            List<NavEntry> list = new List<NavEntry>();
            // A null ctx counts as non-admin here, so AdminOnly entries are skipped.
            for (int i = 0; i < all.Count; i++)
                if (!all[i].AdminOnly || (ctx != null && ctx.IsAdmin)) list.Add(all[i]);
            if (ctx != null && ctx.IsAdmin)
                list.Add(new NavEntry { Key = "admin", Title = "管理后台", Glyph = Glyph.Lock, Group = "管理" });
            return list;
        }

        /// <summary>
        /// String == compares values, and a null or unmatched key falls through to the application
        /// name.
        /// </summary>
        public static string TitleOf(string key)
        {
            if (key == "home") return "首页";
            if (key == "studio") return "创作工作台";
            if (key == "video") return "视频专区";
            if (key == "assets") return "资产库";
            if (key == "tools") return "工具合集";
            if (key == "projects") return "我的项目";
            if (key == "canvas") return "项目画布";
            if (key == "recent") return "历史记录";
            if (key == "membership") return "会员中心";
            if (key == "recharge") return "充值中心";
            if (key == "credits") return "我的积分";
            if (key == "invite") return "邀请好友";
            if (key == "account") return "个人中心";
            if (key == "announce") return "公告中心";
            if (key == "settings") return "设置";
            if (key == "admin") return "管理后台";
            return "金和视频AI";
        }

        /// <summary>
        /// Uses the same keys as TitleOf. An unknown or null key gets the generic tag.
        /// </summary>
        public static string TagOf(string key)
        {
            if (key == "home") return "创作工作台";
            if (key == "studio") return "AI 生成";
            if (key == "video") return "AI 视频";
            if (key == "assets") return "素材资产";
            if (key == "tools") return "效率工具";
            if (key == "projects") return "项目管理";
            if (key == "canvas") return "可视化画布";
            if (key == "recent") return "生成记录";
            if (key == "membership") return "会员权益";
            if (key == "recharge") return "积分充值";
            if (key == "credits") return "积分明细";
            if (key == "invite") return "邀请有奖";
            if (key == "account") return "账户资料";
            if (key == "announce") return "平台公告";
            if (key == "settings") return "系统设置";
            if (key == "admin") return "管理员";
            return "工作台";
        }

        /// <summary>
        /// Page construction runs inside the try, so a failing page factory yields an error panel
        /// instead of an exception for the caller.
        /// </summary>
        public static FrameworkElement Create(AppCtx ctx, string key)
        {
            try
            {
                if (key == "home") return HomePage.Create(ctx);
                if (key == "studio") return StudioPage.Create(ctx);
                if (key == "video") return VideoPage.Create(ctx);
                if (key == "assets") return AssetsPage.Create(ctx);
                if (key == "tools") return ToolsPage.Create(ctx);
                if (key == "projects") return ProjectsPage.Create(ctx);
                if (key == "canvas") return CanvasPage.Create(ctx);
                if (key == "recent") return RecentPage.Create(ctx);
                if (key == "membership") return MembershipPage.Create(ctx);
                if (key == "recharge") return RechargePage.Create(ctx);
                if (key == "credits") return CreditsPage.Create(ctx);
                if (key == "invite") return InvitePage.Create(ctx);
                if (key == "account") return AccountPage.Create(ctx);
                if (key == "announce") return AnnouncePage.Create(ctx);
                if (key == "settings") return SettingsPage.Create(ctx);
                if (key == "admin")
                {
                    // This check repeats the one in Nav because Create("admin") can be called
                    // directly. A null ctx throws at IsAdmin, and the catch below turns that into
                    // an error panel.
                    if (!ctx.IsAdmin) return ErrorPanel(new Exception("当前账户没有管理员权限"));
                    return AdminCenterPage.Create(ctx);
                }
            }
            catch (Exception ex)
            {
                return ErrorPanel(ex);
            }
            // Reached for any key matching no branch. A null key yields the prefix with nothing
            // after it.
            return Placeholder("未知页面：" + key);
        }

        public static FrameworkElement ErrorPanel(Exception ex)
        {
            StackPanel sp = new StackPanel();
            sp.Margin = new Thickness(32);
            sp.Children.Add(Ui.Text("页面加载失败", "Text.PageTitle"));
            // ex.ToString() includes the exception type, message and stack trace, so the panel
            // shows the full failure detail.
            TextBlock tb = Ui.Text(ex.ToString(), "Text.Body");
            tb.TextWrapping = TextWrapping.Wrap;
            tb.Margin = new Thickness(0, 12, 0, 0);
            tb.Foreground = Ui.Brush("#E5484D");
            sp.Children.Add(tb);
            return new Border { Background = Brushes.White, CornerRadius = new CornerRadius(12), Padding = new Thickness(20), Child = sp };
        }

        public static FrameworkElement Placeholder(string text)
        {
            // This runs outside Create's try, so a missing "Card" resource makes FindResource
            // throw to whoever called Create or Placeholder.
            return new Border { Style = (Style)Application.Current.FindResource("Card"), Margin = new Thickness(28),
                Child = Ui.Text(text, "Text.Body") };
        }
    }
}
