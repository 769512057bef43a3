using System;
using System.IO;
using System.Text;

namespace ZensaVo
{
    /// <summary>
    /// Writes Windows shortcuts (.lnk) in the Shell Link binary format ([MS-SHLLINK]) directly,
    /// with no COM: a ShellLinkHeader, a LinkInfo holding the target's local path (ANSI and
    /// Unicode), and the description, working folder and icon as StringData.
    /// </summary>
    public static class ShellLink
    {
        // LinkFlags
        private const uint HasLinkInfo = 0x00000002;
        private const uint HasName = 0x00000004;
        private const uint HasWorkingDir = 0x00000010;
        private const uint HasIconLocation = 0x00000040;
        private const uint IsUnicode = 0x00000080;

        private const uint VolumeIDAndLocalBasePath = 0x00000001;
        private const uint DriveFixed = 3;
        private const uint SwShowNormal = 1;

        /// <summary>
        /// Writes the shortcut at `lnkPath`, replacing any file there and creating its folder.
        /// </summary>
        public static void Create(string lnkPath, string target, string workDir, string iconPath, string description)
        {
            string dir = Path.GetDirectoryName(lnkPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                WriteHeader(w, target);
                WriteLinkInfo(w, target);
                // StringData follows in the fixed order NAME, (RELATIVE_PATH), WORKING_DIR,
                // (ARGUMENTS), ICON_LOCATION; only the ones flagged in the header are present.
                WriteString(w, description);
                WriteString(w, workDir);
                WriteString(w, iconPath);
                // No ExtraData blocks: just the terminal block.
                w.Write((uint)0);
                w.Flush();
                File.WriteAllBytes(lnkPath, ms.ToArray());
            }
        }

        private static void WriteHeader(BinaryWriter w, string target)
        {
            FileInfo fi = new FileInfo(target);
            bool exists = fi.Exists;

            w.Write((uint)0x4C);                                                   // HeaderSize
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray()); // LinkCLSID
            w.Write(HasLinkInfo | HasName | HasWorkingDir | HasIconLocation | IsUnicode);
            w.Write(exists ? (uint)fi.Attributes : 0u);                             // FileAttributes
            w.Write(exists ? fi.CreationTimeUtc.ToFileTimeUtc() : 0L);
            w.Write(exists ? fi.LastAccessTimeUtc.ToFileTimeUtc() : 0L);
            w.Write(exists ? fi.LastWriteTimeUtc.ToFileTimeUtc() : 0L);
            w.Write(exists ? (uint)fi.Length : 0u);                                 // FileSize (low 32 bits)
            w.Write(0);                                                            // IconIndex
            w.Write(SwShowNormal);                                                 // ShowCommand
            w.Write((ushort)0);                                                    // HotKey
            w.Write((ushort)0);                                                    // Reserved1
            w.Write(0u);                                                           // Reserved2
            w.Write(0u);                                                           // Reserved3
        }

        /// <summary>
        /// LinkInfo with a 0x24-byte header, so the Unicode path offsets are present and a path
        /// with Chinese characters survives whatever the ANSI code page is.
        /// </summary>
        private static void WriteLinkInfo(BinaryWriter w, string target)
        {
            // VolumeID: size, drive type, serial number, label offset, empty ANSI label.
            byte[] volume = new byte[0x11];
            BitConverter.GetBytes(volume.Length).CopyTo(volume, 0);
            BitConverter.GetBytes(DriveFixed).CopyTo(volume, 4);
            BitConverter.GetBytes(0x10).CopyTo(volume, 12);

            byte[] ansiPath = NullTerminated(Encoding.Default.GetBytes(target), 1);
            byte[] ansiSuffix = new byte[1];
            byte[] uniPath = NullTerminated(Encoding.Unicode.GetBytes(target), 2);
            byte[] uniSuffix = new byte[2];

            const int headerSize = 0x24;
            int volumeOffset = headerSize;
            int pathOffset = volumeOffset + volume.Length;
            int suffixOffset = pathOffset + ansiPath.Length;
            int uniPathOffset = suffixOffset + ansiSuffix.Length;
            int uniSuffixOffset = uniPathOffset + uniPath.Length;
            int total = uniSuffixOffset + uniSuffix.Length;

            w.Write(total);                     // LinkInfoSize
            w.Write(headerSize);                // LinkInfoHeaderSize
            w.Write(VolumeIDAndLocalBasePath);  // LinkInfoFlags
            w.Write(volumeOffset);
            w.Write(pathOffset);
            w.Write(0);                         // CommonNetworkRelativeLinkOffset
            w.Write(suffixOffset);
            w.Write(uniPathOffset);
            w.Write(uniSuffixOffset);
            w.Write(volume);
            w.Write(ansiPath);
            w.Write(ansiSuffix);
            w.Write(uniPath);
            w.Write(uniSuffix);
        }

        /// <summary>
        /// A StringData entry: the count of UTF-16 characters, then the characters with no
        /// terminating null.
        /// </summary>
        private static void WriteString(BinaryWriter w, string s)
        {
            s = s ?? "";
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        private static byte[] NullTerminated(byte[] b, int nulls)
        {
            byte[] r = new byte[b.Length + nulls];
            Array.Copy(b, r, b.Length);
            return r;
        }
    }
}
