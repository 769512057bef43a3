/*
 * Builds the WPF "projects" page: a header toolbar, a strip of four summary counts and a wrapping
 * grid of project cards for the current user. Build creates the layout once and keeps the host
 * controls in fields. RenderStats and RenderGrid refill those hosts from _ctx.Library.MyProjects()
 * each time they run, so rename and delete only need to call RenderAll again. Card width follows
 * the scroll viewer's width, and a meaningful width change rebuilds the grid. Buttons and cards
 * lead either to Studio through _ctx.OpenStudio, or to the canvas page by setting
 * _ctx.PendingProjectId and navigating to "canvas". Dialogs open through _ctx.ShowDialog and close
 * through _ctx.CloseDialog.
 */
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
    /// “项目”页：以卡片网格展示当前用户的项目及摘要指标
    /// </summary>
    internal sealed class ProjectsPageView
    {
        /// <summary>
        /// Shared context that every other member uses for the project library, raw asset data, the
        /// current user, navigation, toasts, confirmations and dialogs.
        /// </summary>
        private readonly AppCtx _ctx;
        /// <summary>
        /// These stay null until Build runs, and RenderStats and RenderGrid return early while
        /// their host is null, so rendering before Build does nothing.
        /// </summary>
        private Border _root;
        private ContentControl _statsHost;
        private ContentControl _gridHost;
        private TextBlock _countText;
        // 卡片宽度，随可视区宽度自适应
        private double _cardWidth = 266;

        public ProjectsPageView(AppCtx ctx)
        {
            _ctx = ctx;
        }


        /// <summary>
        /// Must run before any rendering has an effect. Each call builds a new visual tree and
        /// replaces the stored host fields, so later renders write into the newest tree only.
        /// </summary>
        public FrameworkElement Build()
        {
            _root = new Border { Background = Ui.Brush("#F6F6F3"), DataContext = this };

            // Three rows: the header in row 0 (by default, since it gets no row), the stats host
            // in row 1, and the card area taking the remaining height.
            Grid body = new Grid { Margin = new Thickness(26, 20, 26, 0) };
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // 工具栏：「打开画布」+「新建项目」
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal };

            // The canvas button opens the first canvas-type project, or starts project creation
            // when there are none.
            Button canvasBtn = MakeButton(Glyph.Picture, "打开画布", "Btn.Secondary", (s, e) => OpenLatestCanvas());
            canvasBtn.Margin = new Thickness(0, 0, 10, 0);
            actions.Children.Add(canvasBtn);

            actions.Children.Add(MakeButton(Glyph.Add, "新建项目", "Btn.Primary", (s, e) => ShowCreateDialog()));
            // The header text explains that projects archive generated work and can be reopened in
            // Studio or the canvas.
            body.Children.Add(Components.Header("我的项目", "项目会自动归档生成的作品，可继续进 Studio 创作，也可以进入画布自由编排素材", actions));

            // 摘要指标卡
            _statsHost = new ContentControl { Margin = new Thickness(0, 0, 0, 14) };
            // The stats host starts empty and gets its content from RenderStats, which RenderAll
            // calls at the end of Build.
            Grid.SetRow(_statsHost, 1);
            body.Children.Add(_statsHost);

            // 项目网格
            Grid main = new Grid();
            Grid.SetRow(main, 2);
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The bar has a star column for the sort caption on the left and an auto column for
            // the project count on the right.
            Grid bar = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock sortLbl = Ui.Text("按最近更新时间排序", "Text.Caption");
            sortLbl.VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(sortLbl);

            // Starts empty; RenderGrid writes the "共 N 个项目" text here on every grid render.
            _countText = Ui.Text("", "Text.Caption");
            _countText.VerticalAlignment = VerticalAlignment.Center;
            _countText.FontWeight = FontWeights.SemiBold;
            _countText.Foreground = Ui.Brush("#434840");
            Grid.SetColumn(_countText, 1);
            bar.Children.Add(_countText);

            main.Children.Add(bar);

            // 竖向滚动：内边距留出卡片阴影空间
            ScrollViewer sv = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 0, 20)
            };
            // The scroll viewer goes in row 1 of main; the sort and count bar stays in row 0
            // because it gets no row setting.
            Grid.SetRow(sv, 1);
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            _gridHost = new ContentControl();
            sv.Content = _gridHost;
            main.Children.Add(sv);

            body.Children.Add(main);

            // 可视区宽度变化时重算卡片宽度、重排
            sv.SizeChanged += delegate
            {
                // Works out a card width that fits four cards per row. The 72 matches four cards'
                // 18-pixel right margins. Example: ActualWidth 1200 gives w = 1182, (1182 − 72) /
                // 4 = 277.5, floored to 277, which is inside the clamp. Width 700 gives (682 − 72)
                // / 4 = 152.5, which the clamp raises to 200.
                double w = sv.ActualWidth - 18;
                if (w <= 0) return;
                double cw = Math.Floor((w - 72) / 4);
                if (cw < 200) cw = 200;
                if (cw > 320) cw = 320;
                // Rerenders only when the width moves by more than one pixel, so small size
                // jitters don't rebuild the card grid. A first layout that lands on the default
                // 266 also skips the rebuild.
                if (Math.Abs(cw - _cardWidth) > 1)
                {
                    _cardWidth = cw;
                    RenderGrid();
                }
            };

            _root.Child = body;

            // The first render uses the default card width of 266. The SizeChanged handler
            // corrects it once the scroll viewer is measured.
            RenderAll();
            return _root;
        }

        // ===== 渲染 =====

        private void RenderStats()
        {
            if (_statsHost == null) return;

            // Only the exact type "canvas" counts as a canvas project; any other type, including
            // null, counts as a creative project.
            List<Project> projects = _ctx.Library.MyProjects();
            int creative = 0, canvasN = 0;
            for (int i = 0; i < projects.Count; i++)
                if (projects[i].Type == "canvas") canvasN++; else creative++;

            // The linked-asset count reads _ctx.Data.Assets directly, matching on the current
            // user's email and counting only assets whose ProjectId is non-empty. The count stays
            // 0 when no user is signed in.
            int linked = 0;
            User u = _ctx.CurrentUser;
            if (u != null)
                for (int i = 0; i < _ctx.Data.Assets.Count; i++)
                    if (_ctx.Data.Assets[i].UserEmail == u.Email && !string.IsNullOrEmpty(_ctx.Data.Assets[i].ProjectId)) linked++;

            // Four fixed columns, one for each metric below, so every metric cell gets an equal
            // width.
            System.Windows.Controls.Primitives.UniformGrid sg = new System.Windows.Controls.Primitives.UniformGrid();
            sg.Columns = 4;
            sg.Children.Add(Metric("项目总数", Fmt.Num(projects.Count)));
            sg.Children.Add(Metric("创作项目", Fmt.Num(creative)));
            sg.Children.Add(Metric("画布项目", Fmt.Num(canvasN)));
            sg.Children.Add(Metric("关联资产", Fmt.Num(linked)));

            Border wrap = new Border
            {
                Background = Brushes.White,
                BorderBrush = Ui.Brush("#E9E9E4"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(6, 0, 6, 0),
                Child = sg
            };
            _statsHost.Content = wrap;
        }

        /// <summary>
        /// Builds one metric cell: a larger value followed by a smaller caption label aligned to
        /// its bottom edge.
        /// </summary>
        private static FrameworkElement Metric(string label, string value)
        {
            StackPanel p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 10, 16, 11) };
            TextBlock v = Ui.Text(value, "Text.ValueSm");
            v.FontSize = 18;
            v.Foreground = Ui.Brush("#1E211C");
            p.Children.Add(v);

            TextBlock l = Ui.Text(label, "Text.Caption");
            l.FontSize = 11;
            l.VerticalAlignment = VerticalAlignment.Bottom;
            l.Margin = new Thickness(7, 0, 0, 3);
            p.Children.Add(l);
            return p;
        }

        private void RenderAll()
        {
            RenderStats();
            RenderGrid();
        }

        /// <summary>
        /// Rebuilds the whole card panel on each call rather than updating existing cards, so card
        /// width and data changes always show up.
        /// </summary>
        private void RenderGrid()
        {
            if (_gridHost == null) return;

            List<Project> projects = _ctx.Library.MyProjects();
            if (_countText != null) _countText.Text = "共 " + projects.Count + " 个项目";

            // With no projects, an empty-state panel replaces the grid. It has its own create
            // action, and no dashed "new project" tile is shown.
            if (projects.Count == 0)
            {
                _gridHost.Content = Components.Empty(Glyph.Folder, "还没有项目", "创建第一个项目，生成的作品会自动归档到项目中，方便随时继续创作。", "新建项目", delegate { ShowCreateDialog(); });
                return;
            }

            // The dashed "new project" tile always comes first, followed by the projects in the
            // order MyProjects returns them.
            WrapPanel grid = new WrapPanel { Orientation = Orientation.Horizontal };
            grid.Children.Add(NewProjectCard());

            for (int i = 0; i < projects.Count; i++) grid.Children.Add(ProjectCard(projects[i]));
            _gridHost.Content = grid;
        }

        /// <summary>
        /// Cover height is 56% of the card width, rounded. Example: 266 × 0.56 = 148.96, which
        /// rounds to 149.
        /// </summary>
        private double CoverHeight() { return Math.Round(_cardWidth * 0.56); }

        // “新建项目”虚线卡片
        private FrameworkElement NewProjectCard()
        {
            // Gets a fixed height of cover height plus 105, which is 254 at the default width. The
            // Transparent background makes the empty parts of the Grid hit-testable, so a click
            // anywhere on the tile registers.
            Grid card = new Grid
            {
                Width = _cardWidth,
                Height = CoverHeight() + 105,
                Margin = new Thickness(0, 0, 18, 18),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };

            // The dashed rounded rectangle fills the tile and draws its outline. The hover
            // handlers below recolor only its stroke.
            System.Windows.Shapes.Rectangle dash = new System.Windows.Shapes.Rectangle
            {
                Stroke = Ui.Brush("#D3D8CE"),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                RadiusX = 14,
                RadiusY = 14,
                Fill = Ui.Brush("#FAFAF7")
            };
            card.Children.Add(dash);

            StackPanel content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

            TextBlock plusIcon = Ui.Ico(Glyph.Add, 26, Ui.Brush("#A8AEA4"));
            plusIcon.HorizontalAlignment = HorizontalAlignment.Center;
            content.Children.Add(plusIcon);

            TextBlock nt = Ui.Text("新建项目", "Text.H2");
            nt.FontSize = 14;
            nt.HorizontalAlignment = HorizontalAlignment.Center;
            nt.Margin = new Thickness(0, 12, 0, 0);
            content.Children.Add(nt);

            TextBlock ns = Ui.Text("从一句提示词开始创作", "Text.Caption");
            ns.FontSize = 11;
            ns.HorizontalAlignment = HorizontalAlignment.Center;
            ns.Margin = new Thickness(0, 6, 0, 0);
            content.Children.Add(ns);

            card.Children.Add(content);

            // Releasing the left mouse button anywhere on the tile opens the create dialog.
            // Hovering switches the dash stroke to a green tint and back.
            card.MouseLeftButtonUp += delegate { ShowCreateDialog(); };
            card.MouseEnter += delegate { dash.Stroke = Ui.Brush("#9DB8A5"); };
            card.MouseLeave += delegate { dash.Stroke = Ui.Brush("#D3D8CE"); };
            return card;
        }

        // 项目卡片
        private FrameworkElement ProjectCard(Project p)
        {
            // Only the width is fixed. The height comes from the cover plus the info section.
            Border card = new Border
            {
                Width = _cardWidth,
                Margin = new Thickness(0, 0, 18, 18),
                Background = Brushes.White,
                BorderBrush = Ui.Brush("#E9E9E4"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Cursor = Cursors.Hand,
                ClipToBounds = true
            };

            Grid g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            double coverH = CoverHeight();
            // 封面区：有封面图用图，否则按类型用图标
            Border cover = new Border
            {
                Height = coverH,
                Background = Ui.Gradient("#E6E9E2", "#F4F2EC", 45),
                ClipToBounds = true
            };
            Grid.SetRow(cover, 0);

            // When Ui.Thumb returns no image for the cover path, the cover falls back to a type
            // icon: a picture for canvas projects, a folder otherwise.
            ImageSource coverImg = Ui.Thumb(p.CoverPath, 640);
            if (coverImg != null)
            {
                Image img = new Image { Source = coverImg, Stretch = Stretch.UniformToFill };
                cover.Child = img;
            }
            else
            {
                TextBlock ic = Ui.Ico(p.Type == "canvas" ? Glyph.Picture : Glyph.Folder, 34, Ui.Brush("#A8AEA4"));
                ic.HorizontalAlignment = HorizontalAlignment.Center;
                ic.VerticalAlignment = VerticalAlignment.Center;
                cover.Child = ic;
            }

            g.Children.Add(cover);

            // The asset count is fetched once per card, filtered by this project's Id, and reused
            // by both the corner badge and the subtitle.
            int cnt = _ctx.Library.MyAssets(null, null, false, "", p.Id).Count;
            // Both badges sit in row 0 with the cover, so they overlay it: the type badge in the
            // top-left corner, the asset count in the bottom-right.
            Border typeBadge = Components.Pill(PTypeText(p), PTypeBg(p), PTypeFg(p), "");
            typeBadge.HorizontalAlignment = HorizontalAlignment.Left;
            typeBadge.VerticalAlignment = VerticalAlignment.Top;
            typeBadge.Margin = new Thickness(10);
            Grid.SetRow(typeBadge, 0);
            g.Children.Add(typeBadge);

            Border cntBadge = Components.Pill(cnt + " 个资产", "#D9FFFFFF", "#434840", "#33FFFFFF");
            cntBadge.HorizontalAlignment = HorizontalAlignment.Right;
            cntBadge.VerticalAlignment = VerticalAlignment.Bottom;
            cntBadge.Margin = new Thickness(10);
            Grid.SetRow(cntBadge, 0);
            g.Children.Add(cntBadge);

            StackPanel info = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
            // Projects with an empty or null name show a default title. Long names are cut off
            // with an ellipsis.
            TextBlock name = Ui.Text(string.IsNullOrEmpty(p.Name) ? "未命名项目" : p.Name, "Text.H2");
            name.FontSize = 14;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            info.Children.Add(name);

            TextBlock sub = Ui.Text("更新于 " + Fmt.Ago(p.UpdatedAt) + " · " + cnt + " 个资产", "Text.Caption");
            sub.FontSize = 11.5;
            sub.Margin = new Thickness(0, 5, 0, 0);
            info.Children.Add(sub);

            Grid act = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            act.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            act.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The third column takes the leftover width, which pushes the right-aligned "more"
            // button to the card's right edge.
            act.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Button openBtn = Ui.Button("打开创作", "Btn.Primary", delegate { OpenProject(p); });
            openBtn.Height = 30;
            openBtn.FontSize = 12;
            openBtn.Padding = new Thickness(14, 0, 14, 0);
            act.Children.Add(openBtn);

            Button cvBtn = Ui.Button("画布", "Btn.Secondary", delegate { OpenCanvas(p); });
            cvBtn.Height = 30;
            cvBtn.FontSize = 12;
            cvBtn.Padding = new Thickness(12, 0, 12, 0);
            cvBtn.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(cvBtn, 1);
            act.Children.Add(cvBtn);

            Button moreBtn = Ui.Button(Glyph.More, "Btn.Icon", delegate { ShowProjectActions(p); });
            moreBtn.Width = 28;
            moreBtn.Height = 28;
            moreBtn.FontSize = 12;
            moreBtn.Foreground = Ui.Brush("#969A91");
            moreBtn.HorizontalAlignment = HorizontalAlignment.Right;
            moreBtn.VerticalAlignment = VerticalAlignment.Center;
            moreBtn.ToolTip = "重命名 / 删除";
            Grid.SetColumn(moreBtn, 2);
            act.Children.Add(moreBtn);

            info.Children.Add(act);

            Grid.SetRow(info, 1);
            g.Children.Add(info);

            card.Child = g;

            // Clicking the card body opens the project in Studio. WPF buttons handle their own
            // MouseLeftButtonUp, so clicks on the card's buttons run only the button's action.
            card.MouseLeftButtonUp += delegate { OpenProject(p); };
            card.MouseEnter += delegate { card.BorderBrush = Ui.Brush("#CFD4CB"); };
            card.MouseLeave += delegate { card.BorderBrush = Ui.Brush("#E9E9E4"); };
            return card;
        }

        // ===== 动作 =====

        private void OpenProject(Project p)
        {
            if (p == null) return;
            // Passes the project's Id, its stored Prompt and its FolderId to Studio.
            _ctx.OpenStudio(p.Id, p.Prompt, p.FolderId);
        }

        // 打开项目画布：先记下目标项目，再切到画布页
        private void OpenCanvas(Project p)
        {
            // Ignores a null project, so nothing is stored and no navigation happens.
            if (p == null) return;
            _ctx.PendingProjectId = p.Id;
            _ctx.Navigate("canvas");
        }

        private void OpenLatestCanvas()
        {
            List<Project> projects = _ctx.Library.MyProjects();
            // With no projects, shows a hint toast and opens the create dialog instead of
            // navigating.
            if (projects.Count == 0)
            {
                _ctx.Toast("还没有项目，先新建一个项目吧");
                ShowCreateDialog();
                return;
            }

            // Defaults to the first project and replaces it with the first canvas-type project
            // found. Example: [generate A, canvas B, canvas C] opens B; [generate A] opens A.
            Project target = projects[0];
            for (int i = 0; i < projects.Count; i++)
                if (projects[i].Type == "canvas") { target = projects[i]; break; }

            OpenCanvas(target);
        }

        private void ShowCreateDialog()
        {
            StackPanel form = new StackPanel();
            form.Children.Add(Ui.Text("项目名称", "Text.Label"));

            // The default name is selected once the box loads, so typing replaces it.
            TextBox nameBox = new TextBox { Style = (Style)Application.Current.FindResource("Input"), Height = 38, Text = "未命名项目" };
            form.Children.Add(nameBox);

            TextBlock typeLbl = Ui.Text("项目类型", "Text.Label");
            typeLbl.Margin = new Thickness(0, 16, 0, 6);
            form.Children.Add(typeLbl);

            // The closure holds the segment choice: 0 maps to type "generate" and 1 to "canvas",
            // both when creating and when choosing where to open the new project.
            int selected = 0;
            FrameworkElement seg = Components.Segmented(new[] { "创作项目", "画布项目" }, 0, delegate(int idx) { selected = idx; });
            form.Children.Add(seg);

            TextBlock hint = Ui.Text("创作项目用于 AI 生成与参考素材管理；画布项目用于自由编排项目资产。", "Text.Caption");
            hint.FontSize = 11;
            hint.Margin = new Thickness(0, 12, 0, 0);
            hint.TextWrapping = TextWrapping.Wrap;
            form.Children.Add(hint);

            Button okBtn = Ui.Button("创建并打开", "Btn.Primary", delegate
            {
                // A null name is treated as empty and the text is trimmed, so whitespace-only
                // input is rejected with a toast and the dialog stays open.
                string name = nameBox.Text == null ? "" : nameBox.Text.Trim();
                if (name.Length == 0) { _ctx.Toast("请输入项目名称"); return; }

                Project np = _ctx.Library.CreateProject(name, selected == 0 ? "generate" : "canvas");
                // A null result from CreateProject is reported to the user as not being logged in,
                // and the dialog stays open.
                if (np == null) { _ctx.Toast("创建失败，请先登录"); return; }

                // The dialog closes before the confirmation toast and navigation. This page's grid
                // is not rerendered here.
                _ctx.CloseDialog();
                _ctx.Toast("已创建项目「" + np.Name + "」");

                if (selected == 0) OpenProject(np); else OpenCanvas(np);
            });
            okBtn.Margin = new Thickness(0, 18, 0, 0);
            okBtn.HorizontalAlignment = HorizontalAlignment.Left;
            form.Children.Add(okBtn);

            nameBox.Loaded += delegate { nameBox.Focus(); nameBox.SelectAll(); };
            _ctx.ShowDialog("新建项目", form, 480, 330);
        }

        private void ShowRenameDialog(Project p)
        {
            StackPanel form = new StackPanel();
            form.Children.Add(Ui.Text("项目名称", "Text.Label"));

            // The box is prefilled with the current name, which is selected on load.
            TextBox nameBox = new TextBox { Style = (Style)Application.Current.FindResource("Input"), Height = 38, Text = p.Name };
            form.Children.Add(nameBox);

            TextBlock hint = Ui.Text("重命名后项目封面与资产不受影响。", "Text.Caption");
            hint.FontSize = 11;
            hint.Margin = new Thickness(0, 8, 0, 0);
            form.Children.Add(hint);

            Button okBtn = Ui.Button("保存", "Btn.Primary", delegate
            {
                string name = nameBox.Text == null ? "" : nameBox.Text.Trim();
                if (name.Length == 0) { _ctx.Toast("请输入项目名称"); return; }

                // After the rename, RenderAll rebuilds the stats and cards so the new name
                // appears.
                _ctx.Library.RenameProject(p, name);
                _ctx.CloseDialog();
                _ctx.Toast("已重命名");
                RenderAll();
            });
            okBtn.Margin = new Thickness(0, 18, 0, 0);
            okBtn.HorizontalAlignment = HorizontalAlignment.Left;
            form.Children.Add(okBtn);

            nameBox.Loaded += delegate { nameBox.Focus(); nameBox.SelectAll(); };
            _ctx.ShowDialog("重命名项目", form, 460, 240);
        }

        private void ShowDeleteDialog(Project p)
        {
            // Confirm blocks until the user answers. Declining returns without deleting anything.
            if (!_ctx.Confirm("删除项目", "删除项目不会删除已生成的资产（资产会保留在资产库），确定删除「" + p.Name + "」吗？")) return;

            // After deletion the toast shows and RenderAll refreshes the counts and removes the
            // card.
            _ctx.Library.DeleteProject(p);
            _ctx.Toast("已删除项目");
            RenderAll();
        }

        /// <summary>
        /// Shows an action sheet for one project. Each button closes this dialog before its action
        /// runs, since the rename action opens another dialog through ShowDialog.
        /// </summary>
        private void ShowProjectActions(Project p)
        {
            StackPanel form = new StackPanel();

            TextBlock name = Ui.Text(p.Name, "Text.H2");
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            form.Children.Add(name);

            // The asset count is looked up again here rather than passed in from the card.
            int cnt = _ctx.Library.MyAssets(null, null, false, "", p.Id).Count;
            TextBlock sub = Ui.Text(PTypeText(p) + " · " + cnt + " 个资产 · 更新于 " + Fmt.Ago(p.UpdatedAt), "Text.Caption");
            sub.Margin = new Thickness(0, 5, 0, 16);
            form.Children.Add(sub);

            form.Children.Add(FullButton(Glyph.Tool, "打开创作工作台", "Btn.Secondary", delegate { _ctx.CloseDialog(); OpenProject(p); }));
            form.Children.Add(FullButton(Glyph.Picture, "打开项目画布", "Btn.Secondary", delegate { _ctx.CloseDialog(); OpenCanvas(p); }));
            form.Children.Add(FullButton(Glyph.Edit, "重命名项目", "Btn.Secondary", delegate { _ctx.CloseDialog(); ShowRenameDialog(p); }));
            form.Children.Add(FullButton(Glyph.Delete, "删除项目", "Btn.Danger", delegate { _ctx.CloseDialog(); ShowDeleteDialog(p); }));

            _ctx.ShowDialog("项目操作", form, 440, 330);
        }

        // ===== 辅助 =====

        private static string PTypeText(Project p)
        {
            // A null project gives an empty label; otherwise the label depends only on whether
            // Type is "canvas".
            if (p == null) return "";
            return p.Type == "canvas" ? "画布项目" : "创作项目";
        }

        /// <summary>
        /// Badge background and text colors follow the same canvas-or-not split as PTypeText, and a
        /// null project gets the non-canvas colors.
        /// </summary>
        private static string PTypeBg(Project p) { return p != null && p.Type == "canvas" ? "#EAF1EC" : "#EDF1EC"; }
        private static string PTypeFg(Project p) { return p != null && p.Type == "canvas" ? "#5F8070" : "#434840"; }

        /// <summary>
        /// Builds the button content by hand: an optional icon glyph in Segoe MDL2 Assets, then the
        /// label. The Primary, Accent and DarkPill styles get white text and icons; every other
        /// style gets dark gray. An empty or null glyph leaves the icon out.
        /// </summary>
        private static Button MakeButton(string glyph, string text, string styleKey, RoutedEventHandler onClick)
        {
            Button btn = Ui.Button("", styleKey, onClick);

            StackPanel content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            Brush fg = (styleKey == "Btn.Primary" || styleKey == "Btn.Accent" || styleKey == "Btn.DarkPill")
                ? Brushes.White
                : Ui.Brush("#434840");

            if (!string.IsNullOrEmpty(glyph))
            {
                TextBlock icon = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 11.5, Foreground = fg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                content.Children.Add(icon);
            }

            TextBlock label = new TextBlock { Text = text, FontSize = 12.5, Foreground = fg, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(label);

            btn.Content = content;
            return btn;
        }

        /// <summary>
        /// Wraps MakeButton for the action sheet: a 36-pixel height, full dialog width, and an
        /// 8-pixel gap below each button.
        /// </summary>
        private Button FullButton(string glyph, string text, string styleKey, RoutedEventHandler onClick)
        {
            Button b = MakeButton(glyph, text, styleKey, onClick);
            b.Height = 36;
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.Margin = new Thickness(0, 0, 0, 8);
            return b;
        }
    }
}
