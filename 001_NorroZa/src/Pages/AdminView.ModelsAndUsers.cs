/*
 * Builds the model and user tables of the admin page and handles the row actions on them. Each
 * list is read from `_ctx.Data`, sorted, and then filtered by the stored kind or query text before
 * it is drawn as header and row cells. Every row button calls a handler that changes the shared
 * data, calls `_ctx.Save()`, shows a toast and then calls the `rebuild` callback, which clears the
 * host panel and draws the list again from the current data. The model handlers move the
 * `IsDefault` flag between models of the same kind when a default model changes. The user handlers
 * refuse to act on the account whose email matches the signed-in user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Services;
using NorroZa.Shell;

namespace NorroZa.Pages
{
    internal sealed partial class AdminView
    {
        private void BuildModelList(StackPanel host, Action rebuild)
        {
            // The seven widths line up with the seven header labels below and the seven cells
            // passed to `TableRow` at the end of the loop, so all three counts must change
            // together.
            var cols = Cols("2.1*", "66", "100", "74", "1.4*", "84", "216");
            host.Children.Add(TableHeader(cols, "模型", "类型", "系列", "积分", "规格", "状态", "操作"));

            // Models are sorted by Kind and then by ascending Sort before any filtering. `ToList`
            // makes a new list, so the filters below never change `_ctx.Data.Models`.
            var list = _ctx.Data.Models.OrderBy(m => m.Kind).ThenBy(m => m.Sort).ToList();
            if (!string.IsNullOrEmpty(_modelKind)) list = list.Where(m => m.Kind == _modelKind).ToList();
            if (!string.IsNullOrEmpty(_modelQuery))
            {
                string q = _modelQuery.Trim();
                // The query is trimmed once. A model stays in the list when `Match` succeeds on
                // any one of its four fields.
                list = list.Where(m => Match(m.Name, q) || Match(m.Series, q) || Match(m.ApiModel, q) || Match(m.Description, q)).ToList();
            }
            // When no model matches, the hint's button opens the dialog with a null model, which
            // is the create path.
            if (list.Count == 0)
            {
                host.Children.Add(EmptyHint(Glyph.Tool, "没有匹配的模型", "调整筛选条件，或新增一个模型。", "新增模型", () => ShowModelDialog(null, rebuild)));
                return;
            }
            for (int i = 0; i < list.Count; i++)
            {
                var m = list[i];
                var nameWrap = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var line = new StackPanel { Orientation = Orientation.Horizontal };
                var nm = Cell(m.Name, "DgTextBold"); nm.Margin = new Thickness(0, 0, 6, 0);
                line.Children.Add(nm);
                if (m.IsDefault) line.Children.Add(Ui.Tag("默认", "Tag.Green"));
                nameWrap.Children.Add(line);
                // The caption shows ApiModel, or a placeholder when it is empty, and adds " ·
                // Vendor" only when Vendor is set. For example, ApiModel "x1" with Vendor
                // "ByteDance" reads "x1 · ByteDance".
                var vendor = TextOf((string.IsNullOrEmpty(m.ApiModel) ? "未设置 ApiModel" : m.ApiModel) + (string.IsNullOrEmpty(m.Vendor) ? "" : " · " + m.Vendor), "Text.Caption");
                vendor.FontSize = 10.5; vendor.Margin = new Thickness(0, 3, 0, 0); vendor.TextTrimming = TextTrimming.CharacterEllipsis;
                nameWrap.Children.Add(vendor);

                // Pill colour: "video" is blue, "text" is purple, and every other kind is gray.
                // The pill label comes from `KindText`, which shows any unknown kind as an image.
                var tp = Pill(KindText(m.Kind), m.Kind == "video" ? "Tag.Blue" : m.Kind == "text" ? "Tag.Purple" : "Tag.Gray");
                var series = Cell(m.Series, "DgText2");
                var pts = Cell(Fmt.Num(m.Points), "DgTextBold");
                TextBlock unitLabel = null;
                var ptsWrap = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                ptsWrap.Children.Add(pts);
                // Video points are labelled per 5 seconds. Every other kind, text included, is
                // labelled per base image.
                unitLabel = TextOf(m.Kind == "video" ? "每 5 秒" : "每张基础", "Text.Caption");
                unitLabel.FontSize = 10; unitLabel.Margin = new Thickness(0, 2, 0, 0);
                ptsWrap.Children.Add(unitLabel);
                // The spec cell shows the number of entries in `RatioList` followed by the raw
                // Sizes string.
                var spec = Cell(m.RatioList.Length + " 比例 · " + m.Sizes, "Text.Caption"); spec.FontSize = 11;
                var statusWrap = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                statusWrap.Children.Add(Ui.Tag(m.Enabled ? "启用" : "停用", m.Enabled ? "Tag.Green" : "Tag.Gray"));
                var sortT = TextOf("排序 " + m.Sort, "Text.Caption"); sortT.FontSize = 10; sortT.Margin = new Thickness(0, 3, 0, 0);
                statusWrap.Children.Add(sortT);

                var ops = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var editB = MiniBtn("编辑", "Btn.Small", (s, e) => ShowModelDialog(m, rebuild));
                ops.Children.Add(editB);
                // Only models that are not already the default get a set-default button.
                if (!m.IsDefault)
                {
                    var target = m;
                    ops.Children.Add(MiniBtn("设默认", "Btn.Secondary", (s, e) => SetDefaultModel(target, rebuild)));
                }
                var toggled = m;
                ops.Children.Add(MiniBtn(m.Enabled ? "停用" : "启用", m.Enabled ? "Btn.Secondary" : "Btn.Accent", (s, e) => ToggleModel(toggled, rebuild)));
                var deleted = m;
                ops.Children.Add(MiniBtn("删除", "Btn.Danger", (s, e) => DeleteModel(deleted, rebuild)));

                host.Children.Add(TableRow(cols, nameWrap, tp, series, ptsWrap, spec, statusWrap, ops));
            }
        }

        /// <summary>
        /// Only "video" and "text" are recognised. Any other value, including "image" and null,
        /// falls through to the image label.
        /// </summary>
        private string KindText(string kind)
        {
            if (kind == "video") return "视频";
            if (kind == "text") return "文本";
            return "图片";
        }

        /// <summary>
        /// Walks every model of the same Kind and sets `IsDefault` to true only where the Id equals
        /// the chosen model's Id, so all other models of that kind lose the flag. The chosen model
        /// is also enabled, so a disabled model becomes enabled when it is made the default.
        /// </summary>
        private void SetDefaultModel(ModelDef m, Action rebuild)
        {
            if (m == null) return;
            for (int i = 0; i < _ctx.Data.Models.Count; i++)
            {
                var x = _ctx.Data.Models[i];
                if (x.Kind == m.Kind) x.IsDefault = (x.Id == m.Id);
            }
            m.Enabled = true;
            _ctx.Save();
            Toast("已将「" + m.Name + "」设为" + KindText(m.Kind) + "默认模型");
            if (rebuild != null) rebuild();
        }

        private void ToggleModel(ModelDef m, Action rebuild)
        {
            if (m == null) return;
            // Enabling a model never restores its default flag. Only the disabling path below
            // changes defaults.
            m.Enabled = !m.Enabled;
            if (!m.Enabled && m.IsDefault)
            {
                // The replacement is the first enabled model of the same kind in stored list
                // order, not in Sort order. If there is none, the kind is left with no default.
                m.IsDefault = false;
                // 自动顶上一个启用模型
                for (int i = 0; i < _ctx.Data.Models.Count; i++)
                {
                    var x = _ctx.Data.Models[i];
                    if (x.Id != m.Id && x.Kind == m.Kind && x.Enabled) { x.IsDefault = true; break; }
                }
            }
            _ctx.Save();
            Toast(m.Enabled ? "模型已启用：" + m.Name : "模型已停用：" + m.Name);
            if (rebuild != null) rebuild();
        }

        private void DeleteModel(ModelDef m, Action rebuild)
        {
            if (m == null) return;
            // Nothing is changed unless the user confirms.
            if (!_ctx.Confirm("删除模型", "确定删除模型「" + m.Name + "」吗？已生成的历史记录不受影响，但该模型将无法继续使用。")) return;
            // The model is removed by reference first, so the promotion loop below cannot pick the
            // deleted model and needs no Id check.
            _ctx.Data.Models.Remove(m);
            if (m.IsDefault)
            {
                // Promotes the first enabled model of the same kind in stored order. If no such
                // model exists, the kind has no default after the delete.
                for (int i = 0; i < _ctx.Data.Models.Count; i++)
                {
                    var x = _ctx.Data.Models[i];
                    if (x.Kind == m.Kind && x.Enabled) { x.IsDefault = true; break; }
                }
            }
            _ctx.Save();
            Toast("已删除模型：" + m.Name);
            if (rebuild != null) rebuild();
        }

        private void ShowModelDialog(ModelDef existing, Action rebuild)
        {
            // For a new model a fresh `ModelDef` is built, but it is not added to the data until
            // save passes validation. For an existing model the fields are written only inside the
            // save handler, so cancelling leaves the model unchanged.
            bool isNew = existing == null;
            var m = isNew ? new ModelDef() : existing;

            var name = InputText(isNew ? "" : m.Name, "例如 生图模型 2.7");
            var series = InputText(isNew ? "" : m.Series, "例如 生图模型 / Seedance");
            var vendor = InputText(isNew ? "" : m.Vendor, "例如 ByteDance");
            var apiModel = InputText(isNew ? "" : m.ApiModel, "上游模型 ID / Endpoint");
            var points = InputText(isNew ? "10" : Convert.ToString(m.Points, System.Globalization.CultureInfo.InvariantCulture), "图片为单张积分；视频为每 5 秒积分");
            var ratios = InputText(isNew ? "1:1,16:9,9:16" : m.Ratios, "逗号分隔，例如 1:1,16:9");
            // For a new model the size preset is read from the fresh object's Kind, not from the
            // kind segment chosen later in the dialog.
            var sizes = InputText(isNew ? (m.Kind == "video" ? "720p,1080p" : "1K,2K,4K") : m.Sizes, "逗号分隔，例如 1K,2K,4K");
            var minDur = InputText(isNew ? "5" : Convert.ToString(m.MinDuration, System.Globalization.CultureInfo.InvariantCulture), "视频最小时长（秒）");
            var maxDur = InputText(isNew ? "10" : Convert.ToString(m.MaxDuration, System.Globalization.CultureInfo.InvariantCulture), "视频最大时长（秒）");
            var defDur = InputText(isNew ? "5" : Convert.ToString(m.DefaultDuration, System.Globalization.CultureInfo.InvariantCulture), "视频默认时长（秒）");
            var maxRefs = InputText(isNew ? "4" : Convert.ToString(m.MaxRefs, System.Globalization.CultureInfo.InvariantCulture), "最大参考图数量");
            var sort = InputText(isNew ? "100" : Convert.ToString(m.Sort, System.Globalization.CultureInfo.InvariantCulture), "数字越小越靠前");
            var desc = InputText(isNew ? "" : m.Description, "一句话描述模型能力");
            var enabled = Chk("启用该模型", isNew ? true : m.Enabled);
            var isDefault = Chk("设为该类型默认模型", isNew ? false : m.IsDefault);

            // `kind` is a local that the segment callback overwrites and the save handler reads.
            // The segments are 0 for image, 1 for video and 2 for text, and any stored kind other
            // than video or text opens on segment 0.
            string kind = isNew ? "image" : m.Kind;
            var sKind = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            sKind.Children.Add(LabelText("模型类型"));
            var kindSeg = Components.Segmented(new[] { "图片 image", "视频 video", "文本 text" }, kind == "video" ? 1 : (kind == "text" ? 2 : 0), i => kind = i == 1 ? "video" : (i == 0 ? "image" : "text"));
            sKind.Children.Add(kindSeg);

            var form = new StackPanel();
            form.Children.Add(Form2(Field("模型名称", name, "展示给用户看的名称"), Field("系列", series, "用于首页模型系列分组")));
            form.Children.Add(Form2(Field("厂商", vendor, "例如 ByteDance / OpenAI"), Field("ApiModel / 上游模型 ID", apiModel, "调用接口时传入的 model 参数")));
            form.Children.Add(sKind);
            form.Children.Add(Form2(Field("积分", points, "图片单张 / 视频每 5 秒"), Field("最大参考图", maxRefs, "图片参考图上限，例如 4")));
            form.Children.Add(Form2(Field("比例", ratios, "逗号分隔，例如 1:1,16:9,9:16"), Field("清晰度 / 尺寸", sizes, "图片：1K,2K,4K；视频：720p,1080p")));
            form.Children.Add(Form2(Field("最小时长（秒）", minDur, "仅视频模型生效"), Field("最大时长（秒）", maxDur, "仅视频模型生效")));
            form.Children.Add(Form2(Field("默认时长（秒）", defDur, "仅视频模型生效"), Field("排序", sort, "数字越小越靠前")));
            var sw = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 12) };
            enabled.Margin = new Thickness(0, 0, 24, 0);
            sw.Children.Add(enabled);
            sw.Children.Add(isDefault);
            form.Children.Add(sw);
            form.Children.Add(Field("模型描述", desc, "展示在模型选择面板中"));

            var bar = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var cancel = Btn("取消", "Btn.Secondary", (s, e) => _ctx.CloseDialog());
            cancel.Margin = new Thickness(0, 0, 10, 8);
            bar.Children.Add(cancel);
            var save = Btn(isNew ? "创建模型" : "保存修改", "Btn.Primary", (s, e) =>
            {
                // Returning here leaves the dialog open with nothing written.
                if (string.IsNullOrEmpty(Trimmed(name.Text)))
                {
                    Toast("请填写模型名称"); return;
                }
                // Any negative result is rejected before the model is touched, so an invalid
                // points entry creates or changes nothing.
                int pt = ClampInt(points.Text, -1, 0, 1000000);
                if (pt < 0)
                {
                    Toast("积分需为不小于 0 的整数"); return;
                }
                // A new model gets its Id and is added to the list only after both checks pass.
                // From here on, every field is overwritten from the form.
                if (isNew) { m.Id = Store.NewId("M"); _ctx.Data.Models.Add(m); }
                m.Name = Trimmed(name.Text);
                m.Kind = kind;
                m.Series = Trimmed(series.Text);
                m.Vendor = Trimmed(vendor.Text);
                m.ApiModel = Trimmed(apiModel.Text);
                m.Points = pt;
                // An empty ratio list falls back to "1:1", and an empty size list on the next line
                // falls back to "1K".
                m.Ratios = string.IsNullOrEmpty(Trimmed(ratios.Text)) ? "1:1" : Trimmed(ratios.Text);
                m.Sizes = string.IsNullOrEmpty(Trimmed(sizes.Text)) ? "1K" : Trimmed(sizes.Text);
                // Each duration is clamped to 1–600 seconds with its own fallback. Max is then
                // raised to at least Min, and Default is forced into the range Min to Max.
                m.MinDuration = ClampInt(minDur.Text, 5, 1, 600);
                // If the three inputs read as 20, 10 and 5, Max becomes `Max(20, 10)` = 20 and
                // Default becomes `Min(20, Max(20, 5))` = 20.
                m.MaxDuration = Math.Max(m.MinDuration, ClampInt(maxDur.Text, 10, 1, 600));
                m.DefaultDuration = Math.Min(m.MaxDuration, Math.Max(m.MinDuration, ClampInt(defDur.Text, 5, 1, 600)));
                m.MaxRefs = ClampInt(maxRefs.Text, 4, 0, 30);
                m.Description = Trimmed(desc.Text);
                m.Sort = ClampInt(sort.Text, 100, -100000, 100000);
                m.Enabled = enabled.IsChecked == true;
                m.IsDefault = isDefault.IsChecked == true;
                m.SupportsText = true;
                // Image input is marked as supported only for non-text kinds that allow at least
                // one reference image.
                m.SupportsImage = m.Kind != "text" && m.MaxRefs > 0;
                // 保证同类型只有一个默认模型
                if (m.IsDefault)
                {
                    // Unchecking the default box only clears this model's flag and promotes no
                    // other model, so that kind can end up with no default.
                    for (int i = 0; i < _ctx.Data.Models.Count; i++)
                    {
                        var x = _ctx.Data.Models[i];
                        if (x.Id != m.Id && x.Kind == m.Kind) x.IsDefault = false;
                    }
                }
                // The data is saved before the header is refreshed and the dialog is closed. A
                // model added on the create path stays in the in-memory list either way.
                _ctx.Save();
                _ctx.RefreshHeader();
                _ctx.CloseDialog();
                Toast(isNew ? "模型已创建：" + m.Name : "模型已保存：" + m.Name);
                if (rebuild != null) rebuild();
            });
            save.MinWidth = 110;
            bar.Children.Add(save);
            form.Children.Add(bar);

            _ctx.ShowDialog(isNew ? "新增模型" : "编辑模型", form, 720, 620);
        }

        // ---------------- 用户管理 ----------------

        private FrameworkElement BuildUsers()
        {
            var wrap = new StackPanel();
            var listHost = new StackPanel();
            Action rebuild = null;
            // `rebuild` is declared as null first so the lambda can refer to itself and hand
            // itself on to `BuildUserList`, whose row buttons call it again.
            rebuild = () => { listHost.Children.Clear(); BuildUserList(listHost, rebuild); };

            var bar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Each search change stores the query in `_userQuery` and then redraws. The field is
            // seeded from `_userQuery`, so the filter survives a rebuild of the whole tab.
            var search = SearchInput("搜索邮箱 / 昵称", _userQuery, q => { _userQuery = q; rebuild(); }, 220);
            search.Margin = new Thickness(0, 0, 8, 0);
            bar.Children.Add(search);
            var refresh = Btn("刷新", "Btn.Secondary", (s, e) => { rebuild(); Toast("用户列表已刷新"); });
            refresh.Height = 32;
            bar.Children.Add(refresh);

            wrap.Children.Add(TableCard(listHost));
            // The list is drawn once here. Later redraws replace only the contents of `listHost`,
            // not the toolbar.
            rebuild();

            // The account and admin counts in the subtitle are computed once when the tab is built
            // and are not updated by `rebuild`.
            return TabShell("用户管理", "共 " + _ctx.Data.Users.Count + " 个账户 · 管理员 " + _ctx.Data.Users.Count(u => u.IsAdmin) + " 个 · 积分为 0 或停用的账户无法使用生成功能", bar, wrap);
        }

        private void BuildUserList(StackPanel host, Action rebuild)
        {
            var cols = Cols("2*", "84", "94", "1.3*", "80", "104", "256");
            host.Children.Add(TableHeader(cols, "用户", "角色", "积分", "会员", "状态", "注册时间", "操作"));

            // Sorting IsAdmin in descending order puts admins first. Within each group the
            // earliest CreatedAt comes first.
            var list = _ctx.Data.Users.OrderByDescending(u => u.IsAdmin).ThenBy(u => u.CreatedAt).ToList();
            if (!string.IsNullOrEmpty(_userQuery))
            {
                string q = _userQuery.Trim();
                // The query is trimmed once. A user stays in the list when `Match` succeeds on
                // email, nickname or display name.
                list = list.Where(u => Match(u.Email, q) || Match(u.NickName, q) || Match(u.DisplayName, q)).ToList();
            }
            if (list.Count == 0)
            {
                host.Children.Add(EmptyHint(Glyph.User, "没有匹配的用户", "换个关键词搜索，或等待新用户注册。", "", null));
                return;
            }
            // The current account is identified by Email. With no signed-in user, the comparison
            // value is an empty string.
            string self = _ctx.CurrentUser == null ? "" : _ctx.CurrentUser.Email;
            for (int i = 0; i < list.Count; i++)
            {
                var u = list[i];
                bool isSelf = (u.Email == self);
                var nameWrap = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var line = new StackPanel { Orientation = Orientation.Horizontal };
                var nm = Cell(u.DisplayName, "DgTextBold"); nm.Margin = new Thickness(0, 0, 6, 0);
                line.Children.Add(nm);
                if (isSelf) { var b = Ui.Tag("当前账户", "Tag.Blue"); b.Margin = new Thickness(2, 0, 0, 0); line.Children.Add(b); }
                nameWrap.Children.Add(line);
                var em = TextOf(u.Email, "Text.Caption"); em.FontSize = 10.5; em.Margin = new Thickness(0, 3, 0, 0); em.TextTrimming = TextTrimming.CharacterEllipsis;
                nameWrap.Children.Add(em);

                var role = Ui.Tag(u.IsAdmin ? "管理员" : "普通用户", u.IsAdmin ? "Tag.Green" : "Tag.Gray");

                var ptsWrap = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var pts = Cell(Fmt.Num(u.TotalPoints), "DgTextBold");
                ptsWrap.Children.Add(pts);
                var gift = TextOf("赠送 " + Fmt.Num(u.GiftPoints), "Text.Caption"); gift.FontSize = 10; gift.Margin = new Thickness(0, 2, 0, 0);
                ptsWrap.Children.Add(gift);

                var m = AuthService.BuildMembership(u);
                // The membership cell shows the tier name and the days left only when the
                // membership is active. Otherwise it shows a not-opened label in caption style.
                var memT = Cell(m.Active ? (m.TierName + " · 剩 " + m.DaysLeft + " 天") : "未开通", m.Active ? "DgText" : "Text.Caption"); memT.FontSize = 11.5;
                var stt = Ui.Tag(u.IsDisabled ? "已停用" : "正常", u.IsDisabled ? "Tag.Red" : "Tag.Green");
                var time = Cell(Fmt.Date(u.CreatedAt), "Text.Caption"); time.FontSize = 11;

                var ops = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // The signed-in account's row shows a note instead of buttons. The role and status
                // handlers also repeat this self check themselves.
                if (isSelf)
                {
                    var tip = TextOf("当前登录账户不可操作", "Text.Caption"); tip.FontSize = 10.5; tip.Margin = new Thickness(0, 0, 8, 0);
                    ops.Children.Add(tip);
                }
                else
                {
                    var target = u;
                    // The points dialog is given no `rebuild` callback, unlike the role and status
                    // buttons.
                    var pointsB = MiniBtn("调整积分", "Btn.Small", (s, e) => ShowPointsDialog(target));
                    ops.Children.Add(pointsB);
                    var roleB = MiniBtn(target.IsAdmin ? "设为普通" : "设为管理员", "Btn.Secondary", (s, e) => ToggleUserRole(target, rebuild));
                    ops.Children.Add(roleB);
                    var statusB = MiniBtn(target.IsDisabled ? "启用" : "停用", target.IsDisabled ? "Btn.Accent" : "Btn.Secondary", (s, e) => ToggleUserStatus(target, rebuild));
                    ops.Children.Add(statusB);
                    var pwdB = MiniBtn("重置密码", "Btn.Secondary", (s, e) => ShowResetPasswordDialog(target));
                    ops.Children.Add(pwdB);
                }
                host.Children.Add(TableRow(cols, nameWrap, role, ptsWrap, memT, stt, time, ops));
            }
        }

        private void ToggleUserRole(User u, Action rebuild)
        {
            if (u == null) return;
            // A self-change is blocked with a toast before any confirm dialog is shown.
            if (u.Email == (_ctx.CurrentUser == null ? "" : _ctx.CurrentUser.Email)) { Toast("不能修改当前登录账户的角色"); return; }
            // The new role is the opposite of the current IsAdmin value. It is stored as the Role
            // string "admin" or "user".
            bool wantAdmin = !u.IsAdmin;
            string msg = wantAdmin ? ("确定将「" + u.DisplayName + "」设为管理员吗？管理员可以访问管理后台并调整所有配置。") : ("确定将「" + u.DisplayName + "」改为普通用户吗？该账户将无法再访问管理后台。");
            if (!_ctx.Confirm("变更角色", msg)) return;
            u.Role = wantAdmin ? "admin" : "user";
            _ctx.Save();
            Toast(wantAdmin ? ("已设为管理员：" + u.Email) : ("已设为普通用户：" + u.Email));
            if (rebuild != null) rebuild();
        }

        private void ToggleUserStatus(User u, Action rebuild)
        {
            if (u == null) return;
            if (u.Email == (_ctx.CurrentUser == null ? "" : _ctx.CurrentUser.Email)) { Toast("不能停用当前登录账户"); return; }
            // The new state is the opposite of IsDisabled. It is stored as the Status string
            // "disabled" or "active", and only after the user confirms.
            bool disabling = !u.IsDisabled;
            string msg = disabling ? ("停用后「" + u.DisplayName + "」将无法登录，确定继续吗？") : ("启用后「" + u.DisplayName + "」可以正常登录并继续创作。");
            if (!_ctx.Confirm(disabling ? "停用账户" : "启用账户", msg)) return;
            u.Status = disabling ? "disabled" : "active";
            _ctx.Save();
            Toast(disabling ? ("已停用账户：" + u.Email) : ("已启用账户：" + u.Email));
            if (rebuild != null) rebuild();
        }

        // 当日后台单用户加积分合计（date = DateTime.Today 起计算）
        private int TodayAdminAdd(string email)
        {
            // `DateTime.Today` is local midnight, so the sum covers only transactions created
            // since the start of the current local day.
            var t0 = DateTime.Today;
            int sum = 0;
            for (int i = 0; i < _ctx.Data.PointsTxs.Count; i++)
            {
                var t = _ctx.Data.PointsTxs[i];
                // Only positive admin-adjustment entries for this email are counted, so deductions
                // never offset additions. For example, +100, −30 and +50 today give 150.
                if (t.UserEmail == email && t.Type == "管理员调整" && t.Change > 0 && t.CreatedAt >= t0) sum += t.Change;
            }
            return sum;
        }
    }
}
