/*
 * Draws a 12-frame animated GIF from a title and subtitle, and returns whether it succeeded. The
 * variant picks one of four three-colour palettes. In each frame the gradient angle turns and
 * three translucent circles move, and the title sits on a pale lower band beside a play glyph.
 * ToBitmapSource converts each GDI+ bitmap for the WPF GifBitmapEncoder, and the encoded bytes are
 * built in memory and patched before the file is written. Any exception, including a failed
 * directory creation or file write, makes Make return false instead of throwing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace NorroZa.Services
{
    public static class DemoVideo
    {
        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap allocates in ToBitmapSource.
        /// </summary>
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr hObject);

        public static bool Make(string path, string title, string subtitle, int width, int height, int variant)
        {
            try
            {
                int frames = 12;
                string[][] palettes = new string[][]
                {
                    new[]{"#7E93B8","#E8EEF8","#C98A4B"},
                    new[]{"#9DB8A5","#EEF2EA","#D9A28C"},
                    new[]{"#171A15","#4D5B4F","#E7DECF"},
                    new[]{"#D9A28C","#F7EDE7","#7E93B8"}
                };
                // Abs then modulo maps any variant to 0 to 3: variant -5 gives 5 % 4 = 1, the
                // second palette. int.MinValue makes Math.Abs throw, and the catch turns that into
                // false.
                string[] palette = palettes[Math.Abs(variant) % palettes.Length];
                Color c1 = ColorTranslator.FromHtml(palette[0]);
                Color c2 = ColorTranslator.FromHtml(palette[1]);
                Color c3 = ColorTranslator.FromHtml(palette[2]);
                var encoder = new GifBitmapEncoder();
                for (int f = 0; f < frames; f++)
                {
                    using (var bmp = new Bitmap(width, height))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            // The gradient angle grows 3 degrees per frame, from 35 at frame 0 to
                            // 68 at frame 11.
                            using (var gr = new LinearGradientBrush(new Rectangle(0,0,width,height), c2, c1, 35 + f * 3f))
                                g.FillRectangle(gr, 0,0,width,height);
                            // The value t runs from 0 to 11/12 and never reaches 1, so the last
                            // frame differs from the first and the loop does not repeat a frame.
                            double t = (double)f / frames;
                            using (var circle = new SolidBrush(Color.FromArgb(58, c3)))
                            using (var soft = new SolidBrush(Color.FromArgb(34, 255,255,255)))
                            {
                                // The large circle's centre slides from 0.2 to 0.75 of the width,
                                // and its height swings between 0.34 and 0.50 of the height over
                                // one sine cycle.
                                int bx = (int)(width * (0.2 + 0.6 * t));
                                int by = (int)(height * (0.42 + 0.08 * Math.Sin(t * Math.PI * 2)));
                                // The diameter is a fixed 160 px whatever the frame size, centred
                                // on (bx, by).
                                g.FillEllipse(circle, bx-80, by-80, 160, 160);
                                g.FillEllipse(soft, (int)(width*0.62), (int)(height*(0.18+0.1*t)), 120, 120);
                                g.FillEllipse(circle, (int)(width*(0.75-0.2*t)), (int)(height*0.7), 90, 90);
                            }
                            using (var mask = new SolidBrush(Color.FromArgb(92, 246,245,240)))
                                g.FillRectangle(mask, 0, (int)(height*0.64), width, (int)(height*0.36));
                            // Font sizes are in pixels and scale with width: a 1000 px frame gives
                            // 36 px for the title and 18 px for the subtitle.
                            using (var titleFont = new Font("Microsoft YaHei UI", width*0.036f, FontStyle.Bold, GraphicsUnit.Pixel))
                            using (var subFont = new Font("Microsoft YaHei UI", width*0.018f, FontStyle.Regular, GraphicsUnit.Pixel))
                            using (var dark = new SolidBrush(Color.FromArgb(225, 25,28,23)))
                            using (var mute = new SolidBrush(Color.FromArgb(170, 55,60,52)))
                            {
                                g.DrawString(title, titleFont, dark, new PointF(width*0.05f, height*0.72f));
                                g.DrawString(subtitle + " · 演示成片", subFont, mute, new PointF(width*0.05f, height*0.82f));
                            }
                            using (var border = new Pen(Color.FromArgb(130, 255,255,255), 2f))
                            {
                                // The play glyph is a 40 px ring placed 24 to 64 px from the right
                                // edge, with a triangle inside it.
                                g.DrawEllipse(border, width-64, 20, 40, 40);
                                using (var b = new SolidBrush(Color.FromArgb(210, 255,255,255)))
                                    g.FillPolygon(b, new[]{ new Point(width-50, 31), new Point(width-50, 49), new Point(width-36, 40) });
                            }
                        }
                        BitmapSource src = ToBitmapSource(bmp);
                        // Each frame shows for 13 hundredths of a second, the 130 ms GifPlayer uses.
                        var meta = new BitmapMetadata("gif");
                        meta.SetQuery("/grctlext/Delay", (ushort)13);
                        // Each frame carries its own metadata, so the delay is set per frame.
                        encoder.Frames.Add(BitmapFrame.Create(src, null, meta, null));
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                byte[] gif;
                // The GIF is encoded into memory first, because the loop block must be spliced
                // into the middle of the byte stream.
                using (var ms = new MemoryStream()) { encoder.Save(ms); gif = ms.ToArray(); }
                // The encoder writes no loop extension. A NETSCAPE2.0 block with a loop count of 0
                // after the screen descriptor and any global colour table makes the GIF loop.
                int at = 13 + ((gif[10] & 0x80) != 0 ? 3 << ((gif[10] & 7) + 1) : 0);
                // Application extension with an 11-byte "NETSCAPE2.0" id, a 3-byte sub-block (id
                // 1, loop count 0 little-endian) and a terminator.
                byte[] loop = { 0x21, 0xFF, 0x0B, (byte)'N', (byte)'E', (byte)'T', (byte)'S', (byte)'C', (byte)'A', (byte)'P', (byte)'E', (byte)'2', (byte)'.', (byte)'0', 0x03, 0x01, 0x00, 0x00, 0x00 };
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Writes everything before the split point, then the loop block, then the rest
                    // of the encoder's output, so the file is the encoder's GIF plus 19 bytes.
                    fs.Write(gif, 0, at);
                    fs.Write(loop, 0, loop.Length);
                    fs.Write(gif, at, gif.Length - at);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses a temporary GDI handle. The finally block releases it whether or not the conversion
        /// throws. Freeze makes the result read-only so the encoder can keep it after the Bitmap is
        /// disposed.
        /// </summary>
        private static BitmapSource ToBitmapSource(Bitmap bmp)
        {
            IntPtr h = bmp.GetHbitmap();
            try
            {
                var src = Imaging.CreateBitmapSourceFromHBitmap(h, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                src.Freeze();
                return src;
            }
            finally { DeleteObject(h); }
        }
    }
}
