using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;
using ZensaVo;

namespace Tests
{
    /// <summary>
    /// The setup's helper classes, called the way SetupForm calls them. Shares the "Setup"
    /// collection with the wizard test, since both write the same uninstall entry.
    /// </summary>
    [Collection("Setup")]
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// A unique folder for each test instance, so runs never collide. Dispose removes it.
        /// </summary>
        private readonly string tmp = Path.Combine(Path.GetTempPath(), "zensavo-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Cleanup errors are ignored so a leftover file cannot fail the test.
            try { Directory.Delete(tmp, true); } catch (Exception) { }
        }

        [Fact]
        public void ShortcutReadsBackAsShellLinkToTargetWorkDirAndIcon()
        {
            // The space and CJK characters check that the link stores the Unicode path intact.
            string dir = Path.Combine(tmp, "安装 目录");
            string exe = Path.Combine(dir, "NorroZaAI.exe");
            string ico = Path.Combine(dir, "app.ico");
            Directory.CreateDirectory(dir);
            // 1234 bytes, so the link header's FileSize can be checked against the target.
            File.WriteAllBytes(exe, new byte[1234]);
            // The Start menu folders do not exist yet, so Create has to make them.
            string lnk = Path.Combine(tmp, "开始菜单", "金和视频AI", "金和视频AI.lnk");

            ShellLink.Create(lnk, exe, dir, ico, "金和视频AI");

            ParsedLink p = ParsedLink.Read(File.ReadAllBytes(lnk));
            Assert.Equal(exe, p.LocalBasePath);
            Assert.Equal(dir, p.WorkingDir);
            Assert.Equal(ico, p.IconLocation);
            Assert.Equal("金和视频AI", p.Name);
            Assert.Equal(1234u, p.FileSize);
        }

        [Fact]
        public void UninstallEntryHoldsTheValues()
        {
            string dir = Path.Combine(tmp, "NorroZaAI");
            string logged = null;
            UninstallEntry.Write(dir, 5120, m => logged = m);
            // The key is deleted even when an assertion fails, so other tests in the Setup
            // collection never see a leftover entry.
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallEntry.KeyPath))
                {
                    Assert.NotNull(k);
                    Assert.Equal("金和视频AI", k.GetValue("DisplayName"));
                    Assert.Equal(AppInfo.Version, k.GetValue("DisplayVersion"));
                    Assert.Equal("金和网络科技", k.GetValue("Publisher"));
                    Assert.Equal(dir, k.GetValue("InstallLocation"));
                    Assert.Equal(Path.Combine(dir, "app.ico"), k.GetValue("DisplayIcon"));
                    Assert.Equal("\"" + Path.Combine(dir, "Uninstall.exe") + "\"", k.GetValue("UninstallString"));
                    // A DWORD reads back as int, so it is compared with an int. 5120 KB is 5 MB.
                    Assert.Equal(5120, k.GetValue("EstimatedSize"));
                }
                Assert.NotNull(logged);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(UninstallEntry.KeyPath, false); }
        }

        [Fact]
        public void WritableCheckCreatesFolderAndLeavesNoProbe()
        {
            // Two missing levels: the check has to create the whole chain.
            string dir = Path.Combine(tmp, "a", "b");
            Assert.True(InstallUtil.TryEnsureWritable(dir, out string err), err);
            Assert.Equal("", err);
            // The probe file written to test access must be removed again.
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public void WritableCheckFailsUnderAFile()
        {
            // Running as root, permissions never refuse; a file where a folder should be does.
            Directory.CreateDirectory(tmp);
            string file = Path.Combine(tmp, "file");
            File.WriteAllText(file, "x");
            // A path under a regular file can never be created, so this fails even when
            // permissions do not.
            Assert.False(InstallUtil.TryEnsureWritable(Path.Combine(file, "sub"), out string err));
            Assert.NotEqual("", err);
        }

        [Fact]
        public void FallbackSkipsTheRefusedFolderAndIsWritable()
        {
            string[] dirs = InstallUtil.FallbackDirs();
            // At least two entries, so the first can be refused and the second expected.
            Assert.True(dirs.Length >= 2);
            Assert.All(dirs, d => Assert.True(Path.IsPathRooted(d), d));
            // Recorded first, so the cleanup deletes only folders this test created and left
            // empty.
            bool[] existed = Array.ConvertAll(dirs, Directory.Exists);
            try
            {
                // dirs[0] is passed as the refused folder; the next one in the list must come
                // back.
                string fb = InstallUtil.FindWritableFallback(dirs[0], out string err);
                Assert.Equal(dirs[1], fb);
                Assert.True(InstallUtil.TryEnsureWritable(fb, out err), err);
            }
            finally
            {
                for (int i = 0; i < dirs.Length; i++)
                    if (!existed[i] && Directory.Exists(dirs[i]) && Directory.GetFileSystemEntries(dirs[i]).Length == 0)
                        Directory.Delete(dirs[i]);
            }
        }

        [Fact]
        public void LargestPngImageIsPickedFromIco()
        {
            // Sizes out of order and formats mixed; the largest, a 48 px PNG, sits in the middle.
            byte[] ico = Ico(Dib(16, Color.Red), 16, Png(48, Color.Blue), 48, Dib(32, Color.Green), 32);
            using (Bitmap b = IcoUtil.LoadLargest(ico))
            {
                Assert.Equal(new Size(48, 48), b.Size);
                Assert.Equal(Color.Blue.ToArgb(), b.GetPixel(24, 24).ToArgb());
            }
        }

        [Fact]
        public void LargestDibImageIsPickedFromIco()
        {
            byte[] ico = Ico(Png(16, Color.Red), 16, Dib(64, Color.Green), 64);
            using (Bitmap b = IcoUtil.LoadLargest(ico))
            {
                Assert.Equal(new Size(64, 64), b.Size);
                Assert.Equal(Color.Green.ToArgb(), b.GetPixel(10, 50).ToArgb());
            }
        }

        [Fact]
        public void NoImageFromBytesThatAreNotAnIcon()
        {
            Assert.Null(IcoUtil.LoadLargest(null));
            Assert.Null(IcoUtil.LoadLargest(Encoding.ASCII.GetBytes("PK not an icon")));
            // A six-byte header with reserved 0, type 1 and a count of 0, so it holds no image.
            Assert.Null(IcoUtil.LoadLargest(new byte[] { 0, 0, 1, 0, 0, 0 }));
        }

        // ---- .ico building ----

        private static byte[] Png(int size, Color c)
        {
            using (Bitmap b = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(c);
                b.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A 32-bit icon DIB: BITMAPINFOHEADER with doubled height, BGRA rows, then the AND mask.
        /// </summary>
        private static byte[] Dib(int size, Color c)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // The AND mask has 1 bit per pixel with rows padded to 4 bytes: 16 px gives
            // (16+31)/32*4 = 4 bytes, 64 px gives 8.
            int maskRow = (size + 31) / 32 * 4;
            // Header size 40, width, height doubled because it covers the colour rows and the AND
            // mask, 1 plane, 32 bits per pixel.
            w.Write(40); w.Write(size); w.Write(size * 2); w.Write((short)1); w.Write((short)32);
            // Compression 0, then image size of pixels × 4 plus the mask. For 32 px that is 4096 +
            // 128 = 4224.
            w.Write(0); w.Write(size * size * 4 + maskRow * size); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            // Pixels are stored as BGRA with alpha 255, fully opaque.
            for (int i = 0; i < size * size; i++) { w.Write(c.B); w.Write(c.G); w.Write(c.R); w.Write((byte)255); }
            // An all-zero mask leaves every pixel visible.
            w.Write(new byte[maskRow * size]);
            return ms.ToArray();
        }

        /// <summary>Arguments alternate: image bytes, pixel size.</summary>
        private static byte[] Ico(params object[] images)
        {
            // A trailing odd argument is ignored.
            int n = images.Length / 2;
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // ICONDIR: reserved 0, type 1 for an icon, then the image count.
            w.Write((short)0); w.Write((short)1); w.Write((short)n);
            // The first image follows the 6-byte header and one 16-byte entry per image. Three
            // images start at 54.
            int offset = 6 + 16 * n;
            for (int i = 0; i < n; i++)
            {
                byte[] data = (byte[])images[2 * i];
                int size = (int)images[2 * i + 1];
                // Width and height bytes, where 256 wraps to 0. The colour count and reserved byte
                // are 0.
                w.Write((byte)(size % 256)); w.Write((byte)(size % 256)); w.Write((byte)0); w.Write((byte)0);
                // 1 plane, 32 bits per pixel, the data length, then the offset where this image
                // starts.
                w.Write((short)1); w.Write((short)32); w.Write(data.Length); w.Write(offset);
                offset += data.Length;
            }
            // The data is written in entry order, so the offsets computed above match.
            for (int i = 0; i < n; i++) w.Write((byte[])images[2 * i]);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Reads back what a .lnk says, following [MS-SHLLINK]: header, optional IDList, LinkInfo
    /// (Unicode local path when present), then the StringData flagged in the header.
    /// </summary>
    internal class ParsedLink
    {
        public uint FileSize;
        public string LocalBasePath, Name, RelativePath, WorkingDir, Arguments, IconLocation;

        public static ParsedLink Read(byte[] b)
        {
            // The first field is the header size, 0x4C, and the link CLSID follows it.
            Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
            byte[] clsid = new byte[16];
            Array.Copy(b, 4, clsid, 0, 16);
            Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(clsid));
            // LinkFlags sits at offset 20 and FileSize at 52.
            uint flags = BitConverter.ToUInt32(b, 20);
            ParsedLink p = new ParsedLink { FileSize = BitConverter.ToUInt32(b, 52) };
            int pos = 0x4C;
            // HasLinkTargetIDList: skip its 2-byte size and the list itself.
            if ((flags & 0x01) != 0) pos += 2 + BitConverter.ToUInt16(b, pos);
            Assert.True((flags & 0x02) != 0, "HasLinkInfo");
            int info = pos;
            int headerSize = BitConverter.ToInt32(b, info + 4);
            Assert.True((BitConverter.ToUInt32(b, info + 8) & 1) != 0, "VolumeIDAndLocalBasePath");
            // A LinkInfo header of 0x24 or more carries Unicode offsets; the one at 28 is the
            // Unicode local path.
            if (headerSize >= 0x24)
            {
                int at = info + BitConverter.ToInt32(b, info + 28);
                int end = at;
                while (b[end] != 0 || b[end + 1] != 0) end += 2;
                p.LocalBasePath = Encoding.Unicode.GetString(b, at, end - at);
            }
            else
            {
                int at = info + BitConverter.ToInt32(b, info + 16);
                // The ANSI path is read in the system code page up to its first zero byte.
                p.LocalBasePath = Encoding.Default.GetString(b, at, Array.IndexOf(b, (byte)0, at) - at);
            }
            // The first dword of LinkInfo is its total size, which skips the whole structure.
            pos += BitConverter.ToInt32(b, info);
            Assert.True((flags & 0x80) != 0, "IsUnicode");
            // StringData has a fixed order, and each string is present only when its flag is set,
            // so these calls must stay in this order.
            p.Name = Str(b, flags, 0x04, ref pos);
            p.RelativePath = Str(b, flags, 0x08, ref pos);
            p.WorkingDir = Str(b, flags, 0x10, ref pos);
            p.Arguments = Str(b, flags, 0x20, ref pos);
            p.IconLocation = Str(b, flags, 0x40, ref pos);
            return p;
        }

        private static string Str(byte[] b, uint flags, uint flag, ref int pos)
        {
            if ((flags & flag) == 0) return null;
            // The count is in UTF-16 units, not bytes, and no terminator follows.
            int chars = BitConverter.ToUInt16(b, pos);
            string s = Encoding.Unicode.GetString(b, pos + 2, chars * 2);
            pos += 2 + chars * 2;
            return s;
        }
    }
}
