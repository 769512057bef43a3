/*
 * Builds the home workbench page as a WPF element tree: a stack of sections inside a vertical
 * ScrollViewer. Create makes a private View that holds the generation form state: kind, model,
 * ratio, size, count, duration, prompt text and chosen reference assets. Interactions change those
 * fields and then call Rebuild, which throws away every child and renders again from the fields
 * while keeping the scroll offset. ApplyModelDefaults must run after any model or kind change so
 * the ratio, size, reference count, duration and count fit the new model before rendering. Send
 * checks login, model, prompt length and point balance, then passes the parameters to the context
 * to open the studio.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Services;
using NorroZa.Shell;

namespace NorroZa.Pages
{
    /// <summary>
    /// 首页（工作台）
    /// 视觉基调：科技克制 / 单一强调色（极简绿）。
    /// </summary>
    public static class HomePage
    {
        /// <summary>
        /// Each call builds a new View, so the form state lives with the returned element tree and
        /// is never shared between two calls.
        /// </summary>
        public static FrameworkElement Create(AppCtx ctx)
        {
            // The constructor picks the default model before Build runs, so the first render
            // already shows coerced parameters.
            View v = new View(ctx);
            return v.Build();
        }

        /// <summary>
        /// Owns all mutable form state. Controls are rebuilt from these fields and never read back,
        /// except the prompt TextBox, which copies its text into _prompt on every change.
        /// </summary>
        private sealed class View
        {
            /// <summary>
            /// Gives access to the library, billing, templates, auth, dialogs and navigation for
            /// every handler below.
            /// </summary>
            private readonly AppCtx _ctx;
            /// <summary>
            /// Set once in Build and reused by Rebuild to save and restore the vertical offset
            /// around a full re-render.
            /// </summary>
            private ScrollViewer _scroll;
            /// <summary>
            /// Only container whose children Rebuild clears; it assumes Build has already assigned
            /// it.
            /// </summary>
            private StackPanel _root;
            // 生成表单状态
            private string _kind;              // image / video
            /// <summary>
            /// May be null when the library has no default model for the kind; most handlers check
            /// for null before reading it.
            /// </summary>
            private ModelDef _model;
            /// <summary>
            /// Compared by plain string equality against the model's RatioList, both to keep it
            /// across model changes and to place the check mark in the option popup.
            /// </summary>
            private string _ratio;
            /// <summary>
            /// Compared the same way against the model's SizeList.
            /// </summary>
            private string _size;
            /// <summary>
            /// Number of outputs for images, kept within 1 to 4; forced to 1 whenever the kind is
            /// video.
            /// </summary>
            private int _count;
            /// <summary>
            /// Video length in seconds, kept within the model's duration range; set to 0 for images
            /// so quoting and Send receive 0.
            /// </summary>
            private int _duration;
            /// <summary>
            /// Survives every Rebuild because the recreated TextBox is filled from this field.
            /// </summary>
            private string _prompt;
            /// <summary>
            /// Selected reference assets in the order they were added; ApplyModelDefaults trims the
            /// tail to RefLimit when the model changes.
            /// </summary>
            private readonly List<Asset> _refs;
            /// <summary>
            /// Kept only in this View, so a page built by a later Create call shows the
            /// announcement again.
            /// </summary>
            private bool _announceClosed;

            /// <summary>
            /// Order matters: _kind is set before DefaultModel reads it. _ratio and _size are still
            /// null here, so ApplyModelDefaults takes the first entries of the model's lists, or
            /// "1:1" and "1K" when those lists are empty.
            /// </summary>
            public View(AppCtx ctx)
            {
                _ctx = ctx;
                _kind = "image";
                _prompt = "";
                _count = 1;
                // Starting value only; for a video model ApplyModelDefaults replaces it when it
                // falls outside the model's range, and for an image model it becomes 0.
                _duration = 5;
                _refs = new List<Asset>();
                // Can return null, which ApplyModelDefaults handles by falling back to image
                // settings.
                _model = _ctx.Library.DefaultModel(_kind);
                ApplyModelDefaults();
            }

            // ---------- 小工具 ----------
            private static Style Res(string key) { return (Style)Application.Current.FindResource(key); }
            /// <summary>
            /// A size of zero or less keeps the font size given by the style, so callers can ask
            /// for the style default.
            /// </summary>
            private static TextBlock Caption(string text, double size)
            {
                TextBlock t = Ui.Text(text, "Text.Caption");
                if (size > 0) { t.FontSize = size; }
                return t;
            }

            /// <summary>按模型类型回填默认比例 / 清晰度 / 张数 / 时长。</summary>
            private void ApplyModelDefaults()
            {
                // With no model there are no lists to check against: the kind becomes image,
                // existing non-empty ratio and size are kept, and count and duration are reset.
                // Reference assets are not trimmed in this branch.
                if (_model == null)
                {
                    _kind = "image";
                    if (string.IsNullOrEmpty(_ratio)) { _ratio = "1:1"; }
                    if (string.IsNullOrEmpty(_size)) { _size = "1K"; }
                    _count = 1;
                    _duration = 0;
                    return;
                }
                // The kind follows the model, so choosing a video model while the image tab is
                // active switches the tab on the next render.
                _kind = _model.Kind;
                string[] ratios = _model.RatioList;
                bool has = false;
                // Keeps the current ratio only if the model lists it. Example: _ratio "16:9" with
                // RatioList ["1:1","3:4"] gives "1:1"; an empty list gives "1:1".
                for (int i = 0; i < ratios.Length; i++) { if (ratios[i] == _ratio) { has = true; } }
                if (!has) { _ratio = ratios.Length > 0 ? ratios[0] : "1:1"; }
                string[] sizes = _model.SizeList;
                has = false;
                for (int i = 0; i < sizes.Length; i++) { if (sizes[i] == _size) { has = true; } }
                // Same rule for size: the current value is kept if present, otherwise the first
                // entry, otherwise "1K".
                if (!has) { _size = sizes.Length > 0 ? sizes[0] : "1K"; }
                // 参考图数量上限
                int limit = RefLimit();
                // Removes from the end, so the earliest-added references stay. Example: five
                // references and a limit of 3 leaves the first three.
                while (_refs.Count > limit) { _refs.RemoveAt(_refs.Count - 1); }
                if (_kind == "video")
                {
                    // A model reporting zero or a negative bound falls back to 5 seconds minimum
                    // and 10 seconds maximum.
                    int min = _model.MinDuration > 0 ? _model.MinDuration : 5;
                    int max = _model.MaxDuration > 0 ? _model.MaxDuration : 10;
                    // A duration outside the range is replaced by the model's default, or by the
                    // minimum when no positive default exists. Example: coming from an image
                    // model, _duration is 0, min 5, max 10, default 8, so the result is 8.
                    if (_duration < min || _duration > max)
                    {
                        _duration = _model.DefaultDuration > 0 ? _model.DefaultDuration : min;
                    }
                    // The default itself may lie outside the range, so clamp again. Example:
                    // default 15 with max 10 gives 10.
                    if (_duration < min) { _duration = min; }
                    if (_duration > max) { _duration = max; }
                    // Video generation always produces a single output here, and Send sends 1 for
                    // video as well.
                    _count = 1;
                }
                else
                {
                    // Images carry no duration; the count is clamped into 1 to 4, so a count of 0
                    // becomes 1 and 6 becomes 4.
                    _duration = 0;
                    if (_count < 1) { _count = 1; }
                    if (_count > 4) { _count = 4; }
                }
            }

            /// <summary>
            /// Clamps the model's MaxRefs into 1 to 9, and gives 4 when no model is selected.
            /// Example: MaxRefs 0 gives 1 and 12 gives 9, so at least one reference is always
            /// allowed.
            /// </summary>
            private int RefLimit()
            {
                if (_model == null) { return 4; }
                int max = _model.MaxRefs;
                if (max < 1) { max = 1; }
                if (max > 9) { max = 9; }
                return max;
            }

            // ---------- 构建 ----------
            public FrameworkElement Build()
            {
                // The scroll host and root panel are created only here; every later re-render
                // reuses them.
                _scroll = new ScrollViewer();
                _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                // Horizontal scrolling is off, so wide content is laid out to the page width
                // instead of scrolling sideways.
                _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                _scroll.Background = Ui.Brush("#F6F6F3");
                // Only child of the scroll viewer; BuildContent adds the sections to it in order.
                _root = new StackPanel() { Margin = new Thickness(32, 16, 32, 36) };
                _scroll.Content = _root;
                // Builds the sections from the current state before the element is returned, so
                // the caller gets a filled page.
                BuildContent();
                return _scroll;
            }

            /// <summary>
            /// Full re-render used after every state change. Rebuilding everything keeps the cost
            /// label, the chip texts and the selected model card in step with the fields without
            /// per-control updates.
            /// </summary>
            private void Rebuild()
            {
                // The offset is read before clearing, because removing the children shrinks the
                // extent and would reset the position.
                double offset = _scroll == null ? 0 : _scroll.VerticalOffset;
                // All child elements and their handlers are dropped; new ones come from
                // BuildContent, which reads only the fields.
                _root.Children.Clear();
                BuildContent();
                if (_scroll != null)
                {
                    // Forces a layout pass so the new content has an extent before scrolling;
                    // without it the restore would be clamped against the emptied panel.
                    _scroll.UpdateLayout();
                    // First restore, done right away to avoid a visible jump to the top.
                    _scroll.ScrollToVerticalOffset(offset);
                    // When the offset was above zero, a second restore is queued at Loaded
                    // priority to run after later layout passes that may change the extent again;
                    // any exception from it is ignored.
                    if (offset > 0)
                    {
                        _scroll.Dispatcher.BeginInvoke(
                            new Action(delegate() { try { _scroll.ScrollToVerticalOffset(offset); } catch (Exception) { } }),
                            System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                }
            }

            /// <summary>
            /// Section order is fixed: optional announcement, title area, generation card,
            /// recommended apps, model strip, recent projects, footer. A null settings object only
            /// hides the announcement; Hero supplies its own fallbacks.
            /// </summary>
            private void BuildContent()
            {
                // Read on every build, so a changed announcement or site name shows up at the next
                // Rebuild.
                SiteSettings settings = _ctx.Data.Settings;

                // 公告条（仅在未关闭时展示）
                if (!_announceClosed && settings != null && !string.IsNullOrEmpty(settings.Announcement))
                {
                    // Only shown while the View has not closed it and the text is non-empty.
                    _root.Children.Add(AnnounceBar(settings.Announcement));
                }

                // 站点标题区
                _root.Children.Add(Hero(settings));

                // 生成面板（核心）
                Border panel = PromptCard();
                // Spacing under the card is set here rather than in PromptCard, so the card itself
                // carries no outer margin.
                panel.Margin = new Thickness(0, 0, 0, 20);
                _root.Children.Add(panel);

                // 应用推荐
                _root.Children.Add(Components.SectionTitle("应用推荐", "精选工作流，把想法变成作品"));
                // Fixed set of four tool cards, the same on every render.
                _root.Children.Add(AppsGrid());

                // 模型系列
                _root.Children.Add(Components.SectionTitle("模型系列", "图片与视频全系列模型，点击即可选用"));
                // Cards are built from the current library list, with the selected model
                // highlighted.
                _root.Children.Add(ModelStrip());

                // 最近项目
                _root.Children.Add(Components.SectionTitle("最近项目", "继续上次的创作"));
                // Shows either an empty-state card or a row of up to seven projects plus a link
                // card.
                _root.Children.Add(RecentProjects());

                // 底部条
                TextBlock foot = Ui.Text("星澜视频AI · 所有 AI 接口均由管理员在后台统一配置 · 当前为演示环境", "Text.Caption");
                // Smaller than the caption style, centred, and spaced away from the project row.
                foot.FontSize = 11;
                foot.HorizontalAlignment = HorizontalAlignment.Center;
                foot.Margin = new Thickness(0, 26, 0, 0);
                _root.Children.Add(foot);
            }

            // 公告条
            private Border AnnounceBar(string text)
            {
                // Tinted bar with a rounded border, spaced above the title area.
                Border bar = new Border {
                    Background = Ui.Brush("#EAF1EC"),
                    BorderBrush = Ui.Brush("#DCE8DF"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14, 8, 8, 8),
                    Margin = new Thickness(0, 0, 0, 14)
                };
                // Three columns: icon and actions size to content and the text takes the star
                // column, so long text ends in an ellipsis instead of pushing the buttons out of
                // view.
                Grid g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The bell icon stays in the first column because it is given no column index.
                TextBlock icon = Ui.Ico(Glyph.Bell, 13, Ui.Brush("#5F8070"));
                icon.Margin = new Thickness(2, 0, 8, 0);
                g.Children.Add(icon);

                // Holds the tag and the text side by side in the star column.
                StackPanel content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // Short label in front of the announcement text.
                TextBlock tag = Ui.Text("公告", "Text.Overline");
                tag.FontSize = 10.5;
                tag.Foreground = Ui.Brush("#5F8070");
                tag.FontWeight = FontWeights.SemiBold;
                tag.Margin = new Thickness(0, 0, 8, 0);
                content.Children.Add(tag);
                // The announcement text itself, one line trimmed with an ellipsis.
                TextBlock t = Ui.Text(text, "Text.Body");
                t.FontSize = 12.5;
                t.Foreground = Ui.Brush("#3E5347");
                t.TextTrimming = TextTrimming.CharacterEllipsis;
                t.Cursor = Cursors.Hand;
                // Clicking the text and pressing the link button both navigate to the same
                // "announce" target.
                t.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { _ctx.Navigate("announce"); };
                content.Children.Add(t);
                Grid.SetColumn(content, 1);
                g.Children.Add(content);

                StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // Link-style button in the right column.
                Button more = Ui.Button("查看", "Btn.Link", delegate(object s, RoutedEventArgs e) { _ctx.Navigate("announce"); });
                more.FontSize = 11.5;
                more.Foreground = Ui.Brush("#5F8070");
                more.Height = 24;
                more.Padding = new Thickness(8, 0, 4, 0);
                actions.Children.Add(more);
                // Closing only sets the flag and re-renders; the bar is skipped from then on, and
                // no setting is changed.
                Button close = Ui.Button(Glyph.Close, "Btn.Icon", delegate(object s, RoutedEventArgs e)
                {
                    _announceClosed = true;
                    Rebuild();
                });
                // The icon font is set explicitly so the Glyph.Close string renders as a symbol on
                // this button.
                close.FontFamily = new FontFamily("Segoe MDL2 Assets");
                close.FontSize = 10;
                close.Width = 24;
                close.Height = 24;
                close.Foreground = Ui.Brush("#7C8B80");
                close.ToolTip = "关闭公告条";
                actions.Children.Add(close);
                Grid.SetColumn(actions, 2);
                g.Children.Add(actions);
                bar.Child = g;
                return bar;
            }

            // ---------- 标题区 ----------
            private FrameworkElement Hero(SiteSettings settings)
            {
                // Centred column holding the logo row, slogan and feature hint.
                StackPanel h = new StackPanel();
                h.HorizontalAlignment = HorizontalAlignment.Center;
                h.Margin = new Thickness(0, 10, 0, 18);

                // Logo, site name and chip sit on one centred horizontal row.
                StackPanel titleRow = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };

                // Square dark badge with rounded corners holding the play glyph.
                Border logo = new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(14), Background = Ui.Brush("#1D201C") };
                TextBlock logoMark = new TextBlock();
                logoMark.Text = Glyph.Play;  // 播放符：象征视频
                logoMark.FontFamily = new FontFamily("Segoe MDL2 Assets");
                logoMark.FontSize = 18;
                logoMark.Foreground = Brushes.White;
                logoMark.HorizontalAlignment = HorizontalAlignment.Center;
                logoMark.VerticalAlignment = VerticalAlignment.Center;
                logo.Child = logoMark;
                titleRow.Children.Add(logo);

                // Falls back to a built-in name when settings is null or the site name is empty.
                string siteName = (settings == null || string.IsNullOrEmpty(settings.SiteName)) ? "星澜视频AI" : settings.SiteName;
                TextBlock t = Ui.Text(siteName, "Text.PageTitle");
                t.FontSize = 30;
                t.FontWeight = FontWeights.Bold;
                t.VerticalAlignment = VerticalAlignment.Center;
                t.Margin = new Thickness(14, 0, 0, 0);
                titleRow.Children.Add(t);
                // Fixed label pill beside the title; its top margin shifts it down slightly from
                // the title's baseline.
                Border chip = Components.Pill("AI 创作空间", "#FFFFFF", "#5C6159", "#E4E6DF");
                chip.VerticalAlignment = VerticalAlignment.Center;
                chip.Margin = new Thickness(12, 4, 0, 0);
                titleRow.Children.Add(chip);
                h.Children.Add(titleRow);

                // Same fallback rule for the slogan: null settings or an empty slogan uses the
                // built-in text.
                string sub = (settings == null || string.IsNullOrEmpty(settings.SiteSlogan)) ? "一站式 AI 视频与图像创作工作台" : settings.SiteSlogan;
                TextBlock st = Ui.Text(sub, "Text.Body");
                st.FontSize = 13.5;
                st.Foreground = Ui.Brush("#7B8177");
                st.HorizontalAlignment = HorizontalAlignment.Center;
                st.Margin = new Thickness(0, 9, 0, 0);
                h.Children.Add(st);

                // Fixed line of feature names under the slogan.
                TextBlock hint = Ui.Text("文生视频 · 图生视频 · 文生图 · 图生图 · 参考图创作", "Text.Caption");
                hint.FontSize = 11.5;
                hint.Foreground = Ui.Brush("#969A91");
                hint.HorizontalAlignment = HorizontalAlignment.Center;
                hint.Margin = new Thickness(0, 7, 0, 0);
                h.Children.Add(hint);
                return h;
            }

            // ---------- 生成面板 ----------
            private Border PromptCard()
            {
                // White card with rounded corners that holds every form control; it is rebuilt
                // from the fields on each Rebuild.
                Border card = Ui.Card("Card", null);
                card.CornerRadius = new CornerRadius(18);
                card.Padding = new Thickness(18, 16, 18, 16);
                card.Background = Brushes.White;
                // Soft shadow cast downward (direction 270) with low opacity.
                card.Effect = new DropShadowEffect { BlurRadius = 26, ShadowDepth = 3, Direction = 270, Opacity = 0.05, Color = Ui.ColorOf("#2B302A") };

                // Rows are stacked top to bottom: mode switch and tools, reference chips, prompt
                // box, parameter chips with cost and send.
                StackPanel col = new StackPanel();
                card.Child = col;

                // ---- 第一行：分段控件 + 模板与参考图 ----
                Grid row1 = new Grid();
                // The empty star column in the middle pushes the tools to the right edge while the
                // mode switch stays left.
                row1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The selected segment is worked out from _kind on every render, so a model change
                // that flips the kind also flips the switch.
                int segIndex = _kind == "video" ? 1 : 0;
                // Choosing the active kind again does nothing. Switching replaces the model with
                // the library default for the new kind, dropping the previous choice, then coerces
                // the parameters and re-renders.
                FrameworkElement seg = Components.Segmented(new string[] { "图片", "视频" }, segIndex, delegate(int idx)
                {
                    string k = idx == 1 ? "video" : "image";
                    if (k == _kind) { return; }
                    _kind = k;
                    _model = _ctx.Library.DefaultModel(_kind);
                    ApplyModelDefaults();
                    Rebuild();
                });
                row1.Children.Add(seg);

                StackPanel toolsRow = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                // Opens the template dialog filtered to the current kind.
                Button tplBtn = Ui.Button("模板库", "Btn.Link", delegate(object s, RoutedEventArgs e) { ShowTemplates(); });
                tplBtn.FontSize = 11.5;
                tplBtn.Foreground = Ui.Brush("#7B8177");
                tplBtn.Height = 26;
                tplBtn.Margin = new Thickness(0, 0, 6, 0);
                toolsRow.Children.Add(tplBtn);
                // With references chosen the label shows count over limit, for example "参考图 2/4"
                // for two references and a limit of 4; otherwise it offers to add them.
                string refLabel = _refs.Count > 0 ? ("参考图 " + _refs.Count + "/" + RefLimit()) : "＋ 参考图";
                // Opens the picker dialog, which works on a copy of the current references.
                Button refBtn = Ui.Button(refLabel, "Btn.Pill", delegate(object s, RoutedEventArgs e) { PickRefs(); });
                refBtn.Height = 30;
                refBtn.FontSize = 12;
                refBtn.Foreground = Ui.Brush("#434840");
                refBtn.ToolTip = "从资产库选择或上传参考图";
                toolsRow.Children.Add(refBtn);
                Grid.SetColumn(toolsRow, 2);
                row1.Children.Add(toolsRow);
                col.Children.Add(row1);

                // ---- 已添加的参考图 ----
                if (_refs.Count > 0)
                {
                    // One thumbnail per reference in the order added, followed by a tile that
                    // opens the same picker as the button above.
                    WrapPanel refs = new WrapPanel() { Margin = new Thickness(0, 10, 0, 0) };
                    for (int i = 0; i < _refs.Count; i++)
                    {
                        refs.Children.Add(RefChip(_refs[i]));
                    }
                    // Same size as the reference chips, so the add tile lines up with them in the
                    // wrap panel.
                    Border more = new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(10), Background = Ui.Brush("#F7F7F4"), BorderBrush = Ui.Brush("#DDE0D8"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 8, 8) };
                    TextBlock pt = Ui.Ico(Glyph.Add, 14, Ui.Brush("#8A9086"));
                    pt.HorizontalAlignment = HorizontalAlignment.Center;
                    more.Child = pt;
                    more.ToolTip = "继续添加参考图";
                    // Opens the same picker as the reference button in the first row.
                    more.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { PickRefs(); };
                    refs.Children.Add(more);
                    col.Children.Add(refs);
                }

                // ---- 提示词输入 ----
                Grid boxGrid = new Grid() { Height = 92, Margin = new Thickness(0, 12, 0, 0) };
                // Recreated on every render, so its text is restored from _prompt below and focus
                // is lost after a Rebuild.
                TextBox box = new TextBox();
                box.Style = Res("InputArea");
                box.Height = 92;
                box.MinHeight = 92;
                box.Padding = new Thickness(14, 12, 14, 12);
                box.FontSize = 13.5;
                // Assigned before any handler is attached, so this assignment does not raise the
                // TextChanged logic below.
                box.Text = _prompt;
                box.ToolTip = "描述你想生成的画面（Ctrl + Enter 发送）";
                boxGrid.Children.Add(box);
                // Placeholder drawn over the TextBox in the same grid cell; it ignores hit testing
                // so clicks reach the TextBox beneath it.
                TextBlock placeholder = new TextBlock();
                // The example text differs for video and image, based on _kind at render time.
                placeholder.Text = _kind == "video" ? "描述你想生成的视频画面…（例如：晨雾中的山谷，缓慢横移，金色光线）" : "描述你想生成的画面…（例如：琥珀色光学镜片特写，柔光，微距商业摄影）";
                placeholder.FontFamily = new FontFamily("Microsoft YaHei UI");
                placeholder.FontSize = 13.5;
                placeholder.Foreground = Ui.Brush("#A8ADA2");
                placeholder.IsHitTestVisible = false;
                placeholder.Margin = new Thickness(16, 13, 16, 0);
                placeholder.VerticalAlignment = VerticalAlignment.Top;
                placeholder.TextWrapping = TextWrapping.Wrap;
                boxGrid.Children.Add(placeholder);
                // Typing only updates _prompt and the placeholder and never calls Rebuild, so the
                // caret and focus stay in place while the user types.
                box.TextChanged += delegate(object s, TextChangedEventArgs e)
                {
                    _prompt = box.Text;
                    // Shown only when the text is empty and the box lacks keyboard focus, so the
                    // placeholder never covers text being entered.
                    placeholder.Visibility = string.IsNullOrEmpty(box.Text) && !box.IsKeyboardFocused ? Visibility.Visible : Visibility.Collapsed;
                };
                // Hidden as soon as the box gains focus, even while it is still empty.
                box.GotFocus += delegate(object s, RoutedEventArgs e) { placeholder.Visibility = Visibility.Collapsed; };
                // Shown again on leaving focus only if nothing was typed.
                box.LostFocus += delegate(object s, RoutedEventArgs e) { if (string.IsNullOrEmpty(box.Text)) { placeholder.Visibility = Visibility.Visible; } };
                // Ctrl+Enter sends; marking the event handled stops the TextBox from processing
                // that key press further. Enter alone is left to the TextBox.
                box.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) { e.Handled = true; Send(); }
                };
                // Initial state set by hand because the Text assignment above ran before the
                // TextChanged handler was attached.
                placeholder.Visibility = string.IsNullOrEmpty(_prompt) ? Visibility.Visible : Visibility.Collapsed;
                col.Children.Add(boxGrid);

                // ---- 第二行：模型 + 参数 ↔ 费用 + 发送 ----
                Grid row2 = new Grid() { Margin = new Thickness(0, 10, 0, 0) };
                // Chips take the remaining width and wrap; the cost and send area sizes to content
                // on the right.
                row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Parameter chips wrap onto a second line when the card is narrow.
                WrapPanel chips = new WrapPanel() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
                // The model chip always comes first, followed by the option chips.
                chips.Children.Add(ModelChip());
                // The option callbacks do nothing without a model, since the lists come from it; a
                // pick stores the string and re-renders so the label and cost update.
                chips.Children.Add(OptionChip("比例 " + _ratio, delegate(UIElement el)
                {
                    if (_model == null) { return; }
                    ShowOptions(el, "画面比例", _model.RatioList, _ratio, delegate(string v) { _ratio = v; Rebuild(); });
                }));
                // Same pattern for size, using the model's SizeList.
                chips.Children.Add(OptionChip("清晰度 " + _size, delegate(UIElement el)
                {
                    if (_model == null) { return; }
                    ShowOptions(el, "清晰度", _model.SizeList, _size, delegate(string v) { _size = v; Rebuild(); });
                }));
                // Video shows a duration chip and images show a count chip, never both, matching
                // which value ApplyModelDefaults keeps meaningful.
                if (_kind == "video")
                {
                    chips.Children.Add(OptionChip("时长 " + _duration + " 秒", delegate(UIElement el) { ShowDurationOptions(el); }));
                }
                else
                {
                    chips.Children.Add(OptionChip("数量 ×" + _count, delegate(UIElement el) { ShowCountOptions(el); }));
                }
                row2.Children.Add(chips);

                // Placed in the auto-sized second column of the row.
                StackPanel rightBox = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(rightBox, 1);
                // Stacks the overline label above the quoted value, right-aligned beside the send
                // button.
                StackPanel costStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
                TextBlock costTitle = Ui.Text("预计消耗", "Text.Overline");
                costTitle.FontSize = 10;
                costTitle.HorizontalAlignment = HorizontalAlignment.Right;
                costStack.Children.Add(costTitle);
                // The quote is computed at render time from the current fields. Every parameter
                // change re-renders, so the label stays current, while typing in the prompt does
                // not change it.
                TextBlock costVal = Ui.Text(_ctx.Billing.Quote(_model, _size, _count, _duration) + " 积分", "Text.Body");
                costVal.FontSize = 14;
                costVal.FontWeight = FontWeights.SemiBold;
                costVal.Foreground = Ui.Brush("#1D201C");
                costVal.HorizontalAlignment = HorizontalAlignment.Right;
                costVal.Margin = new Thickness(0, 2, 0, 0);
                costStack.Children.Add(costVal);
                rightBox.Children.Add(costStack);
                // The send control sits at the far right of the row.
                rightBox.Children.Add(SendButton());
                row2.Children.Add(rightBox);
                col.Children.Add(row2);
                return card;
            }

            // 已选参考图缩略图，右上角带删除按钮
            private FrameworkElement RefChip(Asset a)
            {
                // Fixed 46 by 46 chip, the same size as the add tile, holding a thumbnail with a
                // remove badge layered over it.
                Border chip = new Border { Width = 46, Height = 46, Margin = new Thickness(0, 0, 8, 8) };
                Grid grid = new Grid();
                // The gradient is the background until an image brush replaces it.
                Border thumb = new Border { CornerRadius = new CornerRadius(10), ClipToBounds = true, Background = Ui.Gradient("#E6E9E2", "#F4F2EC", 45) };
                // A null asset skips image loading; a null image source falls back to the
                // placeholder icon.
                ImageSource pic = (a == null) ? null : Ui.Thumb(a.StoragePath, 160);
                if (pic != null)
                {
                    ImageBrush ib = new ImageBrush(pic);
                    ib.Stretch = Stretch.UniformToFill;
                    thumb.Background = ib;
                }
                else
                {
                    TextBlock t = Ui.Ico(Glyph.Image, 16, Ui.Brush("#A8AEA4"));
                    t.HorizontalAlignment = HorizontalAlignment.Center;
                    t.VerticalAlignment = VerticalAlignment.Center;
                    thumb.Child = t;
                }
                // A null asset gets an empty tooltip instead of reading Name.
                thumb.ToolTip = (a == null) ? "" : ("参考图：" + a.Name + "（点击预览）");
                // Clicking the thumbnail opens the asset preview through the context.
                thumb.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { Components.ShowAssetPreview(_ctx, a, null); };
                grid.Children.Add(thumb);
                // 右上角删除徽标
                Border remove = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = Ui.Brush("#CC141613"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 3, 0), Cursor = Cursors.Hand, ToolTip = "移除参考图" };
                // The remove badge shows the close glyph drawn with the icon font.
                TextBlock x = new TextBlock();
                x.Text = Glyph.Close;
                x.FontFamily = new FontFamily("Segoe MDL2 Assets");
                x.FontSize = 7;
                x.Foreground = Brushes.White;
                x.HorizontalAlignment = HorizontalAlignment.Center;
                x.VerticalAlignment = VerticalAlignment.Center;
                remove.Child = x;
                // Handled stops the release from bubbling further to the chip's ancestors. The
                // asset is removed by equality from _refs, and the re-render updates the count
                // label on the reference button.
                remove.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
                {
                    e.Handled = true;
                    // A missing asset is skipped instead of raising an error.
                    if (_refs.Contains(a)) { _refs.Remove(a); }
                    Rebuild();
                };
                grid.Children.Add(remove);
                chip.Child = grid;
                return chip;
            }

            // 发送按钮
            private Border SendButton()
            {
                // Round 46 pixel control; it is a Border, not a Button, so it is triggered only by
                // the mouse handler below.
                Border send = new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(23), Background = Ui.Brush("#1D201C"), Cursor = Cursors.Hand, ToolTip = "发送生成（Ctrl + Enter）" };
                TextBlock t = new TextBlock();
                t.Text = "\uE724";
                t.FontFamily = new FontFamily("Segoe MDL2 Assets");
                t.FontSize = 17;
                t.Foreground = Brushes.White;
                t.HorizontalAlignment = HorizontalAlignment.Center;
                t.VerticalAlignment = VerticalAlignment.Center;
                send.Child = t;
                // Hover only swaps the background between two fixed brushes.
                send.MouseEnter += delegate(object s, MouseEventArgs e) { send.Background = Ui.Brush("#31362E"); };
                send.MouseLeave += delegate(object s, MouseEventArgs e) { send.Background = Ui.Brush("#1D201C"); };
                // Calls the same Send path as Ctrl+Enter in the prompt box.
                send.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { Send(); };
                return send;
            }

            // 参数 Chip 通用构造
            private Button ChipButton(UIElement content, Action onClick)
            {
                // Common pill button for the model and option chips, so all chips share height,
                // padding and spacing.
                Button b = new Button();
                b.Style = Res("Btn.Pill");
                b.Height = 34;
                b.Padding = new Thickness(12, 0, 10, 0);
                b.Margin = new Thickness(0, 0, 8, 8);
                b.Content = content;
                // A null action leaves the chip without any click handler.
                if (onClick != null)
                {
                    b.Click += delegate(object s, RoutedEventArgs e) { onClick(); };
                }
                return b;
            }

            /// <summary>
            /// An optional icon first, then the bold label, then optional grey secondary text, and
            /// always a trailing caret glyph to signal a dropdown.
            /// </summary>
            private static StackPanel ChipContent(string text, string sub, string glyph)
            {
                StackPanel row = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // Empty or null glyph means no icon; OptionChip passes null here.
                if (!string.IsNullOrEmpty(glyph))
                {
                    TextBlock icon = Ui.Ico(glyph, 12, Ui.Brush("#747A71"));
                    icon.Margin = new Thickness(0, 0, 6, 0);
                    row.Children.Add(icon);
                }
                TextBlock t = new TextBlock();
                t.Text = text;
                t.FontFamily = new FontFamily("Microsoft YaHei UI");
                t.FontSize = 12;
                t.FontWeight = FontWeights.SemiBold;
                t.Foreground = Ui.Brush("#2A2E27");
                t.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(t);
                // Only the model chip passes secondary text, the model's point price.
                if (!string.IsNullOrEmpty(sub))
                {
                    TextBlock sb = new TextBlock();
                    sb.Text = sub;
                    sb.FontFamily = new FontFamily("Microsoft YaHei UI");
                    sb.FontSize = 10.5;
                    sb.Foreground = Ui.Brush("#969A91");
                    sb.VerticalAlignment = VerticalAlignment.Center;
                    sb.Margin = new Thickness(5, 0, 0, 0);
                    row.Children.Add(sb);
                }
                // Caret glyph added on every chip after the text.
                TextBlock caret = new TextBlock();
                caret.Text = "\uE70D";
                caret.FontFamily = new FontFamily("Segoe MDL2 Assets");
                caret.FontSize = 8;
                caret.Foreground = Ui.Brush("#A2A69D");
                caret.VerticalAlignment = VerticalAlignment.Center;
                caret.Margin = new Thickness(6, 1, 0, 0);
                row.Children.Add(caret);
                return row;
            }

            // 模型选择 Chip
            private Button ModelChip()
            {
                // Icon follows the current kind, not the model, though the two agree after
                // ApplyModelDefaults.
                string glyph = _kind == "video" ? Glyph.Video : Glyph.Image;
                string label = _model == null ? "选择模型" : _model.Name;
                // Shows the model's points, for example "12 积分"; empty when no model is chosen.
                string sub = _model == null ? "" : (_model.Points + " 积分");
                // The picker gets the current id, or an empty string with no model. A null result
                // means nothing was chosen; otherwise the model is taken, defaults reapplied
                // (which may switch the kind) and the page re-rendered.
                Button b = ChipButton(ChipContent(label, sub, glyph), delegate()
                {
                    Components.ShowModelPicker(_ctx, _kind, _model == null ? "" : _model.Id, delegate(ModelDef m)
                    {
                        if (m == null) { return; }
                        _model = m;
                        ApplyModelDefaults();
                        Rebuild();
                    });
                });
                // Tooltip joins the model name and description, or a prompt to choose when none is
                // set.
                b.ToolTip = (_model == null ? "选择模型" : ("当前模型：" + _model.Name + " · " + _model.Description));
                return b;
            }

            // 参数选项 Chip
            private Button OptionChip(string label, Action<UIElement> onClick)
            {
                // Declared before assignment so the click lambda can pass the button itself to the
                // popup as its placement target; the lambda runs only after the assignment.
                Button b = null;
                b = ChipButton(ChipContent(label, null, null), delegate() { if (onClick != null) { onClick(b); } });
                return b;
            }

            /// <summary>
            /// Options are the strings "1" to "4"; the current count is converted to text so the
            /// matching option gets its check mark.
            /// </summary>
            private void ShowCountOptions(UIElement target)
            {
                ShowOptions(target, "生成数量", new string[] { "1", "2", "3", "4" }, _count.ToString(), delegate(string v)
                {
                    int n;
                    // Only a parsed value from 1 to 4 is stored, but the page re-renders either
                    // way.
                    if (int.TryParse(v, out n) && n >= 1 && n <= 4) { _count = n; }
                    Rebuild();
                });
            }

            private void ShowDurationOptions(UIElement target)
            {
                // Without a model there is no range, so the chip does nothing.
                if (_model == null) { return; }
                // Uses the same fallback bounds as ApplyModelDefaults so the choices match the
                // clamped value.
                int min = _model.MinDuration > 0 ? _model.MinDuration : 5;
                int max = _model.MaxDuration > 0 ? _model.MaxDuration : 10;
                // A maximum below the minimum collapses the range to the single minimum value.
                if (max < min) { max = min; }
                List<string> opts = new List<string>();
                // Options step by 5 from the minimum. Example: min 5, max 15 gives 5, 10, 15; min
                // 4, max 12 gives 4 and 9, and 12 is not offered.
                for (int d = min; d <= max; d += 5) { opts.Add(d.ToString() + " 秒"); }
                if (opts.Count == 0) { opts.Add(max.ToString() + " 秒"); }
                // The current value is written in the same "N 秒" form as the options so string
                // comparison can mark it.
                ShowOptions(target, "视频时长", opts.ToArray(), _duration + " 秒", delegate(string v)
                {
                    // The unit suffix is removed before parsing; the value is stored only if it
                    // parses and lies inside the captured range.
                    string num = v.Replace(" 秒", "").Trim();
                    int d;
                    if (int.TryParse(num, out d) && d >= min && d <= max) { _duration = d; }
                    Rebuild();
                });
            }

            // 一级弹窗：选项列表
            private void ShowOptions(UIElement target, string title, string[] options, string current, Action<string> onPick)
            {
                // Null or empty lists open nothing, so a model with no ratios or sizes leaves its
                // chip inert.
                if (options == null || options.Length == 0) { return; }
                // A new popup is created on each click and never stored; StaysOpen false closes it
                // when the user clicks elsewhere.
                Popup pop = new Popup();
                pop.StaysOpen = false;
                pop.AllowsTransparency = true;
                // Opens just below the chip, 4 pixels down.
                pop.Placement = PlacementMode.Bottom;
                pop.PlacementTarget = target;
                pop.PopupAnimation = PopupAnimation.Fade;
                pop.HorizontalOffset = 0;
                pop.VerticalOffset = 4;

                Border panel = new Border();
                panel.Background = Brushes.White;
                panel.BorderBrush = Ui.Brush("#DFE2DA");
                panel.BorderThickness = new Thickness(1);
                panel.CornerRadius = new CornerRadius(12);
                panel.Padding = new Thickness(7);
                // Soft shadow beneath the floating panel.
                panel.Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 3, Direction = 270, Opacity = 0.14, Color = Ui.ColorOf("#1D201C") };
                StackPanel col = new StackPanel();
                // Minimum width keeps short lists such as counts from producing a narrow panel.
                col.MinWidth = 128;
                // An empty title skips the heading line.
                if (!string.IsNullOrEmpty(title))
                {
                    TextBlock tt = Ui.Text(title, "Text.Label");
                    tt.Margin = new Thickness(9, 5, 9, 6);
                    tt.FontSize = 10.5;
                    col.Children.Add(tt);
                }
                for (int i = 0; i < options.Length; i++)
                {
                    // Copied to a local per iteration so each click handler captures its own
                    // option string.
                    string option = options[i];
                    Button o = new Button();
                    o.Style = Res("Btn.Ghost");
                    o.Height = 30;
                    o.HorizontalAlignment = HorizontalAlignment.Stretch;
                    o.HorizontalContentAlignment = HorizontalAlignment.Left;
                    o.Padding = new Thickness(10, 0, 10, 0);
                    o.FontSize = 12.5;
                    // The current value is found by exact string match and gets a check mark,
                    // accent colour and tinted background.
                    o.Content = option + (option == current ? "   ✓" : "");
                    o.Foreground = option == current ? Ui.Brush("#5F8070") : Ui.Brush("#2A2E27");
                    if (option == current) { o.Background = Ui.Brush("#F2F7F3"); }
                    // The popup is closed before the callback runs, because callbacks here usually
                    // call Rebuild, which removes the chip the popup is anchored to.
                    o.Click += delegate(object s, RoutedEventArgs e) { pop.IsOpen = false; if (onPick != null) { onPick(option); } };
                    col.Children.Add(o);
                }
                panel.Child = col;
                pop.Child = panel;
                pop.IsOpen = true;
            }

            // ---------- 参考图 ----------
            private void PickRefs()
            {
                // The limit is read once when the dialog opens and used for every check inside it.
                int max = RefLimit();
                // The dialog edits a copy, so closing it without pressing the use button leaves
                // _refs unchanged.
                List<Asset> chosen = new List<Asset>(_refs);
                StackPanel host = new StackPanel();
                // Declared as null first so the delegate can call itself from the handlers it
                // creates.
                Action rebuild = null;
                rebuild = delegate()
                {
                    // Clears the dialog body and rebuilds the tip, the upload row and the asset
                    // grid from the working copy.
                    host.Children.Clear();
                    TextBlock tip = Ui.Text("从资产库选择参考图，最多 " + max + " 张。图片会作为生成时的画面与风格参考。", "Text.Caption");
                    tip.Margin = new Thickness(0, 0, 0, 12);
                    tip.TextWrapping = TextWrapping.Wrap;
                    host.Children.Add(tip);
                    StackPanel top = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
                    Button upBtn = Ui.Button("＋ 上传图片", "Btn.Secondary", null);
                    upBtn.Height = 30;
                    upBtn.FontSize = 12;
                    // Pressing upload shows a file dialog; cancelling it returns with nothing
                    // changed.
                    upBtn.Click += delegate(object s, RoutedEventArgs e)
                    {
                        Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                        dlg.Title = "上传参考图";
                        dlg.Filter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif|所有文件|*.*";
                        // ShowDialog returns a nullable bool, so only an explicit true continues.
                        if (dlg.ShowDialog() != true) { return; }
                        // The file is imported before the limit is checked.
                        Asset up = _ctx.Library.ImportAsset(dlg.FileName, "image");
                        // A null import result shows a toast and adds nothing.
                        if (up == null) { _ctx.Toast("导入失败，请重试"); return; }
                        // Adding to a full selection is refused with a toast that names the limit.
                        if (chosen.Count >= max) { _ctx.Toast("最多选择 " + max + " 张参考图"); return; }
                        chosen.Add(up);
                        rebuild();
                    };
                    top.Children.Add(upBtn);
                    // Shows the working count against the limit, for example "已选 3 / 4".
                    TextBlock count = Ui.Text("已选 " + chosen.Count + " / " + max, "Text.Caption");
                    count.Margin = new Thickness(12, 0, 0, 0);
                    count.VerticalAlignment = VerticalAlignment.Center;
                    top.Children.Add(count);
                    host.Children.Add(top);
                    // The asset list is queried on every render of the dialog, so a newly imported
                    // image shows up after the next render.
                    List<Asset> imgs = _ctx.Library.MyAssets("image", "", false, null, null);
                    // With no images the body shows a prompt to upload instead of an empty grid.
                    if (imgs.Count == 0)
                    {
                        host.Children.Add(Ui.Text("资产库还没有图片，先上传一张吧。", "Text.Caption"));
                    }
                    else
                    {
                        WrapPanel wp = new WrapPanel();
                        for (int i = 0; i < imgs.Count; i++)
                        {
                            // Each thumbnail gets the shared working list, the limit and the
                            // render delegate, so a click can toggle the selection and redraw the
                            // dialog.
                            wp.Children.Add(PickerThumb(imgs[i], chosen, max, rebuild));
                        }
                        ScrollViewer sv = new ScrollViewer();
                        sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                        sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                        // The grid scrolls inside a fixed maximum height so the dialog keeps its
                        // size.
                        sv.MaxHeight = 330;
                        sv.Content = wp;
                        host.Children.Add(sv);
                    }
                };
                // First render of the dialog body, before the action buttons are added.
                rebuild();
                WrapPanel actions = new WrapPanel() { Margin = new Thickness(0, 14, 0, 0) };
                // Commits the working copy into _refs, closes the dialog, then re-renders so the
                // chips and count label show the new references.
                Button useBtn = Ui.Button("使用这些参考图", "Btn.Primary", delegate(object s, RoutedEventArgs e)
                {
                    _refs.Clear();
                    _refs.AddRange(chosen);
                    _ctx.CloseDialog();
                    Rebuild();
                });
                useBtn.Margin = new Thickness(0, 0, 8, 0);
                actions.Children.Add(useBtn);
                // Clears only the working copy; _refs is untouched until the use button is
                // pressed.
                Button clr = Ui.Button("清空选择", "Btn.Secondary", delegate(object s, RoutedEventArgs e) { chosen.Clear(); rebuild(); });
                actions.Children.Add(clr);
                host.Children.Add(actions);
                // Shows the picker in a dialog of the given width and height.
                _ctx.ShowDialog("选择参考图", host, 760, 600);
            }

            // 参考图卡片：已选中角上显示 ✓
            private FrameworkElement PickerThumb(Asset a, List<Asset> chosen, int max, Action rebuild)
            {
                // Selection is found with Contains on the working list, so it uses the asset's
                // equality, not its id.
                bool sel = chosen.Contains(a);
                // Selected cards get a thicker accent border, 3 instead of 1 pixels.
                Border card = new Border { Width = 126, Height = 126, Margin = new Thickness(0, 0, 10, 10), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(sel ? 3 : 1), BorderBrush = Ui.Brush(sel ? "#7E9C8E" : "#E9E9E4"), Cursor = Cursors.Hand, ClipToBounds = true };
                Border body = new Border { Margin = new Thickness(2), CornerRadius = new CornerRadius(9) };
                // A null image source leaves the body empty over the card's border.
                ImageSource pic = Ui.Thumb(a.StoragePath, 300);
                if (pic != null)
                {
                    ImageBrush ib = new ImageBrush(pic);
                    ib.Stretch = Stretch.UniformToFill;
                    body.Background = ib;
                }
                card.Child = body;
                // Selected cards layer a check badge over the image using a grid.
                if (sel)
                {
                    Border ck = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = Ui.Brush("#5F8070"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8, 8, 0) };
                    TextBlock tk = new TextBlock();
                    tk.Text = Glyph.Check;
                    tk.FontFamily = new FontFamily("Segoe MDL2 Assets");
                    tk.FontSize = 10;
                    tk.Foreground = Brushes.White;
                    tk.HorizontalAlignment = HorizontalAlignment.Center;
                    tk.VerticalAlignment = VerticalAlignment.Center;
                    ck.Child = tk;
                    // Detaching body from the card first is needed because a WPF element can have
                    // only one parent; adding it to the grid while still the card's child would
                    // throw.
                    card.Child = null;
                    Grid g = new Grid();
                    g.Children.Add(body);
                    // The badge is wrapped in a transparent overlay on top of the image.
                    Border overlay = new Border { Child = ck, Background = Brushes.Transparent }; g.Children.Add(overlay);
                    card.Child = g;
                }
                // Tooltip shows the asset name, plus " · " and the model name when one is
                // recorded.
                card.ToolTip = a.Name + (string.IsNullOrEmpty(a.ModelName) ? "" : " · " + a.ModelName);
                // Toggles membership in the working list; adding beyond the limit shows a toast
                // and leaves the list unchanged. Each change re-renders the whole dialog body.
                card.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
                {
                    if (chosen.Contains(a)) { chosen.Remove(a); }
                    else
                    {
                        if (chosen.Count >= max) { _ctx.Toast("最多选择 " + max + " 张参考图"); return; }
                        chosen.Add(a);
                    }
                    rebuild();
                };
                return card;
            }

            // ---------- 应用推荐 ----------
            private FrameworkElement AppsGrid()
            {
                // Two columns; the four cards fill two rows in the order added.
                UniformGrid grid = new UniformGrid();
                grid.Columns = 2;
                grid.Margin = new Thickness(0, 0, 0, 4);
                Border reverse = AppCard(Glyph.Picture, "提示词反推", "上传参考图，自动反推出可直接使用的提示词", "#EAF1EC", "#5F8070", "reverse-image");
                // Inner margins of 7 on facing sides give a 14 pixel gap between neighbouring
                // cards and none at the outer edges.
                reverse.Margin = new Thickness(0, 0, 7, 7);
                Border aplus = AppCard(Glyph.Star, "亚马逊 A+", "商品卖点与 A+ 页面文案、配图一次生成", "#FFF4E8", "#C98A4B", "aplus");
                aplus.Margin = new Thickness(7, 0, 0, 7);
                Border batch = AppCard(Glyph.Image, "批量生图", "五个窗口并发生成，批量产出商品场景图", "#EDF3F6", "#5B7C8D", "parallel-images");
                batch.Margin = new Thickness(0, 7, 7, 0);
                Border expand = AppCard(Glyph.Zoom, "扩图", "补全画面并高清放大，适配更多尺寸", "#F3EFEA", "#7E6A5C", "expand");
                expand.Margin = new Thickness(7, 7, 0, 0);
                grid.Children.Add(reverse);
                grid.Children.Add(aplus);
                grid.Children.Add(batch);
                grid.Children.Add(expand);
                return grid;
            }

            /// <summary>
            /// toolKey is the value stored on the context before navigating to the tools page; tint
            /// and iconColor colour the icon tile.
            /// </summary>
            private Border AppCard(string glyph, string title, string desc, string tint, string iconColor, string toolKey)
            {
                Border card = new Border();
                card.Background = Brushes.White;
                card.BorderBrush = Ui.Brush("#E9E9E4");
                card.BorderThickness = new Thickness(1);
                card.CornerRadius = new CornerRadius(14);
                card.Padding = new Thickness(14, 11, 14, 11);
                card.Cursor = Cursors.Hand;
                Grid g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Small tinted tile holding the icon.
                Border icoBox = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(11), Background = Ui.Brush(tint) };
                TextBlock ico = Ui.Ico(glyph, 16, Ui.Brush(iconColor));
                ico.HorizontalAlignment = HorizontalAlignment.Center;
                icoBox.Child = ico;
                g.Children.Add(icoBox);
                StackPanel text = new StackPanel();
                text.Margin = new Thickness(12, 0, 6, 0);
                text.VerticalAlignment = VerticalAlignment.Center;
                TextBlock t1 = Ui.Text(title, "Text.Body");
                t1.FontSize = 13.5;
                t1.FontWeight = FontWeights.SemiBold;
                t1.Foreground = Ui.Brush("#1E211C");
                text.Children.Add(t1);
                // The description is kept to one line with an ellipsis.
                TextBlock d1 = Ui.Text(desc, "Text.Caption");
                d1.FontSize = 11;
                d1.Margin = new Thickness(0, 3, 0, 0);
                d1.TextTrimming = TextTrimming.CharacterEllipsis;
                text.Children.Add(d1);
                Grid.SetColumn(text, 1);
                g.Children.Add(text);
                TextBlock arrow = new TextBlock();
                // Trailing arrow in the auto-sized third column.
                arrow.Text = "\uE76C";
                arrow.FontFamily = new FontFamily("Segoe MDL2 Assets");
                arrow.FontSize = 11;
                arrow.Foreground = Ui.Brush("#B7BBB2");
                arrow.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(arrow, 2);
                g.Children.Add(arrow);
                card.Child = g;
                // Hover changes border and background; leaving restores both exact starting
                // values.
                card.MouseEnter += delegate(object s, MouseEventArgs e) { card.BorderBrush = Ui.Brush("#CFD4CB"); card.Background = Ui.Brush("#FDFDFB"); };
                card.MouseLeave += delegate(object s, MouseEventArgs e) { card.BorderBrush = Ui.Brush("#E9E9E4"); card.Background = Brushes.White; };
                // The key is stored before navigation so it is already in place when the "tools"
                // navigation runs.
                card.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { _ctx.PendingToolKey = toolKey; _ctx.Navigate("tools"); };
                return card;
            }

            // ---------- 模型系列 ----------
            private FrameworkElement ModelStrip()
            {
                // Every model whose Kind is "text" is dropped, so the strip holds image and video
                // models only.
                List<ModelDef> all = new List<ModelDef>();
                // Fetched again on every render with an empty argument.
                List<ModelDef> src = _ctx.Library.Models("");
                for (int i = 0; i < src.Count; i++) { if (src[i].Kind != "text") { all.Add(src[i]); } }
                // An empty result shows a text note instead of an empty scroller.
                if (all.Count == 0)
                {
                    return Ui.Text("暂无可用模型，请管理员在后台配置。", "Text.Caption");
                }
                StackPanel panel = new StackPanel() { Orientation = Orientation.Horizontal };
                for (int i = 0; i < all.Count; i++)
                {
                    panel.Children.Add(ModelCard(all[i]));
                }
                // The row scrolls sideways only; vertical scrolling is turned off.
                return new ScrollViewer() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(0, 0, 0, 4), Content = panel };
            }

            private Border ModelCard(ModelDef m)
            {
                // Selection is found by comparing ids, so the highlight follows _model even if it
                // is a different object with the same id.
                bool selected = _model != null && _model.Id == m.Id;
                Border card = new Border();
                card.Width = 212;
                card.MinHeight = 116;
                card.Margin = new Thickness(0, 0, 12, 10);
                card.Padding = new Thickness(14, 12, 14, 12);
                card.CornerRadius = new CornerRadius(14);
                // The selected card gets a tinted background and a 2 pixel accent border.
                card.Background = selected ? Ui.Brush("#F2F7F3") : Brushes.White;
                card.BorderBrush = Ui.Brush(selected ? "#7E9C8E" : "#E9E9E4");
                card.BorderThickness = new Thickness(selected ? 2 : 1);
                card.Cursor = Cursors.Hand;
                StackPanel col = new StackPanel();
                Grid head = new Grid();
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The pill reads video or image from the model's Kind, with matching colours.
                Border tag = Components.Pill(m.Kind == "video" ? "视频" : "图片", m.Kind == "video" ? "#EDF3F6" : "#EAF1EC", m.Kind == "video" ? "#5B7C8D" : "#5F8070", "");
                head.Children.Add(tag);
                // Shows the series when set, otherwise the vendor.
                TextBlock ven = Ui.Text(string.IsNullOrEmpty(m.Series) ? m.Vendor : m.Series, "Text.Caption");
                ven.FontSize = 10.5;
                ven.Margin = new Thickness(7, 0, 0, 0);
                ven.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(ven, 1);
                head.Children.Add(ven);
                // Only the selected card shows the "已选用" mark in the right column.
                if (selected)
                {
                    TextBlock sel = Ui.Text("已选用", "Text.Caption");
                    sel.FontSize = 10.5;
                    sel.Foreground = Ui.Brush("#5F8070");
                    sel.HorizontalAlignment = HorizontalAlignment.Right;
                    sel.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(sel, 2);
                    head.Children.Add(sel);
                }
                col.Children.Add(head);
                TextBlock name = Ui.Text(m.Name, "Text.Body");
                name.FontSize = 14.5;
                name.FontWeight = FontWeights.SemiBold;
                name.Foreground = Ui.Brush("#1E211C");
                name.Margin = new Thickness(0, 8, 0, 0);
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                col.Children.Add(name);
                // Description wraps to at most 30 pixels of height and ends in an ellipsis.
                TextBlock desc = Ui.Text(m.Description, "Text.Caption");
                desc.FontSize = 10.5;
                desc.Margin = new Thickness(0, 4, 0, 0);
                desc.TextWrapping = TextWrapping.Wrap;
                desc.MaxHeight = 30;
                desc.TextTrimming = TextTrimming.CharacterEllipsis;
                col.Children.Add(desc);
                StackPanel box = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 7, 0, 0) };
                // The model's point price, followed by a unit label.
                TextBlock pts = Ui.Text(m.Points.ToString(), "Text.Body");
                pts.FontSize = 13;
                pts.FontWeight = FontWeights.SemiBold;
                pts.Foreground = Ui.Brush("#1D201C");
                box.Children.Add(pts);
                // The unit label says points per 5 seconds for video and per image otherwise; the
                // value shown is the model's Points field as is.
                TextBlock unit = Ui.Text(m.Kind == "video" ? " 积分 / 5 秒" : " 积分 / 张", "Text.Caption");
                unit.FontSize = 10;
                unit.VerticalAlignment = VerticalAlignment.Center;
                box.Children.Add(unit);
                col.Children.Add(box);
                card.Child = col;
                // Hover changes the border only on unselected cards, so the selected card keeps
                // its accent border.
                card.MouseEnter += delegate(object s, MouseEventArgs e) { if (!selected) { card.BorderBrush = Ui.Brush("#CFD4CB"); } };
                card.MouseLeave += delegate(object s, MouseEventArgs e) { if (!selected) { card.BorderBrush = Ui.Brush("#E9E9E4"); } };
                card.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
                {
                    // Picking a card may switch the kind through ApplyModelDefaults; the toast is
                    // raised after the re-render.
                    if (m == null) { return; }
                    // Replaces the current model with the card's model.
                    _model = m;
                    ApplyModelDefaults();
                    Rebuild();
                    _ctx.Toast("已选用 " + m.Name);
                };
                return card;
            }

            // ---------- 最近项目 ----------
            /// <summary>
            /// 最近项目：展示缩略图卡片，末尾附一张「全部项目」卡片。
            /// </summary>
            private FrameworkElement RecentProjects()
            {
                // Projects come in the order the library returns them; only the first seven are
                // shown.
                List<Project> all = _ctx.Library.MyProjects();
                // With no projects, an empty-state card offers a button that opens the studio with
                // three empty arguments.
                if (all.Count == 0)
                {
                    // Tinted, bordered box for the empty state.
                    Border empty = new Border { Background = Ui.Brush("#FBFBF8"), BorderBrush = Ui.Brush("#E4E7DF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(18) };
                    Grid g = new Grid();
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    StackPanel text = new StackPanel();
                    text.Children.Add(Ui.Text("还没有项目", "Text.H2"));
                    TextBlock sub = Ui.Text("写下第一句提示词，系统会自动为你创建项目。", "Text.Caption");
                    sub.Margin = new Thickness(0, 5, 0, 0);
                    text.Children.Add(sub);
                    g.Children.Add(text);
                    // Empty strings are passed for all three studio arguments.
                    Button create = Ui.Button("去创作", "Btn.Primary", delegate(object s, RoutedEventArgs e) { _ctx.OpenStudio("", "", ""); });
                    create.HorizontalAlignment = HorizontalAlignment.Right;
                    create.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(create, 1);
                    g.Children.Add(create);
                    empty.Child = g;
                    return empty;
                }

                // Cards sit on one horizontal row inside a sideways scroller.
                StackPanel row = new StackPanel() { Orientation = Orientation.Horizontal };
                // Caps the row at seven cards. Example: ten projects show the first seven, then
                // the "全部项目" card.
                int show = all.Count > 7 ? 7 : all.Count;
                for (int i = 0; i < show; i++)
                {
                    row.Children.Add(ProjectCard(all[i]));
                }
                // “全部项目”卡片
                Border more = new Border();
                // Narrower than a project card and centred, with no cover image.
                more.Width = 108;
                more.Margin = new Thickness(0, 0, 12, 10);
                more.CornerRadius = new CornerRadius(14);
                more.Background = Ui.Brush("#F7F7F4");
                more.BorderBrush = Ui.Brush("#E4E7DF");
                more.BorderThickness = new Thickness(1);
                more.Cursor = Cursors.Hand;
                StackPanel moreBody = new StackPanel();
                moreBody.HorizontalAlignment = HorizontalAlignment.Center;
                moreBody.VerticalAlignment = VerticalAlignment.Center;
                TextBlock moreGlyph = Ui.Ico(Glyph.Forward, 16, Ui.Brush("#8A9086"));
                moreGlyph.HorizontalAlignment = HorizontalAlignment.Center;
                moreBody.Children.Add(moreGlyph);
                TextBlock moreText = Ui.Text("全部项目", "Text.Caption");
                moreText.HorizontalAlignment = HorizontalAlignment.Center;
                moreText.Margin = new Thickness(0, 6, 0, 0);
                moreBody.Children.Add(moreText);
                more.Child = moreBody;
                // Navigates to the projects page.
                more.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { _ctx.Navigate("projects"); };
                row.Children.Add(more);
                return new ScrollViewer() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = row };
            }

            /// <summary>
            /// A cover area of fixed height on top and a name and update-time block underneath.
            /// </summary>
            private Border ProjectCard(Project p)
            {
                Border card = new Border();
                card.Width = 208;
                card.Margin = new Thickness(0, 0, 12, 10);
                card.Background = Brushes.White;
                card.BorderBrush = Ui.Brush("#E9E9E4");
                card.BorderThickness = new Thickness(1);
                card.CornerRadius = new CornerRadius(14);
                card.Cursor = Cursors.Hand;
                card.ClipToBounds = false;
                Grid grid = new Grid();
                // The first row is fixed at 112 so every card's cover lines up whatever its image
                // size.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(112) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Border cover = new Border();
                // Only the top corners are rounded, with a radius one less than the card's 14 so
                // the cover sits inside the border.
                cover.Height = 112;
                cover.CornerRadius = new CornerRadius(13, 13, 0, 0);
                // A null brush means no image could be loaded from the cover path; a gradient and
                // a folder icon are used instead.
                Brush coverBrush = CoverBrush(p.CoverPath);
                if (coverBrush != null)
                {
                    cover.Background = coverBrush;
                }
                else
                {
                    cover.Background = Ui.Gradient("#E6E9E2", "#F4F2EC", 45);
                    TextBlock ico = Ui.Ico(Glyph.Folder, 24, Ui.Brush("#A8AEA4"));
                    ico.HorizontalAlignment = HorizontalAlignment.Center;
                    ico.VerticalAlignment = VerticalAlignment.Center;
                    cover.Child = ico;
                }
                grid.Children.Add(cover);
                StackPanel info = new StackPanel();
                info.Margin = new Thickness(12, 9, 12, 11);
                TextBlock nm = Ui.Text(p.Name, "Text.Body");
                nm.FontSize = 12.5;
                nm.FontWeight = FontWeights.SemiBold;
                nm.Foreground = Ui.Brush("#1E211C");
                nm.TextTrimming = TextTrimming.CharacterEllipsis;
                info.Children.Add(nm);
                // The update time is turned into text by Fmt.Ago and prefixed with "更新于".
                string when = "更新于 " + Fmt.Ago(p.UpdatedAt);
                TextBlock tg = Ui.Text(when, "Text.Caption");
                tg.FontSize = 10;
                tg.Margin = new Thickness(0, 4, 0, 0);
                info.Children.Add(tg);
                Grid.SetRow(info, 1);
                grid.Children.Add(info);
                card.Child = grid;
                card.MouseEnter += delegate(object s, MouseEventArgs e) { card.BorderBrush = Ui.Brush("#CFD4CB"); };
                card.MouseLeave += delegate(object s, MouseEventArgs e) { card.BorderBrush = Ui.Brush("#E9E9E4"); };
                // Opens the studio for this project's id, with the other two arguments empty.
                card.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { _ctx.OpenStudio(p.Id, "", ""); };
                return card;
            }

            /// <summary>
            /// Returns null whenever Ui.Thumb gives no image, which ProjectCard takes as the sign
            /// to draw the placeholder.
            /// </summary>
            private static Brush CoverBrush(string path)
            {
                ImageSource img = Ui.Thumb(path, 520);
                if (img == null) { return null; }
                return new ImageBrush(img) { Stretch = Stretch.UniformToFill };
            }

            // ---------- 提示词模板 ----------
            private void ShowTemplates()
            {
                // Keeps only templates whose Kind equals the current kind, so the image tab lists
                // image templates only.
                List<PromptTemplate> list = new List<PromptTemplate>();
                List<PromptTemplate> all = _ctx.Templates.Mine();
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i].Kind == _kind) { list.Add(all[i]); }
                }
                StackPanel panel = new StackPanel();
                TextBlock tip = Ui.Text(_kind == "video" ? "视频提示词模板" : "图片提示词模板", "Text.Caption");
                tip.Margin = new Thickness(0, 0, 0, 10);
                panel.Children.Add(tip);
                // An empty filtered list shows a hint, and the loop below adds nothing.
                if (list.Count == 0)
                {
                    panel.Children.Add(Ui.Text("暂无模板，可在个人中心创建自己的提示词模板。", "Text.Caption"));
                }
                for (int i = 0; i < list.Count; i++)
                {
                    // Copied to a local so each row's click handler captures its own template.
                    PromptTemplate p = list[i];
                    Border row = new Border();
                    row.Background = Brushes.White;
                    row.BorderBrush = Ui.Brush("#E9E9E4");
                    row.BorderThickness = new Thickness(1);
                    row.CornerRadius = new CornerRadius(12);
                    row.Padding = new Thickness(14, 11, 14, 11);
                    row.Margin = new Thickness(0, 0, 0, 8);
                    row.Cursor = Cursors.Hand;
                    StackPanel body = new StackPanel();
                    TextBlock t1 = Ui.Text(p.Name, "Text.Body");
                    t1.FontSize = 13;
                    t1.FontWeight = FontWeights.SemiBold;
                    body.Children.Add(t1);
                    // The template text is shown clipped to about two lines, ending in an
                    // ellipsis.
                    TextBlock t2 = Ui.Text(p.Prompt, "Text.Caption");
                    t2.FontSize = 11.5;
                    t2.Margin = new Thickness(0, 5, 0, 0);
                    t2.TextWrapping = TextWrapping.Wrap;
                    t2.MaxHeight = 36;
                    t2.TextTrimming = TextTrimming.CharacterEllipsis;
                    body.Children.Add(t2);
                    row.Child = body;
                    // Hover only darkens the border; leaving restores it.
                    row.MouseEnter += delegate(object s, MouseEventArgs e) { row.BorderBrush = Ui.Brush("#BFC8BC"); };
                    row.MouseLeave += delegate(object s, MouseEventArgs e) { row.BorderBrush = Ui.Brush("#E9E9E4"); };
                    row.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
                    {
                        // Replaces the whole prompt with the template text, closes the dialog and
                        // re-renders so the recreated TextBox shows it.
                        _prompt = p.Prompt;
                        _ctx.CloseDialog();
                        Rebuild();
                    };
                    panel.Children.Add(row);
                }
                ScrollViewer sv = new ScrollViewer();
                sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                sv.MaxHeight = 400;
                sv.Content = panel;
                // The list scrolls inside a 400 pixel maximum within the dialog.
                _ctx.ShowDialog("提示词模板", sv, 660, 540);
            }

            // ---------- 生成入口 ----------
            private void Send()
            {
                // Checks run in order: login, model, prompt length, then balance. The first
                // failure shows a message and stops, so no studio opens.
                if (!_ctx.Auth.IsLoggedIn)
                {
                    _ctx.Alert("请先登录", "登录后即可开始创作。");
                    return;
                }
                if (_model == null) { _ctx.Toast("请先选择生成模型"); return; }
                // A null prompt counts as empty; trimming means spaces alone do not count.
                string p = (_prompt == null) ? "" : _prompt.Trim();
                // At least three characters after trimming. Example: "  ab  " trims to "ab",
                // length 2, and is rejected.
                if (p.Length < 3) { _ctx.Toast("请描述你想生成的画面（至少 3 个字）"); return; }
                // Quoted again from the current fields instead of reading the label, so the check
                // uses the same inputs as the display.
                int cost = _ctx.Billing.Quote(_model, _size, _count, _duration);
                // Balance comes from Billing.TotalPoints for the current user.
                int balance = _ctx.Billing.TotalPoints(_ctx.CurrentUser);
                // A balance equal to the cost is enough; only a smaller one opens the dialog.
                if (balance < cost)
                {
                    ShowInsufficient(cost, balance);
                    return;
                }
                // References are passed as ids; null entries are skipped.
                List<string> refs = new List<string>();
                for (int i = 0; i < _refs.Count; i++)
                {
                    if (_refs[i] != null) { refs.Add(_refs[i].Id); }
                }
                // Ids are joined with commas, for example "a1,b2", or an empty string when there
                // are none. Video always sends a count of 1 and its duration; images send their
                // count and a duration of 0. The first and third arguments are empty.
                _ctx.OpenStudioWith("", p, "", _model.Id, _ratio, _size, _kind == "video" ? 1 : _count, _kind == "video" ? _duration : 0, string.Join(",", refs.ToArray()));
            }

            /// <summary>
            /// Shows the required and available points and offers two ways out; nothing is charged
            /// here.
            /// </summary>
            private void ShowInsufficient(int cost, int balance)
            {
                StackPanel panel = new StackPanel();
                TextBlock t = Ui.Text("积分不足", "Text.H1");
                panel.Children.Add(t);
                // Both numbers are put straight into the message, for example a cost of 30 against
                // a balance of 12.
                TextBlock msg = Ui.Text("本次生成需要 " + cost + " 积分，当前账户可用 " + balance + " 积分。充值后再继续创作吧。", "Text.Body");
                msg.TextWrapping = TextWrapping.Wrap;
                msg.Margin = new Thickness(0, 10, 0, 0);
                panel.Children.Add(msg);
                WrapPanel actions = new WrapPanel() { Margin = new Thickness(0, 20, 0, 0) };
                // Closes the dialog before navigating so it does not remain over the recharge
                // page.
                Button go = Ui.Button("去充值", "Btn.Primary", delegate(object s, RoutedEventArgs e) { _ctx.CloseDialog(); _ctx.Navigate("recharge"); });
                go.Margin = new Thickness(0, 0, 8, 0);
                actions.Children.Add(go);
                // Only closes the dialog; the form state is left as it was.
                Button later = Ui.Button("再想想", "Btn.Secondary", delegate(object s, RoutedEventArgs e) { _ctx.CloseDialog(); });
                actions.Children.Add(later);
                panel.Children.Add(actions);
                // A small fixed-size dialog that holds the message and the two buttons.
                _ctx.ShowDialog("积分不足", panel, 460, 240);
            }
        }
    }
}
