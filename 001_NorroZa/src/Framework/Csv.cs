using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace NorroZa.Framework
{
    /// <summary>CSV 导出：选择保存位置并写出表格。</summary>
    public static class Csv
    {
        /// <summary>
        /// Shows a save dialog for a .csv file. Returns the chosen path, or null when the user
        /// cancels.
        /// </summary>
        public static string PickSave(string title, string defaultFileName)
        {
            var dlg = new SaveFileDialog();
            dlg.Title = title;
            dlg.FileName = defaultFileName;
            dlg.Filter = "CSV 文件 (*.csv)|*.csv|所有文件 (*.*)|*.*";
            dlg.DefaultExt = ".csv";
            dlg.AddExtension = true;
            dlg.OverwritePrompt = true;
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        /// <summary>
        /// Writes the header line and the rows as UTF-8 with a BOM, so Excel reads the Chinese
        /// text. Errors propagate to the caller.
        /// </summary>
        public static void Save(string path, string[] headers, List<string[]> rows)
        {
            var sb = new StringBuilder();
            AppendLine(sb, headers);
            for (int i = 0; i < rows.Count; i++) AppendLine(sb, rows[i]);
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static void AppendLine(StringBuilder sb, string[] cells)
        {
            for (int i = 0; i < cells.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Quote(cells[i]));
            }
            sb.Append("\r\n");
        }

        /// <summary>
        /// A cell with a comma, quote or line break is wrapped in quotes, with inner quotes
        /// doubled. Null becomes an empty cell.
        /// </summary>
        private static string Quote(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            if (v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return v;
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        }
    }
}
