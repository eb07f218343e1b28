/*
 * Holds the pet's persisted settings with the chroma key options as one nested object; Normalize
 * clamps each numeric setting into a fixed range and passes the key options to their own
 * Normalize.
 */
using System;

namespace PetDesktop.Models
{
    /// <summary>保存在 settings.json 中的全部用户设置。</summary>
    public class PetSettings
    {
        public string VideoPath { get; set; }
        public string FramesDirectory { get; set; }
        public ChromaKeyOptions ChromaKey { get; set; } = new ChromaKeyOptions();
        public int FrameCount { get; set; } = 36;
        public AlignAnchor Anchor { get; set; } = AlignAnchor.BottomCenter;
        public double FirstFrameDirectionDegrees { get; set; }
        public double FollowSpeed { get; set; } = 1.0;
        public double PetSize { get; set; } = 200;
        public double PetLeft { get; set; }
        public double PetTop { get; set; }
        public bool HasPetPosition { get; set; }
        public bool PetVisible { get; set; }

        /// <summary>
        /// Brings each value into the range of its control in MainWindow, and fills a ChromaKey that
        /// a hand-edited settings.json left null.
        /// </summary>
        public void Normalize()
        {
            // This has to run before the next line, since calling Normalize on a null ChromaKey
            // would throw.
            if (ChromaKey == null) ChromaKey = new ChromaKeyOptions();
            ChromaKey.Normalize();
            // Out-of-range counts are pinned, not rejected: 0 becomes 4 and 200 becomes 120.
            FrameCount = Math.Max(4, Math.Min(120, FrameCount));
            // The angle is clamped, not wrapped, so 360 becomes 359 rather than 0.
            FirstFrameDirectionDegrees = Math.Max(0, Math.Min(359, FirstFrameDirectionDegrees));
            // A speed of 0 becomes 0.2.
            FollowSpeed = Math.Max(0.2, Math.Min(3, FollowSpeed));
            PetSize = Math.Max(64, Math.Min(512, PetSize));
        }
    }
}
