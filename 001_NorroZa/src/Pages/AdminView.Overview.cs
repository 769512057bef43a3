/*
 * Builds the admin overview tab from the collections in _ctx.Data. It counts users, tasks, orders,
 * models, points spent and logs. It lays these out as a grid of stat cards, then a two-column area
 * with recent tasks on the left and API status plus the newest users on the right. Below that come
 * shortcut buttons for the other tabs and a storage hint. Every figure is computed once, while
 * BuildOverview runs, so the page is a snapshot until it is built again.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Services;
using NorroZa.Shell;

namespace NorroZa.Pages
{
    // ============================================================
    // 总览
    // ============================================================
    internal sealed partial class AdminView
    {
        private FrameworkElement BuildOverview()
        {
            // DateTime.Today is local midnight, so each "today" count below includes every record
            // whose CreatedAt is at or after that moment.
            DateTime today = DateTime.Today;
            int userTotal = _ctx.Data.Users.Count;
            int todayNewUsers = _ctx.Data.Users.Count(u => u.CreatedAt >= today);
            int adminCount = _ctx.Data.Users.Count(u => u.IsAdmin);

            int taskTotal = _ctx.Data.Tasks.Count;
            int todayTasks = _ctx.Data.Tasks.Count(t => t.CreatedAt >= today);
            int doneTasks = _ctx.Data.Tasks.Count(t => t.Status == "已完成");
            int failTasks = _ctx.Data.Tasks.Count(t => t.Status == "失败");
            int runningTasks = _ctx.Data.Tasks.Count(t => t.IsRunning);

            // The paid orders are materialized once so the amount total and the "已支付 N 单" count on
            // the card come from the same list.
            var paid = _ctx.Data.Orders.Where(o => o.Status == "已支付").ToList();
            decimal paidAmount = 0;
            // Amounts are summed as decimal. For example, 9.9 + 20 gives 29.9, which the card
            // prints as "¥29.9", because "0.##" keeps at most two decimals, drops trailing zeros
            // and uses a dot under the invariant culture.
            for (int i = 0; i < paid.Count; i++) paidAmount += paid[i].Amount;
            int pendingOrders = _ctx.Data.Orders.Count(o => o.Status == "待支付");

            int modelTotal = _ctx.Data.Models.Count;
            int modelEnabled = _ctx.Data.Models.Count(m => m.Enabled);
            int modelImage = _ctx.Data.Models.Count(m => m.Kind == "image");
            int modelVideo = _ctx.Data.Models.Count(m => m.Kind == "video");
            int modelText = _ctx.Data.Models.Count(m => m.Kind == "text");

            // Both helpers return positive magnitudes of negative point changes, so the cards can
            // print them directly as amounts spent.
            int todayConsumed = TodayConsumed();
            int totalConsumed = TotalConsumed();
            int logTotal = _ctx.Data.Logs.Count;
            int todayLogs = _ctx.Data.Logs.Count(l => l.CreatedAt >= today);

            var page = new StackPanel();

            // --- 统计卡网格 ---
            var grid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, -10, 0) };
            // Eight cards fill two rows of the four-column grid. The pending-orders card switches
            // to the warning brush and an action hint only when at least one order is pending.
            var cards = new[]
            {
                StatCard("用户数", Fmt.Num(userTotal), "今日新增 " + todayNewUsers + " · 管理员 " + adminCount, null),
                StatCard("今日生成任务", Fmt.Num(todayTasks), "累计 " + Fmt.Num(taskTotal) + " 个任务", null),
                StatCard("已完成任务", Fmt.Num(doneTasks), "进行中 " + runningTasks + " · 失败 " + failTasks, BrushOf("BrGreen")),
                StatCard("充值金额 / 订单", "¥" + paidAmount.ToString("0.##", CultureInfo.InvariantCulture), "已支付 " + paid.Count + " 单 · 待支付 " + pendingOrders + " 单", BrushOf("BrAccentDark")),
                StatCard("当前模型数", Fmt.Num(modelTotal), "已启用 " + modelEnabled + " · 图 " + modelImage + " / 视频 " + modelVideo + " / 文本 " + modelText, null),
                StatCard("今日消费积分", Fmt.Num(todayConsumed), "累计消费 " + Fmt.Num(totalConsumed) + " 积分", BrushOf("BrWarn")),
                StatCard("待支付订单", Fmt.Num(pendingOrders), pendingOrders > 0 ? "需人工确认收款" : "暂无待处理订单", pendingOrders > 0 ? BrushOf("BrWarn") : null),
                StatCard("调用日志", Fmt.Num(logTotal), "今日新增 " + todayLogs + " 条", null)
            };
            for (int i = 0; i < cards.Length; i++)
            {
                // Each card gets a 10 gap on its right and bottom. The grid's -10 right margin
                // cancels the gap after the last column, so the cards line up with the panels
                // below.
                cards[i].Margin = new Thickness(0, 0, 10, 10);
                grid.Children.Add(cards[i]);
            }
            page.Children.Add(grid);

            // --- 主区 ---
            var twoCol = new Grid();
            // The 3* and 2* star widths split the main area 60/40 between the task list and the
            // right-hand column.
            twoCol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            twoCol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

            // 左：最近生成任务
            var left = new StackPanel();
            var taskCols = Cols("2*", "1.3*", "86", "74");
            left.Children.Add(MiniHeader(taskCols, "任务", "用户", "状态", "时间"));
            // Takes the six newest tasks across all users. OrderByDescending is stable, so tasks
            // with equal CreatedAt keep their stored order.
            var recentTasks = _ctx.Data.Tasks.OrderByDescending(t => t.CreatedAt).Take(6).ToList();
            if (recentTasks.Count == 0)
            {
                left.Children.Add(EmptyHint(Glyph.History, "还没有生成任务", "任一用户在创作工作台提交生成后，这里会显示最近任务。", "", null));
            }
            else
            {
                for (int i = 0; i < recentTasks.Count; i++)
                {
                    GenerationTask t = recentTasks[i];
                    string prompt = Clip(t.Prompt, 22);
                    // Only Mode "video" is labelled as video; any other mode value is shown as an
                    // image task.
                    FrameworkElement taskCell = StackCell(prompt, t.ModelName + " · " + (t.Mode == "video" ? "视频" : "图片") + " · " + Fmt.Num(t.Cost) + " 积分");
                    FrameworkElement statusCell = Components.StatusTag(t.Status);
                    FrameworkElement timeCell = Cell(Fmt.Ago(t.CreatedAt), "Text.Caption");
                    left.Children.Add(TableRow(taskCols, taskCell, Cell(t.UserEmail, "Text.Caption"), statusCell, timeCell));
                }
            }
            Border leftPanel = Panel("最近生成任务", "全部用户 · 最近 6 条", left);
            Grid.SetColumn(leftPanel, 0);
            // The right margin of 14 separates this panel from the right column, which only sets a
            // bottom margin of its own.
            leftPanel.Margin = new Thickness(0, 0, 14, 14);
            twoCol.Children.Add(leftPanel);

            // 右上：API 接入状态
            var right = new StackPanel();
            ApiSettings api = _ctx.Data.Settings.Api;
            var apiBox = new StackPanel();
            apiBox.Children.Add(ApiStatusLine("文本 / 提示词", api.TextConfigured, api.TextModel));
            apiBox.Children.Add(ApiStatusLine("图片生成", api.ImageConfigured, api.ImageProvider + " · " + api.ImageModel));
            apiBox.Children.Add(ApiStatusLine("视频生成", api.VideoConfigured, api.VideoProvider + " · " + api.VideoModel));
            // The last two rows reuse the ready flag as an on/off switch, so an enabled fallback
            // or WeChat Pay shows the same "已配置" tag as a configured API.
            apiBox.Children.Add(ApiStatusLine("演示模式兜底", api.DemoFallback, api.DemoFallback ? "外部接口异常时自动降级" : "接口异常时直接提示错误"));
            apiBox.Children.Add(ApiStatusLine("微信支付", api.WechatEnabled, api.WechatEnabled ? "已启用商户参数" : "未启用（使用演示支付）"));
            // Switches to tab index 1, which this button's text names as the API settings.
            Button apiBtn = Btn("前往 API 接入设置", "Btn.Secondary", delegate { ShowTab(1); });
            apiBtn.Height = 30;
            apiBtn.Margin = new Thickness(0, 8, 0, 0);
            apiBtn.HorizontalAlignment = HorizontalAlignment.Left;
            apiBox.Children.Add(apiBtn);
            right.Children.Add(Panel("API 接入状态", "所有接口参数统一在此配置", apiBox));

            // 右下：最近注册用户
            var userCols = Cols("1.5*", "1.1*", "70");
            var userList = new StackPanel();
            userList.Children.Add(MiniHeader(userCols, "用户", "邮箱", "角色"));
            // Unlike the task list, there is no empty hint here: with no users, only the header
            // row appears.
            var recentUsers = _ctx.Data.Users.OrderByDescending(u => u.CreatedAt).Take(4).ToList();
            for (int i = 0; i < recentUsers.Count; i++)
            {
                User u = recentUsers[i];
                Border roleTag = Ui.Tag(u.IsAdmin ? "管理员" : "普通用户", u.IsAdmin ? "Tag.Green" : "Tag.Gray");
                userList.Children.Add(TableRow(userCols, Cell(u.DisplayName, "DgTextBold"), Cell(u.Email, "Text.Caption"), roleTag));
            }
            right.Children.Add(Panel("最近注册用户", "仅展示最近 4 位", userList));

            Grid.SetColumn(right, 1);
            right.Margin = new Thickness(0, 0, 0, 14);
            twoCol.Children.Add(right);

            page.Children.Add(twoCol);

            // --- 快捷操作条 ---
            var quick = new StackPanel();
            var hintLine = TextOf("常用管理入口，点击直接切换页签。", "Text.Caption");
            hintLine.Margin = new Thickness(0, 0, 0, 10);
            quick.Children.Add(hintLine);
            var quickWrap = new WrapPanel { Orientation = Orientation.Horizontal };
            // The loop starts at 1, so TabTitles[0] gets no shortcut button.
            for (int i = 1; i < TabTitles.Length; i++)
            {
                // A C# for-loop variable is shared across iterations. Capturing i directly would
                // make every button call ShowTab(TabTitles.Length), so each delegate captures its
                // own idx instead.
                int idx = i;
                Button tb = Btn(TabTitles[i], "Btn.Secondary", delegate { ShowTab(idx); });
                tb.Height = 30;
                tb.FontSize = 12;
                tb.Padding = new Thickness(14, 0, 14, 0);
                tb.Margin = new Thickness(0, 0, 8, 8);
                quickWrap.Children.Add(tb);
            }
            quick.Children.Add(quickWrap);
            page.Children.Add(Panel("快捷操作", "管理后台功能导航", quick));

            // --- 数据存储提示 ---
            var infoRow = new StackPanel { Orientation = Orientation.Horizontal };
            Border storePill = Components.Pill("数据实时读取本机存储", "#EDF3F6", "#5B7C8D", "#DDE8EE");
            infoRow.Children.Add(storePill);
            // TabShell receives the title, a subtitle that includes Store.DataDir, the info row
            // for the header, and the assembled page as the body.
            return TabShell("总览", "平台运营数据概览 · 数据目录：" + Store.DataDir, infoRow, page);
        }

        /// <summary>数据统计卡：委托公共控件。</summary>
        private Border StatCard(string label, string value, string hint, Brush accent)
        {
            return Components.StatCard(label, value, hint, accent);
        }

        /// <summary>API 接入状态的一行：标签 + 简介 + 已配置/演示 标签。</summary>
        private FrameworkElement ApiStatusLine(string label, bool ready, string detail)
        {
            // The star column holds the text and the Auto column holds the tag. The tag keeps its
            // natural width, while the detail line gives up space and is cut with an ellipsis.
            var row = new Grid();
            row.Margin = new Thickness(0, 0, 0, 9);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            TextBlock l1 = TextOf(label, "Text.Body");
            l1.FontSize = 12.5;
            l1.FontWeight = FontWeights.SemiBold;
            left.Children.Add(l1);
            TextBlock l2 = TextOf(detail, "Text.Caption");
            l2.FontSize = 10.5;
            l2.Margin = new Thickness(0, 2, 0, 0);
            l2.TextTrimming = TextTrimming.CharacterEllipsis;
            left.Children.Add(l2);
            row.Children.Add(left);

            Border tag = Ui.Tag(ready ? "已配置" : "演示 / 未配置", ready ? "Tag.Green" : "Tag.Gray");
            tag.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(tag, 1);
            row.Children.Add(tag);
            return row;
        }

        /// <summary>今日消费积分：今天产生的全部负向流水之和的绝对值。</summary>
        private int TodayConsumed()
        {
            DateTime today = DateTime.Today;
            int sum = 0;
            for (int i = 0; i < _ctx.Data.PointsTxs.Count; i++)
            {
                PointsTx tx = _ctx.Data.PointsTxs[i];
                // Only negative changes created today are counted, and their sign is flipped. For
                // example, changes of -5, +10 and -3 today give 5 + 3 = 8; the +10 is ignored.
                if (tx.Change < 0 && tx.CreatedAt >= today) sum += -tx.Change;
            }
            return sum;
        }

        /// <summary>累计消费积分：全部负向流水之和的绝对值。</summary>
        private int TotalConsumed()
        {
            int sum = 0;
            for (int i = 0; i < _ctx.Data.PointsTxs.Count; i++)
            {
                PointsTx tx = _ctx.Data.PointsTxs[i];
                // Same as TodayConsumed but over all dates. For example, -5 yesterday and -3 today
                // give 8 here, while TodayConsumed gives 3.
                if (tx.Change < 0) sum += -tx.Change;
            }
            return sum;
        }
    }
}
