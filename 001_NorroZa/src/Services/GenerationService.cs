/*
 * Runs a queue of image and video generation tasks kept in the shared data store. Submit validates
 * the request, charges the quoted price and appends a task in the 排队中 status. A background thread
 * started by Start takes the first queued task, calls the image or video gateway or draws demo
 * output, and turns the results into Asset records. Status, progress and new assets change under
 * _sync, are persisted with _ctx.Save, and are announced through Changed. A task ends as 已完成, as
 * 失败 with a refund to its owner, or as 已取消 with a refund from Cancel, and the 已取消 checks inside
 * the lock keep a cancelled task in that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NorroZa.Models;
using NorroZa.Shell;

namespace NorroZa.Services
{
    /// <summary>
    /// 生成作业队列：后台线程消费排队任务，真实调用图片/视频 API（或演示引擎），
    /// 进度持久化，完成后沉淀为作品资产。
    /// </summary>
    public class GenerationService
    {
        private readonly AppCtx _ctx;
        private Thread _worker;
        /// <summary>
        /// Set by Start and cleared by Stop. It is volatile so the worker thread sees the change,
        /// and the loop only exits after the task it is processing has returned.
        /// </summary>
        private volatile bool _started;
        /// <summary>
        /// Guards the shared Tasks and Assets lists and the task fields that both the worker thread
        /// and UI callers change, so each status check and its update happen as one step.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Raised on whichever thread made the change, which is often the background worker rather
        /// than the caller.
        /// </summary>
        public event EventHandler Changed;

        public GenerationService(AppCtx ctx) { _ctx = ctx; }

        #region 生命周期
        /// <summary>
        /// Calling Start again while it is running returns at once, so only one worker is created
        /// until Stop is called.
        /// </summary>
        public void Start()
        {
            if (_started) return;
            _started = true;
            // 上次退出时还在跑的任务重置为排队
            lock (_sync)
            {
                // No worker owns these tasks any more. Turning them back into queued tasks makes
                // the loop run them again from the start, without charging again, because Submit
                // is not called.
                for (int i = 0; i < _ctx.Data.Tasks.Count; i++)
                    if (_ctx.Data.Tasks[i].Status == "生成中") _ctx.Data.Tasks[i].Status = "排队中";
            }
            // A background thread, so it does not keep the process alive on exit.
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "NorroZaGeneration" };
            _worker.Start();
        }

        /// <summary>
        /// Only clears the flag. A running task still finishes, and an idle worker exits after its
        /// current 900 ms sleep.
        /// </summary>
        public void Stop() { _started = false; }

        private void WorkerLoop()
        {
            // Handles one task at a time. It takes the first queued task in list order, and
            // because Submit appends, the oldest submission runs first.
            while (_started)
            {
                GenerationTask task = null;
                lock (_sync)
                {
                    for (int i = 0; i < _ctx.Data.Tasks.Count; i++)
                        if (_ctx.Data.Tasks[i].Status == "排队中") { task = _ctx.Data.Tasks[i]; break; }
                }
                // Nothing is queued, so it polls again after 900 ms.
                if (task == null) { Thread.Sleep(900); continue; }
                // A last safety net, so that an exception escaping ProcessTask fails only that
                // task and never ends the loop.
                try { ProcessTask(task); }
                catch (Exception ex) { FailTask(task, ex.Message); }
            }
        }

        private void Notify()
        {
            // Copies the delegate to a local first, so a handler that unsubscribes between the
            // check and the call cannot leave it null.
            EventHandler h = Changed;
            if (h != null)
            {
                // Handler exceptions are swallowed so that a listener cannot fail a task or stop
                // the worker.
                try { h(this, EventArgs.Empty); }
                catch (Exception) { }
            }
        }
        #endregion

        #region 提交
        /// <summary>
        /// Returns null and sets err on any failure. The order is login, model, prompt length,
        /// charge, and only then is the task created, so a rejected request is never charged.
        /// </summary>
        public GenerationTask Submit(string prompt, ModelDef model, string ratio, string size,
            int count, int duration, List<Asset> refs, string projectId, string folderId,
            string toolKey, out string err)
        {
            err = null;
            User u = _ctx.Auth.CurrentUser;
            if (u == null) { err = "请先登录"; return null; }
            if (model == null) { err = "请选择模型"; return null; }
            // Trimmed length must be at least 2, and image models need 3. For example, " 猫 " trims
            // to length 1 and is rejected.
            if (string.IsNullOrEmpty(prompt) || prompt.Trim().Length < 2) { err = "请写下你的创作描述"; return null; }
            if (model.Kind == "image" && prompt.Trim().Length < 3) { err = "请至少写下 3 个字的画面描述"; return null; }

            int cost = _ctx.Billing.Quote(model, size, count, duration);
            string chargeErr;
            // The quote is charged up front. If Charge fails, no task is added and the charge
            // error is passed back.
            if (!_ctx.Billing.Charge("生成任务 · " + model.Name, cost, "", out chargeErr))
            {
                err = chargeErr;
                return null;
            }

            GenerationTask t = new GenerationTask();
            t.Id = Store.NewId("T");
            t.UserEmail = u.Email;
            t.Prompt = prompt.Trim();
            t.Mode = model.Kind;
            t.ModelId = model.Id;
            t.ModelName = model.Name;
            // An empty ratio or size falls back to the first entry in the model's list, or to ""
            // when that list is empty.
            t.Ratio = string.IsNullOrEmpty(ratio) ? First(model.Ratios) : ratio;
            t.Size = string.IsNullOrEmpty(size) ? First(model.Sizes) : size;
            // Clamps the image count to 1..4 and the video count to exactly 1. For example, 0
            // becomes 1, 7 becomes 4 for images, and 3 becomes 1 for video.
            t.Count = Math.Max(1, Math.Min(model.Kind == "video" ? 1 : 4, count));
            t.Duration = model.Kind == "video" ? duration : 0;
            t.Status = "排队中";
            t.Progress = 0;
            t.Cost = cost;
            t.ProjectId = projectId ?? "";
            t.FolderId = folderId ?? "";
            t.ToolKey = toolKey ?? "";
            // Marked demo when the gateway reports that this kind is not ready. ProcessImage can
            // also set Demo later when it falls back.
            t.Demo = !(model.Kind == "video" ? _ctx.ApiGateway.VideoReady : _ctx.ApiGateway.ImageReady);
            t.CreatedAt = DateTime.Now;
            t.AssetIds = new List<string>();
            if (refs != null && refs.Count > 0)
            {
                List<string> ids = new List<string>();
                for (int i = 0; i < refs.Count; i++) if (refs[i] != null) ids.Add(refs[i].Id);
                // Stored as a comma-joined id list, which Refs splits again. Null entries are
                // skipped.
                t.RefIds = string.Join(",", ids.ToArray());
            }

            // The worker scans under the same lock, so it cannot pick the task up before its
            // ProjectId is filled in.
            lock (_sync)
            {
                _ctx.Data.Tasks.Add(t);
                // 没选项目 → 自动落到同名新项目
                if (string.IsNullOrEmpty(t.ProjectId))
                {
                    // The new project is named after the first 16 characters of the trimmed
                    // prompt.
                    Project p = _ctx.Library.CreateProject(prompt.Trim().Length > 16
                        ? prompt.Trim().Substring(0, 16) : prompt.Trim(), "generate");
                    t.ProjectId = p.Id;
                    p.Prompt = t.Prompt;
                }
                _ctx.Save();
            }
            Notify();
            return t;
        }
        #endregion

        #region 执行
        private void ProcessTask(GenerationTask task)
        {
            ModelDef model = null;
            // Looks the model up by id in the data list. If ids repeat, the last match wins.
            for (int i = 0; i < _ctx.Data.Models.Count; i++) if (_ctx.Data.Models[i].Id == task.ModelId) model = _ctx.Data.Models[i];
            if (model == null) { FailTask(task, "模型已下架，请重新选择"); return; }

            // Checks again under the lock, because Cancel may have run after the worker chose this
            // task. Progress starts at 10.
            lock (_sync) { if (task.Status == "已取消") return; task.Status = "生成中"; task.StartedAt = DateTime.Now; task.Progress = 10; _ctx.Save(); }
            Notify();

            try
            {
                if (model.Kind == "video") ProcessVideo(task, model);
                else ProcessImage(task, model);
            }
            catch (Exception ex) { FailTask(task, ex.Message); }
        }

        // ---------------- 图片 ----------------
        private void ProcessImage(GenerationTask task, ModelDef model)
        {
            List<Asset> refs = Refs(task);
            List<string> refPaths = new List<string>();
            // Reference assets whose files no longer exist are skipped without error.
            for (int i = 0; i < refs.Count; i++) if (File.Exists(refs[i].FilePath)) refPaths.Add(refs[i].FilePath);

            // Progress is 30 before the API call, then rises from 30 to 90 as each result is
            // saved.
            SetProgress(task, 30);
            List<ImageGenResult> results;
            try
            {
                // Blocks the worker thread until the gateway call finishes.
                results = _ctx.ApiGateway.GenerateImagesAsync(model, task.Prompt, task.Size, task.Count, refPaths).Result;
            }
            catch (Exception ex)
            {
                // API 失败：演示模式兜底，否则抛出
                if (!_ctx.Data.Settings.Api.DemoFallback) throw;
                // With DemoFallback on, an API failure is replaced by locally drawn images instead
                // of failing the task.
                results = DemoImageResults(model, task, ex.Message);
                task.Demo = true;
            }

            if (results == null || results.Count == 0) throw new Exception("图片模型没有返回结果");
            // If Cancel ran during the API call, the results are dropped without creating assets,
            // and Cancel has already refunded.
            if (task.Status == "已取消") return;

            List<string> newIds = new List<string>();
            for (int i = 0; i < results.Count; i++)
            {
                ImageGenResult r = results[i];
                // The destination starts as a .png path. Only the URL branch changes the
                // extension.
                string dest = Store.AssetPath(task.UserEmail, Store.NewId("A"), "png");
                try
                {
                    // Sources are tried in order: a local file (copied, then deleted), Base64
                    // data, then a URL. A result with none of them is skipped by continue, with no
                    // asset and no progress update.
                    if (!string.IsNullOrEmpty(r.LocalPath) && File.Exists(r.LocalPath))
                    {
                        File.Copy(r.LocalPath, dest, true);
                        try { File.Delete(r.LocalPath); } catch (Exception) { }
                    }
                    else if (!string.IsNullOrEmpty(r.Base64)) File.WriteAllBytes(dest, Convert.FromBase64String(r.Base64));
                    else if (!string.IsNullOrEmpty(r.RemoteUrl))
                    {
                        // Downloads to a temporary name first, then renames it with the extension
                        // found from the file's first bytes.
                        string tmp = dest + ".download";
                        _ctx.ApiGateway.DownloadFileAsync(r.RemoteUrl, tmp).Wait();
                        string ext = SniffExt(tmp);
                        string finalPath = Path.ChangeExtension(dest, ext);
                        // Removes any existing file, since File.Move fails when the target exists.
                        if (File.Exists(finalPath)) File.Delete(finalPath);
                        File.Move(tmp, finalPath);
                        dest = finalPath;
                    }
                    else continue;
                }
                catch (Exception ex)
                {
                    // When saving fails, a demo image is drawn at dest with DemoFallback on.
                    // Otherwise the whole task fails.
                    if (_ctx.Data.Settings.Api.DemoFallback)
                    {
                        DemoImage.Draw(dest, Clip(task.Prompt, 14), "演示模式 · " + model.Name, 768,
                            "#C98A4B", "#F7E6C8", i);
                        task.Demo = true;
                    }
                    else throw new Exception("保存图片失败：" + ex.Message);
                }

                Asset a = NewAsset(task, model, task.Prompt, dest, dest, "image");
                a.SizeText = task.Size;
                lock (_sync) { _ctx.Data.Assets.Add(a); task.AssetIds.Add(a.Id); }
                newIds.Add(a.Id);
                // Spreads 60 points over the results. With 4 results, progress goes 45, 60, 75,
                // 90.
                SetProgress(task, 30 + (int)(60.0 * (i + 1) / results.Count));
            }
            CompleteTask(task);
        }

        /// <summary>
        /// Draws task.Count placeholder PNGs in the shared _tmp folder and returns them as
        /// local-path results. ProcessImage then copies each into the user's asset path and deletes
        /// the temporary file.
        /// </summary>
        private List<ImageGenResult> DemoImageResults(ModelDef model, GenerationTask task, string reason)
        {
            List<ImageGenResult> list = new List<ImageGenResult>();
            string tmpDir = Path.Combine(Store.AssetsDir, "_tmp");
            Directory.CreateDirectory(tmpDir);
            string[][] themes = new string[][]
            {
                new string[] { "#D9A28C", "#F7EDE7" }, new string[] { "#9DB8A5", "#EEF2EA" },
                new string[] { "#C98A4B", "#F7E6C8" }, new string[] { "#7E93B8", "#E8EEF8" }
            };
            for (int i = 0; i < task.Count; i++)
            {
                string p = Path.Combine(tmpDir, "demo_" + Guid.NewGuid().ToString("N") + ".png");
                // Offsets the theme index by the prompt hash so neighbouring images cycle the four
                // themes. If the hash's absolute value is 6, image 0 uses themes[2] and image 1
                // uses themes[3].
                string[] th = themes[(i + Math.Abs(task.Prompt.GetHashCode())) % themes.Length];
                DemoImage.Draw(p, Clip(task.Prompt, 14), "演示模式 · " + model.Name, 768, th[0], th[1], i);
                list.Add(new ImageGenResult { LocalPath = p });
            }
            return list;
        }

        // ---------------- 视频 ----------------
        private void ProcessVideo(GenerationTask task, ModelDef model)
        {
            bool live = _ctx.ApiGateway.VideoReady;
            List<Asset> refs = Refs(task);
            // Only the first reference asset is passed to the video API, and only if its file
            // exists.
            string refPath = refs.Count > 0 && File.Exists(refs[0].FilePath) ? refs[0].FilePath : null;

            if (!live)
            {
                if (!_ctx.Data.Settings.Api.DemoFallback) throw new Exception("视频 API 未配置");
                // Simulated progress goes 20, 30 … 80 in seven steps about 220 ms apart, and the
                // demo output is a GIF.
                for (int p = 20; p <= 80; p += 10) { SetProgress(task, p); Thread.Sleep(220); }
                string gifPath = Store.AssetPath(task.UserEmail, Store.NewId("V"), "gif");
                if (!DemoVideo.Make(gifPath, Clip(task.Prompt, 12), model.Name, 512, 288, task.Prompt.GetHashCode()))
                    throw new Exception("演示视频生成失败，请配置视频 API 后重试");
                Asset a = NewAsset(task, model, task.Prompt, gifPath, "", "video");
                a.SizeText = task.Size; a.Duration = task.Duration; a.Demo = true;
                a.CoverPath = MakeCover(task, model);
                lock (_sync) { _ctx.Data.Assets.Add(a); task.AssetIds.Add(a.Id); }
                CompleteTask(task);
                return;
            }

            // The remote job id is saved straight away so the task records which upstream job it
            // started.
            string remoteId = _ctx.ApiGateway.CreateVideoTaskAsync(model, task.Prompt, task.Ratio, task.Size,
                task.Duration, refPath).Result;
            lock (_sync) { task.RemoteId = remoteId; _ctx.Save(); }
            SetProgress(task, 30);

            VideoPollResult last = null;
            // Polling gives up 30 minutes after the job was created.
            DateTime end = DateTime.Now.AddMinutes(30);
            int progress = 30;
            while (DateTime.Now < end)
            {
                if (task.Status == "已取消") return;
                // Waits at least 2 seconds per poll. For example, a PollSeconds of 0 still waits 2
                // s.
                Thread.Sleep(Math.Max(2, _ctx.Data.Settings.Api.PollSeconds) * 1000);
                last = _ctx.ApiGateway.PollVideoAsync(model, remoteId).Result;
                if (last.Done || (last.Status != null && (last.Status == "failed" || last.Status == "cancelled"))) break;
                // Adds 3 per unfinished poll, capped at 88. From 30 it reaches 87 after 19 polls
                // and stays at 88 after that.
                progress = Math.Min(88, progress + 3);
                SetProgress(task, progress);
            }
            // Without a finished or failed poll before the deadline, the task has timed out.
            if (last == null || !(last.Done || last.Status == "failed" || last.Status == "cancelled")) throw new Exception("视频生成超时，请稍后重试");
            // The upstream error text is used when present, and a fixed message otherwise.
            if (last.Status == "failed" || last.Status == "cancelled") throw new Exception("视频生成失败：" + (string.IsNullOrEmpty(last.Error) ? "上游返回失败" : last.Error));
            if (string.IsNullOrEmpty(last.VideoUrl)) throw new Exception("视频任务完成但没有返回视频地址");

            // The downloaded file is saved as .mp4 with the remote URL kept on the asset.
            SetProgress(task, 92);
            string dest = Store.AssetPath(task.UserEmail, Store.NewId("V"), "mp4");
            _ctx.ApiGateway.DownloadFileAsync(last.VideoUrl, dest).Wait();
            Asset va = NewAsset(task, model, task.Prompt, dest, "", "video");
            va.SizeText = task.Size; va.Duration = task.Duration; va.RemoteUrl = last.VideoUrl;
            va.CoverPath = MakeCover(task, model);
            lock (_sync) { _ctx.Data.Assets.Add(va); task.AssetIds.Add(va.Id); }
            CompleteTask(task);
        }

        /// <summary>
        /// Draws a placeholder picture as the video cover. Drawing errors are ignored, so the
        /// returned path may not exist.
        /// </summary>
        private string MakeCover(GenerationTask task, ModelDef model)
        {
            string cover = Store.AssetPath(task.UserEmail, Store.NewId("C"), "png");
            try { DemoImage.Draw(cover, Clip(task.Prompt, 14), (task.Demo ? "演示模式" : "AI 视频") + " · " + model.Name, 768, "#7E93B8", "#E8EEF8", 0); }
            catch (Exception) { }
            return cover;
        }
        #endregion

        #region 收尾
        private void CompleteTask(GenerationTask task)
        {
            // The status check and the end state are set under the same lock that Cancel uses.
            lock (_sync)
            {
                // Never overwrite 已取消 with 已完成, or a cancelled task would end up both refunded
                // and completed. Cancel sets it under the same lock.
                if (task.Status == "已取消") return;
                task.Status = "已完成";
                task.Progress = 100;
                task.FinishedAt = DateTime.Now;
                // 项目封面：项目尚无封面时取本任务的作品
                for (int i = 0; i < _ctx.Data.Assets.Count; i++)
                {
                    Asset a = _ctx.Data.Assets[i];
                    if (a.TaskId != task.Id) continue;
                    // The project gets this asset's FilePath only while its cover is empty. After
                    // the first asset of the task sets it, later assets no longer match.
                    for (int j = 0; j < _ctx.Data.Projects.Count; j++)
                        if (_ctx.Data.Projects[j].Id == task.ProjectId && string.IsNullOrEmpty(_ctx.Data.Projects[j].CoverPath))
                            _ctx.Data.Projects[j].CoverPath = a.FilePath;
                    // Runs once for each asset of the task. If the task produced no assets, the
                    // project time is not touched.
                    for (int j = 0; j < _ctx.Data.Projects.Count; j++)
                        if (_ctx.Data.Projects[j].Id == task.ProjectId) _ctx.Data.Projects[j].UpdatedAt = DateTime.Now;
                }
                _ctx.Save();
            }
            Notify();
        }

        private void FailTask(GenerationTask task, string message)
        {
            lock (_sync)
            {
                // A cancelled task has been refunded already and stays cancelled.
                if (task.Status == "已取消") return;
                task.Status = "失败";
                task.Error = string.IsNullOrEmpty(message) ? "生成失败" : message;
                task.FinishedAt = DateTime.Now;
                // Saved before the refund, so the failed state is recorded even if the refund
                // throws, and refund errors are swallowed.
                _ctx.Save();
            }
            // 失败自动退款, to the task's owner even when another account (or none) is signed in now.
            try { _ctx.Billing.AddPointsFor(task.UserEmail, task.Cost, "退款", "生成失败自动退回 · " + task.ModelName, task.Id); }
            catch (Exception) { }
            Notify();
        }

        private void SetProgress(GenerationTask task, int value)
        {
            // Every progress step also writes the store and notifies.
            lock (_sync) { task.Progress = value; _ctx.Save(); }
            Notify();
        }

        /// <summary>
        /// Resolves the stored ids in order. Ids whose assets are gone are dropped, and repeated
        /// ids give repeated entries.
        /// </summary>
        private List<Asset> Refs(GenerationTask task)
        {
            List<Asset> r = new List<Asset>();
            if (string.IsNullOrEmpty(task.RefIds)) return r;
            string[] ids = task.RefIds.Split(',');
            for (int i = 0; i < ids.Length; i++)
                for (int j = 0; j < _ctx.Data.Assets.Count; j++)
                    if (_ctx.Data.Assets[j].Id == ids[i]) { r.Add(_ctx.Data.Assets[j]); break; }
            return r;
        }

        private Asset NewAsset(GenerationTask task, ModelDef model, string prompt, string filePath, string coverPath, string kind)
        {
            Asset a = new Asset();
            a.Id = Store.NewId("A");
            a.UserEmail = task.UserEmail;
            a.Name = Clip(prompt, 16);
            a.Kind = kind;
            a.FilePath = filePath;
            a.CoverPath = coverPath;
            a.Prompt = prompt;
            a.ModelName = model.Name;
            a.TaskId = task.Id;
            a.ProjectId = task.ProjectId;
            a.FolderId = task.FolderId;
            a.ToolKey = task.ToolKey;
            a.Demo = task.Demo;
            a.SizeText = task.Size;
            a.Duration = task.Duration;
            // FileSize stays at its default if the file cannot be read.
            try { a.FileSize = new FileInfo(filePath).Length; } catch (Exception) { }
            try
            {
                if (kind == "image")
                {
                    // Dimensions are read only for images. The using block disposes the image,
                    // which releases the file.
                    using (System.Drawing.Image img = System.Drawing.Image.FromFile(filePath))
                    { a.Width = img.Width; a.Height = img.Height; }
                }
            }
            catch (Exception) { }
            a.CreatedAt = DateTime.Now;
            return a;
        }
        #endregion

        #region 对外操作
        public void Cancel(string taskId)
        {
            GenerationTask t = FindTask(taskId);
            if (t == null) return;
            // Only queued or running tasks are refunded. Tasks already finished, failed or
            // cancelled are left alone, so a second Cancel does not refund twice. The lock keeps
            // the worker from changing the status in between.
            lock (_sync)
            {
                // Both branches do the same steps: mark 已取消, record the time and reason, refund
                // the full Cost, save and notify. The worker sees 已取消 at its next check and
                // discards its output.
                if (t.Status == "排队中") { t.Status = "已取消"; t.FinishedAt = DateTime.Now; t.Error = "用户取消"; _ctx.Billing.Refund(t.Cost, "取消任务退回 · " + t.ModelName, t.Id); _ctx.Save(); Notify(); }
                else if (t.Status == "生成中") { t.Status = "已取消"; t.FinishedAt = DateTime.Now; t.Error = "用户取消"; _ctx.Billing.Refund(t.Cost, "取消任务退回 · " + t.ModelName, t.Id); _ctx.Save(); Notify(); }
            }
        }

        public bool Retry(string taskId, out string err)
        {
            // Only the original task's settings are reused. The old task is left unchanged.
            GenerationTask t = FindTask(taskId);
            if (t == null) { err = "任务不存在"; return false; }
            // The model is looked up through the library, and a model that has been removed ends
            // the retry before any charge.
            ModelDef m = _ctx.Library.FindModel(t.ModelId);
            if (m == null) { err = "模型已下架，请重新选择"; return false; }
            List<Asset> refs = Refs(t);
            // Retry submits a brand-new task and charges again. Submit's error text is handed
            // back to the caller.
            return Submit(t.Prompt, m, t.Ratio, t.Size, t.Count, t.Duration, refs, t.ProjectId, t.FolderId, t.ToolKey, out err) != null;
        }

        public GenerationTask FindTask(string id)
        {
            for (int i = 0; i < _ctx.Data.Tasks.Count; i++) if (_ctx.Data.Tasks[i].Id == id) return _ctx.Data.Tasks[i];
            return null;
        }

        /// <summary>
        /// Returns a new list of the current user's live task objects, newest first, or an empty
        /// list when no one is signed in.
        /// </summary>
        public List<GenerationTask> MyTasks()
        {
            User u = _ctx.Auth.CurrentUser;
            if (u == null) return new List<GenerationTask>();
            List<GenerationTask> r = new List<GenerationTask>();
            lock (_sync)
                for (int i = 0; i < _ctx.Data.Tasks.Count; i++)
                    if (_ctx.Data.Tasks[i].UserEmail == u.Email) r.Add(_ctx.Data.Tasks[i]);
            // Compares b to a, so the sort is descending by CreatedAt.
            r.Sort(delegate(GenerationTask a, GenerationTask b) { return b.CreatedAt.CompareTo(a.CreatedAt); });
            return r;
        }

        public int RunningCount
        {
            get
            {
                // Counts only the signed-in user's tasks whose IsRunning is true, and returns 0
                // when no one is signed in.
                User u = _ctx.Auth.CurrentUser;
                if (u == null) return 0;
                int n = 0;
                for (int i = 0; i < _ctx.Data.Tasks.Count; i++)
                    if (_ctx.Data.Tasks[i].UserEmail == u.Email && _ctx.Data.Tasks[i].IsRunning) n++;
                return n;
            }
        }
        #endregion

        #region 私有工具
        /// <summary>
        /// Returns the first value in the model's list, or "" when the list is empty.
        /// </summary>
        private static string First(string csv)
        {
            string[] a = ModelDef.Split(csv);
            return a.Length > 0 ? a[0] : "";
        }

        /// <summary>
        /// Gives "未命名" for null or empty text, and trims before cutting. For example, Clip("
        /// abcdef  ", 4) returns "abcd".
        /// </summary>
        private static string Clip(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "未命名";
            text = text.Trim();
            return text.Length > max ? text.Substring(0, max) : text;
        }

        /// <summary>
        /// Reads up to 12 header bytes and matches them against the signatures for the four listed
        /// formats. It falls back to "png" when nothing matches or the file cannot be read.
        /// </summary>
        private static string SniffExt(string path)
        {
            try
            {
                byte[] h = new byte[12];
                using (FileStream fs = File.OpenRead(path)) { fs.Read(h, 0, h.Length); }
                if (h[0] == 0x89 && h[1] == 0x50) return "png";
                if (h[0] == 0xFF && h[1] == 0xD8) return "jpg";
                if (h[0] == 'R' && h[1] == 'I' && h[8] == 'W' && h[9] == 'E') return "webp";
                if (h[0] == 'G' && h[1] == 'I') return "gif";
            }
            catch (Exception) { }
            return "png";
        }
        #endregion
    }
}
