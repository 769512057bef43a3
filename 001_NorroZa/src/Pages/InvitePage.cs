/*
 * Builds the invite-friends page as a WPF element tree. Create wraps a StackPanel in a vertically
 * scrolling viewer and fills it through Build. Build clears the panel and appends, from top to
 * bottom: a header with navigation buttons, a gradient card with the invite code, link and QR
 * image, four statistic cards, three step cards, a share-text card, and a row that puts the rules
 * list beside the invite-record table. Each section reads ctx.Invite and ctx.Data.Settings when it
 * is built, so the values shown change only when Build runs again. Small helpers place grid cells,
 * mask emails and draw the empty-records placeholder.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorroZa.Framework;
using NorroZa.Shell;
using NorroZa.Services;
using NorroZa.Models;

namespace NorroZa.Pages
{
    // 邀请好友：专属邀请码＋邀请链接（扫码/复制），邀请流程说明，已邀请人数/奖励统计，邀请记录表格。
    public static class InvitePage
    {
        /// <summary>
        /// Entry point for the page. The returned ScrollViewer is the element the caller places on
        /// screen. The inner StackPanel stays the same object for the page's lifetime, and only its
        /// children are rebuilt.
        /// </summary>
        public static FrameworkElement Create(AppCtx ctx)
        {
            // Horizontal scrolling is disabled, so the content is measured against the viewport
            // width. That lets the wrapping captions and star-sized grid columns below shrink to
            // fit instead of overflowing sideways.
            var scroll = new ScrollViewer
            {
                Background = Ui.Brush("#F6F6F3"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var host = new StackPanel { Margin = new Thickness(28, 24, 30, 34) };
            scroll.Content = host;
            // The delegate is declared as null first so that the lambda assigned on the next line
            // can capture and refer to itself. Build receives the same delegate it is called
            // through, and HeroCard is handed it as well.
            Action refresh = null;
            refresh = () => { Build(ctx, host, refresh); };
            // The first build happens here, before the ScrollViewer is returned, so the caller
            // never receives an empty page.
            refresh();
            return scroll;
        }

        /// <summary>
        /// Clearing first makes Build repeatable: each call replaces every section rather than
        /// appending duplicates. The order of the Add calls is the vertical order on screen,
        /// because the host is a default vertical StackPanel.
        /// </summary>
        static void Build(AppCtx ctx, StackPanel host, Action refresh)
        {
            host.Children.Clear();
            host.Children.Add(HeaderRow(ctx));
            host.Children.Add(HeroCard(ctx, refresh));
            host.Children.Add(StatsRow(ctx));
            host.Children.Add(StepsRow());
            host.Children.Add(ShareCard(ctx));
            host.Children.Add(BodyRow(ctx));
        }

        // ---------------- 标题行 ----------------
        static FrameworkElement HeaderRow(AppCtx ctx)
        {
            // The two buttons sit side by side in a horizontal panel, with an 8px gap from the
            // left button's right margin. The panel is passed as the action area of the shared
            // page header.
            var acts = new StackPanel { Orientation = Orientation.Horizontal };
            // Navigation uses string route keys, "credits" here and "home" below. ctx.Navigate
            // decides what happens with them.
            var ledger = Ui.Button("积分明细", "Btn.Secondary", (s, e) => ctx.Navigate("credits"));
            ledger.Margin = new Thickness(0, 0, 8, 0);
            acts.Children.Add(ledger);
            acts.Children.Add(Ui.Button("去创作", "Btn.Primary", (s, e) => ctx.Navigate("home")));
            return Components.Header("邀请好友", "邀请好友注册，好友得注册积分，你额外获得邀请奖励，多邀多得。", acts);
        }

        // ---------------- 邀请码 + 二维码 ----------------
        static FrameworkElement HeroCard(AppCtx ctx, Action refresh)
        {
            // Code and link are read once, when the card is built. The text blocks, placeholders
            // and QR image all reflect these captured values. The copy buttons, however, go back
            // to ctx.Invite when they are clicked.
            string code = ctx.Invite.Code;
            string link = ctx.Invite.Link;

            var card = new Border
            {
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(26, 24, 26, 24),
                Margin = new Thickness(0, 0, 0, 18),
                Background = Ui.Gradient("#243029", "#5F8070", 40)
            };

            var grid = new Grid();
            // Two columns: the star column on the left takes all remaining width for the text and
            // buttons, and the Auto column on the right is sized to the QR block.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            var overline = Ui.Text("专属邀请码", "Text.Overline");
            overline.Foreground = Ui.Brush("#B9CDBF");
            overline.FontSize = 11.5;
            left.Children.Add(overline);

            // A null or empty code shows a prompt to log in instead of a blank line, so the card
            // keeps its height either way.
            var codeText = new TextBlock
            {
                Text = string.IsNullOrEmpty(code) ? "登录后生成" : code,
                FontSize = 34,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 6, 0, 0)
            };
            left.Children.Add(codeText);

            var helper = Ui.Text("好友注册时填写该邀请码，或直接打开你的邀请链接完成注册。", "Text.Caption");
            helper.Foreground = Ui.Brush("#C7D8CB");
            helper.FontSize = 11.5;
            helper.TextWrapping = TextWrapping.Wrap;
            helper.MaxWidth = 520;
            helper.HorizontalAlignment = HorizontalAlignment.Left;
            helper.Margin = new Thickness(0, 8, 0, 0);
            left.Children.Add(helper);

            // The link sits in its own translucent box, capped at 560px wide. A long link is cut
            // with an ellipsis on one line instead of wrapping, and the full value is still
            // available through the copy button.
            var linkBox = new Border
            {
                Background = Ui.Brush("#22FFFFFF"),
                BorderBrush = Ui.Brush("#33FFFFFF"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 14, 0, 0),
                MaxWidth = 560,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            var linkText = Ui.Text(string.IsNullOrEmpty(link) ? "登录后生成专属邀请链接" : link, "Text.Caption");
            linkText.Foreground = Ui.Brush("#E6F0E8");
            linkText.FontSize = 11.5;
            linkText.TextTrimming = TextTrimming.CharacterEllipsis;
            linkBox.Child = linkText;
            left.Children.Add(linkBox);

            // A WrapPanel lets the three buttons flow onto a second line when the card is narrow.
            // Each button carries right and bottom margins of 8 so the gaps stay even after
            // wrapping.
            var btnRow = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            // Copying and toasting happen in this order, so the confirmation appears only after
            // CopyCode returns. If CopyCode throws, no toast is shown.
            var copyCode = Ui.Button("复制邀请码", "Btn.Primary", (s, e) =>
            {
                ctx.Invite.CopyCode();
                ctx.Toast("邀请码已复制到剪贴板");
            });
            copyCode.Margin = new Thickness(0, 0, 8, 8);
            btnRow.Children.Add(copyCode);

            var copyLink = Ui.Button("复制邀请链接", "Btn.Accent", (s, e) =>
            {
                ctx.Invite.CopyLink();
                ctx.Toast("邀请链接已复制到剪贴板");
            });
            copyLink.Margin = new Thickness(0, 0, 8, 8);
            btnRow.Children.Add(copyLink);

            // The share text is rebuilt at click time from the current ctx values, not from the
            // code and link captured at the top of this method.
            var copyShare = Ui.Button("复制分享文案", "Btn.Secondary", (s, e) =>
                Components.CopyText(ctx, ShareText(ctx)));
            copyShare.Margin = new Thickness(0, 0, 8, 8);
            btnRow.Children.Add(copyShare);
            left.Children.Add(btnRow);

            grid.Children.Add(left);

            var right = new StackPanel
            {
                Margin = new Thickness(30, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The QR image encodes the link, not the code. When the link is empty, QrCard shows
            // its placeholder text instead of an image.
            var qr = QrCard(link, 148);
            qr.HorizontalAlignment = HorizontalAlignment.Center;
            right.Children.Add(qr);
            var hint = Ui.Text("微信扫码注册", "Text.Caption");
            hint.Foreground = Ui.Brush("#C7D8CB");
            hint.FontSize = 11;
            hint.HorizontalAlignment = HorizontalAlignment.Center;
            hint.Margin = new Thickness(0, 8, 0, 0);
            right.Children.Add(hint);
            // The QR block goes in the Auto column. Its 30px left margin keeps it clear of the
            // text column.
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            card.Child = grid;
            return card;
        }

        // ---------------- 二维码卡片 ----------------
        static FrameworkElement QrCard(string text, double size)
        {
            // The white square has a fixed size and 8px padding, so the image inside is at most
            // size minus 16 on each side. With 148 that is 132px, and Stretch.Uniform scales the
            // QR PNG to fit that area.
            var card = new Border
            {
                Width = size,
                Height = size,
                Background = Brushes.White,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8)
            };
            try
            {
                // An empty input is turned into an exception on purpose, so the no-link case and
                // any encoding or decoding failure all end up in the same placeholder branch
                // below.
                if (string.IsNullOrEmpty(text)) throw new InvalidOperationException("no link");
                byte[] png = QrCode.EncodePng(text, 6);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new MemoryStream(png);
                // OnLoad makes the BitmapImage decode the whole stream during EndInit. After that
                // the image no longer reads from the MemoryStream when it is rendered.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                var img = new Image { Source = bmp, Stretch = Stretch.Uniform };
                card.Child = img;
            }
            catch (Exception)
            {
                var ph = Ui.Text("二维码\n生成中", "Text.Caption");
                ph.HorizontalAlignment = HorizontalAlignment.Center;
                ph.VerticalAlignment = VerticalAlignment.Center;
                card.Child = ph;
            }
            return card;
        }

        // ---------------- 统计行 ----------------
        static FrameworkElement StatsRow(AppCtx ctx)
        {
            // Four equal star columns share the width evenly. GridSetter adds the gaps between
            // them.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            for (int i = 0; i < 4; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The first two cards show the current user's totals. The last two show site-wide
            // settings, with the word for points appended after the formatted number.
            var stats = new FrameworkElement[]
            {
                Components.StatCard("已邀请人数", Fmt.Num(ctx.Invite.InvitedCount), "成功注册的好友数量",
                    Ui.Brush("#5F8070")),
                Components.StatCard("累计奖励积分", Fmt.Num(ctx.Invite.RewardPoints), "邀请奖励已发放到账户",
                    Ui.Brush("#1D201C")),
                Components.StatCard("每邀 1 人奖励", Fmt.Num(ctx.Data.Settings.InvitePoints) + " 积分", "好友注册成功后发放",
                    Ui.Brush("#5B7C8D")),
                Components.StatCard("好友注册赠送", Fmt.Num(ctx.Data.Settings.RegisterPoints) + " 积分", "通过你的邀请码注册",
                    Ui.Brush("#D97706"))
            };
            for (int i = 0; i < stats.Length; i++)
                GridSetter(stats[i], grid, i);
            return grid;
        }

        /// <summary>
        /// Puts a card in the given column with a 14px right gap, except in column 3, which is the
        /// last of the four. That keeps the right edge flush with the sections above and below. Any
        /// other column index still gets the gap.
        /// </summary>
        static void GridSetter(FrameworkElement el, Grid grid, int col)
        {
            el.Margin = new Thickness(0, 0, col == 3 ? 0 : 14, 0);
            Grid.SetColumn(el, col);
            grid.Children.Add(el);
        }

        // ---------------- 邀请流程 ----------------
        static FrameworkElement StepsRow()
        {
            // Three equal star columns, one per step. The loop below mirrors GridSetter's gap
            // rule, with column 2 as the last.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            for (int i = 0; i < 3; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Each row of this 3-by-3 array holds the badge number, the title and the description
            // of one step. The loop reads them by column index 0, 1 and 2.
            var steps = new string[,]
            {
                { "1", "复制邀请链接", "把专属邀请码或链接发给好友。" },
                { "2", "好友完成注册", "好友注册时填写邀请码并完成邮箱验证。" },
                { "3", "双方获得积分", "好友得注册积分，你获得邀请奖励积分。" }
            };
            for (int i = 0; i < 3; i++)
            {
                var card = StepCard(steps[i, 0], steps[i, 1], steps[i, 2]);
                card.Margin = new Thickness(0, 0, i == 2 ? 0 : 14, 0);
                Grid.SetColumn(card, i);
                grid.Children.Add(card);
            }
            return grid;
        }

        /// <summary>
        /// Returns a bordered card with a round number badge on the left and a title above a
        /// wrapping description on the right.
        /// </summary>
        static Border StepCard(string num, string title, string desc)
        {
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = Ui.Brush("#E9E9E4"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 13, 16, 13)
            };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The 30px square with a corner radius of 15, half its side, draws as a circle. The
            // number TextBlock is centered inside it.
            var circle = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
                Background = Ui.Brush("#EAF1EC"),
                VerticalAlignment = VerticalAlignment.Top
            };
            var n = new TextBlock
            {
                Text = num,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#5F8070"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            circle.Child = n;
            g.Children.Add(circle);

            // The 10px left margin separates the text column from the badge. The description wraps
            // within the star column, so long text grows the card's height, not its width.
            var right = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
            var t = Ui.Text(title, "Text.H2");
            t.FontSize = 13;
            right.Children.Add(t);
            var d = Ui.Text(desc, "Text.Caption");
            d.FontSize = 11;
            d.TextWrapping = TextWrapping.Wrap;
            d.Margin = new Thickness(0, 4, 0, 0);
            right.Children.Add(d);
            Grid.SetColumn(right, 1);
            g.Children.Add(right);

            card.Child = g;
            return card;
        }

        // ---------------- 分享文案 ----------------
        static FrameworkElement ShareCard(AppCtx ctx)
        {
            // A full-width card with the share text in a shaded box on the left and one copy
            // button in the Auto-width column on the right.
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = Ui.Brush("#E9E9E4"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 15, 18, 15),
                Margin = new Thickness(0, 0, 0, 18)
            };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            var t = Ui.Text("分享文案", "Text.H2");
            t.FontSize = 14;
            left.Children.Add(t);
            // The box's 14px right margin keeps the text clear of the copy button in the next
            // column.
            var box = new Border
            {
                Background = Ui.Brush("#F7F7F4"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 8, 14, 0)
            };
            // The text shown here is computed once during the build. The copy button on the next
            // lines calls ShareText again, so the copied text can differ if ctx changed after the
            // build.
            var body = Ui.Text(ShareText(ctx), "Text.Body");
            body.FontSize = 12;
            body.TextWrapping = TextWrapping.Wrap;
            box.Child = body;
            left.Children.Add(box);
            g.Children.Add(left);

            var copyBtn = Ui.Button("复制文案", "Btn.Primary", (s, e) =>
                Components.CopyText(ctx, ShareText(ctx)));
            copyBtn.VerticalAlignment = VerticalAlignment.Center;
            copyBtn.Height = 36;
            Grid.SetColumn(copyBtn, 1);
            g.Children.Add(copyBtn);

            card.Child = g;
            return card;
        }

        /// <summary>
        /// Builds the share message by string concatenation: site name, registration bonus, invite
        /// code, then link. In C# concatenation a null name, code or link turns into an empty
        /// string, so the message is still produced, with gaps where those values are missing.
        /// </summary>
        static string ShareText(AppCtx ctx)
        {
            string name = ctx.Data.Settings.SiteName;
            string code = ctx.Invite.Code;
            string link = ctx.Invite.Link;
            return "我在「" + name + "」用 AI 生成视频和图片，注册即送 " +
                Fmt.Num(ctx.Data.Settings.RegisterPoints) + " 积分，用我的邀请码 " + code + " 还能额外领福利：" + link;
        }

        // ---------------- 规则 + 记录 ----------------
        static FrameworkElement BodyRow(AppCtx ctx)
        {
            // Three columns: the rules card at 1.15 star, a fixed 16px spacer, and the records
            // card at 1 star. The left card therefore gets about 53% of the width left after the
            // spacer.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var rules = RulesCard(ctx);
            Grid.SetColumn(rules, 0);
            grid.Children.Add(rules);

            var records = RecordsCard(ctx);
            Grid.SetColumn(records, 2);
            grid.Children.Add(records);

            return grid;
        }

        /// <summary>
        /// Each rule string becomes a row with a small numbered circle. An empty list leaves only
        /// the title.
        /// </summary>
        static FrameworkElement RulesCard(AppCtx ctx)
        {
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = Ui.Brush("#E9E9E4"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 16, 18, 18)
            };
            var panel = new StackPanel();
            var t = Ui.Text("邀请规则", "Text.H2");
            t.FontSize = 15;
            panel.Children.Add(t);

            var items = ctx.Invite.Rules();
            // Badge numbers are 1-based, made from the loop index as i + 1, so they follow the
            // order in which Rules() returns the items.
            for (int i = 0; i < items.Count; i++)
            {
                var row = new Grid { Margin = new Thickness(0, 11, 0, 0) };
                // The 20px column holds the 18px badge with 2px to spare. The rule text then
                // starts 8px further right because of its left margin.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Width and height of 18 with a radius of 9 make the badge a circle, the same
                // pattern as the step badges at a smaller size.
                var num = new Border
                {
                    Width = 18,
                    Height = 18,
                    CornerRadius = new CornerRadius(9),
                    Background = Ui.Brush("#EAF1EC"),
                    VerticalAlignment = VerticalAlignment.Top
                };
                var n = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.Brush("#5F8070"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                num.Child = n;
                row.Children.Add(num);

                var txt = Ui.Text(items[i], "Text.Body");
                txt.FontSize = 12;
                txt.TextWrapping = TextWrapping.Wrap;
                txt.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetColumn(txt, 1);
                row.Children.Add(txt);

                panel.Children.Add(row);
            }
            card.Child = panel;
            return card;
        }

        static FrameworkElement RecordsCard(AppCtx ctx)
        {
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = Ui.Brush("#E9E9E4"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12)
            };
            var panel = new StackPanel();

            // The head grid defines no columns, so the title and the count share one cell. The
            // count is right-aligned and the title keeps its default left alignment, which puts
            // them at opposite ends of the same line.
            var headRow = new Grid { Margin = new Thickness(18, 15, 18, 10) };
            var t = Ui.Text("邀请记录", "Text.H2");
            t.FontSize = 15;
            headRow.Children.Add(t);
            // Records() is called once here. The same list drives the count, the empty-state check
            // and the row loop, so all three agree.
            var list = ctx.Invite.Records();
            var count = Ui.Text("共 " + list.Count + " 条", "Text.Caption");
            count.FontSize = 11;
            count.HorizontalAlignment = HorizontalAlignment.Right;
            count.VerticalAlignment = VerticalAlignment.Center;
            headRow.Children.Add(count);
            panel.Children.Add(headRow);

            // With no records, the table header is left out and a placeholder without a button is
            // shown, because an empty button text makes EmptyBlock skip the button.
            if (list.Count == 0)
            {
                panel.Children.Add(EmptyBlock(Glyph.Share, "还没有邀请记录",
                    "复制上方的邀请码或链接分享给好友，好友注册后记录会显示在这里。", "", null));
            }
            else
            {
                panel.Children.Add(RecordHeader());
                // The last row is flagged so that it draws no bottom divider and the table ends
                // cleanly against the card's edge.
                for (int i = 0; i < list.Count; i++)
                    panel.Children.Add(RecordRow(list[i], i == list.Count - 1));
            }
            card.Child = panel;
            return card;
        }

        /// <summary>
        /// The column widths here must stay identical to those in RecordRow, with two star columns
        /// followed by fixed widths of 84, 64 and 96, or the headings will not line up over the
        /// cells.
        /// </summary>
        static FrameworkElement RecordHeader()
        {
            var g = new Grid();
            g.Height = 34;
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            AddHead(g, 0, "好友");
            AddHead(g, 1, "邮箱");
            AddHead(g, 2, "奖励积分");
            AddHead(g, 3, "状态");
            AddHead(g, 4, "时间");
            // Top and bottom borders of 1px frame the heading strip. The 18px horizontal padding
            // matches the record rows so the text columns align.
            return new Border
            {
                Background = Ui.Brush("#FAFAF7"),
                BorderBrush = Ui.Brush("#F0F1EC"),
                BorderThickness = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(18, 0, 18, 0),
                Child = g
            };
        }

        /// <summary>
        /// Builds one 46px table row of five cells: nickname, masked email, reward, status tag and
        /// date.
        /// </summary>
        static FrameworkElement RecordRow(InviteRecord r, bool last)
        {
            var g = new Grid();
            g.Height = 46;
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });

            // A missing nickname falls back to a generic word for friend, and long nicknames are
            // trimmed with an ellipsis so they stay in the star column.
            var nick = Ui.Text(string.IsNullOrEmpty(r.InviteeNick) ? "好友" : r.InviteeNick, "Text.Body");
            nick.FontSize = 12.5;
            nick.Foreground = Ui.Brush("#1E211C");
            nick.TextTrimming = TextTrimming.CharacterEllipsis;
            SetCell(g, 0, nick);

            // The email is never shown in full. MaskEmail keeps only the first one or two
            // characters before the at sign.
            var email = Ui.Text(MaskEmail(r.InviteeEmail), "Text.Caption");
            email.FontSize = 11.5;
            email.TextTrimming = TextTrimming.CharacterEllipsis;
            SetCell(g, 1, email);

            // The reward always gets a leading plus sign. A zero or negative value would read as
            // "+0" or "+-5", depending on what Fmt.Num returns.
            var reward = Ui.Text("+" + Fmt.Num(r.RewardPoints), "Text.Body");
            reward.FontSize = 12.5;
            reward.FontWeight = FontWeights.SemiBold;
            reward.Foreground = Ui.Brush("#16A34A");
            SetCell(g, 2, reward);

            // The green style applies when Status is "有效" or empty, which also reads "有效".
            // Every other value gets the warning style.
            var status = Ui.Tag(string.IsNullOrEmpty(r.Status) ? "有效" : r.Status,
                string.IsNullOrEmpty(r.Status) || r.Status == "有效" ? "Tag.Green" : "Tag.Warn");
            // Left alignment stops the tag from stretching across the whole 64px column.
            status.HorizontalAlignment = HorizontalAlignment.Left;
            SetCell(g, 3, status);

            var time = Ui.Text(Fmt.Date(r.CreatedAt), "Text.Caption");
            time.FontSize = 11.5;
            SetCell(g, 4, time);

            return new Border
            {
                Padding = new Thickness(18, 0, 18, 0),
                BorderBrush = Ui.Brush("#F4F5F0"),
                BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
                Child = g
            };
        }

        /// <summary>
        /// Adds a vertically centered caption to the given column of a header grid.
        /// </summary>
        static void AddHead(Grid g, int col, string text)
        {
            var t = Ui.Text(text, "Text.Caption");
            t.FontSize = 11;
            t.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(t, col);
            g.Children.Add(t);
        }

        /// <summary>
        /// Only FrameworkElement has VerticalAlignment, so other UIElements are added without
        /// centering.
        /// </summary>
        static void SetCell(Grid g, int col, UIElement el)
        {
            if (el is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(el, col);
            g.Children.Add(el);
        }

        static string MaskEmail(string email)
        {
            if (string.IsNullOrEmpty(email)) return "-";
            int at = email.IndexOf('@');
            if (at <= 0) return email;
            string local = email.Substring(0, at);
            string domain = email.Substring(at);
            // Local parts of one to three characters keep only their first character, so very
            // short names are not almost fully revealed. The at > 0 check guarantees length is at
            // least 1 here.
            if (local.Length <= 3) return local.Substring(0, 1) + "***" + domain;
            return local.Substring(0, 2) + "***" + domain;
        }

        /// <summary>
        /// Returns a centered placeholder with an icon, title and wrapping description. A button is
        /// added only when btnText is non-empty, and its handler checks onClick for null before
        /// calling it.
        /// </summary>
        static Border EmptyBlock(string glyph, string title, string desc, string btnText, Action onClick)
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 24, 0, 24),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var icon = Ui.Ico(glyph, 26, Ui.Brush("#C3C8BF"));
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(icon);
            var ti = Ui.Text(title, "Text.H2");
            ti.FontSize = 14;
            ti.HorizontalAlignment = HorizontalAlignment.Center;
            ti.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(ti);
            var de = Ui.Text(desc, "Text.Caption");
            de.FontSize = 11.5;
            de.HorizontalAlignment = HorizontalAlignment.Center;
            de.TextWrapping = TextWrapping.Wrap;
            // A MaxWidth of 320 with centered wrapping keeps the description a short block of
            // lines even when the card is wide.
            de.MaxWidth = 320;
            de.TextAlignment = TextAlignment.Center;
            de.Margin = new Thickness(0, 6, 0, 0);
            panel.Children.Add(de);
            if (!string.IsNullOrEmpty(btnText))
            {
                var b = Ui.Button(btnText, "Btn.Small", (s, e) => { if (onClick != null) onClick(); });
                b.HorizontalAlignment = HorizontalAlignment.Center;
                b.Margin = new Thickness(0, 12, 0, 0);
                panel.Children.Add(b);
            }
            return new Border
            {
                Background = Ui.Brush("#FCFCF9"),
                BorderBrush = Ui.Brush("#EFF0EA"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Child = panel
            };
        }
    }
}
