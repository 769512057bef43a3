using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace ZensaVo
{
    /// <summary>
    /// The app icon shipped inside the setup (manifest resource "app.ico") and reading images out
    /// of .ico bytes.
    /// </summary>
    public static class IcoUtil
    {
        /// <summary>
        /// Returns the bytes of the embedded app.ico, or null when the resource is missing.
        /// </summary>
        public static byte[] GetAppIconBytes()
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
            {
                if (s == null) return null;
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the image with the most pixels among the .ico's entries (the higher colour depth
        /// on a tie) as a new Bitmap, or null when the bytes are null, not an icon, hold no image
        /// or the chosen image cannot be decoded. Entries may be PNG or BMP (DIB) data.
        /// </summary>
        public static Bitmap LoadLargest(byte[] ico)
        {
            // ICONDIR: reserved 0, type 1 (icon), image count; then one 16-byte entry per image.
            if (ico == null || ico.Length < 6) return null;
            if (BitConverter.ToUInt16(ico, 0) != 0 || BitConverter.ToUInt16(ico, 2) != 1) return null;
            int count = BitConverter.ToUInt16(ico, 4);
            int best = -1;
            long bestArea = 0;
            int bestBits = 0;
            for (int i = 0; i < count; i++)
            {
                int e = 6 + i * 16;
                if (e + 16 > ico.Length) break;
                // A stored width or height of 0 means 256.
                int w = ico[e] == 0 ? 256 : ico[e];
                int h = ico[e + 1] == 0 ? 256 : ico[e + 1];
                int bits = BitConverter.ToUInt16(ico, e + 6);
                long size = BitConverter.ToUInt32(ico, e + 8);
                long offset = BitConverter.ToUInt32(ico, e + 12);
                if (size <= 0 || offset + size > ico.Length) continue;
                long area = (long)w * h;
                if (area > bestArea || (area == bestArea && bits > bestBits))
                {
                    best = i;
                    bestArea = area;
                    bestBits = bits;
                }
            }
            if (best < 0) return null;

            int be = 6 + best * 16;
            int len = (int)BitConverter.ToUInt32(ico, be + 8);
            int off = (int)BitConverter.ToUInt32(ico, be + 12);
            try
            {
                bool png = len >= 8 && ico[off] == 0x89 && ico[off + 1] == 'P' && ico[off + 2] == 'N' && ico[off + 3] == 'G';
                if (png)
                {
                    // GDI+ keeps reading the stream of a Bitmap, so the image is copied before the
                    // stream closes.
                    using (MemoryStream ms = new MemoryStream(ico, off, len))
                    using (Bitmap b = new Bitmap(ms))
                        return new Bitmap(b);
                }

                // A DIB entry is decoded by Icon from a one-image .ico made of this entry alone, so
                // Icon cannot pick a smaller size itself.
                byte[] one = new byte[6 + 16 + len];
                Array.Copy(ico, 0, one, 0, 6);
                one[4] = 1;
                one[5] = 0;
                Array.Copy(ico, be, one, 6, 12);
                BitConverter.GetBytes(22).CopyTo(one, 18);
                Array.Copy(ico, off, one, 22, len);
                using (MemoryStream ms = new MemoryStream(one))
                using (Icon icon = new Icon(ms))
                    return icon.ToBitmap();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
