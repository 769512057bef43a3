/*
 * Holds icon glyphs as string constants, each a single character that renders as a symbol only
 * when shown in a TextBlock whose FontFamily is "Segoe MDL2 Assets". Callers assign a constant to
 * a Text property instead of writing the escape inline.
 */
namespace NorroZa.Framework
{
    /// <summary>图标字符（Segoe MDL2 Assets）。每条 XAML 的 FontFamily 需设为 "Segoe MDL2 Assets"。</summary>
    public static class Glyph
    {
        /// <summary>
        /// Because these are const, their values are copied into every assembly that uses them at
        /// compile time, so changing one takes effect only after callers are rebuilt.
        /// </summary>
        public const string Home = "\uE80F";
        public const string Video = "\uE714";
        public const string Image = "\uEB9F";
        public const string Folder = "\uE8B7";
        public const string Library = "\uE8F1";
        public const string Tool = "\uE71D";
        public const string History = "\uE81C";
        public const string Wallet = "\uE8C7";
        public const string Gift = "\uE72D";
        public const string User = "\uE77B";
        public const string Settings = "\uE713";
        public const string Bell = "\uEA8F";
        public const string Search = "\uE721";
        public const string Add = "\uE710";
        public const string Play = "\uE768";
        public const string Download = "\uE896";
        public const string Delete = "\uE74D";
        public const string Edit = "\uE70F";
        public const string More = "\uE712";
        public const string Back = "\uE72B";
        public const string Forward = "\uE72A";
        public const string Check = "\uE73E";
        public const string Close = "\uE711";
        public const string Star = "\uE734";
        public const string Refresh = "\uE72C";
        public const string Lock = "\uE72E";
        public const string Info = "\uE946";
        public const string Warning = "\uE7BA";
        public const string Picture = "\uE8B9";
        public const string Camera = "\uE722";
        public const string Music = "\uE8D6";
        public const string Copy = "\uE8C8";
        public const string Share = "\uE72D";
        public const string Filter = "\uE71C";
        public const string Zoom = "\uE8A3";
    }
}
