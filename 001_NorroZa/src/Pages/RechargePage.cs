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
    public static class RechargePage
    {
        public static FrameworkElement Create(AppCtx ctx)
        {
            // Each call builds a fresh view; nothing is reused between calls.
            return new RechargePageView(ctx).Build();
        }
    }

    /// <summary>
    /// “充值中心”页：积分余额 + 后台上架的充值套餐。首充套餐仅在尚无已支付订单时列出；
    /// 购买走 CreateOrder → 演示支付弹窗，支付成功后整页重建并刷新顶栏。
    /// </summary>
    internal sealed class RechargePageView
    {
        private readonly AppCtx _ctx;
        private StackPanel _host;

        public RechargePageView(AppCtx ctx)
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
            var credits = Ui.Button("积分明细", "Btn.Secondary", delegate { _ctx.Navigate("credits"); });
            credits.Margin = new Thickness(0, 0, 8, 0);
            actions.Children.Add(credits);
            actions.Children.Add(Ui.Button("会员中心", "Btn.Secondary", delegate { _ctx.Navigate("membership"); }));
            _host.Children.Add(Components.Header("充值中心", "购买积分用于 AI 生图与视频生成，支付成功后积分立即到账。", actions));

            _host.Children.Add(BalanceRow(_ctx.CurrentUser));

            _host.Children.Add(Components.SectionTitle("充值套餐", "含会员的套餐支付后同时开通对应会员"));
            // A first-charge offer is listed only while the account has no paid order yet.
            bool firstCharge = _ctx.Billing.IsFirstCharge();
            List<RechargeOffer> offers = _ctx.Billing.Offers().FindAll(o => !o.FirstOnly || firstCharge);
            if (offers.Count == 0)
            {
                _host.Children.Add(Components.Empty(Glyph.Wallet, "暂无充值套餐", "管理员在后台上架套餐后会显示在这里。", "", null));
                return;
            }
            var grid = new WrapPanel();
            for (int i = 0; i < offers.Count; i++) grid.Children.Add(OfferCard(offers[i]));
            _host.Children.Add(grid);
        }

        private FrameworkElement BalanceRow(User u)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 20) };
            for (int i = 0; i < 2; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var balance = Components.StatCard("可用积分", Fmt.Num(_ctx.Billing.TotalPoints(u)),
                u == null ? "登录后可用" : ("付费 " + Fmt.Num(u.Points) + " · 赠送 " + Fmt.Num(u.GiftPoints)), Ui.Brush("#1D201C"));
            balance.Margin = new Thickness(0, 0, 14, 0);
            g.Children.Add(balance);
            return g;
        }

        private FrameworkElement OfferCard(RechargeOffer o)
        {
            var sp = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal, Height = 22 };
            if (o.FirstOnly) head.Children.Add(Ui.Tag("首充专享", "Tag.Green"));
            if (o.Hot)
            {
                var hot = Components.Pill("热门", "#FFF4E5", "#B45309", null);
                hot.Margin = new Thickness(o.FirstOnly ? 6 : 0, 0, 0, 0);
                head.Children.Add(hot);
            }
            sp.Children.Add(head);

            var title = Ui.Text(o.Title, "Text.H2");
            title.FontSize = 15; title.Margin = new Thickness(0, 10, 0, 0);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            sp.Children.Add(title);
            var pts = Ui.Text(Fmt.Num(o.Points) + " 积分", "Text.Value");
            pts.FontSize = 24; pts.Foreground = Ui.Brush("#5F8070"); pts.Margin = new Thickness(0, 8, 0, 0);
            sp.Children.Add(pts);
            var price = Ui.Text(Fmt.Money(o.Amount), "Text.Body");
            price.FontSize = 14; price.FontWeight = FontWeights.SemiBold; price.Margin = new Thickness(0, 4, 0, 0);
            sp.Children.Add(price);
            if (!string.IsNullOrEmpty(o.MembershipTier) && o.MembershipDays > 0)
            {
                var tier = Ui.Text("含 " + BillingService.TierName(o.MembershipTier) + " 会员 " + o.MembershipDays + " 天", "Text.Caption");
                tier.FontSize = 11.5; tier.Margin = new Thickness(0, 6, 0, 0);
                sp.Children.Add(tier);
            }
            if (!string.IsNullOrEmpty(o.Description))
            {
                var desc = Ui.Text(o.Description, "Text.Caption");
                desc.FontSize = 11; desc.TextWrapping = TextWrapping.Wrap; desc.Margin = new Thickness(0, 6, 0, 0);
                sp.Children.Add(desc);
            }

            var buy = Ui.Button("立即购买", "Btn.Primary", delegate { Buy(_ctx, o, Render); });
            buy.HorizontalAlignment = HorizontalAlignment.Stretch;
            buy.Margin = new Thickness(0, 14, 0, 0);
            sp.Children.Add(buy);

            return new Border
            {
                Width = 230,
                Margin = new Thickness(0, 0, 14, 14),
                Background = Brushes.White,
                BorderBrush = o.Hot ? Ui.Brush("#7E9C8E") : Ui.Brush("#E9E9E4"),
                BorderThickness = new Thickness(o.Hot ? 2 : 1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 16, 18, 16),
                Child = sp
            };
        }

        /// <summary>
        /// Orders the offer and opens the pay dialog; onPaid runs once PayOrder has applied the
        /// points (and any tier) and ShowPayDialog has refreshed the header. The membership page
        /// buys through this too.
        /// </summary>
        internal static void Buy(AppCtx ctx, RechargeOffer o, Action onPaid)
        {
            // The app's only pay method is the simulated one in ShowPayDialog.
            string err;
            RechargeOrder order = ctx.Billing.CreateOrder(o, "演示支付", out err);
            if (order == null) { ctx.Toast(err); return; }
            Components.ShowPayDialog(ctx, order, onPaid);
        }
    }
}
