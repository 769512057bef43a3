using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Shell;

namespace NorroZa.Pages
{
    /// <summary>
    /// 公告页：公告列表 + 公告详情。
    /// 数据来自 ctx.Announce：
    ///   - List() 返回列表；IsRead()/MarkRead()/MarkAllRead() 管理已读
    ///   - Announcement 字段：Title / Content / Type(公告/活动/更新) / Pinned / CreatedAt
    /// 未读红点、统计卡片、置顶标签、「全部已读」按钮。
    /// </summary>
    public static class AnnouncePage
    {
        public static FrameworkElement Create(AppCtx ctx)
        {
            return new AnnounceView(ctx).Root;
        }

        // ------------------------------------------------------------------
        private sealed class AnnounceView
        {
            private readonly AppCtx _ctx;

            private readonly StackPanel _statsHost;
            private readonly StackPanel _filterHost;
            private readonly StackPanel _listHost;

            private string _type;        // "" 表示全部
            private bool _onlyUnread;

            public AnnounceView(AppCtx ctx)
            {
                _ctx = ctx;
                _type = "";
                _onlyUnread = false;

                var c = new StackPanel { Margin = new Thickness(30, 22, 30, 30) };

                c.Children.Add(Components.Header(
                    "公告中心",
                    "平台公告、活动与版本更新；点开详情会自动标记为已读。",
                    BuildHeaderActions()));

                _statsHost = new StackPanel();
                c.Children.Add(_statsHost);

                _filterHost = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 16) };
                c.Children.Add(_filterHost);

                _listHost = new StackPanel();
                c.Children.Add(_listHost);

                Root = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Background = Ui.Brush("#F6F6F3"),
                    Content = c
                };

                RebuildStats();
                RebuildFilters();
                RebuildList();
            }

            public FrameworkElement Root { get; private set; }

            // ---------------- 页头操作 ----------------
            private FrameworkElement BuildHeaderActions()
            {
                var wrap = new StackPanel { Orientation = Orientation.Horizontal };
                Button mark = Ui.Button("全部已读", "Btn.Primary", delegate { MarkAllRead(); });
                wrap.Children.Add(mark);
                return wrap;
            }

            private void MarkAllRead()
            {
                if (_ctx.Announce.UnreadCount == 0) { Toast("暂无未读公告"); return; }
                _ctx.Announce.MarkAllRead();
                _ctx.RefreshHeader();
                RebuildStats();
                RebuildList();
                Toast("已全部标记为已读");
            }

            // ---------------- 统计 ----------------
            private void RebuildStats()
            {
                _statsHost.Children.Clear();
                List<Announcement> all = _ctx.Announce.List();
                int unread = 0;
                int pinned = 0;
                for (int i = 0; i < all.Count; i++)
                {
                    if (!_ctx.Announce.IsRead(all[i])) unread++;
                    if (all[i].Pinned) pinned++;
                }

                var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                for (int i = 0; i < 3; i++) row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Border c1 = Components.StatCard("全部公告", Fmt.Num(all.Count), "按置顶与时间排序");
                c1.Margin = new Thickness(0, 0, 14, 0);
                row.Children.Add(c1);

                Border c2 = Components.StatCard("未读公告", Fmt.Num(unread), unread > 0 ? "打开详情后自动标记已读" : "所有公告均已读", Ui.Brush("#D97706"));
                c2.Margin = new Thickness(0, 0, 14, 0);
                Grid.SetColumn(c2, 1);
                row.Children.Add(c2);

                Border c3 = Components.StatCard("置顶公告", Fmt.Num(pinned), "重要内容优先展示", Ui.Brush("#5F8070"));
                Grid.SetColumn(c3, 2);
                row.Children.Add(c3);

                _statsHost.Children.Add(row);
            }

            // ---------------- 筛选 ----------------
            private void RebuildFilters()
            {
                _filterHost.Children.Clear();

                string[] types = { "全部", "公告", "活动", "更新" };
                int selected = 0;
                for (int i = 0; i < types.Length; i++)
                {
                    if (i > 0 && types[i] == _type) selected = i;
                }

                FrameworkElement seg = Components.Segmented(types, selected, delegate(int idx)
                {
                    _type = idx == 0 ? "" : types[idx];
                    RebuildList();
                });
                seg.Margin = new Thickness(0, 0, 12, 0);
                seg.VerticalAlignment = VerticalAlignment.Center;
                _filterHost.Children.Add(seg);

                var onlyUnread = new CheckBox
                {
                    Style = (Style)Application.Current.FindResource("Check"),
                    Content = "只看未读",
                    IsChecked = _onlyUnread,
                    VerticalAlignment = VerticalAlignment.Center
                };
                onlyUnread.Checked += delegate { _onlyUnread = true; RebuildList(); };
                onlyUnread.Unchecked += delegate { _onlyUnread = false; RebuildList(); };
                _filterHost.Children.Add(onlyUnread);
            }

            // ---------------- 卡片列表 ----------------
            private void RebuildList()
            {
                _listHost.Children.Clear();

                List<Announcement> all = _ctx.Announce.List();
                if (all.Count == 0)
                {
                    _listHost.Children.Add(Components.Empty(
                        Glyph.Bell, "暂无公告",
                        "平台公告、活动与版本更新会发布在这里，敬请期待。", "", null));
                    return;
                }

                var filtered = new List<Announcement>();
                for (int i = 0; i < all.Count; i++)
                {
                    Announcement a = all[i];
                    if (_type.Length > 0 && a.Type != _type) continue;
                    if (_onlyUnread && _ctx.Announce.IsRead(a)) continue;
                    filtered.Add(a);
                }

                if (filtered.Count == 0)
                {
                    _listHost.Children.Add(Components.Empty(
                        Glyph.Filter, "没有符合条件的公告",
                        "试试切换类型，或取消「只看未读」后再查看。", "清除筛选",
                        delegate { _type = ""; _onlyUnread = false; RebuildFilters(); RebuildList(); }));
                    return;
                }

                for (int i = 0; i < filtered.Count; i++)
                {
                    _listHost.Children.Add(BuildCard(filtered[i]));
                }
            }

            private FrameworkElement BuildCard(Announcement a)
            {
                bool isRead = _ctx.Announce.IsRead(a);

                var card = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = Ui.Brush("#E9E9E4"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(16, 13, 14, 13),
                    Margin = new Thickness(0, 0, 0, 10),
                    Cursor = Cursors.Hand
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // 类型图标块
                var iconBox = new Border
                {
                    Width = 40, Height = 40, CornerRadius = new CornerRadius(11),
                    Background = Ui.Brush(TypeBg(a.Type)),
                    VerticalAlignment = VerticalAlignment.Top
                };
                TextBlock ico = Ui.Ico(TypeGlyph(a.Type), 16, Ui.Brush(TypeFg(a.Type)));
                ico.HorizontalAlignment = HorizontalAlignment.Center;
                ico.VerticalAlignment = VerticalAlignment.Center;
                iconBox.Child = ico;
                grid.Children.Add(iconBox);

                // 文本区
                var body = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };
                Grid.SetColumn(body, 1);

                // 标题行：标题 + 类型标签 + 置顶标签
                var titleRow = new Grid();
                titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                TextBlock title = Ui.Text(a.Title, "Text.Body");
                title.FontSize = 14;
                title.FontWeight = FontWeights.SemiBold;
                title.Foreground = Ui.Brush("#1E211C");
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                title.VerticalAlignment = VerticalAlignment.Center;
                titleRow.Children.Add(title);

                Border typeTag = Ui.Tag(a.Type, TypeTagStyle(a.Type));
                typeTag.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetColumn(typeTag, 1);
                titleRow.Children.Add(typeTag);

                if (a.Pinned)
                {
                    Border pinnedTag = Ui.Tag("置顶", "Tag.Warn");
                    pinnedTag.Margin = new Thickness(6, 0, 0, 0);
                    Grid.SetColumn(pinnedTag, 2);
                    titleRow.Children.Add(pinnedTag);
                }

                if (!isRead)
                {
                    var dotPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                    var dot = new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Background = Ui.Brush("#E5484D"), VerticalAlignment = VerticalAlignment.Center };
                    dotPanel.Children.Add(dot);
                    TextBlock unreadText = Ui.Text("未读", "Text.Caption");
                    unreadText.FontSize = 10.5;
                    unreadText.Foreground = Ui.Brush("#E5484D");
                    unreadText.Margin = new Thickness(4, 0, 0, 0);
                    dotPanel.Children.Add(unreadText);
                    Grid.SetColumn(dotPanel, 3);
                    titleRow.Children.Add(dotPanel);
                }

                body.Children.Add(titleRow);

                // 内容摘要
                TextBlock summary = Ui.Text(Plain(a.Content), "Text.Caption");
                summary.FontSize = 12;
                summary.Margin = new Thickness(0, 6, 0, 0);
                summary.TextWrapping = TextWrapping.NoWrap;
                summary.TextTrimming = TextTrimming.CharacterEllipsis;
                summary.Foreground = Ui.Brush("#7A8077");
                body.Children.Add(summary);

                // 时间
                var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                TextBlock metaText = Ui.Text(Fmt.DateTime(a.CreatedAt) + "  ·  " + Fmt.Ago(a.CreatedAt), "Text.Caption");
                metaText.FontSize = 10.5;
                meta.Children.Add(metaText);
                body.Children.Add(meta);

                grid.Children.Add(body);

                // 右侧箭头
                var arrowPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 2, 0) };
                TextBlock arrow = Ui.Ico("\uE76C", 10, Ui.Brush("#BCC0B6"));
                arrow.HorizontalAlignment = HorizontalAlignment.Center;
                arrowPanel.Children.Add(arrow);
                Grid.SetColumn(arrowPanel, 2);
                grid.Children.Add(arrowPanel);

                card.Child = grid;

                card.MouseEnter += delegate { card.Background = Ui.Brush("#FBFAF7"); card.BorderBrush = Ui.Brush("#CFD4CB"); };
                card.MouseLeave += delegate { card.Background = Brushes.White; card.BorderBrush = Ui.Brush("#E9E9E4"); };

                card.MouseLeftButtonUp += delegate { OpenDetail(a); };
                return card;
            }

            private void OpenDetail(Announcement a)
            {
                if (a == null) return;
                bool wasRead = _ctx.Announce.IsRead(a);
                _ctx.Announce.MarkRead(a);
                _ctx.RefreshHeader();
                RebuildStats();
                RebuildList();

                var panel = new StackPanel();

                var tags = new WrapPanel();
                Border typeTag = Ui.Tag(a.Type, TypeTagStyle(a.Type));
                typeTag.Margin = new Thickness(0, 0, 8, 8);
                tags.Children.Add(typeTag);
                if (a.Pinned)
                {
                    Border pinnedTag = Ui.Tag("置顶", "Tag.Warn");
                    pinnedTag.Margin = new Thickness(0, 0, 8, 8);
                    tags.Children.Add(pinnedTag);
                }
                Border readTag = Ui.Tag(wasRead ? "已读" : "刚刚标记为已读", "Tag.Green");
                readTag.Margin = new Thickness(0, 0, 8, 8);
                tags.Children.Add(readTag);
                panel.Children.Add(tags);

                TextBlock title = Ui.Text(a.Title, "Text.H1");
                title.TextWrapping = TextWrapping.Wrap;
                title.Margin = new Thickness(0, 2, 0, 6);
                panel.Children.Add(title);

                TextBlock timeText = Ui.Text("发布时间：" + Fmt.DateTime(a.CreatedAt) + "（" + Fmt.Ago(a.CreatedAt) + "）", "Text.Caption");
                panel.Children.Add(timeText);

                var divider = new Border { Height = 1, Background = Ui.Brush("#E9E9E4"), Margin = new Thickness(0, 14, 0, 14) };
                panel.Children.Add(divider);

                var contentBox = new Border
                {
                    Background = Ui.Brush("#F7F7F4"),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(15, 13, 15, 13)
                };
                var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 300 };
                TextBlock content = Ui.Text(string.IsNullOrEmpty(a.Content) ? "（无正文内容）" : a.Content, "Text.Body");
                content.TextWrapping = TextWrapping.Wrap;
                content.LineHeight = 23;
                content.Foreground = Ui.Brush("#24271F");
                sv.Content = content;
                contentBox.Child = sv;
                panel.Children.Add(contentBox);

                TextBlock tip = Ui.Text("该公告已记录为已读，可在列表右上角使用「全部已读」清理未读提醒。", "Text.Caption");
                tip.Margin = new Thickness(0, 10, 0, 0);
                panel.Children.Add(tip);

                var actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
                Button copy = Ui.Button("复制内容", "Btn.Secondary", delegate { Components.CopyText(_ctx, a.Content); });
                copy.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(copy);
                Button close = Ui.Button("关闭", "Btn.Primary", delegate { _ctx.CloseDialog(); });
                close.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(close);
                panel.Children.Add(actions);

                _ctx.ShowDialog("公告详情", panel, 720, 520);
            }

            private void Toast(string message)
            {
                if (_ctx != null) _ctx.Toast(message);
            }

            // ---------------- 样式辅助 ----------------
            private static string Plain(string content)
            {
                if (string.IsNullOrEmpty(content)) return "（无正文内容）";
                return content.Replace("\r", " ").Replace("\n", " ");
            }

            private static string TypeGlyph(string type)
            {
                if (type == "活动") return Glyph.Gift;
                if (type == "更新") return Glyph.Refresh;
                return Glyph.Bell;
            }

            private static string TypeBg(string type)
            {
                if (type == "活动") return "#FEF3E2";
                if (type == "更新") return "#EDF3F6";
                return "#EAF1EC";
            }

            private static string TypeFg(string type)
            {
                if (type == "活动") return "#D97706";
                if (type == "更新") return "#5B7C8D";
                return "#5F8070";
            }

            private static string TypeTagStyle(string type)
            {
                if (type == "活动") return "Tag.Warn";
                if (type == "更新") return "Tag.Blue";
                return "Tag.Green";
            }
        }
    }
}
