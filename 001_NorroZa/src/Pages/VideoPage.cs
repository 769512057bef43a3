/*
 * Builds the video page as one WPF element tree: a dark banner, a filter bar, a grid of the user's
 * video assets, a strip of video prompt templates and a list of video models, stacked in a
 * StackPanel inside a ScrollViewer. Create makes a fresh View, and Build assembles the sections in
 * order and returns the ScrollViewer. The segmented control and search box write to the shared
 * _filter and _search fields and call RefreshGrid. RefreshGrid re-queries the library and
 * generation tasks and rebuilds only the grid host's children. Buttons across the page lead to the
 * studio through OpenStudio, and the model choices first store an id in PendingModelId.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Shell;

namespace NorroZa.Pages
{
    public static class VideoPage
    {
        /// <summary>
        /// Each call builds a new View, so filter state, search text and container references
        /// belong to that one page instance and are never shared with another page.
        /// </summary>
        public static FrameworkElement Create(AppCtx ctx)
        {
            return new View(ctx).Build();
        }

        /// <summary>
        /// Holds the page's mutable state. Build must run before the filters do anything useful,
        /// because RefreshGrid and ClearFilters only write into containers that Build creates.
        /// </summary>
        private sealed class View
        {
            private readonly AppCtx _ctx;
            private ScrollViewer _scroll;
            private StackPanel _root;
            /// <summary>
            /// One of "all", "t2v", "i2v" or "fav". The segmented control's index picks it in
            /// FilterBar, and ClearFilters resets it.
            /// </summary>
            private string _filter = "all";
            /// <summary>
            /// Trimmed search text, passed straight to the library query. An empty string counts as
            /// "no search" in the empty-state checks.
            /// </summary>
            private string _search = "";
            /// <summary>
            /// Rebuilt on every RefreshGrid; it holds either one WrapPanel of asset cards or one
            /// empty-state element.
            /// </summary>
            private StackPanel _gridHost;
            /// <summary>
            /// Wraps the filter bar so ClearFilters can swap in a new bar without touching the
            /// sections around it.
            /// </summary>
            private StackPanel _filterHost;
            /// <summary>
            /// Reassigned each time FilterBar runs, so after ClearFilters it points at the label in
            /// the new bar, not the discarded one.
            /// </summary>
            private TextBlock _countText;

            public View(AppCtx ctx)
            {
                _ctx = ctx;
            }

            /// <summary>
            /// Looks up a Style by key in the application resources and casts it; FindResource
            /// throws when the key is not found.
            /// </summary>
            private static Style Res(string key)
            {
                return (Style)Application.Current.FindResource(key);
            }

            /// <summary>
            /// Resetting the two fields alone would leave the old segmented control showing its
            /// last selection and the old search box keeping its text. Building a fresh FilterBar
            /// brings both back to index 0 and an empty box, and also sets a new _countText before
            /// RefreshGrid writes the count into it.
            /// </summary>
            private void ClearFilters()
            {
                _filter = "all";
                _search = "";
                if (_filterHost != null)
                {
                    _filterHost.Children.Clear();
                    _filterHost.Children.Add(FilterBar());
                }
                RefreshGrid();
            }

            /// <summary>
            /// The order here matters. FilterBar runs before the grid host exists and sets
            /// _countText, and RefreshGrid is called last, so the first refresh finds both
            /// _gridHost and _countText ready. The template and model sections are built once here
            /// and never refreshed.
            /// </summary>
            public FrameworkElement Build()
            {
                _scroll = new ScrollViewer();
                _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                _scroll.Background = Ui.Brush("#F6F6F3");
                _root = new StackPanel();
                _root.Margin = new Thickness(32, 16, 32, 36);
                _scroll.Content = _root;
                // The banner goes first so it sits at the top of the scroll content, above the
                // filter bar.
                _root.Children.Add(Banner());
                _filterHost = new StackPanel();
                _filterHost.Children.Add(FilterBar());
                _root.Children.Add(_filterHost);
                _gridHost = new StackPanel();
                _root.Children.Add(_gridHost);
                _root.Children.Add(InspirationSection());
                _root.Children.Add(ModelSection());
                RefreshGrid();
                return _scroll;
            }

            /* 顶部横幅（深色渐变 + 首帧预览） */
            private Border Banner()
            {
                // A two-column card: text and buttons in the star column, the preview in the auto
                // column. ClipToBounds together with the corner radius trims the oversized halo
                // ellipses to the rounded card.
                Border card = new Border();
                card.CornerRadius = new CornerRadius(18);
                card.ClipToBounds = true;
                card.Margin = new Thickness(0, 0, 0, 16);
                card.Padding = new Thickness(28, 24, 26, 24);
                // A diagonal gradient from the top-left (0,0) to the bottom-right (1,1), with its
                // middle stop at 0.55 so the darker tones cover more than half the card.
                LinearGradientBrush g = new LinearGradientBrush();
                g.StartPoint = new Point(0, 0);
                g.EndPoint = new Point(1, 1);
                g.GradientStops.Add(new GradientStop(Ui.ColorOf("#171A16"), 0.0));
                g.GradientStops.Add(new GradientStop(Ui.ColorOf("#26302A"), 0.55));
                g.GradientStops.Add(new GradientStop(Ui.ColorOf("#4A5D50"), 1.0));
                card.Background = g;
                Grid wrap = new Grid();
                wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The halos get no column, so they sit in column 0. They are added before the text
                // so they draw beneath it, and the right margin of 240 keeps this one in from the
                // right edge.
                Ellipse halo = new Ellipse();
                halo.Width = 320; halo.Height = 320;
                halo.Fill = Ui.Brush("#10FFFFFF");
                halo.HorizontalAlignment = HorizontalAlignment.Right;
                halo.VerticalAlignment = VerticalAlignment.Top;
                // The negative top margin of -150 pushes almost half of the 320-pixel circle above
                // the card, where the card's clipping cuts it off.
                halo.Margin = new Thickness(0, -150, 240, 0);
                // Not hit-testable, so clicks on the buttons under the halo are never swallowed by
                // it.
                halo.IsHitTestVisible = false;
                wrap.Children.Add(halo);
                Ellipse halo2 = new Ellipse();
                halo2.Width = 420; halo2.Height = 420;
                halo2.Fill = Ui.Brush("#0CFFFFFF");
                halo2.HorizontalAlignment = HorizontalAlignment.Right;
                halo2.VerticalAlignment = VerticalAlignment.Bottom;
                // Negative right and bottom margins push most of the 420-pixel circle past the
                // card's corner, leaving only an arc in view.
                halo2.Margin = new Thickness(0, 0, -110, -260);
                halo2.IsHitTestVisible = false;
                wrap.Children.Add(halo2);
                StackPanel left = new StackPanel();
                left.VerticalAlignment = VerticalAlignment.Center;
                left.Margin = new Thickness(0, 0, 24, 0);
                Border b = new Border();
                b.Background = Ui.Brush("#1FFFFFFF");
                b.BorderBrush = Ui.Brush("#2EFFFFFF");
                b.BorderThickness = new Thickness(1);
                b.CornerRadius = new CornerRadius(10);
                b.Padding = new Thickness(10, 4, 10, 4);
                b.HorizontalAlignment = HorizontalAlignment.Left;
                TextBlock kicker = new TextBlock();
                kicker.FontFamily = new FontFamily("Microsoft YaHei UI");
                kicker.FontSize = 10.5;
                kicker.Foreground = Ui.Brush("#E8EFE9");
                kicker.Text = "SEEDANCE 2.5 · 原生音画同步";
                b.Child = kicker;
                left.Children.Add(b);
                TextBlock t = new TextBlock();
                t.FontFamily = new FontFamily("Microsoft YaHei UI");
                t.FontSize = 27;
                t.FontWeight = FontWeights.Bold;
                t.Foreground = Brushes.White;
                t.Text = "让每一个创意，拥有电影级运镜";
                t.Margin = new Thickness(0, 12, 0, 0);
                left.Children.Add(t);
                TextBlock s = new TextBlock();
                s.FontFamily = new FontFamily("Microsoft YaHei UI");
                s.FontSize = 12.5;
                s.Foreground = Ui.Brush("#C3CEC5");
                s.Text = "文生视频 / 图生视频 · 最长 30 秒 · 1080P 高清 · 多镜头叙事";
                s.Margin = new Thickness(0, 8, 0, 0);
                left.Children.Add(s);
                StackPanel row = new StackPanel();
                row.Orientation = Orientation.Horizontal;
                row.Margin = new Thickness(0, 18, 0, 0);
                // Opens the studio with all three arguments empty. The Btn.Primary style is kept
                // for its template, while the background and foreground are overridden to a white
                // button on the dark card.
                Button start = Ui.Button("立即生成视频", "Btn.Primary", delegate { _ctx.OpenStudio("", "", ""); });
                start.Background = Brushes.White;
                start.Foreground = Ui.Brush("#1D201C");
                start.FontWeight = FontWeights.SemiBold;
                start.Height = 38;
                start.Padding = new Thickness(20, 0, 20, 0);
                start.Margin = new Thickness(0, 0, 10, 0);
                row.Children.Add(start);
                Button browse = Ui.Button("浏览视频模型", "Btn.Primary", delegate
                    {
                        // The picker is limited to "video" models. A null result leaves the
                        // context untouched. Otherwise the chosen id is stored on the shared
                        // context before the studio opens, the same path ModelCard's button takes.
                        Components.ShowModelPicker(_ctx, "video", "", delegate(ModelDef m)
                        {
                            if (m == null)
                            {
                                return;
                            }
                            _ctx.PendingModelId = m.Id;
                            _ctx.OpenStudio("", "", "");
                        });
                    });
                browse.Background = Ui.Brush("#1AFFFFFF");
                browse.BorderBrush = Ui.Brush("#3DFFFFFF");
                browse.BorderThickness = new Thickness(1);
                browse.Foreground = Brushes.White;
                browse.Height = 38;
                browse.Padding = new Thickness(18, 0, 18, 0);
                row.Children.Add(browse);
                left.Children.Add(row);
                wrap.Children.Add(left);
                // Placed in the auto-width column 1; its fixed width of 280 sets that column's
                // size.
                FrameworkElement prev = BannerPreview();
                Grid.SetColumn(prev, 1);
                wrap.Children.Add(prev);
                card.Child = wrap;
                return card;
            }

            /// <summary>
            /// Shows only the first asset from the library's video list (no favourites filter, null
            /// search). When the list is empty, or Thumb returns null, the frame keeps its gradient
            /// background and gets no click handler.
            /// </summary>
            private FrameworkElement BannerPreview()
            {
                StackPanel col = new StackPanel();
                col.VerticalAlignment = VerticalAlignment.Center;
                col.Margin = new Thickness(28, 0, 0, 0);
                col.Width = 280;
                List<Asset> assets = _ctx.Library.MyAssets("video", "", false, null, null);
                Border frame = new Border();
                frame.Width = 280;
                frame.Height = 158;
                frame.CornerRadius = new CornerRadius(14);
                frame.ClipToBounds = true;
                frame.Background = Ui.Gradient("#39463C", "#20261F", 45);
                // Thumb is only called when an asset exists, so assets[0] is safe here; 640 is
                // passed as its size argument.
                ImageSource thumb = assets.Count > 0 ? Ui.Thumb(assets[0].StoragePath, 640) : null;
                if (thumb != null)
                {
                    ImageBrush ib = new ImageBrush(thumb);
                    ib.Stretch = Stretch.UniformToFill;
                    if (assets[0].Demo)
                    {
                        // In relative units the viewbox covers the full width and the top 84% of
                        // the image height, so demo thumbnails lose their bottom 16% before
                        // UniformToFill scales them.
                        ib.Viewbox = new Rect(0, 0, 1, 0.84);
                        ib.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
                    }
                    frame.Background = ib;
                }
                Border play = new Border();
                play.Width = 48; play.Height = 48;
                play.CornerRadius = new CornerRadius(24);
                play.Background = Ui.Brush("#B3151713");
                play.HorizontalAlignment = HorizontalAlignment.Center;
                play.VerticalAlignment = VerticalAlignment.Center;
                TextBlock tri = Ui.Ico(Glyph.Play, 18, Brushes.White);
                tri.HorizontalAlignment = HorizontalAlignment.Center;
                play.Child = tri;
                // Not hit-testable so that a click on the play circle falls through to the frame's
                // MouseLeftButtonUp handler.
                play.IsHitTestVisible = false;
                if (assets.Count > 0)
                {
                    // Copied to a local so the click handler keeps a reference to this asset.
                    Asset banner = assets[0];
                    frame.Cursor = Cursors.Hand;
                    frame.ToolTip = "预览：" + banner.Name;
                    frame.MouseLeftButtonUp += delegate { Components.ShowAssetPreview(_ctx, banner, null); };
                }
                Grid art = new Grid();
                art.Children.Add(frame);
                art.Children.Add(play);
                col.Children.Add(art);
                StackPanel caption = new StackPanel();
                caption.Orientation = Orientation.Horizontal;
                caption.Margin = new Thickness(2, 8, 0, 0);
                // The count comes from a separate AssetCount query, so it can differ from the
                // grid's filtered total.
                TextBlock tv = Ui.Text("已累计 " + _ctx.Library.AssetCount("video") + " 个视频作品", "Text.Caption");
                tv.FontSize = 10.5;
                tv.Foreground = Ui.Brush("#AEBBAF");
                caption.Children.Add(tv);
                col.Children.Add(caption);
                return col;
            }

            /// <summary>
            /// Every call creates new controls: the segmented control starts at index 0, and
            /// _countText is replaced with an empty label that RefreshGrid fills in later.
            /// </summary>
            private Border FilterBar()
            {
                Border bar = new Border();
                bar.Background = Brushes.White;
                bar.BorderBrush = Ui.Brush("#E9E9E4");
                bar.BorderThickness = new Thickness(1);
                bar.CornerRadius = new CornerRadius(14);
                bar.Padding = new Thickness(12, 10, 12, 10);
                bar.Margin = new Thickness(0, 0, 0, 16);
                Grid wrap = new Grid();
                wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                FrameworkElement seg = Components.Segmented(new string[] { "全部", "文生视频", "图生视频", "我的收藏" }, 0,
                    delegate(int idx)
                    {
                        // Index 0 maps to "all", 1 to "t2v", 2 to "i2v", and any other index, such
                        // as 3, maps to "fav".
                        _filter = idx == 0 ? "all" : (idx == 1 ? "t2v" : (idx == 2 ? "i2v" : "fav"));
                        RefreshGrid();
                    });
                seg.VerticalAlignment = VerticalAlignment.Center;
                wrap.Children.Add(seg);
                StackPanel right = new StackPanel();
                right.Orientation = Orientation.Horizontal;
                right.HorizontalAlignment = HorizontalAlignment.Right;
                right.VerticalAlignment = VerticalAlignment.Center;
                _countText = Ui.Text("", "Text.Caption");
                _countText.FontSize = 11;
                _countText.VerticalAlignment = VerticalAlignment.Center;
                _countText.Margin = new Thickness(0, 0, 12, 0);
                right.Children.Add(_countText);
                // A null text becomes "" and anything else is trimmed, so "  sea  " searches for
                // "sea". The grid is rebuilt on every text change.
                right.Children.Add(SearchWithHint("搜索视频名称或提示词…", delegate(string text)
                {
                    _search = text == null ? "" : text.Trim();
                    RefreshGrid();
                }, 230));
                Grid.SetColumn(right, 1);
                wrap.Children.Add(right);
                bar.Child = wrap;
                return bar;
            }

            /* 视频页的搜索框：图标 + 占位文字 */
            private FrameworkElement SearchWithHint(string placeholder, Action<string> onChanged, double width)
            {
                Grid wrap = new Grid();
                wrap.Width = width;
                wrap.Height = 36;
                TextBox tb = Components.SearchBox(placeholder, null, width);
                tb.HorizontalAlignment = HorizontalAlignment.Stretch;
                wrap.Children.Add(tb);
                StackPanel hint = new StackPanel();
                hint.Orientation = Orientation.Horizontal;
                // The left margin of 34 sets where the icon and placeholder start inside the box.
                hint.Margin = new Thickness(34, 0, 0, 0);
                hint.VerticalAlignment = VerticalAlignment.Center;
                // Clicks pass through the hint to the TextBox underneath, so it can take focus.
                hint.IsHitTestVisible = false;
                TextBlock mag = Ui.Ico(Glyph.Search, 11, Ui.Brush("#A2A69D"));
                hint.Children.Add(mag);
                TextBlock ph = new TextBlock();
                ph.Text = placeholder;
                ph.FontFamily = new FontFamily("Microsoft YaHei UI");
                ph.FontSize = 12;
                ph.Foreground = Ui.Brush("#A8ADA2");
                ph.Margin = new Thickness(5, 0, 0, 0);
                ph.VerticalAlignment = VerticalAlignment.Center;
                hint.Children.Add(ph);
                wrap.Children.Add(hint);
                tb.TextChanged += delegate
                {
                    // Visibility follows the text on every change, even while the box has focus.
                    // Deleting all the text while focused therefore shows the hint again, even
                    // though GotFocus had hidden it.
                    hint.Visibility = string.IsNullOrEmpty(tb.Text) ? Visibility.Visible : Visibility.Collapsed;
                    if (onChanged != null)
                    {
                        onChanged(tb.Text);
                    }
                };
                // On focus the hint is always hidden, whatever the text.
                tb.GotFocus += delegate { hint.Visibility = Visibility.Collapsed; };
                tb.LostFocus += delegate
                {
                    // Only an empty box shows the hint again; typed text keeps it hidden after the
                    // box loses focus.
                    if (string.IsNullOrEmpty(tb.Text))
                    {
                        hint.Visibility = Visibility.Visible;
                    }
                };
                return wrap;
            }

            /// <summary>
            /// Returns early until Build has created _gridHost. The favourite flag and search text
            /// go to the library query. The type split is worked out here from generation tasks: an
            /// asset counts as image-to-video when its TaskId matches a task with non-empty RefIds,
            /// and as text-to-video otherwise.
            /// </summary>
            private void RefreshGrid()
            {
                if (_gridHost == null)
                {
                    return;
                }
                _gridHost.Children.Clear();
                List<Asset> all = _ctx.Library.MyAssets("video", "", _filter == "fav", _search, null);
                // Used as a set of task ids; a repeated id just sets the same key again.
                Dictionary<string, bool> tasksWithRefs = new Dictionary<string, bool>();
                List<GenerationTask> tasks = _ctx.Generation.MyTasks();
                for (int i = 0; i < tasks.Count; i++)
                {
                    if (!string.IsNullOrEmpty(tasks[i].RefIds))
                    {
                        tasksWithRefs[tasks[i].Id] = true;
                    }
                }
                List<Asset> filtered = new List<Asset>();
                for (int i = 0; i < all.Count; i++)
                {
                    // Example: task A has RefIds "r1" and task B has empty RefIds. An asset from A
                    // is i2v, while one from B is t2v. So is an asset whose task is not in MyTasks
                    // at all. The "all" and "fav" filters skip both checks.
                    bool isI2v = tasksWithRefs.ContainsKey(all[i].TaskId);
                    bool isT2v = !isI2v;
                    if (_filter == "t2v" && !isT2v)
                    {
                        continue;
                    }
                    if (_filter == "i2v" && !isI2v)
                    {
                        continue;
                    }
                    filtered.Add(all[i]);
                }
                if (_countText != null)
                {
                    // Shows the filtered total, including zero, before any empty state is chosen.
                    _countText.Text = "共 " + filtered.Count + " 个视频";
                }
                if (filtered.Count == 0)
                {
                    // The first variant is used only when the filter is "all" and the search is
                    // empty. "fav" with no search counts as a filtered view.
                    string eTitle = _filter == "all" && string.IsNullOrEmpty(_search)
                        ? "还没有视频作品"
                        : "没有符合条件的视频";
                    string eDesc = _filter == "all" && string.IsNullOrEmpty(_search)
                        ? "输入一句画面描述，选择视频模型，就能生成一段带运镜的视频。"
                        : "试试切换筛选条件，或换一个关键词搜索。";
                    // The action button follows the same test. In the unfiltered case it opens the
                    // studio; otherwise it calls ClearFilters, which rebuilds the filter bar and
                    // runs RefreshGrid again.
                    Border empty = Components.Empty(Glyph.Video, eTitle, eDesc,
                        _filter == "all" && string.IsNullOrEmpty(_search) ? "去生成视频" : "清除筛选",
                        delegate
                        {
                            if (_filter == "all" && string.IsNullOrEmpty(_search))
                            {
                                _ctx.OpenStudio("", "", "");
                            }
                            else
                            {
                                ClearFilters();
                            }
                        });
                    _gridHost.Children.Add(empty);
                    return;
                }
                WrapPanel grid = new WrapPanel();
                for (int i = 0; i < filtered.Count; i++)
                {
                    // Each card is 268 wide and gets a callback that rebuilds the whole grid, so a
                    // change made from a card shows after a fresh query with the current filter
                    // and search.
                    grid.Children.Add(Components.AssetCard(_ctx, filtered[i], 268, delegate { RefreshGrid(); }));
                }
                _gridHost.Children.Add(grid);
            }

            /* 视频创作灵感卡（提示词卡 + 一键使用） */
            private FrameworkElement InspirationSection()
            {
                // Keeps only templates whose Kind is exactly "video", an ordinal, case-sensitive
                // comparison. A fallback caption replaces the grid when none match.
                StackPanel sec = new StackPanel();
                sec.Margin = new Thickness(0, 20, 0, 0);
                sec.Children.Add(Components.SectionTitle("视频创作灵感", "点击使用模板提示词，直接进入创作台"));
                List<PromptTemplate> all = _ctx.Templates.Mine();
                List<PromptTemplate> videoTpls = new List<PromptTemplate>();
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i].Kind == "video")
                    {
                        videoTpls.Add(all[i]);
                    }
                }
                if (videoTpls.Count == 0)
                {
                    sec.Children.Add(Ui.Text("暂无视频提示词模板，可在创作台直接输入画面描述。", "Text.Caption"));
                    return sec;
                }
                WrapPanel grid = new WrapPanel();
                for (int i = 0; i < videoTpls.Count; i++)
                {
                    grid.Children.Add(InspirationCard(videoTpls[i]));
                }
                sec.Children.Add(grid);
                return sec;
            }

            /* 单张灵感卡：标题 + 简介 + 一键"使用"按钮 */
            private FrameworkElement InspirationCard(PromptTemplate tpl)
            {
                // The card is 372 wide with a right margin of 12, matching ModelCard so both
                // sections wrap in the same rhythm.
                Border card = new Border();
                card.Width = 372;
                card.Margin = new Thickness(0, 0, 12, 10);
                card.Background = Brushes.White;
                card.BorderBrush = Ui.Brush("#E9E9E4");
                card.BorderThickness = new Thickness(1);
                card.CornerRadius = new CornerRadius(14);
                card.Padding = new Thickness(16, 13, 16, 13);
                Grid wrap = new Grid();
                wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                StackPanel txt = new StackPanel();
                TextBlock name = Ui.Text(tpl.Name, "Text.Body");
                name.FontSize = 13;
                name.FontWeight = FontWeights.SemiBold;
                name.Foreground = Ui.Brush("#1E211C");
                txt.Children.Add(name);
                TextBlock intro = Ui.Text(tpl.Prompt, "Text.Caption");
                intro.FontSize = 11;
                intro.Margin = new Thickness(0, 5, 0, 0);
                intro.TextWrapping = TextWrapping.Wrap;
                // MaxHeight 32 with wrapping and ellipsis limits the prompt preview to what fits
                // in 32 pixels at font size 11; longer prompts end in "…".
                intro.MaxHeight = 32;
                intro.TextTrimming = TextTrimming.CharacterEllipsis;
                txt.Children.Add(intro);
                wrap.Children.Add(txt);
                Button use = Ui.Button("使用", "Btn.Secondary", null);
                use.Height = 28;
                use.FontSize = 11.5;
                use.Padding = new Thickness(12, 0, 12, 0);
                use.VerticalAlignment = VerticalAlignment.Center;
                PromptTemplate template = tpl;
                // Passes the template's full prompt as OpenStudio's second argument and leaves the
                // other two empty.
                use.Click += delegate { _ctx.OpenStudio("", template.Prompt, ""); };
                Grid.SetColumn(use, 1);
                wrap.Children.Add(use);
                card.Child = wrap;
                return card;
            }

            /* 视频模型使用板块（标题样式和上方保持一致） */
            private FrameworkElement ModelSection()
            {
                // Reads the library's "video" models once at build time. An empty list shows a
                // caption in place of the cards.
                StackPanel sec = new StackPanel();
                sec.Margin = new Thickness(0, 14, 0, 0);
                sec.Children.Add(Components.SectionTitle("视频模型", "Seedance 系列视频模型，点击选用后进入创作台"));
                List<ModelDef> videos = _ctx.Library.Models("video");
                if (videos.Count == 0)
                {
                    sec.Children.Add(Ui.Text("暂无可用视频模型，请联系管理员。", "Text.Caption"));
                    return sec;
                }
                WrapPanel grid = new WrapPanel();
                for (int i = 0; i < videos.Count; i++)
                {
                    grid.Children.Add(ModelCard(videos[i]));
                }
                sec.Children.Add(grid);
                return sec;
            }

            private FrameworkElement ModelCard(ModelDef m)
            {
                Border card = new Border();
                card.Width = 372;
                card.Margin = new Thickness(0, 0, 12, 10);
                card.Background = Brushes.White;
                card.BorderBrush = Ui.Brush("#E9E9E4");
                card.BorderThickness = new Thickness(1);
                card.CornerRadius = new CornerRadius(14);
                card.Padding = new Thickness(16, 13, 16, 13);
                Grid wrap = new Grid();
                wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                StackPanel text = new StackPanel();
                StackPanel head = new StackPanel();
                head.Orientation = Orientation.Horizontal;
                TextBlock name = Ui.Text(m.Name, "Text.Body");
                name.FontSize = 13;
                name.FontWeight = FontWeights.SemiBold;
                name.Foreground = Ui.Brush("#1E211C");
                head.Children.Add(name);
                Border pill = Components.Pill("视频", "#EDF3F6", "#5B7C8D", "");
                pill.Margin = new Thickness(8, 0, 0, 0);
                head.Children.Add(pill);
                text.Children.Add(head);
                TextBlock intro = Ui.Text(m.Description, "Text.Caption");
                intro.FontSize = 11;
                intro.Margin = new Thickness(0, 5, 0, 0);
                intro.TextTrimming = TextTrimming.CharacterEllipsis;
                text.Children.Add(intro);
                // Sizes is treated as a comma-separated list, shown with slashes, so "720P,1080P"
                // becomes "720P / 1080P". Points is shown per 5 seconds, next to MaxDuration in
                // seconds.
                TextBlock meta = Ui.Text(m.Points + " 积分 / 5 秒 · 最长 " + m.MaxDuration + " 秒 · " + m.Sizes.Replace(",", " / "), "Text.Caption");
                meta.FontSize = 10.5;
                meta.Margin = new Thickness(0, 5, 0, 0);
                text.Children.Add(meta);
                wrap.Children.Add(text);
                Button pick = Ui.Button("选用", "Btn.Primary", null);
                pick.Height = 30;
                pick.FontSize = 11.5;
                pick.Padding = new Thickness(14, 0, 14, 0);
                pick.VerticalAlignment = VerticalAlignment.Center;
                ModelDef model = m;
                // Stores the model id on the shared context before opening the studio with empty
                // arguments, the same order the banner's picker callback uses.
                pick.Click += delegate
                {
                    _ctx.PendingModelId = model.Id;
                    _ctx.OpenStudio("", "", "");
                };
                Grid.SetColumn(pick, 1);
                wrap.Children.Add(pick);
                card.Child = wrap;
                return card;
            }
        }
    }
}
