/*
 * Plain data classes for one workspace: recharge orders, announcements, invite records, prompt
 * templates, API and site settings, call logs and membership state. AppData gathers them into one
 * object with a list per kind of record. Each constructor sets its defaults so that a new object
 * can be used right away. Most string fields start empty, and every list in AppData starts as a
 * new empty list. Creation times come from the local clock. Only ApiSettings and MembershipInfo
 * hold logic: read-only properties computed from their other fields.
 */
using System;
using System.Collections.Generic;

namespace NorroZa.Models
{
    // ── 充值订单 ──
    public class RechargeOrder
    {
        public string Id { get; set; }
        public string UserEmail { get; set; }
        public string OfferId { get; set; }
        public string Title { get; set; }
        public decimal Amount { get; set; }
        public int Points { get; set; }
        public string MembershipTier { get; set; }
        public int MembershipDays { get; set; }
        public string PayMethod { get; set; }
        public string Status { get; set; }
        public string TransactionId { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// PaidAt is a non-nullable DateTime, so an order that no one has paid holds
        /// DateTime.MinValue here.
        /// </summary>
        public DateTime PaidAt { get; set; }
        public RechargeOrder()
        {
            // A new order starts with PayMethod "演示支付" and Status "待支付". Amount, Points and
            // MembershipDays stay zero. MembershipTier is not set here.
            Id = ""; UserEmail = ""; OfferId = ""; Title = ""; PayMethod = "演示支付";
            Status = "待支付"; TransactionId = ""; CreatedAt = DateTime.Now;
        }
    }

    // ── 公告 ──
    public class Announcement
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string Type { get; set; }
        public bool Pinned { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// ReadBy is created in the constructor even though it is declared below, so callers can
        /// add to it without a null check. Pinned starts false and Type starts as "公告".
        /// </summary>
        public Announcement() { Id = ""; Title = ""; Content = ""; Type = "公告"; ReadBy = new List<string>(); CreatedAt = DateTime.Now; }
        public List<string> ReadBy { get; set; }
    }

    // ── 邀请 ──
    public class InviteRecord
    {
        public string Id { get; set; }
        public string UserEmail { get; set; }       // 邀请人
        public string InviteeEmail { get; set; }    // 被邀请人
        public string InviteeNick { get; set; }
        public int RewardPoints { get; set; }
        public string Status { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Status starts as "有效" and RewardPoints starts at zero until a caller sets them.
        /// </summary>
        public InviteRecord() { Id = ""; UserEmail = ""; InviteeEmail = ""; InviteeNick = ""; Status = "有效"; CreatedAt = DateTime.Now; }
    }

    // ── 提示词模板 ──
    public class PromptTemplate
    {
        public string Id { get; set; }
        public string UserEmail { get; set; }
        public string Name { get; set; }
        public string Prompt { get; set; }
        public string Kind { get; set; }
        public bool Public { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Kind defaults to "image" and Public to false, so a template is private unless a caller
        /// sets Public.
        /// </summary>
        public PromptTemplate() { Id = ""; UserEmail = ""; Name = ""; Prompt = ""; Kind = "image"; CreatedAt = DateTime.Now; }
    }

    // ── API 与站点设置 ──
    public class ApiSettings
    {
        public string TextBaseUrl { get; set; }
        public string TextApiKey { get; set; }
        public string TextModel { get; set; }
        public string VisionModel { get; set; }
        public string ImageProvider { get; set; }
        public string ImageBaseUrl { get; set; }
        public string ImageApiKey { get; set; }
        public string ImageModel { get; set; }
        public string VideoProvider { get; set; }
        public string VideoBaseUrl { get; set; }
        public string VideoApiKey { get; set; }
        public string VideoModel { get; set; }
        public int PollSeconds { get; set; }
        public string WechatAppId { get; set; }
        public string WechatMchId { get; set; }
        public string WechatApiV3Key { get; set; }
        public string WechatCertPath { get; set; }
        public string WechatSerialNo { get; set; }
        public bool WechatEnabled { get; set; }
        public string FfmpegPath { get; set; }
        public int TimeoutSeconds { get; set; }
        public bool DemoFallback { get; set; }
        public string ProxyUrl { get; set; }
        public ApiSettings()
        {
            // With these defaults TextConfigured is false because TextApiKey is empty. Both
            // providers are "demo", so ImageConfigured and VideoConfigured are false as well. The
            // nonempty base URLs and model names alone do not enable anything.
            TextBaseUrl = "https://api.deepseek.com/v1"; TextApiKey = ""; TextModel = "deepseek-chat"; VisionModel = "";
            ImageProvider = "demo"; ImageBaseUrl = "https://api.openai.com/v1"; ImageApiKey = ""; ImageModel = "gpt-image-1";
            VideoProvider = "demo"; VideoBaseUrl = "https://ark.cn-beijing.volces.com/api/v3"; VideoApiKey = "";
            VideoModel = "doubao-seedance-1-0-pro-250528"; PollSeconds = 5; WechatAppId = ""; WechatMchId = "";
            WechatApiV3Key = ""; WechatCertPath = ""; WechatSerialNo = ""; WechatEnabled = false;
            // WechatEnabled, FfmpegPath and ProxyUrl start off or empty. DemoFallback starts true.
            FfmpegPath = ""; TimeoutSeconds = 120; DemoFallback = true; ProxyUrl = "";
        }
        /// <summary>
        /// All three fields must be non-empty; VisionModel is not checked. Example: the defaults
        /// have a base URL and a model but an empty key, so the result is false.
        /// </summary>
        public bool TextConfigured { get { return !string.IsNullOrEmpty(TextApiKey) && !string.IsNullOrEmpty(TextBaseUrl) && !string.IsNullOrEmpty(TextModel); } }
        /// <summary>
        /// Three conditions are needed: the provider must differ from "demo", and the key and base
        /// URL must be non-empty. ImageModel is not checked. The == test is exact and
        /// case-sensitive, so a provider of "Demo" passes the first condition.
        /// </summary>
        public bool ImageConfigured { get { return ImageProvider != "demo" && !string.IsNullOrEmpty(ImageApiKey) && !string.IsNullOrEmpty(ImageBaseUrl); } }
        /// <summary>
        /// Uses the same rule as ImageConfigured, applied to the video fields. VideoModel is not
        /// checked.
        /// </summary>
        public bool VideoConfigured { get { return VideoProvider != "demo" && !string.IsNullOrEmpty(VideoApiKey) && !string.IsNullOrEmpty(VideoBaseUrl); } }
    }

    /// <summary>
    /// Holds site text, point amounts for registration and invites, on/off switches and the nested
    /// API settings.
    /// </summary>
    public class SiteSettings
    {
        public string SiteName { get; set; }
        public string SiteSlogan { get; set; }
        /// <summary>
        /// This is a single banner string. It is separate from the Announcement records in
        /// AppData.Announcements.
        /// </summary>
        public string Announcement { get; set; }
        public string AnnouncementLink { get; set; }
        public int RegisterPoints { get; set; }
        public int InvitePoints { get; set; }
        public bool AllowRegister { get; set; }
        public bool Maintenance { get; set; }
        public bool ShowBenefits { get; set; }
        public int DailyFreeQuota { get; set; }    // 每日免费配额次数
        public ApiSettings Api { get; set; }
        public SiteSettings()
        {
            SiteName = "金和视频AI";
            SiteSlogan = "一站式 AI 视频与图像创作工作台";
            Announcement = "金和视频AI 正式上线：Seedance 2.5 视频模型、生图模型 2.6 已开放，注册即送积分。";
            AnnouncementLink = "";
            RegisterPoints = 300; InvitePoints = 400;
            AllowRegister = true; Maintenance = false; ShowBenefits = true; DailyFreeQuota = 0;
            // Api is built here, so the Api property of a new SiteSettings is never null. On a new
            // AppData, Settings.Api is also set.
            Api = new ApiSettings();
        }
    }

    // ── API 调用日志 ──
    public class ApiLog
    {
        public string Id { get; set; }
        public string UserEmail { get; set; }
        public string Provider { get; set; }
        public string Action { get; set; }
        public string Endpoint { get; set; }
        public int Status { get; set; }
        public long ElapsedMs { get; set; }
        public string Message { get; set; }
        public DateTime CreatedAt { get; set; }
        public ApiLog() { Id = ""; UserEmail = ""; Provider = ""; Action = ""; Endpoint = ""; Message = ""; CreatedAt = DateTime.Now; }
    }

    // ── 工作空间总数据 ──
    public class AppData
    {
        public DateTime InstallDate { get; set; }
        /// <summary>
        /// The constructor does not set SavedAt, so a new AppData reports DateTime.MinValue until a
        /// caller assigns it.
        /// </summary>
        public DateTime SavedAt { get; set; }
        public string CurrentUserEmail { get; set; }
        public List<User> Users { get; set; }
        public SiteSettings Settings { get; set; }
        public List<ModelDef> Models { get; set; }
        public List<RechargeOffer> Offers { get; set; }
        public List<Announcement> Announcements { get; set; }
        public List<PromptTemplate> Templates { get; set; }
        public List<GenerationTask> Tasks { get; set; }
        public List<Asset> Assets { get; set; }
        public List<Project> Projects { get; set; }
        public List<Folder> Folders { get; set; }
        public List<PointsTx> PointsTxs { get; set; }
        public List<RechargeOrder> Orders { get; set; }
        public List<InviteRecord> Invites { get; set; }
        public List<ApiLog> Logs { get; set; }
        public AppData()
        {
            // InstallDate takes the local time at construction and CurrentUserEmail starts empty.
            InstallDate = DateTime.Now; CurrentUserEmail = "";
            Users = new List<User>(); Settings = new SiteSettings(); Models = new List<ModelDef>();
            Offers = new List<RechargeOffer>(); Announcements = new List<Announcement>(); Templates = new List<PromptTemplate>();
            Tasks = new List<GenerationTask>(); Assets = new List<Asset>(); Projects = new List<Project>(); Folders = new List<Folder>();
            // Every collection starts empty instead of null, so a new AppData can be filled or
            // iterated at once.
            PointsTxs = new List<PointsTx>(); Orders = new List<RechargeOrder>(); Invites = new List<InviteRecord>(); Logs = new List<ApiLog>();
        }
    }

    // ── 会员信息 ──
    public class MembershipInfo
    {
        public string Tier { get; set; }        // "", plus, pro, max, ultra, studio
        public bool Active { get; set; }        // 会员是否有效
        public DateTime ExpireAt { get; set; }   // 到期时间
        /// <summary>
        /// DaysLeft is stored, not computed, so nothing in this class keeps it in step with
        /// ExpireAt.
        /// </summary>
        public int DaysLeft { get; set; }        // 剩余天数
        /// <summary>
        /// Defaults describe no membership: an empty tier, inactive, ExpireAt at DateTime.MinValue
        /// and zero days.
        /// </summary>
        public MembershipInfo() { Tier = ""; Active = false; ExpireAt = DateTime.MinValue; DaysLeft = 0; }

        public string TierName
        {
            get
            {
                // Active is checked first, so an inactive member reads "未开通" whatever the tier.
                if (!Active) return "未开通";
                if (Tier == "plus") return "Plus 会员";
                if (Tier == "pro") return "Pro 会员";
                if (Tier == "max") return "Max 会员";
                if (Tier == "ultra") return "Ultra 会员";
                if (Tier == "studio") return "Studio 会员";
                // The tier matches only the exact lowercase names above. An active member with an
                // empty or unknown tier, such as "Pro", gets the generic "会员".
                return "会员";
            }
        }
    }
}
