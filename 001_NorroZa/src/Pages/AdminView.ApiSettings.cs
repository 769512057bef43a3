/*
 * Builds two admin tabs in code: the API settings form, which edits the object at
 * _ctx.Data.Settings.Api, and the model management list. The API tab fills each input from the
 * stored settings. Three lambdas share those inputs and the captured provider choices: validate
 * returns the first problem message, apply copies the inputs back into the settings object, and
 * save runs validate, then apply, then persists. Provider segments built by ProviderField change
 * the captured provider strings and their hint text. Each TestRow runs apply before a background
 * connection test, and the model tab rebuilds its list through a self-referencing rebuild action
 * while keeping its filter and search text in fields.
 */
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Shell;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace NorroZa.Pages
{
    internal sealed partial class AdminView
    {
        // ---------------------- API 接入 ---------------------- //
        private FrameworkElement BuildApi()
        {
            // Every control below is filled from api, and apply later writes the edited values
            // back into api, so reads and writes go through the same settings reference.
            var api = _ctx.Data.Settings.Api;
            var textKey = new SecretInput(api.TextApiKey);
            var tbTextBase = InputText(api.TextBaseUrl, "OpenAI 兼容地址，例如 https://api.deepseek.com/v1");
            var tbTextModel = InputText(api.TextModel, "例如 deepseek-chat");
            var tbVisionModel = InputText(api.VisionModel, "支持图片理解的视觉模型，可留空");

            // A null or empty stored provider becomes "demo", and any other value is lowercased so
            // a stored "Ark" matches the "ark" option. This local is captured by apply, validate
            // and the segment callback, so the last segment pick is the value that gets validated
            // and saved.
            var imageProvider = string.IsNullOrEmpty(api.ImageProvider) ? "demo" : api.ImageProvider.ToLowerInvariant();
            // These values line up index for index with the display labels passed to
            // ProviderField, so segment 1 means "ark".
            var imageOptions = new[] { "openai", "ark", "demo" };
            TextBlock imageHint = HintText("");
            var imageKey = new SecretInput(api.ImageApiKey);
            var tbImageBase = InputText(api.ImageBaseUrl, "例如 https://api.openai.com/v1");
            var tbImageModel = InputText(api.ImageModel, "默认图片模型，例如 gpt-image-1");

            var videoProvider = string.IsNullOrEmpty(api.VideoProvider) ? "demo" : api.VideoProvider.ToLowerInvariant();
            var videoOptions = new[] { "ark", "demo" };
            TextBlock videoHint = HintText("");
            var videoKey = new SecretInput(api.VideoApiKey);
            var tbVideoBase = InputText(api.VideoBaseUrl, "例如 https://ark.cn-beijing.volces.com/api/v3");
            var tbVideoModel = InputText(api.VideoModel, "例如 doubao-seedance-2-5-pro");
            // The number is formatted with the invariant culture before it is placed in the text
            // box, and validate parses it back from there.
            var tbPoll = InputText(Convert.ToString(api.PollSeconds, CultureInfo.InvariantCulture), "轮询间隔秒数");
            tbPoll.Width = 140;

            var chkWechat = Chk("启用微信支付", api.WechatEnabled);
            var tbAppId = InputText(api.WechatAppId, "微信开放平台 AppID");
            var tbMchId = InputText(api.WechatMchId, "微信支付商户号");
            var v3Key = new SecretInput(api.WechatApiV3Key);
            var tbCert = InputText(api.WechatCertPath, "apiclient_cert.pem 路径");
            var tbSerial = InputText(api.WechatSerialNo, "商户证书序列号");

            var tbFfmpeg = InputText(api.FfmpegPath, "ffmpeg.exe 的完整路径");
            var chkDemoFallback = Chk("演示模式兜底：外部接口不可用时，自动使用本地演示生成", api.DemoFallback);
            var tbProxy = InputText(api.ProxyUrl, "例如 http://127.0.0.1:7890，留空为直连");
            var tbTimeout = InputText(Convert.ToString(api.TimeoutSeconds, CultureInfo.InvariantCulture), "请求超时秒数");

            // apply trims every text input and copies it into api. The two providers come from the
            // captured locals and not from a control. It runs on save after validate succeeds, and
            // it also runs from every test button without validation.
            Action apply = () =>
            {
                api.TextBaseUrl = Trimmed(tbTextBase.Text);
                api.TextApiKey = textKey.Value.Trim();
                api.TextModel = Trimmed(tbTextModel.Text);
                api.VisionModel = Trimmed(tbVisionModel.Text);
                api.ImageProvider = imageProvider;
                api.ImageBaseUrl = Trimmed(tbImageBase.Text);
                api.ImageApiKey = imageKey.Value.Trim();
                api.ImageModel = Trimmed(tbImageModel.Text);
                api.VideoProvider = videoProvider;
                api.VideoBaseUrl = Trimmed(tbVideoBase.Text);
                api.VideoApiKey = videoKey.Value.Trim();
                api.VideoModel = Trimmed(tbVideoModel.Text);
                // The bounds passed here match the ranges validate enforces. On the save path the
                // text has already parsed within range, but a test button can reach this line with
                // text that is out of range or not a number.
                api.PollSeconds = ClampInt(tbPoll.Text, 5, 1, 60);
                api.WechatEnabled = chkWechat.IsChecked == true;
                api.WechatAppId = Trimmed(tbAppId.Text);
                api.WechatMchId = Trimmed(tbMchId.Text);
                api.WechatApiV3Key = v3Key.Value.Trim();
                api.WechatCertPath = Trimmed(tbCert.Text);
                api.WechatSerialNo = Trimmed(tbSerial.Text);
                api.FfmpegPath = Trimmed(tbFfmpeg.Text);
                api.DemoFallback = chkDemoFallback.IsChecked == true;
                api.ProxyUrl = Trimmed(tbProxy.Text);
                api.TimeoutSeconds = ClampInt(tbTimeout.Text, 120, 5, 600);
            };

            // 保存前校验接入参数，发现必填项缺失直接阻止并给出原因
            Func<string> validate = () =>
            {
                // The checks run in a fixed order and return at the first failure, so a malformed
                // text Base URL hides any later missing key or bad timeout. A null result from
                // every check means the form may be saved.
                string err = CheckUrl(tbTextBase.Text, "文本 Base URL");
                if (err != null) return err;
                err = CheckUrl(tbImageBase.Text, "图片 Base URL");
                if (err != null) return err;
                err = CheckUrl(tbVideoBase.Text, "视频 Base URL");
                if (err != null) return err;
                err = CheckUrl(tbProxy.Text, "代理地址");
                if (err != null) return err;
                // A non-demo provider needs both a Base URL and a key. For example, "ark" with a
                // key but a blank Base URL fails here. The demo provider needs neither.
                if (imageProvider != "demo" && (Trimmed(tbImageBase.Text).Length == 0 || imageKey.Value.Trim().Length == 0))
                    return "图片接口已选择 " + imageProvider + "，请填写 Base URL 与 API Key（或切换为本地演示）";
                if (videoProvider != "demo" && (Trimmed(tbVideoBase.Text).Length == 0 || videoKey.Value.Trim().Length == 0))
                    return "视频接口已选择 " + videoProvider + "，请填写 Base URL 与 API Key（或切换为本地演示）";
                // The timeout must parse as an integer from 5 to 600. "120" passes, while "4",
                // "601" or "abc" return this message.
                if (!int.TryParse(Trimmed(tbTimeout.Text), out int to) || to < 5 || to > 600)
                    return "请求超时时间需为 5 - 600 秒";
                if (!int.TryParse(Trimmed(tbPoll.Text), out int poll) || poll < 1 || poll > 60)
                    return "视频轮询间隔需为 1 - 60 秒";
                // Payment fields are checked only while the checkbox is ticked, so a blank AppID
                // saves fine when payment is disabled. The key must be exactly 32 characters after
                // trimming.
                if (chkWechat.IsChecked == true)
                {
                    if (Trimmed(tbAppId.Text).Length == 0) return "启用微信支付后需填写 AppID";
                    if (Trimmed(tbMchId.Text).Length == 0) return "启用微信支付后需填写商户号";
                    if (v3Key.Value.Trim().Length != 32) return "微信 APIv3 密钥应为 32 位";
                }
                return null;
            };
            // Both save buttons call this. A validation message shows an alert and returns before
            // apply, so nothing is written to api. Otherwise it applies the inputs, persists
            // through _ctx.Save, refreshes the header, shows a toast and switches to tab index 1.
            Action save = () =>
            {
                string warn = validate();
                if (warn != null) { _ctx.Alert("无法保存", warn); return; }
                apply();
                _ctx.Save(); _ctx.RefreshHeader();
                this.Toast("API 接入设置已保存，立即生效");
                ShowTab(1);
            };

            // Hints are set once here for the starting providers, and after that the segment
            // callbacks refresh them.
            UpdateImageHint(imageHint, imageProvider);
            UpdateVideoHint(videoHint, videoProvider);

            var mid = new StackPanel();
            mid.Children.Add(InfoCard(Glyph.Lock, "所有 AI 接口（文本 / 图片 / 视频）、微信支付参数与本地工具" +
                "路径都只在本页配置；普通用户页面不会显示任何 Key 与 Base URL。测试连接会使用当前填写的参数，" +
                "并记录到「调用日志」。", "#EAF1EC", "#DCE8DF"));

            // 文本
            var tbody = new StackPanel();
            // Text has no provider segment: its section is only URL, key, models and a test row.
            tbody.Children.Add(Form2(Field("Base URL", tbTextBase, "兼容 OpenAI Chat Completions 的接口地址"),
                                      Field("API Key", textKey.Root, "密文保存，仅本机可见；留空则文本能力使用演示模式")));
            tbody.Children.Add(Form2(Field("文本模型", tbTextModel, "提示词优化、图片反推等能力使用"),
                                      Field("视觉模型（可选）", tbVisionModel, "上传图片做反推时使用的视觉模型")));
            // TestRow receives apply so the test can first push the typed values into api.
            tbody.Children.Add(TestRow("text", "文本", apply));
            // TextConfigured is read once, when the tab is built, to pick the pill text and style.
            mid.Children.Add(Panel("文本 / 提示词", "POST {Base URL}/chat/completions · OpenAI 兼容协议",
                Pill(api.TextConfigured ? "已配置" : "演示模式", api.TextConfigured ? "Tag.Green" : "Tag.Gray"), tbody));

            // 图片
            var ibody = new StackPanel();
            // Picking a segment updates the captured imageProvider and rewrites its hint right
            // away, before anything is saved.
            ibody.Children.Add(ProviderField("接口提供方", new[] { "OpenAI 兼容", "火山方舟 Ark", "本地演示" }, imageOptions,
                imageProvider, v => { imageProvider = v; UpdateImageHint(imageHint, v); }, imageHint));
            ibody.Children.Add(Form2(Field("Base URL", tbImageBase, "支持 OpenAI 图片协议的接口地址"),
                                      Field("API Key", imageKey.Root, "密文保存；选择「本地演示」时无需填写")));
            ibody.Children.Add(Form2(Field("默认图片模型", tbImageModel, "模型未单独配置时使用该模型 ID"), null));
            ibody.Children.Add(TestRow("image", "图片", apply));
            mid.Children.Add(Panel("图片生成", "POST {Base URL}/images/generations · 参考图时走 /images/edits",
                Pill(api.ImageConfigured ? "已配置" : "演示模式", api.ImageConfigured ? "Tag.Green" : "Tag.Gray"), ibody));

            // 视频
            var vbody = new StackPanel();
            // Video offers only two choices. UpdateVideoHint treats every value except "ark" as
            // demo.
            vbody.Children.Add(ProviderField("接口提供方", new[] { "火山方舟 Ark", "本地演示" }, videoOptions,
                videoProvider, v => { videoProvider = v; UpdateVideoHint(videoHint, v); }, videoHint));
            vbody.Children.Add(Form2(Field("Base URL", tbVideoBase, "方舟 API 地址，例如 https://ark.cn-beijing.volces.com/api/v3"),
                                      Field("API Key", videoKey.Root, "密文保存；选择「本地演示」时无需填写")));
            vbody.Children.Add(Form2(Field("默认视频模型", tbVideoModel, "例如 doubao-seedance-2-5-pro"),
                                      Field("轮询间隔（秒）", tbPoll, "创建视频任务后按此间隔查询进度（1-60 秒）")));
            vbody.Children.Add(TestRow("video", "视频", apply));
            mid.Children.Add(Panel("视频生成", "POST {Base URL}/contents/generations/tasks · 轮询查询任务状态",
                Pill(api.VideoConfigured ? "已配置" : "演示模式", api.VideoConfigured ? "Tag.Green" : "Tag.Gray"), vbody));

            // 微信支付
            var wbody = new StackPanel();
            // The checkbox and its caption sit in one horizontal row above the payment fields.
            var wtop = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            chkWechat.VerticalAlignment = VerticalAlignment.Center;
            wtop.Children.Add(chkWechat);
            var wnote = TextOf("启用后可使用微信 Native 扫码支付；未启用时保持演示支付流程。", "Text.Caption");
            wnote.Margin = new Thickness(12, 0, 0, 0); wnote.VerticalAlignment = VerticalAlignment.Center;
            wtop.Children.Add(wnote);
            wbody.Children.Add(wtop);
            wbody.Children.Add(Form2(Field("微信 AppID", tbAppId, "开放平台应用 AppID"),
                                      Field("商户号 MchId", tbMchId, "微信支付商户号")));
            wbody.Children.Add(Form2(Field("APIv3 密钥", v3Key.Root, "32 位密钥，密文保存"),
                                      Field("证书序列号", tbSerial, "商户 API 证书序列号")));
            var crow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // The dialog only fills the path box. The path reaches api only when save or a test
            // button runs apply.
            var pickCert = Btn("选择证书文件", "Btn.Secondary", (s, e) =>
            {
                var dlg = new OpenFileDialog { Title = "选择微信支付商户证书", Filter = "证书文件|*.pem;*.p12;*.pfx|所有文件|*.*" };
                if (dlg.ShowDialog() == true) tbCert.Text = dlg.FileName;
            });
            pickCert.Height = 32; pickCert.Margin = new Thickness(0, 0, 10, 0);
            crow.Children.Add(pickCert);
            var certHint = TextOf("商户证书仅用于服务端签名，桌面版演示环境可留空。", "Text.Caption");
            certHint.VerticalAlignment = VerticalAlignment.Center;
            crow.Children.Add(certHint);
            wbody.Children.Add(crow);
            wbody.Children.Add(Field("证书路径", tbCert, "apiclient_cert.pem 的完整路径"));
            var wnote2 = TextOf("正式版对接：在微信商户平台开通「Native 支付」，将 AppID、商户号、APIv3 密钥与证书" +
                "配置到此处，并把支付回调地址指向业务服务端；桌面演示版默认使用「模拟支付」，不发起真实扣款。", "Text.Caption");
            wnote2.TextWrapping = TextWrapping.Wrap; wnote2.LineHeight = 18;
            wnote2.Foreground = BrushOf("BrText3"); wnote2.Margin = new Thickness(0, 4, 0, 0);
            wbody.Children.Add(wnote2);
            // The pill reads the checkbox once at build time. Toggling the box later does not
            // change this string.
            mid.Children.Add(Panel("微信支付（可选）", "正式版支付参数，演示环境可保持关闭",
                Pill(chkWechat.IsChecked == true ? "已启用" : "未启用", chkWechat.IsChecked == true ? "Tag.Green" : "Tag.Gray"), wbody));

            // 本地工具（ffmpeg 路径）
            var toolbody = new StackPanel();
            // The star column lets the path box stretch, and the auto column keeps the two buttons
            // at their natural width.
            var prow = new Grid();
            prow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            prow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tbFfmpeg.Margin = new Thickness(0, 0, 10, 0);
            prow.Children.Add(tbFfmpeg);
            var btns = new StackPanel { Orientation = Orientation.Horizontal };
            var pick = Btn("选择文件", "Btn.Secondary", (s, e) =>
            {
                var dlg = new OpenFileDialog { Title = "选择 ffmpeg.exe", Filter = "ffmpeg 可执行文件|ffmpeg.exe|可执行文件|*.exe|所有文件|*.*" };
                if (dlg.ShowDialog() == true) tbFfmpeg.Text = dlg.FileName;
            });
            pick.Height = 36; pick.Margin = new Thickness(0, 0, 8, 0);
            btns.Children.Add(pick);
            // Clearing only empties the box, and the change is stored on the next apply.
            var clear = Btn("清除", "Btn.Ghost", (s, e) => tbFfmpeg.Text = "");
            clear.Height = 36;
            btns.Children.Add(clear);
            Grid.SetColumn(btns, 1);
            prow.Children.Add(btns);
            toolbody.Children.Add(LabelText("ffmpeg.exe 路径"));
            toolbody.Children.Add(prow);
            var ftip = TextOf("视频裁剪、音画分离等本地工具依赖 ffmpeg。未配置时相关工具会提示「请管理员在管理后台配置 ffmpeg 路径」。", "Text.Caption");
            // The tool note wraps and uses a smaller font to sit under the path row.
            ftip.TextWrapping = TextWrapping.Wrap; ftip.FontSize = 10.5; ftip.Margin = new Thickness(0, 6, 0, 0);
            toolbody.Children.Add(ftip);
            mid.Children.Add(Panel("本地工具", "ffmpeg 等本地可执行程序", null, toolbody));

            // 运行参数
            var rbody = new StackPanel();
            var rl = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            rl.Children.Add(chkDemoFallback);
            rbody.Children.Add(rl);
            // The proxy text is checked by CheckUrl in validate, and the timeout by the 5 to 600
            // range.
            rbody.Children.Add(Form2(Field("代理地址（可选）", tbProxy, "HTTP 代理，例如 http://127.0.0.1:7890"),
                                       Field("请求超时（秒）", tbTimeout, "5 - 600 秒，默认 120")));
            mid.Children.Add(Panel("运行参数", "全局请求代理、超时与演示兜底策略", null, rbody));

            // 提示 + 按钮
            var bottom = new StackPanel { Margin = new Thickness(2, 2, 2, 4) };
            // This and the header button both call the same save, so they follow identical
            // validation.
            var saveBtn = Btn("保存全部设置", "Btn.Primary", (s, e) => save());
            saveBtn.Height = 38; saveBtn.MinWidth = 140;
            saveBtn.HorizontalAlignment = HorizontalAlignment.Left;
            bottom.Children.Add(saveBtn);
            var hint = TextOf("保存后写入本机数据文件并立即生效；API Key 以密文展示，不会出现在普通用户页面。", "Text.Caption");
            hint.Margin = new Thickness(0, 8, 0, 0);
            bottom.Children.Add(hint);
            mid.Children.Add(bottom);

            // The header chips reuse the Configured flags read once at build time, with a smaller
            // right margin between chips than before the button.
            var actions = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var textChip = Pill(api.TextConfigured ? "文本 已配置" : "文本 演示", api.TextConfigured ? "Tag.Green" : "Tag.Gray");
            textChip.Margin = new Thickness(0, 0, 6, 0); actions.Children.Add(textChip);
            var imageChip = Pill(api.ImageConfigured ? "图片 已配置" : "图片 演示", api.ImageConfigured ? "Tag.Green" : "Tag.Gray");
            imageChip.Margin = new Thickness(0, 0, 6, 0); actions.Children.Add(imageChip);
            var videoChip = Pill(api.VideoConfigured ? "视频 已配置" : "视频 演示", api.VideoConfigured ? "Tag.Green" : "Tag.Gray");
            videoChip.Margin = new Thickness(0, 0, 10, 0); actions.Children.Add(videoChip);
            var topSave = Btn("保存设置", "Btn.Primary", (s, e) => save());
            topSave.Height = 32; topSave.MinWidth = 96;
            actions.Children.Add(topSave);

            // TabShell places the chips and top save button in the header and the form below them.
            return TabShell("API 接入设置", "所有 AI 接口 / 支付 / 本地工具参数集中在这里配置，保存后立即生效", actions, mid);
        }

        // 接入提供方选择区：分段器 + 当前方式说明
        private FrameworkElement ProviderField(string label, string[] labels, string[] values,
            string current, Action<string> onPick, TextBlock hint)
        {
            var sp = new StackPanel();
            sp.Margin = new Thickness(0, 0, 0, 14);
            sp.Children.Add(LabelText(label));
            // idx starts at 0, and the loop keeps the last matching index. If current matches no
            // value (for example a stored "foo"), the first segment shows as selected, but the
            // captured provider stays "foo" until the user picks.
            int idx = 0;
            for (int i = 0; i < values.Length; i++) if (values[i] == current) idx = i;
            // Segmented reports a chosen index, and this maps it through values to the provider
            // string handed to onPick.
            var seg = Components.Segmented(labels, idx, i => onPick(values[i]));
            sp.Children.Add(seg);
            // A null hint is allowed and simply adds no hint line.
            if (hint != null)
            {
                hint.Margin = new Thickness(0, 7, 0, 0); hint.FontSize = 10.5;
                sp.Children.Add(hint);
            }
            return sp;
        }

        private void UpdateImageHint(TextBlock hint, string provider)
        {
            // A null hint is ignored, so callers without a hint block are not affected.
            if (hint == null) return;
            switch (provider)
            {
                case "openai":
                    hint.Text = "OpenAI 图片协议：文生图调用 /images/generations，带参考图时调用 " +
                                "/images/edits 做多图编辑。"; break;
                case "ark":
                    hint.Text = "火山方舟：使用 /images/generations 兼容协议，模型名填写方舟模型 / Endpoint ID。"; break;
                // The default branch covers "demo" and any provider string not listed above.
                default:
                    hint.Text = "本地演示模式：不请求外部接口，使用内置演示图生成；填写 Key 并切换提供方即可接入真实接口。"; break;
            }
        }

        private void UpdateVideoHint(TextBlock hint, string provider)
        {
            if (hint == null) return;
            // Only the exact lowercase "ark" gets the remote protocol text. The constructor
            // lowercases the stored value, and the segment only yields "ark" or "demo".
            if (provider == "ark")
                hint.Text = "火山方舟视频协议：POST /contents/generations/tasks 创建任务，按轮询间隔 " +
                            "GET 查询任务结果并下载视频。";
            else
                hint.Text = "本地演示模式：生成内置演示 GIF 视频，不请求外部接口；切换为 Ark 并填写 Key 后使用真实视频模型。";
        }

        // 行内「连接测试」：开始即提示「测试中…」，结果显示成败与用时（写入调用日志）
        private FrameworkElement TestRow(string kind, string label, Action apply)
        {
            // The label starts in a neutral state until the first test result replaces it.
            var result = TextOf("尚未测试", "Text.Caption");
            result.TextWrapping = TextWrapping.Wrap; result.VerticalAlignment = VerticalAlignment.Center;
            result.Foreground = BrushOf("BrText3");
            var btn = Btn("测试连接", "Btn.Secondary", null);
            btn.Height = 30; btn.MinWidth = 96; btn.Margin = new Thickness(0, 0, 12, 0);
            btn.Click += (s, e) =>
            {
                // _testing is a class field shared by every test row, so a text, image or video
                // test blocks the others until its result arrives.
                if (_testing) { Toast("已有测试进行中，请稍候"); return; }
                // apply runs before the test so the typed values are in api when TestConnection
                // starts. They are persisted to disk only by save.
                apply();
                result.Text = "测试中…"; result.Foreground = BrushOf("BrPrimary");
                btn.IsEnabled = false;
                // _testing stays set while the test runs off the UI thread; the result comes back
                // through the Dispatcher, which clears it again.
                _testing = true;
                // TestConnection runs on a thread-pool thread so the window stays responsive. The
                // controls are touched only inside BeginInvoke, which runs on the dispatcher
                // thread that owns them.
                System.Threading.Tasks.Task.Run(() =>
                {
                    string msg; int ms; bool ok = _ctx.TestConnection(kind, out msg, out ms);
                    btn.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // For a success with ms = 350, the text becomes the check mark, the label,
                        // the message and "（350ms）". When ms is 0 or less, the timing part is left
                        // off.
                        result.Text = (ok ? "✓ " : "✗ ") + label + "：" + msg + (ms > 0 ? "（" + ms + "ms）" : "");
                        result.Foreground = BrushOf(ok ? "BrOk" : "BrErr");
                        btn.IsEnabled = true;
                        // The flag and the button are reset together on the dispatcher thread,
                        // which reopens testing for every row.
                        _testing = false;
                        this.Toast(ok ? "连接测试成功" : "连接测试失败");
                    }));
                });
            };
            // The button takes an auto column, and the star column lets the result text wrap
            // beside it.
            var row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(btn);
            Grid.SetColumn(result, 1); row.Children.Add(result);
            return row;
        }

        // ---------------------- 模型管理 ---------------------- //
        private FrameworkElement BuildModels()
        {
            var mid = new StackPanel();
            var listHost = new StackPanel();

            // rebuild is declared as null first so the lambda can refer to itself and pass itself
            // to BuildModelList, which lets list entries trigger a refresh.
            Action rebuild = null;
            rebuild = () =>
            {
                // The host is cleared before BuildModelList fills it again, so each rebuild shows
                // exactly one copy of the list.
                listHost.Children.Clear();
                BuildModelList(listHost, rebuild);
            };

            var bar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var seg = Segmented32(new[] { "全部", "图片", "视频", "文本" }, KindIndex(_modelKind), i =>
            {
                // The segment index maps to a kind as follows: 0 gives "" (all), 1 gives "image",
                // 2 gives "video", and 3 gives "text". The value is kept in _modelKind, and
                // KindIndex turns it back into the selected segment when the tab is built again.
                _modelKind = i == 2 ? "video" : (i == 1 ? "image" : (i == 0 ? "" : "text"));
                rebuild();
            });
            bar.Children.Add(seg);
            // The query is stored in _modelQuery before rebuilding, so the list reads both filters
            // from fields and they survive a rebuild of the tab.
            var search = SearchInput("搜索模型名称 / 系列", _modelQuery, q => { _modelQuery = q; rebuild(); }, 200);
            search.Margin = new Thickness(8, 0, 8, 0);
            bar.Children.Add(search);
            // The add button passes null as the model along with rebuild to the dialog.
            var addBtn = Btn("＋ 新增模型", "Btn.Primary", (s, e) => ShowModelDialog(null, rebuild));
            addBtn.Height = 32;
            bar.Children.Add(addBtn);

            mid.Children.Add(TableCard(listHost));
            // This first call fills the list before the tab is returned, since the filter and
            // search callbacks only fire on user input.
            rebuild();
            return TabShell("模型管理", "图片 / 视频 / 文本模型的规格与计费积分，启停与删除立即影响前台报价", bar, mid);
        }
    }
}
