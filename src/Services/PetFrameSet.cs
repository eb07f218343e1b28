using System.Collections.Generic;

namespace PetDesktop.Services
{
    /// <summary>一帧 = 显示图像（用于 WPF Image 控件） + 用于像素命中测试的 alpha 缓存。</summary>
    public sealed class PetFrame
    {
        public System.Windows.Media.Imaging.BitmapSource Image;
        /// <summary>byte [y * AlphaWidth + x]，0 = 透明，255 = 不透明。</summary>
        public byte[] Alpha;
        public int AlphaWidth, AlphaHeight;
    }

    /// <summary>一组已加载的帧及其缓存 alpha。</summary>
    public sealed class PetFrameSet
    {
        public IList<PetFrame> Frames;
        public int Width, Height;
        /// <summary>
        /// Count reads Frames directly, so Frames must be assigned before Count is used.
        /// </summary>
        public int Count => Frames.Count;
    }
}
