using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorroZa.Framework
{
    /// <summary>纯代码构件工具：按 "App" 资源里的样式键创建常用元素。</summary>
    public static class Ui
    {
        /// <summary>
        /// The style of the key from the application resources, or null when there is no
        /// application, the key is missing or it is not a Style; the element then keeps its
        /// default look.
        /// </summary>
        static Style StyleOf(string key)
        {
            if (Application.Current == null || string.IsNullOrEmpty(key)) return null;
            return Application.Current.TryFindResource(key) as Style;
        }

        /// <summary>颜色串转画刷："#RRGGBB"、"#AARRGGBB" 或颜色名（如 "White"）。</summary>
        public static Brush Brush(string color)
        {
            var b = (Brush)new BrushConverter().ConvertFromString(color);
            // Named colours come back as the shared, already frozen system brushes.
            if (!b.IsFrozen) b.Freeze();
            return b;
        }

        public static Color ColorOf(string color)
        {
            return (Color)ColorConverter.ConvertFromString(color);
        }

        /// <summary>两色线性渐变，angle 为角度（0 为从左到右）。</summary>
        public static Brush Gradient(string c1, string c2, double angle)
        {
            var g = new LinearGradientBrush(ColorOf(c1), ColorOf(c2), angle);
            g.Freeze();
            return g;
        }

        public static TextBlock Text(string text, string styleKey)
        {
            var t = new TextBlock();
            t.Style = StyleOf(styleKey);
            t.Text = text;
            return t;
        }

        /// <summary>A null onClick leaves the button without a handler; callers may add one later.</summary>
        public static Button Button(string text, string styleKey, RoutedEventHandler onClick)
        {
            var b = new Button();
            b.Style = StyleOf(styleKey);
            b.Content = text;
            if (onClick != null) b.Click += onClick;
            return b;
        }

        /// <summary>
        /// 小标签：Border 包一行文字。The Tag.* style colours the border and, through the inherited
        /// TextElement.Foreground, the text inside it.
        /// </summary>
        public static Border Tag(string text, string styleKey)
        {
            var b = new Border();
            b.Style = StyleOf(styleKey);
            b.Child = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            return b;
        }

        /// <summary>图标字符（Segoe MDL2 Assets）。</summary>
        public static TextBlock Ico(string glyph, double size, Brush brush)
        {
            return new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = size,
                Foreground = brush,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        public static Border Card(string styleKey, UIElement child)
        {
            var b = new Border();
            b.Style = StyleOf(styleKey);
            b.Child = child;
            return b;
        }

        /// <summary>
        /// 缩略图。Null when the path is empty, the file is missing or it cannot be decoded (a video
        /// file, for example); never throws. OnLoad reads the whole file at once so it is not kept
        /// locked and can still be moved or deleted.
        /// </summary>
        public static ImageSource Thumb(string path, int decodeWidth)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                if (!File.Exists(path)) return null;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
                bmp.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>文件大小，如 "820 B"、"12.5 KB"、"1.2 MB"。</summary>
        public static string Bytes(long bytes)
        {
            if (bytes < 1024) return Math.Max(bytes, 0) + " B";
            string[] units = { "KB", "MB", "GB", "TB" };
            double v = bytes / 1024.0;
            int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return v.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[i];
        }

        /// <summary>时长，如 "0:08"、"12:05"。</summary>
        public static string Duration(int seconds)
        {
            if (seconds < 0) seconds = 0;
            return (seconds / 60) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
