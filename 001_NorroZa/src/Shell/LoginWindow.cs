/*
 * Runs a borderless, draggable window built from the "Login" layout that XamlLoader returns, with
 * three panels for sign-in, registration and password reset. The active panel is tracked by the
 * _mode string, and ShowPanel changes it together with the panels' visibility and the header text.
 * Each action reads its fields by name from the loaded tree, calls the matching _ctx.Auth method
 * and, on success, sets DialogResult to true; on failure it shows the returned message in that
 * panel's error text. Enter runs the action of the panel that _mode names.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorroZa.Framework;

namespace NorroZa.Shell
{
    // 登录 / 注册 / 忘记密码 三合一窗口
    public class LoginWindow : Window
    {
        private readonly AppCtx _ctx;
        private Grid _root;
        private StackPanel _pnlLogin, _pnlRegister, _pnlReset;
        private TextBlock _title, _sub;
        /// <summary>
        /// Holds "login", "register" or "reset". It starts as "login" without ShowPanel being
        /// called, so until the first switch the panels' visibility comes from the layout alone.
        /// </summary>
        private string _mode = "login";

        public LoginWindow(AppCtx ctx)
        {
            _ctx = ctx;
            Title = "金和视频AI - 登录";
            Width = 1000; Height = 680;
            // With no system title bar, BtnClose, the Escape key and the drag handler below stand
            // in for the window chrome.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.White;
            FontFamily = new FontFamily("Microsoft YaHei UI");

            // The layout root must be a Grid. Every FindName below expects its name to exist, and
            // a missing one returns null, which throws as soon as its event is hooked.
            _root = (Grid)XamlLoader.Load("Login");
            Content = _root;
            _root.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws unless the left button is down, so the handler checks the button
                // state first.
                if (e.ButtonState == MouseButtonState.Pressed) DragMove();
            };

            _pnlLogin = (StackPanel)_root.FindName("PnlLogin");
            _pnlRegister = (StackPanel)_root.FindName("PnlRegister");
            _pnlReset = (StackPanel)_root.FindName("PnlReset");
            _title = (TextBlock)_root.FindName("TxtTitle");
            _sub = (TextBlock)_root.FindName("TxtSub");

            // 关闭
            ((Button)_root.FindName("BtnClose")).Click += (a, b) => Close();

            // 切换页面
            ((Button)_root.FindName("BtnLogin")).Click += BtnLoginClick;
            ((Button)_root.FindName("BtnGoRegister")).Click += (a, b) => ShowPanel("register");
            ((Button)_root.FindName("BtnGoReset")).Click += (a, b) => ShowPanel("reset");
            ((Button)_root.FindName("BtnRegBack")).Click += (a, b) => ShowPanel("login");
            ((Button)_root.FindName("BtnResetBack")).Click += (a, b) => ShowPanel("login");

            // 操作
            ((Button)_root.FindName("BtnRegister")).Click += BtnRegisterClick;
            ((Button)_root.FindName("BtnReset")).Click += BtnResetClick;
            ((Button)_root.FindName("BtnRegCode")).Click += (a, b) =>
                SendCode(((TextBox)_root.FindName("TxtRegEmail")).Text, (TextBlock)_root.FindName("TxtRegTip"));
            ((Button)_root.FindName("BtnResetCode")).Click += (a, b) =>
                SendCode(((TextBox)_root.FindName("TxtResetEmail")).Text, (TextBlock)_root.FindName("TxtResetTip"));

            KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) Close();
                else if (e.Key == Key.Enter)
                {
                    // The KeyEventArgs is passed on as RoutedEventArgs. Any _mode other than
                    // "login" or "register" falls through to the reset action.
                    if (_mode == "login") BtnLoginClick(s, e);
                    else if (_mode == "register") BtnRegisterClick(s, e);
                    else BtnResetClick(s, e);
                }
            };

            // 预填上次登录邮箱
            string last = "";
            // If reading the variable throws, last stays empty and the email box keeps its text
            // from the layout.
            try { last = Environment.GetEnvironmentVariable("NORROZA_LAST_EMAIL") ?? ""; }
            catch { }
            if (!string.IsNullOrEmpty(last)) ((TextBox)_root.FindName("TxtLoginEmail")).Text = last;

            // Focus is deferred to Loaded because the box cannot take focus before the window is
            // shown.
            Loaded += (a, b) => ((TextBox)_root.FindName("TxtLoginEmail")).Focus();
        }

        /// <summary>
        /// An unknown mode such as "x" collapses all three panels but still gets the reset header
        /// text. Error texts are not cleared here.
        /// </summary>
        private void ShowPanel(string mode)
        {
            _mode = mode;
            _pnlLogin.Visibility = mode == "login" ? Visibility.Visible : Visibility.Collapsed;
            _pnlRegister.Visibility = mode == "register" ? Visibility.Visible : Visibility.Collapsed;
            _pnlReset.Visibility = mode == "reset" ? Visibility.Visible : Visibility.Collapsed;
            if (mode == "login") { _title.Text = "欢迎回来"; _sub.Text = "登录后继续使用你的 AI 创作空间。"; }
            else if (mode == "register") { _title.Text = "加入金和视频AI"; _sub.Text = "创建账户，保存你的作品与积分。"; }
            else { _title.Text = "找回密码"; _sub.Text = "验证邮箱后为账户设置新密码。"; }
        }

        private void SendCode(string email, TextBlock tip)
        {
            // IndexOf('@') <= 0 rejects null, empty, no '@' and a leading '@'. For example, "a@b"
            // passes at index 1 and "@b" fails at index 0.
            if (string.IsNullOrEmpty(email) || email.IndexOf('@') <= 0)
            { tip.Foreground = Ui.Brush("#E5484D"); tip.Text = "请先输入正确的邮箱地址"; tip.Visibility = Visibility.Visible; return; }
            _ctx.Auth.SendCode(email);
            tip.Foreground = Ui.Brush("#5F8070");
            tip.Text = "验证码已发送，请查收邮箱";
            tip.Visibility = Visibility.Visible;
        }

        private void ShowErr(TextBlock tb, string msg) { tb.Text = msg; tb.Visibility = Visibility.Visible; }

        private void BtnLoginClick(object sender, RoutedEventArgs e)
        {
            TextBlock err = (TextBlock)_root.FindName("TxtLoginErr");
            // Hides the previous error before retrying, so only the message from this attempt is
            // shown.
            err.Visibility = Visibility.Collapsed;
            string email = ((TextBox)_root.FindName("TxtLoginEmail")).Text;
            string pwd = ((PasswordBox)_root.FindName("PwdLogin")).Password;
            // IsChecked is bool?, and comparing it with true treats the indeterminate null state
            // as unchecked.
            bool remember = ((CheckBox)_root.FindName("ChkRemember")).IsChecked == true;
            string msg;
            if (_ctx.Auth.Login(email, pwd, remember, out msg)) { DialogResult = true; return; }
            ShowErr(err, msg);
        }

        private void BtnRegisterClick(object sender, RoutedEventArgs e)
        {
            TextBlock err = (TextBlock)_root.FindName("TxtRegErr");
            err.Visibility = Visibility.Collapsed;
            // Registration stops before any field is read unless the box is definitely checked.
            if (((CheckBox)_root.FindName("ChkRegAgree")).IsChecked != true)
            { ShowErr(err, "请先阅读并同意《用户使用协议》和《隐私政策》"); return; }
            string email = ((TextBox)_root.FindName("TxtRegEmail")).Text;
            string nick = ((TextBox)_root.FindName("TxtRegNick")).Text;
            string pwd = ((PasswordBox)_root.FindName("PwdReg")).Password;
            string invite = ((TextBox)_root.FindName("TxtRegInvite")).Text;
            string code = ((TextBox)_root.FindName("TxtRegCode")).Text;
            string msg;
            if (_ctx.Auth.Register(email, pwd, nick, invite, code, out msg)) { DialogResult = true; return; }
            ShowErr(err, msg);
        }

        private void BtnResetClick(object sender, RoutedEventArgs e)
        {
            TextBlock err = (TextBlock)_root.FindName("TxtResetErr");
            err.Visibility = Visibility.Collapsed;
            string email = ((TextBox)_root.FindName("TxtResetEmail")).Text;
            string code = ((TextBox)_root.FindName("TxtResetCode")).Text;
            string pwd = ((PasswordBox)_root.FindName("PwdReset")).Password;
            string msg;
            // Success does not close the window. It sets the tip text and returns to the login
            // panel so the new password can be used there.
            if (_ctx.Auth.ResetPassword(email, pwd, code, out msg))
            {
                TextBlock tip = (TextBlock)_root.FindName("TxtResetTip");
                tip.Foreground = Ui.Brush("#5F8070"); tip.Text = "密码已重置，请使用新密码登录"; tip.Visibility = Visibility.Visible;
                ShowPanel("login");
                return;
            }
            ShowErr(err, msg);
        }
    }
}
