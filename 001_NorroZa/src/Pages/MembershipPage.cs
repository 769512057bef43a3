using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Services;
using NorroZa.Shell;

namespace NorroZa.Pages
{
    public static class MembershipPage
    {
        public static FrameworkElement Create(AppCtx ctx)
        {
            // Each call builds a fresh view; nothing is reused between calls.
            return new MembershipPageView(ctx).Build();
        }
    }

    /// <summary>
    /// “会员中心”页：当前会员状态 + 带会员等级的套餐。购买走 CreateOrder → 演示支付弹窗，
    /// 支付成功后整页重建并刷新顶栏。
    /// </summary>
    internal sealed class MembershipPageView
    {
        private readonly AppCtx _ctx;
        private StackPanel _host;

        public MembershipPageView(AppCtx ctx)
        {
            _ctx = ctx;
        }

        public FrameworkElement Build()
        {
            var scroll = new ScrollViewer
            {
                Background = Ui.Brush("#F6F6F3"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            _host = new StackPanel { Margin = new Thickness(28, 24, 30, 34) };
            scroll.Content = _host;
            Render();
            return scroll;
        }

        private void Render()
        {
            // Clearing first means a rebuild after payment replaces the page instead of appending.
            _host.Children.Clear();
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(Ui.Button("充值积分", "Btn.Secondary", delegate { _ctx.Navigate("recharge"); }));
            _host.Children.Add(Components.Header("会员中心", "开通或续费会员，套餐内的积分与会员天数在支付成功后立即到账。", actions));

            _host.Children.Add(CurrentCard(_ctx.Membership));

            // Only offers that grant a membership (a tier and days, as PayOrder applies them) belong
            // here; plain point packs stay on the recharge page. Offers() is already in the admin's
            // sort order.
            var offers = new List<RechargeOffer>();
            List<RechargeOffer> all = _ctx.Billing.Offers();
            for (int i = 0; i < all.Count; i++)
                if (!string.IsNullOrEmpty(all[i].MembershipTier) && all[i].MembershipDays > 0) offers.Add(all[i]);

            _host.Children.Add(Components.SectionTitle("会员套餐", "同级或升级续费叠加天数，已过期从今天起算"));
            if (offers.Count == 0)
            {
                _host.Children.Add(Components.Empty(Glyph.Wallet, "暂无会员套餐", "管理员在后台上架会员套餐后会显示在这里。", "", null));
                return;
            }
            var grid = new WrapPanel();
            for (int i = 0; i < offers.Count; i++) grid.Children.Add(OfferCard(offers[i]));
            _host.Children.Add(grid);
        }

        private FrameworkElement CurrentCard(MembershipInfo m)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            left.Children.Add(Ui.Text("当前会员", "Text.Caption"));
            var name = Ui.Text(m.TierName, "Text.H1");
            name.Margin = new Thickness(0, 8, 0, 0);
            left.Children.Add(name);
            string desc;
            if (m.Active) desc = "有效期至 " + Fmt.Date(m.ExpireAt) + " · 剩余 " + m.DaysLeft + " 天";
            else if (!string.IsNullOrEmpty(m.Tier)) desc = "会员已于 " + Fmt.Date(m.ExpireAt) + " 到期，续费后从今天起算";
            else desc = _ctx.CurrentUser == null ? "登录后可开通会员" : "尚未开通会员，选择下方套餐即可开通";
            var d = Ui.Text(desc, "Text.Caption");
            d.Margin = new Thickness(0, 6, 0, 0);
            left.Children.Add(d);
            g.Children.Add(left);

            var tag = Ui.Tag(m.Active ? "生效中" : "未生效", m.Active ? "Tag.Green" : "Tag.Gray");
            tag.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(tag, 1);
            g.Children.Add(tag);

            return new Border
            {
                Background = Brushes.White,
                BorderBrush = Ui.Brush("#E9E9E4"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(20, 18, 20, 18),
                Margin = new Thickness(0, 0, 0, 20),
                Child = g
            };
        }

        private FrameworkElement OfferCard(RechargeOffer o)
        {
            var sp = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(Ui.Tag(BillingService.TierName(o.MembershipTier) + " 会员", "Tag.Purple"));
            if (o.Hot)
            {
                var hot = Components.Pill("热门", "#FFF4E5", "#B45309", null);
                hot.Margin = new Thickness(6, 0, 0, 0);
                head.Children.Add(hot);
            }
            sp.Children.Add(head);

            var title = Ui.Text(o.Title, "Text.H2");
            title.FontSize = 15; title.Margin = new Thickness(0, 12, 0, 0);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            sp.Children.Add(title);
            var price = Ui.Text(Fmt.Money(o.Amount), "Text.Value");
            price.FontSize = 26; price.Margin = new Thickness(0, 8, 0, 0);
            sp.Children.Add(price);
            var gain = Ui.Text("会员 " + o.MembershipDays + " 天 · 到账 " + Fmt.Num(o.Points) + " 积分", "Text.Body");
            gain.FontSize = 12.5; gain.Foreground = Ui.Brush("#5F8070"); gain.Margin = new Thickness(0, 6, 0, 0);
            sp.Children.Add(gain);
            if (!string.IsNullOrEmpty(o.Description))
            {
                var desc = Ui.Text(o.Description, "Text.Caption");
                desc.FontSize = 11; desc.TextWrapping = TextWrapping.Wrap; desc.Margin = new Thickness(0, 6, 0, 0);
                sp.Children.Add(desc);
            }

            var buy = Ui.Button("立即开通", "Btn.Primary", delegate { RechargePageView.Buy(_ctx, o, Render); });
            buy.HorizontalAlignment = HorizontalAlignment.Stretch;
            buy.Margin = new Thickness(0, 14, 0, 0);
            sp.Children.Add(buy);

            return new Border
            {
                Width = 250,
                Margin = new Thickness(0, 0, 14, 14),
                Background = Brushes.White,
                BorderBrush = o.Hot ? Ui.Brush("#7E9C8E") : Ui.Brush("#E9E9E4"),
                BorderThickness = new Thickness(o.Hot ? 2 : 1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 16, 18, 16),
                Child = sp
            };
        }
    }
}
