/*
 * Builds the admin view's table pieces (a header bar, a lighter mini header, hoverable rows,
 * single-line and two-line cells, and an empty-state block), along with small helpers for parsing,
 * matching, clipping and URL checks, and a masked/plain input for API keys. The header, mini
 * header and row all set up their columns through ApplyCols from a GridLength array, so a header
 * and rows built from the same array line up column by column. Text and colours come from style
 * and brush keys through TextOf and BrushOf. SecretInput overlays a PasswordBox and a TextBox in
 * one grid cell and copies the text from one to the other on each toggle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorroZa.Framework;

namespace NorroZa.Pages
{
    /// <summary>
    /// 管理后台：总览 / API 接入 / 模型 / 用户 / 套餐 / 订单 / 公告 / 站点 / 日志 /
    /// 关于。顶部横向页签，自家控件风格。
    /// </summary>
    internal sealed partial class AdminView
    {
        // ---------------------------------------------------------- 表格构件（自家）

        /// <summary>
        /// 表格头：Grid + 列宽数组 + 列标。
        /// </summary>
        private static Border TableHeader(GridLength[] cols, params string[] titles)
        {
            var bd = new Border {
                Background = BrushOf("BrPaper"),
                CornerRadius = new CornerRadius(13, 13, 0, 0),
                Padding = new Thickness(14, 0, 14, 0),
                Height = 38,
                BorderBrush = BrushOf("BrLine"),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            var g = new Grid();
            ApplyCols(g, cols);
            // The loop stops at whichever array is shorter, so extra titles are dropped and extra
            // columns stay blank; with 5 columns and 3 titles, only columns 0 to 2 get a title.
            for (int i = 0; i < titles.Length && i < cols.Length; i++)
            {
                var t = TextOf(titles[i], "Text.Caption");
                t.FontSize = 11.5;
                t.VerticalAlignment = VerticalAlignment.Center;
                t.TextTrimming = TextTrimming.CharacterEllipsis;
                // The 8-unit right margin and the 14-unit side padding match those in TableRow, so
                // each header title starts at the same x as the cells below it.
                t.Margin = new Thickness(0, 0, 8, 0);
                Grid.SetColumn(t, i);
                g.Children.Add(t);
            }
            bd.Child = g;
            return bd;
        }

        /// <summary>
        /// mini 子计量表头：嵌在卡片内、不带背景。颜色走 BrText3。
        /// </summary>
        private static FrameworkElement MiniHeader(GridLength[] cols, params string[] titles)
        {
            var g = new Grid();
            ApplyCols(g, cols);
            // There is no Border and no background here, only a 6-unit gap below, so the header
            // blends into whatever card holds it.
            g.Margin = new Thickness(0, 0, 0, 6);
            for (int i = 0; i < titles.Length && i < cols.Length; i++)
            {
                var t = TextOf(titles[i], "Text.Caption");
                t.FontSize = 10.5;
                t.Foreground = BrushOf("BrText3");
                t.Margin = new Thickness(0, 0, 8, 0);
                Grid.SetColumn(t, i);
                g.Children.Add(t);
            }
            return g;
        }

        /// <summary>
        /// 表格行容器：透明行底 + BrLine 底线 + 悬停 BrHover，每行独立组件。
        /// </summary>
        private static Border TableRow(GridLength[] cols, params UIElement[] cells)
        {
            var bd = new Border {
                Background = Brushes.Transparent,
                BorderBrush = BrushOf("BrLine"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 8, 14, 8),
                MinHeight = 46
            };
            var g = new Grid();
            ApplyCols(g, cols);
            for (int i = 0; i < cells.Length && i < cols.Length; i++)
            {
                // A null cell leaves its column empty but keeps the indexes of the later cells, so
                // they still land in their own columns.
                if (cells[i] == null) continue;
                // Only a FrameworkElement has Margin and VerticalAlignment to set; a plain
                // UIElement is placed as it is.
                if (cells[i] is FrameworkElement fe)
                {
                    fe.VerticalAlignment = VerticalAlignment.Center;
                    fe.Margin = new Thickness(0, 0, 8, 0);
                }
                Grid.SetColumn(cells[i], i);
                g.Children.Add(cells[i]);
            }
            bd.Child = g;
            // The row starts with a Transparent background rather than none, so hit testing covers
            // the whole row and the hover colour shows even over the empty space between cells.
            bd.MouseEnter += (s, e) => bd.Background = BrushOf("BrHover");
            bd.MouseLeave += (s, e) => bd.Background = Brushes.Transparent;
            return bd;
        }

        private static TextBlock Cell(string text, string styleKey)
        {
            // Null or empty text shows "-" and gets no tooltip; real text gets its full value as a
            // tooltip, because a narrow column may cut it off with an ellipsis.
            var t = TextOf(string.IsNullOrEmpty(text) ? "-" : text, styleKey);
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            t.VerticalAlignment = VerticalAlignment.Center;
            if (!string.IsNullOrEmpty(text)) t.ToolTip = text;
            return t;
        }

        /// <summary>
        /// 表格里的一格：主 + 副两行。
        /// </summary>
        private static StackPanel StackCell(string bold, string caption)
        {
            var sp = new StackPanel {
                VerticalAlignment = VerticalAlignment.Center
            };
            // The bold line is always added, even when empty; the caption line is added only when
            // it has text.
            var t1 = TextOf(bold, "DgTextBold");
            t1.TextTrimming = TextTrimming.CharacterEllipsis;
            if (!string.IsNullOrEmpty(bold)) t1.ToolTip = bold;
            sp.Children.Add(t1);
            if (!string.IsNullOrEmpty(caption))
            {
                var t2 = TextOf(caption, "Text.Caption");
                t2.FontSize = 10.5;
                t2.Margin = new Thickness(0, 3, 0, 0);
                t2.TextTrimming = TextTrimming.CharacterEllipsis;
                t2.ToolTip = caption;
                sp.Children.Add(t2);
            }
            return sp;
        }

        /// <summary>
        /// 空态占位：图标 + 说明 + 操作按钮。
        /// </summary>
        private static Border EmptyHint(string glyph, string title, string desc,
                                        string btnText, Action onClick)
        {
            var sp = new StackPanel {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 34, 0, 34)
            };
            var g = Ui.Ico(glyph, 28, BrushOf("BrText3"));
            g.HorizontalAlignment = HorizontalAlignment.Center;
            sp.Children.Add(g);
            var t = TextOf(title, "Text.H2");
            t.FontSize = 15;
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.Margin = new Thickness(0, 10, 0, 0);
            sp.Children.Add(t);
            var d = TextOf(desc, "Text.Caption");
            d.HorizontalAlignment = HorizontalAlignment.Center;
            d.Margin = new Thickness(0, 6, 0, 0);
            d.TextWrapping = TextWrapping.Wrap;
            d.TextAlignment = TextAlignment.Center;
            d.MaxWidth = 460;
            sp.Children.Add(d);
            if (!string.IsNullOrEmpty(btnText))
            {
                // onClick is checked for null at click time, so a caller may pass no action and
                // the button simply does nothing; with no btnText, no button is added at all.
                var b = Btn(btnText, "Btn.Secondary", delegate { if (onClick != null) onClick(); });
                b.HorizontalAlignment = HorizontalAlignment.Center;
                b.Margin = new Thickness(0, 14, 0, 0);
                sp.Children.Add(b);
            }
            return new Border { Background = Brushes.Transparent, Child = sp };
        }

        // ---------------------------------------------------------- 工具

        private static string Trimmed(string v) { return (v ?? "").Trim(); }

        /// <summary>把表单里的数字解析并钳位；非数字回退默认值。</summary>
        private static int ClampInt(string text, int fallback, int min, int max)
        {
            int v;
            // Input is trimmed before parsing, so " 250 " with min 1 and max 100 gives 100, while
            // "abc" gives the fallback, which is returned without clamping.
            if (!int.TryParse(Trimmed(text), out v)) return fallback;
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>搜索匹配：不区分大小写的包含判断，空文本不匹配。</summary>
        private static bool Match(string text, string query)
        {
            // An empty query matches any non-empty text, because IndexOf finds an empty string at
            // index 0; the query itself must not be null, since IndexOf throws on a null argument.
            if (string.IsNullOrEmpty(text)) return false;
            return text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>超长文本用省略号截断；空文本显示为未命名任务。</summary>
        private static string Clip(string text, int max)
        {
            // The length check is made after trimming and counts UTF-16 chars: with max 5, "
            // abcdefg " becomes "abcde…". Whitespace-only text passes the empty check and comes
            // back as an empty string.
            if (string.IsNullOrEmpty(text)) return "未命名任务";
            var t = text.Trim();
            if (t.Length > max) return t.Substring(0, max) + "…";
            return t;
        }

        /// <summary>
        /// The comparison is exact and case-sensitive: "image" gives 1, "video" 2, "text" 3, and
        /// anything else, including null or "Image", gives 0.
        /// </summary>
        private static int KindIndex(string kind)
        {
            if (kind == "image") return 1;
            if (kind == "video") return 2;
            if (kind == "text") return 3;
            return 0;
        }

        /// <summary>URL 统一校验：空 = 留空（视同关闭）；非空要求 http/https。</summary>
        private static string CheckUrl(string value, string label)
        {
            var v = Trimmed(value);
            if (v.Length == 0) return null;
            if (!v.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !v.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return label + " 需以 http:// 或 https:// 开头";
            if (!Uri.IsWellFormedUriString(v, UriKind.Absolute))
                return label + " 格式不正确";
            return null;
        }

        // ---------------------------------------------------------- SecretInput

        /// <summary>
        /// API Key 的明文/密文切换输入框：PasswordBox 与 TextBox 通过 Visibility 切换，
        /// 切换按钮负责两者内容同步。
        /// </summary>
        private sealed class SecretInput
        {
            /// <summary>
            /// Callers place Root in their layout and read the key through Value; the other fields
            /// are exposed for styling.
            /// </summary>
            public Grid Root;
            public PasswordBox Hidden;
            public TextBox Shown;
            public Button Toggle;

            public SecretInput(string value)
            {
                // Both boxes start with the same text, with null turned into "", so either one can
                // be shown first without a copy.
                Hidden = new PasswordBox {
                    Style = AdminView.StyleOf("Pass"),
                    Password = value ?? "",
                    ToolTip = "密文保存，仅本机可见；留空则使用演示模式"
                };
                // Shown starts collapsed, so the key is masked until the button is clicked.
                Shown = new TextBox {
                    Style = AdminView.StyleOf("Input"),
                    Text = value ?? "",
                    Visibility = Visibility.Collapsed,
                    ToolTip = Hidden.ToolTip
                };
                // Btn gets no handler here because the click handler below needs to change
                // Toggle's own content.
                Toggle = Btn("显示", "Btn.Small", null);
                Toggle.Width = 52; Toggle.Height = 36;
                Toggle.Padding = new Thickness(0);
                Toggle.Margin = new Thickness(8, 0, 0, 0);
                Toggle.Click += delegate {
                    if (Shown.Visibility == Visibility.Visible) {
                        // 收起：把输入框里的新内容写回密文框，下次切换时同步。
                        Hidden.Password = Shown.Text;
                        Shown.Visibility = Visibility.Collapsed;
                        Hidden.Visibility = Visibility.Visible;
                        Toggle.Content = "显示";
                    } else {
                        // When showing, the current password is copied into the text box, so edits
                        // made while masked are kept.
                        Shown.Text = Hidden.Password;
                        Shown.Visibility = Visibility.Visible;
                        Hidden.Visibility = Visibility.Collapsed;
                        Toggle.Content = "隐藏";
                    }
                };

                Root = new Grid();
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Hidden and Shown share column 0 and overlap; Visibility decides which one the
                // user sees and edits.
                Root.Children.Add(Hidden);
                Root.Children.Add(Shown);
                Grid.SetColumn(Toggle, 1);
                Root.Children.Add(Toggle);
            }

            public string Value
            {
                // Only the visible box holds the latest edits, because the two are synced only
                // when the toggle is clicked, so the value is read from whichever one is visible.
                get { return Shown.Visibility == Visibility.Visible ? Shown.Text : Hidden.Password; }
            }
        }

        // ---------------------------------------------------------- 页签定义

        private static readonly string[] TabTitles = {
            "总览", "API 接入设置", "模型管理", "用户管理", "套餐管理",
            "订单管理", "公告管理", "站点设置", "调用日志", "关于"
        };
    }
}
