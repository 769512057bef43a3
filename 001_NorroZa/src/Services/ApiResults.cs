/*
 * Plain property holders for gateway results: a generated image's remote URL, local path and
 * Base64 text; a video status with its URL, error and done flag; and a connection check's outcome,
 * message and elapsed milliseconds.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using NorroZa.Models;

namespace NorroZa.Services
{
    // =====================================================================
    //  API 网关结果 —— 图片生成 / 视频轮询 / 连接测试
    // =====================================================================
    public sealed class ImageGenResult
    {
        public string RemoteUrl { get; set; }
        public string LocalPath { get; set; }
        public string Base64 { get; set; }
    }

    public sealed class VideoPollResult
    {
        public string Status { get; set; }
        public string VideoUrl { get; set; }
        public string Error { get; set; }
        public bool Done { get; set; }
    }

    /// <summary>
    /// RunApiTest prints Ok, ElapsedMs and Message for each connection check and counts the check
    /// as failed when Ok is false.
    /// </summary>
    public sealed class ApiTestResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public long ElapsedMs { get; set; }
    }
}
