using System;
using System.Windows;

namespace NorroZa.Framework
{
    /// <summary>
    /// 载入随程序编译的 XAML 视图（src/Views/*.xaml，WPF Page 项，编译为 BAML 资源）。
    /// </summary>
    public static class XamlLoader
    {
        static Uri UriOf(string name)
        {
            return new Uri("/NorroZaAI;component/src/Views/" + name + ".xaml", UriKind.Relative);
        }

        /// <summary>
        /// The root of the view ("Shell", "Login"). Names given with x:Name in the file are
        /// registered in the root's namescope, so FindName on the returned element finds them.
        /// </summary>
        public static object Load(string name)
        {
            return Application.LoadComponent(UriOf(name));
        }

        /// <summary>资源字典（"App"）。</summary>
        public static ResourceDictionary LoadDict(string name)
        {
            return (ResourceDictionary)Application.LoadComponent(UriOf(name));
        }
    }
}
