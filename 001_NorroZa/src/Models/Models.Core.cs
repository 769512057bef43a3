using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace NorroZa.Models
{
    // ── 用户 ──
    public class User
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string NickName { get; set; }
        public string PasswordHash { get; set; }
        public string Role { get; set; }            // admin / user
        public string Status { get; set; }          // active / disabled
        public string InviteCode { get; set; }
        public int Points { get; set; }
        public int GiftPoints { get; set; }
        public decimal Balance { get; set; }
        public string MembershipTier { get; set; }  // "", plus, pro, max, ultra, studio
        public DateTime MembershipExpireAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime LastLoginAt { get; set; }
        public int AvatarColor { get; set; }        // 头像配色序号
        public bool EmailVerified { get; set; }
        public string InvitedBy { get; set; }       // 邀请人邮箱
        public string Signature { get; set; }
        /// <summary>
        /// A new user is an active ordinary user with no membership: MembershipExpireAt stays at
        /// DateTime.MinValue, which BuildMembership reads as not active.
        /// </summary>
        public User()
        {
            Id = ""; Email = ""; NickName = ""; PasswordHash = ""; Role = "user"; Status = "active"; InviteCode = "";
            MembershipTier = ""; InvitedBy = ""; Signature = ""; CreatedAt = DateTime.Now;
        }

        // The computed members below are not stored; ScriptIgnore keeps them out of data.json.
        /// <summary>Same test as AuthService.IsAdmin.</summary>
        [ScriptIgnore]
        public bool IsAdmin { get { return Role == "admin"; } }
        [ScriptIgnore]
        public bool IsDisabled { get { return Status == "disabled"; } }
        /// <summary>
        /// The nickname, or the part of the email before "@" when no nickname is set (the same
        /// fallback registration uses). Empty when both are empty.
        /// </summary>
        [ScriptIgnore]
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(NickName)) return NickName;
                return string.IsNullOrEmpty(Email) ? "" : Email.Split('@')[0];
            }
        }
        /// <summary>Own points plus gift points, as BillingService.TotalPoints computes.</summary>
        [ScriptIgnore]
        public int TotalPoints { get { return Points + GiftPoints; } }
    }

    // ── 模型目录 ──
    public class ModelDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }            // image / video / text
        public string Series { get; set; }
        public string Vendor { get; set; }
        public string Description { get; set; }
        public string ApiModel { get; set; }        // 上游模型 ID
        public int Points { get; set; }             // 图片单张 / 视频每 5 秒
        public string Sizes { get; set; }           // 逗号分隔，例如 1K,2K,4K
        public string Ratios { get; set; }          // 逗号分隔，例如 1:1,16:9
        public int MaxRefs { get; set; }
        public int Sort { get; set; }
        public bool Enabled { get; set; }
        public bool IsDefault { get; set; }
        public bool SupportsText { get; set; }
        public bool SupportsImage { get; set; }
        public int MinDuration { get; set; }
        public int MaxDuration { get; set; }
        public int DefaultDuration { get; set; }
        /// <summary>
        /// Sizes and Ratios start empty rather than null, because their readers call string
        /// methods on them without a null check. A new model defaults to the "image" kind.
        /// </summary>
        public ModelDef()
        {
            Id = ""; Name = ""; Kind = "image"; Series = ""; Vendor = ""; Description = ""; ApiModel = "";
            Sizes = ""; Ratios = "";
        }

        [ScriptIgnore]
        public string[] RatioList { get { return Split(Ratios); } }
        [ScriptIgnore]
        public string[] SizeList { get { return Split(Sizes); } }

        /// <summary>
        /// Splits a comma-separated list, trimming each item and dropping empty ones. Null or
        /// empty input gives an empty array, never null.
        /// </summary>
        public static string[] Split(string csv)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrEmpty(csv)) return list.ToArray();
            string[] parts = csv.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                if (p.Length > 0) list.Add(p);
            }
            return list.ToArray();
        }
    }

    // ── 充值套餐 ──
    public class RechargeOffer
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public decimal Amount { get; set; }
        public int Points { get; set; }
        public string MembershipTier { get; set; }  // "" 表示不含会员
        public int MembershipDays { get; set; }
        public bool FirstOnly { get; set; }
        public bool Hot { get; set; }
        public int Sort { get; set; }
        public RechargeOffer() { Id = ""; Title = ""; Description = ""; MembershipTier = ""; }
    }

    // ── 生成任务 ──
    public class GenerationTask
    {
        public string Id { get; set; }
        public string UserEmail { get; set; }
        public string Prompt { get; set; }
        public string Mode { get; set; }            // image / video
        public string ModelId { get; set; }
        public string ModelName { get; set; }
        public string Ratio { get; set; }
        public string Size { get; set; }
        public int Count { get; set; }
        public int Duration { get; set; }           // 秒，仅视频
        public string Status { get; set; }          // 排队中 / 生成中 / 已完成 / 失败 / 已取消
        public int Progress { get; set; }
        public int Cost { get; set; }
        public string ProjectId { get; set; }
        public string FolderId { get; set; }
        public string ToolKey { get; set; }
        public bool Demo { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime FinishedAt { get; set; }
        public List<string> AssetIds { get; set; }
        public string RefIds { get; set; }          // 逗号分隔的参考资产ID
        public string RemoteId { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// AssetIds starts as an empty list, so results can be added without a null check. A new
        /// task has an empty status until Submit queues it as "排队中".
        /// </summary>
        public GenerationTask()
        {
            Id = ""; UserEmail = ""; Prompt = ""; Mode = ""; ModelId = ""; ModelName = ""; Ratio = ""; Size = "";
            Status = ""; ProjectId = ""; FolderId = ""; ToolKey = ""; RefIds = ""; RemoteId = ""; Error = "";
            AssetIds = new List<string>(); CreatedAt = DateTime.Now;
        }

        /// <summary>Queued or generating; the other statuses are final.</summary>
        [ScriptIgnore]
        public bool IsRunning { get { return Status == "排队中" || Status == "生成中"; } }
    }

    // ── 作品资产 ──
    public class Asset
    {
        public string Id { get; set; }
        public string UserEmail { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }            // image / video
        public string FilePath { get; set; }
        public string CoverPath { get; set; }
        public string Prompt { get; set; }
        public string ModelName { get; set; }
        public string TaskId { get; set; }
        public string ProjectId { get; set; }
        public string FolderId { get; set; }
        public string ToolKey { get; set; }
        public bool Demo { get; set; }
        public bool Favorite { get; set; }
        public string SizeText { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Duration { get; set; }           // 秒
        public long FileSize { get; set; }
        public string RemoteUrl { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// TaskId starts as "" because imported assets never set it, and the video page uses it
        /// as a dictionary key.
        /// </summary>
        public Asset()
        {
            Id = ""; UserEmail = ""; Name = ""; Kind = ""; FilePath = ""; CoverPath = ""; Prompt = ""; ModelName = "";
            TaskId = ""; ProjectId = ""; FolderId = ""; ToolKey = ""; SizeText = ""; RemoteUrl = ""; CreatedAt = DateTime.Now;
        }

        /// <summary>The image shown for this asset: see Store.AssetImagePath.</summary>
        [ScriptIgnore]
        public string StoragePath { get { return NorroZa.Services.Store.AssetImagePath(this); } }
    }

    // ── 项目 ──
    public class Project
    {
        public string Id { get; set; }
        public string UserEmail { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }            // generate / canvas
        public string Prompt { get; set; }
        public string CoverPath { get; set; }
        public string FolderId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public List<CanvasNode> Nodes { get; set; }
        /// <summary>
        /// CoverPath starts as "" and Nodes as an empty list: seeding reads CoverPath.Length and
        /// canvas code adds nodes to a newly created project.
        /// </summary>
        public Project()
        {
            Id = ""; UserEmail = ""; Name = ""; Type = "generate"; Prompt = ""; CoverPath = ""; FolderId = "";
            CreatedAt = DateTime.Now; UpdatedAt = DateTime.Now; Nodes = new List<CanvasNode>();
        }
    }

    // ── 文件夹 ──
    public class Folder
    {
        public string Id { get; set; }
        public string UserEmail { get; set; }
        public string Name { get; set; }
        public DateTime CreatedAt { get; set; }
        public Folder() { Id = ""; UserEmail = ""; Name = ""; CreatedAt = DateTime.Now; }
    }

    // ── 积分流水 ──
    public class PointsTx
    {
        public string Id { get; set; }
        public string UserEmail { get; set; }
        public string Type { get; set; }            // 充值 / 消费 / 赠送 / 邀请 / 退款 / 管理员调整
        public string Description { get; set; }
        public int Change { get; set; }             // 正数为增加，负数为扣减
        public int Balance { get; set; }            // 变动后的总积分
        public string RefId { get; set; }
        public DateTime CreatedAt { get; set; }
        public PointsTx() { Id = ""; UserEmail = ""; Type = ""; Description = ""; RefId = ""; CreatedAt = DateTime.Now; }
    }

    // ── 画布节点 ──
    public class CanvasNode
    {
        public string AssetId { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public double H { get; set; }
        public CanvasNode() { AssetId = ""; }
    }
}
