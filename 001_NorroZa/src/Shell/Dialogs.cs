/*
 * Builds modal windows in code. ShowMessage draws an alert or confirm prompt as a borderless card
 * and turns the button pressed into a bool. Show places any element under a title in a scrolling
 * window and records it so Close can dismiss it from inside its content. Both block until closed
 * and center over the application's main window when one exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorroZa.Framework;

namespace NorroZa.Shell
{
    /// <summary>纯代码自定义对话框和确认框，避免弹出系统 MessageBox。</summary>
    public static class Dialogs
    {
        // The window that Show opened and that Close closes.
        static Window _shown;

        public static void Alert(string title, string message)
        {
            ShowMessage(title, message, false);
        }

        public static bool Confirm(string title, string message)
        {
            return ShowMessage(title, message, true);
        }

        /// <summary>
        /// Setting DialogResult closes the window and makes ShowDialog return that value. Closing
        /// any other way leaves it null, which compares as false, so only the confirm button yields
        /// true.
        /// </summary>
        static bool ShowMessage(string title, string message, bool confirm)
        {
            var w = new Window();
            w.Title = title;
            w.Width = 430;
            w.SizeToContent = SizeToContent.Height;
            w.WindowStyle = WindowStyle.None;
            w.ResizeMode = ResizeMode.NoResize;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (Application.Current.MainWindow != null) w.Owner = Application.Current.MainWindow;
            w.Background = Brushes.Transparent;
            // WPF accepts AllowsTransparency only with WindowStyle.None, set above; with the
            // transparent background, the area outside the rounded corners shows what lies behind.
            w.AllowsTransparency = true;

            var b = new Border();
            b.Background = Ui.Brush("#E6FFFFFF");
            b.CornerRadius = new CornerRadius(18);
            // The 2-pixel padding lets the translucent outer border show as a rim around the white
            // inner card.
            b.Padding = new Thickness(2);
            var sp = new StackPanel();
            sp.Margin = new Thickness(24, 22, 24, 20);
            sp.Children.Add(Ui.Text(title, "Text.H1"));
            var m = Ui.Text(message, "Text.Body");
            m.TextWrapping = TextWrapping.Wrap;
            m.Margin = new Thickness(0, 12, 0, 20);
            m.LineHeight = 22;
            sp.Children.Add(m);

            var panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;
            panel.HorizontalAlignment = HorizontalAlignment.Right;
            if (confirm)
            {
                var cancel = Ui.Button("取消", "Btn.Secondary", null);
                cancel.Margin = new Thickness(0, 0, 10, 0);
                cancel.Click += delegate { w.DialogResult = false; };
                panel.Children.Add(cancel);
            }
            var ok = Ui.Button(confirm ? "确定" : "知道了", "Btn.Primary", null);
            ok.MinWidth = 88;
            ok.Click += delegate { w.DialogResult = true; };
            panel.Children.Add(ok);
            sp.Children.Add(panel);
            var inner = new Border();
            inner.Background = Brushes.White;
            inner.CornerRadius = new CornerRadius(16);
            inner.Child = sp;
            b.Child = inner;
            w.Content = b;
            return w.ShowDialog() == true;
        }

        public static void Show(string title, FrameworkElement content, double width, double height)
        {
            var w = new Window();
            w.Title = title;
            // A width or height of zero or less falls back to 640 by 560.
            w.Width = width <= 0 ? 640 : width;
            w.Height = height <= 0 ? 560 : height;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (Application.Current.MainWindow != null) w.Owner = Application.Current.MainWindow;
            w.Background = Brushes.White;
            w.FontFamily = new FontFamily("Microsoft YaHei UI");
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var head = Ui.Text(title, "Text.H1");
            head.Margin = new Thickness(22, 0, 0, 0);
            head.VerticalAlignment = VerticalAlignment.Center;
            root.Children.Add(head);
            var sv = new ScrollViewer();
            sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            sv.Content = content;
            sv.Margin = new Thickness(22, 0, 22, 18);
            Grid.SetRow(sv, 1);
            root.Children.Add(sv);
            w.Content = root;
            // A nested Show from inside this content overwrites _shown, and once that inner window
            // closes the field is null, so Close no longer reaches this window. The check below
            // clears the field only if it still points here.
            _shown = w;
            w.ShowDialog();
            if (_shown == w) _shown = null;
        }

        public static void Close()
        {
            if (_shown != null) _shown.Close();
        }
    }
}
