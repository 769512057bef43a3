/*
 * Builds the points page: a scroll view holding a header with export, invite and recharge buttons,
 * four stat cards, a filterable transaction table and a rules card. Create wraps the content, and
 * Build reads the current user and the transaction list once, then stacks the four sections.
 * Inside the table card, a segmented filter and a search box share two captured locals. Each
 * change to either re-runs FillRows, which rebuilds every row from that same list. CSV export
 * reads the transactions again from billing and writes all of them, ignoring the active filter and
 * search.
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
    public static class CreditsPage
    {
        /// <summary>
        /// Parallel to FilterKeys. The index reported by the segmented control picks the label here
        /// and the type key at the same position there, so both arrays must keep the same order and
        /// length.
        /// </summary>
        private static readonly string[] FilterLabels = { "全部", "充值", "消费", "赠送", "邀请", "退款", "其他" };
        /// <summary>
        /// The empty key at index 0 turns type filtering off. The last key matches every type
        /// outside the five named before it, including a null or empty type.
        /// </summary>
        private static readonly string[] FilterKeys = { "", "充值", "消费", "赠送", "邀请", "退款", "其他" };

        public static FrameworkElement Create(AppCtx ctx)
        {
            // Disabling horizontal scrolling lays the content out at the viewport width, so the
            // wrapping lines in the rules card break instead of widening the page.
            var scroll = new ScrollViewer
            {
                Background = Ui.Brush("#F6F6F3"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var host = new StackPanel { Margin = new Thickness(28, 24, 30, 34) };
            scroll.Content = host;
            Build(ctx, host);
            return scroll;
        }

        private static void Build(AppCtx ctx, StackPanel host)
        {
            // Clearing first means a repeat call replaces the sections instead of appending a
            // second copy.
            host.Children.Clear();
            var u = ctx.CurrentUser;
            // The list is fetched once here and handed to ListCard, so filtering and searching
            // work on this snapshot; newer transactions show only after the page is built again.
            var all = ctx.Billing.MyTxs();

            host.Children.Add(HeaderRow(ctx));
            host.Children.Add(StatsRow(ctx, u));
            host.Children.Add(ListCard(ctx, all));
            host.Children.Add(RulesCard(ctx));
        }

        private static FrameworkElement HeaderRow(AppCtx ctx)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var export = Ui.Button("导出 CSV", "Btn.Secondary", delegate { ExportCsv(ctx); });
            export.Margin = new Thickness(0, 0, 8, 0);
            panel.Children.Add(export);
            var invite = Ui.Button("邀请得积分", "Btn.Secondary", delegate { ctx.Navigate("invite"); });
            invite.Margin = new Thickness(0, 0, 8, 0);
            panel.Children.Add(invite);
            var recharge = Ui.Button("充值积分", "Btn.Primary", delegate { ctx.Navigate("recharge"); });
            panel.Children.Add(recharge);
            return Components.Header("我的积分", "查看积分余额、消费与获取明细，支持筛选、搜索与导出。", panel);
        }

        private static FrameworkElement StatsRow(AppCtx ctx, User u)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            for (int i = 0; i < 4; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // With no user, the subtitle asks the user to log in and the gift card shows 0.
            // Otherwise the subtitle splits the total into paid Points and GiftPoints.
            var total = Components.StatCard("可用积分", Fmt.Num(ctx.Billing.TotalPoints(u)),
                u == null ? "登录后可用" : ("付费 " + Fmt.Num(u.Points) + " · 赠送 " + Fmt.Num(u.GiftPoints)), Ui.Brush("#1D201C"));
            var gift = Components.StatCard("赠送积分", Fmt.Num(u == null ? 0 : u.GiftPoints), "注册 / 活动 / 邀请赠送", Ui.Brush("#5B7C8D"));
            var consumed = Components.StatCard("累计消费", Fmt.Num(ctx.Billing.TotalConsumed()), "全部 AI 生成扣费", Ui.Brush("#D97706"));
            var today = Components.StatCard("今日消费", Fmt.Num(ctx.Billing.TodayConsumed()), "今日生成消耗积分", Ui.Brush("#5C6159"));
            GridSetter(total, g, 0); GridSetter(gift, g, 1); GridSetter(consumed, g, 2); GridSetter(today, g, 3);
            return g;
        }

        private static void GridSetter(FrameworkElement el, Grid grid, int col)
        {
            // Every card except the one in column 3 gets a 14-unit right margin, leaving gaps
            // between the four equal star columns and none after the last.
            el.Margin = new Thickness(0, 0, col == 3 ? 0 : 14, 0);
            Grid.SetColumn(el, col);
            grid.Children.Add(el);
        }

        private static FrameworkElement ListCard(AppCtx ctx, List<PointsTx> all)
        {
            var card = new Border { Background = Brushes.White, BorderBrush = Ui.Brush("#E9E9E4"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14) };
            var col = new StackPanel();

            var head = new Grid { Margin = new Thickness(18, 16, 18, 12) };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titleBlock = new StackPanel();
            var tl = Ui.Text("积分明细", "Text.H2"); tl.FontSize = 15; titleBlock.Children.Add(tl);
            // Left empty here; FillRows writes the record count into it on every rebuild.
            var cnt = Ui.Text("", "Text.Caption"); cnt.FontSize = 11; cnt.Margin = new Thickness(0, 4, 0, 0);
            titleBlock.Children.Add(cnt);
            head.Children.Add(titleBlock);
            col.Children.Add(head);

            // filter and search are captured by the segmented callback, the TextChanged handler
            // and rebuild, so they keep the current criteria between events. FillRows receives
            // their values on each call.
            int filter = 0;
            string search = "";
            var listHost = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            Action rebuild = null;
            rebuild = delegate { FillRows(ctx, listHost, cnt, all, filter, search); };

            var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 0, 18, 12) };
            // Starts at index 0, the unfiltered key, matching the initial value of filter.
            var seg = Components.Segmented(FilterLabels, 0, delegate (int idx) { filter = idx; rebuild(); });
            tools.Children.Add(seg);
            var searchGroup = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
            var lblS = Ui.Text("搜索", "Text.Caption"); lblS.FontSize = 11.5; lblS.VerticalAlignment = VerticalAlignment.Center; lblS.Margin = new Thickness(0, 0, 8, 0);
            searchGroup.Children.Add(lblS);
            var wrap = new Grid { Width = 240 };
            var box = new TextBox { Style = (Style)Application.Current.FindResource("Input"), Width = 240 };
            wrap.Children.Add(box);
            // A placeholder laid over the box in the same grid cell. With hit testing off, clicks
            // pass through to the text box beneath.
            var water = new TextBlock
            {
                Text = "搜索类型或描述",
                FontSize = 12,
                Foreground = Ui.Brush("#A2A69D"),
                Margin = new Thickness(11, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            wrap.Children.Add(water);
            box.TextChanged += delegate
            {
                // The criteria use the trimmed text, but the placeholder checks the raw text.
                // Typing only spaces therefore hides the placeholder while search stays empty and
                // every row matches.
                search = box.Text == null ? "" : box.Text.Trim();
                water.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
                rebuild();
            };
            searchGroup.Children.Add(wrap);
            tools.Children.Add(searchGroup);
            col.Children.Add(tools);
            col.Children.Add(listHost);

            // Initial fill, so the table appears before any filter or search event.
            rebuild();
            card.Child = col;
            return card;
        }

        private static void FillRows(AppCtx ctx, StackPanel listHost, TextBlock countLabel, List<PointsTx> all, int filterIdx, string search)
        {
            listHost.Children.Clear();
            // An index outside the key array falls back to the empty key, meaning no type filter.
            string key = (filterIdx >= 0 && filterIdx < FilterKeys.Length) ? FilterKeys[filterIdx] : "";
            var rows = new List<PointsTx>();
            string s = search == null ? "" : search.Trim();
            for (int i = 0; i < all.Count; i++)
            {
                var tx = all[i];
                if (key.Length > 0)
                {
                    // For the catch-all key, a row is dropped only when its type is one of the
                    // five named types. A null type or an unlisted type passes.
                    if (key == "其他")
                    {
                        bool known = tx.Type == "充值" || tx.Type == "消费" || tx.Type == "赠送" || tx.Type == "邀请" || tx.Type == "退款";
                        if (known) continue;
                    }
                    else if (tx.Type != key) continue;
                }
                // Search is ordinal and case-insensitive over the type and the description joined
                // by one space, with a null field counting as empty. Because of the joining space,
                // a query made of the end of the type, a space and the start of the description
                // also matches.
                if (s.Length > 0)
                {
                    string hay = (tx.Type == null ? "" : tx.Type) + " " + (tx.Description == null ? "" : tx.Description);
                    if (hay.IndexOf(s, StringComparison.OrdinalIgnoreCase) < 0) continue;
                }
                rows.Add(tx);
            }
            // The count reflects the rows left after both filters, not the full list.
            countLabel.Text = "共 " + rows.Count + " 条记录 · 按时间倒序";
            // When nothing matches, the empty block with a recharge button replaces the table
            // header.
            if (rows.Count == 0)
            {
                listHost.Children.Add(EmptyBlock(Glyph.Star, "没有符合条件的积分记录", "换一个筛选条件或关键词试试，也可以去充值获取积分。", "去充值", delegate { ctx.Navigate("recharge"); }));
                return;
            }
            listHost.Children.Add(TableHeader());
            // The last row is flagged so it is drawn without a bottom border, letting the card's
            // own border close the table.
            for (int i = 0; i < rows.Count; i++)
                listHost.Children.Add(TableRow(rows[i], i == rows.Count - 1));
        }

        private static FrameworkElement TableHeader()
        {
            var grid = new Grid { Height = 36 };
            // The header and every row call AddCols, so identical column widths keep the header
            // aligned with the cells.
            AddCols(grid);
            AddHead(grid, 0, "类型"); AddHead(grid, 1, "描述"); AddHead(grid, 2, "变动"); AddHead(grid, 3, "余额"); AddHead(grid, 4, "时间");
            return new Border { Background = Ui.Brush("#FAFAF7"), BorderBrush = Ui.Brush("#F0F1EC"), BorderThickness = new Thickness(0, 1, 0, 1), Padding = new Thickness(18, 0, 18, 0), Child = grid };
        }

        private static FrameworkElement TableRow(PointsTx tx, bool last)
        {
            var grid = new Grid { Height = 48 };
            AddCols(grid);
            SetCell(grid, 0, TypeTag(tx.Type));
            var desc = Ui.Text(string.IsNullOrEmpty(tx.Description) ? "-" : tx.Description, "Text.Body");
            desc.FontSize = 12.5; desc.Foreground = Ui.Brush("#1E211C"); desc.TextTrimming = TextTrimming.CharacterEllipsis;
            SetCell(grid, 1, desc);
            // The sign is written by hand. A positive change gets a plus; a negative one is
            // negated before formatting and prefixed with a minus, so -30 becomes a minus followed
            // by Fmt.Num(30); zero shows as 0.
            string ch = tx.Change > 0 ? "+" + Fmt.Num(tx.Change) : (tx.Change < 0 ? "-" + Fmt.Num(-tx.Change) : "0");
            var ct = Ui.Text(ch, "Text.Body"); ct.FontSize = 12.5; ct.FontWeight = FontWeights.SemiBold;
            // The colour follows the same three-way split as the sign: positive, negative or zero.
            ct.Foreground = tx.Change > 0 ? Ui.Brush("#16A34A") : (tx.Change < 0 ? Ui.Brush("#E5484D") : Ui.Brush("#5C6159"));
            SetCell(grid, 2, ct);
            var bt = Ui.Text(Fmt.Num(tx.Balance), "Text.Caption"); bt.FontSize = 12; bt.Foreground = Ui.Brush("#434840");
            SetCell(grid, 3, bt);
            var tm = Ui.Text(Fmt.DateTime(tx.CreatedAt), "Text.Caption"); tm.FontSize = 11.5;
            SetCell(grid, 4, tm);
            return new Border { Padding = new Thickness(18, 0, 18, 0), BorderBrush = Ui.Brush("#F4F5F0"), BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1), Child = grid };
        }

        private static void AddCols(Grid g)
        {
            // Five columns: type, description taking the remaining width, then change, balance and
            // time at fixed widths.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(146) });
        }

        private static void AddHead(Grid g, int col, string text)
        {
            var t = Ui.Text(text, "Text.Caption"); t.FontSize = 11.5; t.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(t, col); g.Children.Add(t);
        }

        private static void SetCell(Grid g, int col, UIElement el)
        {
            // Only FrameworkElements can be centered vertically; any other UIElement is placed in
            // its column unchanged.
            var fe = el as FrameworkElement;
            if (fe != null) fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(el, col);
            g.Children.Add(el);
        }

        private static Border TypeTag(string type)
        {
            // Unknown, null or empty types keep the gray style. A null or empty type is labelled
            // with the catch-all filter's word, matching how that filter treats it.
            string style = "Tag.Gray";
            if (type == "充值") style = "Tag.Green";
            else if (type == "消费") style = "Tag.Red";
            else if (type == "赠送") style = "Tag.Blue";
            else if (type == "邀请") style = "Tag.Purple";
            else if (type == "退款") style = "Tag.Warn";
            var b = Ui.Tag(string.IsNullOrEmpty(type) ? "其他" : type, style);
            // Left alignment keeps the tag at its content width instead of stretching across the
            // 88-unit column.
            b.HorizontalAlignment = HorizontalAlignment.Left;
            return b;
        }

        private static FrameworkElement RulesCard(AppCtx ctx)
        {
            var card = new Border { Background = Ui.Brush("#FBFAF7"), BorderBrush = Ui.Brush("#E9E9E4"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 16, 18, 16), Margin = new Thickness(0, 18, 0, 0) };
            var col = new StackPanel();
            var title = Ui.Text("积分规则", "Text.H2"); title.FontSize = 14; col.Children.Add(title);
            var lines = new[]
            {
                "注册即送 " + Fmt.Num(ctx.Data.Settings.RegisterPoints) + " 积分，邀请好友注册双方均可获得积分奖励。",
                "积分用于 AI 生图与视频生成，生成失败时积分会自动退回并记录退款流水。",
                "积分明细按时间倒序展示，支持按类型筛选、关键词搜索与 CSV 导出。",
                "如有积分异常，请联系管理员核对订单号与流水记录。"
            };
            for (int i = 0; i < lines.Length; i++)
            {
                var t = Ui.Text("·  " + lines[i], "Text.Caption");
                t.FontSize = 11.5; t.TextWrapping = TextWrapping.Wrap; t.Margin = new Thickness(0, 7, 0, 0);
                col.Children.Add(t);
            }
            card.Child = col;
            return card;
        }

        private static void ExportCsv(AppCtx ctx)
        {
            // Reads the list anew and exports every transaction, regardless of the table's filter
            // and search.
            var rows = ctx.Billing.MyTxs();
            // An empty list ends here with a toast, before any save dialog opens.
            if (rows.Count == 0) { ctx.Toast("暂无积分流水可导出"); return; }
            // The suggested file name carries the local time down to the second, so repeated
            // exports get distinct names.
            string path = Csv.PickSave("导出积分流水", "积分流水_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
            // A null or empty path, as from a cancelled dialog, ends the export silently.
            if (string.IsNullOrEmpty(path)) return;
            var headers = new[] { "时间", "类型", "描述", "变动", "余额", "关联订单" };
            var data = new List<string[]>();
            for (int i = 0; i < rows.Count; i++)
            {
                var tx = rows[i];
                // Change and Balance use the invariant culture so number formatting does not
                // depend on the user's locale. Type, Description and RefId are passed as they are
                // and may be null.
                data.Add(new[] { Fmt.DateTime(tx.CreatedAt), tx.Type, tx.Description,
                    tx.Change.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    tx.Balance.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    tx.RefId });
            }
            // Write failures are caught and shown in a toast with the exception message. The
            // success toast counts all exported rows.
            try { Csv.Save(path, headers, data); ctx.Toast("已导出 " + rows.Count + " 条积分流水"); }
            catch (Exception ex) { ctx.Toast("导出失败：" + ex.Message); }
        }

        private static Border EmptyBlock(string glyph, string title, string desc, string btnText, Action onClick)
        {
            var holder = new StackPanel();
            holder.Margin = new Thickness(0, 26, 0, 26);
            holder.HorizontalAlignment = HorizontalAlignment.Center;
            var ic = Ui.Ico(glyph, 26, Ui.Brush("#C3C8BF"));
            ic.HorizontalAlignment = HorizontalAlignment.Center;
            holder.Children.Add(ic);
            var ti = Ui.Text(title, "Text.H2"); ti.FontSize = 14; ti.HorizontalAlignment = HorizontalAlignment.Center; ti.Margin = new Thickness(0, 10, 0, 0);
            holder.Children.Add(ti);
            var de = Ui.Text(desc, "Text.Caption"); de.FontSize = 11.5; de.HorizontalAlignment = HorizontalAlignment.Center; de.Margin = new Thickness(0, 6, 0, 0);
            holder.Children.Add(de);
            // The button is added only for non-empty text, and a null onClick makes its click do
            // nothing.
            if (!string.IsNullOrEmpty(btnText))
            {
                var bt = Ui.Button(btnText, "Btn.Small", delegate { if (onClick != null) onClick(); });
                bt.HorizontalAlignment = HorizontalAlignment.Center;
                bt.Margin = new Thickness(0, 12, 0, 0);
                holder.Children.Add(bt);
            }
            return new Border { Background = Ui.Brush("#FCFCF9"), BorderBrush = Ui.Brush("#EFF0EA"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Child = holder };
        }
    }
}
