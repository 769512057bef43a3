using System;
using System.Drawing;
using System.Drawing.Text;

namespace ZensaVo
{
    /// <summary>
    /// Colours and fonts shared by the wizard: a warm light background, dark text and one orange
    /// accent for the primary button, progress and step label.
    /// </summary>
    public static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(246, 244, 240);
        public static readonly Color Text = Color.FromArgb(34, 34, 38);
        public static readonly Color SubText = Color.FromArgb(118, 118, 126);
        public static readonly Color Primary = Color.FromArgb(255, 122, 26);
        public static readonly Color Danger = Color.FromArgb(220, 53, 69);

        /// <summary>
        /// The first installed family of this list is used. Windows has YaHei; other hosts need a
        /// CJK font such as WenQuanYi, otherwise the Chinese labels draw as boxes.
        /// </summary>
        private static readonly string[] Families = { "Microsoft YaHei UI", "Microsoft YaHei", "WenQuanYi Micro Hei" };

        private static string family;

        private static string Family
        {
            get
            {
                if (family != null) return family;
                family = SystemFonts.DefaultFont.FontFamily.Name;
                try
                {
                    using (InstalledFontCollection fonts = new InstalledFontCollection())
                    {
                        foreach (string name in Families)
                        {
                            foreach (FontFamily f in fonts.Families)
                            {
                                if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return family = f.Name;
                            }
                        }
                    }
                }
                catch (Exception) { }
                return family;
            }
        }

        public static Font FontOf(float size)
        {
            return FontOf(size, FontStyle.Regular);
        }

        public static Font FontOf(float size, FontStyle style)
        {
            return new Font(Family, size, style);
        }
    }
}
