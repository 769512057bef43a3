using System;
using System.IO;
using System.Text;
using NorroZa.Services;

namespace NorroZa.Framework
{
    /// <summary>启动与运行期的错误记录。</summary>
    public static class Boot
    {
        /// <summary>
        /// Appends the time and the full exception text to error.log in the data folder. It is
        /// called from the unhandled-exception handler, so it never throws: a failed write is
        /// dropped.
        /// </summary>
        public static void Log(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Store.DataDir);
                string text = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " +
                    ex + Environment.NewLine + Environment.NewLine;
                File.AppendAllText(Path.Combine(Store.DataDir, "error.log"), text, new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
    }
}
