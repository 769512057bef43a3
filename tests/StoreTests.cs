/*
 * Tests for how the static Store loads, saves, backs up and repairs the JSON data file, plus a few
 * model rules. Each StoreTests instance points Store.DataDirOverride at a new temporary folder in
 * its constructor, and Dispose clears the override and deletes the folder, so every test starts
 * with no data file. The Store tests cover seeding a missing file, keeping unreadable text as a
 * backup, falling back to a readable backup, a full save and load round trip, and Normalize
 * refilling absent collections. ModelRuleTests check pure model properties and never touch the
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NorroZa.Models;
using NorroZa.Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The data file rules that every NorroZa job rests on. Store is static, so these tests share
    /// one class and run one after another, each in its own data folder.
    /// </summary>
    public class StoreTests : IDisposable
    {
        readonly string _dir;

        public StoreTests()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each test instance gets a
            // folder name no other run shares.
            _dir = Path.Combine(Path.GetTempPath(), "norroza-test-" + Guid.NewGuid().ToString("N"));
            // This must be set before any Store call, because the tests expect Store.DataFile and
            // Store.BackupFile to lie inside this folder.
            Store.DataDirOverride = _dir;
        }

        public void Dispose()
        {
            Store.DataDirOverride = null;
            // Exceptions are swallowed because some tests never create the folder, and
            // Directory.Delete throws when the folder is absent.
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        [Fact]
        public void LoadSeedsAMissingDataFile()
        {
            AppData d = Store.Load();
            Assert.True(File.Exists(Store.DataFile));
            Assert.Contains(d.Users, u => u.Email == Seed.AdminEmail && u.IsAdmin);
            Assert.NotEmpty(d.Models);
        }

        [Fact]
        public void LoadBacksUpAnUnreadableFileAndReseeds()
        {
            Directory.CreateDirectory(_dir);
            // The folder is created first because nothing has saved yet, so the invalid JSON can
            // be written where Load will look.
            File.WriteAllText(Store.DataFile, "{ not json");
            AppData d = Store.Load();
            // Load must copy the unreadable text unchanged into the backup before it reseeds.
            Assert.Equal("{ not json", File.ReadAllText(Store.BackupFile));
            Assert.Contains(d.Users, u => u.Email == Seed.AdminEmail);
        }

        [Fact]
        public void LoadFallsBackToAReadableBackup()
        {
            AppData d = new AppData();
            d.Users.Add(Seed.NewUser("a.b@example.com", "阿北", "secret123", "user", 120, "plus", 30));
            Store.Save(d);
            // Two saves leave a readable earlier save for the backup to hold, however Save moves
            // files.
            Store.Save(d);
            File.WriteAllText(Store.DataFile, "{ not json");
            Assert.Contains(Store.Load().Users, u => u.Email == "a.b@example.com");
            // A second Load must still find the user, so the first fallback does not leave the
            // data in a worse state.
            Assert.Contains(Store.Load().Users, u => u.Email == "a.b@example.com");
        }

        [Fact]
        public void SaveAndLoadKeepTheData()
        {
            AppData d = new AppData();
            d.Users.Add(Seed.NewUser("a.b@example.com", "阿北", "secret123", "user", 120, "plus", 30));
            Project p = new Project { Id = "p1", UserEmail = "a.b@example.com", Name = "画布" };
            p.Nodes.Add(new CanvasNode { AssetId = "x1", X = 97, Y = 53, W = 220, H = 220 });
            d.Projects.Add(p);
            d.Assets.Add(new Asset { Id = "x1", UserEmail = "a.b@example.com", Kind = "video", FilePath = "v.gif", CoverPath = "c.png" });
            Store.Save(d);

            AppData back = Store.Load();
            User u = back.Users.Find(x => x.Email == "a.b@example.com");
            Assert.Equal(120, u.Points);
            Assert.Equal("plus", u.MembershipTier);
            Assert.Equal(Seed.Hash("secret123"), u.PasswordHash);
            CanvasNode n = back.Projects[0].Nodes[0];
            Assert.Equal("x1", n.AssetId);
            // The casts let whole-number expectations be compared with coordinates read back as
            // numbers.
            Assert.Equal(97, (int)n.X);
            Assert.Equal(220, (int)n.H);
            // StoragePath comes back as the cover path for this video asset, yet the next assert
            // shows it is never written to the file.
            Assert.Equal("c.png", back.Assets[0].StoragePath);
            Assert.DoesNotContain("StoragePath", File.ReadAllText(Store.DataFile));
        }

        [Fact]
        public void SeededSampleAssetsOfTwoAdminsKeepTheirOwnIds()
        {
            AppData d = new AppData();
            d.Users.Add(Seed.NewUser("admin@studio.example", "管理员", "secret123", "admin", 0, "", 0));
            d.Users.Add(Seed.NewUser("admin@fennorix.local", "管理员", "secret123", "admin", 0, "", 0));
            Seed.SeedWorkspace(d, "admin@studio.example");
            Seed.SeedWorkspace(d, "admin@fennorix.local");
            Assert.NotEmpty(d.Assets);
            // The counts are equal only when no two seeded assets share an Id across both admins'
            // workspaces.
            Assert.Equal(d.Assets.Count, new HashSet<string>(d.Assets.ConvertAll(a => a.Id)).Count);
        }

        [Fact]
        public void NormalizeRefillsWhatIsMissing()
        {
            // Offers is an empty list rather than null, and the test still expects offers
            // afterwards.
            AppData d = new AppData { Users = null, Models = null, Offers = new List<RechargeOffer>(), Tasks = null, Projects = null, Logs = null, Settings = null };
            Store.Normalize(d, false);
            Assert.NotEmpty(d.Models);
            Assert.NotEmpty(d.Offers);
            Assert.NotNull(d.Tasks);
            Assert.NotNull(d.Projects);
            Assert.NotNull(d.Logs);
            Assert.Equal(5, d.Settings.Api.PollSeconds);
            Assert.Contains(d.Users, u => u.IsAdmin);
            // With false passed in, Normalize must not write the data file.
            Assert.False(File.Exists(Store.DataFile));
        }
    }

    /// <summary>The model rules that the services count on.</summary>
    public class ModelRuleTests
    {
        [Fact]
        public void TotalPointsCountsGiftPoints()
        {
            User u = new User { Points = 300, GiftPoints = 45 };
            // 300 points plus 45 gift points gives 345.
            Assert.Equal(345, u.TotalPoints);
        }

        [Fact]
        public void OnlyQueuedAndRunningTasksAreRunning()
        {
            Assert.True(new GenerationTask { Status = "排队中" }.IsRunning);
            Assert.True(new GenerationTask { Status = "生成中" }.IsRunning);
            Assert.False(new GenerationTask { Status = "已完成" }.IsRunning);
            Assert.False(new GenerationTask { Status = "失败" }.IsRunning);
        }

        [Fact]
        public void SplitNeverReturnsNull()
        {
            // The space after the comma is trimmed, and both empty and null input give an empty
            // result.
            Assert.Equal(new[] { "1:1", "16:9" }, ModelDef.Split("1:1, 16:9"));
            Assert.Empty(ModelDef.Split(""));
            Assert.Empty(ModelDef.Split(null));
            Assert.Equal(new[] { "720p", "1080p" }, new ModelDef { Sizes = "720p,1080p" }.SizeList);
        }
    }
}
