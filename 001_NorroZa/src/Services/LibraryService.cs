/*
 * Lists and edits the signed-in user's models, assets, projects and folders, all held in the
 * shared _ctx.Data lists and matched to the user by email. Read methods scan those lists, filter
 * and sort copies, and return an empty list, zero or null when no user is signed in. Each mutating
 * method changes the shared objects in place and then calls _ctx.Save(). The delete methods also
 * clear matching references in tasks, projects and assets before saving, so related records stay
 * but are unlinked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorroZa.Models;
using NorroZa.Shell;

namespace NorroZa.Services
{
    /// <summary>资产 / 项目 / 文件夹 / 模型管理。</summary>
    public class LibraryService
    {
        /// <summary>
        /// The shared context. Every lookup reads its Data lists, and every change ends with its
        /// Save.
        /// </summary>
        private readonly AppCtx _ctx;
        public LibraryService(AppCtx ctx) { _ctx = ctx; }
        /// <summary>
        /// Resolved again on each call. It is null when there is no Auth or no signed-in user, and
        /// the per-user methods check it first.
        /// </summary>
        public User User { get { return _ctx.Auth == null ? null : _ctx.Auth.CurrentUser; } }

        // ---------- 模型 ----------
        public List<ModelDef> Models(string kind)
        {
            List<ModelDef> list = new List<ModelDef>();
            for (int i = 0; i < _ctx.Data.Models.Count; i++)
            {
                ModelDef m = _ctx.Data.Models[i];
                if (!m.Enabled) continue;
                // A null or empty kind skips this filter, so enabled models of every kind are
                // returned.
                if (!string.IsNullOrEmpty(kind) && m.Kind != kind) continue;
                list.Add(m);
            }
            // Sorts by ascending Sort, then by Name with an ordinal compare. For example, (Sort 1,
            // "b"), (Sort 1, "a") and (Sort 0, "z") come out as z, a, b.
            list.Sort(delegate(ModelDef a, ModelDef b)
            {
                int c = a.Sort.CompareTo(b.Sort);
                if (c != 0) return c;
                return string.Compare(a.Name, b.Name, StringComparison.Ordinal);
            });
            return list;
        }

        /// <summary>
        /// Searches all models, including disabled ones, and returns the first whose Id matches. It
        /// returns null if none match.
        /// </summary>
        public ModelDef FindModel(string id)
        {
            for (int i = 0; i < _ctx.Data.Models.Count; i++)
            {
                if (_ctx.Data.Models[i].Id == id) return _ctx.Data.Models[i];
            }
            return null;
        }

        public ModelDef DefaultModel(string kind)
        {
            // Builds on Models, so a disabled model is never chosen even if it is flagged
            // IsDefault.
            List<ModelDef> list = Models(kind);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].IsDefault) return list[i];
            }
            // With no IsDefault flag among the enabled models, falls back to the first in sort
            // order. Returns null when there are none.
            return list.Count > 0 ? list[0] : null;
        }

        // ---------- 资产 ----------
        public List<Asset> MyAssets(string kind, string folderId, bool onlyFavorite, string search, string projectId)
        {
            User u = User;
            if (u == null) return new List<Asset>();
            // The filters combine with AND. A null or empty string turns that filter off, and
            // onlyFavorite false turns off the favorite check.
            List<Asset> list = new List<Asset>();
            for (int i = 0; i < _ctx.Data.Assets.Count; i++)
            {
                Asset a = _ctx.Data.Assets[i];
                if (a.UserEmail != u.Email) continue;
                if (!string.IsNullOrEmpty(kind) && a.Kind != kind) continue;
                if (!string.IsNullOrEmpty(folderId) && a.FolderId != folderId) continue;
                if (!string.IsNullOrEmpty(projectId) && a.ProjectId != projectId) continue;
                if (onlyFavorite && !a.Favorite) continue;
                if (!string.IsNullOrEmpty(search))
                {
                    // The key is trimmed. A search of only spaces becomes "", which IndexOf finds
                    // at 0, so any asset with a non-null Name or Prompt matches.
                    string key = search.Trim();
                    bool hit = (a.Name != null && a.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                        || (a.Prompt != null && a.Prompt.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!hit) continue;
                }
                list.Add(a);
            }
            // Newest first. The comparison is reversed (y against x) to get descending CreatedAt.
            list.Sort(delegate(Asset x, Asset y) { return y.CreatedAt.CompareTo(x.CreatedAt); });
            return list;
        }

        public Asset FindAsset(string id)
        {
            for (int i = 0; i < _ctx.Data.Assets.Count; i++)
            {
                if (_ctx.Data.Assets[i].Id == id) return _ctx.Data.Assets[i];
            }
            return null;
        }

        public void ToggleFavorite(Asset a)
        {
            if (a == null) return;
            a.Favorite = !a.Favorite;
            _ctx.Save();
        }

        public void RenameAsset(Asset a, string name)
        {
            // A null or empty name is ignored. A name of only spaces passes this check and is
            // stored as an empty string after Trim.
            if (a == null || string.IsNullOrEmpty(name)) return;
            a.Name = name.Trim();
            _ctx.Save();
        }

        public void DeleteAsset(Asset a)
        {
            if (a == null) return;
            // Walks backwards so that RemoveAt does not shift entries that are still unvisited.
            // Every entry with this Id is removed, not just the first.
            for (int i = _ctx.Data.Assets.Count - 1; i >= 0; i--)
            {
                if (_ctx.Data.Assets[i].Id == a.Id) _ctx.Data.Assets.RemoveAt(i);
            }
            // 从任务 / 项目中移除引用
            for (int i = 0; i < _ctx.Data.Tasks.Count; i++)
            {
                GenerationTask t = _ctx.Data.Tasks[i];
                if (t.AssetIds != null) t.AssetIds.Remove(a.Id);
            }
            for (int i = 0; i < _ctx.Data.Projects.Count; i++)
            {
                Project p = _ctx.Data.Projects[i];
                if (p.Nodes == null) continue;
                for (int j = p.Nodes.Count - 1; j >= 0; j--)
                {
                    if (p.Nodes[j].AssetId == a.Id) p.Nodes.RemoveAt(j);
                }
                // Clears a project cover that points at this asset's file, matching by path rather
                // than by id.
                if (p.CoverPath == a.FilePath) p.CoverPath = "";
            }
            // Files are deleted only after the in-memory references are removed. Save runs last,
            // once all changes are made.
            Store.DeleteFile(a.FilePath);
            // Imported images use their own file as the cover, so this check stops the same path
            // being deleted twice.
            if (!string.IsNullOrEmpty(a.CoverPath) && a.CoverPath != a.FilePath) Store.DeleteFile(a.CoverPath);
            _ctx.Save();
        }

        public Asset ImportAsset(string sourcePath, string kind)
        {
            User u = User;
            // Returns null, without throwing, when no user is signed in or the source file does
            // not exist.
            if (u == null || !File.Exists(sourcePath)) return null;
            string ext = Path.GetExtension(sourcePath);
            // Used only when the source has no extension: "video" becomes .mp4 and any other kind
            // becomes .png.
            if (string.IsNullOrEmpty(ext)) ext = kind == "video" ? ".mp4" : ".png";
            string dest = Store.AssetPath(u.Email, Store.NewId("A"), ext.TrimStart('.'));
            // Copies into the user's asset location, overwriting any file already at dest.
            File.Copy(sourcePath, dest, true);

            Asset a = new Asset();
            a.Id = Store.NewId("A");
            a.UserEmail = u.Email;
            a.Name = Path.GetFileNameWithoutExtension(sourcePath);
            a.Kind = kind;
            a.FilePath = dest;
            // An image serves as its own cover. Other kinds get an empty cover path.
            a.CoverPath = kind == "image" ? dest : "";
            a.Prompt = "";
            a.ModelName = "本地导入";
            a.SizeText = kind == "video" ? "本地视频" : "本地图片";
            a.CreatedAt = DateTime.Now;

            // File size and pixel dimensions are best effort. On any exception they keep their
            // default values and the import still goes ahead. The using block disposes the image
            // once Width and Height have been read.
            try { a.FileSize = new FileInfo(dest).Length; } catch { }
            try
            {
                if (kind == "image")
                {
                    using (System.Drawing.Image img = System.Drawing.Image.FromFile(dest))
                    { a.Width = img.Width; a.Height = img.Height; }
                }
            }
            catch { }

            _ctx.Data.Assets.Add(a);
            _ctx.Save();
            return a;
        }

        // ---------- 项目 ----------
        public List<Project> MyProjects()
        {
            User u = User;
            if (u == null) return new List<Project>();
            // Only this user's projects, with the most recently updated first.
            return _ctx.Data.Projects.Where(p => p.UserEmail == u.Email).OrderByDescending(p => p.UpdatedAt).ToList();
        }

        public Project FindProject(string id)
        {
            for (int i = 0; i < _ctx.Data.Projects.Count; i++)
            {
                if (_ctx.Data.Projects[i].Id == id) return _ctx.Data.Projects[i];
            }
            return null;
        }

        public Project CreateProject(string name, string type)
        {
            User u = User;
            if (u == null) return null;
            Project p = new Project();
            p.Id = Store.NewId("P");
            p.UserEmail = u.Email;
            // A null or empty name falls back to a default label, and a null or empty type falls
            // back to "generate".
            p.Name = string.IsNullOrEmpty(name) ? "未命名项目" : name.Trim();
            p.Type = string.IsNullOrEmpty(type) ? "generate" : type;
            p.CreatedAt = DateTime.Now;
            p.UpdatedAt = DateTime.Now;
            _ctx.Data.Projects.Add(p);
            _ctx.Save();
            return p;
        }

        public void RenameProject(Project p, string name)
        {
            if (p == null || string.IsNullOrEmpty(name)) return;
            p.Name = name.Trim();
            p.UpdatedAt = DateTime.Now;
            _ctx.Save();
        }

        public void DeleteProject(Project p)
        {
            if (p == null) return;
            // Removes the project entries only. Tasks and assets that pointed at it keep existing
            // but have ProjectId set to "". No files are deleted.
            for (int i = _ctx.Data.Projects.Count - 1; i >= 0; i--)
            {
                if (_ctx.Data.Projects[i].Id == p.Id) _ctx.Data.Projects.RemoveAt(i);
            }
            for (int i = 0; i < _ctx.Data.Tasks.Count; i++)
            {
                if (_ctx.Data.Tasks[i].ProjectId == p.Id) _ctx.Data.Tasks[i].ProjectId = "";
            }
            for (int i = 0; i < _ctx.Data.Assets.Count; i++)
            {
                if (_ctx.Data.Assets[i].ProjectId == p.Id) _ctx.Data.Assets[i].ProjectId = "";
            }
            _ctx.Save();
        }

        public void SaveProject(Project p)
        {
            if (p == null) return;
            // Callers change the project first, then call this to stamp UpdatedAt and save, which
            // moves the project to the top of MyProjects.
            p.UpdatedAt = DateTime.Now;
            _ctx.Save();
        }

        // ---------- 文件夹 ----------
        public List<Folder> MyFolders()
        {
            User u = User;
            if (u == null) return new List<Folder>();
            // Oldest folder first, in creation order.
            return _ctx.Data.Folders.Where(f => f.UserEmail == u.Email).OrderBy(f => f.CreatedAt).ToList();
        }

        public Folder CreateFolder(string name)
        {
            User u = User;
            if (u == null) return null;
            Folder f = new Folder();
            f.Id = Store.NewId("F");
            f.UserEmail = u.Email;
            f.Name = string.IsNullOrEmpty(name) ? "新建文件夹" : name.Trim();
            f.CreatedAt = DateTime.Now;
            _ctx.Data.Folders.Add(f);
            _ctx.Save();
            return f;
        }

        public void RenameFolder(Folder f, string name)
        {
            if (f == null || string.IsNullOrEmpty(name)) return;
            f.Name = name.Trim();
            _ctx.Save();
        }

        public void DeleteFolder(Folder f)
        {
            if (f == null) return;
            // Assets and projects in the deleted folder are moved to "", the same value used for
            // unfiled items. They are not deleted.
            for (int i = _ctx.Data.Folders.Count - 1; i >= 0; i--)
            {
                if (_ctx.Data.Folders[i].Id == f.Id) _ctx.Data.Folders.RemoveAt(i);
            }
            for (int i = 0; i < _ctx.Data.Assets.Count; i++)
            {
                if (_ctx.Data.Assets[i].FolderId == f.Id) _ctx.Data.Assets[i].FolderId = "";
            }
            for (int i = 0; i < _ctx.Data.Projects.Count; i++)
            {
                if (_ctx.Data.Projects[i].FolderId == f.Id) _ctx.Data.Projects[i].FolderId = "";
            }
            _ctx.Save();
        }

        public void MoveAsset(Asset a, string folderId)
        {
            if (a == null) return;
            // A null folderId is stored as "", which moves the asset out of any folder.
            a.FolderId = folderId ?? "";
            _ctx.Save();
        }

        /// <summary>
        /// Counts only by owner and kind. An empty kind counts all of the user's assets, and
        /// folder, project and favorite are ignored.
        /// </summary>
        public int AssetCount(string kind)
        {
            User u = User;
            if (u == null) return 0;
            int c = 0;
            for (int i = 0; i < _ctx.Data.Assets.Count; i++)
            {
                if (_ctx.Data.Assets[i].UserEmail != u.Email) continue;
                if (!string.IsNullOrEmpty(kind) && _ctx.Data.Assets[i].Kind != kind) continue;
                c++;
            }
            return c;
        }

        public long StorageBytes()
        {
            User u = User;
            if (u == null) return 0;
            long total = 0;
            for (int i = 0; i < _ctx.Data.Assets.Count; i++)
            {
                if (_ctx.Data.Assets[i].UserEmail != u.Email) continue;
                // Sums the current on-disk sizes rather than the stored FileSize. A missing file,
                // or an I/O error while reading one, adds nothing to the total.
                try { if (File.Exists(_ctx.Data.Assets[i].FilePath)) total += new FileInfo(_ctx.Data.Assets[i].FilePath).Length; }
                catch { }
            }
            return total;
        }

        public List<GenerationTask> RecentTasks(int count)
        {
            // Returns the first count tasks in the order MyTasks gives them. When count is at
            // least the number of tasks, the whole list is returned.
            List<GenerationTask> all = _ctx.Generation.MyTasks();
            if (all.Count > count) return all.GetRange(0, count);
            return all;
        }
    }
}
