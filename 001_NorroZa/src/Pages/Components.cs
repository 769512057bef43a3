/*
 * Builds the shared WPF pieces that pages put together: page and section headers, empty and
 * loading placeholders, stat cards, search and segmented inputs, status pills, asset thumbnails
 * and cards, and modal dialogs for asset preview, model choice, text display, prompt editing and
 * recharge payment. Each builder is static and creates new elements on every call. It either
 * returns them or passes a finished tree to ctx.ShowDialog, and nothing is kept between calls.
 * Styles are looked up by key in application resources, so those keys must exist before any
 * builder runs. Dialog buttons close the dialog before they call the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Services;
using NorroZa.Shell;

namespace NorroZa.Pages
{
    /// <summary>通用 UI 构件。</summary>
    public static class Components
    {
        // ---------- 标题条 ----------
        public static FrameworkElement Header(string title, string subtitle, UIElement actions)
        {
            // The grid has no row or column definitions, so the title stack and the actions share
            // one cell, and the actions sit over it at the bottom right.
            var g = new Grid();
            g.Margin = new Thickness(0, 0, 0, 18);
            var left = new StackPanel();
            var t = Ui.Text(title, "Text.PageTitle");
            t.FontSize = 24; t.FontWeight = FontWeights.Bold;
            left.Children.Add(t);
            // A null or empty subtitle adds no second line, so the header is only as tall as the
            // title.
            if (!string.IsNullOrEmpty(subtitle))
            {
                var s = Ui.Text(subtitle, "Text.PageSub");
                s.Margin = new Thickness(0, 6, 0, 0);
                left.Children.Add(s);
            }
            g.Children.Add(left);
            if (actions != null)
            {
                // Only a FrameworkElement has alignment properties. Any other UIElement is added
                // unchanged and keeps its default placement in the shared cell.
                var af = actions as FrameworkElement;
                if (af != null)
                {
                    af.HorizontalAlignment = HorizontalAlignment.Right;
                    af.VerticalAlignment = VerticalAlignment.Bottom;
                }
                g.Children.Add(actions);
            }
            return g;
        }

        public static FrameworkElement SectionTitle(string title, string hint)
        {
            // As in Header, the title and the hint share one grid cell, and the hint is pushed to
            // the right edge rather than placed in its own column.
            var g = new Grid();
            g.Margin = new Thickness(0, 4, 0, 12);
            var t = Ui.Text(title, "Text.H2");
            t.FontSize = 16;
            g.Children.Add(t);
            if (!string.IsNullOrEmpty(hint))
            {
                var h = Ui.Text(hint, "Text.Caption");
                h.HorizontalAlignment = HorizontalAlignment.Right;
                h.VerticalAlignment = VerticalAlignment.Center;
                g.Children.Add(h);
            }
            return g;
        }

        // ---------- 空状态 ----------
        public static Border Empty(string glyph, string title, string desc, string btnText, Action onClick)
        {
            var sp = new StackPanel();
            sp.HorizontalAlignment = HorizontalAlignment.Center;
            sp.Margin = new Thickness(0, 70, 0, 70);
            var ico = Ui.Ico(glyph, 34, Ui.Brush("#C3C8BF"));
            ico.HorizontalAlignment = HorizontalAlignment.Center;
            sp.Children.Add(ico);
            var t = Ui.Text(title, "Text.H1");
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.Margin = new Thickness(0, 14, 0, 0);
            sp.Children.Add(t);
            var d = Ui.Text(desc, "Text.Caption");
            d.HorizontalAlignment = HorizontalAlignment.Center;
            d.Margin = new Thickness(0, 7, 0, 16);
            sp.Children.Add(d);
            // The button is created only when there is label text. A null or empty btnText gives a
            // placeholder with no action.
            if (!string.IsNullOrEmpty(btnText))
            {
                // onClick is checked at click time, so passing text with a null action gives a
                // button that does nothing instead of throwing.
                var b = Ui.Button(btnText, "Btn.Primary", delegate
                {
                    if (onClick != null) onClick();
                });
                b.HorizontalAlignment = HorizontalAlignment.Center;
                sp.Children.Add(b);
            }
            var wrap = new Border();
            wrap.Background = Brushes.White;
            wrap.BorderBrush = Ui.Brush("#E9E9E4");
            wrap.BorderThickness = new Thickness(1);
            wrap.CornerRadius = new CornerRadius(16);
            wrap.Child = sp;
            return wrap;
        }

        // ---------- 统计卡 ----------
        public static Border StatCard(string label, string value, string hint, Brush accent = null)
        {
            var sp = new StackPanel();
            var l = Ui.Text(label, "Text.Caption");
            sp.Children.Add(l);
            var v = Ui.Text(value, "Text.Value");
            v.FontSize = 26;
            v.Margin = new Thickness(0, 8, 0, 0);
            // A null accent leaves the foreground set by the "Text.Value" style.
            if (accent != null) v.Foreground = accent;
            sp.Children.Add(v);
            if (!string.IsNullOrEmpty(hint))
            {
                var h = Ui.Text(hint, "Text.Caption");
                h.FontSize = 10.5;
                h.Margin = new Thickness(0, 6, 0, 0);
                sp.Children.Add(h);
            }
            var b = new Border();
            b.Background = Brushes.White;
            b.BorderBrush = Ui.Brush("#E9E9E4");
            b.BorderThickness = new Thickness(1);
            b.CornerRadius = new CornerRadius(14);
            b.Padding = new Thickness(18, 16, 18, 16);
            b.Child = sp;
            return b;
        }

        // ---------- 搜索框 / 分段选择 ----------
        public static TextBox SearchBox(string placeholder, Action<string> onChanged, double width)
        {
            var tb = new TextBox();
            // FindResource throws when the "Input" key is not in application resources, so the
            // resource dictionaries must be loaded first.
            tb.Style = (Style)Application.Current.FindResource("Input");
            tb.Width = width;
            // The handler runs on every change, including changes made from code, and passes the
            // whole current text rather than the change.
            tb.TextChanged += delegate { if (onChanged != null) onChanged(tb.Text); };
            // The placeholder is shown only as a tooltip; the box starts empty and does not draw
            // the placeholder itself.
            tb.ToolTip = placeholder;
            return tb;
        }

        public static FrameworkElement Segmented(string[] labels, int selected, Action<int> onSelect)
        {
            var wrap = new StackPanel();
            wrap.Orientation = Orientation.Horizontal;
            // All click handlers share this list. It is filled while the loop runs, before any
            // click can happen, so every handler sees every button.
            var buttons = new List<ToggleButton>();
            for (int i = 0; i < labels.Length; i++)
            {
                var b = new ToggleButton();
                b.Content = labels[i];
                b.Style = (Style)Application.Current.FindResource("Segment");
                // An index outside the labels, for example -1, leaves every segment unchecked at
                // first.
                b.IsChecked = (i == selected);
                // A for loop has one variable i for all iterations, so each handler needs its own
                // copy of the index. Without it, every handler would see labels.Length.
                int idx = i;
                b.Click += delegate
                {
                    // A ToggleButton flips its own IsChecked before Click fires, so clicking the
                    // active segment would uncheck it. This loop checks it again and clears the
                    // others, so exactly one segment stays selected. onSelect still fires on a
                    // repeated click.
                    for (int k = 0; k < buttons.Count; k++) buttons[k].IsChecked = (k == idx);
                    if (onSelect != null) onSelect(idx);
                };
                buttons.Add(b);
                wrap.Children.Add(b);
            }
            return wrap;
        }

        // ---------- 状态标签 ----------
        public static Border Pill(string text, string bg, string fg, string border)
        {
            var b = new Border();
            b.CornerRadius = new CornerRadius(10);
            b.Padding = new Thickness(8, 3, 8, 3);
            b.Background = Ui.Brush(bg);
            // With a null or empty border colour, neither the brush nor the thickness is set, so
            // the pill has no outline.
            if (!string.IsNullOrEmpty(border)) b.BorderBrush = Ui.Brush(border);
            if (!string.IsNullOrEmpty(border)) b.BorderThickness = new Thickness(1);
            var t = new TextBlock();
            t.Text = text;
            t.FontSize = 10.5;
            t.Foreground = Ui.Brush(fg);
            b.Child = t;
            return b;
        }

        public static FrameworkElement WrapGrid(IEnumerable<UIElement> items, double itemWidth)
        {
            var wp = new WrapPanel();
            wp.Orientation = Orientation.Horizontal;
            foreach (var it in items)
            {
                var fe = it as FrameworkElement;
                // Items that are not FrameworkElements keep their natural width, so rows can be
                // uneven.
                if (fe != null) fe.Width = itemWidth;
                wp.Children.Add(it);
            }
            return wp;
        }

        public static void Toast(AppCtx ctx, string msg)
        {
            // A null context drops the message without error, which lets callers toast without
            // checking.
            if (ctx != null) ctx.Toast(msg);
        }

        public static void CopyText(AppCtx ctx, string text)
        {
            try
            {
                // Null text is copied as an empty string. Clipboard.SetText can throw when the
                // clipboard is held by another process, and the catch below handles that.
                Clipboard.SetText(text ?? "");
                Toast(ctx, "已复制到剪贴板");
            }
            catch (Exception)
            {
                // Any copy failure is reported as a toast asking the user to select the text by
                // hand. The exception is not rethrown.
                Toast(ctx, "复制失败，请手动选择文本");
            }
        }

        public static string KindText(Asset a)
        {
            if (a == null) return "";
            // Only the exact Kind "video" reads as video. Every other value, null included, is
            // labelled as an image.
            return a.Kind == "video" ? "视频" : "图片";
        }

        public static string StatusTagStyle(string status)
        {
            // The status is matched to a style key by exact string. Completed maps to green,
            // failed to red, generating to blue and queued to warn. Anything else, including null,
            // gets gray.
            if (status == "已完成") return "Tag.Green";
            if (status == "失败") return "Tag.Red";
            if (status == "生成中") return "Tag.Blue";
            if (status == "排队中") return "Tag.Warn";
            return "Tag.Gray";
        }

        public static Border StatusTag(string status)
        {
            // A null or empty status shows the "unknown" label, and StatusTagStyle returns gray
            // for it because it matches no known status.
            return Ui.Tag(string.IsNullOrEmpty(status) ? "未知" : status, StatusTagStyle(status));
        }

        // ---------- 加载块 ----------
        public static FrameworkElement LoadingBlock(string text)
        {
            var s = new StackPanel();
            s.Margin = new Thickness(0, 40, 0, 40);
            s.HorizontalAlignment = HorizontalAlignment.Center;
            var bar = new ProgressBar();
            bar.Style = (Style)Application.Current.FindResource("Bar");
            // An indeterminate bar animates without a value, since the wait has no measurable
            // progress.
            bar.IsIndeterminate = true;
            bar.Width = 180;
            s.Children.Add(bar);
            var t = Ui.Text(text, "Text.Caption");
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.Margin = new Thickness(0, 10, 0, 0);
            s.Children.Add(t);
            return s;
        }

        // ---------- 作品缩略板块 ----------
        public static Border ThumbBlock(Asset a, double width, double height)
        {
            var b = new Border();
            b.Width = width;
            b.Height = height;
            b.CornerRadius = new CornerRadius(10);
            // The gradient shows behind the glyph whenever no image source is available.
            b.Background = Ui.Gradient("#E6E9E2", "#F4F2EC", 45);
            b.ClipToBounds = true;
            // The thumbnail is built from StoragePath, while the preview dialog and download use
            // FilePath. A null asset passes an empty path.
            string path = (a != null) ? a.StoragePath : "";
            var src = Ui.Thumb(path, 640);
            // When Ui.Thumb gives null, a kind glyph is shown instead, so the block never stays
            // blank.
            if (src != null)
            {
                var im = new Image();
                im.Source = src;
                // UniformToFill fills the box and crops the overflow. ClipToBounds keeps the
                // cropped image inside the rounded frame.
                im.Stretch = Stretch.UniformToFill;
                b.Child = im;
            }
            else
            {
                var ico = Ui.Ico(a != null && a.Kind == "video" ? Glyph.Video : Glyph.Image, 28, Ui.Brush("#A8AEA4"));
                ico.HorizontalAlignment = HorizontalAlignment.Center;
                ico.VerticalAlignment = VerticalAlignment.Center;
                b.Child = ico;
            }
            return b;
        }

        // ---------- 作品卡片 ----------
        public static FrameworkElement AssetCard(AppCtx ctx, Asset a, double width, Action refresh)
        {
            var card = new Border();
            card.Width = width;
            card.Margin = new Thickness(0, 0, 14, 14);
            card.Background = Brushes.White;
            card.BorderBrush = Ui.Brush("#E9E9E4");
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(12);
            card.Cursor = Cursors.Hand;

            var g = new Grid();
            // Row 0 is as tall as the card is wide, so the thumbnail is square. For example, width
            // 220 gives a 220×220 image, and the text row takes the remaining height.
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(width) });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var thumb = ThumbBlock(a, width, width);
            // A radius of 11 fits inside the card's 1-pixel border with radius 12. The bottom
            // corners are square because they meet the text area.
            thumb.CornerRadius = new CornerRadius(11, 11, 0, 0);
            Grid.SetRow(thumb, 0);
            g.Children.Add(thumb);

            // 视频播放角标
            if (a.Kind == "video")
            {
                // The play badge and both pills below get no row, so they sit in row 0 over the
                // thumbnail. Alignment places each one in the square.
                var play = new Border();
                play.Width = 36; play.Height = 36;
                play.CornerRadius = new CornerRadius(18);
                play.Background = Ui.Brush("#B3151713");
                var ip = Ui.Ico(Glyph.Play, 14, Brushes.White);
                ip.HorizontalAlignment = HorizontalAlignment.Center;
                ip.VerticalAlignment = VerticalAlignment.Center;
                play.Child = ip;
                play.HorizontalAlignment = HorizontalAlignment.Center;
                play.VerticalAlignment = VerticalAlignment.Center;
                g.Children.Add(play);
            }
            // Demo assets get a pill in the top-left corner of the thumbnail.
            if (a.Demo)
            {
                var dp = Pill("演示", "#D9FFFFFF", "#5C6159", "#33FFFFFF");
                dp.HorizontalAlignment = HorizontalAlignment.Left;
                dp.VerticalAlignment = VerticalAlignment.Top;
                dp.Margin = new Thickness(10);
                g.Children.Add(dp);
            }
            // The duration pill appears only for videos with a positive Duration. For example, 8
            // shows as "8s", and 0 shows nothing.
            if (a.Kind == "video" && a.Duration > 0)
            {
                var dp = Pill(a.Duration + "s", "#B3151713", "#FFFFFF", null);
                dp.HorizontalAlignment = HorizontalAlignment.Right;
                dp.VerticalAlignment = VerticalAlignment.Bottom;
                dp.Margin = new Thickness(10);
                g.Children.Add(dp);
            }

            var bottom = new StackPanel();
            bottom.Margin = new Thickness(12, 9, 12, 11);
            // An empty name shows the "untitled work" text so the card never has a blank title
            // line.
            var name = Ui.Text(string.IsNullOrEmpty(a.Name) ? "未命名作品" : a.Name, "Text.Body");
            name.FontSize = 12.5;
            name.FontWeight = FontWeights.SemiBold;
            name.Foreground = Ui.Brush("#1E211C");
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            bottom.Children.Add(name);
            var meta = new StackPanel();
            meta.Orientation = Orientation.Horizontal;
            meta.Margin = new Thickness(0, 5, 0, 0);
            // When no model name is stored, the meta line shows the "local work" label in its
            // place.
            var m1 = Ui.Text(string.IsNullOrEmpty(a.ModelName) ? "本地作品" : a.ModelName, "Text.Caption");
            m1.FontSize = 10.5;
            meta.Children.Add(m1);
            var m2 = Ui.Text(" · " + Fmt.Ago(a.CreatedAt), "Text.Caption");
            m2.FontSize = 10.5;
            meta.Children.Add(m2);
            bottom.Children.Add(meta);
            Grid.SetRow(bottom, 1);
            g.Children.Add(bottom);

            card.Child = g;
            // A click opens the preview and passes refresh through, so delete or favorite in the
            // dialog can rebuild the calling page.
            card.MouseLeftButtonUp += delegate { ShowAssetPreview(ctx, a, refresh); };
            // The border colour changes on hover and changes back on leave. The card itself is not
            // rebuilt.
            card.MouseEnter += delegate { card.BorderBrush = Ui.Brush("#CFD4CB"); };
            card.MouseLeave += delegate { card.BorderBrush = Ui.Brush("#E9E9E4"); };
            return card;
        }

        // ---------- 作品预览弹窗 ----------
        public static void ShowAssetPreview(AppCtx ctx, Asset a, Action refresh)
        {
            // A null asset opens nothing.
            if (a == null) return;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The info column is fixed at 300 pixels, and the media stage takes the rest of the
            // dialog width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });

            var stage = new Border();
            stage.Background = Ui.Brush("#121410");
            stage.CornerRadius = new CornerRadius(14);
            stage.MinHeight = 420;
            stage.ClipToBounds = true;
            Grid.SetColumn(stage, 0);
            // Live playback is tried only for videos whose file exists. Any other case falls to
            // the image branch below, which builds its source from FilePath.
            if (a.Kind == "video" && Store.FileExists(a.FilePath))
            {
                // GIF files are handed to GifPlayer, since this check sends them away from
                // MediaElement.
                if (a.FilePath.ToLowerInvariant().EndsWith(".gif"))
                {
                    stage.Child = new GifPlayer(a.FilePath);
                }
                else
                try
                {
                    var mediaEl = new MediaElement();
                    // The Uri constructor throws for a path that is not absolute. The catch then
                    // shows a 500×420 thumbnail instead of a player.
                    mediaEl.Source = new Uri(a.FilePath, UriKind.Absolute);
                    mediaEl.LoadedBehavior = MediaState.Manual;
                    mediaEl.UnloadedBehavior = MediaState.Manual;
                    mediaEl.Stretch = Stretch.Uniform;
                    // With manual loading, Play opens the media; closing the preview closes it.
                    mediaEl.Loaded += delegate {
                        // Playback errors are swallowed, so a file that cannot be played leaves
                        // the dark stage empty rather than crashing the dialog.
                        try { mediaEl.Play(); } catch (Exception) { }
                    };
                    mediaEl.Unloaded += delegate { mediaEl.Close(); };
                    stage.Child = mediaEl;
                }
                catch (Exception)
                {
                    stage.Child = ThumbBlock(a, 500, 420);
                }
            }
            else
            {
                // Images use Ui.Thumb with 1000, a larger value than the 640 used for thumbnails.
                var src = Ui.Thumb(a.FilePath, 1000);
                var im = new Image();
                im.Source = src;
                im.Stretch = Stretch.Uniform;
                stage.Child = im;
            }
            grid.Children.Add(stage);

            var info = new StackPanel();
            info.Margin = new Thickness(20, 0, 0, 0);
            Grid.SetColumn(info, 1);
            var tagRow = new StackPanel();
            tagRow.Orientation = Orientation.Horizontal;
            // The kind tag always shows. Demo and favorite tags are added only when those flags
            // are set.
            tagRow.Children.Add(Ui.Tag(KindText(a), "Tag.Gray"));
            if (a.Demo) tagRow.Children.Add(Ui.Tag("演示模式", "Tag.Warn"));
            if (a.Favorite) tagRow.Children.Add(Ui.Tag("已收藏", "Tag.Green"));
            info.Children.Add(tagRow);
            var nameT = Ui.Text(string.IsNullOrEmpty(a.Name) ? "未命名作品" : a.Name, "Text.H1");
            nameT.TextWrapping = TextWrapping.Wrap;
            nameT.Margin = new Thickness(0, 12, 0, 4);
            info.Children.Add(nameT);
            // A null ModelName is replaced by an empty string, so the line starts with the
            // separator.
            var metaT = Ui.Text((a.ModelName ?? "") + " · " + Fmt.DateTime(a.CreatedAt), "Text.Caption");
            info.Children.Add(metaT);

            var pt = Ui.Text("提示词", "Text.Label");
            pt.Margin = new Thickness(0, 18, 0, 6);
            info.Children.Add(pt);
            var pb = new Border();
            pb.Background = Ui.Brush("#F7F7F4");
            pb.CornerRadius = new CornerRadius(10);
            pb.Padding = new Thickness(12, 10, 12, 10);
            // An empty prompt shows the "locally imported, no prompt" text.
            var pTxt = Ui.Text(string.IsNullOrEmpty(a.Prompt) ? "（本地导入，无提示词）" : a.Prompt, "Text.Body");
            pTxt.TextWrapping = TextWrapping.Wrap;
            // Long prompts are cut off at 150 pixels high, and this box has no scrolling.
            pTxt.MaxHeight = 150;
            pb.Child = pTxt;
            info.Children.Add(pb);

            var meta = new StackPanel();
            meta.Margin = new Thickness(0, 12, 0, 0);
            // The pixel size is appended only when Width is positive. For example, SizeText "1:1"
            // with 1024×1024 gives "1:1 · 1024×1024", and with Width 0 only "1:1" shows.
            AddInfoRow(meta, "尺寸", a.SizeText + (a.Width > 0 ? (" · " + a.Width + "×" + a.Height) : ""));
            AddInfoRow(meta, "文件", Ui.Bytes(a.FileSize));
            if (a.Kind == "video" && a.Duration > 0) AddInfoRow(meta, "时长", Ui.Duration(a.Duration));
            AddInfoRow(meta, "任务", string.IsNullOrEmpty(a.TaskId) ? "-" : a.TaskId);
            info.Children.Add(meta);

            var act = new WrapPanel();
            act.Margin = new Thickness(0, 16, 0, 0);
            var dl = Ui.Button("下载", "Btn.Primary", delegate { DownloadAsset(ctx, a); });
            dl.Margin = new Thickness(0, 0, 8, 8);
            act.Children.Add(dl);
            var fav = Ui.Button(a.Favorite ? "取消收藏" : "收藏", "Btn.Secondary", delegate
            {
                // The message is chosen from a.Favorite as read after ToggleFavorite returns. The
                // dialog is closed, so its button label is not updated in place.
                ctx.Library.ToggleFavorite(a);
                ctx.CloseDialog();
                Toast(ctx, a.Favorite ? "已收藏" : "已取消收藏");
                if (refresh != null) refresh();
            });
            fav.Margin = new Thickness(0, 0, 8, 8);
            act.Children.Add(fav);
            var cp = Ui.Button("复制提示词", "Btn.Secondary", delegate { CopyText(ctx, a.Prompt); });
            cp.Margin = new Thickness(0, 0, 8, 8);
            act.Children.Add(cp);
            var regen = Ui.Button("再次生成", "Btn.Secondary", delegate
            {
                ctx.CloseDialog();
                // The dialog closes first, then the studio opens with the asset's project, prompt
                // and folder, so the same request can run again.
                ctx.OpenStudio(a.ProjectId, a.Prompt, a.FolderId);
            });
            regen.Margin = new Thickness(0, 0, 8, 8);
            act.Children.Add(regen);
            var del = Ui.Button("删除", "Btn.Danger", delegate
            {
                // Cancelling the confirmation returns at once and keeps the preview open with
                // nothing deleted.
                if (!ctx.Confirm("删除作品", "删除后不可恢复，确定删除这个作品吗？")) return;
                ctx.Library.DeleteAsset(a);
                ctx.CloseDialog();
                Toast(ctx, "已删除");
                if (refresh != null) refresh();
            });
            del.Margin = new Thickness(0, 0, 8, 8);
            act.Children.Add(del);
            info.Children.Add(act);

            grid.Children.Add(info);
            // The whole tree goes to ctx.ShowDialog at a fixed size of 1000×640.
            ctx.ShowDialog("作品详情", grid, 1000, 640);
        }

        private static void AddInfoRow(StackPanel sp, string label, string value)
        {
            // Label and value share one grid cell. The label is 54 pixels wide and the value
            // starts at a 58-pixel margin, leaving a 4-pixel gap. Long values end in an ellipsis.
            var g = new Grid();
            g.Margin = new Thickness(0, 0, 0, 5);
            var l = Ui.Text(label, "Text.Caption");
            l.FontSize = 11;
            l.Width = 54;
            g.Children.Add(l);
            var v = Ui.Text(string.IsNullOrEmpty(value) ? "-" : value, "Text.Caption");
            v.FontSize = 11.5;
            v.Foreground = Ui.Brush("#434840");
            v.Margin = new Thickness(58, 0, 0, 0);
            v.TextTrimming = TextTrimming.CharacterEllipsis;
            g.Children.Add(v);
            sp.Children.Add(g);
        }

        public static void DownloadAsset(AppCtx ctx, Asset a)
        {
            // A null asset or a missing file stops with a toast before any dialog opens.
            if (a == null || !Store.FileExists(a.FilePath)) { Toast(ctx, "文件不存在，可能已被移动或删除"); return; }
            var dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Title = "保存作品";
            // The suggested name is the asset name plus the stored file's extension. For example,
            // name "sunset" with file "x.png" gives "sunset.png".
            dlg.FileName = (string.IsNullOrEmpty(a.Name) ? "fennorix" : a.Name) + Path.GetExtension(a.FilePath);
            // The extension is compared without its dot and in lower case, so "clip.MP4" gives
            // "mp4".
            string ext = Path.GetExtension(a.FilePath).TrimStart('.').ToLowerInvariant();
            // The filter is chosen by extension. Any extension other than mp4 or webp, including
            // jpg, gets the PNG/JPEG filter list.
            if (ext == "mp4") dlg.Filter = "视频文件|*.mp4|所有文件|*.*";
            else if (ext == "webp") dlg.Filter = "WebP 图片|*.webp|所有文件|*.*";
            else dlg.Filter = "PNG 图片|*.png|JPEG 图片|*.jpg|所有文件|*.*";
            // ShowDialog returns a nullable bool, and only true continues. A cancel does nothing
            // and shows no toast.
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Overwrite is set to true because the user has already picked this target in
                    // the save dialog.
                    File.Copy(a.FilePath, dlg.FileName, true);
                    Toast(ctx, "已保存到 " + dlg.FileName);
                }
                catch (Exception ex)
                {
                    // Copy errors such as denied access or a full disk are shown with the
                    // exception message.
                    Toast(ctx, "保存失败：" + ex.Message);
                }
            }
        }

        // ---------- 模型选择弹窗 ----------
        public static void ShowModelPicker(AppCtx ctx, string kind, string selectedId, Action<ModelDef> onPick)
        {
            var list = ctx.Library.Models(kind);
            var wrap = new StackPanel();
            // Any kind other than "video" gets the image-model heading.
            var head = Ui.Text(kind == "video" ? "选择视频模型" : "选择图片模型", "Text.Caption");
            head.Margin = new Thickness(0, 0, 0, 10);
            wrap.Children.Add(head);
            for (int i = 0; i < list.Count; i++)
            {
                var m = list[i];
                var row = new Border();
                row.CornerRadius = new CornerRadius(12);
                // The currently selected model gets a tinted background and a 2-pixel border.
                // Every other row gets a 1-pixel border.
                row.BorderBrush = (m.Id == selectedId) ? Ui.Brush("#7E9C8E") : Ui.Brush("#E9E9E4");
                row.BorderThickness = new Thickness(m.Id == selectedId ? 2 : 1);
                row.Background = (m.Id == selectedId) ? Ui.Brush("#F2F7F3") : Brushes.White;
                row.Padding = new Thickness(14, 12, 14, 12);
                row.Margin = new Thickness(0, 0, 0, 8);
                row.Cursor = Cursors.Hand;

                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel();
                var line1 = new StackPanel();
                line1.Orientation = Orientation.Horizontal;
                var nm = Ui.Text(m.Name, "Text.Body");
                nm.FontWeight = FontWeights.SemiBold;
                nm.FontSize = 13.5;
                line1.Children.Add(nm);
                if (m.IsDefault)
                {
                    var badge = Pill("推荐", "#EAF1EC", "#5F8070", null);
                    badge.Margin = new Thickness(8, 0, 0, 0);
                    line1.Children.Add(badge);
                }
                left.Children.Add(line1);
                // The series is shown when present, and the vendor otherwise, followed by the
                // description.
                var desc = Ui.Text((string.IsNullOrEmpty(m.Series) ? m.Vendor : m.Series) + " · " + m.Description, "Text.Caption");
                desc.Margin = new Thickness(0, 5, 0, 0);
                desc.TextTrimming = TextTrimming.CharacterEllipsis;
                desc.MaxWidth = 480;
                left.Children.Add(desc);
                g.Children.Add(left);

                var right = new StackPanel();
                right.VerticalAlignment = VerticalAlignment.Center;
                var pts = Ui.Text(m.Points + " 积分", "Text.Body");
                pts.FontWeight = FontWeights.SemiBold;
                pts.HorizontalAlignment = HorizontalAlignment.Right;
                right.Children.Add(pts);
                // Video models show their maximum duration. Other models show their size list with
                // commas replaced, so "1024x1024,768x1344" becomes "1024x1024 / 768x1344".
                string limit = (m.Kind == "video") ? ("最长 " + m.MaxDuration + " 秒") : m.Sizes.Replace(",", " / ");
                var lim = Ui.Text(limit, "Text.Caption");
                lim.FontSize = 10.5;
                lim.HorizontalAlignment = HorizontalAlignment.Right;
                right.Children.Add(lim);
                Grid.SetColumn(right, 1);
                right.Margin = new Thickness(18, 0, 0, 0);
                g.Children.Add(right);

                row.Child = g;
                var chosen = m;
                row.MouseLeftButtonUp += delegate
                {
                    // The picker closes before onPick runs, so the callback runs with the picker
                    // already gone.
                    ctx.CloseDialog();
                    if (onPick != null) onPick(chosen);
                };
                wrap.Children.Add(row);
            }
            var sv = new ScrollViewer();
            sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // The list scrolls after 440 pixels, so a long model list stays inside the 560-pixel
            // dialog.
            sv.MaxHeight = 440;
            sv.Content = wrap;
            ctx.ShowDialog("选择模型", sv, 660, 560);
        }

        public static void ShowTextDialog(AppCtx ctx, string title, string text, string okText = null, Action onOk = null)
        {
            var sp = new StackPanel();
            var box = new Border();
            box.Background = Ui.Brush("#F7F7F4");
            box.CornerRadius = new CornerRadius(10);
            box.Padding = new Thickness(14);
            box.MaxHeight = 360;
            var sv = new ScrollViewer();
            sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            var tb = Ui.Text(text, "Text.Body");
            tb.TextWrapping = TextWrapping.Wrap;
            // A fixed line height of 21 keeps wrapped lines evenly spaced within the box, which
            // scrolls after 360 pixels.
            tb.LineHeight = 21;
            sv.Content = tb;
            box.Child = sv;
            sp.Children.Add(box);
            var act = new WrapPanel();
            act.Margin = new Thickness(0, 14, 0, 0);
            // Copy always copies the full original text, whatever part of it is scrolled into
            // view.
            var cp = Ui.Button("复制", "Btn.Secondary", delegate { CopyText(ctx, text); });
            cp.Margin = new Thickness(0, 0, 8, 0);
            act.Children.Add(cp);
            // The confirm button exists only when onOk is given. Otherwise the dialog offers only
            // copy.
            if (onOk != null)
            {
                var ok = Ui.Button(okText, "Btn.Primary", delegate
                {
                    ctx.CloseDialog();
                    onOk();
                });
                act.Children.Add(ok);
            }
            sp.Children.Add(act);
            ctx.ShowDialog(title, sp, 620, 460);
        }

        // ---------- 提示词编辑 ----------
        public static void ShowPromptEditor(AppCtx ctx, string title, string initial, string okText, Action<string> onOk)
        {
            var sp = new StackPanel();
            var tb = new TextBox();
            tb.Style = (Style)Application.Current.FindResource("InputArea");
            tb.Height = 180;
            // A null initial value starts the editor empty.
            tb.Text = initial ?? "";
            tb.AcceptsReturn = true;
            sp.Children.Add(tb);
            var hint = Ui.Text("支持中文描述，最多 12000 字。", "Text.Caption");
            hint.Margin = new Thickness(0, 6, 0, 0);
            sp.Children.Add(hint);
            var act = new WrapPanel();
            act.Margin = new Thickness(0, 14, 0, 0);
            var ok = Ui.Button(okText, "Btn.Primary", delegate
            {
                // Text that is empty or only whitespace is rejected with a toast and the editor
                // stays open. Accepted text is trimmed before it is passed on.
                if (string.IsNullOrEmpty(tb.Text.Trim())) { Toast(ctx, "内容不能为空"); return; }
                ctx.CloseDialog();
                if (onOk != null) onOk(tb.Text.Trim());
            });
            act.Children.Add(ok);
            sp.Children.Add(act);
            ctx.ShowDialog(title, sp, 620, 380);
        }

        // ---------- 充值支付 ----------
        public static void ShowPayDialog(AppCtx ctx, RechargeOrder order, Action onPaid)
        {
            // A null order opens no dialog.
            if (order == null) return;
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 二维码区（演示风格）
            var qrWrap = new StackPanel();
            var qrArea = new Border();
            qrArea.Width = 190; qrArea.Height = 190;
            qrArea.Background = Brushes.White;
            qrArea.BorderBrush = Ui.Brush("#E9E9E4");
            qrArea.BorderThickness = new Thickness(1);
            qrArea.CornerRadius = new CornerRadius(12);
            qrArea.Padding = new Thickness(8);
            try
            {
                // The QR payload combines the order Id with the amount formatted by "0.##", which
                // drops trailing zeros, so 30 gives "30" and 19.5 gives "19.5".
                var data = "https://pay.videostudio.example/order/" + order.Id + "?amount=" + order.Amount.ToString("0.##");
                var pngBytes = QrCode.EncodePng(data, 6);
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new MemoryStream(pngBytes);
                // OnLoad makes the decoder read the whole stream during EndInit, so the image no
                // longer needs the MemoryStream afterwards.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                var img = new Image();
                img.Source = bmp;
                img.Stretch = Stretch.Uniform;
                qrArea.Child = img;
            }
            catch (Exception)
            {
                // A failure anywhere in encoding or decoding replaces the code with a text notice,
                // and the rest of the dialog still opens.
                qrArea.Child = Ui.Text("二维码生成失败", "Text.Caption");
            }
            qrWrap.Children.Add(qrArea);
            var qrNote = Ui.Text("微信扫码支付（演示环境）", "Text.Caption");
            qrNote.HorizontalAlignment = HorizontalAlignment.Center;
            qrNote.Margin = new Thickness(0, 8, 0, 0);
            qrWrap.Children.Add(qrNote);
            g.Children.Add(qrWrap);

            var info = new StackPanel();
            info.Margin = new Thickness(22, 0, 0, 0);
            var t = Ui.Text(order.Title, "Text.H1");
            info.Children.Add(t);
            var pts = Ui.Text("+" + Fmt.Num(order.Points) + " 积分", "Text.Value");
            pts.FontSize = 28;
            pts.Foreground = Ui.Brush("#5F8070");
            pts.Margin = new Thickness(0, 10, 0, 0);
            info.Children.Add(pts);
            // The amount uses the same "0.##" format as the QR payload, so the code and the label
            // show the same figure.
            var amt = Ui.Text("应付金额  ¥" + order.Amount.ToString("0.##"), "Text.Body");
            amt.Margin = new Thickness(0, 6, 0, 0);
            info.Children.Add(amt);
            var note = Ui.Text("演示环境：点击下方按钮即视为支付成功，正式版可在管理后台配置微信支付商户参数后对接真实支付。", "Text.Caption");
            note.TextWrapping = TextWrapping.Wrap;
            note.Margin = new Thickness(0, 16, 0, 0);
            info.Children.Add(note);
            var done = Ui.Button("模拟支付成功", "Btn.Primary", delegate
            {
                string msg;
                // PayOrder reports the outcome through its return value and msg. On failure the
                // dialog stays open and msg is toasted.
                if (ctx.Billing.PayOrder(order, out msg))
                {
                    ctx.CloseDialog();
                    // The header is refreshed before the toast and before onPaid, so the page's
                    // header is updated when the callback runs.
                    ctx.RefreshHeader();
                    Toast(ctx, "支付成功，积分已到账");
                    if (onPaid != null) onPaid();
                }
                else Toast(ctx, msg);
            });
            done.Margin = new Thickness(0, 18, 0, 0);
            done.HorizontalAlignment = HorizontalAlignment.Left;
            info.Children.Add(done);
            g.Children.Add(info);
            // Grid.SetColumn works after the element is added, so info still goes to the right
            // column while qrWrap stays in column 0.
            Grid.SetColumn(info, 1);
            ctx.ShowDialog("扫码支付", g, 620, 340);
        }
    }
}
