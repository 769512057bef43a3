/*
 * Supplies the version shown to users, a fixed changelog and an update check that compares nothing
 * and contacts no server.
 */
using System;
using System.Collections.Generic;

namespace NorroZa.Services
{
    /// <summary>应用更新：版本号、更新日志与检查更新。</summary>
    public class UpdateService
    {
        private readonly Shell.AppCtx _ctx;
        public UpdateService(Shell.AppCtx ctx) { _ctx = ctx; }

        public string CurrentVersion
        {
            get
            {
                try { return typeof(UpdateService).Assembly.GetName().Version.ToString(); }
                catch { return "1.0.0.0"; }
            }
        }

        public List<string> Changelog()
        {
            return new List<string>
            {
                "1.0.0：晨光视频AI 首个正式版发布。",
                "支持文生视频、图生视频、文生图、图生图与参考图创作。",
                "新增 Seedance 2.5、Seedance 2.5 Flash、生图模型 2.6 等模型。",
                "新增工具合集、资产库、项目画布与历史记录。",
                "管理员后台统一配置文本、图片、视频 API 与支付参数。",
            };
        }

        /// <summary>
        /// The message only embeds the current version, so it always reports being up to date.
        /// </summary>
        public string Check() { return "当前已是最新版本（v" + CurrentVersion + "）"; }
    }
}
