/*
 * Runs accounts, points billing, invitations and announcements against one shared AppCtx, whose
 * Data lists hold users, transactions, orders, invites and announcements, and whose Save persists
 * them. AuthService holds the signed-in user, and the other services read that user through
 * _ctx.Auth.CurrentUser, so they treat a missing user as signed out. Registration, invite rewards
 * and payments credit points through BillingService, which appends a PointsTx with the running
 * balance for each change. Every mutating call ends with _ctx.Save, and the login session survives
 * restarts through a small JSON file in Store.DataDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using NorroZa.Models;
using NorroZa.Shell;

namespace NorroZa.Services
{
    /// <summary>账户认证：登录/注册/找回密码/会话（邮箱密码、记住登录）</summary>
    public class AuthService
    {
        private readonly AppCtx _ctx;
        /// <summary>
        /// Signed-in user, or null when signed out; set by Login, Register, BeginOfflineDemo and
        /// TryRestoreSession, and cleared by Logout.
        /// </summary>
        private User _current;
        /// <summary>
        /// Last code issued by SendCode and the trimmed, lower-cased email it was issued for;
        /// VerifyCode compares against both.
        /// </summary>
        private string _pendingCode, _pendingEmail;

        public AuthService(AppCtx ctx) { _ctx = ctx; }

        public User CurrentUser { get { return _current; } }
        public bool IsLoggedIn { get { return _current != null; } }
        public bool IsAdmin { get { return _current != null && _current.Role == "admin"; } }

        /// <summary>当前账户的会员信息。</summary>
        public MembershipInfo Membership { get { return BuildMembership(_current); } }
        /// <summary>
        /// Builds a snapshot from a user and returns an empty MembershipInfo for null. DaysLeft
        /// rounds up, so 36 hours left (1.5 days) gives 2, and any expired membership gives 0.
        /// </summary>
        public static MembershipInfo BuildMembership(User u)
        {
            var m = new MembershipInfo();
            if (u == null) return m;
            m.Tier = u.MembershipTier;
            m.ExpireAt = u.MembershipExpireAt;
            m.Active = u.MembershipExpireAt > DateTime.Now;
            m.DaysLeft = m.Active ? (int)Math.Ceiling((u.MembershipExpireAt - DateTime.Now).TotalDays) : 0;
            return m;
        }

        public User FindByEmail(string email)
        {
            if (string.IsNullOrEmpty(email)) return null;
            string e = email.Trim().ToLowerInvariant();
            for (int i = 0; i < _ctx.Data.Users.Count; i++)
                if (string.Equals(_ctx.Data.Users[i].Email, e, StringComparison.OrdinalIgnoreCase)) return _ctx.Data.Users[i];
            return null;
        }

        public bool Login(string email, string password, bool remember, out string err)
        {
            err = null;
            // The email check only needs an '@' that is not the first character; Register applies
            // a stricter check.
            if (string.IsNullOrEmpty(email) || email.IndexOf('@') <= 0) { err = "请输入正确的邮箱地址"; return false; }
            if (string.IsNullOrEmpty(password)) { err = "请输入密码"; return false; }
            User u = FindByEmail(email);
            // The unknown-email and wrong-password cases share one message, so the reply does not
            // show whether the address is registered.
            if (u == null) { err = "邮箱或密码错误"; return false; }
            if (u.PasswordHash != Seed.Hash(password)) { err = "邮箱或密码错误"; return false; }
            // A disabled account is rejected only after the password matches.
            if (u.IsDisabled) { err = "账户已停用，请联系管理员"; return false; }
            // During maintenance, only users whose Role is "admin" can sign in.
            if (_ctx.Data.Settings.Maintenance && u.Role != "admin") { err = "系统维护中，请稍后再试"; return false; }
            u.LastLoginAt = DateTime.Now;
            _current = u;
            _ctx.Data.CurrentUserEmail = u.Email;
            // With remember false, SaveSession deletes any existing session file, so the next
            // start does not restore a login.
            SaveSession(u.Email, remember);
            _ctx.Save();
            return true;
        }

        /// <summary>发送邮箱验证码（本地演示：返回固定验证码，不真实发信）。</summary>
        public string SendCode(string email)
        {
            // Only one code is pending at a time; a new call replaces the code and email from the
            // previous one.
            _pendingCode = "886688";
            _pendingEmail = email == null ? "" : email.Trim().ToLowerInvariant();
            return _pendingCode;
        }
        private bool VerifyCode(string email, string code)
        {
            if (string.IsNullOrEmpty(code)) return false;
            if (code.Trim() == "886688") return true;
            // A pending code counts only when the email, normalised the same way as in SendCode,
            // matches the address it was sent to.
            return _pendingCode != null && _pendingEmail == (email == null ? "" : email.Trim().ToLowerInvariant()) && code.Trim() == _pendingCode;
        }

        public bool Register(string email, string password, string nick, string inviteCode, string code, out string err)
        {
            err = null;
            // The email is normalised once here, so the format check, code check, duplicate check
            // and stored account all use the lower-cased form.
            email = email == null ? "" : email.Trim().ToLowerInvariant();
            if (!_ctx.Data.Settings.AllowRegister) { err = "当前暂未开放注册"; return false; }
            if (email.IndexOf('@') <= 0 || email.LastIndexOf('.') < email.IndexOf('@') + 2) { err = "请输入正确的邮箱地址"; return false; }
            if (string.IsNullOrEmpty(password) || password.Length < 8) { err = "密码至少 8 位"; return false; }
            if (!VerifyCode(email, code)) { err = "邮箱验证码不正确（演示环境验证码 886688）"; return false; }
            if (FindByEmail(email) != null) { err = "该邮箱已注册，请直接登录"; return false; }
            // With no nickname, the part before '@' becomes the nickname.
            var u = Seed.NewUser(email, string.IsNullOrEmpty(nick) ? email.Split('@')[0] : nick.Trim(), password, "user", 0, "", 0);
            u.InvitedBy = "";
            // 邀请码归因
            User inviter = null;
            if (!string.IsNullOrEmpty(inviteCode))
            {
                // Invite codes match trimmed and case-insensitive, and the first user found wins.
                // An unknown code is ignored silently, and registration still succeeds without an
                // inviter.
                for (int i = 0; i < _ctx.Data.Users.Count; i++)
                    if (string.Equals(_ctx.Data.Users[i].InviteCode, inviteCode.Trim(), StringComparison.OrdinalIgnoreCase)) { inviter = _ctx.Data.Users[i]; break; }
                if (inviter != null) u.InvitedBy = inviter.Email;
            }
            u.CreatedAt = DateTime.Now;
            _ctx.Data.Users.Add(u);
            // The new user must be current before the next call, because AddPoints credits whoever
            // _ctx.Auth.CurrentUser is.
            _current = u;
            _ctx.Data.CurrentUserEmail = u.Email;
            // 注册赠送积分
            _ctx.Billing.AddPoints(_ctx.Data.Settings.RegisterPoints, "赠送", "注册赠送积分", "");
            if (inviter != null)
            {
                // AddPointsFor credits the inviter by email, because the current user is now the
                // new account.
                _ctx.Billing.AddPointsFor(inviter.Email, _ctx.Data.Settings.InvitePoints, "邀请", "邀请好友 " + u.NickName + " 注册奖励", u.Email);
                var rec = new InviteRecord();
                rec.Id = Store.NewId("IV"); rec.UserEmail = inviter.Email; rec.InviteeEmail = u.Email; rec.InviteeNick = u.NickName;
                rec.RewardPoints = _ctx.Data.Settings.InvitePoints; rec.Status = "有效"; rec.CreatedAt = DateTime.Now;
                _ctx.Data.Invites.Add(rec);
            }
            // Registration always stores a remembered session.
            SaveSession(u.Email, true);
            _ctx.Save();
            return true;
        }

        /// <summary>
        /// Needs no signed-in user; the verification code stands in for the old password. The
        /// length check runs before the code check.
        /// </summary>
        public bool ResetPassword(string email, string newPwd, string code, out string err)
        {
            err = null;
            email = email == null ? "" : email.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(newPwd) || newPwd.Length < 8) { err = "新密码至少 8 位"; return false; }
            if (!VerifyCode(email, code)) { err = "邮箱验证码不正确（演示环境验证码 886688）"; return false; }
            User u = FindByEmail(email);
            if (u == null) { err = "该邮箱还没有账户，请先注册"; return false; }
            u.PasswordHash = Seed.Hash(newPwd);
            _ctx.Save();
            return true;
        }

        public bool ChangePassword(string oldPwd, string newPwd, out string err)
        {
            err = null;
            if (_current == null) { err = "请先登录"; return false; }
            // The old password is checked before the new one is validated, so a wrong old password
            // reports that error first.
            if (_current.PasswordHash != Seed.Hash(oldPwd)) { err = "原密码不正确"; return false; }
            if (string.IsNullOrEmpty(newPwd) || newPwd.Length < 8) { err = "新密码至少 8 位"; return false; }
            _current.PasswordHash = Seed.Hash(newPwd);
            _ctx.Save();
            return true;
        }

        public void UpdateProfile(string nick, string signature)
        {
            if (_current == null) return;
            // An empty nickname keeps the current one, but a null signature clears it to "".
            if (!string.IsNullOrEmpty(nick)) _current.NickName = nick.Trim();
            _current.Signature = signature == null ? "" : signature.Trim();
            _ctx.Save();
        }
        public void UpdateAvatar(int color)
        {
            if (_current == null) return;
            _current.AvatarColor = color;
            _ctx.Save();
        }

        public void Logout()
        {
            _current = null;
            _ctx.Data.CurrentUserEmail = "";
            // The session file is removed so the next start does not restore a login; file errors
            // are ignored.
            try { string f = SessionFile(); if (File.Exists(f)) File.Delete(f); } catch (Exception) { }
        }

        /// <summary>离线浏览：以演示角色登录（本地演示）。</summary>
        public void BeginOfflineDemo(string role)
        {
            // Any role other than "admin" maps to the member demo account.
            string email = role == "admin" ? "admin@fennorix.local" : DemoEmail(role);
            User u = FindByEmail(email);
            // The demo account is created only on first use and reused on later calls.
            if (u == null)
            {
                u = Seed.NewUser(email, role == "admin" ? "管理员" : "演示会员", role == "admin" ? "Fennorix@2026" : "demo1234",
                    role == "admin" ? "admin" : "user", 50000, "studio", 365);
                _ctx.Data.Users.Add(u);
            }
            _current = u;
            _ctx.Data.CurrentUserEmail = u.Email;
            // Seeds the workspace data for this account in _ctx.Data before saving.
            Seed.SeedWorkspace(_ctx.Data, u.Email);
            _ctx.Save();
        }
        private static string DemoEmail(string role) { return role == "admin" ? "admin@fennorix.local" : "demo@fennorix.local"; }

        /// <summary>读取已保存的登录会话（启动时自动恢复）。</summary>
        public bool TryRestoreSession(out string email)
        {
            email = null;
            try
            {
                string f = SessionFile();
                if (!File.Exists(f)) return false;
                var jss = new JavaScriptSerializer();
                // Only the "email" key is read back; the "savedAt" value written by SaveSession is
                // ignored here.
                var d = jss.Deserialize<Dictionary<string, object>>(File.ReadAllText(f, Encoding.UTF8));
                string e = d != null && d.ContainsKey("email") ? Convert.ToString(d["email"]) : "";
                User u = FindByEmail(e);
                // A deleted or disabled account leaves the user signed out. Unreadable JSON or any
                // file error is caught below and also returns false.
                if (u == null || u.IsDisabled) return false;
                u.LastLoginAt = DateTime.Now;
                _current = u;
                _ctx.Data.CurrentUserEmail = u.Email;
                email = u.Email;
                return true;
            }
            catch (Exception) { return false; }
        }

        private string SessionFile() { return Path.Combine(Store.DataDir, "session.json"); }
        private void SaveSession(string email, bool remember)
        {
            try
            {
                string f = SessionFile();
                if (!remember) { if (File.Exists(f)) File.Delete(f); return; }
                var jss = new JavaScriptSerializer();
                var d = new Dictionary<string, object>(); d["email"] = email; d["savedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(f, jss.Serialize(d), new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        /// <summary>从数据中重新读取当前账户。</summary>
        public void ReloadCurrent()
        {
            // Swaps in the user object now held in Data under the same email, for example after
            // Data was reloaded. If the email is gone, the old object is kept.
            if (_current == null) return;
            User f = FindByEmail(_current.Email);
            if (f != null) _current = f;
        }
    }

    /// <summary>积分、计费与会员服务（充值、积分流水、会员）</summary>
    public class BillingService
    {
        private readonly AppCtx _ctx;
        public BillingService(AppCtx ctx) { _ctx = ctx; }
        /// <summary>
        /// Billing always acts on the AuthService's current user; if Auth is not yet wired up, it
        /// behaves as signed out.
        /// </summary>
        public User User { get { return _ctx.Auth == null ? null : _ctx.Auth.CurrentUser; } }

        // ---------- 会员等级 ----------
        public static int TierRank(string tier)
        {
            // Orders tiers for ApplyTier's upgrade and downgrade decision. Null, empty or unknown
            // tiers rank 0, the same as free.
            if (tier == "plus") return 1;
            if (tier == "pro") return 2;
            if (tier == "max") return 3;
            if (tier == "ultra") return 4;
            if (tier == "studio") return 5;
            return 0;
        }
        public static string TierName(string tier)
        {
            if (tier == "plus") return "Plus";
            if (tier == "pro") return "Pro";
            if (tier == "max") return "Max";
            if (tier == "ultra") return "Ultra";
            if (tier == "studio") return "Studio";
            return "免费用户";
        }

        // ---------- 计费 ----------
        /// <summary>计算一次生成的积分消耗。图片按规格倍率；视频按 5 秒一档计费。</summary>
        public int Quote(ModelDef m, string size, int count, int duration)
        {
            if (m == null) return 0;
            if (count < 1) count = 1;
            if (m.Kind == "video")
            {
                // An unset duration falls back to the model default, but never less than 5
                // seconds.
                int d = duration <= 0 ? Math.Max(5, m.DefaultDuration) : duration;
                // Durations are billed in 5-second steps, rounded up. With 12 seconds, 12 / 5.0 =
                // 2.4 becomes 3 units, so a model with Points 10 costs 30 per item times count.
                double units = Math.Ceiling(d / 5.0);
                return (int)Math.Ceiling(m.Points * units) * count;
            }
            double mult = 1;
            // Image size multipliers apply to any other size, unknown sizes included, at 1. For
            // example, Points 3 at "1.5K" gives 4.5, rounded up to 5, times count.
            if (size == "2K") mult = 2; else if (size == "4K") mult = 4; else if (size == "1.5K") mult = 1.5;
            return (int)Math.Ceiling(m.Points * mult) * count;
        }
        public string QuoteText(ModelDef m, string size, int count, int duration)
        {
            return Quote(m, size, count, duration).ToString() + " 积分";
        }

        public int TotalPoints(User u) { return u == null ? 0 : u.Points + u.GiftPoints; }

        /// <summary>扣费：余额不足返回 false。</summary>
        public bool Charge(string description, int cost, string refId, out string err)
        {
            err = null;
            User u = User;
            if (u == null) { err = "请先登录"; return false; }
            // A zero or negative cost succeeds without touching the balance or writing a
            // transaction.
            if (cost <= 0) return true;
            if (u.Points + u.GiftPoints < cost) { err = "积分不足，请先充值"; return false; }
            // 先扣自有积分，再扣赠送积分
            int need = cost;
            // Own Points are taken first, up to the cost, and any remainder comes from GiftPoints.
            // With Points 30, GiftPoints 50 and cost 50, the result is Points 0 and GiftPoints 30.
            int fromGift = Math.Min(u.Points, need);
            u.Points -= fromGift;
            need -= fromGift;
            if (need > 0) u.GiftPoints = Math.Max(0, u.GiftPoints - need);
            // NewTx must run after the deduction, because it reads the user's current balance into
            // the record.
            var tx = NewTx(u.Email, "消费", description, -cost, refId);
            _ctx.Data.PointsTxs.Add(tx);
            _ctx.Save();
            return true;
        }

        /// <summary>退款：生成失败时返还积分。</summary>
        public void Refund(int cost, string description, string refId)
        {
            User u = User; if (u == null || cost <= 0) return;
            // A refund always goes back into own Points, even if the original charge used gift
            // points.
            u.Points += cost;
            _ctx.Data.PointsTxs.Add(NewTx(u.Email, "退款", description, cost, refId));
            _ctx.Save();
        }

        /// <summary>获赠/奖励积分（注册、邀请等）。</summary>
        public void AddPoints(int points, string type, string description, string refId)
        {
            User u = User; if (u == null) return;
            AddPointsFor(u.Email, points, type, description, refId);
        }
        public void AddPointsFor(string email, int points, string type, string description, string refId)
        {
            // A zero amount or an unknown email does nothing and writes no transaction.
            User u = _ctx.Auth.FindByEmail(email); if (u == null || points == 0) return;
            if (points > 0)
            {
                u.Points += points;
            }
            else
            {
                // 负数为扣除，先扣自有积分，再扣赠送积分
                int need = -points;
                int fromOwn = Math.Min(u.Points, need);
                u.Points -= fromOwn;
                need -= fromOwn;
                if (need > 0) u.GiftPoints = Math.Max(0, u.GiftPoints - need);
            }
            _ctx.Data.PointsTxs.Add(NewTx(u.Email, type, description, points, refId));
            _ctx.Save();
        }

        private PointsTx NewTx(string email, string type, string desc, int change, string refId)
        {
            var tx = new PointsTx();
            tx.Id = Store.NewId("tx");
            tx.UserEmail = email;
            tx.Type = type;
            tx.Description = desc;
            tx.Change = change;
            // The balance is taken from the user's state at call time, so callers adjust points
            // before creating the record.
            User u = _ctx.Auth.FindByEmail(email);
            tx.Balance = u == null ? 0 : u.Points + u.GiftPoints;
            tx.RefId = refId == null ? "" : refId;
            tx.CreatedAt = DateTime.Now;
            return tx;
        }

        public List<PointsTx> MyTxs()
        {
            User u = User;
            if (u == null) return new List<PointsTx>();
            // Only the current user's records, newest first.
            return _ctx.Data.PointsTxs.Where(t => t.UserEmail == u.Email).OrderByDescending(t => t.CreatedAt).ToList();
        }

        public List<RechargeOrder> MyOrders()
        {
            User u = User;
            if (u == null) return new List<RechargeOrder>();
            return _ctx.Data.Orders.Where(o => o.UserEmail == u.Email).OrderByDescending(o => o.CreatedAt).ToList();
        }

        /// <summary>充值套餐（按排序）。</summary>
        public List<RechargeOffer> Offers()
        {
            return _ctx.Data.Offers.OrderBy(o => o.Sort).ToList();
        }
        /// <summary>首充：尚无任何已支付订单的用户可享首充优惠。</summary>
        public bool IsFirstCharge()
        {
            // With no user, the account counts as a first charge; CreateOrder still rejects a
            // signed-out user before this matters.
            User u = User; if (u == null) return true;
            // Only orders whose Status is "已支付" (paid) count, so pending orders leave first-charge
            // offers available.
            return !_ctx.Data.Orders.Any(o => o.UserEmail == u.Email && o.Status == "已支付");
        }
        /// <summary>创建充值订单。</summary>
        public RechargeOrder CreateOrder(RechargeOffer offer, string payMethod, out string err)
        {
            err = null;
            User u = User; if (u == null) { err = "请先登录"; return null; }
            if (offer == null) { err = "请选择充值套餐"; return null; }
            if (offer.FirstOnly && !IsFirstCharge()) { err = "首充优惠仅限尚未充值的账户"; return null; }
            var o = new RechargeOrder();
            o.Id = Store.NewId("RO"); o.UserEmail = u.Email; o.OfferId = offer.Id;
            o.Title = offer.Title; o.Amount = offer.Amount; o.Points = offer.Points;
            o.MembershipTier = offer.MembershipTier; o.MembershipDays = offer.MembershipDays;
            // With no payment method given, it is recorded as the demo payment label.
            o.PayMethod = string.IsNullOrEmpty(payMethod) ? "演示支付" : payMethod;
            o.Status = "待支付"; o.CreatedAt = DateTime.Now;
            _ctx.Data.Orders.Add(o);
            _ctx.Save();
            return o;
        }
        /// <summary>支付模拟：将订单置为已支付，按订单发放积分与会员。</summary>
        public bool PayOrder(RechargeOrder o, out string err)
        {
            err = null; User u = User; if (u == null || o == null) { err = "请先登录"; return false; }
            if (o.UserEmail != u.Email) { err = "订单不属于当前账户"; return false; }
            // Paying an order twice returns success without crediting again. Any status other than
            // pending or paid is refused.
            if (o.Status == "已支付") return true;
            if (o.Status != "待支付") { err = "当前订单不可支付"; return false; }
            o.Status = "已支付"; o.PaidAt = DateTime.Now;
            o.TransactionId = "DEMO" + DateTime.Now.ToString("yyyyMMddHHmmss");
            // Purchased points go into own Points, and the transaction's RefId is the order Id.
            u.Points += o.Points;
            var tx = NewTx(u.Email, "充值", "充值 " + o.Title + " · " + o.Points + " 积分", o.Points, o.Id);
            _ctx.Data.PointsTxs.Add(tx);
            if (!string.IsNullOrEmpty(o.MembershipTier) && o.MembershipDays > 0)
                ApplyTier(u, o.MembershipTier, o.MembershipDays);
            _ctx.Save();
            return true;
        }
        public void ApplyTier(User u, string tier, int days)
        {
            if (u == null || string.IsNullOrEmpty(tier) || days <= 0) return;
            int curRank = TierRank(u.MembershipTier);
            int newRank = TierRank(tier);
            bool expired = u.MembershipExpireAt <= DateTime.Now;
            // 未过期且级别不降时升级并叠加天数；已过期时从现在起算；降级时仅顺延当前到期时间
            if (newRank >= curRank && !expired) { u.MembershipTier = tier; u.MembershipExpireAt = u.MembershipExpireAt.AddDays(days); }
            else if (newRank > curRank || expired) { u.MembershipTier = tier; u.MembershipExpireAt = DateTime.Now.AddDays(days); }
            else { u.MembershipExpireAt = u.MembershipExpireAt.AddDays(days); }
            _ctx.Save();
        }

        /// <summary>今日消耗积分。</summary>
        public int TodayConsumed()
        {
            User u = User; if (u == null) return 0;
            DateTime today = DateTime.Today;
            // Counts every negative change since local midnight, including negative AddPointsFor
            // adjustments, not only Charge.
            return _ctx.Data.PointsTxs.Where(t => t.UserEmail == u.Email && t.Change < 0 && t.CreatedAt >= today).Sum(t => -t.Change);
        }

        /// <summary>累计消耗积分。</summary>
        public int TotalConsumed()
        {
            User u = User; if (u == null) return 0;
            return _ctx.Data.PointsTxs.Where(t => t.UserEmail == u.Email && t.Change < 0).Sum(t => -t.Change);
        }
    }

    /// <summary>邀请服务（个人中心：邀请奖励）。</summary>
    public class InviteService
    {
        private readonly AppCtx _ctx;
        public InviteService(AppCtx ctx) { _ctx = ctx; }
        public User User { get { return _ctx.Auth == null ? null : _ctx.Auth.CurrentUser; } }

        public string Code { get { return User == null ? "" : User.InviteCode; } }
        public string Link { get { return User == null ? "" : "https://video.example/register?invite=" + Uri.EscapeDataString(User.InviteCode); } }
        /// <summary>
        /// The count and sum come from the InviteRecords that Register writes for the inviter.
        /// </summary>
        public int InvitedCount { get { return User == null ? 0 : _ctx.Data.Invites.Count(i => i.UserEmail == User.Email); } }
        public int RewardPoints { get { return User == null ? 0 : _ctx.Data.Invites.Where(i => i.UserEmail == User.Email).Sum(i => i.RewardPoints); } }

        public List<InviteRecord> Records()
        {
            if (User == null) return new List<InviteRecord>();
            return _ctx.Data.Invites.Where(i => i.UserEmail == User.Email).OrderByDescending(i => i.CreatedAt).ToList();
        }

        public List<string> Rules()
        {
            // The point amounts are read from Settings on each call, so the text follows current
            // settings.
            return new List<string>
            {
                "把专属邀请链接或邀请码分享给好友。",
                "好友注册时填写你的邀请码，即可获得 " + _ctx.Data.Settings.RegisterPoints + " 注册积分。",
                "好友注册成功后，你可获得 " + _ctx.Data.Settings.InvitePoints + " 积分奖励，多邀多得。",
                "同一邮箱只能注册一次，禁止使用违规手段批量注册。"
            };
        }

        /// <summary>
        /// Clipboard failures are swallowed, so copying can fail silently.
        /// </summary>
        public void CopyLink() { try { System.Windows.Clipboard.SetText(Link); } catch (Exception) { } }
        public void CopyCode() { try { System.Windows.Clipboard.SetText(Code); } catch (Exception) { } }
    }

    /// <summary>公告服务（公告列表、已读状态、未读计数）。</summary>
    public class AnnounceService
    {
        private readonly AppCtx _ctx;
        public AnnounceService(AppCtx ctx) { _ctx = ctx; }

        public List<Announcement> List()
        {
            // Pinned announcements come first, then the rest newest first.
            return _ctx.Data.Announcements.OrderByDescending(a => a.Pinned).ThenByDescending(a => a.CreatedAt).ToList();
        }
        public Announcement Latest()
        {
            List<Announcement> l = List();
            return l.Count > 0 ? l[0] : null;
        }
        public bool IsRead(Announcement a)
        {
            // With no signed-in user, every announcement counts as read, so UnreadCount is 0.
            if (a == null || _ctx.Auth == null || _ctx.Auth.CurrentUser == null) return true;
            // Read state is kept per announcement as a list of reader emails.
            return a.ReadBy != null && a.ReadBy.Contains(_ctx.Auth.CurrentUser.Email);
        }
        public int UnreadCount
        {
            get
            {
                if (_ctx.Auth == null || _ctx.Auth.CurrentUser == null) return 0;
                int c = 0;
                for (int i = 0; i < _ctx.Data.Announcements.Count; i++)
                    if (!IsRead(_ctx.Data.Announcements[i])) c++;
                return c;
            }
        }
        public void MarkRead(Announcement a)
        {
            if (a == null || _ctx.Auth == null || _ctx.Auth.CurrentUser == null) return;
            if (a.ReadBy == null) a.ReadBy = new List<string>();
            // The email is added only once, so marking again does not create duplicates.
            if (!a.ReadBy.Contains(_ctx.Auth.CurrentUser.Email)) a.ReadBy.Add(_ctx.Auth.CurrentUser.Email);
            _ctx.Save();
        }
        public void MarkAllRead()
        {
            // Each MarkRead call saves on its own, and one more save follows the loop.
            for (int i = 0; i < _ctx.Data.Announcements.Count; i++) MarkRead(_ctx.Data.Announcements[i]);
            _ctx.Save();
        }
    }
}
