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
    public static class RecentPage
    {
        public static FrameworkElement Create(AppCtx ctx)
        {
            // Each call builds a fresh view; nothing is reused between calls.
            return new RecentPageView(ctx).Build();
        }
    }

    /// <summary>
    /// “历史记录”页：当前用户的生成任务，按时间倒序；任务状态变化时自动刷新。
    /// 排队中 / 生成中可取消（退回积分），失败 / 已取消可重试（重新扣费），已完成可查看作品。
    /// </summary>
    internal sealed class RecentPageView
    {
        private readonly AppCtx _ctx;
        private ScrollViewer _root;
        private StackPanel _listHost;
        private TextBlock _countText;

        public RecentPageView(AppCtx ctx)
        {
            _ctx = ctx;
        }

        public FrameworkElement Build()
        {
            _root = new ScrollViewer
            {
                Background = Ui.Brush("#F6F6F3"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var host = new StackPanel { Margin = new Thickness(28, 24, 30, 34) };
            _root.Content = host;

            var create = Ui.Button("去创作", "Btn.Primary", delegate { _ctx.OpenStudio("", "", ""); });
            host.Children.Add(Components.Header("历史记录", "查看每一次生成任务的状态、进度与积分消耗，可取消、重试或查看生成的作品。", create));

            _countText = Ui.Text("", "Text.Caption");
            _countText.Margin = new Thickness(0, 0, 0, 12);
            host.Children.Add(_countText);
            _listHost = new StackPanel();
            host.Children.Add(_listHost);

            // Changed is raised on the generation worker thread, so the handler only queues a
            // rebuild on this page's dispatcher. It is attached while the page is shown and
            // detached when it leaves, so a closed page is not kept alive by the service.
            EventHandler onChanged = delegate
            {
                _root.Dispatcher.BeginInvoke(new Action(Render));
            };
            _root.Loaded += delegate
            {
                _ctx.Generation.Changed -= onChanged;
                _ctx.Generation.Changed += onChanged;
                Render();
            };
            _root.Unloaded += delegate { _ctx.Generation.Changed -= onChanged; };

            Render();
            return _root;
        }

        private void Render()
        {
            _listHost.Children.Clear();
            List<GenerationTask> tasks = _ctx.Generation.MyTasks();
            _countText.Text = "共 " + tasks.Count + " 个任务 · 进行中 " + _ctx.Generation.RunningCount + " 个 · 按时间倒序";

            if (tasks.Count == 0)
            {
                _listHost.Children.Add(Components.Empty(Glyph.History, "还没有生成记录",
                    "在创作工作台提交生成任务后，进度与结果会显示在这里。", "去创作",
                    delegate { _ctx.OpenStudio("", "", ""); }));
                return;
            }
            for (int i = 0; i < tasks.Count; i++) _listHost.Children.Add(TaskRow(tasks[i]));
        }

        private FrameworkElement TaskRow(GenerationTask t)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            var line1 = new StackPanel { Orientation = Orientation.Horizontal };
            var tag = Components.StatusTag(t.Status);
            tag.VerticalAlignment = VerticalAlignment.Center;
            line1.Children.Add(tag);
            var model = Ui.Text(string.IsNullOrEmpty(t.ModelName) ? "未知模型" : t.ModelName, "Text.Body");
            model.FontSize = 13.5; model.FontWeight = FontWeights.SemiBold; model.Foreground = Ui.Brush("#1E211C");
            model.VerticalAlignment = VerticalAlignment.Center; model.Margin = new Thickness(10, 0, 0, 0);
            line1.Children.Add(model);
            var kind = Ui.Text(t.Mode == "video" ? " · 视频" : " · 图片", "Text.Caption");
            kind.VerticalAlignment = VerticalAlignment.Center;
            line1.Children.Add(kind);
            left.Children.Add(line1);

            var prompt = Ui.Text(string.IsNullOrEmpty(t.Prompt) ? "（无提示词）" : t.Prompt, "Text.Body");
            prompt.FontSize = 12.5; prompt.Foreground = Ui.Brush("#434840");
            prompt.TextTrimming = TextTrimming.CharacterEllipsis; prompt.Margin = new Thickness(0, 8, 0, 0);
            prompt.ToolTip = t.Prompt;
            left.Children.Add(prompt);

            // Video tasks are billed by duration and produce one clip; image tasks by count.
            string spec = t.Mode == "video" ? (t.Duration + " 秒") : (t.Count + " 张");
            if (!string.IsNullOrEmpty(t.Ratio)) spec += " · " + t.Ratio;
            if (!string.IsNullOrEmpty(t.Size) && t.Mode != "video") spec += " · " + t.Size;
            var meta = Ui.Text("消耗 " + Fmt.Num(t.Cost) + " 积分 · " + spec + " · " + Fmt.DateTime(t.CreatedAt), "Text.Caption");
            meta.FontSize = 11; meta.Margin = new Thickness(0, 6, 0, 0);
            left.Children.Add(meta);

            if (t.IsRunning) left.Children.Add(ProgressLine(t.Progress));
            else if ((t.Status == "失败" || t.Status == "已取消") && !string.IsNullOrEmpty(t.Error))
            {
                var err = Ui.Text(t.Error, "Text.Caption");
                err.FontSize = 11; err.Foreground = Ui.Brush("#E5484D");
                err.TextWrapping = TextWrapping.Wrap; err.Margin = new Thickness(0, 6, 0, 0);
                left.Children.Add(err);
            }
            else if (t.Status == "已完成") left.Children.Add(AssetStrip(t));
            g.Children.Add(left);

            var right = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(16, 0, 0, 0) };
            if (t.IsRunning)
                right.Children.Add(Ui.Button("取消", "Btn.Secondary", delegate { CancelTask(t); }));
            else if (t.Status == "失败" || t.Status == "已取消")
                right.Children.Add(Ui.Button("重试", "Btn.Primary", delegate { RetryTask(t); }));
            Grid.SetColumn(right, 1);
            g.Children.Add(right);

            return new Border
            {
                Background = Brushes.White,
                BorderBrush = Ui.Brush("#E9E9E4"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 10),
                Child = g
            };
        }

        private static FrameworkElement ProgressLine(int progress)
        {
            int p = Math.Max(0, Math.Min(100, progress));
            var row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            // The bar is a track with two star columns in the ratio p : (100 - p).
            var track = new Grid { Height = 6, VerticalAlignment = VerticalAlignment.Center };
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(p, GridUnitType.Star) });
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - p, GridUnitType.Star) });
            var bg = new Border { Background = Ui.Brush("#EEEFEA"), CornerRadius = new CornerRadius(3) };
            Grid.SetColumnSpan(bg, 2);
            track.Children.Add(bg);
            track.Children.Add(new Border { Background = Ui.Brush("#7E9C8E"), CornerRadius = new CornerRadius(3) });
            row.Children.Add(track);
            var pct = Ui.Text(p + "%", "Text.Caption");
            pct.FontSize = 11; pct.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(pct, 1);
            row.Children.Add(pct);
            return row;
        }

        private FrameworkElement AssetStrip(GenerationTask t)
        {
            var wrap = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            if (t.AssetIds != null)
            {
                for (int i = 0; i < t.AssetIds.Count; i++)
                {
                    // Assets deleted from the library are no longer found and are skipped.
                    Asset a = _ctx.Library.FindAsset(t.AssetIds[i]);
                    if (a == null) continue;
                    var thumb = Components.ThumbBlock(a, 84, 84);
                    thumb.Margin = new Thickness(0, 0, 8, 0);
                    thumb.Cursor = Cursors.Hand;
                    thumb.ToolTip = string.IsNullOrEmpty(a.Name) ? "查看作品" : a.Name;
                    thumb.MouseLeftButtonUp += delegate { Components.ShowAssetPreview(_ctx, a, Render); };
                    wrap.Children.Add(thumb);
                }
            }
            if (wrap.Children.Count == 0)
            {
                var none = Ui.Text("作品已从资产库删除", "Text.Caption");
                none.FontSize = 11;
                wrap.Children.Add(none);
            }
            return wrap;
        }

        private void CancelTask(GenerationTask t)
        {
            // Cancel refunds the task's cost and raises Changed. A task that finished in the
            // meantime is left as it is, so its status tells whether the cancel took effect.
            _ctx.Generation.Cancel(t.Id);
            _ctx.RefreshHeader();
            if (t.Status == "已取消") _ctx.Toast("任务已取消，" + Fmt.Num(t.Cost) + " 积分已退回");
            else _ctx.Toast("任务已结束，无法取消");
            Render();
        }

        private void RetryTask(GenerationTask t)
        {
            if (!_ctx.Confirm("重试任务", "将按原参数重新提交生成，并按当前价格再次扣除积分（上次为 " + Fmt.Num(t.Cost) + " 积分），确定继续吗？")) return;
            string err;
            bool ok = _ctx.Generation.Retry(t.Id, out err);
            _ctx.RefreshHeader();
            _ctx.Toast(ok ? "已重新提交生成任务" : err);
            Render();
        }
    }
}
