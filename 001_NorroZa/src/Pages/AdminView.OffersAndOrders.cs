/*
 * Admin dialogs and tables for adjusting a user's points, resetting a password, managing recharge
 * offers and confirming recharge orders. Each page builder creates an empty list host and a
 * self-referencing rebuild delegate that clears the host and refills it from _ctx.Data. Row
 * buttons and dialogs receive that delegate and call it after they mutate data and call _ctx.Save,
 * so the visible table reflects the change. The order page also keeps its status filter and search
 * text in _orderStatus and _orderQuery. Those two fields survive rebuilds, so the list is always
 * filtered by the latest selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Services;
using NorroZa.Shell;

namespace NorroZa.Pages
{
    /// <summary>
    /// 管理后台（用户 → 调整积分 / 重置密码；充值套餐 CRUD；充值订单）。
    /// </summary>
    internal sealed partial class AdminView
    {
        // ---------------- 弹窗：调整积分 / 重置密码 ----------------

        private void ShowPointsDialog(User u)
        {
            if (u == null) { return; }
            // Today's admin-added total and the remaining allowance are computed once, when the
            // dialog opens; the OK handler validates against these snapshot values rather than
            // re-reading them.
            var todayAdmin = TodayAdminAdd(u.Email);
            // Math.Max keeps the remaining allowance from going negative when today's total
            // already exceeds the limit.
            var remaining = Math.Max(0, DailyAdjustLimit - todayAdmin);
            var amount = InputText("", "例如 500 或 -200");
            var reason = InputText("管理员调整", "写入积分流水的备注");

            var panel = new StackPanel();
            panel.Children.Add(InfoCard(Glyph.Info,
                "用户：" + u.DisplayName + "（" + u.Email + "） · 当前积分 " + Fmt.Num(u.TotalPoints) +
                "（含赠送 " + Fmt.Num(u.GiftPoints) + "）\n" +
                "今日已获得管理员加分 " + Fmt.Num(todayAdmin) + "，每日上限 " + Fmt.Num(DailyAdjustLimit) +
                "，剩余可加 " + Fmt.Num(remaining) + " 积分。",
                "#EDF3F6", "#DDE8EE"));
            panel.Children.Add(Form2(
                Field("调整积分", amount, "正数加分，负数扣分；单次最多 10000"),
                Field("备注", reason, "积分流水中显示的类型为「管理员调整」")));

            var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var cancel = Btn("取消", "Btn.Secondary", delegate { _ctx.CloseDialog(); });
            cancel.Margin = new Thickness(0, 0, 10, 8);
            actions.Children.Add(cancel);
            // The checks run in order: non-zero integer, single-adjustment size, daily allowance
            // for additions, balance for deductions. For example, with a limit of 10000 and 7000
            // added today, remaining is 3000: +5000 is refused by the daily check, while -5000
            // skips it and is only checked against the balance.
            var ok = Btn("确认调整", "Btn.Primary", delegate
            {
                int delta;
                // int.TryParse rejects blank, non-numeric and out-of-range text, and zero is
                // rejected explicitly because it would write a no-op ledger entry.
                if (!int.TryParse(Trimmed(amount.Text), out delta) || delta == 0)
                {
                    Toast("请输入非零整数积分"); return;
                }
                // DailyAdjustLimit also serves as the per-adjustment cap in both directions, so a
                // deduction larger than the limit is refused too.
                if (Math.Abs(delta) > DailyAdjustLimit)
                {
                    _ctx.Alert("超出上限", "单次调整不能超过 " + Fmt.Num(DailyAdjustLimit) + " 积分。");
                    return;
                }
                if (delta > 0 && delta > remaining)
                {
                    _ctx.Alert("今日上限", "该用户今日管理员加分剩余额度为 " + Fmt.Num(remaining) + " 积分（每日上限 10000）。");
                    return;
                }
                // Deductions are compared with TotalPoints, the figure shown as the current
                // balance (which the info card says includes gift points), so a deduction can
                // never exceed the displayed balance.
                if (delta < 0 && (-delta) > u.TotalPoints)
                {
                    _ctx.Alert("积分不足", "该用户当前可用积分 " + Fmt.Num(u.TotalPoints) + "，不能扣减更多。");
                    return;
                }
                // A blank note falls back to the same text used as the ledger type, so the entry
                // always has a description.
                var note = Trimmed(reason.Text); if (note.Length == 0) { note = "管理员调整"; }
                // The balance change and the ledger entry are delegated to the billing service,
                // which receives the fixed type "管理员调整", the note, and an empty final argument.
                _ctx.Billing.AddPointsFor(u.Email, delta, "管理员调整", note, "");
                _ctx.CloseDialog();
                _ctx.RefreshHeader();
                Toast("已为 " + u.DisplayName + " " + (delta > 0 ? "增加 " : "扣减 ") + Fmt.Num(Math.Abs(delta)) + " 积分");
                // After a successful adjustment, ShowTab(3) is called, as the password dialog also
                // does after saving.
                ShowTab(3);
            });
            ok.MinWidth = 110;
            actions.Children.Add(ok);
            panel.Children.Add(actions);
            _ctx.ShowDialog("调整积分 · " + u.DisplayName, panel, 680, 380);
        }

        /// <summary>
        /// Sets a new password for the given user, with no check of the old one; the plain text is
        /// only read from the two password boxes and never displayed.
        /// </summary>
        private void ShowResetPasswordDialog(User u)
        {
            if (u == null) { return; }
            PasswordBox pwd1 = new PasswordBox(); pwd1.Style = StyleOf("Pass");
            PasswordBox pwd2 = new PasswordBox(); pwd2.Style = StyleOf("Pass");

            var panel = new StackPanel();
            panel.Children.Add(InfoCard(Glyph.Lock, "重置后请通过安全渠道告知用户新密码；界面不会展示明文密码。重置密码为「" + u.Email + "」。",
                "#FEF3E2", "#F3E3C8"));
            panel.Children.Add(Form2(
                Field("新密码", pwd1, "至少 8 位"),
                Field("确认新密码", pwd2, "再次输入新密码")));

            var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var cancel = Btn("取消", "Btn.Secondary", delegate { _ctx.CloseDialog(); });
            cancel.Margin = new Thickness(0, 0, 10, 8);
            actions.Children.Add(cancel);
            var ok = Btn("重置密码", "Btn.Primary", delegate
            {
                // Validation requires at least 8 characters and two identical entries; nothing is
                // changed until both checks pass.
                if (pwd1.Password.Length < 8) { Toast("新密码至少 8 位"); return; }
                if (pwd1.Password != pwd2.Password) { Toast("两次输入的密码不一致"); return; }
                // Only the value returned by Seed.Hash is stored on the user, and _ctx.Save is
                // called after assignment so the new hash is what gets persisted.
                u.PasswordHash = Seed.Hash(pwd1.Password);
                _ctx.Save();
                _ctx.CloseDialog();
                Toast("已重置 " + u.Email + " 的登录密码");
                ShowTab(3);
            });
            ok.MinWidth = 110;
            actions.Children.Add(ok);
            panel.Children.Add(actions);
            _ctx.ShowDialog("重置密码", panel, 640, 340);
        }

        // ---------------- 充值套餐管理 ----------------

        private FrameworkElement BuildOffers()
        {
            var page = new StackPanel();

            // listHost is the only part that rebuild clears, so the toolbar and the table card
            // survive each refresh.
            StackPanel listHost = new StackPanel();
            // rebuild is declared as null first so the delegate body can pass itself to
            // BuildOfferList, whose edit and delete buttons call it again.
            Action rebuild = null;
            rebuild = delegate
            {
                listHost.Children.Clear();
                BuildOfferList(listHost, rebuild);
            };

            var bar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var addBtn = Btn("＋ 新增套餐", "Btn.Primary", delegate { ShowOfferDialog(null, rebuild); });
            addBtn.Height = 32;
            bar.Children.Add(addBtn);
            page.Children.Add(TableCard(listHost));

            // The first rebuild fills the table before the tab shell is returned.
            rebuild();
            return TabShell("套餐管理", "充值套餐的金额、积分与会员权益；修改后前台充值中心即时生效", bar, page);
        }

        /// <summary>
        /// Renders the header and one row per offer, ordered by Sort ascending, or an empty hint
        /// whose button opens the create dialog.
        /// </summary>
        private void BuildOfferList(StackPanel host, Action rebuild)
        {
            var cols = Cols("2*", "80", "92", "104", "64", "64", "64", "70", "112");
            host.Children.Add(TableHeader(cols, "套餐", "金额", "积分", "会员等级", "会员天数", "首充专属", "热门", "排序", "操作"));
            // The sorted copy is taken before any row is built, so removing an offer inside a
            // delete handler never changes the collection being iterated.
            var list = new List<RechargeOffer>(_ctx.Data.Offers.OrderBy(delegate(RechargeOffer o) { return o.Sort; }));
            if (list.Count == 0)
            {
                host.Children.Add(EmptyHint(Glyph.Wallet, "还没有充值套餐", "新增套餐后，用户可在充值中心购买。", "新增套餐", delegate { ShowOfferDialog(null, rebuild); }));
                return;
            }
            for (int i = 0; i < list.Count; i++)
            {
                var o = list[i];

                var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                title.Children.Add(Cell(o.Title, "DgTextBold"));
                var desc = TextOf(o.Description, "Text.Caption");
                desc.FontSize = 10.5;
                desc.Margin = new Thickness(0, 3, 0, 0);
                desc.TextTrimming = TextTrimming.CharacterEllipsis;
                title.Children.Add(desc);

                // Amounts use "0.##" with the invariant culture, so 30 shows as ¥30 and 9.90 as
                // ¥9.9, regardless of the machine's locale.
                var amt = Cell("¥" + o.Amount.ToString("0.##", CultureInfo.InvariantCulture), "DgTextBold");
                var pts = Cell(Fmt.Num(o.Points), "DgText");
                var tier = Cell(string.IsNullOrEmpty(o.MembershipTier) ? "无" : BillingService.TierName(o.MembershipTier), "DgText2");
                var days = Cell(o.MembershipDays > 0 ? o.MembershipDays + " 天" : "-", "Text.Caption");
                var firstTag = Ui.Tag(o.FirstOnly ? "是" : "否", o.FirstOnly ? "Tag.Green" : "Tag.Gray");
                var hotTag = Ui.Tag(o.Hot ? "是" : "否", o.Hot ? "Tag.Warn" : "Tag.Gray");
                var sort = Cell(o.Sort.ToString(CultureInfo.InvariantCulture), "Text.Caption");

                var acts = new WrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Each row's handlers capture their own offer through target, so edit and delete
                // act on that row's offer.
                RechargeOffer target = o;
                acts.Children.Add(MiniBtn("编辑", "Btn.Small", delegate { ShowOfferDialog(target, rebuild); }));
                acts.Children.Add(MiniBtn("删除", "Btn.Danger", delegate
                {
                    // Deletion needs a confirmation, removes only the offer from _ctx.Data.Offers,
                    // saves, and then rebuilds the list.
                    if (!_ctx.Confirm("删除套餐", "确定删除套餐「" + target.Title + "」吗？已产生的订单不受影响。")) { return; }
                    _ctx.Data.Offers.Remove(target);
                    _ctx.Save();
                    Toast("已删除套餐：" + target.Title);
                    rebuild();
                }));

                host.Children.Add(TableRow(cols, title, amt, pts, tier, days, firstTag, hotTag, sort, acts));
            }
        }

        /// <summary>
        /// One dialog serves create (existing is null) and edit. For an existing offer, fields are
        /// written back only in the OK handler, so cancelling leaves the offer unchanged.
        /// </summary>
        private void ShowOfferDialog(RechargeOffer existing, Action rebuild)
        {
            bool isNew = existing == null;
            RechargeOffer o = isNew ? new RechargeOffer() : existing;

            var title = InputText(isNew ? "" : o.Title, "例如 Plus 套餐");
            var desc = InputText(isNew ? "" : o.Description, "例如 3150 积分 + Plus 会员 30 天");
            // New offers are pre-filled with 30 yuan, 3150 points, 30 membership days and sort
            // 100; edits show the stored values in invariant format.
            var amount = InputText(isNew ? "30" : o.Amount.ToString("0.##", CultureInfo.InvariantCulture), "支付金额（元）");
            var points = InputText(isNew ? "3150" : Convert.ToString(o.Points, CultureInfo.InvariantCulture), "到账积分");
            var days = InputText(isNew ? "30" : Convert.ToString(o.MembershipDays, CultureInfo.InvariantCulture), "会员天数，0 表示不含会员");
            var sort = InputText(isNew ? "100" : Convert.ToString(o.Sort, CultureInfo.InvariantCulture), "数字越小越靠前");
            var first = Chk("仅限首充", !isNew && o.FirstOnly);
            var hot = Chk("标记为热门", !isNew && o.Hot);

            // tier holds the stored key, and the segmented control's callback overwrites it.
            string tier = isNew ? "" : o.MembershipTier;
            // 选项必须与 tierValues 索引对齐：index 0 对应 ""（无会员）。
            string[] tierValues = { "", "plus", "pro", "max", "ultra", "studio" };
            var tierOptions = new string[] { "无会员", "Plus", "Pro", "Max", "Ultra", "Studio" };
            int tierIndex = 0;
            // The loop has no break, so the last matching index wins; each value is distinct, so
            // at most one index matches.
            for (int t = 0; t < tierValues.Length; t++) { if (tierValues[t] == tier) { tierIndex = t; } }

            var panel = new StackPanel();
            panel.Children.Add(Form2(Field("套餐名称", title, "显示在充值中心的名称"), Field("套餐描述", desc, "一两句话说明套餐权益")));
            panel.Children.Add(Form2(Field("金额（元）", amount, "支持小数，例如 9.9"), Field("赠送积分", points, "支付成功后到账")));

            StackPanel tierHost = new StackPanel();
            tierHost.Margin = new Thickness(0, 0, 0, 12);
            tierHost.Children.Add(LabelText("会员等级"));
            // The callback maps the clicked index back through tierValues. For example, index 2
            // sets tier to "pro".
            FrameworkElement seg = Components.Segmented(tierOptions, tierIndex, delegate(int i) { tier = tierValues[i]; });
            tierHost.Children.Add(seg);
            panel.Children.Add(Form2(tierHost, Field("会员天数", days, "0 表示不带会员权益")));
            var optRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 12) };
            first.Margin = new Thickness(0, 0, 24, 0);
            optRow.Children.Add(first); optRow.Children.Add(hot);
            panel.Children.Add(optRow);
            panel.Children.Add(Field("排序", sort, "数字越小越靠前"));

            var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var cancel = Btn("取消", "Btn.Secondary", delegate { _ctx.CloseDialog(); });
            cancel.Margin = new Thickness(0, 0, 10, 8);
            actions.Children.Add(cancel);
            var ok = Btn(isNew ? "创建套餐" : "保存修改", "Btn.Primary", delegate
            {
                var name = Trimmed(title.Text);
                if (name.Length == 0) { Toast("请填写套餐名称"); return; }
                decimal amt;
                // Commas are removed before parsing with the invariant culture, so "1,299.5"
                // becomes 1299.5. A negative amount is refused, while zero is accepted.
                if (!decimal.TryParse(Trimmed(amount.Text).Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out amt) || amt < 0)
                { Toast("请输入正确的金额"); return; }
                // Points are read through ClampInt with -1 as the second argument and bounds 0 and
                // 100000000, and any result of zero or below is refused.
                var pts = ClampInt(points.Text, -1, 0, 100000000);
                if (pts <= 0) { Toast("赠送积分需为正整数"); return; }

                // A new offer gets an "OF" id and is added to the collection before its fields are
                // filled. This is safe because both steps run inside this handler before
                // _ctx.Save.
                if (isNew)
                {
                    o.Id = Store.NewId("OF");
                    _ctx.Data.Offers.Add(o);
                }
                o.Title = name;
                o.Description = Trimmed(desc.Text);
                o.Amount = amt;
                o.Points = pts;
                o.MembershipTier = tier;
                // Membership days and sort order are not validated with a message; they are passed
                // through ClampInt with bounds 0–3650 and -100000–100000, with 0 and 100 as the
                // second argument.
                o.MembershipDays = ClampInt(days.Text, 0, 0, 3650);
                o.FirstOnly = first.IsChecked == true;
                o.Hot = hot.IsChecked == true;
                o.Sort = ClampInt(sort.Text, 100, -100000, 100000);
                _ctx.Save();
                // The header is refreshed after saving, and rebuild is called only when a delegate
                // was supplied.
                _ctx.RefreshHeader();
                _ctx.CloseDialog();
                Toast(isNew ? "套餐已创建：" + o.Title : "套餐已保存：" + o.Title);
                if (rebuild != null) { rebuild(); }
            });
            ok.MinWidth = 110;
            actions.Children.Add(ok);
            panel.Children.Add(actions);
            _ctx.ShowDialog(isNew ? "新增套餐" : "编辑套餐", panel, 720, 520);
        }

        // ---------------- 订单管理 ----------------

        private FrameworkElement BuildOrders()
        {
            var page = new StackPanel();

            // Same rebuild pattern as the offer page; only listHost is cleared, so the filter
            // segment and search box keep their state.
            StackPanel listHost = new StackPanel();
            Action rebuild = null;
            rebuild = delegate
            {
                listHost.Children.Clear();
                BuildOrderList(listHost, rebuild);
            };

            var bar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The label order must match OrderStatusIndex: index 0 means no filter (stored as ""),
            // and any other index stores its label text as the status to match.
            var statusLabels = new string[] { "全部", "待支付", "已支付", "已关闭", "已退款" };
            FrameworkElement seg = Segmented32(statusLabels, OrderStatusIndex(_orderStatus),
                delegate(int i) { _orderStatus = i == 0 ? "" : statusLabels[i]; rebuild(); });
            bar.Children.Add(seg);
            // Each search change stores the text in _orderQuery and rebuilds, so the filter also
            // survives later rebuilds triggered by row actions.
            FrameworkElement search = SearchInput("搜索订单号 / 用户 / 套餐", _orderQuery, delegate(string q) { _orderQuery = q; rebuild(); }, 190);
            search.Margin = new Thickness(8, 0, 0, 0);
            bar.Children.Add(search);
            page.Children.Add(TableCard(listHost));

            rebuild();
            // The paid count, income total and pending count in the subtitle are computed once
            // here from all orders, ignoring the filters; rebuild does not recompute them.
            var paid = _ctx.Data.Orders.Where(delegate(RechargeOrder o) { return o.Status == "已支付"; }).ToList();
            decimal income = 0; for (int i = 0; i < paid.Count; i++) { income += paid[i].Amount; }
            return TabShell("订单管理", "全部用户充值订单 · 已支付 " + paid.Count + " 单，累计 ¥" + income.ToString("0.##", CultureInfo.InvariantCulture) +
                " · 待支付 " + _ctx.Data.Orders.Count(delegate(RechargeOrder o) { return o.Status == "待支付"; }) + " 单", bar, page);
        }

        /// <summary>
        /// Maps a stored status filter to its segment index; "" or any unknown text selects 0,
        /// "全部".
        /// </summary>
        private static int OrderStatusIndex(string status)
        {
            if (status == "待支付") { return 1; }
            if (status == "已支付") { return 2; }
            if (status == "已关闭") { return 3; }
            if (status == "已退款") { return 4; }
            return 0;
        }

        /// <summary>
        /// Builds the order table newest first, narrows it by the status filter and then by the
        /// trimmed query across id, user email and title, and shows an empty hint with no action
        /// button when nothing matches.
        /// </summary>
        private void BuildOrderList(StackPanel host, Action rebuild)
        {
            var cols = Cols("2*", "1.4*", "76", "76", "84", "126", "104");
            host.Children.Add(TableHeader(cols, "订单 / 套餐", "用户", "金额", "积分", "状态", "创建时间", "操作"));
            var list = _ctx.Data.Orders.OrderByDescending(delegate(RechargeOrder o) { return o.CreatedAt; }).ToList();
            if (!string.IsNullOrEmpty(_orderStatus))
            {
                list = list.Where(delegate(RechargeOrder o) { return o.Status == _orderStatus; }).ToList();
            }
            if (!string.IsNullOrEmpty(_orderQuery))
            {
                string q = _orderQuery.Trim();
                list = list.Where(delegate(RechargeOrder o) { return Match(o.Id, q) || Match(o.UserEmail, q) || Match(o.Title, q); }).ToList();
            }
            if (list.Count == 0)
            {
                host.Children.Add(EmptyHint(Glyph.Wallet, "没有匹配的订单", "用户在前台充值中心下单后，订单会实时出现在这里。", "", null));
                return;
            }
            for (int i = 0; i < list.Count; i++)
            {
                var o = list[i];

                var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                title.Children.Add(Cell(o.Title, "DgTextBold"));
                // The caption line adds the payment method only when one is recorded.
                var sub = TextOf(o.Id + (string.IsNullOrEmpty(o.PayMethod) ? "" : " · " + o.PayMethod), "Text.Caption");
                sub.FontSize = 10; sub.Margin = new Thickness(0, 3, 0, 0); sub.TextTrimming = TextTrimming.CharacterEllipsis;
                title.Children.Add(sub);

                var user = Cell(o.UserEmail, "Text.Caption");
                var amt = Cell("¥" + o.Amount.ToString("0.##", CultureInfo.InvariantCulture), "DgTextBold");
                var pts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                pts.Children.Add(Cell(Fmt.Num(o.Points), "DgText"));
                // The membership line appears only for orders that carry a tier.
                if (!string.IsNullOrEmpty(o.MembershipTier))
                {
                    var mem = TextOf(BillingService.TierName(o.MembershipTier) + " " + o.MembershipDays + " 天", "Text.Caption");
                    mem.FontSize = 10; mem.Margin = new Thickness(0, 2, 0, 0);
                    pts.Children.Add(mem);
                }
                var status = Ui.Tag(o.Status, OrderTagStyle(o.Status));

                var timeCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var created = Cell(Fmt.DateTime(o.CreatedAt), "Text.Caption");
                created.FontSize = 11;
                timeCol.Children.Add(created);
                // The payment time is shown only for paid orders whose PaidAt was actually set,
                // meaning it is not DateTime.MinValue.
                if (o.Status == "已支付" && o.PaidAt != DateTime.MinValue)
                {
                    var paid = TextOf("收款 " + Fmt.DateTime(o.PaidAt), "Text.Caption");
                    paid.FontSize = 10; paid.Margin = new Thickness(0, 2, 0, 0);
                    timeCol.Children.Add(paid);
                }

                var acts = new WrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Only pending orders get the mark-paid button. Paid orders show a green "已入账",
                // and every other status shows a dash.
                if (o.Status == "待支付")
                {
                    RechargeOrder target = o;
                    acts.Children.Add(MiniBtn("标记已支付", "Btn.Accent", delegate { MarkOrderPaid(target, rebuild); }));
                }
                else
                {
                    var muted = TextOf(o.Status == "已支付" ? "已入账" : "-", "Text.Caption");
                    muted.FontSize = 10.5; muted.Foreground = o.Status == "已支付" ? BrushOf("BrGreen") : BrushOf("BrText3");
                    acts.Children.Add(muted);
                }

                host.Children.Add(TableRow(cols, title, user, amt, pts, status, timeCol, acts));
            }
        }

        /// <summary>
        /// Status-to-tag mapping for the status column; unrecognised statuses fall back to the gray
        /// tag.
        /// </summary>
        private static string OrderTagStyle(string status)
        {
            if (status == "已支付") { return "Tag.Green"; }
            if (status == "待支付") { return "Tag.Warn"; }
            if (status == "已关闭") { return "Tag.Gray"; }
            if (status == "已退款") { return "Tag.Blue"; }
            return "Tag.Gray";
        }

        /// <summary>
        /// Confirms payment for a pending order, credits its points and optional membership to the
        /// user, writes a "充值" ledger entry, saves and rebuilds.
        /// </summary>
        private void MarkOrderPaid(RechargeOrder o, Action rebuild)
        {
            // Non-pending orders are refused before the confirmation dialog is shown.
            if (o == null || o.Status != "待支付") { Toast("仅待支付订单可以标记为已支付"); return; }
            // The confirmation text mentions membership whenever a tier is set, even though the
            // tier is only applied later when MembershipDays is positive.
            bool ok = _ctx.Confirm("确认收款", "确认订单 " + o.Id + " 已收到 ¥" +
                o.Amount.ToString("0.##", CultureInfo.InvariantCulture) + "？\n将为用户 " + o.UserEmail +
                " 入账 " + Fmt.Num(o.Points) + " 积分" +
                (string.IsNullOrEmpty(o.MembershipTier) ? "。" : "，并开通 " + BillingService.TierName(o.MembershipTier) + " 会员 " + o.MembershipDays + " 天。"));
            if (!ok) { return; }
            // The user is looked up by the order's email, and a missing account stops the process
            // before the order or any balance is touched.
            User u = _ctx.Auth.FindByEmail(o.UserEmail);
            if (u == null)
            {
                _ctx.Alert("无法入账", "订单对应的用户不存在或已被删除，请先确认账户状态。");
                return;
            }
            // 二次确认订单仍未支付（防重复入账）
            if (o.Status != "待支付") { Toast("订单状态已变更，请刷新后重试"); return; }
            // The order is marked paid before crediting, and the transaction id is "ADMIN"
            // followed by the current local time to the second.
            o.Status = "已支付";
            o.PaidAt = DateTime.Now;
            o.TransactionId = "ADMIN" + DateTime.Now.ToString("yyyyMMddHHmmss");
            // Points are added directly to u.Points rather than through the billing service, so
            // the ledger entry is built by hand below.
            u.Points += o.Points;
            var tx = new PointsTx();
            tx.Id = Store.NewId("tx");
            tx.UserEmail = u.Email;
            tx.Type = "充值";
            tx.Description = "管理员确认收款 · " + o.Title + " · " + o.Points + " 积分";
            tx.Change = o.Points;
            // The recorded balance is paid plus gift points after the credit. For example, 1000 +
            // 200 with a 3150-point order records 4350.
            tx.Balance = u.Points + u.GiftPoints;
            // RefId links the ledger entry back to the order id.
            tx.RefId = o.Id;
            tx.CreatedAt = DateTime.Now;
            _ctx.Data.PointsTxs.Add(tx);
            // Membership is applied only when the order has both a tier and a positive number of
            // days.
            if (!string.IsNullOrEmpty(o.MembershipTier) && o.MembershipDays > 0)
            {
                _ctx.Billing.ApplyTier(u, o.MembershipTier, o.MembershipDays);
            }
            // Save runs once, after the order, the user, the ledger and the membership have all
            // been updated, so a single write persists every change.
            _ctx.Save();
            _ctx.RefreshHeader();
            Toast("订单已标记为已支付，" + Fmt.Num(o.Points) + " 积分已到账");
            if (rebuild != null) { rebuild(); }
        }
    }
}
