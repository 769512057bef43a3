/*
 * Sends text, image and video generation requests to HTTP model endpoints set in the shared
 * settings, and returns the parsed results. Each public call reads the current ApiSettings through
 * Api. When text or images are not configured, the call returns canned demo output. Otherwise it
 * builds a JSON or multipart body and sends it through a fresh HttpClient from NewClient, which
 * carries that service's bearer key. Every request is timed and recorded by Log in the shared log
 * list, and responses are parsed into dictionaries that the null-tolerant Get, GetDict and Str
 * helpers pick apart. Video is two-step: CreateVideoTaskAsync returns a task id that
 * PollVideoAsync later queries, and DownloadFileAsync can fetch the finished file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NorroZa.Models;
using NorroZa.Shell;

namespace NorroZa.Services
{
    /// <summary>
    /// 统一模型调用网关，兼容近似 OpenAI 的文本 / 图片 / 视频接口。
    /// </summary>
    public sealed class ApiGateway
    {
        /// <summary>
        /// Shared application context. The gateway reads settings, the current user and the log
        /// list through it on each call rather than caching them.
        /// </summary>
        private readonly AppCtx _ctx;
        /// <summary>
        /// One serializer shared by all instances. It serializes request bodies and parses every
        /// response.
        /// </summary>
        private static readonly JavaScriptSerializer Js;

        /// <summary>
        /// Runs once per process. It creates the serializer and widens the process-wide
        /// ServicePointManager protocol list so TLS 1.1 and 1.2 endpoints can be reached. A
        /// platform that rejects a value throws, and that is ignored so construction still
        /// succeeds.
        /// </summary>
        static ApiGateway()
        {
            Js = new JavaScriptSerializer();
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
            catch { /* 忽略平台不支持的协议 */ }
        }

        /// <summary>
        /// Repeats the protocol setting for each instance. It also lifts the shared serializer's
        /// length cap to Int32.MaxValue, so responses carrying large base64 image data can be
        /// deserialized.
        /// </summary>
        public ApiGateway(AppCtx ctx)
        {
            _ctx = ctx;
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
            catch { }
            Js.MaxJsonLength = Int32.MaxValue;
        }

        /// <summary>
        /// Dereferenced on each use, so edits to the settings take effect on the next request
        /// without creating a new gateway.
        /// </summary>
        public ApiSettings Api { get { return _ctx.Data.Settings.Api; } }

        /// <summary>
        /// These flags mirror the settings' configured checks. The text and image calls use the
        /// same checks to decide whether to return demo output.
        /// </summary>
        public bool TextReady { get { return Api.TextConfigured; } }
        public bool ImageReady { get { return Api.ImageConfigured; } }
        public bool VideoReady { get { return Api.VideoConfigured; } }

        /// <summary>
        /// Builds a new client for each request, and callers dispose it. Each call sets its own
        /// Authorization default header, so a per-call client keeps the text, image and video keys
        /// apart. A proxy string that WebProxy rejects is swallowed, leaving the handler's default
        /// proxy behaviour. A timeout of zero or less becomes 120 seconds.
        /// </summary>
        private HttpClient NewClient()
        {
            var handler = new HttpClientHandler { AllowAutoRedirect = true, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            if (!String.IsNullOrEmpty(Api.ProxyUrl))
            {
                try { handler.Proxy = new WebProxy(Api.ProxyUrl); handler.UseProxy = true; }
                catch { }
            }
            var client = new HttpClient(handler);
            int sec = Api.TimeoutSeconds <= 0 ? 120 : Api.TimeoutSeconds;
            client.Timeout = TimeSpan.FromSeconds(sec);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("VellaDex/1.0");
            return client;
        }

        /// <summary>
        /// Joins a base URL and an endpoint suffix without doubling the suffix. For example, a base
        /// ending in "/v1/" with "/chat/completions" is trimmed to end in "/v1" and then gets
        /// "/chat/completions" appended. A base that already ends in "/chat/completions" is
        /// returned unchanged, and an empty base yields "".
        /// </summary>
        private static string Ep(string baseUrl, string suffix)
        {
            if (String.IsNullOrEmpty(baseUrl)) return "";
            string b = baseUrl.Trim().TrimEnd('/');
            // 用户填写的就是完整的接口地址
            if (b.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return b;
            // Also accepts a base that ends with the suffix minus its leading slash.
            if (suffix.StartsWith("/") && b.EndsWith(suffix.TrimStart('/'), StringComparison.OrdinalIgnoreCase)) return b;
            return b + (suffix.StartsWith("/") ? suffix : "/" + suffix);
        }

        /// <summary>
        /// Replaces line breaks with spaces and cuts the text to 320 characters plus an ellipsis,
        /// so response bodies fit into log messages and exception text. Null gives "".
        /// </summary>
        private static string BodySnippet(string text)
        {
            if (text == null) return "";
            text = text.Replace("\r", " ").Replace("\n", " ");
            return text.Length > 320 ? text.Substring(0, 320) + "…" : text;
        }

        /// <summary>
        /// Adds one entry to the shared log list, tagged with the signed-in user's email when there
        /// is one. Any failure is swallowed, so logging cannot break a model call.
        /// </summary>
        private void Log(string provider, string action, string endpoint, int status, long ms, string message)
        {
            try
            {
                ApiLog lg = new ApiLog();
                lg.Id = Store.NewId("LOG"); lg.UserEmail = _ctx.Auth == null || _ctx.Auth.CurrentUser == null ? "" : _ctx.Auth.CurrentUser.Email;
                lg.Provider = provider; lg.Action = action; lg.Endpoint = endpoint;
                lg.Status = status; lg.ElapsedMs = ms; lg.Message = message == null ? "" : message; lg.CreatedAt = DateTime.Now;
                // After the entry is added, the loop below drops the oldest entries from the front
                // until at most 400 remain.
                _ctx.Data.Logs.Add(lg);
                while (_ctx.Data.Logs.Count > 400) _ctx.Data.Logs.RemoveAt(0);
            }
            catch { }
        }

        // ==================== 文本 / 提示词 ====================

        /// <summary>
        /// 调用文本模型。imagePath 非空时走带视觉输入的画面反推。
        /// </summary>
        public async Task<string> ChatAsync(string system, string user, string imagePath, string modelOverride)
        {
            // Without a text configuration the call never touches the network. It returns
            // DemoChat's canned reply instead of failing.
            if (!Api.TextConfigured)
                return DemoChat(system, user, imagePath);

            string url = Ep(Api.TextBaseUrl, "/chat/completions");
            // An explicit override wins over the configured text model. Any image path then
            // switches to the vision model when one is set.
            string model = !String.IsNullOrEmpty(modelOverride) ? modelOverride : Api.TextModel;
            // This check only needs a path to be given. The image part below also requires the
            // file to exist, so a missing file sends a text-only message to the vision model.
            if (!String.IsNullOrEmpty(imagePath) && !String.IsNullOrEmpty(Api.VisionModel)) model = Api.VisionModel;

            var body = new Dictionary<string, object>();
            body["model"] = model;
            var messages = new List<object>();
            // An empty system prompt is replaced with a default assistant instruction.
            messages.Add(new Dictionary<string, object> { { "role", "system" }, { "content", String.IsNullOrEmpty(system) ? "你是一个专业的 AI 绘画与视频提示词助手。" : system } });
            // With an existing image file and a vision model, the user content becomes a two-part
            // array: the text, then the image inlined as a base64 data URI.
            if (!String.IsNullOrEmpty(imagePath) && File.Exists(imagePath) && !String.IsNullOrEmpty(Api.VisionModel))
            {
                var parts = new List<object>();
                parts.Add(new Dictionary<string, object> { { "type", "text" }, { "text", user } });
                parts.Add(new Dictionary<string, object> { { "type", "image_url" }, { "image_url", new Dictionary<string, object> { { "url", ToDataUri(imagePath) } } } });
                messages.Add(new Dictionary<string, object> { { "role", "user" }, { "content", parts } });
            }
            else
            {
                messages.Add(new Dictionary<string, object> { { "role", "user" }, { "content", user } });
            }
            body["messages"] = messages;
            // Fixed sampling temperature, and the reply is capped at 1800 tokens.
            body["temperature"] = 0.72;
            body["max_tokens"] = 1800;

            // status stays 0 until a response arrives. The catch uses this to tell transport
            // failures, which still need logging, apart from errors raised after Log already ran.
            Stopwatch sw = Stopwatch.StartNew();
            int status = 0;
            try
            {
                using (HttpClient client = NewClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Api.TextApiKey);
                    using (var content = new StringContent(Js.Serialize(body), Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage resp = await client.PostAsync(url, content).ConfigureAwait(false))
                    {
                        status = (int)resp.StatusCode;
                        string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        sw.Stop();
                        // Success statuses are logged as "ok" and others with the trimmed body.
                        // Logging happens before the status check, so failed calls are recorded
                        // too.
                        Log("text", "chat", url, status, sw.ElapsedMilliseconds, (status >= 200 && status < 300) ? "ok" : BodySnippet(text));
                        if (!resp.IsSuccessStatusCode)
                            throw new Exception("文本模型返回 " + status + "：" + BodySnippet(text));
                        // The reply is read from choices[0].message.content. A body that is not
                        // valid JSON parses to an empty dictionary, so it ends in the
                        // empty-content exception below.
                        Dictionary<string, object> json = SafeDict(text);
                        IList choices = Get(json, "choices") as IList;
                        if (choices == null || choices.Count == 0) throw new Exception("文本模型返回内容为空");
                        Dictionary<string, object> first = choices[0] as Dictionary<string, object>;
                        Dictionary<string, object> message = GetDict(first, "message");
                        object messageContent = Get(message, "content");
                        string result = "";
                        // Content may be a plain string or a list of parts. For a list, the text
                        // of every part that has a "text" key is concatenated in order.
                        if (messageContent is string) result = (string)messageContent;
                        else if (messageContent is IList) { foreach (object p in (IList)messageContent) { var d = p as Dictionary<string, object>; if (d != null && d.ContainsKey("text")) result += Convert.ToString(d["text"]); } }
                        if (String.IsNullOrEmpty(result)) throw new Exception("文本模型未返回有效内容");
                        return result.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                if (status == 0) Log("text", "chat", url, 0, sw.ElapsedMilliseconds, ex.Message);
                // Rethrows with the original stack, so callers see the real failure.
                throw;
            }
        }

        /// <summary>
        /// Offline reply chosen by keywords in the system prompt. "反推" gives a fixed
        /// image-description template, "优化" gives a fixed optimised prompt that embeds the user
        /// text, and anything else echoes the text with a setup hint. imagePath is not read.
        /// </summary>
        private string DemoChat(string system, string user, string imagePath)
        {
            string u = user == null ? "" : user.Trim();
            // User text longer than 160 characters is cut; a 200-character prompt becomes its
            // first 160 characters plus "…".
            if (u.Length > 160) u = u.Substring(0, 160) + "…";
            if (system != null && system.IndexOf("反推", StringComparison.Ordinal) >= 0)
            {
                return "【画面主体】一位人物/一件商品位于画面中央，细节清晰。\n" +
                       "【场景环境】极简背景，柔和环境光，层次分明。\n" +
                       "【镜头语言】中景构图，浅景深，35mm 电影镜头，画面稳定。\n" +
                       "【光线色彩】自然侧光，低饱和高级灰，电影级调色。\n" +
                       "【画质细节】4K 超清，真实材质，精细纹理。\n\n" +
                       "（演示模式：在管理员后台配置「视觉模型」后，可对上传图片进行准确的提示词反推。）";
            }
            if (system != null && system.IndexOf("优化", StringComparison.Ordinal) >= 0)
            {
                return "【优化后提示词】\n" +
                       "主体：" + u + "\n" +
                       "场景：极简高级的摄影棚环境，背景干净有层次。\n" +
                       "光线：柔和的主光与轮廓光结合，真实阴影，电影级质感。\n" +
                       "镜头：35mm 定焦，中景构图，浅景深，轻微景深过渡。\n" +
                       "色彩：低饱和高级配色，细节丰富，冷暖平衡。\n" +
                       "画质：4K 超高清，真实材质细节，商业摄影级完成度。\n\n" +
                       "（演示模式：配置文本模型 API 后可获得真实大模型优化结果。）";
            }
            return "演示模式回复：\n" + u + "\n\n提示：在「管理中心 → API 接入设置」配置文本模型后，可使用真实大模型能力。";
        }

        // ==================== 图片生成 ====================

        /// <summary>生成图片，返回图片结果列表。</summary>
        public async Task<List<ImageGenResult>> GenerateImagesAsync(ModelDef model, string prompt, string size, int count, List<string> refPaths)
        {
            // If images are not configured, or the provider is set to "demo", the call draws demo
            // images locally instead of sending a request.
            if (!Api.ImageConfigured)
                return DemoImages(model, prompt, size, count);

            string provider = Api.ImageProvider == null ? "" : Api.ImageProvider.ToLowerInvariant();
            if (provider == "demo") return DemoImages(model, prompt, size, count);

            string url = Ep(Api.ImageBaseUrl, "/images/generations");
            // The model's own ApiModel overrides the configured image model.
            string apiModel = (model != null && !String.IsNullOrEmpty(model.ApiModel)) ? model.ApiModel : Api.ImageModel;
            // Only the model's first listed ratio sets the pixel size, and it is 1:1 without a
            // model. The size argument is a tier such as "2K" that is passed on to PixelSize.
            string firstRatio = model == null ? "1:1" : FirstRatio(model);
            string pixel = PixelSize(firstRatio, size);

            // Reference images take the multipart edit route only for the "openai" provider. Other
            // providers ignore refPaths and use the plain generation body.
            if (refPaths != null && refPaths.Count > 0 && provider == "openai")
            {
                // 尝试图生图编辑接口
                return await GenerateImagesEditAsync(model, prompt, size, pixel, refPaths).ConfigureAwait(false);
            }

            var body = new Dictionary<string, object>();
            body["model"] = apiModel;
            body["prompt"] = prompt;
            // The requested count is clamped to the range 1 to 4, so 0 becomes 1 and 9 becomes 4.
            body["n"] = Math.Max(1, Math.Min(4, count));
            if (!String.IsNullOrEmpty(pixel)) body["size"] = pixel;
            // Asks for URLs, though ParseImages also accepts base64 fields.
            body["response_format"] = "url";

            Stopwatch sw = Stopwatch.StartNew();
            int status = 0;
            try
            {
                using (HttpClient client = NewClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Api.ImageApiKey);
                    using (var content = new StringContent(Js.Serialize(body), Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage resp = await client.PostAsync(url, content).ConfigureAwait(false))
                    {
                        status = (int)resp.StatusCode;
                        string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        sw.Stop();
                        Log("image", "generate", url, status, sw.ElapsedMilliseconds, (status >= 200 && status < 300) ? "ok" : BodySnippet(text));
                        if (!resp.IsSuccessStatusCode)
                            throw new Exception("图片模型返回 " + status + "：" + BodySnippet(text));
                        // ParseImages throws when it finds no image, so an empty list never
                        // reaches the caller.
                        return ParseImages(text);
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                if (status == 0) Log("image", "generate", url, 0, sw.ElapsedMilliseconds, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Posts the prompt with up to four reference images as multipart form data to the edits
        /// endpoint. It always requests a single image.
        /// </summary>
        private async Task<List<ImageGenResult>> GenerateImagesEditAsync(ModelDef model, string prompt, string size, string pixelSize, List<string> refPaths)
        {
            string url = Ep(Api.ImageBaseUrl, "/images/edits");
            string apiModel = (model != null && !String.IsNullOrEmpty(model.ApiModel)) ? model.ApiModel : Api.ImageModel;
            Stopwatch sw = Stopwatch.StartNew();
            int status = 0;
            try
            {
                using (HttpClient client = NewClient())
                using (var form = new MultipartFormDataContent())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Api.ImageApiKey);
                    form.Add(new StringContent(apiModel), "model");
                    form.Add(new StringContent(prompt), "prompt");
                    form.Add(new StringContent("1"), "n");
                    form.Add(new StringContent("url"), "response_format");
                    if (!String.IsNullOrEmpty(pixelSize)) form.Add(new StringContent(pixelSize), "size");
                    int added = 0;
                    // Missing files are skipped and do not count toward the four-image limit, so
                    // later paths can still fill the slots.
                    for (int i = 0; i < refPaths.Count && added < 4; i++)
                    {
                        if (!File.Exists(refPaths[i])) continue;
                        byte[] bytes = File.ReadAllBytes(refPaths[i]);
                        var part = new ByteArrayContent(bytes);
                        part.Headers.ContentType = new MediaTypeHeaderValue(GuessMediaType(refPaths[i]));
                        // Each image goes under the repeated "image[]" field, with its own file
                        // name and a media type chosen from its extension.
                        form.Add(part, "image[]", Path.GetFileName(refPaths[i]));
                        added++;
                    }
                    // When none of the reference files exists, the call falls back to plain
                    // generation of one image. refPaths is passed as null, so that call cannot
                    // route back here.
                    if (added == 0)
                        return await GenerateImagesAsync(model, prompt, size, 1, null).ConfigureAwait(false);
                    using (HttpResponseMessage resp = await client.PostAsync(url, form).ConfigureAwait(false))
                    {
                        status = (int)resp.StatusCode;
                        string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        sw.Stop();
                        Log("image", "edit", url, status, sw.ElapsedMilliseconds, (status >= 200 && status < 300) ? "ok" : BodySnippet(text));
                        if (!resp.IsSuccessStatusCode)
                            throw new Exception("图片编辑模型返回 " + status + "：" + BodySnippet(text));
                        return ParseImages(text);
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                if (status == 0) Log("image", "edit", url, 0, sw.ElapsedMilliseconds, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads "data" as either an array or a single object. For each item it takes url or
        /// image_url as the remote address and b64_json or base64 as inline data, and keeps any
        /// item that has either. If that yields nothing it tries a top-level "images" array, and it
        /// throws when the list is still empty.
        /// </summary>
        private List<ImageGenResult> ParseImages(string text)
        {
            List<ImageGenResult> list = new List<ImageGenResult>();
            Dictionary<string, object> json = SafeDict(text);
            object data = Get(json, "data");
            IList arr = data as IList;
            if (arr == null)
            {
                Dictionary<string, object> one = data as Dictionary<string, object>;
                if (one != null) { arr = new List<object>(); arr.Add(one); }
            }
            if (arr != null)
            {
                for (int i = 0; i < arr.Count; i++)
                {
                    Dictionary<string, object> item = arr[i] as Dictionary<string, object>;
                    if (item == null) continue;
                    string remote = Str(item, "url");
                    if (String.IsNullOrEmpty(remote)) remote = Str(item, "image_url");
                    string b64 = Str(item, "b64_json");
                    if (String.IsNullOrEmpty(b64)) b64 = Str(item, "base64");
                    if (!String.IsNullOrEmpty(remote) || !String.IsNullOrEmpty(b64))
                        list.Add(new ImageGenResult { RemoteUrl = remote, Base64 = b64 });
                }
            }
            if (list.Count == 0)
            {
                // 兼容部分返回 { "images": [ { "url": "" } ] } 的实现
                if (json.ContainsKey("images") && json["images"] is IList)
                {
                    foreach (object o in (IList)json["images"])
                    {
                        var d = o as Dictionary<string, object>;
                        if (d != null) list.Add(new ImageGenResult { RemoteUrl = Str(d, "url"), Base64 = Str(d, "b64_json") });
                    }
                }
            }
            if (list.Count == 0) throw new Exception("图片模型未返回图片地址");
            return list;
        }

        /// <summary>
        /// Draws one to four demo PNGs in the assets "_tmp" folder and returns them as local paths.
        /// This lets the image flow run without an image API.
        /// </summary>
        private List<ImageGenResult> DemoImages(ModelDef model, string prompt, string size, int count)
        {
            List<ImageGenResult> list = new List<ImageGenResult>();
            string tempDir = Path.Combine(Store.AssetsDir, "_tmp");
            Directory.CreateDirectory(tempDir);
            int n = Math.Max(1, Math.Min(4, count));
            string shortPrompt = prompt == null ? "演示画面" : prompt.Trim();
            // Only the first 14 characters of the prompt are drawn.
            if (shortPrompt.Length > 14) shortPrompt = shortPrompt.Substring(0, 14);
            string[][] themes = new string[][]
            {
                new[] { "#D9A28C", "#F7EDE7" },
                new[] { "#9DB8A5", "#EEF2EA" },
                new[] { "#C98A4B", "#F7E6C8" },
                new[] { "#7E93B8", "#E8EEF8" }
            };
            for (int i = 0; i < n; i++)
            {
                // A GUID file name keeps repeated demo runs from overwriting earlier files.
                string path = Path.Combine(tempDir, "demo_" + Guid.NewGuid().ToString("N") + ".png");
                // The palette index starts at an offset taken from the prompt's hash and advances
                // with i. For example, if the hash modulo 4 is 2, three images get palettes 2, 3
                // and 0.
                var theme = themes[(i + Math.Abs(prompt == null ? 0 : prompt.GetHashCode()) % themes.Length) % themes.Length];
                DemoImage.Draw(path, shortPrompt, "演示模式 · " + (model == null ? "生图模型" : model.Name), 768, theme[0], theme[1], i);
                list.Add(new ImageGenResult { LocalPath = path });
            }
            return list;
        }

        // ==================== 视频生成 ====================

        /// <summary>提交视频生成任务，返回远端任务 ID。</summary>
        public async Task<string> CreateVideoTaskAsync(ModelDef model, string prompt, string ratio, string size, int duration, string refImagePath)
        {
            // Unlike text and images, video has no demo path, so an unconfigured video API throws.
            if (!Api.VideoConfigured) throw new Exception("视频 API 未配置");
            string url = Ep(Api.VideoBaseUrl, "/contents/generations/tasks");
            string apiModel = (model != null && !String.IsNullOrEmpty(model.ApiModel)) ? model.ApiModel : Api.VideoModel;

            var body = new Dictionary<string, object>();
            body["model"] = apiModel;
            var contents = new List<object>();
            string text = prompt;
            // Generation options are appended to the prompt text as flags. For example, prompt "a
            // cat" with duration 5, ratio "16:9" and size "720p" becomes "a cat --duration 5
            // --ratio 16:9 --resolution 720p". A zero duration, or an empty ratio or size, leaves
            // that flag out.
            if (duration > 0) text += " --duration " + duration;
            if (!String.IsNullOrEmpty(ratio)) text += " --ratio " + ratio;
            if (!String.IsNullOrEmpty(size)) text += " --resolution " + size;
            contents.Add(new Dictionary<string, object> { { "type", "text" }, { "text", text } });
            // An existing reference image is added as a second content item, inlined as a data
            // URI.
            if (!String.IsNullOrEmpty(refImagePath) && File.Exists(refImagePath))
                contents.Add(new Dictionary<string, object> { { "type", "image_url" }, { "image_url", new Dictionary<string, object> { { "url", ToDataUri(refImagePath) } } } });
            body["content"] = contents;

            Stopwatch sw = Stopwatch.StartNew();
            int status = 0;
            try
            {
                using (HttpClient client = NewClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Api.VideoApiKey);
                    using (var content = new StringContent(Js.Serialize(body), Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage resp = await client.PostAsync(url, content).ConfigureAwait(false))
                    {
                        status = (int)resp.StatusCode;
                        string raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        sw.Stop();
                        Log("video", "create", url, status, sw.ElapsedMilliseconds, (status >= 200 && status < 300) ? "ok" : BodySnippet(raw));
                        if (!resp.IsSuccessStatusCode)
                            throw new Exception("视频模型返回 " + status + "：" + BodySnippet(raw));
                        Dictionary<string, object> jsonBody = SafeDict(raw);
                        // The task id is read from the top-level "id", then from data.id. If
                        // neither is present, the call throws with the body snippet.
                        string taskId = Str(jsonBody, "id");
                        if (String.IsNullOrEmpty(taskId))
                        {
                            Dictionary<string, object> dataNode = GetDict(jsonBody, "data");
                            taskId = Str(dataNode, "id");
                        }
                        if (String.IsNullOrEmpty(taskId)) throw new Exception("视频模型未返回任务 ID：" + BodySnippet(raw));
                        return taskId;
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                if (status == 0) Log("video", "create", url, 0, sw.ElapsedMilliseconds, ex.Message);
                throw;
            }
        }

        /// <summary>轮询视频任务。</summary>
        public async Task<VideoPollResult> PollVideoAsync(ModelDef model, string remoteId)
        {
            if (!Api.VideoConfigured) throw new Exception("视频 API 未配置");
            // remoteId is URL-escaped so reserved characters in it stay inside one path segment.
            string url = Ep(Api.VideoBaseUrl, "/contents/generations/tasks/" + Uri.EscapeDataString(remoteId));
            Stopwatch sw = Stopwatch.StartNew();
            int status = 0;
            try
            {
                using (HttpClient client = NewClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Api.VideoApiKey);
                    using (HttpResponseMessage resp = await client.GetAsync(url).ConfigureAwait(false))
                    {
                        status = (int)resp.StatusCode;
                        string raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        sw.Stop();
                        Log("video", "poll", url, status, sw.ElapsedMilliseconds, (status >= 200 && status < 300) ? "ok" : BodySnippet(raw));
                        if (!resp.IsSuccessStatusCode)
                            throw new Exception("视频任务查询返回 " + status + "：" + BodySnippet(raw));
                        Dictionary<string, object> json = SafeDict(raw);
                        Dictionary<string, object> node = GetDict(json, "data");
                        // Some responses wrap the task in "data". That node is used only when it
                        // carries a status; otherwise the top level is read.
                        if (node != null && node.ContainsKey("status")) json = node;
                        string st = Str(json, "status");
                        string videoUrl = "";
                        // The video URL is looked for under content.video_url first, then
                        // output.video_url.
                        Dictionary<string, object> contentNode = GetDict(json, "content");
                        if (contentNode != null) videoUrl = Str(contentNode, "video_url");
                        if (String.IsNullOrEmpty(videoUrl))
                        {
                            Dictionary<string, object> outNode = GetDict(json, "output");
                            if (outNode != null) videoUrl = Str(outNode, "video_url");
                        }
                        string err = "";
                        // Error text comes from error.message, or else from a top-level
                        // error_message.
                        Dictionary<string, object> errNode = GetDict(json, "error");
                        if (errNode != null) err = Str(errNode, "message");
                        if (String.IsNullOrEmpty(err)) err = Str(json, "error_message");
                        // Done is true when the status is succeeded, success or completed, or when
                        // a video URL is present and the status is not "failed". A failed task
                        // comes back with Done false and its Status and Error set, so checking
                        // Done alone does not reveal the failure.
                        bool done = (st == "succeeded" || st == "success" || st == "completed" || (!String.IsNullOrEmpty(videoUrl) && st != "failed"));
                        return new VideoPollResult { Status = st, VideoUrl = videoUrl, Error = err, Done = done };
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                if (status == 0) Log("video", "poll", url, 0, sw.ElapsedMilliseconds, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Streams a result file to localPath, overwriting any existing file. A non-success status
        /// throws with the numeric code. Unlike the model calls, it writes no log entry and sends
        /// no Authorization header.
        /// </summary>
        public async Task DownloadFileAsync(string url, string localPath)
        {
            using (HttpClient client = NewClient())
            using (HttpResponseMessage resp = await client.GetAsync(url).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) throw new Exception("下载结果文件失败：" + (int)resp.StatusCode);
                using (Stream stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream fs = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    await stream.CopyToAsync(fs).ConfigureAwait(false);
            }
        }

        // ==================== 测试 ====================

        public async Task<ApiTestResult> TestAsync(string kind)
        {
            // Connection check for "text", "image" or "video". Every failure, including thrown
            // exceptions, comes back as an ApiTestResult with Ok false instead of propagating.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                if (kind == "text")
                {
                    if (!Api.TextConfigured) return new ApiTestResult { Ok = false, Message = "请先填写 Base URL、API Key 与模型名称", ElapsedMs = 0 };
                    // Text is tested with a real chat round trip, which also writes ChatAsync's
                    // log entry.
                    string resp = await ChatAsync("你只回复 OK", "请回复 OK", null, null).ConfigureAwait(false);
                    return new ApiTestResult { Ok = true, Message = "连接成功：" + BodySnippet(resp), ElapsedMs = sw.ElapsedMilliseconds };
                }
                if (kind == "image")
                {
                    if (!Api.ImageConfigured) return new ApiTestResult { Ok = false, Message = "请先选择图片接口并填写 API Key", ElapsedMs = 0 };
                    // Image and video only probe the "/models" path. A 404 still counts as success
                    // because it shows the address answered.
                    string url = Ep(Api.ImageBaseUrl, "/models");
                    using (HttpClient client = NewClient())
                    {
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Api.ImageApiKey);
                        using (HttpResponseMessage resp = await client.GetAsync(url).ConfigureAwait(false))
                        {
                            string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            sw.Stop();
                            bool ok = resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.NotFound;
                            return new ApiTestResult { Ok = ok, Message = ok ? "图片接口地址可访问（HTTP " + (int)resp.StatusCode + "）" : "图片接口返回 " + (int)resp.StatusCode + "：" + BodySnippet(text), ElapsedMs = sw.ElapsedMilliseconds };
                        }
                    }
                }
                if (kind == "video")
                {
                    if (!Api.VideoConfigured) return new ApiTestResult { Ok = false, Message = "请先选择视频接口并填写 API Key", ElapsedMs = 0 };
                    string url = Ep(Api.VideoBaseUrl, "/models");
                    using (HttpClient client = NewClient())
                    {
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Api.VideoApiKey);
                        using (HttpResponseMessage resp = await client.GetAsync(url).ConfigureAwait(false))
                        {
                            string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            sw.Stop();
                            bool ok = resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.NotFound;
                            return new ApiTestResult { Ok = ok, Message = ok ? "视频接口地址可访问（HTTP " + (int)resp.StatusCode + "）" : "视频接口返回 " + (int)resp.StatusCode + "：" + BodySnippet(text), ElapsedMs = sw.ElapsedMilliseconds };
                        }
                    }
                }
                // Any other kind string is reported as an unknown interface type.
                return new ApiTestResult { Ok = false, Message = "未知接口类型", ElapsedMs = 0 };
            }
            catch (Exception ex)
            {
                sw.Stop();
                return new ApiTestResult { Ok = false, Message = ex.Message, ElapsedMs = sw.ElapsedMilliseconds };
            }
        }

        // ==================== 工具 ====================

        public static string ToDataUri(string path)
        {
            // Reads the whole file into memory and encodes it as a base64 data URI. The MIME type
            // comes from the extension, with PNG as the default; for example, "photo.JPG" gives
            // "data:image/jpeg;base64,...".
            byte[] data = File.ReadAllBytes(path);
            string ext = Path.GetExtension(path).ToLowerInvariant();
            string mime = "image/png";
            if (ext == ".jpg" || ext == ".jpeg") mime = "image/jpeg";
            else if (ext == ".webp") mime = "image/webp";
            else if (ext == ".gif") mime = "image/gif";
            return "data:" + mime + ";base64," + Convert.ToBase64String(data);
        }

        public static string GuessMediaType(string path)
        {
            // Same extension mapping as ToDataUri, used for the multipart part headers.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".jpg" || ext == ".jpeg") return "image/jpeg";
            if (ext == ".webp") return "image/webp";
            if (ext == ".gif") return "image/gif";
            return "image/png";
        }

        private static string FirstRatio(ModelDef m)
        {
            // Takes the first entry that ModelDef.Split returns for the model's ratio list, and
            // defaults to 1:1 when none comes back.
            string[] arr = ModelDef.Split(m == null ? "1:1" : m.Ratios);
            return arr.Length > 0 ? arr[0] : "1:1";
        }

        /// <summary>
        /// Turns a ratio such as "16:9" and a tier into a "WxH" string. The tier picks the long
        /// edge: 1536, 2048 or 3840, and 1024 for anything else. The short edge is derived from the
        /// ratio, then both edges are floored to a multiple of 8 with a minimum of 256. For
        /// example, "16:9" at "2K" gives 2048x1152, and "21:9" at the default tier rounds 438.86 to
        /// 439 and then floors it to 432.
        /// </summary>
        public static string PixelSize(string ratio, string tier)
        {
            int baseEdge = 1024;
            if (tier == "2K") baseEdge = 2048;
            else if (tier == "4K") baseEdge = 3840;
            else if (tier == "1.5K") baseEdge = 1536;
            double r = 1;
            try
            {
                string[] parts = ratio.Split(':');
                // A ratio that cannot be parsed or lacks exactly two parts leaves r at 1, giving a
                // square. A zero height is raised to 1 by Math.Max.
                if (parts.Length == 2) r = Convert.ToDouble(parts[0]) / Math.Max(1, Convert.ToDouble(parts[1]));
            }
            catch { r = 1; }
            int outW, outH;
            // Portrait ratios swap the roles: "9:16" at the default tier keeps the height at 1024
            // and rounds the width to 576.
            if (r >= 1) { outW = baseEdge; outH = (int)Math.Round(baseEdge / r); }
            else { outH = baseEdge; outW = (int)Math.Round(baseEdge * r); }
            // Integer division floors each edge to a multiple of 8, and the 256 minimum keeps
            // extreme ratios usable. For example, "10:1" at 1024 gives 1024x256 rather than
            // 1024x96.
            outW = Math.Max(256, (outW / 8) * 8);
            outH = Math.Max(256, (outH / 8) * 8);
            return outW + "x" + outH;
        }

        /// <summary>
        /// Never throws. Null, empty or invalid JSON, and a null result, all become an empty
        /// dictionary, so later lookups simply find nothing.
        /// </summary>
        private static Dictionary<string, object> SafeDict(string text)
        {
            try
            {
                if (String.IsNullOrEmpty(text)) return new Dictionary<string, object>();
                return Js.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>();
            }
            catch { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// Returns null for a missing dictionary or key instead of throwing. This lets the parsers
        /// chain through absent nodes.
        /// </summary>
        private static object Get(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key)) return null;
            return dict[key];
        }

        private static Dictionary<string, object> GetDict(Dictionary<string, object> dict, string key)
        {
            object v = Get(dict, key);
            return v as Dictionary<string, object>;
        }

        /// <summary>
        /// Missing values become "", and non-string values such as numeric ids are converted with
        /// Convert.ToString.
        /// </summary>
        private static string Str(Dictionary<string, object> dict, string key)
        {
            object v = Get(dict, key);
            return v == null ? "" : Convert.ToString(v);
        }
    }
}
