/*
 * Plain data written beside the frame files as frameset.json; the tests read it back with
 * SettingsStore.ReadJson and compare it with the frames on disk.
 */
namespace PetDesktop.Models
{
    /// <summary>随帧序列写出的 frameset.json：记录来源视频、尺寸、对齐锚点与抠像参数。</summary>
    public class FrameSetManifest
    {
        public string SourceVideo { get; set; }
        public int FrameCount { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// AnchorX and AnchorY hold the one point where the figure's anchor sits in every written
        /// frame, within half a pixel by the extractor tests.
        /// </summary>
        public double AnchorX { get; set; }
        public double AnchorY { get; set; }
        public string Anchor { get; set; }
        public ChromaKeyOptions ChromaKey { get; set; }
        public string GeneratedAt { get; set; }
    }
}
