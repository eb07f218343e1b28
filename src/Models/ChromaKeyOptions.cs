using System;

namespace PetDesktop.Models
{
    /// <summary>
    /// HSV 绿幕参数，取值尺度与 OpenCV 相同：色相 0–179，饱和度与明度 0–255。
    /// </summary>
    public class ChromaKeyOptions
    {
        public int HueMin { get; set; } = 35;
        public int HueMax { get; set; } = 85;
        public int SaturationMin { get; set; } = 60;
        public int ValueMin { get; set; } = 50;
        public int FeatherRadius { get; set; } = 1;
        public int DespeckleSize { get; set; } = 3;
        public bool KeepLargestComponentOnly { get; set; } = true;
        public bool SuppressSpill { get; set; } = true;

        /// <summary>
        /// Brings each value into the range of its slider in MainWindow, so a hand-edited or old
        /// settings file can't hand OpenCV an impossible threshold.
        /// </summary>
        public void Normalize()
        {
            HueMin = Math.Max(0, Math.Min(179, HueMin));
            HueMax = Math.Max(0, Math.Min(179, HueMax));
            SaturationMin = Math.Max(0, Math.Min(255, SaturationMin));
            ValueMin = Math.Max(0, Math.Min(255, ValueMin));
            FeatherRadius = Math.Max(0, Math.Min(20, FeatherRadius));
            DespeckleSize = Math.Max(0, Math.Min(20, DespeckleSize));
            // 与界面一致：色相下限不高于上限，避免空区间。
            if (HueMin > HueMax) HueMax = HueMin;
        }

        /// <summary>All members are values, so a shallow copy is independent of the original.</summary>
        public ChromaKeyOptions Clone()
        {
            return (ChromaKeyOptions)MemberwiseClone();
        }
    }
}
