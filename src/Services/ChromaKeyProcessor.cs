/*
 * Turns a BGR frame into a transparent BGRA image by treating pixels whose HSV colour falls inside
 * a configured band as background. BuildAlpha produces an 8-bit mask and can then clean it with
 * morphology, drop all but the largest blob and feather its edge. Compose optionally pulls excess
 * green down and merges the mask in as the fourth channel, and Apply chains the two. AutoSample
 * estimates a band from the frame's border strips, giving options that BuildAlpha can use.
 */
using System;
using OpenCvSharp;
using PetDesktop.Models;

namespace PetDesktop.Services
{
    /// <summary>
    /// 按 HSV 色域阈值将视频帧中的背景抠除，生成带透明通道的图像。
    /// </summary>
    public static class ChromaKeyProcessor
    {
        /// <summary>Alpha 通道二值化阈值（128 = 半透明临界，超过即视为前景）。</summary>
        public const int SolidThreshold = 128;

        /// <summary>
        /// 生成单帧的 alpha 通道（8-bit）。255 表示完全不透明（前景），0 表示完全透明（背景已被抠除）。
        /// 返回值由调用方负责释放。
        /// </summary>
        public static Mat BuildAlpha(Mat bgr, ChromaKeyOptions options)
        {
            // A null or empty frame is rejected before any OpenCV call runs on it.
            if (bgr == null || bgr.Empty())
                throw new PetDesktopException("抠像失败：输入图像为空。");
            // Normalize runs on the caller's options object itself, not on a copy, before any of
            // its fields are read.
            options.Normalize();

            // alpha is created outside the try so the catch can dispose it; on success the caller
            // takes ownership.
            var alpha = new Mat();
            try
            {
                using (var hsv = new Mat())
                using (var mask = new Mat())
                {
                    Cv2.CvtColor(bgr, hsv, ColorConversionCodes.BGR2HSV);
                    // In OpenCV's 8-bit HSV, hue spans 0 to 179 and saturation and value span 0 to
                    // 255. The band has a lower bound on all three channels but an upper bound
                    // only on hue, so a brighter or more saturated pixel of a matching hue still
                    // counts as screen.
                    var lower = new Scalar(options.HueMin, options.SaturationMin, options.ValueMin);
                    var upper = new Scalar(options.HueMax, 255, 255);
                    Cv2.InRange(hsv, lower, upper, mask);
                    // InRange 给出"是绿幕"的区域，取反得到前景 alpha。
                    Cv2.BitwiseNot(mask, alpha);
                }

                if (options.DespeckleSize > 0)
                {
                    // OR with 1 rounds even sizes up and leaves odd sizes alone: 4 gives 5, and 5
                    // stays 5.
                    int kSize = options.DespeckleSize | 1;          // 开运算核必须是正奇数
                    using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(kSize, kSize)))
                    {
                        // 先开运算去掉孤立噪点，再闭运算填平细小空洞
                        Cv2.MorphologyEx(alpha, alpha, MorphTypes.Open, kernel, iterations: 1);
                        Cv2.MorphologyEx(alpha, alpha, MorphTypes.Close, kernel, iterations: 1);
                    }
                }

                // This runs after despeckling, so the area comparison sees the cleaned mask.
                if (options.KeepLargestComponentOnly)
                    KeepLargestComponent(alpha);

                if (options.FeatherRadius > 0)
                {
                    // 先腐蚀收紧边界，再高斯模糊让形状边缘有真实过渡
                    int r = options.FeatherRadius;
                    // r = 3 gives k = 7. Eroding with that ellipse pulls the edge in by about r
                    // pixels, then the blur of the same size spreads it back out as a soft ramp.
                    int k = r * 2 + 1;
                    using (var tight = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(k, k)))
                        Cv2.Erode(alpha, alpha, tight, iterations: 1);
                    // Reflect101 mirrors the image at its borders, so a foreground that touches
                    // the frame edge is not blurred against an outside value.
                    Cv2.GaussianBlur(alpha, alpha, new Size(k, k), 0, 0, BorderTypes.Reflect101);
                }

                return alpha;
            }
            catch
            {
                // Any OpenCV failure disposes the partly built mask before rethrowing, so the
                // caller never receives a half-made result.
                alpha.Dispose();
                throw;
            }
        }

        /// <summary>
        /// 一步到位：抠像 + 合成出 BGRA（第四通道为 alpha）。
        /// 当 <paramref name="options"/>.SuppressSpill 为 true 时，自动抑制残留绿边。
        /// </summary>
        public static Mat Apply(Mat bgr, ChromaKeyOptions options)
        {
            // The mask is only needed while composing, so it is disposed here and the caller owns
            // just the BGRA result.
            using (var alpha = BuildAlpha(bgr, options))
                return Compose(bgr, alpha, options.SuppressSpill);
        }

        /// <summary>把原始帧与 alpha 合成为 BGRA 四通道图像。</summary>
        public static Mat Compose(Mat bgr, Mat alpha, bool suppressSpill)
        {
            // Split yields the planes in B, G, R order, so planes[0] is blue and planes[2] is red.
            // The finally block disposes each of them after the merge.
            Mat[] planes = Cv2.Split(bgr);
            try
            {
                if (suppressSpill)
                {
                    // 对绿色分量高于 (R+B)/2 的像素做溢色抑制：把绿色分量压成 (R+B)/2
                    using (var limit = new Mat())
                    using (var spilled = new Mat())
                    {
                        Cv2.AddWeighted(planes[0], 0.5, planes[2], 0.5, 0, limit);
                        // Example: B 40, G 200, R 60 gives a limit of 50. G exceeds it, so the
                        // mask is set and G becomes 50. A pixel whose G is at or below its limit
                        // keeps its value.
                        Cv2.Compare(planes[1], limit, spilled, CmpTypes.GT);
                        limit.CopyTo(planes[1], spilled);
                    }
                }

                var output = new Mat();
                // Merge needs every plane at the same depth, so the alpha is brought to 8 bits.
                // EnsureGray8 always returns a new Mat, which this using disposes without touching
                // the caller's alpha.
                using (var a = EnsureGray8(alpha))
                    Cv2.Merge(new[] { planes[0], planes[1], planes[2], a }, output);
                return output;
            }
            finally
            {
                foreach (var p in planes)
                    p.Dispose();
            }
        }

        private static Mat EnsureGray8(Mat alpha)
        {
            // An alpha already of type CV_8UC1 is cloned rather than returned, so the caller can
            // dispose the result independently of the input.
            if (alpha.Type() == MatType.CV_8UC1)
                return alpha.Clone();
            var converted = new Mat();
            alpha.ConvertTo(converted, MatType.CV_8UC1);
            return converted;
        }

        /// <summary>只保留面积最大的前景连通域，常用于把角落的噪点一次性赶走。</summary>
        private static void KeepLargestComponent(Mat alpha)
        {
            using (var binary = new Mat())
            {
                // Threshold at SolidThreshold - 1 with Binary maps values above 127 to 255 and the
                // rest to 0, so only alpha of 128 or more counts as foreground.
                Cv2.Threshold(alpha, binary, SolidThreshold - 1, 255, ThresholdTypes.Binary);
                using (var labels = new Mat())
                using (var stats = new Mat())
                using (var centroids = new Mat())
                {
                    // The returned count includes label 0 for the background. A count of 2 or
                    // fewer therefore means at most one foreground blob and nothing to remove.
                    int count = Cv2.ConnectedComponentsWithStats(binary, labels, stats, centroids);
                    if (count <= 2)
                        return;

                    int best = -1, bestArea = 0;
                    // The loop starts at 1 to skip the background label. On equal areas the lower
                    // label wins, because only a strictly larger area replaces best.
                    for (int i = 1; i < count; i++)
                    {
                        int area = stats.Get<int>(i, (int)ConnectedComponentsTypes.Area);
                        if (area > bestArea)
                        {
                            bestArea = area;
                            best = i;
                        }
                    }
                    if (best < 0)
                        return;

                    using (var keep = new Mat())
                    {
                        // labels holds 32-bit component numbers, and InRange with equal bounds
                        // marks exactly the winning label as 255. The AND then zeroes alpha
                        // everywhere else while keeping the soft values inside that blob.
                        Cv2.InRange(labels, new Scalar(best), new Scalar(best), keep);
                        Cv2.BitwiseAnd(alpha, keep, alpha);
                    }
                }
            }
        }

        /// <summary>
        /// 根据预览帧边缘区域的颜色均值与标准差，自动估算绿幕的 HSV 阈值范围。
        /// </summary>
        public static ChromaKeyOptions AutoSample(Mat bgr, ChromaKeyOptions template)
        {
            if (bgr == null || bgr.Empty())
                throw new PetDesktopException("自动取样失败：当前没有可用的预览帧。");

            // The template is cloned, or defaults are created when it is null, so the caller's
            // options are not changed.
            var options = template?.Clone() ?? new ChromaKeyOptions();
            using (var hsv = new Mat())
            using (var roiMask = new Mat(bgr.Rows, bgr.Cols, MatType.CV_8UC1, Scalar.All(0)))
            {
                Cv2.CvtColor(bgr, hsv, ColorConversionCodes.BGR2HSV);

                // 取图像上、左、右三侧的外围区域做背景取样
                int marginX = Math.Max(4, bgr.Cols / 20);
                // Each strip is one twentieth of the frame's size but at least 4 pixels: a 640×480
                // frame gives 32-pixel side strips and a 24-pixel top strip. The bottom edge is
                // not sampled.
                int marginY = Math.Max(4, bgr.Rows / 20);
                using (var top = roiMask[new Rect(0, 0, bgr.Cols, marginY)])
                using (var left = roiMask[new Rect(0, 0, marginX, bgr.Rows)])
                using (var right = roiMask[new Rect(bgr.Cols - marginX, 0, marginX, bgr.Rows)])
                {
                    top.SetTo(Scalar.All(255));
                    left.SetTo(Scalar.All(255));
                    right.SetTo(Scalar.All(255));
                }

                // Only the masked border pixels feed the mean and standard deviation, which come
                // out as one value each for H, S and V.
                Cv2.MeanStdDev(hsv, out Scalar mean, out Scalar stdDev, roiMask);

                // Example: a mean hue of 60 with a deviation of 4 gives HueMin 60 - 12 - 2 = 46
                // and HueMax 60 + 12 + 2 = 74.
                options.HueMin = (int)Math.Round(mean.Val0 - 3.0 * stdDev.Val0) - 2;
                options.HueMax = (int)Math.Round(mean.Val0 + 3.0 * stdDev.Val0) + 2;
                options.SaturationMin = (int)Math.Round(mean.Val1 - 2.5 * stdDev.Val1);
                options.ValueMin = (int)Math.Round(mean.Val2 - 2.5 * stdDev.Val2);

                // 饱和度 / 明度下限不得过低：低饱和的偏灰前景极易被抠掉
                if (options.SaturationMin < 15) options.SaturationMin = 15;
                // These floors are applied before Normalize, so a grey or dark border cannot drive
                // the minimums low enough to key out neutral foreground.
                if (options.ValueMin < 30) options.ValueMin = 30;

                options.Normalize();
            }
            return options;
        }
    }
}
