using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;

namespace PetDesktop.Services
{
    /// <summary>OpenCV 图像与 WPF 位图之间的转换。</summary>
    public static class BitmapConvert
    {
        /// <summary>
        /// Copies an 8-bit one-channel mask (shown as grey) or a BGRA image (shown with its
        /// transparency) into a frozen bitmap, so the caller may dispose the Mat right after.
        /// </summary>
        public static BitmapSource ToBitmapSource(Mat mat)
        {
            PixelFormat format = mat.Channels() == 1 ? PixelFormats.Gray8 : PixelFormats.Bgra32;
            int stride = (int)mat.Step();
            // Create copies the buffer, so the bitmap does not depend on the Mat's memory.
            var bitmap = BitmapSource.Create(mat.Width, mat.Height, 96, 96, format, null, mat.Data, stride * mat.Height, stride);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Returns the alpha cache that PetFrame describes: byte [y * width + x], 0 transparent and
        /// 255 opaque.
        /// </summary>
        public static byte[] ExtractAlpha(BitmapSource image, out int width, out int height)
        {
            width = image.PixelWidth;
            height = image.PixelHeight;
            // 解码器可能给出 Bgr32、Pbgra32 或索引色，统一转成 Bgra32 后第四个字节就是 alpha。
            BitmapSource bgra = image.Format == PixelFormats.Bgra32
                ? image
                : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            var pixels = new byte[width * height * 4];
            bgra.CopyPixels(pixels, width * 4, 0);

            var alpha = new byte[width * height];
            for (int i = 0; i < alpha.Length; i++)
                alpha[i] = pixels[i * 4 + 3];
            return alpha;
        }
    }
}
