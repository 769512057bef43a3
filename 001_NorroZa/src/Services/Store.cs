/*
 * Locates the data folder and keeps the whole AppData graph in one JSON file, with a second file
 * holding the previous copy. Load reads the main file, falls back to the backup, and otherwise
 * builds and saves seed data; both read paths go through Normalize without saving. Save serializes
 * under a lock to a temporary file and swaps it in after copying the old file to the backup. The
 * remaining helpers build ids and per-user asset paths, and wrap file checks and deletes so that
 * errors are ignored.
 */
using System;
using System.Web.Script.Serialization;
using System.IO;
using System.Text;
using NorroZa.Models;

namespace NorroZa.Services
{
    public static class Store
    {
        public static string DataDirOverride;
        /// <summary>
        /// The environment variable wins over DataDirOverride, which wins over the default folder
        /// under the roaming application-data path; an empty value at either level counts as unset.
        /// Every path property below is recomputed from this on each read.
        /// </summary>
        public static string DataDir
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("NORROZA_DATA_DIR");
                if (!string.IsNullOrEmpty(env)) return env;
                if (!string.IsNullOrEmpty(DataDirOverride)) return DataDirOverride;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VellaDex");
            }
        }
        public static string DataFile { get { return Path.Combine(DataDir, "data.json"); } }
        public static string BackupFile { get { return Path.Combine(DataDir, "data.bak.json"); } }
        public static string AssetsDir { get { return Path.Combine(DataDir, "assets"); } }
        public static string DownloadsDir { get { return Path.Combine(DataDir, "downloads"); } }
        public static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string DemoVideoPath { get { return Path.Combine(AppDir, "demo.mp4"); } }

        /// <summary>
        /// Failures are ignored here, so a folder that could not be created is only met by the file
        /// operation that follows.
        /// </summary>
        public static void EnsureDirs()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                Directory.CreateDirectory(AssetsDir);
                Directory.CreateDirectory(DownloadsDir);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Each call makes a new serializer with its length cap raised to the maximum, so a large
        /// data file is not rejected for size.
        /// </summary>
        private static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public static AppData Load()
        {
            EnsureDirs();
            try
            {
                if (File.Exists(DataFile))
                {
                    string txt = File.ReadAllText(DataFile, Encoding.UTF8);
                    var d = Json().Deserialize<AppData>(txt);
                    if (d != null)
                    {
                        return Normalize(d, false);
                    }
                }
            }
            catch (Exception)
            {
                // Only a read or parse failure reaches this point. A readable backup is loaded
                // instead; without one, the unreadable file is copied over the backup before seed
                // data replaces it. A file that deserializes to null skips this copy.
                try
                {
                    var b = File.Exists(BackupFile) ? Json().Deserialize<AppData>(File.ReadAllText(BackupFile, Encoding.UTF8)) : null;
                    if (b != null) return Normalize(b, false);
                }
                catch (Exception) { }
                try { if (File.Exists(DataFile)) File.Copy(DataFile, BackupFile, true); } catch (Exception) { }
            }
            // Reached when the file is missing, unreadable with no readable backup, or yields
            // null. Saving the seed overwrites data.json.
            var seed = Seed.Build();
            Save(seed);
            return seed;
        }

        static readonly object SaveLock = new object();
        public static void Save(AppData d)
        {
            lock (SaveLock)
            {
                SaveCore(d);
            }
        }
        /// <summary>
        /// SavedAt is stamped before serializing so the stored file carries it. The text goes to
        /// data.json.tmp first, as UTF-8 with no byte-order mark. The current file is then copied
        /// over the backup and deleted, because File.Move will not replace an existing target. Any
        /// exception ends the save silently, so callers cannot tell whether it happened.
        /// </summary>
        static void SaveCore(AppData d)
        {
            if (d == null) return;
            EnsureDirs();
            try
            {
                d.SavedAt = DateTime.Now;
                string txt = Json().Serialize(d);
                string tmp = DataFile + ".tmp";
                File.WriteAllText(tmp, txt, new UTF8Encoding(false));
                if (File.Exists(DataFile))
                {
                    try { File.Copy(DataFile, BackupFile, true); } catch (Exception) { }
                    try { File.Delete(DataFile); } catch (Exception) { }
                }
                // If this move fails, the previous contents remain in the backup and the new ones
                // in the .tmp file.
                File.Move(tmp, DataFile);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Most null lists become empty. Models, offers and templates are instead replaced by seed
        /// lists when null or empty, so an emptied one of those returns to its seed entries. An
        /// install date left at DateTime.MinValue becomes now. A poll interval or timeout of zero
        /// or less becomes 5 or 120. The admin account is ensured last, and the data is saved only
        /// when save is true.
        /// </summary>
        public static AppData Normalize(AppData d, bool save)
        {
            if (d.Users == null) d.Users = new System.Collections.Generic.List<User>();
            if (d.Settings == null) d.Settings = new SiteSettings();
            if (d.Settings.Api == null) d.Settings.Api = new ApiSettings();
            if (d.Models == null || d.Models.Count == 0) d.Models = Seed.Models();
            if (d.Offers == null || d.Offers.Count == 0) d.Offers = Seed.Offers();
            if (d.Announcements == null) d.Announcements = new System.Collections.Generic.List<Announcement>();
            if (d.Templates == null || d.Templates.Count == 0) d.Templates = Seed.Templates("");
            if (d.Tasks == null) d.Tasks = new System.Collections.Generic.List<GenerationTask>();
            if (d.Assets == null) d.Assets = new System.Collections.Generic.List<Asset>();
            if (d.Projects == null) d.Projects = new System.Collections.Generic.List<Project>();
            if (d.Folders == null) d.Folders = new System.Collections.Generic.List<Folder>();
            if (d.PointsTxs == null) d.PointsTxs = new System.Collections.Generic.List<PointsTx>();
            if (d.Orders == null) d.Orders = new System.Collections.Generic.List<RechargeOrder>();
            if (d.Invites == null) d.Invites = new System.Collections.Generic.List<InviteRecord>();
            if (d.Logs == null) d.Logs = new System.Collections.Generic.List<ApiLog>();
            if (d.InstallDate == DateTime.MinValue) d.InstallDate = DateTime.Now;
            if (d.Settings.Api.PollSeconds <= 0) d.Settings.Api.PollSeconds = 5;
            if (d.Settings.Api.TimeoutSeconds <= 0) d.Settings.Api.TimeoutSeconds = 120;
            Seed.EnsureAdmin(d);
            if (save) Save(d);
            return d;
        }

        /// <summary>
        /// Joins the prefix, a 17-digit local timestamp down to milliseconds, and a number from 100
        /// to 998, since Next excludes its upper bound. Seeding each Random from a fresh Guid's
        /// hash gives ids made in the same millisecond independent suffixes.
        /// </summary>
        public static string NewId(string prefix)
        {
            return prefix + DateTime.Now.ToString("yyyyMMddHHmmssfff") + new Random(Guid.NewGuid().GetHashCode()).Next(100, 999);
        }

        public static string UserKey(string email)
        {
            if (string.IsNullOrEmpty(email)) return "default";
            var sb = new StringBuilder();
            foreach (char c in email)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
                else sb.Append('_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Creates the user's folder on each call. An extension without a leading dot gets one, so
        /// "png" and ".png" both give assetId.png.
        /// </summary>
        public static string AssetPath(string email, string assetId, string ext)
        {
            string dir = Path.Combine(AssetsDir, UserKey(email));
            Directory.CreateDirectory(dir);
            if (!ext.StartsWith(".")) ext = "." + ext;
            return Path.Combine(dir, assetId + ext);
        }

        /// <summary>
        /// A video with a cover image uses the cover. Every other asset, including a video without
        /// a cover, uses its own file, and a null asset gives an empty path.
        /// </summary>
        public static string AssetImagePath(Asset a)
        {
            if (a == null) return "";
            if (a.Kind == "video" && !string.IsNullOrEmpty(a.CoverPath)) return a.CoverPath;
            return a.FilePath;
        }

        public static bool FileExists(string path)
        {
            try { return !string.IsNullOrEmpty(path) && File.Exists(path); } catch (Exception) { return false; }
        }

        public static void DeleteFile(string path)
        {
            try { if (FileExists(path)) File.Delete(path); } catch (Exception) { }
        }

        /// <summary>
        /// Removes the whole data folder, including assets and downloads; the next Load finds no
        /// data file and rebuilds the seed.
        /// </summary>
        public static void ResetDemo()
        {
            try
            {
                if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
            }
            catch (Exception) { }
        }
    }
}
