/*
 * Builds and drives a WPF asset library page: a header with actions, a row of library statistics,
 * a sidebar of kind, favourite and folder filters, and a searchable wrap grid of asset cards.
 * Build creates the layout once and keeps references to three host controls, and the Render
 * methods later swap those hosts' content wholesale rather than patching it. The filter state
 * lives in four fields: kind, favourites-only, folder id and search text. SetFilter and the search
 * box change that state and then re-render, and every edit made through the dialogs (import, move,
 * rename, favourite, delete, folder create/rename/delete) ends by calling RenderAll so counts,
 * sidebar and grid stay in step with the library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Shell;

namespace NorroZa.Pages
{
    /// <summary>素材资产库：图片/视频统一入库，支持搜索定位、建文件夹分类、文件夹快速预览。</summary>
    internal sealed class AssetsPageView
    {
        /// <summary>
        /// Shared app context; every library query, toast, confirm and dialog on this page goes
        /// through it.
        /// </summary>
        private readonly AppCtx _ctx;
        /// <summary>
        /// Kind filter passed to the library; "" is the value used for the all-assets row, and
        /// "image" or "video" for the typed rows.
        /// </summary>
        private string _kind = "";
        /// <summary>
        /// Favourites-only flag; SetFilter is the only place it is set, and it is passed to
        /// MyAssets alongside the other filters.
        /// </summary>
        private bool _onlyFav = false;
        /// <summary>
        /// Selected folder id, or "" when no folder is selected; a non-empty value also makes
        /// imports move into that folder.
        /// </summary>
        private string _folderId = "";
        /// <summary>
        /// Current search text, never null because the search callback maps null to "". Unlike the
        /// other filters, SetFilter leaves it unchanged.
        /// </summary>
        private string _search = "";

        /// <summary>
        /// Outer border returned by Build; the three hosts below are nested inside it.
        /// </summary>
        private Border _root;
        /// <summary>
        /// The sidebar, stats and grid hosts start null; each Render method returns early until
        /// Build has assigned its host.
        /// </summary>
        private ContentControl _sideHost;
        private ContentControl _gridHost;
        private ContentControl _statsHost;
        private TextBox _searchBox;
        private TextBlock _countText;
        private TextBlock _filterText;
        /// <summary>
        /// The asset being moved. ShowMoveDialog sets it and the MoveOption click handlers read it,
        /// because MoveOption does not receive the asset.
        /// </summary>
        private Asset _currentMoveAsset;
        /// <summary>
        /// Card width in pixels, starting at 223 until the first SizeChanged recomputes it;
        /// BuildCell makes each cell 14 wider than this.
        /// </summary>
        private double _cardWidth = 223;

        public AssetsPageView(AppCtx ctx) { _ctx = ctx; }

        /// <summary>
        /// Creates the page layout and then fills it with a first RenderAll. Call it once per
        /// instance, because it replaces the host fields it assigns.
        /// </summary>
        public FrameworkElement Build()
        {
            // Setting DataContext to this view lets bindings inside the page resolve against it.
            _root = new Border();
            _root.Background = Ui.Brush("#F6F6F3");
            _root.DataContext = this;

            // Three rows: header, stats strip, and a star-sized body that takes the remaining
            // height.
            Grid page = new Grid();
            page.Margin = new Thickness(26, 20, 26, 0);
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal };
            // Header button that opens the same create-folder prompt as the sidebar's + and bottom
            // buttons.
            Button folderBtn = MakeButton(Glyph.Folder, "新建文件夹", "Btn.Secondary",
                delegate(object s, RoutedEventArgs e) { ShowCreateFolder(); });
            folderBtn.Margin = new Thickness(0, 0, 10, 0);
            actions.Children.Add(folderBtn);
            actions.Children.Add(MakeButton(Glyph.Add, "导入素材", "Btn.Primary",
                delegate(object s, RoutedEventArgs e) { ImportAssets(); }));
            page.Children.Add(Components.Header("资产库", "统一管理生成的图片、视频与本地素材 · 支持文件夹整理与快速预览", actions));

            _statsHost = new ContentControl();
            _statsHost.Margin = new Thickness(0, 0, 0, 14);
            Grid.SetRow(_statsHost, 1);
            page.Children.Add(_statsHost);

            Grid body = new Grid();
            Grid.SetRow(body, 2);
            // The sidebar column is fixed at 208 pixels, and the right column takes the rest of
            // the width.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(208) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border sideCard = new Border
            {
                Background = Brushes.White,
                BorderBrush = Ui.Brush("#E9E9E4"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(10, 8, 10, 10),
                VerticalAlignment = VerticalAlignment.Top
            };
            _sideHost = new ContentControl();
            sideCard.Child = _sideHost;
            body.Children.Add(sideCard);

            Grid right = new Grid();
            right.Margin = new Thickness(16, 0, 0, 0);
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(right, 1);
            body.Children.Add(right);

            Grid toolbar = new Grid();
            toolbar.Margin = new Thickness(0, 0, 0, 12);
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The search field goes in column 0 because it sets no column; the filter title and
            // the count are right-aligned in columns 1 and 2.
            toolbar.Children.Add(BuildSearchField());

            _filterText = Ui.Text("", "Text.Caption");
            _filterText.VerticalAlignment = VerticalAlignment.Center;
            _filterText.HorizontalAlignment = HorizontalAlignment.Right;
            _filterText.Margin = new Thickness(0, 0, 12, 0);
            Grid.SetColumn(_filterText, 1);
            toolbar.Children.Add(_filterText);

            _countText = Ui.Text("", "Text.Caption");
            _countText.VerticalAlignment = VerticalAlignment.Center;
            _countText.FontWeight = FontWeights.SemiBold;
            _countText.Foreground = Ui.Brush("#434840");
            Grid.SetColumn(_countText, 2);
            toolbar.Children.Add(_countText);
            right.Children.Add(toolbar);

            ScrollViewer gridScroll = new ScrollViewer();
            gridScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // With horizontal scrolling disabled, the wrap panel is measured against the visible
            // width, so cards wrap instead of running off to the right.
            gridScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            gridScroll.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            gridScroll.VerticalContentAlignment = VerticalAlignment.Top;
            gridScroll.Margin = new Thickness(0, 0, 0, 20);
            _gridHost = new ContentControl();
            gridScroll.Content = _gridHost;
            Grid.SetRow(gridScroll, 1);
            right.Children.Add(gridScroll);

            page.Children.Add(body);
            _root.Child = page;

            // Recomputes card width so about four cards fit per row. For example, a 1000-pixel
            // area gives avail 982, then floor((982 - 56) / 4) = 231. A 600-pixel area gives 131,
            // which the clamp raises to 160.
            right.SizeChanged += delegate(object s, SizeChangedEventArgs e)
            {
                double avail = right.ActualWidth - 18;
                // A zero or negative width, as during the first layout passes, leaves the current
                // width untouched.
                if (avail <= 0) return;
                double w = Math.Floor((avail - 56) / 4);
                if (w < 160) w = 160;
                if (w > 260) w = 260;
                // The grid is rebuilt only when the width changes by more than one pixel, so small
                // resize jitter does not re-create every card.
                if (Math.Abs(w - _cardWidth) > 1) { _cardWidth = w; RenderGrid(); }
            };

            // The first render fills the stats, sidebar and grid from the library before the page
            // is returned.
            RenderAll();
            return _root;
        }

        // ----- 统计指标 -----
        private void RenderStats()
        {
            // Skipped while the host does not exist yet. Otherwise every call re-queries all six
            // numbers and replaces the whole strip.
            if (_statsHost == null) return;
            int total = _ctx.Library.AssetCount("");
            int imgs = _ctx.Library.AssetCount("image");
            int vids = _ctx.Library.AssetCount("video");
            // The favourite count is the size of a MyAssets result with the favourites flag set
            // and the other filters empty or null, so it loads a list just to count it.
            int favs = _ctx.Library.MyAssets(null, null, true, "", null).Count;
            int folders = _ctx.Library.MyFolders().Count;
            long bytes = _ctx.Library.StorageBytes();

            UniformGrid row = new UniformGrid();
            // Six equal columns, one per metric, in the order they are added below.
            row.Columns = 6;
            row.Children.Add(Metric("全部资产", Fmt.Num(total)));
            row.Children.Add(Metric("图片", Fmt.Num(imgs)));
            row.Children.Add(Metric("视频", Fmt.Num(vids)));
            row.Children.Add(Metric("收藏", Fmt.Num(favs)));
            row.Children.Add(Metric("占用空间", Ui.Bytes(bytes)));
            row.Children.Add(Metric("文件夹", Fmt.Num(folders)));

            Border card = new Border
            {
                Background = Brushes.White,
                BorderBrush = Ui.Brush("#E9E9E4"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(6, 0, 6, 0),
                Child = row
            };
            _statsHost.Content = card;
        }

        /// <summary>
        /// Shows one metric as a large number followed by a small caption. The caption is
        /// bottom-aligned with a 3-pixel lift so it sits near the number's baseline.
        /// </summary>
        private static FrameworkElement Metric(string label, string value)
        {
            StackPanel p = new StackPanel();
            p.Orientation = Orientation.Horizontal;
            p.Margin = new Thickness(16, 10, 16, 11);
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

        // ----- 侧边栏分类 + 文件夹导航 -----
        private void RenderSidebar()
        {
            // Rebuilds the whole sidebar from scratch on each call, so the active highlight and
            // the counts always come from the current filter fields.
            if (_sideHost == null) return;
            StackPanel stack = new StackPanel();

            TextBlock hint = Ui.Text("资产分类", "Text.Overline");
            hint.Margin = new Thickness(10, 6, 0, 7);
            stack.Children.Add(hint);
            // Each fixed row gets its count from the library and its highlight from IsActive.
            // Clicking a row resets all three filter fields through SetFilter.
            stack.Children.Add(NavRow(Glyph.Library, "全部资产", _ctx.Library.AssetCount(""), IsActive("", false, ""), delegate() { SetFilter("", false, ""); }));
            stack.Children.Add(NavRow(Glyph.Image, "图片", _ctx.Library.AssetCount("image"), IsActive("image", false, ""), delegate() { SetFilter("image", false, ""); }));
            stack.Children.Add(NavRow(Glyph.Video, "视频", _ctx.Library.AssetCount("video"), IsActive("video", false, ""), delegate() { SetFilter("video", false, ""); }));
            // The favourites row is active whenever _onlyFav is true, not by the exact three-field
            // match the other rows use.
            stack.Children.Add(NavRow(Glyph.Star, "收藏", _ctx.Library.MyAssets(null, null, true, "", null).Count, _onlyFav, delegate() { SetFilter("", true, ""); }));
            stack.Children.Add(Divider(10, 8, 10, 8));

            Grid folderHead = new Grid();
            folderHead.Margin = new Thickness(4, 0, 0, 4);
            TextBlock folderTitle = Ui.Text("文件夹", "Text.Overline");
            folderTitle.Margin = new Thickness(6, 2, 0, 2);
            folderHead.Children.Add(folderTitle);
            Button addFolder = Ui.Button(Glyph.Add, "Btn.Icon", delegate(object s, RoutedEventArgs e) { ShowCreateFolder(); });
            addFolder.Width = 26;
            addFolder.Height = 26;
            addFolder.FontSize = 12;
            addFolder.HorizontalAlignment = HorizontalAlignment.Right;
            addFolder.ToolTip = "新建文件夹";
            folderHead.Children.Add(addFolder);
            stack.Children.Add(folderHead);

            List<Folder> folders = _ctx.Library.MyFolders();
            // With no folders, a hint replaces the list. Otherwise the list scrolls once it is
            // taller than 260 pixels, so the new-folder button stays reachable.
            if (folders.Count == 0)
            {
                TextBlock empty = Ui.Text("还没有文件夹，点击 + 新建", "Text.Caption");
                empty.FontSize = 11;
                empty.Margin = new Thickness(10, 4, 8, 6);
                empty.TextWrapping = TextWrapping.Wrap;
                stack.Children.Add(empty);
            }
            else
            {
                StackPanel folderList = new StackPanel();
                // FolderRow runs one MyAssets query per folder to get its count, so rendering
                // costs grow with the number of folders.
                for (int i = 0; i < folders.Count; i++)
                {
                    Folder f = folders[i];
                    folderList.Children.Add(FolderRow(f));
                }
                ScrollViewer sv = new ScrollViewer();
                sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                sv.MaxHeight = 260;
                sv.Content = folderList;
                stack.Children.Add(sv);
            }

            stack.Children.Add(Divider(10, 8, 10, 8));
            Button newFolder = Ui.Button("新建文件夹", "Btn.Secondary", delegate(object s, RoutedEventArgs e) { ShowCreateFolder(); });
            newFolder.Height = 32;
            newFolder.HorizontalAlignment = HorizontalAlignment.Stretch;
            newFolder.Margin = new Thickness(4, 0, 4, 2);
            stack.Children.Add(newFolder);

            _sideHost.Content = stack;
        }

        /// <summary>
        /// True only when all three navigation fields match exactly, so a folder selection never
        /// highlights the all-assets row even though kind is "".
        /// </summary>
        private bool IsActive(string kind, bool fav, string folderId)
        {
            return _kind == kind && _onlyFav == fav && _folderId == folderId;
        }

        /// <summary>
        /// Builds one clickable sidebar row with an icon, a label and a count badge. Active rows
        /// get a tinted background, a darker icon and a semibold label.
        /// </summary>
        private FrameworkElement NavRow(string glyph, string text, int count, bool active, Action onClick)
        {
            Border row = new Border();
            row.Height = 36;
            row.CornerRadius = new CornerRadius(9);
            row.Padding = new Thickness(10, 0, 10, 0);
            row.Margin = new Thickness(0, 1, 0, 1);
            row.Background = active ? Ui.Brush("#EDF1EC") : Brushes.Transparent;
            row.Cursor = Cursors.Hand;

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock icon = Ui.Ico(glyph, 14, Ui.Brush(active ? "#141613" : "#747A71"));
            grid.Children.Add(icon);
            TextBlock label = Ui.Text(text, "Text.Body");
            label.FontSize = 12.5;
            label.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            label.Foreground = Ui.Brush(active ? "#141613" : "#434840");
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 1);
            grid.Children.Add(label);
            TextBlock badge = Ui.Text(count.ToString(), "Text.Caption");
            badge.FontSize = 11;
            badge.VerticalAlignment = VerticalAlignment.Center;
            badge.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);

            row.Child = grid;
            // The click action is optional, and a null onClick makes the row inert.
            row.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { if (onClick != null) onClick(); };
            // Hover handlers are attached only to inactive rows, because the leave handler resets
            // the background to transparent and would wipe the active tint.
            if (!active)
            {
                row.MouseEnter += delegate(object s, MouseEventArgs e) { row.Background = Ui.Brush("#F7F7F4"); };
                row.MouseLeave += delegate(object s, MouseEventArgs e) { row.Background = Brushes.Transparent; };
            }
            return row;
        }

        /// <summary>
        /// A folder row is like NavRow plus a "more" button that opens the rename/delete dialog.
        /// Being active depends only on _folderId matching this folder's id.
        /// </summary>
        private FrameworkElement FolderRow(Folder f)
        {
            bool active = (_folderId == f.Id);
            int count = _ctx.Library.MyAssets(null, f.Id, false, "", null).Count;
            Border row = new Border();
            row.Height = 34;
            row.CornerRadius = new CornerRadius(9);
            row.Padding = new Thickness(10, 0, 4, 0);
            row.Margin = new Thickness(0, 1, 0, 1);
            row.Background = active ? Ui.Brush("#EDF1EC") : Brushes.Transparent;
            row.Cursor = Cursors.Hand;

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock icon = Ui.Ico(Glyph.Folder, 13, Ui.Brush(active ? "#5F8070" : "#A8AEA4"));
            grid.Children.Add(icon);

            TextBlock name = Ui.Text(f.Name, "Text.Body");
            name.FontSize = 12;
            name.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            name.Foreground = Ui.Brush(active ? "#141613" : "#434840");
            name.VerticalAlignment = VerticalAlignment.Center;
            // Long folder names are trimmed with an ellipsis so the count and the more button keep
            // their place.
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);

            TextBlock cnt = Ui.Text(count.ToString(), "Text.Caption");
            cnt.FontSize = 10.5;
            cnt.VerticalAlignment = VerticalAlignment.Center;
            cnt.Margin = new Thickness(6, 0, 2, 0);
            Grid.SetColumn(cnt, 2);
            grid.Children.Add(cnt);

            Button more = Ui.Button(Glyph.More, "Btn.Icon", delegate(object s, RoutedEventArgs e)
            {
                ShowFolderActions(f);
            });
            more.Width = 26;
            more.Height = 26;
            more.FontSize = 11;
            more.Foreground = Ui.Brush("#969A91");
            more.ToolTip = "重命名 / 删除";
            Grid.SetColumn(more, 3);
            grid.Children.Add(more);

            row.Child = grid;
            row.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                // Selecting a folder clears the kind and favourites filters, so a folder view
                // always shows every kind in that folder.
                SetFilter("", false, f.Id);
            };
            if (!active)
            {
                row.MouseEnter += delegate(object s, MouseEventArgs e) { row.Background = Ui.Brush("#F7F7F4"); };
                row.MouseLeave += delegate(object s, MouseEventArgs e) { row.Background = Brushes.Transparent; };
            }
            return row;
        }

        /// <summary>
        /// The single entry point for sidebar navigation. It overwrites all three fields together
        /// and re-renders everything, keeping the highlight, the title and the grid consistent.
        /// </summary>
        private void SetFilter(string kind, bool fav, string folderId)
        {
            _kind = kind;
            _onlyFav = fav;
            _folderId = folderId;
            RenderAll();
        }

        /// <summary>
        /// Builds a fixed 300-pixel search box with an overlaid placeholder label.
        /// </summary>
        private FrameworkElement BuildSearchField()
        {
            Grid grid = new Grid();
            grid.Width = 300;

            // Typing updates _search and re-renders only the grid, since stats and sidebar counts
            // do not depend on the search text.
            _searchBox = Components.SearchBox("搜索资产名称或提示词",
                delegate(string text) { _search = (text == null ? "" : text); RenderGrid(); },
                300);
            grid.Children.Add(_searchBox);

            TextBlock hint = Ui.Text("搜索资产名称或提示词", "Text.Caption");
            hint.FontSize = 12.5;
            hint.Foreground = Ui.Brush("#A2A69D");
            hint.VerticalAlignment = VerticalAlignment.Center;
            hint.Margin = new Thickness(12, 0, 0, 0);
            // The placeholder ignores hit testing, so clicks on it reach the text box beneath.
            hint.IsHitTestVisible = false;
            hint.Visibility = string.IsNullOrEmpty(_searchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            // The placeholder shows only while the box is empty, and this handler re-checks that
            // on every text change.
            _searchBox.TextChanged += delegate(object s, TextChangedEventArgs e) { hint.Visibility = string.IsNullOrEmpty(_searchBox.Text) ? Visibility.Visible : Visibility.Collapsed; };
            grid.Children.Add(hint);
            return grid;
        }

        /// <summary>
        /// Applies all four filters in one library query; the fifth argument is always null here.
        /// </summary>
        private List<Asset> LoadAssets()
        {
            return _ctx.Library.MyAssets(_kind, _folderId, _onlyFav, _search, null);
        }

        // 根据当前导航状态生成列表标题
        private string FilterName()
        {
            // Checks in priority order: any search text, then a folder, then favourites, then
            // kind. For example, a search typed while inside a folder shows the search-results
            // title.
            if (!string.IsNullOrEmpty(_search)) return "搜索结果";
            if (!string.IsNullOrEmpty(_folderId))
            {
                List<Folder> folders = _ctx.Library.MyFolders();
                for (int i = 0; i < folders.Count; i++)
                    if (folders[i].Id == _folderId) return "文件夹 · " + folders[i].Name;
                return "文件夹";
            }
            if (_onlyFav) return "我的收藏";
            if (_kind == "image") return "图片资产";
            if (_kind == "video") return "视频资产";
            return "全部资产";
        }

        /// <summary>
        /// Reloads the filtered list, updates the title and count captions, then replaces the grid
        /// with either the empty state or a fresh wrap panel of cells.
        /// </summary>
        private void RenderGrid()
        {
            if (_gridHost == null) return;
            List<Asset> assets = LoadAssets();
            if (_filterText != null) _filterText.Text = FilterName();
            if (_countText != null) _countText.Text = "共 " + assets.Count + " 项";

            if (assets.Count == 0)
            {
                _gridHost.Content = BuildEmpty();
                return;
            }
            WrapPanel wrap = new WrapPanel();
            wrap.Orientation = Orientation.Horizontal;
            // Every call builds a new card for every asset; no cells are reused between renders.
            for (int i = 0; i < assets.Count; i++) wrap.Children.Add(BuildCell(assets[i]));
            _gridHost.Content = wrap;
        }

        /// <summary>
        /// Wraps the shared asset card in a cell that is 14 pixels wider, leaving room for spacing.
        /// A hover-only "more" button is laid over the card's top-right corner.
        /// </summary>
        private FrameworkElement BuildCell(Asset a)
        {
            Grid cell = new Grid();
            cell.Width = _cardWidth + 14;
            // The card's callback re-renders the whole page so stats and sidebar reflect changes
            // made from the card.
            FrameworkElement card = Components.AssetCard(_ctx, a, _cardWidth, delegate() { RenderAll(); });
            cell.Children.Add(card);

            Button more = Ui.Button(Glyph.More, "Btn.Icon", delegate(object s, RoutedEventArgs e) { ShowAssetActions(a); });
            more.Width = 28;
            more.Height = 28;
            more.FontSize = 12;
            // A mostly opaque white background (alpha E6) keeps the icon readable over the image.
            more.Background = Ui.Brush("#E6FFFFFF");
            more.Foreground = Ui.Brush("#434840");
            more.ToolTip = "更多操作（移动文件夹 / 收藏 / 删除）";
            more.HorizontalAlignment = HorizontalAlignment.Right;
            more.VerticalAlignment = VerticalAlignment.Top;
            more.Margin = new Thickness(0, 10, 24, 0);
            more.Visibility = Visibility.Collapsed;
            cell.Children.Add(more);

            cell.MouseEnter += delegate(object s, MouseEventArgs e) { more.Visibility = Visibility.Visible; };
            cell.MouseLeave += delegate(object s, MouseEventArgs e) { more.Visibility = Visibility.Collapsed; };
            // Right-clicking anywhere on the cell opens the same actions dialog. Marking the event
            // handled stops it from bubbling to parent elements.
            cell.MouseRightButtonUp += delegate(object s, MouseButtonEventArgs e) { ShowAssetActions(a); e.Handled = true; };
            return cell;
        }

        /// <summary>
        /// Chooses the empty-state message in the same priority as FilterName. Here the search case
        /// requires non-whitespace text, so a whitespace-only search falls through to the folder,
        /// favourite or kind message.
        /// </summary>
        private FrameworkElement BuildEmpty()
        {
            if (!string.IsNullOrEmpty(_search) && _search.Trim().Length > 0)
            {
                return Components.Empty(Glyph.Search, "没有找到匹配的资产",
                    "试试更换关键词，或清空搜索条件查看全部作品",
                    "清空搜索", delegate() { _search = ""; if (_searchBox != null) _searchBox.Text = ""; RenderAll(); });
            }
            if (!string.IsNullOrEmpty(_folderId))
            {
                return Components.Empty(Glyph.Folder, "这个文件夹还是空的",
                    "把资产移动到文件夹，或直接导入新的图片 / 视频素材",
                    "导入素材", delegate() { ImportAssets(); });
            }
            if (_onlyFav)
            {
                return Components.Empty(Glyph.Star, "还没有收藏的资产", "打开作品详情点击「收藏」，喜欢的作品会集中显示在这里", "", null);
            }
            // Only the two known kinds get a typed message; any other non-empty kind uses the
            // generic text below.
            if (_kind == "image" || _kind == "video")
            {
                return Components.Empty(Glyph.Image, "还没有" + (_kind == "image" ? "图片" : "视频") + "资产",
                    "到创作工作台生成作品，或导入本地素材",
                    "导入素材", delegate() { ImportAssets(); });
            }
            return Components.Empty(Glyph.Image, "还没有资产", "到创作工作台生成第一件作品，或导入本地图片 / 视频素材",
                "导入素材", delegate() { ImportAssets(); });
        }

        /// <summary>
        /// Refreshes in a fixed order: stats, sidebar, then grid. Each step is independent and
        /// guards its own host.
        /// </summary>
        private void RenderAll()
        {
            RenderStats();
            RenderSidebar();
            RenderGrid();
        }

        // ----- 导入素材 -----
        private void ImportAssets()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "导入素材";
            dialog.Multiselect = true;
            dialog.Filter = "图片与视频|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.mp4;*.mov;*.m4v;*.webm;*.avi;*.mkv|图片文件|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp|视频文件|*.mp4;*.mov;*.m4v;*.webm;*.avi;*.mkv|所有文件|*.*";
            if (dialog.ShowDialog() != true) return;
            int imported = 0;
            for (int i = 0; i < dialog.FileNames.Length; i++)
            {
                string path = dialog.FileNames[i];
                // The kind comes from the extension alone. Anything not on IsVideoFile's list,
                // including files picked under the all-files filter, is imported as an image.
                string kind = IsVideoFile(path) ? "video" : "image";
                Asset a = _ctx.Library.ImportAsset(path, kind);
                // A null result counts as a failed import and is skipped, so it is neither counted
                // nor moved.
                if (a != null)
                {
                    imported++;
                    // When a folder is selected, each successful import is moved into it so it
                    // appears in the current view.
                    if (!string.IsNullOrEmpty(_folderId)) _ctx.Library.MoveAsset(a, _folderId);
                }
            }
            // The failure toast appears only when every selected file failed; partial failures
            // just lower the reported count.
            if (imported == 0) { _ctx.Toast("导入失败，请检查文件是否可读"); return; }
            _ctx.Toast("已导入 " + imported + " 个素材" + (string.IsNullOrEmpty(_folderId) ? "" : "到当前文件夹"));
            RenderAll();
        }

        /// <summary>
        /// Returns true for a fixed set of extensions, compared case-insensitively, so ".MP4"
        /// matches. ".gif" is on this list, so GIFs are imported with the "video" kind.
        /// </summary>
        private static bool IsVideoFile(string path)
        {
            string ext = "";
            // An exception from GetExtension is swallowed, leaving ext empty, and the path is then
            // treated as not video.
            try { ext = Path.GetExtension(path); } catch (Exception) { }
            if (string.IsNullOrEmpty(ext)) return false;
            ext = ext.ToLowerInvariant();
            return ext == ".mp4" || ext == ".mov" || ext == ".m4v" || ext == ".webm" || ext == ".avi"
                || ext == ".mkv" || ext == ".gif";
        }

        // ----- 新建文件夹 -----
        private void ShowCreateFolder()
        {
            PromptText("新建文件夹", "文件夹名称", "新建文件夹", "创建文件夹", "创建后可在左侧文件夹列表中归档资产。",
                delegate(string name)
                {
                    Folder f = _ctx.Library.CreateFolder(name);
                    // The library returns null when the folder cannot be created; the toast asks
                    // the user to log in.
                    if (f == null) { _ctx.Toast("创建失败，请先登录"); return; }
                    _ctx.Toast("已创建文件夹「" + f.Name + "」");
                    SetFilter("", false, f.Id);
                });
        }

        // ----- 文件夹操作：重命名 / 删除 -----
        private void ShowRenameFolder(Folder f)
        {
            // The prompt opens with the current name filled in. The success toast shows the text
            // that was entered, not a value read back from the folder.
            PromptText("重命名文件夹", "文件夹名称", f.Name, "保存", "重命名不会影响文件夹内的资产。",
                delegate(string name)
                {
                    _ctx.Library.RenameFolder(f, name);
                    _ctx.Toast("已重命名为「" + name + "」");
                    RenderAll();
                });
        }

        private void ShowDeleteFolder(Folder f)
        {
            // Nothing happens unless the user confirms the prompt.
            if (!_ctx.Confirm("删除文件夹", "文件夹内的资产会移回「全部资产」，文件不会被删除。确定删除「" + f.Name + "」吗？")) return;
            _ctx.Library.DeleteFolder(f);
            // If the deleted folder was the one on view, the folder filter is cleared. Kind and
            // favourites were already blank from SetFilter, so the view returns to all assets.
            if (_folderId == f.Id) _folderId = "";
            _ctx.Toast("已删除文件夹");
            RenderAll();
        }

        /// <summary>
        /// Opens a small dialog titled with the folder name and its asset count, offering rename or
        /// delete. Each button closes this dialog before opening the next prompt.
        /// </summary>
        private void ShowFolderActions(Folder f)
        {
            StackPanel panel = new StackPanel();
            TextBlock title = Ui.Text(f.Name, "Text.H2");
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            panel.Children.Add(title);
            int cnt = _ctx.Library.MyAssets(null, f.Id, false, "", null).Count;
            TextBlock meta = Ui.Text("文件夹 · " + cnt + " 项资产", "Text.Caption");
            meta.Margin = new Thickness(0, 5, 0, 16);
            panel.Children.Add(meta);

            Button rename = FullButton(Glyph.Edit, "重命名文件夹", "Btn.Secondary", delegate(object s, RoutedEventArgs e)
            {
                _ctx.CloseDialog(); ShowRenameFolder(f);
            });
            panel.Children.Add(rename);
            Button del = FullButton(Glyph.Delete, "删除文件夹", "Btn.Danger", delegate(object s, RoutedEventArgs e)
            {
                _ctx.CloseDialog(); ShowDeleteFolder(f);
            });
            panel.Children.Add(del);
            _ctx.ShowDialog("文件夹操作", panel, 420, 250);
        }

        // ----- 资产右键：重命名 / 移动到文件夹 / 删除 -----
        private void ShowAssetActions(Asset a)
        {
            StackPanel panel = new StackPanel();
            TextBlock title = Ui.Text(string.IsNullOrEmpty(a.Name) ? "未命名作品" : a.Name, "Text.H2");
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            panel.Children.Add(title);

            // Shows the uncategorised label when the asset has no folder id or when its id matches
            // none of the current folders.
            string folderName = "未分类";
            if (!string.IsNullOrEmpty(a.FolderId))
            {
                List<Folder> folders = _ctx.Library.MyFolders();
                for (int i = 0; i < folders.Count; i++)
                    if (folders[i].Id == a.FolderId) folderName = folders[i].Name;
            }
            TextBlock meta = Ui.Text(Components.KindText(a) + " · " + folderName + " · " + Fmt.Ago(a.CreatedAt), "Text.Caption");
            meta.Margin = new Thickness(0, 5, 0, 16);
            panel.Children.Add(meta);

            Button preview = FullButton(Glyph.Picture, "预览作品", "Btn.Secondary", delegate(object s, RoutedEventArgs e)
            {
                // The preview gets RenderAll as its callback so changes made there refresh the
                // page.
                _ctx.CloseDialog(); Components.ShowAssetPreview(_ctx, a, delegate() { RenderAll(); });
            });
            panel.Children.Add(preview);

            Button fav = FullButton(Glyph.Star, a.Favorite ? "取消收藏" : "加入收藏", "Btn.Secondary", delegate(object s, RoutedEventArgs e)
            {
                // The toast text is picked from a.Favorite as read after ToggleFavorite returns.
                _ctx.Library.ToggleFavorite(a); _ctx.CloseDialog();
                _ctx.Toast(a.Favorite ? "已加入收藏" : "已取消收藏"); RenderAll();
            });
            panel.Children.Add(fav);

            Button move = FullButton(Glyph.Folder, "移动到文件夹", "Btn.Secondary", delegate(object s, RoutedEventArgs e)
            {
                _ctx.CloseDialog(); ShowMoveDialog(a);
            });
            panel.Children.Add(move);

            Button rename = FullButton(Glyph.Edit, "重命名资产", "Btn.Secondary", delegate(object s, RoutedEventArgs e)
            {
                _ctx.CloseDialog();
                // The prompt starts from a.Name, which may be null or empty; PromptText maps null
                // to "".
                PromptText("重命名资产", "资产名称", a.Name, "保存", "名称会显示在资产卡片和预览详情中。",
                    delegate(string newName) { _ctx.Library.RenameAsset(a, newName); _ctx.Toast("已重命名"); RenderAll(); });
            });
            panel.Children.Add(rename);

            Button download = FullButton(Glyph.Download, "下载到本地", "Btn.Secondary", delegate(object s, RoutedEventArgs e)
            {
                _ctx.CloseDialog(); Components.DownloadAsset(_ctx, a);
            });
            panel.Children.Add(download);

            Button del = FullButton(Glyph.Delete, "删除资产", "Btn.Danger", delegate(object s, RoutedEventArgs e)
            {
                _ctx.CloseDialog();
                // This dialog closes before the confirmation is shown; declining leaves the asset
                // untouched with no dialog open.
                if (!_ctx.Confirm("删除资产", "删除后不可恢复，确定删除「" + (string.IsNullOrEmpty(a.Name) ? "未命名作品" : a.Name) + "」吗？")) return;
                _ctx.Library.DeleteAsset(a); _ctx.Toast("已删除资产"); RenderAll();
            });
            panel.Children.Add(del);
            _ctx.ShowDialog("资产操作", panel, 430, 430);
        }

        /// <summary>
        /// Lists "no folder" plus every folder as options, with the asset's present location
        /// marked, and offers create-and-move. The asset is stored in a field for the option click
        /// handlers.
        /// </summary>
        private void ShowMoveDialog(Asset a)
        {
            _currentMoveAsset = a;
            StackPanel panel = new StackPanel();
            TextBlock hint = Ui.Text("选择要移动到的文件夹", "Text.Caption");
            hint.Margin = new Thickness(0, 0, 0, 10);
            panel.Children.Add(hint);

            StackPanel list = new StackPanel();
            // This option is marked current only when FolderId equals "" exactly.
            list.Children.Add(MoveOption("不放入文件夹", "", a.FolderId == ""));
            List<Folder> folders = _ctx.Library.MyFolders();
            for (int i = 0; i < folders.Count; i++)
            {
                Folder f = folders[i];
                list.Children.Add(MoveOption(f.Name, f.Id, a.FolderId == f.Id));
            }
            // With no folders, the tip is added to the panel ahead of the scroll list, so it
            // appears above the single "no folder" option.
            if (folders.Count == 0)
            {
                TextBlock tip = Ui.Text("还没有文件夹，先在资产库左侧新建一个文件夹吧。", "Text.Caption");
                tip.Margin = new Thickness(2, 6, 0, 10);
                tip.TextWrapping = TextWrapping.Wrap;
                panel.Children.Add(tip);
            }
            ScrollViewer scroll = new ScrollViewer();
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            scroll.MaxHeight = 300;
            scroll.Content = list;
            panel.Children.Add(scroll);

            // The create-and-move path captures the asset directly in its closure, not through
            // _currentMoveAsset.
            Button create = FullButton(Glyph.Add, "新建文件夹并移动", "Btn.Secondary", delegate(object s, RoutedEventArgs e)
            {
                _ctx.CloseDialog();
                PromptText("新建文件夹", "文件夹名称", "新建文件夹", "创建并移动", "创建后该资产会直接移动到新文件夹。",
                    delegate(string name)
                    {
                        Folder f = _ctx.Library.CreateFolder(name);
                        // The same null-means-failed check as ShowCreateFolder applies; on failure
                        // the asset is not moved.
                        if (f == null) { _ctx.Toast("创建失败，请先登录"); return; }
                        _ctx.Library.MoveAsset(a, f.Id);
                        _ctx.Toast("已移动到「" + f.Name + "」");
                        RenderAll();
                    });
            });
            create.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(create);

            _ctx.ShowDialog("移动到文件夹", panel, 460, 420);
        }

        /// <summary>
        /// Builds one selectable destination row; a "" folderId means moving out of any folder. The
        /// current destination gets a thicker accent border and a "current" tag.
        /// </summary>
        private FrameworkElement MoveOption(string name, string folderId, bool current)
        {
            Border option = new Border();
            option.Height = 42;
            option.CornerRadius = new CornerRadius(10);
            option.BorderBrush = current ? Ui.Brush("#7E9C8E") : Ui.Brush("#E9E9E4");
            option.BorderThickness = new Thickness(current ? 2 : 1);
            option.Background = current ? Ui.Brush("#F2F7F3") : Brushes.White;
            option.Padding = new Thickness(12, 0, 12, 0);
            option.Margin = new Thickness(0, 0, 0, 8);
            option.Cursor = Cursors.Hand;

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock icon = Ui.Ico(string.IsNullOrEmpty(folderId) ? Glyph.Library : Glyph.Folder, 14, Ui.Brush("#747A71"));
            grid.Children.Add(icon);
            TextBlock label = Ui.Text(name, "Text.Body");
            label.FontSize = 12.5;
            label.FontWeight = FontWeights.SemiBold;
            label.Foreground = Ui.Brush("#1E211C");
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 1);
            grid.Children.Add(label);
            if (current)
            {
                TextBlock cur = Ui.Text("当前", "Text.Caption");
                cur.FontSize = 10.5;
                cur.Foreground = Ui.Brush("#5F8070");
                cur.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(cur, 2);
                grid.Children.Add(cur);
            }
            option.Child = grid;
            option.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                // Clicking the current destination does nothing and leaves the dialog open, so a
                // move is never issued to where the asset already is.
                if (current) return;
                // The asset is read when the click happens, so it is whichever one ShowMoveDialog
                // stored most recently.
                Asset asset = _currentMoveAsset;
                if (asset == null) return;
                _ctx.Library.MoveAsset(asset, folderId);
                _ctx.CloseDialog();
                _ctx.Toast(string.IsNullOrEmpty(folderId) ? "已移出文件夹" : "已移动到「" + name + "」");
                RenderAll();
            };
            return option;
        }

        // ----- 通用文本输入弹窗 -----
        private void PromptText(string title, string label, string initial, string okText, string hint, Action<string> onOk)
        {
            StackPanel panel = new StackPanel();
            TextBlock l = Ui.Text(label, "Text.Label");
            panel.Children.Add(l);
            TextBox tb = new TextBox();
            // FindResource throws if no "Input" style is defined in the application's resources.
            tb.Style = (Style)Application.Current.FindResource("Input");
            tb.Height = 38;
            tb.Text = initial == null ? "" : initial;
            // Names are capped at 40 characters on input; onOk never sees more than that.
            tb.MaxLength = 40;
            panel.Children.Add(tb);
            if (!string.IsNullOrEmpty(hint))
            {
                TextBlock h = Ui.Text(hint, "Text.Caption");
                h.FontSize = 11;
                h.Margin = new Thickness(0, 7, 0, 0);
                h.TextWrapping = TextWrapping.Wrap;
                panel.Children.Add(h);
            }

            Button ok = Ui.Button(okText, "Btn.Primary", delegate(object s, RoutedEventArgs e)
            {
                string text = (tb.Text == null) ? "" : tb.Text.Trim();
                if (text.Length == 0) { _ctx.Toast("名称不能为空"); return; }
                // The dialog is closed before onOk runs, so a callback that opens another dialog
                // or toast does so after this one is gone.
                _ctx.CloseDialog();
                if (onOk != null) onOk(text);
            });
            ok.Margin = new Thickness(0, 16, 0, 0);
            ok.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(ok);

            // Focus and select-all wait for Loaded because the box cannot take focus before it is
            // in the visual tree; selecting all lets typing replace the initial name.
            tb.Loaded += delegate(object s, RoutedEventArgs e) { tb.Focus(); tb.SelectAll(); };
            _ctx.ShowDialog(title, panel, 440, 225);
        }

        /// <summary>
        /// The parameters are in top, right, bottom, left order but are mapped into Thickness's
        /// left, top, right, bottom order. For example, (10, 8, 10, 8) gives 8 left and right and
        /// 10 top and bottom.
        /// </summary>
        private static FrameworkElement Divider(double top, double right, double bottom, double left)
        {
            return new Border { Height = 1, Background = Ui.Brush("#F0F0EA"), Margin = new Thickness(left, top, right, bottom) };
        }

        /// <summary>
        /// Builds a button from a shared style with an optional icon glyph and a text label. The
        /// text passed to Ui.Button is empty because Content is replaced with this panel.
        /// </summary>
        private static Button MakeButton(string glyph, string text, string styleKey, RoutedEventHandler onClick)
        {
            Button b = Ui.Button("", styleKey, onClick);
            StackPanel p = new StackPanel();
            p.Orientation = Orientation.Horizontal;
            p.VerticalAlignment = VerticalAlignment.Center;
            // White text is used for the three filled style keys listed here; any other key gets
            // dark grey so the label contrasts with a light background.
            Brush fg = (styleKey == "Btn.Primary" || styleKey == "Btn.Accent" || styleKey == "Btn.DarkPill") ? Brushes.White : Ui.Brush("#434840");
            if (!string.IsNullOrEmpty(glyph))
            {
                TextBlock icon = new TextBlock();
                icon.Text = glyph;
                // The glyph string is drawn with the Segoe MDL2 Assets icon font, so it only shows
                // correctly where that font is installed.
                icon.FontFamily = new FontFamily("Segoe MDL2 Assets");
                icon.FontSize = 11.5;
                icon.Foreground = fg;
                icon.VerticalAlignment = VerticalAlignment.Center;
                icon.Margin = new Thickness(0, 0, 6, 0);
                p.Children.Add(icon);
            }
            TextBlock label = new TextBlock();
            label.Text = text;
            label.FontSize = 12.5;
            label.Foreground = fg;
            label.VerticalAlignment = VerticalAlignment.Center;
            p.Children.Add(label);
            b.Content = p;
            return b;
        }

        // 弹窗里的整行按钮（图标 + 文字，撑满宽度）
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
