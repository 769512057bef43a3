/*
 * Runs a five-page Windows Forms setup wizard (welcome, license, location, progress, finish) that
 * installs an embedded zip payload. The constructor reads the payload's file count and size,
 * builds every page up front, and SelectStep then shows one page at a time and sets the footer
 * buttons from currentStep. On the location page ValidatePath normalizes the path, tests whether
 * it can be written and may swap in a fallback folder, setting installDir. StartInstall then runs
 * InstallWorker on a background task, which extracts files, writes the icon, shortcuts and
 * uninstall entry, and sends progress and log lines back to the UI thread through Invoke. The
 * installing flag blocks navigation and closing until InstallSucceeded or InstallFailed clears it
 * on the UI thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

namespace ZensaVo
{
    public class SetupForm : Form
    {
        /// <summary>
        /// The lines are joined with "\r\n" into one string that becomes the whole content of
        /// rtbLicense. CheckLicenseBottom measures the position of its last character to decide
        /// when the agreement checkbox may be enabled.
        /// </summary>
        public static readonly string LicenseText = string.Join("\r\n", new string[] {
            "金和视频AI 用户使用协议（占位文本，正式发布前将替换为法务版本）",
            "",
            "【重要提示】",
            "感谢您选择「金和视频AI」软件（以下简称“本软件”）。本协议是您与金和网络科技（以下简称“我们”）之间关于使用本软件的法律协议。",
            "请在安装和使用本软件前，仔细阅读并充分理解本协议的全部内容，特别是免除或限制责任的条款。您勾选“我已阅读并同意”并继续安装，即视为您已阅读、理解并同意本协议的全部内容。",
            "",
            "第一条 软件许可",
            "1.1 我们授予您一项个人的、非独占的、不可转让的许可，用于在您拥有或控制的计算机设备上安装和使用本软件。",
            "1.2 未经书面许可，您不得复制、修改、反向工程、反编译、拆解本软件，不得将本软件用于任何违法用途。",
            "1.3 本软件按“现状”提供，我们不对软件绝对无错误或不中断作出承诺。",
            "",
            "第二条 账号与数据",
            "2.1 使用本软件的部分功能需要您注册并登录账号，您应妥善保管账号及密码，并对账号下的行为负责。",
            "2.2 您创建的项目、提示词、生成的图片与视频等数据默认保存在本机 %APPDATA% 下的 NorroZaAI 目录，由您自行负责备份与合法性。",
            "2.3 卸载软件时默认保留上述数据目录，您也可以在卸载确认界面勾选删除；删除后不可恢复。",
            "",
            "第三条 AI 生成内容规范",
            "3.1 您不得使用本软件生成、传播违反法律法规、侵犯他人肖像权、著作权或其他合法权益的内容。",
            "3.2 您应自行确认上传的参考图片/视频拥有合法使用权；因上传内容引发的纠纷由您自行承担。",
            "3.3 AI 生成结果可能存在偏差，涉及商业发布前请自行审核内容真实性与合规性。",
            "",
            "第四条 服务与收费",
            "4.1 本软件的会员套餐、积分充值等收费功能，具体价格与权益以软件内展示为准。",
            "4.2 充值积分仅用于本软件内消费，除法律法规另有规定外不支持退款。",
            "4.3 第三方模型（如 Seedance、Seedream、DeepSeek 等）的可用性与计费规则可能随服务商调整，我们会通过公告提示。",
            "",
            "第五条 第三方接口与网络",
            "5.1 本软件需要连接您自行配置的 AI 服务接口（或使用演示模式）以完成生成任务，您应妥善保管接口密钥并自行承担调用费用。",
            "5.2 因网络故障、第三方接口调整、不可抗力等非我方原因导致的服务异常，我们将尽力协助处理，但不承担由此产生的间接损失。",
            "",
            "第六条 隐私保护",
            "6.1 我们重视您的隐私，仅在实现软件功能所必需的范围内收集和使用相关信息。",
            "6.2 除完成生成任务所必需外，我们不会向无关第三方披露您的提示词与作品数据，法律法规另有要求的除外。",
            "",
            "第七条 免责声明",
            "7.1 您应自行对使用本软件生成的商业内容负责，本软件提供的分析、模板与建议仅供参考。",
            "7.2 因您误操作、设备故障或第三方软件导致的数据丢失，我们不承担赔偿责任，建议您定期备份数据目录。",
            "",
            "第八条 协议变更与终止",
            "8.1 我们可能适时修订本协议，修订后的协议将在软件内公布，继续使用即视为接受修订内容。",
            "8.2 您可以随时停止使用本软件并通过卸载程序移除本软件。",
            "",
            "第九条 其他",
            "9.1 本协议适用中华人民共和国法律，因本协议产生的争议由双方协商解决。",
            "9.2 本协议中未尽事宜，以软件内公告或双方另行签署的书面协议为准。",
            "",
            "（以上为占位协议文本，仅用于安装程序演示；正式发布前将由法务提供正式版本。）",
        });

        /// <summary>
        /// Host panel inside the card. All five page panels are docked Fill inside it, and
        /// SelectStep makes exactly one of them visible.
        /// </summary>
        private Panel pnlHost;
        private CardPanel card;

        // 五个页面容器
        private Panel pnlWelcome;
        private Panel pnlLicense;
        private Panel pnlPath;
        private Panel pnlProgress;
        private Panel pnlFinish;

        private RoundButton btnNext;
        private RoundButton btnBack;
        private RoundButton btnCancel;
        private RoundButton btnBrowse;
        private Label lblStep;
        private Label lblPathInfo;
        private Label lblPathErr;
        private Label lblPercent;
        private Label lblFile;
        private Label lblFinishDir;
        private RichTextBox rtbLicense;
        private CheckBox chkAgree;
        private CheckBox chkRun;
        private Label lblLicenseTip;
        private TextBox txtPath;
        private TextBox txtLog;
        private OrangeBar bar;

        /// <summary>
        /// Drives SelectStep and every button handler. Step 3 has no Next button, so no click
        /// handler branch is needed for it.
        /// </summary>
        private int currentStep = 0; // 0 欢迎 1 协议 2 路径 3 进度 4 完成
        /// <summary>
        /// Set by StartInstall and cleared only by InstallSucceeded or InstallFailed. While it is
        /// true the Next, Back, Cancel and Browse handlers return early, and OnFormClosing cancels
        /// any close.
        /// </summary>
        private bool installing = false;
        /// <summary>
        /// Once set it stays true, so going back to the license page does not lock the checkbox
        /// again.
        /// </summary>
        private bool licenseAtBottom = false; // 用户是否已滚动阅读到底
        /// <summary>
        /// Empty until ValidatePath succeeds, either with the typed path or with a fallback.
        /// InstallFailed can also replace it with a fallback. The worker, CreateShortcuts and
        /// CloseApp all read it.
        /// </summary>
        private string installDir = "";
        /// <summary>
        /// Receives only the error text from the startup writability probe, which is written to the
        /// diagnostic log.
        /// </summary>
        private string diagErr = "";
        /// <summary>
        /// Filled by LoadPayloadInfo from non-directory zip entries. Both stay 0 if the payload
        /// cannot be read.
        /// </summary>
        private int payloadFileCount = 0;
        private long payloadUncompressed = 0;
        /// <summary>
        /// Read once at startup. It feeds the header and page icons and is written out as app.ico
        /// when the payload does not include one.
        /// </summary>
        private byte[] appIconBytes;

        public SetupForm()
        {
            Text = "金和视频AI 安装程序";
            ClientSize = new Size(720, 520);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            Font = Theme.FontOf(9f);
            // Scaling is turned off so the fixed pixel coordinates used by every Build method are
            // laid out exactly as written.
            AutoScaleMode = AutoScaleMode.None;

            // If the icon cannot be extracted the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { }

            appIconBytes = IcoUtil.GetAppIconBytes();

            InstallUtil.Diag("SetupForm 启动 user=" + Environment.UserName
                + " testRoot=" + (TestMode.Enabled ? TestMode.Root : "(off)")
                + " temp=" + Path.GetTempPath()
                + " default=" + AppInfo.DefaultInstallDir);
            // The writability probe of the default folder's parent is only logged. It does not
            // affect which path is offered.
            InstallUtil.Diag("默认安装目录父级可写=" + InstallUtil.TryEnsureWritable(Path.GetDirectoryName(AppInfo.DefaultInstallDir), out diagErr) + " err=" + diagErr);

            // Must run before BuildCard, because BuildPath calls RequiredSpaceLabel, which reads
            // the totals this computes.
            LoadPayloadInfo();
            BuildHeader();
            BuildCard();
            BuildFooter();
            // Comes last because SelectStep sets the footer buttons and the chkAgree state, which
            // are all created above.
            SelectStep(0);
        }

        /// <summary>
        /// Loads the largest image in the icon bytes, scales it into a size-by-size bitmap and
        /// disposes the source. Returns null when nothing loads, and callers then leave their
        /// PictureBox empty.
        /// </summary>
        private Bitmap AppIconBitmap(int size)
        {
            Bitmap src = IcoUtil.LoadLargest(appIconBytes);
            if (src == null) return null;
            Bitmap adjusted = new Bitmap(src, new Size(size, size));
            src.Dispose();
            return adjusted;
        }

        // ---------------- 布局构建 ----------------

        private void BuildHeader()
        {
            Bitmap icon = AppIconBitmap(36);
            PictureBox pic = new PictureBox();
            pic.Location = new Point(24, 20);
            pic.Size = new Size(36, 36);
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            if (icon != null) pic.Image = icon;
            Controls.Add(pic);

            Label title = new Label();
            title.Text = "金和视频AI 安装程序";
            title.Font = Theme.FontOf(13.0f, FontStyle.Bold);
            title.ForeColor = Theme.Text;
            title.AutoSize = false;
            title.Location = new Point(70, 22);
            title.Size = new Size(380, 28);
            title.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(title);

            Label ver = new Label();
            ver.Text = "版本 " + AppInfo.Version;
            ver.Font = Theme.FontOf(9f);
            ver.ForeColor = Theme.SubText;
            ver.AutoSize = false;
            ver.TextAlign = ContentAlignment.MiddleRight;
            ver.Location = new Point(540, 24);
            ver.Size = new Size(156, 24);
            Controls.Add(ver);
        }

        /// <summary>
        /// The five page panels are created and added to pnlHost before the Build methods run,
        /// because each Build method adds its controls to an existing page.
        /// </summary>
        private void BuildCard()
        {
            card = new CardPanel();
            card.Location = new Point(24, 74);
            card.Size = new Size(672, 368);
            Controls.Add(card);

            pnlHost = new Panel();
            pnlHost.BackColor = Color.White;
            pnlHost.Location = new Point(20, 16);
            // The host fits the card exactly: 20 + 632 + 20 = 672 wide and 16 + 336 + 16 = 368
            // high.
            pnlHost.Size = new Size(PageW, PageH);
            card.Controls.Add(pnlHost);

            pnlWelcome = NewPage();
            pnlLicense = NewPage();
            pnlPath = NewPage();
            pnlProgress = NewPage();
            pnlFinish = NewPage();

            pnlHost.Controls.Add(pnlWelcome);
            pnlHost.Controls.Add(pnlLicense);
            pnlHost.Controls.Add(pnlPath);
            pnlHost.Controls.Add(pnlProgress);
            pnlHost.Controls.Add(pnlFinish);

            BuildWelcome();
            BuildLicense();
            BuildPath();
            BuildProgress();
            BuildFinish();
        }

        private const int PageW = 632;
        private const int PageH = 336;

        /// <summary>
        /// Pages start hidden. SelectStep decides which one is shown.
        /// </summary>
        private Panel NewPage()
        {
            return new Panel { BackColor = Color.White, Dock = DockStyle.Fill, Visible = false };
        }

        /// <summary>
        /// Creates a fixed-size label, aligned middle-left, and adds it to parent. It is returned
        /// so callers can change its alignment or keep it for later updates.
        /// </summary>
        private Label MkLabel(Control parent, string text, int x, int y, int w, int h, float size, FontStyle style, Color color)
        {
            Label l = new Label();
            l.Text = text;
            l.Font = Theme.FontOf(size, style);
            l.ForeColor = color;
            l.AutoSize = false;
            l.Location = new Point(x, y);
            l.Size = new Size(w, h);
            l.TextAlign = ContentAlignment.MiddleLeft;
            parent.Controls.Add(l);
            return l;
        }

        private void BuildWelcome()
        {
            Bitmap icon = AppIconBitmap(92);
            PictureBox pic = new PictureBox();
            pic.Location = new Point(16, 30);
            pic.Size = new Size(92, 92);
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            if (icon != null) pic.Image = icon;
            pnlWelcome.Controls.Add(pic);

            MkLabel(pnlWelcome, "欢迎使用 「金和视频AI」", 128, 30, 480, 36, 19f, FontStyle.Bold, Theme.Text);
            MkLabel(pnlWelcome, "版本 " + AppInfo.Version + "   ·   发布者 金和网络科技", 128, 70, 480, 22, 10f, FontStyle.Regular, Theme.SubText);
            MkLabel(pnlWelcome, "一站式 AI 视频与图像创作工作台", 128, 96, 480, 22, 9.5f, FontStyle.Regular, Theme.SubText);

            Label intro = MkLabel(pnlWelcome,
                "本向导将引导您完成安装，大约需要 1 分钟。\r\n\r\n" +
                "·  安装位置可自定义，支持中文和空格路径\r\n" +
                "·  自动创建桌面与开始菜单快捷方式\r\n" +
                "·  可在「设置 → 应用」中随时卸载\r\n" +
                "·  用户数据保存在 %APPDATA% 下的 NorroZaAI 目录，升级或卸载时默认保留",
                16, 146, 596, 120, 9.5f, FontStyle.Regular, Theme.Text);
            // Top alignment makes the multi-line text start at the top of the label instead of
            // being centered vertically.
            intro.TextAlign = ContentAlignment.TopLeft;

            MkLabel(pnlWelcome, "默认安装位置：" + AppInfo.DefaultInstallDir, 16, 276, 596, 22, 8.5f, FontStyle.Regular, Theme.SubText);
        }

        private void BuildLicense()
        {
            MkLabel(pnlLicense, "用户使用协议", 24, 0, 300, 32, 15f, FontStyle.Bold, Theme.Text);
            MkLabel(pnlLicense, "请向下滚动阅读全部协议内容，阅读到底部后可勾选同意。", 24, 32, 560, 20, 8.5f, FontStyle.Regular, Theme.SubText);

            rtbLicense = new RichTextBox();
            rtbLicense.Location = new Point(24, 58);
            rtbLicense.Size = new Size(584, 196);
            rtbLicense.ReadOnly = true;
            rtbLicense.BorderStyle = BorderStyle.FixedSingle;
            rtbLicense.BackColor = Color.FromArgb(250, 250, 246);
            rtbLicense.ForeColor = Theme.Text;
            rtbLicense.Font = Theme.FontOf(9f);
            rtbLicense.ScrollBars = RichTextBoxScrollBars.Vertical;
            rtbLicense.DetectUrls = false;
            rtbLicense.Text = LicenseText;
            // Scrollbar dragging, keyboard movement and the mouse wheel all lead to
            // CheckLicenseBottom, so reaching the end by any of these means unlocks the checkbox.
            rtbLicense.VScroll += RtbLicenseVScroll;
            rtbLicense.KeyUp += RtbLicenseKeyUp;
            rtbLicense.MouseWheel += RtbLicenseMouseWheel;
            pnlLicense.Controls.Add(rtbLicense);

            chkAgree = new CheckBox();
            chkAgree.Text = "我已阅读并同意《用户使用协议》";
            chkAgree.Font = Theme.FontOf(9.5f);
            chkAgree.ForeColor = Theme.Text;
            chkAgree.Location = new Point(24, 264);
            chkAgree.Size = new Size(360, 26);
            // Stays disabled until CheckLicenseBottom sees that the end of the text is visible.
            chkAgree.Enabled = false;
            chkAgree.CheckedChanged += ChkAgreeChanged;
            pnlLicense.Controls.Add(chkAgree);

            lblLicenseTip = MkLabel(pnlLicense, "（滚动到底部后该选项才会启用）", 24, 292, 400, 20, 8.5f, FontStyle.Regular, Theme.SubText);
        }

        private void BuildPath()
        {
            MkLabel(pnlPath, "选择安装位置", 24, 0, 300, 32, 15f, FontStyle.Bold, Theme.Text);
            MkLabel(pnlPath, "安装程序将把「金和视频AI」安装到以下文件夹，也可以点击「浏览」更换位置。", 24, 32, 584, 20, 8.5f, FontStyle.Regular, Theme.SubText);

            txtPath = new TextBox();
            txtPath.Name = "txtPath";
            txtPath.Location = new Point(24, 62);
            txtPath.Size = new Size(456, 30);
            txtPath.Font = Theme.FontOf(10f);
            txtPath.Text = AppInfo.DefaultInstallDir;
            // Any edit clears the previous validation error through TxtPathChanged.
            txtPath.TextChanged += TxtPathChanged;
            pnlPath.Controls.Add(txtPath);

            btnBrowse = new RoundButton();
            btnBrowse.Name = "btnBrowse";
            btnBrowse.Text = "浏览...";
            btnBrowse.Width = 100;
            btnBrowse.Height = 32;
            btnBrowse.Font = Theme.FontOf(9f);
            btnBrowse.Location = new Point(492, 61);
            btnBrowse.Click += BtnBrowseClick;
            pnlPath.Controls.Add(btnBrowse);

            lblPathInfo = MkLabel(pnlPath, "", 24, 104, 560, 22, 9f, FontStyle.Regular, Theme.SubText);
            lblPathErr = MkLabel(pnlPath, "", 24, 130, 584, 22, 9f, FontStyle.Regular, Theme.Danger);

            Label tips = MkLabel(pnlPath,
                "·  建议保留默认位置，或选择剩余空间充足的磁盘\r\n" +
                "·  路径可以包含中文和空格，请勿使用 : * ? \" < > | 等字符\r\n" +
                "·  若目标位置已存在旧版本，安装程序会提示覆盖升级\r\n" +
                "·  请从「文件资源管理器」双击运行本安装程序；若从聊天窗口/浏览器预览/受限文件夹直接打开，可能因权限限制无法写入",
                24, 168, 584, 128, 8.5f, FontStyle.Regular, Theme.SubText);
            tips.TextAlign = ContentAlignment.TopLeft;

            // Fills lblPathInfo right after it is created, using the totals that LoadPayloadInfo
            // gathered.
            RequiredSpaceLabel();
        }

        /// <summary>
        /// Converts bytes to MB with one decimal. For example, 52,428,800 bytes / 1024 / 1024 gives
        /// "50.0". If the payload could not be read it shows "0.0" and 0 files.
        /// </summary>
        private void RequiredSpaceLabel()
        {
            double mb = payloadUncompressed / 1024.0 / 1024.0;
            lblPathInfo.Text = "所需空间：" + mb.ToString("0.0") + " MB   ·   文件数：" + payloadFileCount + " 个";
        }

        private void BuildProgress()
        {
            MkLabel(pnlProgress, "正在安装 「金和视频AI」", 24, 0, 400, 32, 15f, FontStyle.Bold, Theme.Text);

            // lblPercent and bar are updated only through ApplyProgress, on the UI thread.
            lblPercent = MkLabel(pnlProgress, "0%", 24, 34, 300, 52, 30f, FontStyle.Bold, Theme.Primary);

            bar = new OrangeBar();
            bar.Location = new Point(24, 96);
            bar.Size = new Size(584, 14);
            pnlProgress.Controls.Add(bar);

            lblFile = MkLabel(pnlProgress, "准备安装...", 24, 118, 584, 20, 8.5f, FontStyle.Regular, Theme.SubText);

            // Receives timestamped lines from AppendLog. StartInstall empties it before each
            // attempt.
            txtLog = new TextBox();
            txtLog.Name = "txtLog";
            txtLog.Location = new Point(24, 144);
            txtLog.Size = new Size(584, 176);
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BackColor = Color.FromArgb(250, 250, 246);
            txtLog.ForeColor = Theme.SubText;
            txtLog.BorderStyle = BorderStyle.FixedSingle;
            txtLog.Font = Theme.FontOf(8.5f);
            pnlProgress.Controls.Add(txtLog);
        }

        private void BuildFinish()
        {
            Bitmap icon = AppIconBitmap(76);
            PictureBox pic = new PictureBox();
            pic.Location = new Point(24, 26);
            pic.Size = new Size(76, 76);
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            if (icon != null) pic.Image = icon;
            pnlFinish.Controls.Add(pic);

            MkLabel(pnlFinish, "安装完成", 120, 28, 460, 40, 22f, FontStyle.Bold, Theme.Text);
            MkLabel(pnlFinish, "「金和视频AI」已成功安装到：", 120, 72, 480, 22, 9.5f, FontStyle.Regular, Theme.SubText);

            // Filled with installDir by InstallSucceeded.
            lblFinishDir = MkLabel(pnlFinish, "", 120, 96, 486, 44, 9f, FontStyle.Regular, Theme.Text);
            lblFinishDir.TextAlign = ContentAlignment.TopLeft;

            chkRun = new CheckBox();
            chkRun.Name = "chkRun";
            chkRun.Text = "立即运行 金和视频AI";
            chkRun.Font = Theme.FontOf(10f);
            chkRun.ForeColor = Theme.Text;
            chkRun.Location = new Point(24, 190);
            chkRun.Size = new Size(320, 28);
            // Checked by default. CloseApp launches the installed program only when this is still
            // checked.
            chkRun.Checked = true;
            pnlFinish.Controls.Add(chkRun);

            MkLabel(pnlFinish, "快捷方式已创建。管理员账号请查看开始菜单「安装与部署说明（含管理员账号）」。",
                24, 228, 584, 22, 9f, FontStyle.Regular, Theme.SubText);
        }

        private void BuildFooter()
        {
            lblStep = new Label();
            lblStep.Text = "";
            lblStep.Font = Theme.FontOf(9f);
            lblStep.ForeColor = Theme.Primary;
            lblStep.AutoSize = false;
            lblStep.TextAlign = ContentAlignment.MiddleLeft;
            lblStep.Location = new Point(24, 458);
            lblStep.Size = new Size(260, 32);
            Controls.Add(lblStep);

            btnNext = new RoundButton();
            btnNext.Name = "btnNext";
            btnNext.Primary = true;
            btnNext.Text = "下一步";
            btnNext.Width = 122;
            btnNext.Height = 40;
            btnNext.Font = Theme.FontOf(10f, FontStyle.Bold);
            btnNext.Location = new Point(574, 454);
            btnNext.Click += BtnNextClick;
            Controls.Add(btnNext);

            btnBack = new RoundButton();
            btnBack.Name = "btnBack";
            btnBack.Text = "上一步";
            btnBack.Width = 104;
            btnBack.Height = 40;
            btnBack.Location = new Point(458, 454);
            btnBack.Click += BtnBackClick;
            Controls.Add(btnBack);

            btnCancel = new RoundButton();
            btnCancel.Name = "btnCancel";
            btnCancel.Text = "取消";
            btnCancel.Width = 96;
            btnCancel.Height = 40;
            btnCancel.Location = new Point(350, 454);
            btnCancel.Click += BtnCancelClick;
            Controls.Add(btnCancel);
        }

        // ---------------- 步骤切换 ----------------

        private void SelectStep(int step)
        {
            currentStep = step;
            pnlWelcome.Visible = step == 0;
            pnlLicense.Visible = step == 1;
            pnlPath.Visible = step == 2;
            pnlProgress.Visible = step == 3;
            pnlFinish.Visible = step == 4;

            // Shows the step number starting from 1, so step 2 is displayed as 3 of 5.
            lblStep.Text = "步骤 " + (step + 1) + " / 5";

            btnBack.Visible = (step == 1 || step == 2);
            btnCancel.Visible = step <= 2;
            btnNext.Visible = step != 3;

            btnBack.Enabled = step == 1 || step == 2;
            btnCancel.Enabled = step <= 2;
            btnNext.Enabled = true;

            if (step == 0) btnNext.Text = "下一步";
            else if (step == 1) { btnNext.Text = "下一步"; btnNext.Enabled = chkAgree.Checked; }
            else if (step == 2) btnNext.Text = "安装";
            else if (step == 4) btnNext.Text = "完成";

            Refresh();
        }

        /// <summary>
        /// Advances according to currentStep. The agreement check repeats the rule that keeps Next
        /// disabled, so an unchecked box never reaches step 2.
        /// </summary>
        private void BtnNextClick(object sender, EventArgs e)
        {
            if (installing) return;

            if (currentStep == 0) { SelectStep(1); return; }
            if (currentStep == 1)
            {
                if (!chkAgree.Checked)
                {
                    MessageBox.Show(this, "请先阅读协议并勾选同意。", "金和视频AI 安装程序", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                SelectStep(2);
                return;
            }
            if (currentStep == 2)
            {
                // ValidatePath sets installDir before StartInstall reads it. If validation fails
                // the wizard stays on step 2 and shows the error in lblPathErr.
                if (ValidatePath()) StartInstall();
                return;
            }
            if (currentStep == 4)
            {
                CloseApp(true);
            }
        }

        private void BtnBackClick(object sender, EventArgs e)
        {
            if (installing) return;
            if (currentStep == 1) SelectStep(0);
            else if (currentStep == 2) SelectStep(1);
        }

        private void BtnCancelClick(object sender, EventArgs e)
        {
            if (installing) return;
            DialogResult r = MessageBox.Show(this, "确定要退出安装吗？", "金和视频AI 安装程序", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r == DialogResult.Yes) Close();
        }

        /// <summary>
        /// Starts the main executable from installDir through the shell when asked to and chkRun is
        /// checked. A launch failure shows a warning, but the form still closes.
        /// </summary>
        private void CloseApp(bool launch)
        {
            if (launch && chkRun.Checked)
            {
                try
                {
                    string exe = Path.Combine(installDir, "NorroZaAI.exe");
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = exe,
                        WorkingDirectory = installDir,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "启动程序失败：" + ex.Message, "金和视频AI 安装程序", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            Close();
        }

        // ---------------- 协议滚动到底部检测 ----------------

        private void RtbLicenseVScroll(object sender, EventArgs e) { CheckLicenseBottom(); }
        private void RtbLicenseKeyUp(object sender, KeyEventArgs e) { CheckLicenseBottom(); }
        private void RtbLicenseMouseWheel(object sender, MouseEventArgs e) { CheckLicenseBottom(); }

        /// <summary>
        /// Gets the client coordinates of the last character. If its Y falls between 0 and the
        /// box's client height, the end of the text is on screen. For example, with a box about 196
        /// px high, Y = 150 counts as the bottom, while Y = 900 means more text is still below.
        /// Exceptions are ignored and leave the checkbox locked.
        /// </summary>
        private void CheckLicenseBottom()
        {
            if (licenseAtBottom || rtbLicense == null) return;
            try
            {
                int lastChar = rtbLicense.TextLength;
                // Empty text never unlocks the checkbox.
                if (lastChar <= 0) return;
                Point endPos = rtbLicense.GetPositionFromCharIndex(lastChar - 1);
                if (endPos.Y >= 0 && endPos.Y <= rtbLicense.ClientSize.Height)
                {
                    licenseAtBottom = true;
                    chkAgree.Enabled = true;
                    lblLicenseTip.Text = "已阅读到底部，现在可以勾选同意。";
                }
            }
            catch (Exception) { }
        }

        private void ChkAgreeChanged(object sender, EventArgs e)
        {
            // Limited to step 1 so that changing the box cannot enable Next on any other page.
            if (currentStep == 1) btnNext.Enabled = chkAgree.Checked;
        }

        private void TxtPathChanged(object sender, EventArgs e)
        {
            // Clears any earlier validation message and rewrites the size and file-count line.
            lblPathErr.Text = "";
            RequiredSpaceLabel();
        }

        /// <summary>
        /// Starts the dialog at the current path when it exists. Choosing OK writes the result back
        /// into txtPath, which raises TxtPathChanged.
        /// </summary>
        private void BtnBrowseClick(object sender, EventArgs e)
        {
            if (installing) return;
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.Description = "选择「金和视频AI」的安装位置";
            dlg.ShowNewFolderButton = true;
            if (Directory.Exists(txtPath.Text)) dlg.SelectedPath = txtPath.Text;
            if (dlg.ShowDialog(this) == DialogResult.OK)
                txtPath.Text = dlg.SelectedPath;
        }

        /// <summary>
        /// Returns true only after setting installDir, either to the normalized input or to a
        /// fallback folder. The checks run in order: empty, invalid characters, a root that is not
        /// absolute, confirmation to overwrite an existing install, then a writability test. A
        /// failed writability test escalates to an ACL repair, a second test, and finally a
        /// fallback search.
        /// </summary>
        private bool ValidatePath()
        {
            // Surrounding spaces and trailing backslashes are removed, e.g. "D:\Apps\ " becomes
            // "D:\Apps". A drive root keeps its backslash, since "D:" alone is the drive's current
            // folder.
            string p = txtPath.Text.Trim().TrimEnd('\\');
            if (p.Length == 2 && p[1] == ':') p += "\\";
            lblPathErr.Text = "";
            // The color is reset because the fallback branch below switches it to Theme.Primary
            // for an informational message.
            lblPathErr.ForeColor = Theme.Danger;
            if (p.Length == 0)
            {
                lblPathErr.Text = "请填写安装位置。";
                return false;
            }
            // Checks against the platform's invalid path character set from
            // Path.GetInvalidPathChars.
            char[] invalid = Path.GetInvalidPathChars();
            if (p.IndexOfAny(invalid) >= 0)
            {
                lblPathErr.Text = "路径包含非法字符，请重新选择。";
                return false;
            }
            string root;
            // Any exception from GetPathRoot is reported to the user as a malformed path.
            try { root = Path.GetPathRoot(p); }
            catch (Exception) { lblPathErr.Text = "路径格式不正确，请重新选择。"; return false; }
            // Rejects relative input. "Apps" has an empty root and "\Apps" has root "\" (length
            // 1), while "D:\Apps" yields "D:\".
            // Where the separator is '/' (Mono on Linux), every absolute path has the root "/".
            if (string.IsNullOrEmpty(root) || (root.Length < 2 && !(Path.DirectorySeparatorChar == '/' && root == "/")))
            {
                lblPathErr.Text = "请输入完整路径，例如 D:\\Programs\\NorroZaAI。";
                return false;
            }

            // An existing install is detected by the main executable already being in the folder.
            // Answering No stops validation without showing any error text.
            string existExe = Path.Combine(p, "NorroZaAI.exe");
            if (File.Exists(existExe))
            {
                DialogResult ret = MessageBox.Show(this,
                    "检测到该位置已安装「金和视频AI」：\r\n" + p + "\r\n\r\n是否覆盖升级安装？",
                    "金和视频AI 安装程序", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (ret != DialogResult.Yes) return false;
                // 升级覆盖前先结束正在运行的主程序，避免 IO 锁导致写入失败。
                try { InstallUtil.KillRunningApp(null); } catch (Exception) { }
            }

            // 写入测试，失败时拆解原因并弹窗交互。
            string err;
            // On success this whole block is skipped and the typed path is accepted as it is.
            if (!InstallUtil.TryEnsureWritable(p, out err))
            {
                string firstErr = err;
                InstallUtil.Diag("ValidatePath 首次不可写: " + p + " -> " + err);
                // 先尝试放宽 ACL（对部分权限被收紧的目录有效）
                InstallUtil.TryRepairAcl(p, null);
                if (!InstallUtil.TryEnsureWritable(p, out err))
                {
                    InstallUtil.Diag("ValidatePath 修复权限后仍不可写: " + p + " -> " + err);
                    // 自动使用其它常用可写目录
                    string fb = InstallUtil.FindWritableFallback(p, out err);
                    InstallUtil.Diag("ValidatePath 可写回退目录=" + (fb == null ? "(null)" : fb) + " 最后错误=" + err);
                    // This loop only logs how writable each candidate folder is. It does not
                    // change the result.
                    string[] tried = InstallUtil.FallbackDirs();
                    for (int i = 0; i < tried.Length; i++)
                    {
                        bool ok = InstallUtil.TryEnsureWritable(tried[i], out string te);
                        InstallUtil.Diag("  回退目录 " + tried[i] + " 可写=" + ok + " err=" + te);
                    }
                    // The fallback is accepted on its own: the path box shows it, the message
                    // appears in the Primary color, and returning true starts the install there at
                    // once.
                    if (fb != null)
                    {
                        txtPath.Text = fb;
                        lblPathErr.ForeColor = Theme.Primary;
                        lblPathErr.Text = "原目录无写入权限（可能被系统或安全软件限制），已自动改用可写目录：" + fb;
                        installDir = fb;
                        return true;
                    }
                    lblPathErr.Text = "该目录无法写入，且自动尝试的常用可写目录均被拒绝。请按弹窗提示操作。原因：" + firstErr;
                    // warnedRestricted limits the long dialog to one appearance per run. Later
                    // failures only update lblPathErr.
                    if (!warnedRestricted)
                    {
                        warnedRestricted = true;
                        MessageBox.Show(this,
                            "无法写入安装目录，且自动尝试的所有常用可写目录也都被拒绝。\r\n\r\n" +
                            "安装位置：" + p + "\r\n" +
                            "错误信息：" + firstErr + "\r\n" +
                            "（自动回退最后错误：" + err + "）\r\n\r\n" +
                            "常见原因：\r\n" +
                            "· 安装程序是从聊天窗口、浏览器预览窗口或受限文件夹中直接打开的；\r\n" +
                            "· 安全软件（360 / 火绒等）拦截了程序写入；\r\n" +
                            "· 系统策略限制了当前用户的写入权限。\r\n\r\n" +
                            "请按以下步骤操作：\r\n" +
                            "1) 关闭本安装程序；\r\n" +
                            "2) 打开「此电脑」，进入安装包所在的文件夹；\r\n" +
                            "3) 右键安装包 → 复制，再到桌面空白处右键 → 粘贴；\r\n" +
                            "4) 在桌面双击安装包运行（如仍被拦，右键「以管理员身份运行」）；\r\n" +
                            "5) 仍失败请暂时退出 360/火绒等安全软件后再试，或使用便携版（解压后直接双击 NorroZaAI.exe）。\r\n\r\n" +
                            "提示：请不要从聊天/网页的文件夹预览中直接打开安装包。",
                            "受限制的运行环境", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    return false;
                }
            }
            installDir = p;
            InstallUtil.Diag("ValidatePath 可写: " + p);
            return true;
        }

        /// <summary>
        /// Only ever set from false to true, inside ValidatePath.
        /// </summary>
        private bool warnedRestricted = false;

        // ---------------- 安装包信息 ----------------

        private Stream GetPayloadStream()
        {
            // Each call opens a new stream on the embedded "payload.zip" resource, and the caller
            // disposes it. This lets LoadPayloadInfo and InstallWorker read the payload
            // separately. A missing resource throws.
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
            if (s == null) throw new InvalidOperationException("安装包数据缺失（payload.zip），无法安装。");
            return s;
        }

        /// <summary>
        /// Entries with an empty Name are directory entries, whose full name ends in '/'. Only file
        /// entries are counted, and their uncompressed Length values are summed.
        /// </summary>
        private void LoadPayloadInfo()
        {
            try
            {
                using (Stream s = GetPayloadStream())
                using (ZipArchive a = new ZipArchive(s, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry en in a.Entries)
                    {
                        if (en.Name.Length == 0) continue; // 目录项
                        payloadFileCount++;
                        payloadUncompressed += en.Length;
                    }
                }
            }
            catch (Exception ex)
            {
                // The dialog has no owner window because this runs from the constructor, before
                // the form is shown.
                MessageBox.Show("读取安装包数据失败：" + ex.Message, "金和视频AI 安装程序", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The close is queued once the form loads instead of called inline because this
                // runs from the constructor, where no window handle exists yet.
                MethodInvoker closeAction = delegate { Close(); };
                Load += delegate { BeginInvoke(closeAction); };
            }
        }

        // ---------------- 安装执行 ----------------

        private void StartInstall()
        {
            if (installing) return;
            installing = true;
            btnNext.Enabled = false;
            btnBack.Enabled = false;
            btnCancel.Enabled = false;
            txtLog.Text = "";
            bar.Value = 0;
            lblPercent.Text = "0%";
            lblFile.Text = "准备安装...";
            SelectStep(3);
            btnNext.Enabled = false;
            btnBack.Enabled = false;
            btnCancel.Enabled = false;

            // The worker runs on a thread-pool thread. It catches its own exceptions and reports
            // back only through Invoke.
            Task.Factory.StartNew(() => InstallWorker());
        }

        /// <summary>
        /// Integer division drops the remainder. For example, 52,428,800 bytes becomes 51,200 KB,
        /// which is passed to UninstallEntry.Write.
        /// </summary>
        private long EstimatePayloadKb()
        {
            return payloadUncompressed / 1024;
        }

        /// <summary>
        /// Runs off the UI thread. The order is: stop the running app, confirm the folder can be
        /// written, extract the files, write the icon, create shortcuts, write the uninstall entry,
        /// then invoke InstallSucceeded. Any exception goes to InstallFailed instead.
        /// </summary>
        private void InstallWorker()
        {
            try
            {
                Log("开始安装到：" + installDir);
                InstallUtil.KillRunningApp(delegate(string m) { Log(m); });

                string err;
                if (!InstallUtil.TryEnsureWritable(installDir, out err))
                {
                    Log("目录不可写，尝试修复权限：" + err);
                    InstallUtil.TryRepairAcl(installDir, delegate(string m) { Log(m); });
                    if (!InstallUtil.TryEnsureWritable(installDir, out err))
                    {
                        // Thrown as UnauthorizedAccessException so that InstallFailed takes its
                        // permission branch and offers a fallback folder.
                        throw new UnauthorizedAccessException("无法写入安装目录：" + installDir + "\r\n原因：" + err);
                    }
                }

                // The first pass counts file entries so that each extracted file can be turned
                // into a percentage.
                int total = 0;
                using (Stream s = GetPayloadStream())
                using (ZipArchive a = new ZipArchive(s, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry en in a.Entries)
                        if (en.Name.Length > 0) total++;
                    if (total <= 0) throw new InvalidOperationException("安装包内容为空。");

                    int processed = 0;
                    foreach (ZipArchiveEntry en in a.Entries)
                    {
                        if (en.Name.Length == 0) continue;
                        // Zip entry names use '/', which is converted to '\\' before the name is
                        // combined with installDir.
                        string rel = en.FullName.Replace('/', '\\');
                        if (rel.IndexOf("..", StringComparison.Ordinal) >= 0) continue; // 防路径穿越
                        string dest = Path.Combine(installDir, rel);
                        string destDir = Path.GetDirectoryName(dest);
                        // Parent folders are created as needed, because file entries can appear
                        // without their own directory entries.
                        if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                            Directory.CreateDirectory(destDir);

                        // Extraction fills 0–90%. For example, with 200 files, 50 done gives 50 *
                        // 90 / 200 = 22%. The long multiplier keeps processed * 90 from
                        // overflowing an int.
                        Report((int)(processed * 90L / total), "当前文件：" + rel);
                        Log("解压 " + rel);

                        using (Stream es = en.Open())
                        using (FileStream fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buf = new byte[64 * 1024];
                            int n;
                            while ((n = es.Read(buf, 0, buf.Length)) > 0)
                                fs.Write(buf, 0, n);
                        }
                        processed++;
                        Report((int)(processed * 90L / total), null);
                        // Payloads with fewer than 40 files pause 120 ms per file so the progress
                        // can be seen. For example, 10 files add 1.2 seconds.
                        if (total < 40) Thread.Sleep(120);
                    }
                }

                // The remaining steps report fixed values: 92, 95, 98 and then 100.
                Report(92, "正在写入程序图标...");
                string icoPath = Path.Combine(installDir, "app.ico");
                // Writes app.ico only when the payload did not supply one and icon bytes were
                // loaded.
                if (!File.Exists(icoPath) && appIconBytes != null)
                {
                    File.WriteAllBytes(icoPath, appIconBytes);
                    Log("写入图标 app.ico");
                }

                Report(95, "正在创建快捷方式...");
                CreateShortcuts();
                Log("已创建桌面快捷方式");
                Log("已创建开始菜单快捷方式");

                Report(98, "正在写入卸载信息...");
                UninstallEntry.Write(installDir, EstimatePayloadKb(), delegate(string m) { Log(m); });
                Log("已写入卸载注册表项");

                Report(100, "安装完成");
                Log("安装完成，用时正常。");
                // Invoke waits until InstallSucceeded has run on the UI thread.
                Invoke(new MethodInvoker(InstallSucceeded));
            }
            catch (Exception ex)
            {
                InstallUtil.Diag("InstallWorker 失败: " + ex.ToString());
                // If the form is already gone, Invoke throws, and that error is swallowed because
                // the worker is ending anyway.
                try { Invoke(new Action<Exception>(InstallFailed), ex); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The desktop and Start menu folders come from TestMode. The app shortcut is always
        /// created in both places. The uninstall and documentation shortcuts are created only when
        /// Uninstall.exe or the documentation file exists in installDir. Every shortcut uses
        /// app.ico as its icon.
        /// </summary>
        private void CreateShortcuts()
        {
            string exe = Path.Combine(installDir, "NorroZaAI.exe");
            string ico = Path.Combine(installDir, "app.ico");
            string uninstall = Path.Combine(installDir, "Uninstall.exe");
            string desktop = TestMode.DesktopDir;
            string startMenu = TestMode.StartMenuDir;

            string deskLnk = Path.Combine(desktop, "金和视频AI.lnk");
            ShellLink.Create(deskLnk, exe, installDir, ico, "金和视频AI");

            string sdir = Path.Combine(startMenu, "金和视频AI");
            string lnkApp = Path.Combine(sdir, "金和视频AI.lnk");
            string lnkUn = Path.Combine(sdir, "卸载 金和视频AI.lnk");
            ShellLink.Create(lnkApp, exe, installDir, ico, "金和视频AI");
            if (File.Exists(uninstall))
                ShellLink.Create(lnkUn, uninstall, installDir, ico, "卸载 金和视频AI");

            // 管理员账号/部署说明（若包内有该文档）
            string txtDoc = Path.Combine(installDir, "安装与部署说明.md");
            if (File.Exists(txtDoc))
                ShellLink.Create(Path.Combine(sdir, "安装与部署说明（含管理员账号）.lnk"), txtDoc, installDir, ico, "金和视频AI 安装与部署说明");

            if (TestMode.Enabled)
                Log("测试模式: 快捷方式写入 " + desktop);
        }

        private void InstallSucceeded()
        {
            // installing is cleared before SelectStep so that the next Next click reaches the
            // step-4 branch, and so that closing is no longer blocked.
            installing = false;
            lblFinishDir.Text = installDir;
            SelectStep(4);
            btnNext.Enabled = true;
            btnNext.Text = "完成";
        }

        /// <summary>
        /// Runs on the UI thread through Invoke. installing is cleared first, because StartInstall
        /// returns early and Close is cancelled while it is true.
        /// </summary>
        private void InstallFailed(Exception ex)
        {
            installing = false;
            btnNext.Enabled = false;
            btnBack.Enabled = false;
            btnCancel.Enabled = true;

            // IOException, which includes locked files, is handled the same way as an access
            // denial.
            bool isAccess = (ex is UnauthorizedAccessException) || (ex is IOException);
            if (isAccess)
            {
                // 查找可写的备用目录
                string err;
                string fb = InstallUtil.FindWritableFallback(installDir, out err);
                string extra = fb != null
                    ? "\r\n\r\n点击「重试」将自动改用可写目录重新安装：\r\n" + fb
                    : "\r\n\r\n未找到自动可用的可写目录，请点击「忽略」返回上一步手动更换安装位置。";
                DialogResult r = MessageBox.Show(this,
                    "安装失败：无法写入安装目录。\r\n" + installDir +
                    "\r\n\r\n可能原因：\r\n· 当前目录权限不足\r\n· 安全软件（如 360 / 火绒）拦截了写入" +
                    "\r\n· 安装包是从受限文件夹或沙箱中启动的" +
                    "\r\n\r\n建议：把安装包复制到桌面后重新双击运行，或右键「以管理员身份运行」。" +
                    extra + "\r\n\r\n[重试] 自动更换可写目录重装\r\n[忽略] 返回上一步手动更改目录\r\n[中止] 退出安装",
                    "安装失败 - 权限不足", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning);
                // Retry with a fallback restarts the install there immediately. Retry without one
                // behaves like Ignore and returns to the location page. Abort closes the form.
                if (r == DialogResult.Retry)
                {
                    if (fb != null)
                    {
                        installDir = fb;
                        txtPath.Text = fb;
                        Log("自动切换安装目录：" + fb);
                        StartInstall();
                        return;
                    }
                    SelectStep(2);
                    btnNext.Enabled = true;
                }
                else if (r == DialogResult.Ignore)
                {
                    SelectStep(2);
                    btnNext.Enabled = true;
                }
                else
                    Close();
                return;
            }
            DialogResult dr = MessageBox.Show(this,
                "安装失败：\r\n" + ex.Message + "\r\n\r\n您可以点击「重试」重新安装，或点击「取消」退出。",
                "安装失败", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
            // Other failures offer a retry into the same installDir, or closing the form.
            if (dr == DialogResult.Retry) StartInstall();
            else Close();
        }

        private delegate void ReportDelegate(int percent, string fileText);

        /// <summary>
        /// Called from the worker thread. It does nothing once the form is disposed or has no
        /// handle, and Invoke errors are swallowed so that closing the form cannot crash the
        /// worker.
        /// </summary>
        private void Report(int percent, string fileText)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { Invoke(new ReportDelegate(ApplyProgress), percent, fileText); }
            catch (Exception) { }
        }

        private void ApplyProgress(int percent, string fileText)
        {
            // Receives only the values passed by InstallWorker, which stay between 0 and 100.
            bar.Value = percent;
            lblPercent.Text = percent + "%";
            if (fileText != null) lblFile.Text = fileText;
        }

        /// <summary>
        /// Null lines are dropped. Otherwise it works like Report: it marshals the line to
        /// AppendLog and skips the call when the form has no usable handle.
        /// </summary>
        private void Log(string line)
        {
            if (line == null) return;
            if (IsDisposed || !IsHandleCreated) return;
            try { Invoke(new Action<string>(AppendLog), line); }
            catch (Exception) { }
        }

        private void AppendLog(string line)
        {
            // Each line is prefixed with the local time in 24-hour HH:mm:ss format and ends with
            // CRLF.
            txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line + "\r\n");
        }

        /// <summary>
        /// Blocks every way of closing, including the title-bar button and Close calls, while an
        /// install is running.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (installing)
            {
                e.Cancel = true;
                MessageBox.Show(this, "安装正在进行，请等待完成。", "金和视频AI 安装程序", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The icon probe only writes a diagnostic line, so any failure in it is ignored.
            try { LogoProbe(); } catch (Exception) { }
        }

        /// <summary>
        /// Logs how many icon bytes there are, whether a bitmap could be loaded, and its size. The
        /// bitmap is disposed right after logging.
        /// </summary>
        private void LogoProbe()
        {
            using (Bitmap b = IcoUtil.LoadLargest(appIconBytes))
            {
                InstallUtil.Diag("LogoProbe 图标字节=" + (appIconBytes == null ? 0 : appIconBytes.Length)
                    + " 已加载=" + (b != null) + (b != null ? " " + b.Width + "x" + b.Height : ""));
            }
        }
    }
}
