/*
 * Holds the loaded AppData and one instance of each service, each built with this context. The
 * Pending fields carry studio parameters from whichever page opens the studio to the studio page.
 * UI calls go through the shell window when Shell is set. Without it, the dialog helpers fall back
 * to standalone windows, while toast, navigation and header refresh do nothing.
 */
using System.Windows;
using NorroZa.Models;
using NorroZa.Services;

namespace NorroZa.Shell
{
    /// <summary>应用级上下文：全局服务与数据访问入口。</summary>
    public sealed class AppCtx
    {
        public AppData Data;
        public AuthService Auth;
        public BillingService Billing;
        public InviteService Invite;
        public AnnounceService Announce;
        public TemplateService Templates;
        public UpdateService Update;
        public ApiGateway ApiGateway;
        public GenerationService Generation;
        public LibraryService Library;
        public ShellWindow Shell;
        public string CurrentPageKey;
        public string PendingProjectId;     // 工作台待打开项目
        public string PendingPrompt;        // 待注入的提示词
        public string PendingToolKey;
        public string PendingFolderId;      // 工作台默认的文件夹ID
        public string PendingModelId;       // 工作台待定位的模型
        public string PendingRatio;
        public string PendingSize;
        public int PendingCount = 0;
        public int PendingDuration = 0;
        public string PendingRefIds;        // 带入的参考资产ID
        public bool PendingAutoSubmit;       // 打开工作台时是否直接开始生成

        public AppCtx() { Init(); }

        public bool IsAdmin { get { return Auth != null && Auth.IsAdmin; } }
        /// <summary>
        /// With no Auth this returns a new empty MembershipInfo on each read rather than null.
        /// </summary>
        public MembershipInfo Membership { get { return Auth != null ? Auth.Membership : new MembershipInfo(); } }
        public User CurrentUser { get { return Auth != null ? Auth.CurrentUser : null; } }

        /// <summary>
        /// Data is loaded before any service is built, so each constructor receives a context whose
        /// Data is already set. The generation service is created after the others and started
        /// last. Calling Init again reloads the file and replaces every service.
        /// </summary>
        public void Init()
        {
            Data = Store.Load();
            Auth = new AuthService(this);
            Billing = new BillingService(this);
            Invite = new InviteService(this);
            Announce = new AnnounceService(this);
            Templates = new TemplateService(this);
            Update = new UpdateService(this);
            ApiGateway = new ApiGateway(this);
            Library = new LibraryService(this);
            Generation = new GenerationService(this);
            Generation.Start();
            CurrentPageKey = "home";
        }

        public void Save()
        {
            Store.Save(Data);
        }

        public void Toast(string msg)
        {
            if (Shell != null) Shell.ShowToast(msg);
        }

        public void Navigate(string pageKey)
        {
            if (Shell != null) Shell.Navigate(pageKey);
        }
        /// <summary>打开工作台，可附带项目ID/提示词/文件夹ID。</summary>
        public void OpenStudio(string projectId, string prompt, string folderId)
        {
            // Only these three fields and the auto-submit flag are reset; model, ratio, size,
            // count, duration and reference ids keep whatever an earlier OpenStudioWith left. Null
            // arguments become empty strings.
            PendingProjectId = projectId ?? "";
            PendingPrompt = prompt ?? "";
            PendingFolderId = folderId ?? "";
            PendingAutoSubmit = false;
            Navigate("studio");
        }
        public void OpenStudioWith(string projectId, string prompt, string folderId, string modelId,
            string ratio, string size, int count, int duration, string refIds)
        {
            PendingProjectId = projectId ?? "";
            PendingPrompt = prompt ?? "";
            PendingFolderId = folderId ?? "";
            PendingModelId = modelId ?? "";
            PendingRatio = ratio ?? "";
            PendingSize = size ?? "";
            PendingCount = count;
            PendingDuration = duration;
            PendingRefIds = refIds ?? "";
            // Auto-submit is set only on this path, so the studio begins generating with these
            // values when it opens; count and duration are stored as given, zero included.
            PendingAutoSubmit = true;
            Navigate("studio");
        }
        /// <summary>测试接口连接（text / image / video）：返回是否成功，message 为结果说明，ms 为用时（毫秒）。</summary>
        public bool TestConnection(string kind, out string message, out int ms)
        {
            // TestAsync turns every failure into a result with Ok false, so .Result does not throw.
            // It blocks until the test ends, so callers run it off the UI thread.
            ApiTestResult r = ApiGateway.TestAsync(kind).Result;
            message = r.Message;
            // The cast truncates the elapsed time to whole milliseconds.
            ms = (int)r.ElapsedMs;
            return r.Ok;
        }
        public void RefreshHeader()
        {
            if (Shell != null) Shell.RefreshHeader();
        }

        public bool Confirm(string title, string msg)
        {
            return Dialogs.Confirm(title, msg);
        }
        public void Alert(string title, string msg)
        {
            Dialogs.Alert(title, msg);
        }
        public void ShowDialog(string title, FrameworkElement content, double w, double h)
        {
            // With a shell the content appears inside the shell window; without one a separate
            // modal window opens and blocks until closed. CloseDialog makes the same test, so it
            // reaches the matching kind only if Shell is unchanged between the two calls.
            if (Shell != null)
                Shell.ShowDialogContent(title, content, w, h);
            else
                Dialogs.Show(title, content, w, h);
        }
        public void CloseDialog()
        {
            if (Shell != null)
                Shell.CloseDialogContent();
            else
                Dialogs.Close();
        }
        /// <summary>跳转到资产库并提示。</summary>
        public void OpenAssetPreview(Asset asset)
        {
            // Switches to the asset page and, with a shell, also shows a toast; both calls do
            // nothing without one.
            Navigate("assets");
            if (Shell != null) Shell.ShowToast("已定位到资产库");
        }
        /// <summary>要求已登录，否则提示。</summary>
        public bool RequireLogin()
        {
            // Auth must already be set, as Init does; when the user is not logged in, the modal
            // alert blocks before false is returned.
            if (Auth.IsLoggedIn) return true;
            Alert("请先登录", "登录后即可继续创作。");
            return false;
        }
    }
}
