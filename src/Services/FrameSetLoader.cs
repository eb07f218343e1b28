/*
 * Loads the frame files that FrameExtractor lists for a directory into frozen WPF bitmaps and
 * checks that all of them share the first frame's pixel size. It pulls each frame's alpha plane
 * and packs everything into a PetFrameSet. Every failure reaches the caller as a
 * PetDesktopException with a readable message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace PetDesktop.Services
{
    public static class FrameSetLoader
    {
        public static PetFrameSet Load(string directory)
        {
            string[] files = FrameExtractor.ListFrameFiles(directory);
            // An empty listing is an error rather than an empty set, so a returned set always
            // holds at least one frame. A blank directory is shown as a placeholder in the
            // message.
            if (files.Length == 0)
            {
                throw new PetDesktopException(
                    "帧目录中没有找到帧文件：" + (string.IsNullOrWhiteSpace(directory) ? "(未设置)" : directory) + Environment.NewLine +
                    "请先在主界面执行「生成帧序列」。");
            }

            var frames = new List<PetFrame>(files.Length);
            int width = 0;
            int height = 0;

            foreach (string path in files)
            {
                BitmapSource image;
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(path, UriKind.Absolute);
                    // OnLoad decodes the whole file during EndInit, so the file is not held open
                    // afterwards. IgnoreImageCache forces a fresh read even if this path was
                    // loaded before.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bmp.EndInit();
                    // Freezing makes the bitmap immutable, so it can be shared across threads.
                    bmp.Freeze();
                    image = bmp;
                }
                catch (Exception ex)
                {
                    throw new PetDesktopException(
                        "读取帧文件失败：" + Path.GetFileName(path) + Environment.NewLine + ex.Message, ex);
                }

                // Width stays zero until the first frame sets the expected size, and every later
                // frame must match it exactly.
                if (width == 0)
                {
                    width = image.PixelWidth;
                    height = image.PixelHeight;
                }
                else if (image.PixelWidth != width || image.PixelHeight != height)
                {
                    throw new PetDesktopException(
                        "帧尺寸不一致：" + Path.GetFileName(path) + " 是 " + image.PixelWidth + "×" + image.PixelHeight +
                        "，其余帧是 " + width + "×" + height + "。" + Environment.NewLine +
                        "请重新生成帧序列。");
                }

                int aw, ah;
                // The alpha plane comes back with its own dimensions, which are stored beside the
                // image.
                byte[] alpha = BitmapConvert.ExtractAlpha(image, out aw, out ah);
                frames.Add(new PetFrame { Image = image, Alpha = alpha, AlphaWidth = aw, AlphaHeight = ah });
            }

            return new PetFrameSet { Frames = frames, Width = width, Height = height };
        }
    }
}
