/*
 * Renders text as a QR code PNG with QRCoder and loads it into a frozen WPF bitmap that other
 * threads can use.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace WelmeTor.Services;

public static class QrCodeService
{
    public static BitmapImage GenerateQrCode(string url)
    {
        using var generator = new QRCodeGenerator();
        // ECC level M, drawn in the brand's module colour on white with its
        // quiet zone.
        using var qrData = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M, forceUtf8: false);
        using var qrCode = new PngByteQRCode(qrData);
        var png = qrCode.GetGraphic(20, BrandPalette.QrModuleRgb(), new byte[] { 0xFF, 0xFF, 0xFF }, drawQuietZones: true);

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole PNG during EndInit, so disposing the stream right after is
        // fine; without it, the image would later read a closed stream.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        using (var stream = new MemoryStream(png))
        {
            bitmap.StreamSource = stream;
            bitmap.EndInit();
        }
        bitmap.Freeze();
        return bitmap;
    }
}
