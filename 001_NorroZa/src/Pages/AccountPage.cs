/*
 * Builds the WPF "personal center" page: an account card, a security card and an admin card for
 * admins on the left, with order and prompt-template lists on the right. Create wraps a single
 * StackPanel host in a ScrollViewer and hands out a self-referencing refresh delegate that makes
 * Build clear and refill that host from the current state of ctx. Every card and dialog receives
 * that delegate and calls it after a successful change, so the whole page is rebuilt from fresh
 * data rather than patched in place. Dialogs are opened with ctx.ShowDialog and closed with
 * ctx.CloseDialog. Each form shows its validation or service errors in a red TextBlock that stays
 * collapsed until needed. The only shared state in the class is the read-only AvatarColors table,
 * which user avatar indexes point into.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Shell;

namespace NorroZa.Pages
{
    // 个人中心（账户资料与个人内容）：
    //   左侧账户卡（头像 / 昵称 / 邮箱 / 个性签名 / 会员 / 余额 / 邀请码 / 账户安全）
    //   右侧内容区：订单记录 / 个人图片视频模板管理
    // 与计费、模板服务联动；资料编辑、修改密码均为真实表单并带校验。
    public static class AccountPage
    {
        // 头像预设底色（柔和、与暖纸风格吻合）
        private static readonly string[] AvatarColors = new string[]
        {
            "#1D201C", "#7E9C8E", "#B08968", "#5B7C8D",
            "#A26D6A", "#8C7E6A", "#6A7E8C", "#4B5D52"
        };

        // 创建“个人中心”根元素（含顶栏 + 账户卡 + 右侧内容）
        public static FrameworkElement Create(AppCtx ctx)
        {
            // The ScrollViewer is the element returned to the caller. Horizontal scrolling is
            // disabled so content is measured at the viewport width, which lets the star column in
            // Build take up the remaining space instead of growing without limit.
            ScrollViewer sv = new ScrollViewer();
            sv.Background = Ui.Brush("#F6F6F3");
            sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

            // The host survives every rebuild. Build only replaces its children, so the root
            // handed back by Create stays the same object for the life of the page.
            StackPanel host = new StackPanel();
            host.Margin = new Thickness(28, 24, 30, 34);
            sv.Content = host;

            // 登录/退出/资料变更后可刷新整个页面，使账户卡与内容区保持一致
            Action refresh = null;
            // The delegate captures the variable refresh, which is why it is declared as null
            // first. By the time the delegate runs, the variable already holds the delegate
            // itself, so each card built by Build receives a callback that rebuilds this same
            // host.
            refresh = delegate { Build(ctx, host, refresh); };

            // The first build runs synchronously, so the returned ScrollViewer already holds
            // content.
            refresh();
            return sv;
        }

        // ===================== 页面构建 =====================

        private static void Build(AppCtx ctx, StackPanel host, Action refresh)
        {
            // Clearing first drops every control from the previous build along with its handlers.
            // Each card then reads orders, templates, membership and the user from ctx again,
            // which is what makes a refresh reflect changes made by dialogs.
            host.Children.Clear();
            User u = ctx.CurrentUser;

            // 顶栏：标题 + 副标题 + 常用入口
            host.Children.Add(HeaderRow(ctx));

            // 未登录：空状态
            if (u == null)
            {
                // With no current user, only the header and a login prompt are shown. Returning
                // here keeps ProfileCard and the other cards, which dereference u, from running
                // with null.
                host.Children.Add(NotLoggedIn(ctx, refresh));
                return;
            }

            // The grid has three columns: a fixed 320 px account column, a 16 px gap, and a star
            // column for the order and template lists. That is why the right panel goes into
            // column 2 rather than column 1.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // ----------- 左：账户卡 -----------
            StackPanel left = new StackPanel();
            left.Children.Add(ProfileCard(ctx, u, refresh));
            left.Children.Add(SecurityCard(ctx, refresh));
            // The admin card depends on ctx.IsAdmin, while the role pill inside ProfileCard reads
            // u.IsAdmin. The two flags are read separately.
            if (ctx.IsAdmin) left.Children.Add(AdminCard(ctx));
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            // ----------- 右：订单 + 模板 -----------
            StackPanel right = new StackPanel();
            right.Children.Add(OrdersCard(ctx, refresh));
            right.Children.Add(TemplatesCard(ctx, refresh));
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);

            host.Children.Add(grid);
        }

        // 顶栏：标题 + 副标题 + 入口按钮
        private static FrameworkElement HeaderRow(AppCtx ctx)
        {
            StackPanel row = new StackPanel();
            row.Orientation = Orientation.Horizontal;

            // The admin shortcut uses the same ctx.IsAdmin check as the admin card in Build. The
            // row of buttons is then passed to Components.Header together with the title and
            // subtitle.
            if (ctx.IsAdmin)
            {
                Button admin = Ui.Button("管理后台", "Btn.Accent",
                    delegate { ctx.Navigate("admin"); });
                admin.Margin = new Thickness(0, 0, 8, 0);
                row.Children.Add(admin);
            }

            Button recharge = Ui.Button("充值积分", "Btn.Secondary",
                delegate { ctx.Navigate("recharge"); });
            recharge.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(recharge);

            Button membership = Ui.Button("会员中心", "Btn.Primary",
                delegate { ctx.Navigate("membership"); });
            row.Children.Add(membership);

            return Components.Header("个人中心", "管理你的账户资料、安全设置、订单与提示词模板。", row);
        }

        // 未登录空状态
        private static FrameworkElement NotLoggedIn(AppCtx ctx, Action refresh)
        {
            // A non-empty button text makes EmptyBlock show its action button. The delegate passed
            // here is its click action.
            return EmptyBlock(Glyph.User, "当前未登录", "登录后才能查看账户资料与个人内容。",
                "去登录", delegate
                {
                    // Any exception from the login window is discarded. The header and the page are
                    // still refreshed afterwards, whatever the outcome.
                    try
                    {
                        LoginWindow win = new LoginWindow(ctx);
                        // The login window is owned by the shell only when a shell exists.
                        // Otherwise it is shown as an unowned modal window.
                        if (ctx.Shell != null) win.Owner = ctx.Shell;
                        win.ShowDialog();
                    }
                    catch (Exception) { }
                    // The header is refreshed before the page. The rebuild then shows the account
                    // cards if the login window set a current user, or the empty state again if it
                    // did not.
                    ctx.RefreshHeader();
                    if (refresh != null) refresh();
                });
        }

        // 左侧：账户卡主体
        private static FrameworkElement ProfileCard(AppCtx ctx, User u, Action refresh)
        {
            Border card = new Border();
            card.Background = Brushes.White;
            card.BorderBrush = Ui.Brush("#E9E9E4");
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(16);
            card.Padding = new Thickness(20, 20, 20, 18);
            card.Margin = new Thickness(0, 0, 0, 14);

            StackPanel col = new StackPanel();

            // 头像 + 昵称/邮箱
            Grid headRow = new Grid();
            headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border av = new Border();
            av.Width = 66; av.Height = 66;
            av.CornerRadius = new CornerRadius(33);
            // AvatarColor maps the stored index onto the palette. Any out-of-range index falls
            // back to the second entry, so the avatar always has a background.
            av.Background = Ui.Brush(AvatarColor(u.AvatarColor));
            TextBlock avTxt = new TextBlock();
            // The avatar letter is the first UTF-16 character of DisplayName. A fixed fallback
            // character is used when the name is null or empty, which also keeps Substring from
            // failing on an empty string.
            avTxt.Text = string.IsNullOrEmpty(u.DisplayName) ? "金" : u.DisplayName.Substring(0, 1);
            avTxt.FontSize = 26;
            avTxt.FontWeight = FontWeights.Bold;
            avTxt.Foreground = Brushes.White;
            avTxt.HorizontalAlignment = HorizontalAlignment.Center;
            avTxt.VerticalAlignment = VerticalAlignment.Center;
            av.Child = avTxt;
            headRow.Children.Add(av);

            StackPanel info = new StackPanel();
            info.Margin = new Thickness(14, 0, 0, 0);
            info.VerticalAlignment = VerticalAlignment.Center;
            TextBlock name = Ui.Text(u.DisplayName, "Text.H1");
            name.TextWrapping = TextWrapping.Wrap;
            info.Children.Add(name);
            TextBlock email = Ui.Text(u.Email, "Text.Caption");
            email.FontSize = 11;
            email.Margin = new Thickness(0, 4, 0, 0);
            email.TextTrimming = TextTrimming.CharacterEllipsis;
            info.Children.Add(email);

            // 徽标行：角色 + 会员
            StackPanel tags = new StackPanel();
            tags.Orientation = Orientation.Horizontal;
            tags.Margin = new Thickness(0, 7, 0, 0);
            Border roleTag = Components.Pill(u.IsAdmin ? "管理员" : "普通用户",
                u.IsAdmin ? "#1D201C" : "#F0F2ED", u.IsAdmin ? "#FFFFFF" : "#5C6159", "");
            roleTag.Margin = new Thickness(0, 0, 6, 0);
            tags.Children.Add(roleTag);
            // Membership is read once. The same snapshot drives the membership pill here and the
            // expiry row further down.
            MembershipInfo mi = ctx.Membership;
            // An inactive membership shows a fixed label instead of TierName, and its pill uses
            // grey colours instead of green.
            string mtxt = mi.Active ? mi.TierName : "未开通会员";
            Border memTag = Components.Pill(mtxt,
                mi.Active ? "#EAF1EC" : "#F0F2ED", mi.Active ? "#5F8070" : "#969A91", "");
            tags.Children.Add(memTag);
            info.Children.Add(tags);

            Grid.SetColumn(info, 1);
            headRow.Children.Add(info);
            col.Children.Add(headRow);

            // 个性签名
            string sign = string.IsNullOrEmpty(u.Signature) ? "这个人很神秘，还没有留下签名。" : u.Signature;
            TextBlock signTxt = Ui.Text(sign, "Text.Body");
            signTxt.FontSize = 12;
            signTxt.TextWrapping = TextWrapping.Wrap;
            signTxt.Margin = new Thickness(0, 14, 0, 0);
            signTxt.Foreground = Ui.Brush("#5C6159");
            col.Children.Add(signTxt);

            // 分隔线
            Border sepTop = new Border();
            sepTop.Height = 1;
            sepTop.Background = Ui.Brush("#F0F1EC");
            sepTop.Margin = new Thickness(0, 14, 0, 10);
            col.Children.Add(sepTop);

            // 信息行：会员到期 / 余额 / 注册 / 最近登录
            AddInfo(col, "会员到期", mi.Active
                ? Fmt.Date(mi.ExpireAt) + "（剩余 " + mi.DaysLeft + " 天）"
                : "未开通");
            // The balance comes from ctx.Billing.TotalPoints for this user and is formatted by
            // Fmt.Num at build time. It changes only on the next refresh.
            AddInfo(col, "积分余额", Fmt.Num(ctx.Billing.TotalPoints(u)));
            AddInfo(col, "注册时间", Fmt.Date(u.CreatedAt));
            AddInfo(col, "最近登录", Fmt.DateTime(u.LastLoginAt));

            // 邀请码行
            Grid invRow = new Grid();
            invRow.Margin = new Thickness(0, 4, 0, 0);
            // The 58 px label column matches the one in AddInfo, so the invite label lines up with
            // the info rows above it. The auto-width third column holds the copy button.
            invRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            invRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            invRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock invL = Ui.Text("邀请码", "Text.Caption");
            invL.FontSize = 11;
            invRow.Children.Add(invL);
            TextBlock invV = Ui.Text(u.InviteCode, "Text.Caption");
            invV.FontSize = 11.5;
            invV.FontWeight = FontWeights.SemiBold;
            invV.Foreground = Ui.Brush("#434840");
            Grid.SetColumn(invV, 1);
            invRow.Children.Add(invV);
            Button copyInv = Ui.Button("复制", "Btn.Small", delegate
            {
                // The copy action goes through ctx.Invite.CopyLink rather than copying the text
                // shown in invV. The toast follows unconditionally.
                ctx.Invite.CopyLink();
                ctx.Toast("邀请链接已复制到剪贴板");
            });
            copyInv.Height = 24;
            copyInv.Padding = new Thickness(8, 0, 8, 0);
            Grid.SetColumn(copyInv, 2);
            invRow.Children.Add(copyInv);
            col.Children.Add(invRow);

            // 资料编辑区入口
            WrapPanel editRow = new WrapPanel();
            editRow.Margin = new Thickness(0, 16, 0, 0);
            Button editBtn = Ui.Button("编辑资料", "Btn.Primary",
                delegate { EditProfileDialog(ctx, u, refresh); });
            editBtn.Margin = new Thickness(0, 0, 8, 8);
            editRow.Children.Add(editBtn);
            Button avBtn = Ui.Button("更换头像颜色", "Btn.Secondary",
                delegate { AvatarDialog(ctx, u, refresh); });
            avBtn.Margin = new Thickness(0, 0, 8, 8);
            editRow.Children.Add(avBtn);
            col.Children.Add(editRow);

            card.Child = col;
            return card;
        }

        // 信息行（左标签 + 右值）
        private static void AddInfo(StackPanel sp, string label, string value)
        {
            // AddInfo appends one label/value row to the given panel, using a fixed 58 px label
            // column and a star value column.
            Grid row = new Grid();
            row.Margin = new Thickness(0, 0, 0, 7);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock l = Ui.Text(label, "Text.Caption");
            l.FontSize = 11;
            row.Children.Add(l);
            // A null or empty value, such as an empty formatted date, is shown as "-" so the row
            // never collapses to a bare label.
            TextBlock v = Ui.Text(string.IsNullOrEmpty(value) ? "-" : value, "Text.Caption");
            v.FontSize = 11.5;
            v.Foreground = Ui.Brush("#434840");
            // Together with the star column, trimming makes long values end in an ellipsis instead
            // of widening the 320 px card.
            v.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(v, 1);
            row.Children.Add(v);
            sp.Children.Add(row);
        }

        // 账户安全卡
        private static FrameworkElement SecurityCard(AppCtx ctx, Action refresh)
        {
            Border card = new Border();
            card.Background = Brushes.White;
            card.BorderBrush = Ui.Brush("#E9E9E4");
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(16);
            card.Padding = new Thickness(20, 18, 20, 18);
            card.Margin = new Thickness(0, 0, 0, 14);

            StackPanel col = new StackPanel();
            TextBlock t = Ui.Text("账户安全", "Text.H2");
            t.FontSize = 15;
            col.Children.Add(t);

            // 登录密码说明 + 改密按钮
            Grid pwdRow = new Grid();
            pwdRow.Margin = new Thickness(0, 12, 0, 0);
            pwdRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pwdRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel pInfo = new StackPanel();
            TextBlock pl = Ui.Text("登录密码", "Text.Body");
            pl.FontSize = 12.5;
            pInfo.Children.Add(pl);
            TextBlock pv = Ui.Text("定期修改密码，保障账户与积分安全。", "Text.Caption");
            pv.FontSize = 10.5;
            pv.Margin = new Thickness(0, 3, 0, 0);
            pInfo.Children.Add(pv);
            pwdRow.Children.Add(pInfo);
            Button changePwd = Ui.Button("修改密码", "Btn.Secondary",
                delegate { ChangePasswordDialog(ctx, refresh); });
            changePwd.Height = 30;
            changePwd.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(changePwd, 1);
            pwdRow.Children.Add(changePwd);
            col.Children.Add(pwdRow);

            // 邮箱验证状态
            Grid emailRow = new Grid();
            emailRow.Margin = new Thickness(0, 14, 0, 0);
            emailRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            emailRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel eInfo = new StackPanel();
            TextBlock el = Ui.Text("邮箱验证", "Text.Body");
            el.FontSize = 12.5;
            eInfo.Children.Add(el);
            // This card reads ctx.CurrentUser directly instead of receiving the user. A null user
            // yields "-" for the email and "unverified" for the status tag.
            TextBlock ev = Ui.Text(ctx.CurrentUser == null ? "-" : ctx.CurrentUser.Email, "Text.Caption");
            ev.FontSize = 10.5;
            ev.Margin = new Thickness(0, 3, 0, 0);
            ev.TextTrimming = TextTrimming.CharacterEllipsis;
            eInfo.Children.Add(ev);
            emailRow.Children.Add(eInfo);
            Border ver = Ui.Tag(ctx.CurrentUser != null && ctx.CurrentUser.EmailVerified ? "已验证" : "未验证", "Tag.Green");
            ver.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(ver, 1);
            emailRow.Children.Add(ver);
            col.Children.Add(emailRow);

            Border sep = new Border();
            sep.Height = 1;
            sep.Background = Ui.Brush("#F0F1EC");
            sep.Margin = new Thickness(0, 16, 0, 14);
            col.Children.Add(sep);

            // 退出登录
            Button logout = Ui.Button("退出登录", "Btn.Danger", delegate { Logout(ctx); });
            logout.Height = 34;
            logout.HorizontalAlignment = HorizontalAlignment.Stretch;
            col.Children.Add(logout);

            card.Child = col;
            return card;
        }

        // 管理员入口卡（后台）
        private static FrameworkElement AdminCard(AppCtx ctx)
        {
            Border card = new Border();
            card.Background = Ui.Gradient("#F2F7F3", "#FBF6EC", 30);
            card.BorderBrush = Ui.Brush("#DCE8DF");
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(16);
            card.Padding = new Thickness(20, 18, 20, 18);

            StackPanel col = new StackPanel();
            StackPanel head = new StackPanel();
            head.Orientation = Orientation.Horizontal;
            TextBlock g = Ui.Ico(Glyph.Lock, 14, Ui.Brush("#5F8070"));
            g.Margin = new Thickness(0, 0, 7, 0);
            head.Children.Add(g);
            TextBlock t = Ui.Text("管理员入口", "Text.H2");
            t.FontSize = 15;
            head.Children.Add(t);
            col.Children.Add(head);

            TextBlock desc = Ui.Text("配置 AI 接口与模型、管理套餐订单、用户与站点参数。", "Text.Caption");
            desc.FontSize = 11.5;
            desc.TextWrapping = TextWrapping.Wrap;
            desc.Margin = new Thickness(0, 7, 0, 12);
            col.Children.Add(desc);

            // This card navigates to the same "admin" route as the header's admin button.
            Button go = Ui.Button("进入管理后台", "Btn.Accent",
                delegate { ctx.Navigate("admin"); });
            go.Height = 34;
            go.HorizontalAlignment = HorizontalAlignment.Stretch;
            col.Children.Add(go);

            card.Child = col;
            return card;
        }

        // 右侧：订单记录
        private static FrameworkElement OrdersCard(AppCtx ctx, Action refresh)
        {
            Border card = new Border();
            card.Background = Brushes.White;
            card.BorderBrush = Ui.Brush("#E9E9E4");
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(16);

            StackPanel col = new StackPanel();

            // 标题行
            Grid head = new Grid();
            head.Margin = new Thickness(20, 16, 20, 12);
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock t = Ui.Text("我的订单", "Text.H2");
            t.FontSize = 15;
            head.Children.Add(t);

            // Orders are fetched on every build and listed in the order MyOrders returns them. The
            // count in the title row is the size of that same list.
            List<RechargeOrder> orders = ctx.Billing.MyOrders();
            StackPanel right = new StackPanel();
            right.Orientation = Orientation.Horizontal;
            right.VerticalAlignment = VerticalAlignment.Center;
            TextBlock cnt = Ui.Text("共 " + orders.Count + " 笔", "Text.Caption");
            cnt.FontSize = 11;
            cnt.Margin = new Thickness(0, 0, 10, 0);
            right.Children.Add(cnt);
            Button toRecharge = Ui.Button("去充值", "Btn.Small",
                delegate { ctx.Navigate("recharge"); });
            toRecharge.Height = 28;
            right.Children.Add(toRecharge);
            Grid.SetColumn(right, 1);
            head.Children.Add(right);
            col.Children.Add(head);

            // 订单列表（复用页面通用组件风格：表头 + 行）
            if (orders.Count == 0)
            {
                col.Children.Add(EmptyBlock(Glyph.Wallet, "还没有订单", "充值或开通会员后，订单会显示在这里。",
                    "", null));
            }
            else
            {
                col.Children.Add(OrderHeader());
                for (int i = 0; i < orders.Count; i++)
                {
                    // The last flag is true only for the final order. It removes that row's bottom
                    // divider so the list does not end with a line against the card edge.
                    col.Children.Add(OrderRow(ctx, orders[i], i == orders.Count - 1, refresh));
                }
            }

            card.Child = col;
            card.Margin = new Thickness(0, 0, 0, 14);
            return card;
        }

        /// <summary>
        /// Builds the table header. Its five column widths (star, 88, 76, 116, 80) and its 20 px
        /// side padding must match OrderRow exactly, or the labels will drift from the cells below
        /// them.
        /// </summary>
        private static FrameworkElement OrderHeader()
        {
            Grid h = new Grid();
            h.Height = 34;
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(116) });
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            AddHead(h, 0, "套餐"); AddHead(h, 1, "金额"); AddHead(h, 2, "积分"); AddHead(h, 3, "时间"); AddHead(h, 4, "操作");

            Border b = new Border();
            b.Background = Ui.Brush("#FAFAF7");
            b.BorderBrush = Ui.Brush("#F0F1EC");
            b.BorderThickness = new Thickness(0, 1, 0, 1);
            b.Padding = new Thickness(20, 0, 20, 0);
            b.Child = h;
            return b;
        }

        /// <summary>
        /// Builds one order row in the same five-column layout: title and status, amount, points,
        /// date, and an action cell. It is wrapped in a Border that draws the divider below the
        /// row.
        /// </summary>
        private static FrameworkElement OrderRow(AppCtx ctx, RechargeOrder o, bool last, Action refresh)
        {
            Grid row = new Grid();
            row.Height = 46;
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(116) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

            StackPanel nameCol = new StackPanel();
            nameCol.VerticalAlignment = VerticalAlignment.Center;
            TextBlock t1 = Ui.Text(o.Title, "Text.Body");
            t1.FontSize = 12.5;
            t1.FontWeight = FontWeights.SemiBold;
            t1.Foreground = Ui.Brush("#1E211C");
            t1.TextTrimming = TextTrimming.CharacterEllipsis;
            nameCol.Children.Add(t1);
            // The subtitle is the status, followed by " · " and the payment method only when a
            // method is set. For example, a pending order with no method shows just its status.
            TextBlock t2 = Ui.Text(o.Status + (string.IsNullOrEmpty(o.PayMethod) ? "" : " · " + o.PayMethod), "Text.Caption");
            t2.FontSize = 10.5;
            t2.Margin = new Thickness(0, 2, 0, 0);
            nameCol.Children.Add(t2);
            SetCell(row, 0, nameCol);

            TextBlock t3 = Ui.Text(Fmt.Money(o.Amount), "Text.Body");
            t3.FontSize = 12.5;
            SetCell(row, 1, t3);

            // Points are always shown with a leading "+", as amounts added by the order.
            TextBlock t4 = Ui.Text("+" + Fmt.Num(o.Points), "Text.Caption");
            t4.FontSize = 12;
            t4.Foreground = Ui.Brush("#5F8070");
            SetCell(row, 2, t4);

            TextBlock t5 = Ui.Text(Fmt.Date(o.CreatedAt), "Text.Caption");
            t5.FontSize = 11.5;
            SetCell(row, 3, t5);

            // 操作列：待支付给去支付按钮，其余给状态文字
            if (o.Status == "待支付")
            {
                Button pay = Ui.Button("去支付", "Btn.Small", delegate
                {
                    // The pay dialog receives a callback that rebuilds the whole page, so the new
                    // order status and point balance appear once that callback is invoked.
                    Components.ShowPayDialog(ctx, o, delegate { if (refresh != null) refresh(); });
                });
                pay.Height = 26;
                pay.HorizontalAlignment = HorizontalAlignment.Left;
                SetCell(row, 4, pay);
            }
            else
            {
                TextBlock st = Ui.Text(o.Status == "已支付" ? "已完成" : o.Status, "Text.Caption");
                st.FontSize = 11.5;
                SetCell(row, 4, st);
            }

            Border wrap = new Border();
            wrap.Padding = new Thickness(20, 0, 20, 0);
            wrap.BorderBrush = Ui.Brush("#F4F5F0");
            // The bottom border is 1 px on every row except the last one.
            wrap.BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1);
            wrap.Child = row;
            return wrap;
        }

        // 右侧：个人图片/视频模板管理
        private static FrameworkElement TemplatesCard(AppCtx ctx, Action refresh)
        {
            Border card = new Border();
            card.Background = Brushes.White;
            card.BorderBrush = Ui.Brush("#E9E9E4");
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(16);

            StackPanel col = new StackPanel();

            // 标题行（含“新建模板”）
            Grid head = new Grid();
            head.Margin = new Thickness(20, 16, 20, 12);
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel headL = new StackPanel();
            TextBlock t = Ui.Text("我的模板", "Text.H2");
            t.FontSize = 15;
            headL.Children.Add(t);
            // Templates come from ctx.Templates.Mine(). The subtitle counts public entries in that
            // list separately, so the list can hold both public and the user's own templates.
            List<PromptTemplate> tpls = ctx.Templates.Mine();
            // The two counts split the same list. For example, 5 templates of which 2 are public
            // show 2 public and 3 mine. PublicCount scans the list once for each of its two calls.
            TextBlock sub = Ui.Text("公共模板 " + Fmt.Num(PublicCount(tpls)) + " 个 · 我的模板 "
                + Fmt.Num(tpls.Count - PublicCount(tpls)) + " 个", "Text.Caption");
            sub.FontSize = 11;
            sub.Margin = new Thickness(0, 4, 0, 0);
            headL.Children.Add(sub);
            head.Children.Add(headL);

            Button create = Ui.Button("新建模板", "Btn.Primary",
                delegate { TemplateDialog(ctx, null, refresh); });
            create.Height = 30;
            create.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(create, 1);
            head.Children.Add(create);
            col.Children.Add(head);

            // 模板列表
            if (tpls.Count == 0)
            {
                col.Children.Add(EmptyBlock(Glyph.Star, "还没有提示词模板",
                    "把常用的提示词保存为模板，创作时一键使用。",
                    "新建模板", delegate { TemplateDialog(ctx, null, refresh); }));
            }
            else
            {
                for (int i = 0; i < tpls.Count; i++)
                {
                    col.Children.Add(TemplateRow(ctx, tpls[i], i == tpls.Count - 1, refresh));
                }
            }

            card.Child = col;
            return card;
        }

        // 公共/我的模板计数（用于副标题）
        private static int PublicCount(List<PromptTemplate> tpls)
        {
            int n = 0;
            for (int i = 0; i < tpls.Count; i++) if (tpls[i].Public) n++;
            return n;
        }

        // 单条模板行：名称 + 使用/编辑/删除
        private static FrameworkElement TemplateRow(AppCtx ctx, PromptTemplate tpl, bool last, Action refresh)
        {
            // Ownership is decided by comparing the template's email with the current user's
            // email, not by the Public flag. Owned templates get edit and delete buttons, and all
            // others get a copy button.
            bool mine = (ctx.CurrentUser != null && tpl.UserEmail == ctx.CurrentUser.Email);

            Grid row = new Grid();
            row.Margin = new Thickness(20, 11, 20, 11);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 左：名称 + 类型 + 提示词预览
            StackPanel left = new StackPanel();
            StackPanel nameRow = new StackPanel();
            nameRow.Orientation = Orientation.Horizontal;
            TextBlock nm = Ui.Text(tpl.Name, "Text.Body");
            nm.FontSize = 13;
            nm.FontWeight = FontWeights.SemiBold;
            nm.Foreground = Ui.Brush("#1E211C");
            nm.TextTrimming = TextTrimming.CharacterEllipsis;
            // Capping the name width keeps the kind and scope tags visible after a long name,
            // which is trimmed with an ellipsis instead.
            nm.MaxWidth = 260;
            nameRow.Children.Add(nm);
            // Only a Kind of exactly "video" is labelled as video. Any other value is shown as an
            // image template.
            Border kind = Ui.Tag(tpl.Kind == "video" ? "视频" : "图片",
                tpl.Kind == "video" ? "Tag.Blue" : "Tag.Green");
            kind.Margin = new Thickness(8, 0, 0, 0);
            nameRow.Children.Add(kind);
            Border scope = Ui.Tag(tpl.Public ? "公共" : "我的", "Tag.Gray");
            scope.Margin = new Thickness(6, 0, 0, 0);
            nameRow.Children.Add(scope);
            left.Children.Add(nameRow);
            TextBlock prev = Ui.Text(tpl.Prompt, "Text.Caption");
            prev.FontSize = 11.5;
            prev.TextTrimming = TextTrimming.CharacterEllipsis;
            prev.Margin = new Thickness(0, 5, 0, 0);
            left.Children.Add(prev);
            row.Children.Add(left);

            // 右：操作按钮
            WrapPanel ops = new WrapPanel();
            ops.VerticalAlignment = VerticalAlignment.Center;
            Button use = Ui.Button("使用", "Btn.Small", delegate
            {
                ctx.Toast("已载入模板，前往创作工作台");
                // Using a template only passes its prompt as the second argument of OpenStudio,
                // with empty strings for the other two arguments.
                ctx.OpenStudio("", tpl.Prompt, "");
            });
            use.Margin = new Thickness(0, 0, 6, 0);
            ops.Children.Add(use);
            if (mine)
            {
                Button edit = Ui.Button("编辑", "Btn.Small", delegate
                    { TemplateDialog(ctx, tpl, refresh); });
                edit.Margin = new Thickness(0, 0, 6, 0);
                ops.Children.Add(edit);
                Button del = Ui.Button("删除", "Btn.Small", delegate
                {
                    // Deletion asks for confirmation first. Declining returns before anything is
                    // changed.
                    if (!ctx.Confirm("删除模板", "确定删除模板「" + tpl.Name + "」吗？")) return;
                    // The result of Delete is not inspected. The toast and the page rebuild follow
                    // in every case.
                    ctx.Templates.Delete(tpl.Id);
                    ctx.Toast("模板已删除");
                    if (refresh != null) refresh();
                });
                ops.Children.Add(del);
            }
            else
            {
                // 公共模板：可复制到我的模板后编辑
                Button copy = Ui.Button("复制到我的", "Btn.Small", delegate
                {
                    // Saving with a null id creates a new template under the same name plus a "
                    // 副本" suffix, copying the prompt and kind. A null result is treated as
                    // failure: a toast is shown and the page is not rebuilt.
                    if (ctx.Templates.Save(null, tpl.Name + " 副本", tpl.Prompt, tpl.Kind) == null) { ctx.Toast("复制失败，请稍后重试"); return; }
                    ctx.Toast("已复制到我的模板");
                    if (refresh != null) refresh();
                });
                ops.Children.Add(copy);
            }
            Grid.SetColumn(ops, 1);
            row.Children.Add(ops);

            Border wrap = new Border();
            // The padding is zero because the inner row's 20/11 px margin already provides the
            // inset. The Border only draws the divider.
            wrap.Padding = new Thickness(0, 0, 0, 0);
            wrap.BorderBrush = Ui.Brush("#F4F5F0");
            wrap.BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1);
            wrap.Child = row;
            return wrap;
        }

        // 表头辅助：把单元格放进对应列并垂直居中
        private static void AddHead(Grid g, int col, string text)
        {
            TextBlock h = Ui.Text(text, "Text.Caption");
            h.FontSize = 11;
            h.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(h, col);
            g.Children.Add(h);
        }

        // 表格单元格辅助：把控件放进对应列并垂直居中
        private static void SetCell(Grid g, int col, UIElement el)
        {
            // Only FrameworkElements can take VerticalAlignment. Any other UIElement is placed in
            // its column unchanged.
            FrameworkElement fe = el as FrameworkElement;
            if (fe != null) fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(el, col);
            g.Children.Add(el);
        }

        // ===================== 对话框 =====================

        // 头像底色
        private static string AvatarColor(int index)
        {
            // Negative indexes and indexes of 8 or more fall back to the second palette entry.
            // Valid indexes 0 to 7 map directly onto the array.
            if (index < 0 || index >= AvatarColors.Length) return AvatarColors[1];
            return AvatarColors[index];
        }

        // 编辑资料（昵称 + 个性签名）
        private static void EditProfileDialog(AppCtx ctx, User u, Action refresh)
        {
            StackPanel sp = new StackPanel();

            sp.Children.Add(Label("昵称"));
            TextBox name = new TextBox();
            name.Style = (Style)Application.Current.FindResource("Input");
            // The nickname box starts from NickName and is capped at 20 characters by MaxLength.
            // The empty check in the save handler supplies the lower bound of the 1–20 range that
            // the hint describes.
            name.Text = u.NickName;
            name.MaxLength = 20;
            sp.Children.Add(name);
            TextBlock tip1 = Ui.Text("昵称长度为 1-20 个字符。", "Text.Caption");
            tip1.FontSize = 11;
            tip1.Margin = new Thickness(0, 5, 0, 12);
            sp.Children.Add(tip1);

            sp.Children.Add(Label("个性签名"));
            TextBox sign = new TextBox();
            sign.Style = (Style)Application.Current.FindResource("InputArea");
            sign.Height = 96;
            sign.MaxLength = 120;
            // A null signature is shown as an empty box so the TextBox never holds null.
            sign.Text = u.Signature == null ? "" : u.Signature;
            sp.Children.Add(sign);

            TextBlock err = Ui.Text("", "Text.Caption");
            err.Foreground = Ui.Brush("#E5484D");
            err.FontSize = 11.5;
            err.Margin = new Thickness(0, 8, 0, 0);
            err.Visibility = Visibility.Collapsed;
            sp.Children.Add(err);

            StackPanel foot = new StackPanel();
            foot.Orientation = Orientation.Horizontal;
            foot.HorizontalAlignment = HorizontalAlignment.Right;
            foot.Margin = new Thickness(0, 14, 0, 0);

            Button cancel = Ui.Button("取消", "Btn.Secondary", delegate { ctx.CloseDialog(); });
            cancel.Margin = new Thickness(0, 0, 8, 0);
            foot.Children.Add(cancel);
            Button save = Ui.Button("保存资料", "Btn.Primary", delegate
            {
                // The nickname is trimmed before the empty check, so input made only of spaces is
                // rejected. The signature is passed on as typed, without trimming.
                string nn = name.Text == null ? "" : name.Text.Trim();
                if (nn.Length == 0) { err.Text = "昵称不能为空"; err.Visibility = Visibility.Visible; return; }
                // UpdateProfile's outcome is not checked. The header is refreshed in case it shows
                // the name, the dialog closes, and the page is rebuilt to show the new values.
                ctx.Auth.UpdateProfile(nn, sign.Text);
                ctx.RefreshHeader();
                ctx.CloseDialog();
                ctx.Toast("资料已更新");
                if (refresh != null) refresh();
            });
            foot.Children.Add(save);
            sp.Children.Add(foot);

            ctx.ShowDialog("编辑资料", sp, 520, 400);
        }

        private static TextBlock Label(string text)
        {
            TextBlock l = Ui.Text(text, "Text.Label");
            l.Margin = new Thickness(0, 0, 0, 6);
            return l;
        }

        // 更换头像底色
        private static void AvatarDialog(AppCtx ctx, User u, Action refresh)
        {
            StackPanel sp = new StackPanel();
            TextBlock tip = Ui.Text("选择一个头像底色，会显示在个人中心与侧边栏。", "Text.Caption");
            tip.FontSize = 11.5;
            tip.Margin = new Thickness(0, 0, 0, 12);
            sp.Children.Add(tip);

            WrapPanel panel = new WrapPanel();
            // The current index is marked with a 3 px border and a check glyph. If the stored
            // index is out of range, no bubble is marked, even though the avatar falls back to the
            // second colour.
            int current = u.AvatarColor;
            for (int i = 0; i < AvatarColors.Length; i++)
            {
                // The loop variable of a C# for loop is a single variable shared by all
                // iterations. Without this per-iteration copy, every click handler would see the
                // final value, 8.
                int idx = i;
                Border bubble = new Border();
                bubble.Width = 54; bubble.Height = 54;
                bubble.CornerRadius = new CornerRadius(27);
                bubble.Background = Ui.Brush(AvatarColors[i]);
                bubble.Margin = new Thickness(0, 0, 12, 12);
                bubble.Cursor = System.Windows.Input.Cursors.Hand;
                bubble.BorderThickness = new Thickness(i == current ? 3 : 0);
                bubble.BorderBrush = Ui.Brush("#1D201C");
                if (i == current)
                {
                    TextBlock check = Ui.Ico(Glyph.Check, 18, Brushes.White);
                    check.HorizontalAlignment = HorizontalAlignment.Center;
                    check.VerticalAlignment = VerticalAlignment.Center;
                    bubble.Child = check;
                }
                bubble.MouseLeftButtonUp += delegate
                {
                    // Picking a colour takes effect immediately: there is no separate save step,
                    // and the dialog closes and the page rebuilds with the new avatar.
                    ctx.Auth.UpdateAvatar(idx);
                    ctx.CloseDialog();
                    ctx.Toast("头像颜色已更新");
                    if (refresh != null) refresh();
                };
                panel.Children.Add(bubble);
            }
            sp.Children.Add(panel);

            StackPanel foot = new StackPanel();
            foot.Orientation = Orientation.Horizontal;
            foot.HorizontalAlignment = HorizontalAlignment.Right;
            foot.Margin = new Thickness(0, 10, 0, 0);
            Button cancel = Ui.Button("取消", "Btn.Secondary", delegate { ctx.CloseDialog(); });
            foot.Children.Add(cancel);
            sp.Children.Add(foot);

            ctx.ShowDialog("更换头像颜色", sp, 420, 260);
        }

        // 修改密码（原/新/确认）
        private static void ChangePasswordDialog(AppCtx ctx, Action refresh)
        {
            StackPanel sp = new StackPanel();

            sp.Children.Add(Label("原密码"));
            PasswordBox old = StyledPasswordBox();
            sp.Children.Add(old);
            sp.Children.Add(Spacer(10));

            sp.Children.Add(Label("新密码"));
            PasswordBox np = StyledPasswordBox();
            sp.Children.Add(np);
            TextBlock tip = Ui.Text("新密码至少 8 位，建议包含字母、数字与符号。", "Text.Caption");
            tip.FontSize = 11;
            tip.Margin = new Thickness(0, 5, 0, 10);
            sp.Children.Add(tip);

            sp.Children.Add(Label("确认新密码"));
            PasswordBox cp = StyledPasswordBox();
            sp.Children.Add(cp);

            TextBlock err = Ui.Text("", "Text.Caption");
            err.Foreground = Ui.Brush("#E5484D");
            err.FontSize = 11.5;
            err.Margin = new Thickness(0, 8, 0, 0);
            err.Visibility = Visibility.Collapsed;
            sp.Children.Add(err);

            StackPanel foot = new StackPanel();
            foot.Orientation = Orientation.Horizontal;
            foot.HorizontalAlignment = HorizontalAlignment.Right;
            foot.Margin = new Thickness(0, 14, 0, 0);

            Button cancel = Ui.Button("取消", "Btn.Secondary", delegate { ctx.CloseDialog(); });
            cancel.Margin = new Thickness(0, 0, 8, 0);
            foot.Children.Add(cancel);
            Button save = Ui.Button("确认修改", "Btn.Primary", delegate
            {
                // Only the match between the new password and its confirmation is checked locally,
                // so two empty boxes pass this check. The length rule and the old-password check
                // are left to ChangePassword, whose message is shown on failure.
                if (np.Password != cp.Password)
                {
                    err.Text = "两次输入的新密码不一致"; err.Visibility = Visibility.Visible; return;
                }
                string emsg;
                // On success the dialog closes and the page is rebuilt. On failure it stays open
                // with the service's message so the user can correct the input.
                if (ctx.Auth.ChangePassword(old.Password, np.Password, out emsg))
                {
                    ctx.CloseDialog();
                    ctx.Toast("密码修改成功，请牢记新密码");
                    if (refresh != null) refresh();
                }
                else
                {
                    err.Text = emsg; err.Visibility = Visibility.Visible;
                }
            });
            foot.Children.Add(save);
            sp.Children.Add(foot);

            ctx.ShowDialog("修改密码", sp, 500, 430);
        }

        // PasswordBox 统一样式
        private static PasswordBox StyledPasswordBox()
        {
            // Every password box in the dialog gets the "Pass" style and the same 64-character
            // limit.
            PasswordBox p = new PasswordBox();
            p.Style = (Style)Application.Current.FindResource("Pass");
            p.MaxLength = 64;
            return p;
        }

        // 间距辅助
        private static TextBlock Spacer(double height)
        {
            // An empty TextBlock with a fixed height is used only to add vertical space between
            // form groups.
            return new TextBlock { Height = height };
        }

        // 模板新建/编辑
        private static void TemplateDialog(AppCtx ctx, PromptTemplate editing, Action refresh)
        {
            // A null template means create mode. isEdit then selects the prefilled values, the
            // button text, the dialog title and whether Save receives an id.
            bool isEdit = (editing != null);
            StackPanel sp = new StackPanel();

            sp.Children.Add(Label("模板名称"));
            TextBox name = new TextBox();
            name.Style = (Style)Application.Current.FindResource("Input");
            name.MaxLength = 30;
            name.Text = isEdit ? editing.Name : "";
            sp.Children.Add(name);

            // 类型选择：图片 / 视频（Segmented）
            StackPanel typeRow = new StackPanel();
            typeRow.Orientation = Orientation.Horizontal;
            typeRow.Margin = new Thickness(0, 12, 0, 0);
            TextBlock typeLabel = Ui.Text("适用类型", "Text.Label");
            typeLabel.Margin = new Thickness(0, 0, 10, 0);
            typeLabel.VerticalAlignment = VerticalAlignment.Center;
            typeRow.Children.Add(typeLabel);
            // The one-element array is a mutable holder that the segmented control's callback
            // writes into. The save handler reads kindState[0] when it is clicked, so it always
            // sees the last selection.
            string[] kindState = new string[1];
            // When editing, any Kind other than "video" is normalised to "image". A new template
            // starts as "image".
            kindState[0] = isEdit ? (editing.Kind == "video" ? "video" : "image") : "image";
            string[] kinds = new string[] { "图片", "视频" };
            // The initial segment index follows the order of kinds: 0 selects the image label and
            // 1 the video label, matching the mapping in the callback below.
            int initKind = (kindState[0] == "video") ? 1 : 0;
            FrameworkElement seg = Components.Segmented(kinds, initKind, delegate(int idx)
            {
                kindState[0] = (idx == 1) ? "video" : "image";
            });
            typeRow.Children.Add(seg);
            sp.Children.Add(typeRow);

            TextBlock promptLabel = Ui.Text("提示词", "Text.Label");
            promptLabel.Margin = new Thickness(0, 14, 0, 6);
            sp.Children.Add(promptLabel);
            TextBox prompt = new TextBox();
            prompt.Style = (Style)Application.Current.FindResource("InputArea");
            prompt.Height = 132;
            prompt.TextWrapping = TextWrapping.Wrap;
            prompt.AcceptsReturn = true;
            prompt.Text = isEdit ? editing.Prompt : "";
            sp.Children.Add(prompt);
            TextBlock tip = Ui.Text("模板会保存在个人中心，创作时可一键载入。", "Text.Caption");
            tip.FontSize = 11;
            tip.Margin = new Thickness(0, 5, 0, 0);
            sp.Children.Add(tip);

            TextBlock err = Ui.Text("", "Text.Caption");
            err.Foreground = Ui.Brush("#E5484D");
            err.FontSize = 11.5;
            err.Margin = new Thickness(0, 8, 0, 0);
            err.Visibility = Visibility.Collapsed;
            sp.Children.Add(err);

            StackPanel foot = new StackPanel();
            foot.Orientation = Orientation.Horizontal;
            foot.HorizontalAlignment = HorizontalAlignment.Right;
            foot.Margin = new Thickness(0, 14, 0, 0);

            Button cancel = Ui.Button("取消", "Btn.Secondary", delegate { ctx.CloseDialog(); });
            cancel.Margin = new Thickness(0, 0, 8, 0);
            foot.Children.Add(cancel);
            Button save = Ui.Button(isEdit ? "保存模板" : "创建模板", "Btn.Primary", delegate
            {
                // Both name and prompt are trimmed before validation and saving. Text made only of
                // whitespace therefore fails the checks below, and the stored text carries no
                // surrounding spaces.
                string nm = name.Text == null ? "" : name.Text.Trim();
                string pv = prompt.Text == null ? "" : prompt.Text.Trim();
                if (nm.Length == 0) { err.Text = "请输入模板名称"; err.Visibility = Visibility.Visible; return; }
                if (pv.Length == 0) { err.Text = "请输入提示词内容"; err.Visibility = Visibility.Visible; return; }
                // Save receives the existing id in edit mode, which updates that template, and
                // null in create mode, which adds a new one.
                PromptTemplate saved = ctx.Templates.Save(isEdit ? editing.Id : null, nm, pv, kindState[0]);
                // A null result keeps the dialog open with an error, so the user's input is not
                // lost.
                if (saved == null) { err.Text = "保存失败，请稍后重试"; err.Visibility = Visibility.Visible; return; }
                ctx.CloseDialog();
                ctx.Toast(isEdit ? "模板已更新" : "模板已创建");
                if (refresh != null) refresh();
            });
            foot.Children.Add(save);
            sp.Children.Add(foot);

            ctx.ShowDialog(isEdit ? "编辑模板" : "新建模板", sp, 560, 500);
        }

        // 退出登录（需确认）
        private static void Logout(AppCtx ctx)
        {
            // Logging out requires confirmation. Cancelling leaves the session and the page
            // untouched.
            if (!ctx.Confirm("退出登录", "确定要退出当前账户吗？退出后需要重新登录才能继续使用。"))
                return;
            // After signing out, the header is refreshed to show the logged-out state and a modal
            // login window is opened. Exceptions from that window are discarded. Whatever the
            // login outcome, the header is refreshed again and the app navigates home instead of
            // rebuilding this page.
            ctx.Auth.Logout();
            ctx.RefreshHeader();
            try
            {
                LoginWindow win = new LoginWindow(ctx);
                if (ctx.Shell != null) win.Owner = ctx.Shell;
                win.ShowDialog();
            }
            catch (Exception) { }
            ctx.RefreshHeader();
            ctx.Navigate("home");
        }

        // ===================== 通用 =====================

        // 空状态块
        private static Border EmptyBlock(string glyph, string title, string desc, string btnText, Action onClick)
        {
            StackPanel sp = new StackPanel();
            sp.Margin = new Thickness(0, 24, 0, 24);
            sp.HorizontalAlignment = HorizontalAlignment.Center;

            TextBlock g = Ui.Ico(glyph, 26, Ui.Brush("#C3C8BF"));
            g.HorizontalAlignment = HorizontalAlignment.Center;
            sp.Children.Add(g);

            TextBlock t = Ui.Text(title, "Text.H2");
            t.FontSize = 14;
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.Margin = new Thickness(0, 10, 0, 0);
            sp.Children.Add(t);

            TextBlock d = Ui.Text(desc, "Text.Caption");
            d.FontSize = 11.5;
            d.HorizontalAlignment = HorizontalAlignment.Center;
            d.TextWrapping = TextWrapping.Wrap;
            // The description wraps within 320 px and is centered, so long hints stay readable
            // inside narrow cards.
            d.MaxWidth = 320;
            d.TextAlignment = TextAlignment.Center;
            d.Margin = new Thickness(0, 6, 0, 0);
            sp.Children.Add(d);

            // The button appears only when btnText is non-empty. Its click is also guarded against
            // a null action, so a caller may give text without an action.
            if (!string.IsNullOrEmpty(btnText))
            {
                Button b = Ui.Button(btnText, "Btn.Small", delegate
                    { if (onClick != null) onClick(); });
                b.HorizontalAlignment = HorizontalAlignment.Center;
                b.Margin = new Thickness(0, 12, 0, 0);
                sp.Children.Add(b);
            }

            Border wrap = new Border();
            wrap.Background = Ui.Brush("#FCFCF9");
            wrap.BorderBrush = Ui.Brush("#EFF0EA");
            wrap.BorderThickness = new Thickness(1);
            wrap.CornerRadius = new CornerRadius(12);
            wrap.Child = sp;
            return wrap;
        }
    }
}
