/*
 * Builds the tools page: a fixed catalog of tool definitions is filtered by a row of category
 * pills and a search box, then laid out as one card grid per category. Clicking a card opens a
 * dialog driven by a single ToolState. Text tools call ApiGateway.ChatAsync, and image tools call
 * GenerateImagesAsync and store each result as an asset in the user's library. The two video tools
 * run a locally configured ffmpeg executable on a background task. Each dialog is rebuilt from
 * scratch by calling its Show method again after every state change. Async runs keep the state
 * they started with, and report their outcome as a toast if another tool has since been opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Services;
using NorroZa.Shell;

namespace NorroZa.Pages
{
    // 工具合集首页：筛选栏（搜索 + 分类）+ 按分类分组的工具卡片网格。
    // 点击任一工具卡片打开该工具的
    // 专属弹窗（描述/指令、参考文件、状态），文案类走大模型、图片类走生图模型、
    // 视频类走本地 ffmpeg；生成的图片都会自动入库资产库。
    public static class ToolsPage
    {
        /// <summary>
        /// Each call builds a new ToolCatalogView. Its constructor builds the catalog, filters and
        /// sections, and may open a pending tool straight away, so the returned root already
        /// reflects that.
        /// </summary>
        public static FrameworkElement Create(AppCtx ctx)
        {
            return new ToolCatalogView(ctx).Root;
        }

        // ============================ 共用工具箱目录 ============================
        private sealed class ToolDef
        {
            /// <summary>
            /// Identifier of the tool. It is matched against AppCtx.PendingToolKey, included in
            /// search, stored on saved assets as ToolKey, and compared in StartTool to decide which
            /// text tools require a reference image.
            /// </summary>
            public string Key;
            public string Name;
            public string Desc;
            /// <summary>
            /// Must equal one of Catalog.CategoryOrder exactly. RebuildSections only renders groups
            /// from that list, so a tool with any other category would pass the filter but appear
            /// in no section.
            /// </summary>
            public string Category;
            public string Kind;       // image | text | video
            public string Hint;       // 生图提示词模板 / 文本工具的示例指令
            public string System;     // 文本工具的系统提示词
            public string RefKind;    // 可引用的参考类型：image / video / 空
            /// <summary>
            /// Upper limit on selected references. The library picker refuses a pick beyond it,
            /// while an upload evicts the oldest reference instead. The default of 3 applies to
            /// image tools; Txt sets it per tool, for example 1 for image reverse prompting and 2
            /// for first/last frames.
            /// </summary>
            public int MaxRefs;
            public string FfmpegMode; // cut | audio（仅视频工具）

            /// <summary>
            /// Fields default to empty strings rather than null, so RebuildSections can lowercase
            /// Name, Desc, Category and Key without null checks. Kind defaults to image, which
            /// ShowToolDialog and StartTool treat as the image-model route.
            /// </summary>
            public ToolDef()
            {
                Key = "";
                Name = "";
                Desc = "";
                Category = "";
                Kind = "image";
                Hint = "";
                this.System = "";
                RefKind = "";
                MaxRefs = 3;
                FfmpegMode = "";
            }
        }

        /// <summary>
        /// Static source of the tool list and its category metadata. Build creates new ToolDef
        /// instances on every call; the view calls it once and keeps the list.
        /// </summary>
        private static class Catalog
        {
            /// <summary>
            /// Maps a category to its icon by exact string equality; an unknown or empty category
            /// falls through to Glyph.Tool. Both the catalog card and the dialog intro use this
            /// method, so a category gets the same icon in both places.
            /// </summary>
            public static string GlyphOf(string category)
            {
                if (category == "基础编辑") return Glyph.Edit;
                if (category == "修复增强") return Glyph.Image;
                if (category == "批量处理") return Glyph.Library;
                if (category == "视频编辑") return Glyph.Video;
                if (category == "电商图套件") return Glyph.Star;
                if (category == "营销广告") return Glyph.Camera;
                if (category == "文案与反推") return Glyph.Copy;
                if (category == "电商工作台") return Glyph.Home;
                if (category == "画布工具") return Glyph.Zoom;
                return Glyph.Tool;
            }

            /// <summary>
            /// Only "text" and "video" have their own labels. Any other kind, including "image" or
            /// an empty string, is labelled as the image model.
            /// </summary>
            public static string KindText(string kind)
            {
                if (kind == "text") return "文本模型";
                if (kind == "video") return "本地视频处理";
                return "图片模型";
            }

            /// <summary>
            /// Default prompt text for image tools. Img stores it in Hint, and OpenTool copies Hint
            /// into the editable prompt. The e-commerce kit and marketing categories share one
            /// sample, canvas tools get a second, and every other category gets the generic third.
            /// </summary>
            public static string SampleFor(string category)
            {
                if (category == "电商图套件" || category == "营销广告")
                    return "高端护肤品，陶土色包装，米色背景，柔和影棚光，极简构图，商业广告质感，4K 超清细节。";
                if (category == "画布工具")
                    return "极简未来主义空间，镜面地面，蓝色天光，几何拱门，电影感构图，超广角。";
                return "琥珀色光学镜片特写，透明材质，微距商业摄影，柔光，暖色渐变背景，真实材质细节。";
            }

            /// <summary>
            /// Creates an image tool with image references enabled (up to 3) and the category
            /// sample as its hint, appends it, and returns it. Returning it lets a caller adjust
            /// fields afterwards on the same object that sits in the list.
            /// </summary>
            private static ToolDef Img(List<ToolDef> list, string category, string key, string name, string desc)
            {
                var t = new ToolDef { Category = category, Key = key, Name = name, Desc = desc, Kind = "image", Hint = SampleFor(category), RefKind = "image", MaxRefs = 3 };
                list.Add(t);
                return t;
            }

            /// <summary>
            /// A null refKind is normalised to an empty string, so the IsNullOrEmpty check in
            /// ShowToolDialog and the equality checks against "image" and "video" treat null and
            /// empty alike.
            /// </summary>
            private static ToolDef Txt(List<ToolDef> list, string category, string key, string name, string desc, string system, string hint, string refKind, int maxRefs)
            {
                var t = new ToolDef { Category = category, Key = key, Name = name, Desc = desc, Kind = "text", System = system, Hint = hint, RefKind = refKind ?? "", MaxRefs = maxRefs };
                list.Add(t);
                return t;
            }

            /// <summary>
            /// Video tools get the fixed video category, an empty hint and no RefKind. The mode
            /// ("cut" or "audio") decides the ffmpeg arguments in StartFfmpeg. OpenTool sends these
            /// tools to ShowFfmpegDialog, so the reference section is never built for them.
            /// </summary>
            private static ToolDef Ffmpeg(List<ToolDef> list, string key, string name, string desc, string mode)
            {
                var t = new ToolDef { Category = "视频编辑", Key = key, Name = name, Desc = desc, Kind = "video", FfmpegMode = mode, Hint = "", RefKind = "" };
                list.Add(t);
                return t;
            }

            /// <summary>
            /// The order of entries here is the order of cards inside each category, because
            /// RebuildSections uses FindAll, which keeps list order. The header on the page shows
            /// the total number of entries.
            /// </summary>
            public static List<ToolDef> Build()
            {
                var list = new List<ToolDef>();
                // 图片模型工具
                Img(list, "基础编辑", "crop", "裁剪", "调整画面范围与比例");
                Img(list, "基础编辑", "expand", "扩图", "向画面四周延展内容");
                Img(list, "基础编辑", "hd-upscale", "高清", "增强细节与清晰度");
                Img(list, "基础编辑", "upscale", "放大", "提高图片的输出尺寸");
                Img(list, "基础编辑", "quick-split", "快速切分", "将多宫格拆成独立图片");
                Img(list, "基础编辑", "image-layer-decomposition", "图片分层", "提取主体和画面元素");
                Img(list, "基础编辑", "color-replace", "换色", "调整选定区域的颜色");
                Img(list, "修复增强", "matting", "去背景", "提取前景主体");
                Img(list, "修复增强", "remove-watermark", "去水印", "清理画面中的水印");
                Img(list, "批量处理", "face-swap", "批量换脸", "组合人物与脸部参考");
                Img(list, "批量处理", "batch-migrate", "批量迁移", "迁移风格和画面特征");
                Img(list, "批量处理", "cloth-change", "批量换装", "组合服装图与模特图");
                Img(list, "批量处理", "batch-pose", "批量换姿势", "将参考动作应用到人物图");
                // 本地 ffmpeg 工具
                Ffmpeg(list, "manual-video-cut", "视频裁剪", "选择起止时间并裁切片段", "cut");
                Ffmpeg(list, "audio-separation", "音画分离", "分开视频画面与音轨", "audio");
                // 文本模型工具
                Txt(list, "电商图套件", "kit-smart", "智能推荐", "根据商品生成套图建议", "你是资深电商视觉策划。请根据商品信息输出一套电商套图建议，分点给出：主图、场景图、细节图、卖点图、尺寸图的画面方案与可直接使用的生图提示词。语言简洁专业。", "高端护肤品牌，新品精华液，主打成分与温和修护，目标人群 25-35 岁女性。", "image", 3);
                Img(list, "电商图套件", "kit-main", "主图", "制作商品展示主图");
                Img(list, "电商图套件", "kit-white", "白底精修", "制作干净的白底商品图");
                Img(list, "电商图套件", "kit-dimensional", "立体展示", "突出立体结构");
                Img(list, "电商图套件", "kit-mannequin", "人台图", "展示服装在人台上的形态");
                Img(list, "电商图套件", "kit-detail", "商品细节", "展示面料、工艺或局部");
                Img(list, "电商图套件", "kit-effect", "效果对比", "并排呈现商品效果");
                Img(list, "电商图套件", "kit-size", "尺寸规格", "展示已确认的商品尺寸");
                Img(list, "电商图套件", "kit-accessory", "配件赠品", "展示商品附带的用品");
                Img(list, "电商图套件", "kit-material", "材质成分", "呈现材料与成分信息");
                Img(list, "电商图套件", "kit-selling", "核心卖点", "突出商品的主要特点");
                Img(list, "营销广告", "commerce-detail", "电商详情图", "编排商品详情");
                Img(list, "营销广告", "marketing-ecommerce", "电商广告", "制作商品广告素材");
                Img(list, "营销广告", "marketing-social", "社交媒体广告", "为社交平台设计广告");
                Img(list, "营销广告", "marketing-event", "活动海报", "突出活动主题");
                Txt(list, "文案与反推", "reverse-image", "图片反推", "从图片提取提示词", "你是专业的 AI 绘画提示词反推专家。请根据参考图片反推出可直接用于图像生成的中文提示词，分：画面主体、场景环境、镜头语言、光线色彩、画质细节五个部分；尽量准确描述主体、材质、构图与配色。", "请反推这张图片的提示词，重点关注材质、构图与光线。", "image", 1);
                Txt(list, "文案与反推", "reverse-first-last", "首尾帧反推", "围绕起止画面描述变化", "你是视频分镜师。请围绕首帧与尾帧画面反推一段视频提示词：镜头运动、主体动作、时间变化、光线与氛围，输出结构化中文提示词，并给出 3-5 个关键帧描述。", "首帧是商品静止，尾帧是镜头推进后的细节特写，请反推中间的运动与运镜。", "image", 2);
                Txt(list, "文案与反推", "reverse-video", "视频反推", "提取视频的镜头与动作", "你是视频提示词反推专家。请根据视频信息与补充描述，反推出可用于图生视频的中文提示词：主体动作、镜头语言、运镜节奏、光线氛围，并给出 5 条关键帧描述。", "视频是缓慢推近的产品广告镜头，请反推镜头语言与提示词。", "video", 1);
                Txt(list, "文案与反推", "optimize", "提示词优化", "整理图片或视频的创作描述", "你是资深 AI 绘画与 AI 视频提示词工程师。请把用户的中文描述优化为专业、结构化、可直接用于生图或生视频的提示词：主体、场景、光线、镜头、色彩、画质六个部分，并补充一行精炼的英文关键词。不要解释过程。", "琥珀色光学镜片特写，透明材质，柔光，微距商业摄影，暖色渐变背景", "", 0);
                Img(list, "电商工作台", "parallel-images", "并发生图", "五个窗口分别设置与提交");
                Img(list, "电商工作台", "product-repair", "商品修图", "用白底、换景、清理或调光方案处理实拍图");
                Img(list, "电商工作台", "commerce-kit", "电商套图", "统一规划主图、场景图与细节图");
                Img(list, "电商工作台", "fashion-workflow", "服装工作流", "按款号管理人物、服装与镜头");
                Txt(list, "电商工作台", "diagnosis", "主图诊断", "检查商品展示并导出报告", "你是电商主图诊断专家。请从构图、卖点表达、文案、色彩、平台合规五个维度诊断商品主图，输出问题清单与改进建议，并给出优化后的生图提示词。", "这是白底精华液商品主图，请诊断构图、卖点与合规问题。", "image", 1);
                // Img returns the object it added, so assigning Hint here replaces the category
                // sample on the catalog entry itself.
                Img(list, "电商工作台", "aplus", "亚马逊 A+", "从商品卖点开始规划 A+ 模块").Hint = "为高端护肤精华生成亚马逊 A+ 品牌故事模块画面：产品特写、成分纹理、使用场景三屏组合，极简排版，暖白色背景，高级商业摄影。";
                Img(list, "画布工具", "batch-prompt-images", "批量出图", "为多组提示词分别设置参考图");
                Img(list, "画布工具", "annotation-modify", "标注改图", "在原图上标出修改位置");
                Img(list, "画布工具", "character-split", "角色拆分", "分开展示人物、服装和配饰");
                Img(list, "画布工具", "viral-remake", "爆款模仿", "参考视频结构制作新镜头");
                Img(list, "画布工具", "one-click-commerce", "一键带货", "从商品素材开始制作带货视频");
                Img(list, "画布工具", "director-console-3d", "3D 导演台", "在三维场景中摆放角色和机位");
                Img(list, "画布工具", "workflow", "工作流", "打开公共或个人画布工作流");
                return list;
            }

            /// <summary>
            /// Sets both the order of the filter pills (after the all entry) and the order of the
            /// sections. A category missing from this array is neither filterable nor displayed.
            /// </summary>
            public static readonly string[] CategoryOrder = new string[] {
                "基础编辑", "修复增强", "批量处理", "视频编辑", "电商图套件", "营销广告", "文案与反推", "电商工作台", "画布工具"
            };
        }

        /// <summary>
        /// Holds everything the open dialog shows. OpenTool replaces the whole object, so a newly
        /// opened tool starts clean while a run still in progress keeps the instance it captured.
        /// </summary>
        private sealed class ToolState
        {
            public ToolDef Tool;
            /// <summary>
            /// Kept in sync on every keystroke, so rebuilding the dialog after a reference change
            /// reproduces the edited text.
            /// </summary>
            public string Prompt;
            public List<Asset> Refs;
            /// <summary>
            /// While true, the reference section shows the library picker and ShowToolDialog leaves
            /// out the status band.
            /// </summary>
            public bool RefPickerOpen;
            /// <summary>
            /// Set for the duration of a run. It hides the start button, relabels cancel as close,
            /// shows the loading block, and makes StartTool and StartFfmpeg ignore repeated starts.
            /// </summary>
            public bool Busy;
            /// <summary>
            /// A non-empty value replaces the status band with a failure box. It is cleared at the
            /// start of each run.
            /// </summary>
            public string Error;
            public string FfInput;
            public string FfOutput;
            /// <summary>
            /// Raw text from the trim boxes. It is parsed by TryParseTime only when StartFfmpeg
            /// runs, so invalid input survives dialog rebuilds until then.
            /// </summary>
            public string TrimStart;
            public string TrimEnd;
            /// <summary>
            /// Either "mp3" or "wav". It drives the highlighted format pill and the extension of
            /// suggested output paths; the encoder itself is chosen from the output path's
            /// extension.
            /// </summary>
            public string AudioFmt;
        }

        /// <summary>
        /// ExitCode stays -1 when the process is killed after a timeout and becomes -2 when
        /// starting it throws. Error holds either the captured stderr text or the exception
        /// message.
        /// </summary>
        private sealed class ProcResult
        {
            public int ExitCode;
            public string Error;
            public bool TimedOut;
        }

        // ============================ 首页（筛选 + 分组网格） ============================
        private sealed class ToolCatalogView
        {
            private readonly AppCtx _ctx;
            private readonly Grid _root;
            private readonly WrapPanel _filters;
            private readonly StackPanel _sections;
            private readonly List<ToolDef> _all;
            private TextBox _searchBox;
            /// <summary>
            /// Last search text applied. The TextChanged handler compares new text against it to
            /// skip rebuilds that would change nothing.
            /// </summary>
            private string _query;
            /// <summary>
            /// The all entry ("全部") means no category filter. Any other value must match a
            /// ToolDef.Category exactly.
            /// </summary>
            private string _category;
            /// <summary>
            /// Null until the first tool is opened. After that it points to the most recently
            /// opened tool's state, and async runs compare their own captured state against it.
            /// </summary>
            private ToolState _state;

            /// <summary>
            /// Order matters here: the catalog must exist before the header, which shows its count.
            /// The filter and section panels must exist before RebuildFilters and RebuildSections
            /// fill them.
            /// </summary>
            public ToolCatalogView(AppCtx ctx)
            {
                _ctx = ctx;
                _all = Catalog.Build();
                _query = "";
                _category = "全部";

                _root = new Grid();
                _root.Background = Ui.Brush("#F6F6F3");
                _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                var head = new StackPanel();
                head.Margin = new Thickness(30, 22, 30, 0);
                head.Children.Add(Components.Header("工具合集", _all.Count + " 个提效工具 · 覆盖电商图、文案反推与视频处理，本地执行不扣积分", BuildSearch()));
                _filters = new WrapPanel();
                _filters.Margin = new Thickness(0, 0, 0, 8);
                head.Children.Add(_filters);
                _root.Children.Add(head);

                var scroll = new ScrollViewer();
                scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                _sections = new StackPanel();
                _sections.Margin = new Thickness(30, 2, 30, 30);
                scroll.Content = _sections;
                Grid.SetRow(scroll, 1);
                _root.Children.Add(scroll);

                RebuildFilters();
                RebuildSections();

                // Home's app cards name a tool in PendingToolKey: open it once, then clear it.
                if (ctx != null)
                {
                    // Every catalog Key is non-null, so a null PendingToolKey matches nothing and
                    // no dialog opens.
                    ToolDef pending = _all.Find(t => t.Key == ctx.PendingToolKey);
                    ctx.PendingToolKey = null;
                    // OpenTool reads _ctx.Library for video tools, which is why this only runs
                    // inside the null check on ctx.
                    if (pending != null) OpenTool(pending);
                }
            }

            public FrameworkElement Root { get { return _root; } }

            /// <summary>
            /// Forwards to the context's toast when there is one; with a null context the message
            /// is dropped.
            /// </summary>
            private void Toast(string message)
            {
                if (_ctx != null)
                    _ctx.Toast(message);
            }

            /// <summary>
            /// The placeholder TextBlock shares the grid cell with the TextBox and has hit testing
            /// turned off, so clicks on the hint text still reach the input underneath.
            /// </summary>
            private FrameworkElement BuildSearch()
            {
                var box = new Border();
                box.Width = 272;
                box.Height = 38;
                box.CornerRadius = new CornerRadius(19);
                box.Background = Brushes.White;
                box.BorderBrush = Ui.Brush("#E9E9E4");
                box.BorderThickness = new Thickness(1);

                var grid = new Grid();
                grid.Margin = new Thickness(13, 0, 12, 0);
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                grid.Children.Add(Ui.Ico(Glyph.Search, 13, Ui.Brush("#969A91")));

                var inputHost = new Grid();
                inputHost.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetColumn(inputHost, 1);
                var tb = new TextBox();
                tb.Style = (Style)Application.Current.FindResource("Input");
                tb.Background = Brushes.Transparent;
                tb.BorderThickness = new Thickness(0);
                tb.Height = 32;
                tb.Padding = new Thickness(0);
                tb.FontSize = 12.5;
                tb.VerticalContentAlignment = VerticalAlignment.Center;
                inputHost.Children.Add(tb);
                var ph = Ui.Text("搜索工具或用途", "Text.Caption");
                ph.FontSize = 12.5;
                ph.VerticalAlignment = VerticalAlignment.Center;
                ph.Margin = new Thickness(2, 0, 0, 0);
                ph.IsHitTestVisible = false;
                inputHost.Children.Add(ph);
                // The placeholder visibility updates on every change, including the programmatic
                // reset in ClearFilter. ClearFilter sets _query to an empty string before clearing
                // the box, so the equality check returns early here and the sections are not
                // rebuilt twice.
                tb.TextChanged += delegate
                {
                    ph.Visibility = string.IsNullOrEmpty(tb.Text) ? Visibility.Visible : Visibility.Collapsed;
                    var q = tb.Text == null ? "" : tb.Text;
                    if (_query == q)
                        return;
                    _query = q;
                    RebuildSections();
                };
                _searchBox = tb;
                grid.Children.Add(inputHost);

                box.Child = grid;
                return box;
            }

            /// <summary>
            /// All pills are regenerated whenever the selection changes, because each one bakes in
            /// its selected colours and the isSel flag at build time. That baked flag is what stops
            /// hover handlers from repainting the selected pill.
            /// </summary>
            private void RebuildFilters()
            {
                _filters.Children.Clear();
                var categories = new List<string>();
                categories.Add("全部");
                foreach (var cat in Catalog.CategoryOrder)
                    categories.Add(cat);

                foreach (var cat in categories)
                {
                    var selected = cat == _category;
                    var pill = new Border();
                    pill.CornerRadius = new CornerRadius(15);
                    pill.Padding = new Thickness(14, 6, 14, 6);
                    pill.Margin = new Thickness(0, 0, 8, 8);
                    pill.Cursor = Cursors.Hand;
                    pill.Background = selected ? Ui.Brush("#1D201C") : Brushes.White;
                    pill.BorderBrush = selected ? Ui.Brush("#1D201C") : Ui.Brush("#E9E9E4");
                    pill.BorderThickness = new Thickness(1);

                    var label = Ui.Text(cat, "Text.Body");
                    label.FontSize = 12.5;
                    label.Foreground = selected ? Brushes.White : Ui.Brush("#5C6159");
                    label.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
                    pill.Child = label;

                    var captured = cat;
                    var isSel = selected;
                    pill.MouseEnter += delegate
                    {
                        if (!isSel) pill.Background = Ui.Brush("#F7F7F4");
                    };
                    pill.MouseLeave += delegate
                    {
                        if (!isSel) pill.Background = Brushes.White;
                    };
                    pill.MouseLeftButtonUp += delegate
                    {
                        // Clicking the pill that is already selected does nothing. Any other pill
                        // updates _category and rebuilds both the pills and the sections.
                        if (_category == captured) return;
                        _category = captured;
                        RebuildFilters();
                        RebuildSections();
                    };
                    _filters.Children.Add(pill);
                }
            }

            /// <summary>
            /// Resets both filters, then rebuilds pills and sections once. It is also the action
            /// behind the empty-result button in RebuildSections.
            /// </summary>
            private void ClearFilter()
            {
                _category = "全部";
                _query = "";
                if (_searchBox != null)
                    _searchBox.Text = "";
                RebuildFilters();
                RebuildSections();
            }

            /// <summary>
            /// Filters by category first, then by a case-insensitive substring match against Name,
            /// Desc, Category and Key. For example, the query " Crop " becomes "crop", which
            /// matches only the key "crop", so one section with one card is shown.
            /// </summary>
            private void RebuildSections()
            {
                _sections.Children.Clear();
                // Because the query is trimmed, whitespace alone counts as empty: every tool in
                // the chosen category is shown and no match-count hint appears.
                var q = _query == null ? "" : _query.Trim().ToLowerInvariant();
                var filtered = new List<ToolDef>();
                for (int i = 0; i < _all.Count; i++)
                {
                    var t = _all[i];
                    if (_category != "全部" && t.Category != _category)
                        continue;
                    if (q.Length > 0)
                    {
                        var hit = t.Name.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0
                            || t.Desc.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0
                            || t.Category.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0
                            || t.Key.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0;
                        if (!hit)
                            continue;
                    }
                    filtered.Add(t);
                }

                // With no matches, the page shows only an empty state whose button calls
                // ClearFilter. The return skips the hint and the section loop.
                if (filtered.Count == 0)
                {
                    _sections.Children.Add(Components.Empty(Glyph.Search, "没有找到匹配的工具",
                        "换个关键词试试，或清除筛选查看全部 " + _all.Count + " 个工具。", "清除筛选",
                        ClearFilter));
                    return;
                }

                if (q.Length > 0)
                {
                    // The hint echoes the trimmed query in its original case, not the lowercased
                    // form used for matching.
                    var hint = Ui.Text("搜索「" + _query.Trim() + "」匹配到 " + filtered.Count + " 个工具", "Text.Caption");
                    hint.Margin = new Thickness(2, 0, 0, 2);
                    _sections.Children.Add(hint);
                }

                // Sections follow CategoryOrder rather than catalog order. Each non-empty category
                // gets a header with its own match count followed by its card grid.
                foreach (var cat in Catalog.CategoryOrder)
                {
                    var items = filtered.FindAll(t => t.Category == cat);
                    if (items.Count == 0)
                        continue;
                    _sections.Children.Add(SectionHeader(cat, items.Count));
                    _sections.Children.Add(BuildCardGrid(items));
                }
            }

            private FrameworkElement SectionHeader(string category, int count)
            {
                var grid = new Grid();
                grid.Margin = new Thickness(0, 14, 0, 10);
                var title = Ui.Text(category, "Text.H2");
                title.FontSize = 15;
                grid.Children.Add(title);
                var sub = Ui.Text(count + " 个工具", "Text.Caption");
                sub.HorizontalAlignment = HorizontalAlignment.Right;
                sub.VerticalAlignment = VerticalAlignment.Center;
                sub.Margin = new Thickness(0, 0, 2, 0);
                grid.Children.Add(sub);
                return grid;
            }

            /// <summary>
            /// Uses three equal star columns; card i goes to row i / 3, column i % 3. For example,
            /// seven tools fill rows 0 and 1 and put the seventh card at row 2, column 0. Rows are
            /// added on demand, and the last column gets no right margin so the grid lines up with
            /// the section edges.
            /// </summary>
            private FrameworkElement BuildCardGrid(List<ToolDef> tools)
            {
                var grid = new Grid();
                grid.Margin = new Thickness(0, 0, 0, 4);
                for (int c = 0; c < 3; c++)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                for (int i = 0; i < tools.Count; i++)
                {
                    int row = i / 3;
                    int col = i % 3;
                    while (grid.RowDefinitions.Count <= row)
                        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var card = BuildToolCard(tools[i]);
                    card.Margin = new Thickness(0, 0, col == 2 ? 0 : 14, 12);
                    Grid.SetRow(card, row);
                    Grid.SetColumn(card, col);
                    grid.Children.Add(card);
                }
                return grid;
            }

            /// <summary>
            /// Fixed-height card with an icon, a name, a one-line description cut with an ellipsis,
            /// and an arrow. MouseLeave restores exactly the background and border set here, and a
            /// click opens the tool's dialog.
            /// </summary>
            private Border BuildToolCard(ToolDef tool)
            {
                var card = new Border();
                card.Height = 76;
                card.Cursor = Cursors.Hand;
                card.Background = Brushes.White;
                card.BorderBrush = Ui.Brush("#E9E9E4");
                card.BorderThickness = new Thickness(1);
                card.CornerRadius = new CornerRadius(12);
                card.Padding = new Thickness(13, 11, 13, 11);

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var iconWrap = new Border();
                iconWrap.Width = 36;
                iconWrap.Height = 36;
                iconWrap.CornerRadius = new CornerRadius(10);
                iconWrap.Background = Ui.Brush("#F1F4EF");
                iconWrap.VerticalAlignment = VerticalAlignment.Center;
                var glyph = Ui.Ico(Catalog.GlyphOf(tool.Category), 15, Ui.Brush("#5F8070"));
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
                glyph.VerticalAlignment = VerticalAlignment.Center;
                iconWrap.Child = glyph;
                grid.Children.Add(iconWrap);

                var texts = new StackPanel();
                texts.VerticalAlignment = VerticalAlignment.Center;
                texts.Margin = new Thickness(11, 0, 8, 0);
                var name = Ui.Text(tool.Name, "Text.Body");
                name.FontSize = 13;
                name.FontWeight = FontWeights.SemiBold;
                name.Foreground = Ui.Brush("#1E211C");
                texts.Children.Add(name);
                var desc = Ui.Text(tool.Desc, "Text.Caption");
                desc.FontSize = 11.5;
                desc.Margin = new Thickness(0, 4, 0, 0);
                desc.TextTrimming = TextTrimming.CharacterEllipsis;
                desc.TextWrapping = TextWrapping.NoWrap;
                texts.Children.Add(desc);
                Grid.SetColumn(texts, 1);
                grid.Children.Add(texts);

                var arrow = Ui.Ico("\uE76C", 10, Ui.Brush("#BCC0B6"));
                arrow.HorizontalAlignment = HorizontalAlignment.Right;
                arrow.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(arrow, 2);
                grid.Children.Add(arrow);

                card.Child = grid;

                card.MouseEnter += delegate
                {
                    card.Background = Ui.Brush("#FBFAF7");
                    card.BorderBrush = Ui.Brush("#CFD4CB");
                };
                card.MouseLeave += delegate
                {
                    card.Background = Brushes.White;
                    card.BorderBrush = Ui.Brush("#E9E9E4");
                };

                var chosen = tool;
                card.MouseLeftButtonUp += delegate
                {
                    OpenTool(chosen);
                };
                return card;
            }

            // ============================ 工具弹窗：状态与入口 ============================

            private void OpenTool(ToolDef tool)
            {
                // A fresh state replaces the previous one, so references, errors and the busy flag
                // from an earlier tool do not carry over. The prompt starts from the tool's Hint,
                // the trim range defaults to the first ten seconds, and the audio format defaults
                // to mp3.
                _state = new ToolState
                {
                    Tool = tool,
                    Prompt = tool.Hint ?? "",
                    Refs = new List<Asset>(),
                    RefPickerOpen = false,
                    Busy = false,
                    Error = "",
                    FfInput = "",
                    FfOutput = "",
                    TrimStart = "00:00:00",
                    TrimEnd = "00:00:10",
                    AudioFmt = "mp3"
                };
                // Video tools go to the ffmpeg dialog; every other kind (image and text) goes to
                // ShowToolDialog.
                if (tool.Kind == "video")
                {
                    // 视频类工具默认预填资产库最近一个视频，重复处理更方便。
                    var videos = _ctx.Library.MyAssets("video", "", false, "", null);
                    // If the library has no video, FfInput stays empty and the dialog shows the
                    // placeholder text until the user picks a file.
                    if (videos.Count > 0)
                        _state.FfInput = videos[0].FilePath;
                    // DefaultOutput reads _state.Tool.FfmpegMode and _state.AudioFmt, so it can
                    // only run after _state has been assigned above.
                    _state.FfOutput = DefaultOutput();
                    ShowFfmpegDialog();
                }
                else
                {
                    ShowToolDialog();
                }
            }

            /// <summary>
            /// Header band shared by the model dialog and the ffmpeg dialog. The kind tag uses the
            /// warning style for video tools and the blue style for the rest.
            /// </summary>
            private FrameworkElement ToolIntro(ToolDef tool)
            {
                var band = new Border();
                band.Background = Ui.Brush("#F7F7F4");
                band.CornerRadius = new CornerRadius(12);
                band.Padding = new Thickness(13, 11, 13, 11);
                band.Margin = new Thickness(0, 0, 0, 10);
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var iconWrap = new Border();
                iconWrap.Width = 36;
                iconWrap.Height = 36;
                iconWrap.CornerRadius = new CornerRadius(10);
                iconWrap.Background = Brushes.White;
                iconWrap.VerticalAlignment = VerticalAlignment.Center;
                var glyph = Ui.Ico(Catalog.GlyphOf(tool.Category), 15, Ui.Brush("#5F8070"));
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
                glyph.VerticalAlignment = VerticalAlignment.Center;
                iconWrap.Child = glyph;
                grid.Children.Add(iconWrap);
                var texts = new StackPanel();
                texts.Margin = new Thickness(11, 0, 0, 0);
                Grid.SetColumn(texts, 1);
                var title = Ui.Text(tool.Name, "Text.H2");
                title.FontSize = 14.5;
                texts.Children.Add(title);
                var desc = Ui.Text(tool.Desc, "Text.Caption");
                desc.TextWrapping = TextWrapping.Wrap;
                desc.Margin = new Thickness(0, 4, 0, 0);
                texts.Children.Add(desc);
                var row = new WrapPanel();
                row.Margin = new Thickness(0, 7, 0, 0);
                var categoryTag = Ui.Tag(tool.Category, "Tag.Gray");
                categoryTag.Margin = new Thickness(0, 0, 6, 0);
                row.Children.Add(categoryTag);
                row.Children.Add(Ui.Tag(Catalog.KindText(tool.Kind), tool.Kind == "video" ? "Tag.Warn" : "Tag.Blue"));
                var localTag = Ui.Tag("本地执行 · 不扣积分", "Tag.Green");
                localTag.Margin = new Thickness(6, 0, 0, 0);
                row.Children.Add(localTag);
                texts.Children.Add(row);
                grid.Children.Add(texts);
                band.Child = grid;
                return band;
            }

            /// <summary>
            /// Field heading with the spacing used throughout both tool dialogs.
            /// </summary>
            private static TextBlock Label(string text)
            {
                var t = Ui.Text(text, "Text.Label");
                t.Margin = new Thickness(0, 12, 0, 6);
                return t;
            }

            /// <summary>
            /// Rebuilds the whole dialog from _state on every call. Picker toggles, removals,
            /// picks, uploads and run start or failure all change _state first and then call this
            /// method, so the dialog only shows what _state holds. It returns quietly if no tool
            /// has been opened.
            /// </summary>
            private void ShowToolDialog()
            {
                if (_state == null)
                    return;
                var tool = _state.Tool;
                var panel = new StackPanel();

                panel.Children.Add(ToolIntro(tool));

                panel.Children.Add(Label("描述 / 指令"));
                var prompt = new TextBox();
                prompt.Style = (Style)Application.Current.FindResource("InputArea");
                prompt.Height = 88;
                prompt.Text = _state.Prompt ?? "";
                prompt.TextWrapping = TextWrapping.Wrap;
                prompt.AcceptsReturn = true;
                // Writes the text back on every change, so a rebuild triggered by a reference
                // action keeps the user's edits.
                prompt.TextChanged += delegate
                {
                    _state.Prompt = prompt.Text;
                };
                panel.Children.Add(prompt);
                // Text tools get advice about being specific. Image tools get a note that demo
                // images are produced when no image API is configured.
                var hintText = Ui.Text(tool.Kind == "text"
                        ? "示例文字可直接修改；描述越具体，生成/反推结果越准确。"
                        : "示例描述可直接修改；未配置图片 API 时自动生成演示图片，并保存到资产库。",
                    "Text.Caption");
                hintText.Margin = new Thickness(0, 6, 0, 0);
                panel.Children.Add(hintText);

                // 参考图片/视频（图片类工具和反推类工具）
                if (!string.IsNullOrEmpty(tool.RefKind))
                    panel.Children.Add(BuildRefSection());

                // The status band is left out while the library picker is open, which keeps the
                // dialog shorter.
                if (!_state.RefPickerOpen)
                    panel.Children.Add(BuildStatus(tool));

                panel.Children.Add(BuildToolButtons(tool));

                _ctx.ShowDialog(tool.Name, panel, 760, 580);
            }

            // ============================ 工具弹窗：参考文件 ============================

            private FrameworkElement BuildRefSection()
            {
                // Builds the reference area: a header with picker and upload buttons, the selected
                // thumbnails with remove badges, and, when RefPickerOpen is set, a picker with up
                // to ten library assets of the matching kind.
                var tool = _state.Tool;
                var wrap = new StackPanel();
                wrap.Margin = new Thickness(0, 4, 0, 0);

                var head = new Grid();
                var title = Ui.Text(tool.RefKind == "video"
                        ? "参考视频（可选，最多 " + tool.MaxRefs + " 个）"
                        : "参考图片（可选，最多 " + tool.MaxRefs + " 张）",
                    "Text.Label");
                title.Margin = new Thickness(0, 0, 0, 0);
                title.VerticalAlignment = VerticalAlignment.Center;
                head.Children.Add(title);

                var actions = new StackPanel();
                actions.Orientation = Orientation.Horizontal;
                actions.HorizontalAlignment = HorizontalAlignment.Right;
                // Toggles the picker and rebuilds. The button label reflects the state the picker
                // will leave.
                var pickBtn = Ui.Button(_state.RefPickerOpen ? "收起资产库" : "从资产库选择", "Btn.Small", delegate
                {
                    _state.RefPickerOpen = !_state.RefPickerOpen;
                    ShowToolDialog();
                });
                pickBtn.Margin = new Thickness(0, 0, 8, 0);
                actions.Children.Add(pickBtn);
                var uploadBtn = Ui.Button(tool.RefKind == "video" ? "上传视频" : "上传图片", "Btn.Small", delegate
                {
                    UploadRef(tool);
                });
                actions.Children.Add(uploadBtn);
                head.Children.Add(actions);
                wrap.Children.Add(head);

                var selected = new WrapPanel();
                selected.Margin = new Thickness(0, 8, 0, 4);
                // With nothing selected, a hint explains that the tool can run on the description
                // alone. Note that StartTool still requires a reference for the reverse-image and
                // first/last-frame tools.
                if (_state.Refs.Count == 0)
                {
                    var tip = Ui.Text(tool.RefKind == "video" ? "暂未选择参考视频，可直接用补充描述运行。" : "暂未选择参考图片，可直接用描述生成。", "Text.Caption");
                    tip.Margin = new Thickness(2, 2, 0, 2);
                    selected.Children.Add(tip);
                }
                for (int i = 0; i < _state.Refs.Count; i++)
                {
                    var a = _state.Refs[i];
                    var wrapRef = new Grid();
                    wrapRef.Width = 72;
                    wrapRef.Height = 72;
                    wrapRef.Margin = new Thickness(0, 0, 10, 6);

                    var thumb = new Border();
                    thumb.Width = 72;
                    thumb.Height = 72;
                    thumb.CornerRadius = new CornerRadius(10);
                    thumb.Background = Ui.Brush("#EDEFEA");
                    thumb.ClipToBounds = true;
                    // Thumbnails are loaded from StoragePath. A null result falls back to an image
                    // or video icon chosen by the tool's RefKind.
                    var thumbImg = Ui.Thumb(a.StoragePath, 160);
                    if (thumbImg != null)
                    {
                        var img = new Image();
                        img.Source = thumbImg;
                        // 等比例填满圆角缩略图框，超出部分被裁剪而不变形。
                        img.Stretch = Stretch.UniformToFill;
                        thumb.Child = img;
                    }
                    else
                    {
                        var ph = Ui.Ico(tool.RefKind == "video" ? Glyph.Video : Glyph.Image, 22, Ui.Brush("#A8AEA4"));
                        ph.HorizontalAlignment = HorizontalAlignment.Center;
                        ph.VerticalAlignment = VerticalAlignment.Center;
                        thumb.Child = ph;
                    }
                    wrapRef.Children.Add(thumb);

                    // 右上角移除按钮
                    var remove = new Border();
                    remove.Width = 20;
                    remove.Height = 20;
                    remove.CornerRadius = new CornerRadius(10);
                    remove.Background = Ui.Brush("#B3151713");
                    remove.HorizontalAlignment = HorizontalAlignment.Right;
                    remove.VerticalAlignment = VerticalAlignment.Top;
                    // The negative top and right margins push the remove badge 7 units past the
                    // tile's top-right corner, so it overlaps the edge instead of covering the
                    // picture.
                    remove.Margin = new Thickness(0, -7, -7, 0);
                    remove.Cursor = Cursors.Hand;
                    var rmText = new TextBlock();
                    rmText.Text = "×";
                    rmText.Foreground = Brushes.White;
                    rmText.FontSize = 12;
                    rmText.HorizontalAlignment = HorizontalAlignment.Center;
                    rmText.VerticalAlignment = VerticalAlignment.Center;
                    remove.Child = rmText;
                    var captured = a;
                    remove.MouseLeftButtonUp += delegate
                    {
                        // Removes the captured asset object itself and rebuilds, so the remaining
                        // references keep their order.
                        _state.Refs.Remove(captured);
                        ShowToolDialog();
                    };
                    wrapRef.Children.Add(remove);

                    wrapRef.ToolTip = a.Name;
                    selected.Children.Add(wrapRef);
                }
                wrap.Children.Add(selected);

                // 资产库选择面板（展开时）
                if (_state.RefPickerOpen)
                {
                    var panel = new Border();
                    panel.Background = Ui.Brush("#FBFAF7");
                    panel.BorderBrush = Ui.Brush("#E9E9E4");
                    panel.BorderThickness = new Thickness(1);
                    panel.CornerRadius = new CornerRadius(10);
                    panel.Padding = new Thickness(10, 8, 10, 8);
                    panel.Margin = new Thickness(0, 4, 0, 0);

                    // The library query uses "video" only for video references; any other RefKind
                    // asks for images.
                    var list = _ctx.Library.MyAssets(tool.RefKind == "video" ? "video" : "image", "", false, "", null);
                    if (list.Count == 0)
                    {
                        panel.Child = Ui.Text("资产库暂无可用文件，点击上方「上传」导入后即可复用。", "Text.Caption");
                    }
                    else
                    {
                        var rowHost = new WrapPanel();
                        // Shows at most ten assets; for example, a library with 25 images shows
                        // the first ten entries returned.
                        int take = list.Count > 10 ? 10 : list.Count;
                        for (int i = 0; i < take; i++)
                        {
                            var a = list[i];
                            // Selection is compared by Id, so an asset counts as selected even
                            // when the library returns a different object for it than the one held
                            // in Refs.
                            bool sel = _state.Refs.Find(x => x.Id == a.Id) != null;
                            var item = new Border();
                            item.Width = 56;
                            item.Height = 56;
                            item.CornerRadius = new CornerRadius(8);
                            item.Margin = new Thickness(0, 0, 8, 8);
                            item.BorderThickness = new Thickness(sel ? 2 : 1);
                            item.BorderBrush = sel ? Ui.Brush("#7E9C8E") : Ui.Brush("#E9E9E4");
                            item.Background = Brushes.White;
                            item.Cursor = Cursors.Hand;
                            item.ClipToBounds = true;
                            var img = Ui.Thumb(a.StoragePath, 140);
                            if (img != null)
                            {
                                var im = new Image();
                                im.Source = img;
                                im.Stretch = Stretch.UniformToFill;
                                item.Child = im;
                            }
                            var captured = a;
                            // Clicking a selected asset removes it. When the list is already full,
                            // the click only shows a toast; otherwise the asset is added. Once the
                            // count reaches MaxRefs the picker closes. With MaxRefs 1 a single
                            // pick closes it at once, and it also closes after a refused pick on a
                            // full list.
                            item.MouseLeftButtonUp += delegate
                            {
                                var exist = _state.Refs.Find(x => x.Id == captured.Id);
                                if (exist != null)
                                    _state.Refs.Remove(exist);
                                else if (_state.Refs.Count >= _state.Tool.MaxRefs)
                                    Toast("最多选择 " + _state.Tool.MaxRefs + " 个参考文件");
                                else
                                    _state.Refs.Add(captured);
                                if (_state.Refs.Count >= _state.Tool.MaxRefs)
                                    _state.RefPickerOpen = false;
                                ShowToolDialog();
                            };
                            rowHost.Children.Add(item);
                        }
                        panel.Child = rowHost;
                    }
                    wrap.Children.Add(panel);
                }

                return wrap;
            }

            /// <summary>
            /// Imports the chosen file into the library as an image or a video, following RefKind.
            /// A null import result ends with a toast. When the list is already full, the oldest
            /// reference at index 0 is dropped, so a successful upload is always added; with
            /// MaxRefs 1 it replaces the current reference.
            /// </summary>
            private void UploadRef(ToolDef tool)
            {
                var dlg = new OpenFileDialog();
                dlg.Title = tool.RefKind == "video" ? "选择参考视频" : "选择参考图片";
                if (tool.RefKind == "video")
                    dlg.Filter = "视频文件|*.mp4;*.mov;*.m4v;*.avi;*.mkv;*.webm;*.flv;*.wmv;*.gif|所有文件|*.*";
                else
                    dlg.Filter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif|所有文件|*.*";
                bool? ok = dlg.ShowDialog();
                if (!ok.HasValue || !ok.Value)
                    return;
                var asset = _ctx.Library.ImportAsset(dlg.FileName, tool.RefKind == "video" ? "video" : "image");
                if (asset == null)
                {
                    Toast("导入失败，请确认已登录且文件可读");
                    return;
                }
                if (_state.Refs.Count >= tool.MaxRefs)
                    _state.Refs.RemoveAt(0);
                _state.Refs.Add(asset);
                ShowToolDialog();
                Toast("已添加参考文件");
            }

            // ============================ 工具弹窗：状态与操作区 ============================

            private FrameworkElement BuildStatus(ToolDef tool)
            {
                // Priority order: while Busy, only a loading block is shown; otherwise a non-empty
                // Error shows the failure box; otherwise a readiness band is shown.
                var wrap = new StackPanel();
                wrap.Margin = new Thickness(0, 10, 0, 0);
                if (_state.Busy)
                {
                    wrap.Children.Add(Components.LoadingBlock("正在" + (tool.Kind == "text" ? "调用文本模型生成" : "生成图片") + "，请稍候…"));
                    return wrap;
                }
                if (!string.IsNullOrEmpty(_state.Error))
                {
                    var err = new Border();
                    err.Background = Ui.Brush("#FEECEC");
                    err.CornerRadius = new CornerRadius(10);
                    err.Padding = new Thickness(12, 10, 12, 10);
                    err.Margin = new Thickness(0, 0, 0, 4);
                    var stack = new StackPanel();
                    var t = Ui.Text("处理失败", "Text.Body");
                    t.FontWeight = FontWeights.SemiBold;
                    t.Foreground = Ui.Brush("#E5484D");
                    stack.Children.Add(t);
                    var detail = Ui.Text(_state.Error, "Text.Caption");
                    detail.TextWrapping = TextWrapping.Wrap;
                    detail.Margin = new Thickness(0, 4, 0, 0);
                    detail.Foreground = Ui.Brush("#A33B3F");
                    stack.Children.Add(detail);
                    err.Child = stack;
                    wrap.Children.Add(err);
                    return wrap;
                }

                // Readiness comes from TextReady for text tools and from ImageReady for every
                // other kind. It only changes the tag and the explanatory note, not whether the
                // run is allowed.
                bool ready = tool.Kind == "text" ? _ctx.ApiGateway.TextReady : _ctx.ApiGateway.ImageReady;
                var band = new Border();
                band.Background = Ui.Brush("#F7F7F4");
                band.CornerRadius = new CornerRadius(10);
                band.Padding = new Thickness(11, 8, 11, 8);
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var status = Ui.Tag(ready ? "已接入真实模型" : "演示模式", ready ? "Tag.Green" : "Tag.Warn");
                status.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(status);
                var note = Ui.Text(tool.Kind == "text"
                        ? "文案与反推由文本模型执行" + (ready ? "，将消耗所配置接口的额度。" : "；当前未配置文本 API，返回内置演示结果。")
                        : "图片处理由图片模型执行" + (ready ? "，结果会自动保存到资产库。" : "；当前未配置图片 API，生成演示图片并保存到资产库。"),
                    "Text.Caption");
                note.TextWrapping = TextWrapping.Wrap;
                note.Margin = new Thickness(9, 0, 0, 0);
                note.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(note, 1);
                grid.Children.Add(note);
                band.Child = grid;
                wrap.Children.Add(band);
                return wrap;
            }

            private FrameworkElement BuildToolButtons(ToolDef tool)
            {
                // While busy, the run button is left out so a second start cannot be clicked.
                // Cancel only closes the dialog.
                var wrap = new WrapPanel();
                wrap.Margin = new Thickness(0, 12, 0, 0);

                if (!_state.Busy)
                {
                    var run = Ui.Button(tool.Kind == "text" ? "开始生成" : "开始处理", "Btn.Primary", delegate { StartTool(); });
                    run.MinWidth = 120;
                    run.Margin = new Thickness(0, 0, 10, 8);
                    wrap.Children.Add(run);
                }
                // 执行中也能关闭弹窗稍后回来看；任务继续在后台跑完并落盘。
                var cancel = Ui.Button(_state.Busy ? "关闭弹窗" : "取消", "Btn.Secondary", delegate
                {
                    _ctx.CloseDialog();
                });
                cancel.Margin = new Thickness(0, 0, 10, 8);
                wrap.Children.Add(cancel);
                // The save-location hint appears only for image tools while idle, since text
                // results are not stored as assets.
                if (!_state.Busy && tool.Kind == "image")
                {
                    var hint = Ui.Text("结果自动保存到「资产库」", "Text.Caption");
                    hint.VerticalAlignment = VerticalAlignment.Center;
                    hint.Margin = new Thickness(4, 0, 0, 8);
                    wrap.Children.Add(hint);
                }
                return wrap;
            }

            // 执行分发：文本 / 图片各走各的服务，结果以弹窗展示。
            private async void StartTool()
            {
                // The state is copied into a local so that after each await it still refers to
                // this run, even if the user has opened another tool meanwhile. Comparing it with
                // _state later decides between redrawing the dialog and showing a toast. The Busy
                // check drops repeated starts.
                var state = _state;
                if (state == null || state.Busy)
                    return;
                var tool = state.Tool;
                // Both text and image runs require a non-empty prompt after trimming; a missing
                // prompt only produces a toast and leaves the state untouched.
                string prompt = state.Prompt == null ? "" : state.Prompt.Trim();
                if (prompt.Length == 0)
                {
                    Toast("请先填写描述或指令");
                    return;
                }

                if (tool.Kind == "text")
                {
                    // Only these two reverse tools require a reference. Video reverse prompting
                    // and diagnosis can run without one.
                    if (tool.Key == "reverse-image" || tool.Key == "reverse-first-last")
                    {
                        if (state.Refs.Count == 0)
                        {
                            Toast("请先上传或从资产库选择一张参考图片");
                            return;
                        }
                    }
                    // Only the reverse-image tool checks that its first reference still exists on
                    // disk before starting; the image route below simply skips references whose
                    // files are gone.
                    if (tool.Key == "reverse-image" && state.Refs.Count > 0 && !File.Exists(state.Refs[0].FilePath))
                    {
                        Toast("参考图片文件不存在，请重新选择");
                        return;
                    }
                    // Busy is set and the dialog redrawn before the first await, so the loading
                    // block is visible for the whole call.
                    state.Busy = true;
                    state.Error = "";
                    ShowToolDialog();
                    string tempFrame = null;
                    try
                    {
                        string referencePath = null;
                        string usePrompt = prompt;
                        // Only the first selected reference is passed as the image path, including
                        // for tools that allow more than one.
                        if (tool.RefKind == "image" && state.Refs.Count > 0)
                            referencePath = state.Refs[0].FilePath;
                        // For a video reference, a frame is extracted if ffmpeg is configured, and
                        // the prompt gets a note that the frame is attached. If ffmpeg is unset or
                        // extraction fails, the prompt names the video file instead. For example,
                        // with no ffmpeg path, FfmpegPath returns an empty string, extraction is
                        // skipped, and the file-name note is appended.
                        if (tool.RefKind == "video" && state.Refs.Count > 0)
                        {
                            var ffmpeg = FfmpegPath();
                            string videoPath = state.Refs[0].FilePath;
                            if (ffmpeg.Length > 0 && File.Exists(ffmpeg))
                            {
                                // Extraction runs on a worker thread because RunProcess blocks,
                                // and each of its two ffmpeg attempts may wait up to ten minutes.
                                tempFrame = await Task.Run(() => TryExtractFrame(ffmpeg, videoPath));
                                if (!string.IsNullOrEmpty(tempFrame))
                                {
                                    referencePath = tempFrame;
                                    usePrompt = prompt + "\n（已附参考视频的首帧画面，请结合画面反推。）";
                                }
                            }
                            if (string.IsNullOrEmpty(referencePath))
                                usePrompt = prompt + "\n（参考视频文件：" + Path.GetFileName(videoPath) + "，请结合补充描述反推。）";
                        }
                        else if (!string.IsNullOrEmpty(referencePath))
                        {
                            usePrompt = prompt + "\n（已附参考图片，请结合图片内容反推。）";
                        }
                        // Sends the tool's system prompt, the augmented user prompt and the
                        // optional image path; the fourth argument is passed as null.
                        string text = await _ctx.ApiGateway.ChatAsync(tool.System, usePrompt, referencePath, null);
                        // Busy is cleared before the result dialog opens, so the "generate again"
                        // button reopens an idle input dialog.
                        state.Busy = false;
                        ShowTextResult(tool, text);
                    }
                    catch (Exception ex)
                    {
                        state.Busy = false;
                        state.Error = ex.Message;
                        // Once another tool has been opened, its dialog shows its own state, so the
                        // error is toasted instead.
                        if (state == _state) ShowToolDialog(); else Toast(ex.Message);
                    }
                    finally
                    {
                        if (!string.IsNullOrEmpty(tempFrame))
                        {
                            try { File.Delete(tempFrame); } catch (Exception) { }
                        }
                    }
                    // Ends the text route. Video tools never reach StartTool, so everything below
                    // handles image tools.
                    return;
                }

                // Without a default image model the run stops with a toast before Busy is set, so
                // the dialog does not change.
                var model = _ctx.Library.DefaultModel("image");
                if (model == null)
                {
                    Toast("暂无可用的图片模型，请稍后再试");
                    return;
                }
                state.Busy = true;
                state.Error = "";
                ShowToolDialog();
                try
                {
                    string useImagePrompt = prompt.Length > 0 ? prompt : tool.Hint;
                    var references = new List<string>();
                    // Only references that are non-null and whose file still exists are sent; for
                    // example, three references with one deleted file produce two paths.
                    for (int i = 0; i < state.Refs.Count; i++)
                    {
                        if (state.Refs[i] != null && File.Exists(state.Refs[i].FilePath))
                            references.Add(state.Refs[i].FilePath);
                    }
                    // Starts as true when the image API is not ready, and becomes true as well if
                    // the real call throws and the demo fallback takes over.
                    bool demo = !_ctx.ApiGateway.ImageReady;
                    List<ImageGenResult> results = null;
                    try
                    {
                        // Requests one image at the "1K" size with the collected reference paths.
                        results = await _ctx.ApiGateway.GenerateImagesAsync(model, useImagePrompt, "1K", 1, references);
                    }
                    catch (Exception)
                    {
                        // With the fallback disabled, the exception goes to the outer catch and
                        // appears in the dialog. With it enabled, local placeholder images replace
                        // the API results.
                        if (!_ctx.Data.Settings.Api.DemoFallback) throw;
                        results = DemoResults(useImagePrompt, model.Name, 1);
                        demo = true;
                    }
                    // Saving may also switch individual items to demo images, and each saved asset
                    // records its own demo flag.
                    var assets = await SaveImageResults(results, tool, useImagePrompt, demo, model.Name);
                    // Zero saved assets is turned into an exception, so the failure is shown
                    // through the same error path as an API failure.
                    if (assets.Count == 0)
                        throw new Exception("没有生成有效图片，请稍后重试");
                    state.Busy = false;
                    ShowImageResult(tool, assets);
                }
                catch (Exception ex)
                {
                    state.Busy = false;
                    state.Error = ex.Message;
                    // Once another tool has been opened, its dialog shows its own state, so the
                    // error is toasted instead.
                    if (state == _state) ShowToolDialog(); else Toast(ex.Message);
                }
            }

            // ============================ 本地演示图片 ============================

            private List<ImageGenResult> DemoResults(string prompt, string modelName, int count)
            {
                // Draws count placeholder PNGs in a temporary folder under the assets directory.
                // Any exception stops the loop and returns whatever was drawn so far, which may be
                // an empty list; SaveImageResults then saves nothing and StartTool reports that no
                // image was produced.
                var results = new List<ImageGenResult>();
                try
                {
                    string dir = Path.Combine(Store.AssetsDir, "_tmp");
                    Directory.CreateDirectory(dir);
                    string[] palettes = new[] { "#D9A28C|#F7EDE7", "#9DB8A5|#EEF2EA", "#C98A4B|#F7E6C8", "#7E93B8|#E8EEF8" };
                    // The prompt is cut to 14 characters for the picture's subtitle; an empty
                    // prompt becomes the untitled placeholder from Clip.
                    string subTitle = Clip(prompt, 14);
                    string tag = "工具演示 · " + (string.IsNullOrEmpty(modelName) ? "生图模型" : modelName);
                    for (int i = 0; i < count; i++)
                    {
                        string path = Path.Combine(dir, "tool_" + Guid.NewGuid().ToString("N") + ".png");
                        // The palette index is the absolute prompt hash plus the image index,
                        // modulo the four palettes. For example, a hash of 10 with i = 0 picks
                        // index 2, and i = 1 picks index 3. Within one process the same prompt
                        // keeps the same starting palette.
                        int paletteIndex = (i + Math.Abs(prompt == null ? 0 : prompt.GetHashCode())) % palettes.Length;
                        string[] colors = palettes[paletteIndex].Split('|');
                        DemoImage.Draw(path, subTitle, tag, 768, colors[0], colors[1], i);
                        results.Add(new ImageGenResult { LocalPath = path });
                    }
                }
                catch (Exception) { }
                return results;
            }

            // 把生成结果复制进用户素材目录并写入资产库。
            private async Task<List<Asset>> SaveImageResults(List<ImageGenResult> results, ToolDef tool, string prompt, bool demo, string modelName)
            {
                // Empty or null results return an empty list before the login check, so there is
                // nothing to save and no error from this method.
                var saved = new List<Asset>();
                if (results == null || results.Count == 0)
                    return saved;
                // Saving requires a signed-in user, because the target path and the asset record
                // are tied to that user's email. The exception message reaches the dialog through
                // StartTool's catch.
                var me = _ctx.Auth.CurrentUser;
                if (me == null)
                    throw new Exception("请先登录后再使用工具");
                for (int i = 0; i < results.Count; i++)
                {
                    var result = results[i];
                    if (result == null)
                        continue;
                    // Each result gets a new asset id and a target path with a png extension. A
                    // downloaded file may later be renamed to its sniffed extension.
                    string assetId = Store.NewId("A");
                    string targetPath = Store.AssetPath(me.Email, assetId, "png");
                    try
                    {
                        // Sources are tried in this order: a local file (copied, then the
                        // temporary original deleted), base64 bytes written directly, or a remote
                        // URL downloaded. A result with none of these is skipped without creating
                        // an asset.
                        if (!string.IsNullOrEmpty(result.LocalPath) && File.Exists(result.LocalPath))
                        {
                            File.Copy(result.LocalPath, targetPath, true);
                            try { File.Delete(result.LocalPath); } catch (Exception) { }
                        }
                        else if (!string.IsNullOrEmpty(result.Base64))
                        {
                            File.WriteAllBytes(targetPath, Convert.FromBase64String(result.Base64));
                        }
                        else if (!string.IsNullOrEmpty(result.RemoteUrl))
                        {
                            // Downloads to a side file and then renames it to the sniffed
                            // extension. For example, X.png plus ".download" is written first; if
                            // the sniffed type is jpg it becomes X.jpg, and the asset then points
                            // at X.jpg.
                            string temp = targetPath + ".download";
                            await _ctx.ApiGateway.DownloadFileAsync(result.RemoteUrl, temp);
                            string ext = SniffExt(temp);
                            string renamed = Path.ChangeExtension(targetPath, ext);
                            // Any file already at the renamed path is deleted first, because
                            // File.Move throws when the destination exists.
                            if (File.Exists(renamed)) File.Delete(renamed);
                            File.Move(temp, renamed);
                            targetPath = renamed;
                        }
                        else
                            continue;
                    }
                    catch (Exception)
                    {
                        // With the fallback disabled, the first failing item rethrows and ends the
                        // method, and StartTool shows the message. With it enabled, a placeholder
                        // is drawn at the target path and the item is marked as a demo.
                        if (!_ctx.Data.Settings.Api.DemoFallback) throw;
                        TryDrawDemo(targetPath, prompt, modelName, i);
                        demo = true;
                    }
                    // If nothing was written, for example because drawing the placeholder also
                    // failed, no asset is created for this item.
                    if (!File.Exists(targetPath))
                        continue;
                    // The name joins the tool name with the first 12 characters of the prompt. The
                    // cover is the file itself, and SizeText matches the "1K" size requested in
                    // StartTool.
                    var asset = new Asset
                    {
                        Id = assetId,
                        UserEmail = me.Email,
                        Name = tool.Name + " · " + Clip(prompt, 12),
                        Kind = "image",
                        FilePath = targetPath,
                        CoverPath = targetPath,
                        Prompt = prompt,
                        ModelName = "工具合集 · " + tool.Name,
                        TaskId = "",
                        ToolKey = tool.Key,
                        Demo = demo,
                        SizeText = "1K",
                        CreatedAt = DateTime.Now
                    };
                    // File size and pixel size are best-effort. If the image cannot be opened,
                    // Width stays 0, which ShowImageResult treats as unknown and leaves out of the
                    // spec line.
                    try
                    {
                        FileInfo info = new FileInfo(targetPath);
                        asset.FileSize = info.Length;
                    }
                    catch (Exception) { }
                    try
                    {
                        // The using block disposes the image and releases the file handle right
                        // after reading its dimensions.
                        using (var img = System.Drawing.Image.FromFile(targetPath))
                        {
                            asset.Width = img.Width;
                            asset.Height = img.Height;
                        }
                    }
                    catch (Exception) { }
                    // Assets go into the in-memory list as they are made, and the data is saved
                    // once after the loop, only if at least one asset was added.
                    _ctx.Data.Assets.Add(asset);
                    saved.Add(asset);
                }
                if (saved.Count > 0)
                    _ctx.Save();
                return saved;
            }

            /// <summary>
            /// Draws a single placeholder with a fixed palette and ignores every error. The caller
            /// checks File.Exists afterwards to find out whether anything was written.
            /// </summary>
            private void TryDrawDemo(string path, string prompt, string modelName, int variant)
            {
                try
                {
                    string[] colors = new[] { "#9DB8A5", "#EEF2EA" };
                    string tag = "工具演示 · " + (string.IsNullOrEmpty(modelName) ? "生图模型" : modelName);
                    DemoImage.Draw(path, Clip(prompt, 14), tag, 768, colors[0], colors[1], variant);
                }
                catch (Exception) { }
            }

            /// <summary>
            /// Blocks until ffmpeg finishes, so StartTool calls it through Task.Run. It returns the
            /// path of a new PNG frame, which the caller must delete, or null on any failure
            /// including a missing video.
            /// </summary>
            private string TryExtractFrame(string ffmpeg, string videoPath)
            {
                try
                {
                    if (string.IsNullOrEmpty(videoPath) || !File.Exists(videoPath))
                        return null;
                    string tempDir = Path.Combine(Store.AssetsDir, "_tmp");
                    Directory.CreateDirectory(tempDir);
                    string framePath = Path.Combine(tempDir, "frame_" + Guid.NewGuid().ToString("N") + ".png");
                    // -y overwrites the target, -ss placed before -i seeks in the input to the
                    // one-second mark, and -frames:v 1 writes a single video frame.
                    var result = RunProcess(ffmpeg, "-y -ss 1 -i " + Quote(videoPath) + " -frames:v 1 " + Quote(framePath));
                    if (result.ExitCode != 0 || !File.Exists(framePath))
                    {
                        // 第 1 秒取帧失败时（如视频过短），改为截取首帧。
                        var fallback = RunProcess(ffmpeg, "-y -i " + Quote(videoPath) + " -frames:v 1 " + Quote(framePath));
                        if (fallback.ExitCode != 0 || !File.Exists(framePath))
                            return null;
                    }
                    return framePath;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            // ============================ 文案结果弹窗 ============================

            private void ShowTextResult(ToolDef tool, string text)
            {
                // Result dialog for text tools. The status tag reflects TextReady at the moment
                // the result is shown, and an empty reply is replaced by a placeholder line.
                var panel = new StackPanel();

                var band = new WrapPanel();
                var tag1 = Ui.Tag(tool.Name, "Tag.Gray");
                tag1.Margin = new Thickness(0, 0, 8, 8);
                band.Children.Add(tag1);
                var tag2 = Ui.Tag(_ctx.ApiGateway.TextReady ? "真实模型结果" : "演示模式结果", _ctx.ApiGateway.TextReady ? "Tag.Green" : "Tag.Warn");
                tag2.Margin = new Thickness(0, 0, 8, 8);
                band.Children.Add(tag2);
                var tag3 = Ui.Tag("可复制 / 下载 / 存为模板", "Tag.Blue");
                tag3.Margin = new Thickness(0, 0, 8, 8);
                band.Children.Add(tag3);
                panel.Children.Add(band);

                var box = new Border();
                box.Background = Ui.Brush("#F7F7F4");
                box.CornerRadius = new CornerRadius(12);
                box.Padding = new Thickness(14, 12, 14, 12);
                box.Margin = new Thickness(0, 4, 0, 0);
                var scroll = new ScrollViewer();
                scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                scroll.MaxHeight = 320;
                var content = Ui.Text(string.IsNullOrEmpty(text) ? "（模型没有返回内容）" : text, "Text.Body");
                content.TextWrapping = TextWrapping.Wrap;
                content.LineHeight = 22;
                content.Foreground = Ui.Brush("#24271F");
                scroll.Content = content;
                box.Child = scroll;
                panel.Children.Add(box);

                var actions = new WrapPanel();
                actions.Margin = new Thickness(0, 12, 0, 0);
                var copy = Ui.Button("复制结果", "Btn.Primary", delegate { Components.CopyText(_ctx, text); });
                copy.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(copy);
                var save = Ui.Button("保存为模板", "Btn.Secondary", delegate
                {
                    // The template name joins the tool name with a month-day and hour-minute
                    // stamp. A null return from Templates.Save produces the failure toast.
                    var t = _ctx.Templates.Save(null, tool.Name + " · " + DateTime.Now.ToString("MM-dd HH:mm"), text, "image");
                    Toast(t != null ? "已保存到「个人中心 · 我的模板」" : "保存失败，请稍后再试");
                });
                save.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(save);
                var download = Ui.Button("下载 TXT", "Btn.Secondary", delegate { DownloadText(tool, text); });
                download.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(download);
                // Clears Busy on the current state and reopens the input dialog, which still holds
                // the previous prompt and references.
                var again = Ui.Button("再次生成", "Btn.Secondary", delegate
                {
                    _state.Busy = false;
                    ShowToolDialog();
                });
                again.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(again);
                var done = Ui.Button("完成", "Btn.Secondary", delegate { _ctx.CloseDialog(); });
                done.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(done);
                panel.Children.Add(actions);

                _ctx.ShowDialog("生成结果 · " + tool.Name, panel, 760, 560);
            }

            /// <summary>
            /// Writes UTF-8 without a byte order mark. Any exception, including one from the
            /// dialog, becomes a toast carrying its message. The suggested file name joins the tool
            /// name with a seconds-resolution timestamp.
            /// </summary>
            private void DownloadText(ToolDef tool, string text)
            {
                try
                {
                    var dlg = new SaveFileDialog();
                    dlg.Title = "保存生成结果";
                    dlg.FileName = tool.Name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
                    dlg.Filter = "文本文件|*.txt|Markdown|*.md|所有文件|*.*";
                    bool? ok = dlg.ShowDialog();
                    if (!ok.HasValue || !ok.Value)
                        return;
                    File.WriteAllText(dlg.FileName, text == null ? "" : text, new UTF8Encoding(false));
                    Toast("已保存到 " + dlg.FileName);
                }
                catch (Exception ex)
                {
                    Toast("保存失败：" + ex.Message);
                }
            }

            // ============================ 图片结果弹窗 ============================

            private void ShowImageResult(ToolDef tool, List<Asset> assets)
            {
                // Result dialog for image tools: a large cover of the first asset on the left with
                // up to three more thumbnails below it, and the asset's details and actions on the
                // right.
                var panel = new StackPanel();
                var band = new WrapPanel();
                var tag1 = Ui.Tag(tool.Name, "Tag.Gray");
                tag1.Margin = new Thickness(0, 0, 8, 8);
                band.Children.Add(tag1);
                // The demo tag is taken from the first asset only.
                bool isDemo = assets.Count > 0 && assets[0].Demo;
                var tag2 = Ui.Tag(isDemo ? "演示模式结果" : "真实模型结果", isDemo ? "Tag.Warn" : "Tag.Green");
                tag2.Margin = new Thickness(0, 0, 8, 8);
                band.Children.Add(tag2);
                var tag3 = Ui.Tag("已保存到资产库", "Tag.Green");
                tag3.Margin = new Thickness(0, 0, 8, 8);
                band.Children.Add(tag3);
                panel.Children.Add(band);

                var first = assets.Count > 0 ? assets[0] : null;
                var row = new Grid();
                row.Margin = new Thickness(0, 4, 0, 0);
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(352) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var leftPanel = new StackPanel();
                var bigCover = new Border();
                bigCover.Width = 340;
                bigCover.Height = 340;
                bigCover.CornerRadius = new CornerRadius(14);
                bigCover.Background = Ui.Brush("#EDEFEA");
                bigCover.ClipToBounds = true;
                bigCover.Cursor = Cursors.Hand;
                var coverImg = first == null ? null : Ui.Thumb(first.StoragePath, 760);
                if (coverImg != null)
                {
                    var img = new Image();
                    img.Source = coverImg;
                    img.Stretch = Stretch.UniformToFill;
                    bigCover.Child = img;
                }
                else
                {
                    var placeholder = Ui.Ico(Glyph.Image, 40, Ui.Brush("#A8AEA4"));
                    placeholder.HorizontalAlignment = HorizontalAlignment.Center;
                    placeholder.VerticalAlignment = VerticalAlignment.Center;
                    bigCover.Child = placeholder;
                }
                if (first != null)
                {
                    var captured = first;
                    bigCover.MouseLeftButtonUp += delegate
                    {
                        Components.ShowAssetPreview(_ctx, captured, null);
                    };
                }
                leftPanel.Children.Add(bigCover);

                if (assets.Count > 1)
                {
                    var thumbs = new WrapPanel();
                    thumbs.Margin = new Thickness(0, 10, 0, 0);
                    // The total is capped at four and the loop starts at index 1, so at most three
                    // extra thumbnails appear; for example, six assets show indexes 1 to 3.
                    int take = assets.Count > 4 ? 4 : assets.Count;
                    for (int i = 1; i < take; i++)
                    {
                        var a = assets[i];
                        var thumb = new Border();
                        thumb.Width = 76;
                        thumb.Height = 76;
                        thumb.CornerRadius = new CornerRadius(8);
                        thumb.Margin = new Thickness(0, 0, 10, 0);
                        thumb.Background = Ui.Brush("#EDEFEA");
                        thumb.ClipToBounds = true;
                        thumb.Cursor = Cursors.Hand;
                        var img = Ui.Thumb(a.StoragePath, 160);
                        if (img != null)
                        {
                            var im = new Image();
                            im.Source = img;
                            im.Stretch = Stretch.UniformToFill;
                            thumb.Child = im;
                        }
                        var captured = a;
                        thumb.MouseLeftButtonUp += delegate
                        {
                            Components.ShowAssetPreview(_ctx, captured, null);
                        };
                        thumbs.Children.Add(thumb);
                    }
                    leftPanel.Children.Add(thumbs);
                }
                row.Children.Add(leftPanel);

                var rightPanel = new StackPanel();
                rightPanel.Margin = new Thickness(20, 0, 0, 0);
                Grid.SetColumn(rightPanel, 1);
                var bandInfo = new WrapPanel();
                bandInfo.Children.Add(Ui.Tag(tool.Name, "Tag.Gray"));
                var sTag = Ui.Tag(isDemo ? "演示模式结果" : "真实模型结果", isDemo ? "Tag.Warn" : "Tag.Green");
                sTag.Margin = new Thickness(6, 0, 0, 0);
                bandInfo.Children.Add(sTag);
                rightPanel.Children.Add(bandInfo);

                var title = Ui.Text(first == null ? "处理结果" : first.Name, "Text.H2");
                title.FontSize = 17;
                title.TextWrapping = TextWrapping.Wrap;
                title.Margin = new Thickness(0, 12, 0, 4);
                rightPanel.Children.Add(title);
                // Builds "width × height · size · time". When Width is 0 the dimensions are left
                // out, and with no first asset the line is empty.
                var spec = first == null ? "" : ((first.Width > 0 ? (first.Width + " × " + first.Height + "  ·  ") : "") + Ui.Bytes(first.FileSize) + "  ·  " + Fmt.DateTime(first.CreatedAt));
                var subtitle = Ui.Text(spec, "Text.Caption");
                subtitle.Margin = new Thickness(0, 0, 0, 0);
                rightPanel.Children.Add(subtitle);

                var savedBand = new Border();
                savedBand.Background = Ui.Brush("#F7F7F4");
                savedBand.CornerRadius = new CornerRadius(10);
                savedBand.Padding = new Thickness(12, 10, 12, 10);
                savedBand.Margin = new Thickness(0, 14, 0, 0);
                var savedStack = new StackPanel();
                var savedTag = Ui.Tag("已自动保存到资产库", "Tag.Green");
                savedTag.HorizontalAlignment = HorizontalAlignment.Left;
                savedStack.Children.Add(savedTag);
                var savedHint = Ui.Text("点击左侧图片可查看大图、下载或收藏；结果已写入「资产库」，可在资产库中继续管理。", "Text.Caption");
                savedHint.TextWrapping = TextWrapping.Wrap;
                savedHint.Margin = new Thickness(0, 8, 0, 0);
                savedStack.Children.Add(savedHint);
                savedBand.Child = savedStack;
                rightPanel.Children.Add(savedBand);

                var actions = new WrapPanel();
                actions.Margin = new Thickness(0, 12, 0, 0);
                // Download and copy-prompt both act on the first asset only.
                var download = Ui.Button("下载", "Btn.Primary", delegate { Components.DownloadAsset(_ctx, first); });
                download.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(download);
                var copy = Ui.Button("复制提示词", "Btn.Secondary", delegate { Components.CopyText(_ctx, first == null ? "" : first.Prompt); });
                copy.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(copy);
                // Same as the text result's retry: Busy is cleared and the input dialog reopens
                // with the existing state.
                var again = Ui.Button("再生成一张", "Btn.Secondary", delegate
                {
                    _state.Busy = false;
                    ShowToolDialog();
                });
                again.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(again);
                var done = Ui.Button("完成", "Btn.Secondary", delegate { _ctx.CloseDialog(); });
                done.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(done);
                rightPanel.Children.Add(actions);
                row.Children.Add(rightPanel);

                panel.Children.Add(row);
                _ctx.ShowDialog("处理结果 · " + tool.Name, panel, 880, 570);
            }

            // ============================ ffmpeg 工具 ============================

            private string FfmpegPath()
            {
                // Trims whitespace and then surrounding double quotes, so a value pasted as
                // "D:\tools\ffmpeg.exe" with quotes becomes a plain path. Missing settings or any
                // exception give an empty string.
                try
                {
                    var api = _ctx.Data.Settings.Api;
                    if (api == null || string.IsNullOrEmpty(api.FfmpegPath))
                        return "";
                    return api.FfmpegPath.Trim().Trim('"');
                }
                catch (Exception)
                {
                    return "";
                }
            }

            /// <summary>
            /// Fails with a reason when the path is empty or the file does not exist. It does not
            /// check what the file actually is.
            /// </summary>
            private bool FfmpegReady(out string path, out string reason)
            {
                path = FfmpegPath();
                reason = "";
                if (path.Length == 0)
                {
                    reason = "尚未配置 ffmpeg 路径";
                    return false;
                }
                if (!File.Exists(path))
                {
                    reason = "配置的路径不存在：" + path;
                    return false;
                }
                return true;
            }

            private void ShowFfmpegDialog()
            {
                // Rebuilt from _state on every call, and readiness is checked afresh each time.
                // Once a path is saved in settings, reopening or rebuilding the dialog shows the
                // working form instead of the warning.
                if (_state == null)
                    return;
                var tool = _state.Tool;
                var panel = new StackPanel();

                panel.Children.Add(ToolIntro(tool));

                string ffPath;
                string ffReason;
                bool ready = FfmpegReady(out ffPath, out ffReason);

                // ffmpeg 未就绪时提示配置
                if (!ready)
                {
                    var warn = new Border();
                    warn.Background = Ui.Brush("#FEF3E2");
                    warn.CornerRadius = new CornerRadius(12);
                    warn.Padding = new Thickness(14, 12, 14, 12);
                    var warnStack = new StackPanel();
                    var warnTitle = new StackPanel();
                    warnTitle.Orientation = Orientation.Horizontal;
                    var warnIcon = Ui.Ico(Glyph.Warning, 15, Ui.Brush("#D97706"));
                    warnTitle.Children.Add(warnIcon);
                    var warnText = Ui.Text("需要管理员配置 ffmpeg", "Text.H2");
                    warnText.Margin = new Thickness(8, 0, 0, 0);
                    warnTitle.Children.Add(warnText);
                    warnStack.Children.Add(warnTitle);
                    var warnDetail = Ui.Text("视频裁剪与音画分离依赖本机的 ffmpeg.exe。请管理员在「管理后台 → API 接入设置 → 本地工具」中填写 ffmpeg.exe 的完整路径；配置完成并保存后，重新打开本工具即可执行。" + (string.IsNullOrEmpty(ffReason) ? "" : "\n当前状态：" + ffReason), "Text.Body");
                    warnDetail.TextWrapping = TextWrapping.Wrap;
                    warnDetail.Margin = new Thickness(0, 8, 0, 0);
                    warnDetail.Foreground = Ui.Brush("#8A5A12");
                    warnStack.Children.Add(warnDetail);
                    warn.Child = warnStack;
                    panel.Children.Add(warn);

                    var buttonsWarn = new WrapPanel();
                    buttonsWarn.Margin = new Thickness(0, 12, 0, 0);
                    // Only admins get the shortcut. It closes the dialog before navigating, so no
                    // dialog stays over the admin page.
                    if (_ctx.IsAdmin)
                    {
                        var toAdmin = Ui.Button("前往管理后台配置", "Btn.Primary", delegate
                        {
                            _ctx.CloseDialog();
                            _ctx.Navigate("admin");
                        });
                        toAdmin.Margin = new Thickness(0, 0, 10, 8);
                        buttonsWarn.Children.Add(toAdmin);
                    }
                    var okBtn = Ui.Button("知道了", "Btn.Secondary", delegate { _ctx.CloseDialog(); });
                    okBtn.Margin = new Thickness(0, 0, 10, 8);
                    buttonsWarn.Children.Add(okBtn);
                    panel.Children.Add(buttonsWarn);

                    _ctx.ShowDialog(tool.Name, panel, 680, 440);
                    return;
                }

                // 可执行的路径状态
                panel.Children.Add(Label("ffmpeg 路径"));
                var pathBar = new Border();
                pathBar.Background = Ui.Brush("#F7F7F4");
                pathBar.CornerRadius = new CornerRadius(8);
                pathBar.Padding = new Thickness(10, 8, 10, 8);
                var pathGrid = new Grid();
                pathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                pathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var pathText = Ui.Text(ffPath, "Text.Caption");
                pathText.TextTrimming = TextTrimming.CharacterEllipsis;
                pathText.TextWrapping = TextWrapping.NoWrap;
                pathText.VerticalAlignment = VerticalAlignment.Center;
                pathText.ToolTip = ffPath;
                pathGrid.Children.Add(pathText);
                var status = Ui.Tag("已就绪", "Tag.Green");
                Grid.SetColumn(status, 1);
                status.Margin = new Thickness(10, 0, 0, 0);
                pathGrid.Children.Add(status);
                pathBar.Child = pathGrid;
                panel.Children.Add(pathBar);

                // 输入视频
                panel.Children.Add(Label(tool.FfmpegMode == "cut" ? "输入视频" : "输入视频（提取音轨）"));
                // Shows the chosen input path, or placeholder text when it is empty; the button
                // opens a file picker and rebuilds the dialog.
                panel.Children.Add(FileRow(_state.FfInput, "尚未选择视频文件", "选择视频", delegate { PickFfmpegInput(); }));

                if (tool.FfmpegMode == "cut")
                {
                    panel.Children.Add(Label("裁剪起止时间"));
                    var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var start = new TextBox();
                    start.Style = (Style)Application.Current.FindResource("Input");
                    start.Text = _state.TrimStart;
                    start.Margin = new Thickness(0, 0, 8, 0);
                    // The box writes raw text back on each change; it is validated only when
                    // processing starts.
                    start.TextChanged += delegate { _state.TrimStart = start.Text; };
                    grid.Children.Add(start);

                    var toText = Ui.Text("至", "Text.Caption");
                    toText.VerticalAlignment = VerticalAlignment.Center;
                    toText.Margin = new Thickness(0, 0, 8, 0);
                    Grid.SetColumn(toText, 1);
                    grid.Children.Add(toText);

                    var end = new TextBox();
                    end.Style = (Style)Application.Current.FindResource("Input");
                    end.Text = _state.TrimEnd;
                    Grid.SetColumn(end, 2);
                    end.Margin = new Thickness(0, 0, 8, 0);
                    end.TextChanged += delegate { _state.TrimEnd = end.Text; };
                    grid.Children.Add(end);

                    var hint = Ui.Text("格式如 00:00:05 或 5", "Text.Caption");
                    hint.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(hint, 3);
                    grid.Children.Add(hint);

                    panel.Children.Add(grid);
                }
                else
                {
                    panel.Children.Add(Label("音频格式"));
                    var row = new WrapPanel();
                    // AudioFmt sets the extension of the suggested and current output paths. The
                    // encoder is picked from the output extension in StartFfmpeg.
                    FmtToggle(row, "MP3", "mp3", true);
                    FmtToggle(row, "WAV", "wav", false);
                    panel.Children.Add(row);
                }

                // 输出
                panel.Children.Add(Label("输出文件"));
                // Output row; the placeholder text depends on whether the tool writes a video or
                // an audio file.
                panel.Children.Add(FileRow(_state.FfOutput, tool.FfmpegMode == "cut" ? "尚未选择输出视频位置" : "尚未选择输出音频位置", "选择位置", delegate { PickFfmpegOutput(); }));

                panel.Children.Add(BuildFfmpegStatus());
                panel.Children.Add(BuildFfmpegButtons(tool));

                _ctx.ShowDialog(tool.Name, panel, 740, 660);
            }

            private void FmtToggle(WrapPanel host, string label, string value, bool first)
            {
                // The pill is highlighted when its value equals the current AudioFmt.
                bool selected = _state.AudioFmt == value;
                var pill = new Border();
                pill.CornerRadius = new CornerRadius(15);
                pill.Padding = new Thickness(16, 6, 16, 6);
                pill.Margin = new Thickness(0, 0, 8, 8);
                pill.Cursor = Cursors.Hand;
                pill.Background = selected ? Ui.Brush("#1D201C") : Brushes.White;
                pill.BorderBrush = selected ? Ui.Brush("#1D201C") : Ui.Brush("#E9E9E4");
                pill.BorderThickness = new Thickness(1);
                var text = Ui.Text(label, "Text.Body");
                text.FontSize = 12.5;
                text.Foreground = selected ? Brushes.White : Ui.Brush("#5C6159");
                pill.Child = text;
                var captured = value;
                pill.MouseLeftButtonUp += delegate
                {
                    // Reselecting the current format does nothing, while a change swaps the
                    // output path's extension and rebuilds the dialog.
                    if (_state.AudioFmt == captured)
                        return;
                    _state.AudioFmt = captured;
                    // A change of format also changes the extension of an existing output path,
                    // for example clip.mp3 becomes clip.wav. An empty output path stays empty.
                    if (!string.IsNullOrEmpty(_state.FfOutput))
                        _state.FfOutput = Path.ChangeExtension(_state.FfOutput, captured);
                    ShowFfmpegDialog();
                };
                host.Children.Add(pill);
            }

            /// <summary>
            /// Path row with a picker button. An empty path shows emptyText in a muted colour with
            /// an empty tooltip; a null onClick makes the button do nothing.
            /// </summary>
            private FrameworkElement FileRow(string path, string emptyText, string buttonText, Action onClick)
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var pathBar = new Border();
                pathBar.Background = Ui.Brush("#F7F7F4");
                pathBar.CornerRadius = new CornerRadius(8);
                pathBar.Padding = new Thickness(10, 8, 10, 8);
                var txt = Ui.Text(string.IsNullOrEmpty(path) ? emptyText : path, "Text.Caption");
                txt.TextTrimming = TextTrimming.CharacterEllipsis;
                txt.TextWrapping = TextWrapping.NoWrap;
                txt.Foreground = string.IsNullOrEmpty(path) ? Ui.Brush("#969A91") : Ui.Brush("#434840");
                txt.ToolTip = path;
                pathBar.Child = txt;
                grid.Children.Add(pathBar);
                var btn = Ui.Button(buttonText, "Btn.Secondary", delegate { if (onClick != null) onClick(); });
                btn.Margin = new Thickness(10, 0, 0, 0);
                btn.Height = 34;
                Grid.SetColumn(btn, 1);
                grid.Children.Add(btn);
                return grid;
            }

            private FrameworkElement BuildFfmpegStatus()
            {
                // Same priority as BuildStatus: a loading block while busy, then the failure box
                // if Error is set, otherwise a mode-specific note about local processing.
                var wrap = new StackPanel();
                wrap.Margin = new Thickness(0, 10, 0, 0);
                if (_state.Busy)
                {
                    wrap.Children.Add(Components.LoadingBlock("正在调用 ffmpeg 处理，请稍候…（大文件可能需要几分钟）"));
                    return wrap;
                }
                if (!string.IsNullOrEmpty(_state.Error))
                {
                    var err = new Border();
                    err.Background = Ui.Brush("#FEECEC");
                    err.CornerRadius = new CornerRadius(10);
                    err.Padding = new Thickness(12, 10, 12, 10);
                    var stack = new StackPanel();
                    var title = Ui.Text("处理失败", "Text.Body");
                    title.FontWeight = FontWeights.SemiBold;
                    title.Foreground = Ui.Brush("#E5484D");
                    stack.Children.Add(title);
                    var detail = Ui.Text(_state.Error, "Text.Caption");
                    detail.TextWrapping = TextWrapping.Wrap;
                    detail.Margin = new Thickness(0, 4, 0, 0);
                    detail.Foreground = Ui.Brush("#A33B3F");
                    stack.Children.Add(detail);
                    err.Child = stack;
                    wrap.Children.Add(err);
                    return wrap;
                }
                var band = new Border();
                band.Background = Ui.Brush("#F7F7F4");
                band.CornerRadius = new CornerRadius(10);
                band.Padding = new Thickness(11, 8, 11, 8);
                var infoStack = new StackPanel();
                var bandRow = new StackPanel();
                bandRow.Orientation = Orientation.Horizontal;
                var t = Ui.Tag("本地处理", "Tag.Blue");
                bandRow.Children.Add(t);
                var infoText = Ui.Text(_state.Tool.FfmpegMode == "cut"
                    ? "使用 ffmpeg 裁切视频片段，优先流复制（速度快）；失败时自动改用重编码。"
                    : "使用 ffmpeg 分离视频画面与音轨，仅导出音频文件。", "Text.Caption");
                infoText.TextWrapping = TextWrapping.Wrap;
                infoText.Margin = new Thickness(9, 0, 0, 0);
                infoText.VerticalAlignment = VerticalAlignment.Center;
                bandRow.Children.Add(infoText);
                infoStack.Children.Add(bandRow);
                var note = Ui.Text("处理完全在本机执行，文件不会上传到任何服务器。请确保对素材拥有合法使用权。", "Text.Caption");
                note.TextWrapping = TextWrapping.Wrap;
                note.Margin = new Thickness(0, 6, 0, 0);
                infoStack.Children.Add(note);
                band.Child = infoStack;
                wrap.Children.Add(band);
                return wrap;
            }

            private FrameworkElement BuildFfmpegButtons(ToolDef tool)
            {
                var wrap = new WrapPanel();
                wrap.Margin = new Thickness(0, 12, 0, 0);
                // While busy, the start button is left out and cancel becomes a close button;
                // closing does not stop the running process.
                if (!_state.Busy)
                {
                    var runBtn = Ui.Button("开始处理", "Btn.Primary", delegate { StartFfmpeg(); });
                    runBtn.MinWidth = 120;
                    runBtn.Margin = new Thickness(0, 0, 10, 8);
                    wrap.Children.Add(runBtn);
                }
                var cancel = Ui.Button(_state.Busy ? "关闭弹窗" : "取消", "Btn.Secondary", delegate { _ctx.CloseDialog(); });
                cancel.Margin = new Thickness(0, 0, 10, 8);
                wrap.Children.Add(cancel);
                return wrap;
            }

            private void PickFfmpegInput()
            {
                // Sets the input path and fills in a default output only when none is set yet, so
                // a chosen output location survives picking a different input.
                var dlg = new OpenFileDialog();
                dlg.Title = "选择输入视频";
                dlg.Filter = "视频文件|*.mp4;*.mov;*.m4v;*.avi;*.mkv;*.webm;*.flv;*.wmv;*.gif|所有文件|*.*";
                bool? ok = dlg.ShowDialog();
                if (!ok.HasValue || !ok.Value)
                    return;
                _state.FfInput = dlg.FileName;
                // 尚未设置输出时默认放到下载目录。
                if (string.IsNullOrEmpty(_state.FfOutput))
                    _state.FfOutput = DefaultOutput();
                ShowFfmpegDialog();
            }

            private void PickFfmpegOutput()
            {
                // Creates the downloads folder first so it can serve as the dialog's initial
                // directory; a failure is ignored. The suggested name carries a seconds-resolution
                // timestamp and an extension that follows the mode and AudioFmt.
                try { Directory.CreateDirectory(Store.DownloadsDir); } catch (Exception) { }
                var dlg = new SaveFileDialog();
                dlg.Title = _state.Tool.FfmpegMode == "cut" ? "保存裁切后的视频" : "保存分离出的音频";
                dlg.InitialDirectory = Store.DownloadsDir;
                if (_state.Tool.FfmpegMode == "cut")
                {
                    dlg.Filter = "MP4 视频|*.mp4|所有文件|*.*";
                    dlg.FileName = "裁切_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mp4";
                }
                else
                {
                    dlg.Filter = "MP3 音频|*.mp3|WAV 音频|*.wav|所有文件|*.*";
                    dlg.FileName = "音频_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + (_state.AudioFmt == "wav" ? ".wav" : ".mp3");
                }
                bool? ok = dlg.ShowDialog();
                if (!ok.HasValue || !ok.Value)
                    return;
                // Whatever extension the user picks is kept. StartFfmpeg chooses the audio encoder
                // from this path's extension, so a .wav name yields WAV output even while the MP3
                // pill is selected.
                _state.FfOutput = dlg.FileName;
                ShowFfmpegDialog();
            }

            private string DefaultOutput()
            {
                // Builds a timestamped file name in the downloads folder: mp4 for cutting, wav or
                // mp3 for audio. If the folder cannot be created it returns an empty string, and
                // StartFfmpeg then asks for an output location.
                try
                {
                    Directory.CreateDirectory(Store.DownloadsDir);
                    if (_state.Tool.FfmpegMode == "cut")
                        return Path.Combine(Store.DownloadsDir, "裁切_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mp4");
                    return Path.Combine(Store.DownloadsDir, "音频_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + (_state.AudioFmt == "wav" ? ".wav" : ".mp3"));
                }
                catch (Exception)
                {
                    return "";
                }
            }

            // 执行分支：优先尝试流复制（-c copy）快速裁切；若执行失败且未超时，
            // 则自动改用重编码（-c:v libx264 -c:a aac）。
            private async void StartFfmpeg()
            {
                // Captures the state for the same reason as StartTool. Checks run in this order:
                // ffmpeg ready, input file exists, output set, output folder created, then
                // mode-specific arguments. Failures before Busy is set end without starting a
                // process.
                var state = _state;
                if (state == null || state.Busy)
                    return;
                var tool = state.Tool;
                string ffmpeg;
                string ffReason;
                // An unready ffmpeg produces a toast, and the rebuild then shows the configuration
                // warning instead of the form.
                if (!FfmpegReady(out ffmpeg, out ffReason))
                {
                    Toast(ffReason);
                    ShowFfmpegDialog();
                    return;
                }
                string input = state.FfInput == null ? "" : state.FfInput.Trim();
                if (input.Length == 0 || !File.Exists(input))
                {
                    Toast("请先选择存在的输入视频文件");
                    return;
                }
                string output = state.FfOutput == null ? "" : state.FfOutput.Trim();
                if (output.Length == 0)
                {
                    Toast("请选择输出文件位置");
                    return;
                }
                try
                {
                    // For a bare file name, GetDirectoryName returns an empty string and no folder
                    // is created. ffmpeg then writes relative to its own folder, which RunProcess
                    // sets as the working directory.
                    string dir = Path.GetDirectoryName(output);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                }
                catch (Exception ex)
                {
                    state.Error = "无法创建输出目录：" + ex.Message;
                    ShowFfmpegDialog();
                    return;
                }
                string args;
                if (tool.FfmpegMode == "cut")
                {
                    double start;
                    if (!TryParseTime(state.TrimStart, out start))
                    {
                        state.Error = "开始时间格式不正确，请使用 00:00:05 或 5 的形式。";
                        ShowFfmpegDialog();
                        return;
                    }
                    double end;
                    if (!TryParseTime(state.TrimEnd, out end))
                    {
                        state.Error = "结束时间格式不正确，请使用 00:00:10 或 10 的形式。";
                        ShowFfmpegDialog();
                        return;
                    }
                    // Requires a positive duration. For example, a start of "00:00:05" and an end
                    // of "12" parse to 5 and 12, which gives -ss 5.000 and -t 7.000.
                    if (end <= start)
                    {
                        state.Error = "结束时间必须晚于开始时间。";
                        ShowFfmpegDialog();
                        return;
                    }
                    // -ss before -i seeks the input, -t limits the output duration, and -c copy
                    // copies the streams without re-encoding, which is fast but can fail for some
                    // inputs.
                    args = "-y -ss " + FormatTs(start) + " -i " + Quote(input) + " -t " + FormatTs(end - start) + " -c copy " + Quote(output);
                }
                else
                {
                    // The encoder follows the output extension: .wav gets 16-bit little-endian
                    // PCM, and any other extension gets MP3 at quality 2. -vn drops the video
                    // stream.
                    string low = Path.GetExtension(output).ToLowerInvariant();
                    if (low == ".wav")
                        args = "-y -i " + Quote(input) + " -vn -acodec pcm_s16le " + Quote(output);
                    else
                        args = "-y -i " + Quote(input) + " -vn -acodec libmp3lame -q:a 2 " + Quote(output);
                }
                state.Busy = true;
                state.Error = "";
                ShowFfmpegDialog();
                // The stopwatch spans both the copy attempt and a possible re-encode, so the
                // reported time covers the whole run.
                var sw = Stopwatch.StartNew();
                var result = await Task.Run(() => RunProcess(ffmpeg, args));
                bool reEncoded = false;
                // Retries only for cutting, and only when the first attempt failed without timing
                // out. The retry swaps the copy flag for H.264 and AAC encoding, and -y lets it
                // overwrite any partial output from the first attempt.
                if (result.ExitCode != 0 && !result.TimedOut && tool.FfmpegMode == "cut")
                {
                    string retryArgs = args.Replace("-c copy", "-c:v libx264 -preset veryfast -crf 20 -c:a aac -b:a 192k");
                    var retry = await Task.Run(() => RunProcess(ffmpeg, retryArgs));
                    // Either way the retry's result replaces the first one; only a successful
                    // retry marks the output as re-encoded.
                    if (retry.ExitCode == 0)
                    {
                        result = retry;
                        reEncoded = true;
                    }
                    else
                    {
                        result = retry; // 保留最后一次错误
                    }
                }
                sw.Stop();
                // Busy is cleared before the outcome is shown, so the retry button in the result
                // dialog and the redrawn form are both idle.
                state.Busy = false;
                // Success requires exit code 0 and an existing output file, so a zero exit that
                // produced no file is treated as a failure.
                if (result.ExitCode == 0 && File.Exists(output))
                    ShowFfmpegResult(tool, output, sw.ElapsedMilliseconds, reEncoded);
                else
                {
                    // A timeout gets its own message; any other failure shows the exit code plus
                    // the tail of stderr, shortened by Snippet.
                    state.Error = result.TimedOut
                        ? "ffmpeg 处理超时（超过 10 分钟），已终止进程。"
                        : "ffmpeg 处理失败（退出码 " + result.ExitCode + "）：" + Snippet(result.Error);
                    // Once another tool has been opened, its dialog shows its own state, so the
                    // error is toasted instead.
                    if (state == _state) ShowFfmpegDialog(); else Toast(state.Error);
                }
            }

            private void ShowFfmpegResult(ToolDef tool, string output, long elapsedMs, bool reEncoded)
            {
                // Success dialog. The elapsed time is shown in seconds with one decimal in
                // invariant culture, for example 12345 ms becomes "12.3". The retry button reopens
                // the ffmpeg dialog with the same paths and trim values.
                var panel = new StackPanel();

                var okBand = new Border();
                okBand.Background = Ui.Brush("#E9F9EF");
                okBand.CornerRadius = new CornerRadius(12);
                okBand.Padding = new Thickness(14, 12, 14, 12);
                var okStack = new StackPanel();
                var titleRow = new StackPanel();
                titleRow.Orientation = Orientation.Horizontal;
                var okIcon = Ui.Ico(Glyph.Check, 16, Ui.Brush("#16A34A"));
                titleRow.Children.Add(okIcon);
                var okText = Ui.Text("处理完成", "Text.H1");
                okText.FontSize = 16;
                okText.Margin = new Thickness(8, 0, 0, 0);
                okText.Foreground = Ui.Brush("#137A38");
                titleRow.Children.Add(okText);
                okStack.Children.Add(titleRow);
                var okDetail = Ui.Text(tool.Name + " 已完成，输出文件已保存：" + (reEncoded ? "\n（流复制不可用，已自动改用重编码）" : ""), "Text.Caption");
                okDetail.TextWrapping = TextWrapping.Wrap;
                okDetail.Margin = new Thickness(0, 8, 0, 0);
                okStack.Children.Add(okDetail);
                okBand.Child = okStack;
                panel.Children.Add(okBand);

                panel.Children.Add(Label("输出文件"));
                var pathBar = new Border();
                pathBar.Background = Ui.Brush("#F7F7F4");
                pathBar.CornerRadius = new CornerRadius(8);
                pathBar.Padding = new Thickness(10, 8, 10, 8);
                var pathText = Ui.Text(output, "Text.Caption");
                pathText.TextWrapping = TextWrapping.Wrap;
                pathText.Foreground = Ui.Brush("#434840");
                pathText.ToolTip = output;
                pathBar.Child = pathText;
                panel.Children.Add(pathBar);

                var infoRow = new Grid();
                infoRow.Margin = new Thickness(0, 10, 0, 0);
                infoRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                infoRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var sizeText = Ui.Text("文件大小：" + FileSizeText(output), "Text.Caption");
                infoRow.Children.Add(sizeText);
                var elapsedText = Ui.Text("耗时：" + (elapsedMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " 秒", "Text.Caption");
                Grid.SetColumn(elapsedText, 1);
                infoRow.Children.Add(elapsedText);
                panel.Children.Add(infoRow);

                var actions = new WrapPanel();
                actions.Margin = new Thickness(0, 18, 0, 0);
                var openBtn = Ui.Button("打开文件", "Btn.Primary", delegate { OpenFile(output); });
                openBtn.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(openBtn);
                var folderBtn = Ui.Button("打开所在文件夹", "Btn.Secondary", delegate { OpenFolder(Path.GetDirectoryName(output), output); });
                folderBtn.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(folderBtn);
                var againBtn = Ui.Button("再次处理", "Btn.Secondary", delegate { ShowFfmpegDialog(); });
                againBtn.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(againBtn);
                var done = Ui.Button("完成", "Btn.Secondary", delegate { _ctx.CloseDialog(); });
                done.Margin = new Thickness(0, 0, 10, 8);
                actions.Children.Add(done);
                panel.Children.Add(actions);

                _ctx.ShowDialog("处理完成 · " + tool.Name, panel, 700, 480);
            }
        }

        // ============================ 公共帮助 ============================

        private static string Clip(string text, int max)
        {
            // Null or empty input becomes the untitled placeholder. Otherwise the text is trimmed
            // and cut to at most max characters; for example "  abcdef " with max 3 gives "abc".
            // Whitespace alone trims to an empty string rather than the placeholder.
            if (string.IsNullOrEmpty(text))
                return "未命名";
            text = text.Trim();
            if (text.Length <= max)
                return text;
            return text.Substring(0, max);
        }

        /// <summary>
        /// Joins the output onto one line and keeps only its last 260 characters, which is the end
        /// of what the process wrote.
        /// </summary>
        private static string Snippet(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "（无错误输出）";
            text = text.Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length <= 260)
                return text;
            return text.Substring(text.Length - 260);
        }

        /// <summary>
        /// Returns "-" when the file cannot be read, instead of failing the result dialog.
        /// </summary>
        private static string FileSizeText(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                return Ui.Bytes(info.Length);
            }
            catch (Exception)
            {
                return "-";
            }
        }

        // 用引号包裹参数，兼容带空格的 Windows 路径。
        private static string Quote(string value)
        {
            // A null value becomes an empty quoted argument. One existing pair of surrounding
            // quotes is removed first, so an already quoted path such as "a b" comes out with a
            // single pair rather than two.
            if (value == null)
                return "\"\"";
            value = value.Trim();
            if (value.Length >= 2 && value.StartsWith("\"", StringComparison.Ordinal) && value.EndsWith("\"", StringComparison.Ordinal))
                value = value.Substring(1, value.Length - 2);
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Negative values are clamped to zero, and the format uses three decimals in invariant
        /// culture so the decimal mark is always a dot; for example 7.5 becomes "7.500".
        /// </summary>
        private static string FormatTs(double seconds)
        {
            if (seconds < 0)
                seconds = 0;
            return seconds.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A full-width colon is treated as ":". Text without a colon is parsed as plain seconds.
        /// Text with colons must have exactly three parts, so "01:30" is rejected. For example,
        /// "00:01:05.5" gives 65.5. Negative parts are rejected, but minutes over 59 are accepted:
        /// "0:90:0" gives 5400.
        /// </summary>
        private static bool TryParseTime(string text, out double seconds)
        {
            seconds = 0;
            if (string.IsNullOrEmpty(text))
                return false;
            string value = text.Trim().Replace("：", ":");
            if (value.IndexOf(':') < 0)
                return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
            string[] parts = value.Split(':');
            if (parts.Length != 3)
                return false;
            int h;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out h))
                return false;
            int m;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out m))
                return false;
            double s;
            if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out s))
                return false;
            if (h < 0 || m < 0 || s < 0)
                return false;
            seconds = h * 3600.0 + m * 60.0 + s;
            return true;
        }

        /// <summary>
        /// Reads up to 12 leading bytes and compares them with fixed signatures for png, jpg, webp
        /// and gif. An unreadable file or an unmatched header falls back to "png".
        /// </summary>
        private static string SniffExt(string path)
        {
            try
            {
                byte[] head = new byte[12];
                using (var stream = File.OpenRead(path))
                {
                    stream.Read(head, 0, head.Length);
                }
                if (head[0] == 0x89 && head[1] == 0x50) return "png";
                if (head[0] == 0xFF && head[1] == 0xD8) return "jpg";
                if (head[0] == 0x52 && head[1] == 0x49 && head[8] == 0x57 && head[9] == 0x45) return "webp";
                if (head[0] == 0x47 && head[1] == 0x49) return "gif";
            }
            catch (Exception) { }
            return "png";
        }

        /// <summary>
        /// Runs synchronously, so callers wrap it in Task.Run. Only stderr is redirected; it is
        /// read asynchronously into a buffer that can grow while the process runs, so the buffer is
        /// locked on both sides.
        /// </summary>
        private static ProcResult RunProcess(string exe, string args)
        {
            var result = new ProcResult();
            result.ExitCode = -1;
            result.Error = "";
            result.TimedOut = false;
            var buffer = new StringBuilder();
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = exe;
                psi.Arguments = args;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardError = true;
                // 让输出文件相对路径回落到 ffmpeg 所在目录，避免输出文件无处落脚。
                string dir = Path.GetDirectoryName(exe);
                if (!string.IsNullOrEmpty(dir))
                    psi.WorkingDirectory = dir;

                var proc = new Process();
                try
                {
                    proc.StartInfo = psi;
                    proc.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                    {
                        // A null Data value marks the end of the stream and is not appended.
                        if (e.Data == null)
                            return;
                        lock (buffer)
                        {
                            buffer.AppendLine(e.Data);
                        }
                    };
                    proc.Start();
                    proc.BeginErrorReadLine();
                    // Waits up to ten minutes. On timeout the process is killed and given five
                    // seconds to exit, and ExitCode stays at -1.
                    bool done = proc.WaitForExit(600000);
                    if (!done)
                    {
                        result.TimedOut = true;
                        try { proc.Kill(); } catch (Exception) { }
                        try { proc.WaitForExit(5000); } catch (Exception) { }
                    }
                    else
                    {
                        // The parameterless WaitForExit is called as well because, unlike the
                        // timed overload, it waits for asynchronous stderr reading to finish, so
                        // the buffer is complete before it is read.
                        try { proc.WaitForExit(); } catch (Exception) { }
                        result.ExitCode = proc.ExitCode;
                    }
                }
                finally
                {
                    // Disposes the process whether it finished, timed out or threw after starting.
                    proc.Dispose();
                }
            }
            catch (Exception ex)
            {
                // A failure to start, for example a path that cannot be executed, gives -2 and the
                // exception message.
                result.ExitCode = -2;
                result.Error = ex.Message;
            }
            // Any captured stderr text replaces the exception message, because it is read after
            // the catch.
            lock (buffer)
            {
                if (buffer.Length > 0)
                    result.Error = buffer.ToString();
            }
            return result;
        }

        /// <summary>
        /// Opens the file with its associated application through the shell. A missing file or any
        /// launch error is silently ignored.
        /// </summary>
        private static void OpenFile(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return;
                var psi = new ProcessStartInfo();
                psi.FileName = path;
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// With a file given, explorer opens the folder with that file selected via /select;
        /// otherwise it opens the folder itself. Nothing happens if the folder does not exist.
        /// </summary>
        private static void OpenFolder(string folder, string selectFile)
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    return;
                var psi = new ProcessStartInfo();
                psi.FileName = "explorer.exe";
                psi.Arguments = string.IsNullOrEmpty(selectFile) ? "\"" + folder + "\"" : "/select,\"" + selectFile + "\"";
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception) { }
        }
    }
}
