/*
 * Builds three admin tabs: the announcement list with its add/edit dialog, the site settings form,
 * and the API call log viewer. The announcement and log tabs share one pattern: a list host plus a
 * `rebuild` closure that clears the host and redraws it from `_ctx.Data`. Every change first
 * mutates the in-memory data, then calls `_ctx.Save()` and shows a toast, then calls `rebuild` so
 * the screen matches what was stored. Announcement and settings changes also call
 * `_ctx.RefreshHeader()`. The log filter is kept in the `_logProvider` field rather than a local,
 * so the chosen provider survives each redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
        // ==================== 公告管理 Announcements ====================
        private FrameworkElement BuildAnnouncements()
        {
            var wrap = new StackPanel();
            var listHost = new StackPanel();
            // The closure is declared as null first so its own body can refer to `rebuild` and
            // pass itself down; row buttons and the dialog then call the same delegate to redraw
            // the list after a change.
            Action rebuild = null;
            rebuild = () => { listHost.Children.Clear(); BuildAnnouncementList(listHost, rebuild); };

            var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var add = Btn("＋ 新增公告", "Btn.Primary", delegate { ShowAnnounceDialog(null, rebuild); });
            add.Height = 32;
            tools.Children.Add(add);

            wrap.Children.Add(TableCard(listHost));
            // Run once so the table is filled before the tab is returned; later calls come only
            // from user actions.
            rebuild();
            return TabShell("公告管理", "平台公告、活动与版本更新；置顶公告会显示在公告中心与首页顶部公告条", tools, wrap);
        }

        private void BuildAnnouncementList(StackPanel host, Action rebuild)
        {
            var cols = Cols("2.4*", "76", "64", "110", "180");
            host.Children.Add(TableHeader(cols, "公告", "类型", "置顶", "发布时间", "操作"));

            // Descending on a bool puts pinned items (true) above unpinned ones, and each group is
            // newest first. For example, an old pinned notice still sits above yesterday's
            // unpinned one.
            var items = _ctx.Data.Announcements.OrderByDescending(a => a.Pinned).ThenByDescending(a => a.CreatedAt).ToList();
            if (items.Count == 0)
            {
                // The empty state offers the same add action as the toolbar button, so it also
                // receives `rebuild`.
                host.Children.Add(EmptyHint(Glyph.Bell, "还没有公告", "发布一则公告后，所有用户都能在公告中心看到。", "新增公告", () => ShowAnnounceDialog(null, rebuild)));
                return;
            }

            for (int i = 0; i < items.Count; i++)
            {
                var a = items[i];
                var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var top = new StackPanel { Orientation = Orientation.Horizontal };
                var title = Cell(a.Title, "DgTextBold");
                title.MaxWidth = 380;
                top.Children.Add(title);
                info.Children.Add(top);
                var body = TextOf(a.Content, "Text.Caption");
                body.FontSize = 10.5;
                body.Margin = new Thickness(0, 3, 0, 0);
                body.TextTrimming = TextTrimming.CharacterEllipsis;
                body.TextWrapping = TextWrapping.NoWrap;
                info.Children.Add(body);

                // Only "活动" and "更新" get their own colours (green and blue); any other type
                // string, including unexpected ones, falls back to the warning style.
                var tag = Ui.Tag(a.Type, a.Type == "活动" ? "Tag.Green" : a.Type == "更新" ? "Tag.Blue" : "Tag.Warn");
                var pin = Ui.Tag(a.Pinned ? "已置顶" : "普通", a.Pinned ? "Tag.Purple" : "Tag.Gray");
                var time = Cell(Fmt.DateTime(a.CreatedAt), "Text.Caption");
                time.FontSize = 11;
                var acts = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // The button delegates below capture `target`, the stored announcement object
                // itself, so edit, pin and delete act on the live list entry rather than on a
                // copy.
                var target = a;
                acts.Children.Add(MiniBtn("编辑", "Btn.Small", delegate { ShowAnnounceDialog(target, rebuild); }));
                // The flag flips in memory, is saved, the header is refreshed, and only then is the
                // list redrawn, so the row's new position matches the stored state.
                acts.Children.Add(MiniBtn(a.Pinned ? "取消置顶" : "置顶", "Btn.Secondary", delegate { target.Pinned = !target.Pinned; _ctx.Save(); _ctx.RefreshHeader(); Toast(target.Pinned ? "公告已置顶" : "已取消置顶"); rebuild(); }));
                acts.Children.Add(MiniBtn("删除", "Btn.Danger", delegate
                {
                    // Declining the confirmation returns before anything is removed or saved.
                    if (!_ctx.Confirm("删除公告", "确定删除公告「" + target.Title + "」吗？删除后用户将无法再看到。")) return;
                    // `Remove` matches by the captured object reference, so only this row's
                    // announcement is removed.
                    _ctx.Data.Announcements.Remove(target);
                    _ctx.Save();
                    _ctx.RefreshHeader();
                    Toast("公告已删除");
                    rebuild();
                }));

                host.Children.Add(TableRow(cols, info, tag, pin, time, acts));
            }
        }

        private void ShowAnnounceDialog(Announcement existing, Action rebuild)
        {
            // A null `existing` means create mode. The new object is added to the list only inside
            // the save handler, after validation, so cancelling or failing validation leaves the
            // data untouched.
            bool isNew = existing == null;
            var a = isNew ? new Announcement() : existing;
            var title = InputText(isNew ? "" : a.Title, "公告标题");
            var content = InputText(isNew ? "" : a.Content, "公告内容（支持换行）");
            content.Style = StyleOf("InputArea");
            content.Height = 150;
            content.AcceptsReturn = true;
            content.TextWrapping = TextWrapping.Wrap;
            content.VerticalContentAlignment = VerticalAlignment.Top;
            // `type` is a local that the segmented control overwrites on each click; it is written
            // to the announcement only when the save handler runs.
            string type = isNew ? "公告" : a.Type;
            var pinned = Chk("置顶显示", !isNew && a.Pinned);

            var form = new StackPanel();
            form.Children.Add(Field("标题", title, "显示在公告列表与首页公告条"));
            var typeBox = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            typeBox.Children.Add(LabelText("公告类型"));
            string[] typeLabels = { "公告", "活动", "更新" };
            // Maps the stored type to a segment index. An unrecognised type highlights segment 0,
            // but `type` keeps the stored value until a segment is actually clicked.
            int typeIdx = type == "活动" ? 1 : type == "更新" ? 2 : 0;
            var seg = Components.Segmented(typeLabels, typeIdx, delegate (int i) { type = typeLabels[i]; });
            typeBox.Children.Add(seg);
            form.Children.Add(typeBox);
            form.Children.Add(Field("内容", content, "不超过 12000 字"));
            var optRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            optRow.Children.Add(pinned);
            form.Children.Add(optRow);

            var btns = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var cancel = Btn("取消", "Btn.Secondary", delegate { _ctx.CloseDialog(); });
            cancel.Margin = new Thickness(0, 0, 10, 8);
            btns.Children.Add(cancel);
            var save = Btn(isNew ? "发布公告" : "保存修改", "Btn.Primary", delegate
            {
                // Both checks use the trimmed text, so input of only spaces or newlines is
                // rejected; the toast appears and the dialog stays open with its input kept.
                if (Trimmed(title.Text).Length == 0) { Toast("请填写公告标题"); return; }
                if (Trimmed(content.Text).Length == 0) { Toast("请填写公告内容"); return; }
                // Id, creation time and an empty ReadBy list are set only for new items. An edit
                // keeps its original `CreatedAt`, so editing does not move an announcement in the
                // newest-first order.
                if (isNew)
                {
                    a.Id = Store.NewId("AN");
                    a.CreatedAt = DateTime.Now;
                    a.ReadBy = new List<string>();
                    _ctx.Data.Announcements.Add(a);
                }
                a.Title = Trimmed(title.Text);
                a.Content = content.Text.Trim();
                a.Type = type;
                // `IsChecked` is a nullable bool; an indeterminate (null) state is stored as not
                // pinned.
                a.Pinned = pinned.IsChecked.GetValueOrDefault(false);
                // Persist first, then refresh the header and close the dialog, so the header reads
                // the updated data. The list is rebuilt last, after the dialog is gone.
                _ctx.Save();
                _ctx.RefreshHeader();
                _ctx.CloseDialog();
                Toast(isNew ? "公告已发布" : "公告已保存");
                // `rebuild` may be null, so it is called only when a caller supplied one.
                if (rebuild != null) rebuild();
            });
            save.MinWidth = 110;
            btns.Children.Add(save);
            form.Children.Add(btns);
            _ctx.ShowDialog(isNew ? "新增公告" : "编辑公告", form, 720, 620);
        }

        // ==================== 站点设置 Site Settings ====================
        private FrameworkElement BuildSite()
        {
            // `st` is the live settings object, so every assignment in the save delegate changes
            // the shared settings directly; nothing is copied back.
            var st = _ctx.Data.Settings;
            var siteName = InputText(st.SiteName, "站点名称，例如 示例视频AI");
            var slogan = InputText(st.SiteSlogan, "站点 slogan / 副标题");
            var announcement = InputText(st.Announcement, "显示在首页顶部的公告条，可留空");
            announcement.Style = StyleOf("InputArea");
            announcement.Height = 88;
            announcement.AcceptsReturn = true;
            announcement.TextWrapping = TextWrapping.Wrap;
            announcement.VerticalContentAlignment = VerticalAlignment.Top;
            // The integers are formatted with the invariant culture so the text boxes start with
            // plain digits.
            var registerPoints = InputText(Convert.ToString(st.RegisterPoints, CultureInfo.InvariantCulture), "新用户注册赠送积分");
            var invitePoints = InputText(Convert.ToString(st.InvitePoints, CultureInfo.InvariantCulture), "邀请人获得的奖励积分");
            var allowRegister = Chk("开放注册", st.AllowRegister);
            var maintenance = Chk("维护模式", st.Maintenance);
            var showBenefits = Chk("显示福利专区", st.ShowBenefits);

            // Every check runs before the first assignment. A rejected input therefore leaves all
            // settings unchanged instead of half-applied.
            Action save = delegate
            {
                if (Trimmed(siteName.Text).Length == 0) { _ctx.Alert("无法保存", "站点名称不能为空。"); return; }
                // `-1` is passed as the second argument, and the check below rejects any negative
                // result, so a point value is accepted only when it comes back 0 or higher.
                int reg = ClampInt(registerPoints.Text, -1, 0, 1000000);
                int inv = ClampInt(invitePoints.Text, -1, 0, 1000000);
                if (reg < 0 || inv < 0) { _ctx.Alert("无法保存", "注册赠送积分与邀请奖励积分需为不小于 0 的整数。"); return; }
                st.SiteName = Trimmed(siteName.Text);
                st.SiteSlogan = Trimmed(slogan.Text);
                // Announcement text is trimmed only at its ends, so inner line breaks from the
                // multi-line box are kept.
                st.Announcement = announcement.Text.Trim();
                st.RegisterPoints = reg;
                st.InvitePoints = inv;
                // As with the announcement dialog, a null `IsChecked` counts as off for each of
                // the three switches.
                st.AllowRegister = allowRegister.IsChecked.GetValueOrDefault(false);
                st.Maintenance = maintenance.IsChecked.GetValueOrDefault(false);
                st.ShowBenefits = showBenefits.IsChecked.GetValueOrDefault(false);
                _ctx.Save();
                _ctx.RefreshHeader();
                Toast("站点设置已保存，立即生效");
                ShowTab(7);
            };

            var wrap = new StackPanel();
            wrap.Children.Add(InfoCard(Glyph.Info, "站点名称、公告与运营参数只在此处配置，保存后立即生效；API 接口与支付参数请在「API 接入设置」中配置。", "#EAF1EC", "#DCE8DF"));

            var basic = new StackPanel();
            basic.Children.Add(Form2(Field("站点名称", siteName, "显示在登录页、顶部品牌区"), Field("站点 Slogan", slogan, "一句话介绍平台能力")));
            basic.Children.Add(Field("顶部公告", announcement, "显示在首页顶部公告条，支持多行；留空则不显示"));
            wrap.Children.Add(Panel("站点信息", "基础品牌信息与首页公告", null, basic));

            var regPanel = new StackPanel();
            regPanel.Children.Add(Form2(Field("注册赠送积分", registerPoints, "新用户注册时自动发放"), Field("邀请奖励积分", invitePoints, "好友通过邀请码注册后，邀请人获得")));
            var hint = TextOf("修改后的赠送/奖励积分仅影响之后新注册的用户，已发放积分不受影响。", "Text.Caption");
            hint.FontSize = 10.5;
            regPanel.Children.Add(hint);
            wrap.Children.Add(Panel("注册与邀请", "积分奖励与注册策略", null, regPanel));

            var switches = new StackPanel();
            switches.Children.Add(ToggleRow("开放注册", "关闭后新用户无法在登录页注册，仅现有账户可登录。", allowRegister));
            switches.Children.Add(ToggleRow("维护模式", "开启后普通用户无法登录，管理员仍可登录并访问管理后台。", maintenance));
            switches.Children.Add(ToggleRow("显示福利专区", "控制首页是否展示福利专区入口与会员权益推荐。", showBenefits));
            wrap.Children.Add(Panel("功能开关", "平台运营状态开关", null, switches));

            var saveWrap = new StackPanel { Margin = new Thickness(2, 2, 2, 4) };
            var saveBtn = Btn("保存站点设置", "Btn.Primary", delegate { save(); });
            saveBtn.Height = 38;
            saveBtn.MinWidth = 140;
            saveBtn.HorizontalAlignment = HorizontalAlignment.Left;
            saveWrap.Children.Add(saveBtn);
            wrap.Children.Add(saveWrap);

            var meta = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The badge reflects `st.Maintenance` at the moment the tab is built; toggling the
            // checkbox does not change it until the tab is drawn again.
            var statusBadge = Pill(st.Maintenance ? "维护模式已开启" : "运行中", st.Maintenance ? "Tag.Warn" : "Tag.Green");
            meta.Children.Add(statusBadge);
            return TabShell("站点设置", "站点品牌、注册策略与运营开关，保存后写入本机数据文件", meta, wrap);
        }

        /// <summary>
        /// Lays out a two-column grid: the title and description stretch in the star column, and
        /// the given checkbox sits in the auto-sized column 1 on the right. The checkbox passed in
        /// is the same instance the save delegate reads, so flipping it changes nothing until save
        /// runs. The bottom-only border draws a divider between stacked rows.
        /// </summary>
        private FrameworkElement ToggleRow(string title, string desc, CheckBox chk)
        {
            var row = new Grid();
            row.Margin = new Thickness(0, 0, 0, 0);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var tt = TextOf(title, "Text.Body");
            tt.FontSize = 13;
            tt.FontWeight = FontWeights.SemiBold;
            tt.Foreground = BrushOf("BrText");
            textPanel.Children.Add(tt);
            var td = TextOf(desc, "Text.Caption");
            td.FontSize = 10.5;
            td.Margin = new Thickness(0, 3, 0, 0);
            td.TextWrapping = TextWrapping.Wrap;
            td.MaxWidth = 640;
            textPanel.Children.Add(td);
            row.Children.Add(textPanel);
            chk.VerticalAlignment = VerticalAlignment.Center;
            chk.SetValue(Grid.ColumnProperty, 1);
            chk.Margin = new Thickness(20, 0, 0, 0);
            row.Children.Add(chk);
            return new Border
            {
                BorderBrush = BrushOf("BrLine"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 11, 0, 11),
                Child = row
            };
        }

        // ==================== 调用日志 API Logs ====================
        private FrameworkElement BuildLogs()
        {
            var wrap = new StackPanel();
            var listHost = new StackPanel();
            Action rebuild = null;
            // Same self-referencing rebuild pattern as announcements; the filter, refresh and
            // clear buttons all redraw through it.
            rebuild = () => { listHost.Children.Clear(); BuildLogList(listHost, rebuild); };

            var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The initial segment comes from `_logProvider`, so the control shows the filter that
            // is already applied when the tab is rebuilt.
            FrameworkElement seg = Segmented32(new string[] { "全部", "文本", "图片", "视频" }, LogProviderIndex(_logProvider), delegate (int i)
            {
                // Index 0 sets the empty string, which `BuildLogList` treats as no filter. Index
                // 3, and any other index, falls through to "video".
                switch (i)
                {
                    case 1: _logProvider = "text"; break;
                    case 2: _logProvider = "image"; break;
                    case 0: _logProvider = ""; break;
                    default: _logProvider = "video"; break;
                }
                rebuild();
            });
            tools.Children.Add(seg);
            var refreshBtn = Btn("刷新", "Btn.Secondary", delegate { rebuild(); Toast("调用日志已刷新"); });
            refreshBtn.Height = 32;
            refreshBtn.Margin = new Thickness(8, 0, 8, 0);
            tools.Children.Add(refreshBtn);
            var clearBtn = Btn("清空日志", "Btn.Danger", delegate
            {
                if (!_ctx.Confirm("清空调用日志", "确定清空全部调用日志吗？此操作不可恢复。")) return;
                // Clears every log entry, not just those matching the current provider filter.
                _ctx.Data.Logs.Clear();
                _ctx.Save();
                Toast("调用日志已清空");
                rebuild();
            });
            clearBtn.Height = 32;
            tools.Children.Add(clearBtn);

            wrap.Children.Add(TableCard(listHost));
            rebuild();
            return TabShell("调用日志", "AI 接口调用记录（最近 200 条，最多保留 400 条）· 用于排查 Key、地址与上游错误", tools, wrap);
        }

        /// <summary>
        /// Inverse of the switch above; an empty or unknown provider maps to 0, the "全部" segment.
        /// </summary>
        private static int LogProviderIndex(string provider)
        {
            if (provider == "text") return 1;
            if (provider == "image") return 2;
            if (provider == "video") return 3;
            return 0;
        }

        private void BuildLogList(StackPanel host, Action rebuild)
        {
            // Sort newest first, then apply the provider filter. `total` is counted after
            // filtering but before the cap, so the footer count refers to the filtered set. For
            // example, 350 image logs with the image filter give total 350 and show 200 rows.
            var logs = _ctx.Data.Logs.OrderByDescending(l => l.CreatedAt).ToList();
            if (!string.IsNullOrEmpty(_logProvider))
                logs = logs.Where(l => l.Provider == _logProvider).ToList();
            int total = logs.Count;
            // Because the list is already sorted, `GetRange(0, 200)` keeps the 200 most recent
            // matching entries.
            if (logs.Count > 200) logs = logs.GetRange(0, 200);

            var cols = Cols("118", "1.2*", "72", "78", "66", "74", "2*");
            host.Children.Add(TableHeader(cols, "时间", "用户", "服务商", "动作", "状态", "耗时", "消息 / 地址"));

            if (logs.Count == 0)
            {
                host.Children.Add(EmptyHint(Glyph.Info, "暂无调用日志", "在「API 接入设置」中点击「测试连接」，或发起一次真实 API 生成后，这里会记录调用详情。", "去测试 API", delegate { ShowTab(1); }));
                return;
            }

            for (int i = 0; i < logs.Count; i++)
            {
                var l = logs[i];
                var time = Cell(Fmt.DateTime(l.CreatedAt), "Text.Caption");
                time.FontSize = 11;
                // An entry with no user email is shown as "系统".
                var user = Cell(string.IsNullOrEmpty(l.UserEmail) ? "系统" : l.UserEmail, "Text.Caption");
                user.FontSize = 11;
                // Only "video" and "image" get distinct tag colours; text and any other provider
                // use gray.
                var prov = Ui.Tag(ProviderText(l.Provider), l.Provider == "video" ? "Tag.Blue" : l.Provider == "image" ? "Tag.Purple" : "Tag.Gray");
                var act = Cell(l.Action, "Text.Caption");
                act.FontSize = 11;

                // A status of zero or below carries no HTTP code and is shown as a network error.
                // Colours follow: 2xx is green, zero or below is red, and everything else (for
                // example 404 or 500) uses the warning colour.
                string statusText = l.Status <= 0 ? "网络错误" : "HTTP " + l.Status;
                var status = TextOf(statusText, "Text.Caption");
                status.FontSize = 11;
                status.FontWeight = FontWeights.SemiBold;
                status.VerticalAlignment = VerticalAlignment.Center;
                if (l.Status >= 200 && l.Status < 300) status.Foreground = BrushOf("BrGreen");
                else if (l.Status <= 0) status.Foreground = BrushOf("BrRed");
                else status.Foreground = BrushOf("BrWarn");

                var msgPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var msg = Cell(l.Message, "DgText2");
                msg.FontSize = 11;
                msgPanel.Children.Add(msg);
                // The endpoint is trimmed with an ellipsis so a long address cannot widen the
                // message column.
                var ep = TextOf(l.Endpoint, "Text.Caption");
                ep.FontSize = 9.5;
                ep.Margin = new Thickness(0, 2, 0, 0);
                ep.TextTrimming = TextTrimming.CharacterEllipsis;
                msgPanel.Children.Add(ep);

                var elapsedCell = Cell(Fmt.Num((int)l.ElapsedMs) + " ms", "Text.Caption");
                elapsedCell.FontSize = 11;

                host.Children.Add(TableRow(cols, time, user, prov, act, status, elapsedCell, msgPanel));
            }

            // The footer appears only when rows were cut, using the filtered total from before the
            // cap.
            if (total > 200)
            {
                var more = TextOf("共 " + total + " 条，仅显示最近 200 条", "Text.Caption");
                more.Margin = new Thickness(16, 10, 16, 6);
                host.Children.Add(more);
            }
        }

        /// <summary>
        /// Maps known provider codes to labels. A null or empty code becomes "其他", and any other
        /// code is shown as stored.
        /// </summary>
        private static string ProviderText(string provider)
        {
            if (provider == "text") return "文本";
            if (provider == "image") return "图片";
            if (provider == "video") return "视频";
            return string.IsNullOrEmpty(provider) ? "其他" : provider;
        }
    }
}
