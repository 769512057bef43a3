/*
 * Builds the first-run contents of the application's data store: the model, recharge-offer,
 * announcement and prompt-template catalogs, an admin account and a demo account, and a set of
 * sample images, videos, tasks, projects and points transactions for each of those accounts. Build
 * is the full entry point; EnsureAdmin and SeedWorkspace can also be called on their own against
 * existing data, and each returns early when its target already exists. The sample workspace
 * writes real PNG files through DemoImage and animated files through DemoVideo into per-user
 * folders from Store, and then registers those files as assets. Any failure while making the
 * workspace is swallowed, so the rest of the seeded data still comes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using NorroZa.Models;

namespace NorroZa.Services
{
    public static class Seed
    {
        /// <summary>
        /// Build and EnsureAdmin reuse these credentials, and the passwords are stored only as the
        /// output of Hash.
        /// </summary>
        public const string AdminEmail = "admin@studio.example";
        public const string AdminPassword = "Fennorix@2026";
        public const string DemoEmail = "demo@studio.example";
        public const string DemoPassword = "demo1234";

        /// <summary>密码哈希（SHA256 + 固定盐）</summary>
        public static string Hash(string password)
        {
            // A null password is hashed as the empty string, so it gives a fixed digest instead of
            // throwing.
            if (password == null) password = "";
            using (var sha = SHA256.Create())
            {
                // A fixed prefix is joined to the password before hashing, and no per-user salt is
                // used, so equal passwords always produce equal digests and a login check only has
                // to call Hash again and compare strings.
                var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("VellaDex$" + password));
                var sb = new System.Text.StringBuilder();
                // Each byte becomes two lowercase hex digits, so the result is always 64
                // characters long.
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static AppData Build()
        {
            var d = new AppData();
            // The local clock is used here, and all other seeded timestamps in this class are also
            // computed from DateTime.Now.
            d.InstallDate = DateTime.Now;
            d.Settings = new SiteSettings();
            d.Models = Models();
            d.Offers = Offers();
            d.Announcements = Announcements();
            d.Templates = Templates("");

            // Both users are added before EnsureAdmin and SeedWorkspace run, because the workspace
            // generator looks the user up by email and does nothing when it finds none.
            d.Users.Add(NewUser(AdminEmail, "管理员", AdminPassword, "admin", 50000, "studio", 365));
            d.Users.Add(NewUser(DemoEmail, "演示会员", DemoPassword, "user", 8600, "plus", 30));

            // An admin already exists at this point, so this call returns false and adds nothing.
            EnsureAdmin(d);
            // SeedWorkspace skips an email that already owns a task, so the two calls cannot add
            // each other's samples twice.
            SeedWorkspace(d, AdminEmail);
            SeedWorkspace(d, DemoEmail);
            return d;
        }

        public static User NewUser(string email, string nick, string password, string role, int points, string tier, int days)
        {
            // Ids use the first 12 hex characters of a new Guid and invite codes use 6 uppercase
            // ones. CreatedAt sits days plus 10 days in the past. For example, the admin gets days
            // = 365, so the account was created 375 days ago and its membership runs 365 days
            // ahead.
            return new User
            {
                Id = "U_" + Guid.NewGuid().ToString("N").Substring(0, 12),
                Email = email,
                NickName = nick,
                PasswordHash = Hash(password),
                Role = role,
                Status = "active",
                InviteCode = "JH" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant(),
                Points = points,
                GiftPoints = 0,
                Balance = 0,
                MembershipTier = tier,
                MembershipExpireAt = DateTime.Now.AddDays(days),
                CreatedAt = DateTime.Now.AddDays(-days - 10),
                LastLoginAt = DateTime.Now.AddDays(-1),
                AvatarColor = 1,
                EmailVerified = true
            };
        }

        /// <summary>
        /// 保证存在管理员账号：若用户列表中没有任何角色为管理员的账号，就自动补一个默认管理员。
        /// 返回：是否本次真的补建了（用于决定要不要写回存储）。
        /// </summary>
        public static bool EnsureAdmin(AppData d)
        {
            if (d == null) return false;
            // The comparison is an exact, case-sensitive match on the role string, so a user whose
            // role is stored as "Admin" does not count.
            for (int i = 0; i < d.Users.Count; i++)
                if (d.Users[i].Role == "admin") return false; // 已经有管理员了，无需补
            // The new user is appended without checking whether some non-admin account already
            // uses AdminEmail.
            d.Users.Add(NewUser(AdminEmail, "管理员", AdminPassword, "admin", 50000, "studio", 365));
            return true; // 补了一个
        }

        /// <summary>模型目录（公开可选模型）— 生图模型 / 视频模型 / DeepSeek 文本模型</summary>
        public static List<ModelDef> Models()
        {
            // Sort values rise in steps of 10 from 10 to 130 for the image and video entries, and
            // the text model gets 200, so it lists last.
            var m = new List<ModelDef>();
            m.Add(Model("image-2.0", "生图模型2.0", "image", "生图模型", "HOMEAI", "对标 image2，适合商品图、信息图与文字排版。", "image-2.0", 9, "1K,2K,4K", "1:1,3:2,2:3,16:9,9:16,4:3,3:4,21:9", 7, 10));
            m.Add(Model("image-2.5", "生图模型2.5", "image", "生图模型", "HOMEAI", "升级版生图模型，画质与文字还原更强。", "image-2.5", 12, "1K,2K,4K", "1:1,3:2,2:3,16:9,9:16,4:3,3:4,21:9", 7, 20));
            m.Add(Model("image-2.6", "生图模型2.6", "image", "生图模型", "HOMEAI", "最新生图模型，支持多图参考与细节增强。", "image-2.6", 12, "1K,2K,4K", "1:1,3:2,2:3,16:9,9:16,4:3,3:4,21:9", 12, 30));
            m.Add(Model("banana-2.0", "全能图片2.0", "image", "全能图片", "HOMEAI", "对标香蕉2.0，多图参考与商品图重构。", "banana-2.0", 18, "1K,2K,4K", "1:1,3:2,2:3,16:9,9:16,4:3,3:4", 12, 40));
            m.Add(Model("banana-2.1", "全能图片2.1", "image", "全能图片", "HOMEAI", "对标香蕉2.1，角色一致性与风格迁移更稳定。", "banana-2.1", 22, "1K,2K,4K", "1:1,3:2,2:3,16:9,9:16,4:3,3:4", 12, 50));
            m.Add(Model("banana-pro", "全能图片Pro", "image", "全能图片", "HOMEAI", "全能图片旗舰版，复杂指令与细节表现更佳。", "banana-pro", 30, "1K,2K,4K", "1:1,3:2,2:3,16:9,9:16,4:3,3:4", 12, 60));
            m.Add(Model("midjourney", "MJ美学模型", "image", "MJ美学", "Midjourney", "概念设计、风格化画面和氛围探索。", "midjourney", 60, "1K", "1:1,3:2,2:3,16:9,9:16", 7, 70));
            m.Add(Model("seedream-5pro", "Seedream 5.0 Pro", "image", "Seedream", "ByteDance", "字节图像模型，4K 多图融合，文字渲染清晰。", "seedream-5.0-pro", 40, "1K,2K", "1:1,3:2,2:3,16:9,9:16,4:3,3:4", 10, 80));
            m.Add(Model("seedream-5.5", "Seedream 5.5", "image", "Seedream", "ByteDance", "最新 Seedream 图像模型，支持最多 10 张参考图。", "seedream-5.5", 20, "1K,2K", "1:1,3:2,2:3,16:9,9:16,4:3,3:4", 10, 90));
            m.Add(Model("seedance-2.0", "Seedance 2.0", "video", "Seedance", "ByteDance", "字节视频模型，多镜头叙事与稳定运镜。", "doubao-seedance-1-0-pro-250528", 523, "720p,1080p", "1:1,16:9,9:16,4:3,3:4,21:9", 9, 110));
            m.Add(Model("seedance-2.5", "Seedance 2.5", "video", "Seedance", "ByteDance", "最新视频模型，原生音画同步，最高支持 30 秒。", "doubao-seedance-2-5-pro", 827, "720p,1080p", "1:1,16:9,9:16,4:3,3:4,21:9", 9, 120));
            m.Add(Model("seedance-2.5-flash", "Seedance 2.5 Flash", "video", "Seedance", "ByteDance", "极速视频模型，适合快速验证创意。", "doubao-seedance-2-5-flash", 544, "720p", "1:1,16:9,9:16,4:3,3:4,21:9", 9, 130));
            // 补视频模型高级属性（时长/图生视频）
            for (int i = 0; i < m.Count; i++)
                if (m[i].Kind == "video") { m[i].MinDuration = 5; m[i].MaxDuration = (m[i].Id == "seedance-2.0" ? 15 : 30); m[i].DefaultDuration = 5; m[i].SupportsImage = true; }
            // The text model is added after the duration loop, so it never receives video
            // durations. That loop gave every video model a minimum and default of 5 seconds and a
            // maximum of 30 seconds, except seedance-2.0, which is capped at 15.
            m.Add(TextModel("text-deepseek", "DeepSeek V4.1 Flash", "deepseek-chat", 1, 200));
            return m;
        }

        private static ModelDef Model(string id, string name, string kind, string series, string vendor, string desc, string apiModel, int points, string sizes, string ratios, int maxRefs, int sort)
        {
            // Every entry starts enabled and accepting both text and image input. IsDefault is
            // true only for image-2.6 and seedance-2.5, which gives one default for the image kind
            // and one for the video kind, and none for text.
            return new ModelDef
            {
                Id = id, Name = name, Kind = kind, Series = series, Vendor = vendor, Description = desc, ApiModel = apiModel,
                Points = points, Sizes = sizes, Ratios = ratios, MaxRefs = maxRefs, Sort = sort,
                Enabled = true, SupportsText = true, SupportsImage = true,
                IsDefault = (id == "image-2.6" || id == "seedance-2.5")
            };
        }

        /// <summary>构造文本模型（提示词优化/反推文案）</summary>
        private static ModelDef TextModel(string id, string name, string apiModel, int points, int sort)
        {
            // The text entry reuses Model with a single 1K size, a 1:1 ratio and one reference
            // slot, so it still satisfies the same shape as the image entries.
            var m = Model(id, name, "text", "文本模型", "DeepSeek", "提示词优化、提示词反推与文案生成。", apiModel, points, "1K", "1:1", 1, sort);
            m.Enabled = true;
            // This overrides the SupportsImage = true that Model sets for every entry.
            m.SupportsImage = false;
            return m;
        }

        /// <summary>充值套餐</summary>
        public static List<RechargeOffer> Offers()
        {
            // An empty tier with 0 days means the offer grants points only. Only first-990 has
            // FirstOnly set, and the Hot flag is set on first-990 and public30.
            return new List<RechargeOffer>
            {
                Offer("first-990", "新人首充", "新人专享 1200 积分", 9.9m, 1200, "", 0, true, true, 10),
                Offer("public10", "随用随充", "1000 积分", 10m, 1000, "", 0, false, false, 20),
                Offer("public30", "Plus 套餐", "3150 积分 + Plus 会员 30 天", 30m, 3150, "plus", 30, false, true, 30),
                Offer("public50", "Pro 套餐", "5400 积分 + Pro 会员 30 天", 50m, 5400, "pro", 30, false, false, 40),
                Offer("public100", "Max 套餐", "11000 积分 + Max 会员 30 天", 100m, 11000, "max", 30, false, false, 50),
                Offer("ultra-199", "Home AI Ultra", "23000 积分 + Ultra 会员 30 天", 199m, 23000, "ultra", 30, false, false, 60),
                Offer("studio-299", "Home AI Studio", "36000 积分 + Studio 会员 30 天", 299m, 36000, "studio", 30, false, false, 70),
                Offer("studio-plus-599", "Studio Plus", "75000 积分 + Studio 会员 90 天", 599m, 75000, "studio", 90, false, false, 80),
                Offer("business-999", "Business", "130000 积分 + Studio 会员 180 天", 999m, 130000, "studio", 180, false, false, 90),
                Offer("enterprise-1888", "Enterprise", "265000 积分 + Studio 会员 365 天", 1888m, 265000, "studio", 365, false, false, 100)
            };
        }

        private static RechargeOffer Offer(string id, string title, string desc, decimal amount, int points, string tier, int days, bool firstOnly, bool hot, int sort)
        {
            return new RechargeOffer { Id = id, Title = title, Description = desc, Amount = amount, Points = points, MembershipTier = tier, MembershipDays = days, FirstOnly = firstOnly, Hot = hot, Sort = sort };
        }

        public static List<Announcement> Announcements()
        {
            return new List<Announcement>
            {
                Ann("a1", "金和视频AI 正式上线", "金和视频AI 正式发布：支持文生视频、图生视频、文生图、图生图，内置 Seedance 2.5 与生图模型 2.6。所有 AI 接口均可在管理员后台统一配置。", "公告", true, 0),
                Ann("a2", "Seedance 2.5 视频模型开放", "Seedance 2.5 支持原生音画同步、最高 30 秒时长与 1080P 输出，运镜稳定性大幅提升。", "更新", false, 1),
                Ann("a3", "邀请好友，双方得积分", "邀请好友注册，好友得 300 注册积分，你额外获得 400 积分奖励，多邀多得。", "活动", false, 3),
            };
        }

        private static Announcement Ann(string id, string title, string content, string type, bool pinned, int daysAgo)
        {
            // daysAgo moves CreatedAt backwards, so with 0, 1 and 3 the first announcement is the
            // newest, and it is also the only pinned one.
            return new Announcement { Id = id, Title = title, Content = content, Type = type, Pinned = pinned, CreatedAt = DateTime.Now.AddDays(-daysAgo) };
        }

        public static List<PromptTemplate> Templates(string userEmail)
        {
            // Text in braces, such as the product slot in t1, is left inside the prompt as a
            // placeholder for the user to fill in.
            return new List<PromptTemplate>
            {
                Tpl("t1", "商品主图", "画面中央展示 {商品}，纯色极简背景，柔和影棚光，高清商业摄影，细节锐利，留白充足。", "image", 0),
                Tpl("t2", "电商海报", "{主标题}主题电商海报，{颜色}渐变背景，商品漂浮，氛围光效，精致排版，高级质感。", "image", 1),
                Tpl("t3", "人像视频", "電影感镜头，{人物}站在{场景}中，缓慢推近，自然光影，浅景深，35mm 胶片质感。", "video", 2),
                Tpl("t4", "产品展示视频", "高端产品广告，{产品}位于画面中央，360 度环绕运镜，纯净背景，柔光棚拍，4K 质感。", "video", 3),
                Tpl("t5", "国风意境", "新中式国风，{主体}立于山水之间，宣纸质感，水墨晕染，留白构图，淡雅配色。", "image", 4),
                Tpl("t6", "极简科技", "未来科技感，{主体}悬浮于深色空间，蓝色光带，几何构图，体积光，8K 超清。", "image", 5),
            };
        }

        private static PromptTemplate Tpl(string id, string name, string prompt, string kind, int sort)
        {
            // CreatedAt is 30 minus sort days ago, so t1 is dated 30 days back and t6 is dated 25
            // days back.
            return new PromptTemplate { Id = id, Name = name, Prompt = prompt, Kind = kind, Public = true, CreatedAt = DateTime.Now.AddDays(-30 + sort) };
        }

        /// <summary>
        /// Each row holds a title, a prompt, a darker hex colour and a lighter hex colour.
        /// DemoImage.Draw receives these as title, subtitle, color1 and color2, and SeedWorkspace
        /// creates one image per row.
        /// </summary>
        private static readonly string[][] DemoSpecs = new string[][]
        {
            new[]{"琥珀镜片", "琥珀色光学镜片特写，透明材质，柔光，微距商业摄影，暖色渐变背景", "#C98A4B", "#F7E6C8"},
            new[]{"纸艺材质探索", "层叠纸艺结构，鼠尾草绿色，柔和的影棚光，极简构图，高级纸张质感", "#9DB8A5", "#EEF2EA"},
            new[]{"护肤系列 A+", "高端护肤品静物，陶土色包装，米色背景，晨光纹理，商业广告质感", "#D9A28C", "#F7EDE7"},
            new[]{"镜面空间", "极简未来主义空间，镜面地面，蓝色天光，几何拱门，电影感构图", "#7E93B8", "#E8EEF8"},
            new[]{"柑橘香氛", "透明香氛瓶，柑橘与绿叶，露珠，阳光穿透，清新广告摄影", "#E8B45A", "#FFF6E6"},
            new[]{"山野茶席", "山间茶席，薄雾，青瓷茶具，松枝，东方美学，柔和侧光", "#7A8C72", "#EDF1E8"}
        };

        public static void SeedWorkspace(AppData d, string email)
        {
            bool has = false;
            // Owning any task at all counts as an existing workspace, so a user with real tasks
            // never receives samples.
            for (int i = 0; i < d.Tasks.Count; i++) if (d.Tasks[i].UserEmail == email) { has = true; break; }
            if (has) return;
            // Entries that were appended to d before an exception stay in d, because the catch
            // does not roll them back.
            try
            {
                GenerateDemoWorkspace(d, email);
            }
            catch (Exception)
            {
                // 生成示例作品是锦上添花；失败不能影响应用首次启动/管理员补建
            }
        }

        /// <summary>生成示例图片/视频到本地并登记资产、任务、项目与积分流水</summary>
        private static void GenerateDemoWorkspace(AppData d, string email)
        {
            User u = null;
            // The loop has no break, so if two users share the email, the last one wins.
            for (int i = 0; i < d.Users.Count; i++) if (d.Users[i].Email == email) u = d.Users[i];
            if (u == null) return;
            var assets = new List<Asset>();
            // The per-user folder is created before any file is written, so DemoImage and
            // DemoVideo can save into it directly.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Store.AssetsDir, Store.UserKey(email)));

            // ---- 生成 6 张图 ----
            for (int i = 0; i < DemoSpecs.Length; i++)
            {
                // Ids are built from the row index and the user key, so assets, tasks and projects
                // can refer to each other before any of them exist.
                string id = "seedimg" + (i + 1) + "_" + Store.UserKey(email);
                var path = Store.AssetPath(email, id, "png");
                bool ok = false;
                // A failed drawing leaves ok false, and that image is skipped, so assets can hold
                // fewer than six entries.
                try { ok = DemoImage.Draw(path, DemoSpecs[i][0], DemoSpecs[i][1], 768, DemoSpecs[i][2], DemoSpecs[i][3], i); } catch (Exception) { }
                if (ok)
                {
                    // The model name cycles with i % 3. i / 2 + 1 pairs images 0–1, 2–3 and 4–5
                    // with tasks 1, 2 and 3. The first three images go to project 1 and the rest
                    // to project 2.
                    var a = new Asset { Id = id, UserEmail = email, Name = DemoSpecs[i][0], Kind = "image", FilePath = path, CoverPath = path, Prompt = DemoSpecs[i][1], ModelName = i % 3 == 0 ? "生图模型2.6" : (i % 3 == 1 ? "全能图片2.1" : "Seedream 5.5"), TaskId = "seedtask" + ((i / 2) + 1) + "_" + Store.UserKey(email), ProjectId = i < 3 ? "seedproj1_" + Store.UserKey(email) : "seedproj2_" + Store.UserKey(email), Demo = true, SizeText = "1K", Width = 768, Height = 768, FileSize = new System.IO.FileInfo(path).Length, CreatedAt = DateTime.Now.AddHours(-6 - i * 2) };
                    assets.Add(a); d.Assets.Add(a);
                }
            }
            // ---- 生成 2 段视频 ----
            if (assets.Count > 0)
            {
                // Videos are attempted only when at least one image exists, because a failed cover
                // falls back to an image file that is already in assets.
                for (int i = 0; i < 2; i++)
                {
                    string id = "seedvid" + (i + 1) + "_" + Store.UserKey(email);
                    var path = Store.AssetPath(email, id, "gif");
                    string prompt = i == 0 ? "电影感运镜示例" : "产品展示示例";
                    if (DemoVideo.Make(path, prompt, i == 0 ? "山谷晨雾" : "香水广告", 512, 288, i + 1))
                    {
                        var thumb = Store.AssetPath(email, id + "_cover", "png");
                        // If the cover cannot be drawn, CoverPath falls back to the file path of
                        // an entry already in assets.
                        try { if (!DemoImage.Draw(thumb, prompt, i == 0 ? "电影感镜头 · Seedance 2.5" : "产品展示 · Seedance 2.5", 768, "#7E93B8", "#E8EEF8", i)) thumb = assets[i + 1].FilePath; } catch (Exception) { thumb = assets[i + 1].FilePath; }
                        // The video task id has no number for i = 0 and the suffix 2 for i = 1.
                        // The loop below builds exactly these ids, so the two lists line up.
                        var v = new Asset { Id = id, UserEmail = email, Name = prompt, Kind = "video", FilePath = path, CoverPath = thumb, Prompt = i == 0 ? "电影感镜头，晨雾中的山谷，缓慢横移，金色光线，35mm 胶片质感" : "高端香水产品展示，360 度环绕运镜，纯净背景，柔光棚拍", ModelName = "Seedance 2.5", TaskId = "seedtaskvideo" + (i == 0 ? "" : "2") + "_" + Store.UserKey(email), ProjectId = "seedproj3_" + Store.UserKey(email), Demo = true, Width = 512, Height = 288, Duration = 5, SizeText = "720p", FileSize = new System.IO.FileInfo(path).Length, CreatedAt = DateTime.Now.AddHours(-3 - i) };
                        assets.Add(v); d.Assets.Add(v);
                    }
                }
            }

            // ---- 任务 ----
            for (int i = 1; i <= 3; i++)
            {
                // The prompts come from rows 0, 2 and 4. A cost of 24 equals Count 2 × the 12
                // points of image-2.6. The third task gets an empty ProjectId.
                var t = new GenerationTask { Id = "seedtask" + i + "_" + Store.UserKey(email), UserEmail = email, Prompt = DemoSpecs[(i - 1) * 2][1], Mode = "image", ModelId = "image-2.6", ModelName = "生图模型2.6", Ratio = "1:1", Size = "1K", Count = 2, Status = "已完成", Progress = 100, Cost = 24, ProjectId = i <= 2 ? "seedproj" + i + "_" + Store.UserKey(email) : "", Demo = true, CreatedAt = DateTime.Now.AddHours(-6 - i * 2) };
                // A start 2 seconds and a finish 18 seconds after creation make each sample task
                // appear to have run for 16 seconds.
                t.StartedAt = t.CreatedAt.AddSeconds(2);
                t.FinishedAt = t.CreatedAt.AddSeconds(18);
                t.AssetIds = new List<string>();
                // AssetIds are found by matching TaskId rather than by fixed ids, so images that
                // failed to draw are simply left out.
                for (int k = 0; k < assets.Count; k++) if (assets[k].TaskId == t.Id) t.AssetIds.Add(assets[k].Id);
                d.Tasks.Add(t);
            }
            for (int i = 0; i < 2; i++)
            {
                // A cost of 827 matches the points of the seedance-2.5 model. The start is 2
                // seconds after creation and the finish is 2 minutes after.
                var t = new GenerationTask { Id = "seedtaskvideo" + (i == 0 ? "" : "2") + "_" + Store.UserKey(email), UserEmail = email, Prompt = i == 0 ? "电影感镜头，晨雾中的山谷，缓慢横移，金色光线，35mm 胶片质感" : "高端香水产品展示，360 度环绕运镜，纯净背景，柔光棚拍", Mode = "video", ModelId = "seedance-2.5", ModelName = "Seedance 2.5", Ratio = "16:9", Size = "720p", Count = 1, Duration = 5, Status = "已完成", Progress = 100, Cost = 827, ProjectId = "seedproj3_" + Store.UserKey(email), Demo = true, CreatedAt = DateTime.Now.AddHours(-3 - i) };
                t.StartedAt = t.CreatedAt.AddSeconds(2);
                t.FinishedAt = t.CreatedAt.AddMinutes(2);
                t.AssetIds = new List<string>();
                for (int k = 0; k < assets.Count; k++) if (assets[k].TaskId == t.Id) t.AssetIds.Add(assets[k].Id);
                d.Tasks.Add(t);
            }
            // This failed sample is charged 523, the points of seedance-2.0. It gets no asset ids
            // and no progress value.
            var tf = new GenerationTask { Id = "seedtaskfail_" + Store.UserKey(email), UserEmail = email, Prompt = "赛博朋克城市夜景，霓虹灯反射在雨后街道，超广角", Mode = "video", ModelId = "seedance-2.0", ModelName = "Seedance 2.0", Ratio = "16:9", Size = "720p", Duration = 5, Count = 1, Status = "失败", Error = "上游服务超时，积分已自动退回。", Cost = 523, Demo = true, CreatedAt = DateTime.Now.AddHours(-1), StartedAt = DateTime.Now.AddHours(-1), FinishedAt = DateTime.Now.AddMinutes(-56) };
            d.Tasks.Add(tf);

            // ---- 项目（带封面图） ----
            var pj = new[]{ new[]{"seedproj1_" + Store.UserKey(email), "镜片产品主图", "image"}, new[]{"seedproj2_" + Store.UserKey(email), "纸艺材质探索", "image"}, new[]{"seedproj3_" + Store.UserKey(email), "品牌视频大片", "video"} };
            // A project takes as its cover the file of the first asset that carries its id. Once
            // CoverPath is set, later matches are skipped. For the video project the cover is the
            // animated file itself.
            for (int i = 0; i < pj.Length; i++)
            {
                var p = new Project { Id = pj[i][0], UserEmail = email, Name = pj[i][1], Type = "generate", Prompt = i == 0 ? DemoSpecs[0][1] : (i == 1 ? DemoSpecs[1][1] : "电影感镜头，晨雾中的山谷，缓慢横移，金色光线，35mm 胶片质感"), UpdatedAt = DateTime.Now.AddHours(-2 - i * 3), CreatedAt = DateTime.Now.AddDays(-2) };
                for (int k = 0; k < assets.Count; k++) if (assets[k].ProjectId == p.Id && p.CoverPath.Length == 0) p.CoverPath = assets[k].FilePath;
                d.Projects.Add(p);
            }

            // ---- 流水 ----
            // The balances end at the user's points.
            AddTx(d, email, "赠送", "注册赠送积分", u.Points > 0 ? 300 : 0, u.Points - 2299);
            // Traced with the demo user's 8600 points: the gift of 300 leaves 6301, the recharge
            // of 3150 gives 9451 (8600 + 851), the image charge of −24 gives 9427 (8600 + 827),
            // and the video charge of −827 brings the balance back to 8600. All four entries get
            // the same timestamp, so their list order is the only record of sequence.
            AddTx(d, email, "充值", "演示充值 · Plus 套餐", 3150, u.Points + 851);
            AddTx(d, email, "消费", "生图任务扣费", -24, u.Points + 827);
            AddTx(d, email, "消费", "视频任务扣费", -827, u.Points);
        }

        private static void AddTx(AppData d, string email, string type, string desc, int change, int balance)
        {
            // Every entry is dated three days back, and its id comes from Store.NewId with the tx
            // prefix.
            d.PointsTxs.Add(new PointsTx { Id = Store.NewId("tx"), UserEmail = email, Type = type, Description = desc, Change = change, Balance = balance, CreatedAt = DateTime.Now.AddDays(-3) });
        }
    }

    /// <summary>示例图片生成器（使用 .NET GDI 渐变背景 + 文案，不依赖 WPF 视觉树）</summary>
    internal static class DemoImage
    {
        /// <summary>
        /// Draws a size × size card: a diagonal gradient, translucent shapes, a light band near the
        /// bottom, the title and subtitle, and an inset border. It saves the card as PNG and
        /// returns false instead of throwing when anything fails, for example an invalid hex colour
        /// or an unwritable path.
        /// </summary>
        public static bool Draw(string path, string title, string subtitle, int size, string color1, string color2, int variant)
        {
            try
            {
                using (var bmp = new System.Drawing.Bitmap(size, size))
                {
                    using (var g = System.Drawing.Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                        // 背景渐变
                        System.Drawing.Color c1 = System.Drawing.ColorTranslator.FromHtml(color1);
                        System.Drawing.Color c2 = System.Drawing.ColorTranslator.FromHtml(color2);
                        // The gradient runs from the lighter color2 to the darker color1 at 55
                        // degrees.
                        using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.Rectangle(0, 0, size, size), c2, c1, 55f))
                            g.FillRectangle(brush, 0, 0, size, size);

                        // 装饰圆
                        var rnd = new Random(1000 + variant);
                        // The Random is seeded with 1000 + variant, so a given variant always
                        // draws the same six shapes. Even-numbered shapes are ellipses and odd
                        // ones are rectangles.
                        for (int i = 0; i < 6; i++)
                        {
                            // Widths fall in [size/3, size) and heights in [size/4, size). With
                            // size 768, widths run from 256 to 767.
                            int sw = rnd.Next(size / 3, size), sz = rnd.Next(size / 4, size);
                            // Positions may start up to a quarter of the size off the top-left
                            // edge, so shapes can be clipped, while at least half of each shape's
                            // width and height starts inside the canvas.
                            int sx = rnd.Next(-size / 4, size - sw / 2), sy = rnd.Next(-size / 4, size - sz / 2);
                            // Next(26) returns 0 to 25, so the alpha ranges from 18 to 43 and the
                            // shapes stay faint.
                            int alpha = 18 + rnd.Next(26);
                            var col = System.Drawing.Color.FromArgb(alpha, 255, 255, 255);
                            using (var b = new System.Drawing.SolidBrush(col))
                            {
                                if (i % 2 == 0) g.FillEllipse(b, sx, sy, sw, sz); else g.FillRectangle(b, sx, sy, sw, sz);
                            }
                        }
                        // 中部半透明底条
                        using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(64, 255, 255, 255)))
                            g.FillRectangle(brush, 0, (int)(size * 0.62), size, (int)(size * 0.38));

                        // 文案
                        using (var f1 = new System.Drawing.Font("Microsoft YaHei UI", size * 0.055f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel))
                        using (var f2 = new System.Drawing.Font("Microsoft YaHei UI", size * 0.026f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel))
                        using (var textBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(235, 30, 34, 30)))
                        using (var subBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(190, 60, 66, 60)))
                        {
                            // With size 768, the band starts at y 476 and is 291 pixels tall. The
                            // title font is about 42 px and is drawn at (46, 584), and the
                            // subtitle font is about 20 px and is drawn at y 653. All of these
                            // scale with size.
                            g.DrawString(title, f1, textBrush, new System.Drawing.PointF(size * 0.06f, size * 0.76f));
                            // A subtitle longer than 26 characters is cut to 26 characters and
                            // followed by an ellipsis, so it stays on a single line of the card.
                            g.DrawString(subtitle.Length > 26 ? subtitle.Substring(0, 26) + "…" : subtitle, f2, subBrush, new System.Drawing.PointF(size * 0.06f, size * 0.85f));
                        }
                        // 边框
                        using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(40, 255, 255, 255), 2f))
                            g.DrawRectangle(pen, 12, 12, size - 24, size - 24);
                    }
                    // Saving happens after the Graphics object has been disposed, so all drawing
                    // is complete before the bitmap is written.
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
                return true;
            }
            catch (Exception)
            {
                // Callers treat false as "no image": the workspace generator skips that asset, or
                // it falls back to another cover.
                return false;
            }
        }
    }
}
