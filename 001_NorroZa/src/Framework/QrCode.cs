using QRCoder;

namespace NorroZa.Framework
{
    /// <summary>二维码：由 QRCoder 生成 PNG 图片字节。</summary>
    public static class QrCode
    {
        /// <summary>
        /// PNG bytes of the QR code for text (error correction level M), scale pixels per
        /// module.
        /// </summary>
        public static byte[] EncodePng(string text, int scale)
        {
            using (var gen = new QRCodeGenerator())
            using (QRCodeData data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
            using (var png = new PngByteQRCode(data))
            {
                return png.GetGraphic(scale);
            }
        }
    }
}
