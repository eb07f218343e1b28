/*
 * Reads frames from a video with OpenCV, keys them through ChromaKeyProcessor, and writes an
 * aligned PNG sequence plus a JSON manifest to a folder. VideoSource wraps each VideoCapture and
 * first copies a path containing non-ASCII characters to a temporary file. Probe reports size,
 * rate and length. LoadPreviewFrames and Extract both pick evenly spaced frame numbers with
 * BuildSchedule and decode forward through ReadScheduled. Extract works in two passes: it first
 * keys every scheduled frame and keeps it as PNG bytes with its anchor point, then shifts each
 * frame so its anchor lands on the mean anchor, replaces the old frame files and writes the
 * manifest last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;
using PetDesktop.Models;

namespace PetDesktop.Services
{
    /// <summary>
    /// Plain holder filled by Probe; DurationSeconds is 0 when the frame rate is unknown.
    /// </summary>
    public class VideoInfo
    {
        public int Width, Height;
        public double Fps;
        public int FrameCount;
        public double DurationSeconds;

        /// <summary>
        /// Uses the current culture, so the decimal separator in the fps and seconds follows the
        /// user's settings.
        /// </summary>
        public override string ToString()
            => string.Format(CultureInfo.CurrentCulture, "{0}×{1}　{2:0.##} fps　{3} 帧　{4:0.0} 秒",
                Width, Height, Fps, FrameCount, DurationSeconds);
    }

    /// <summary>
    /// Current runs from 0 up to Total. Extract sets Total to twice the requested frame count, with
    /// the first half covering keying and the second half writing.
    /// </summary>
    public class ExtractionProgress
    {
        public int Current, Total;
        public string Message;
    }

    /// <summary>
    /// 管理 VideoCapture 的生命周期。OpenCvSharp 在路径含非 ASCII 字符时会静默打开失败，
    /// 因此先复制到临时 ASCII 路径。
    /// </summary>
    internal sealed class VideoSource : IDisposable
    {
        /// <summary>
        /// Null unless the path needed an ASCII copy; Dispose deletes a file only when this is set.
        /// </summary>
        private readonly string _tempCopy;
        public VideoCapture Capture { get; private set; }

        public VideoSource(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new PetDesktopException("请先选择视频文件。");
            if (!File.Exists(path))
                throw new PetDesktopException("视频文件不存在：" + path);

            string openPath = path;
            if (NeedsAsciiCopy(path))
            {
                try
                {
                    string tempDir = Path.Combine(Path.GetTempPath(), "PetDesktop");
                    Directory.CreateDirectory(tempDir);
                    // Each source gets its own temp file, so a preview and an extraction can run at once.
                    // The original extension is kept.
                    _tempCopy = Path.Combine(tempDir, "source_" + Guid.NewGuid().ToString("N") + Path.GetExtension(path));
                    File.Copy(path, _tempCopy, overwrite: true);
                    openPath = _tempCopy;
                }
                catch (Exception ex)
                {
                    throw new PetDesktopException(
                        "视频路径包含非 ASCII 字符，复制到临时目录时失败：" + ex.Message, ex);
                }
            }

            Capture = new VideoCapture(openPath, VideoCaptureAPIs.ANY);
            if (!Capture.IsOpened())
            {
                // A constructor that throws is never disposed by the caller's using block, so the
                // capture and the temp copy are released here.
                Dispose();
                throw new PetDesktopException(
                    "无法打开视频：" + path + Environment.NewLine +
                    "请确认文件未损坏，且输出目录下存在 opencv_videoio_ffmpeg450_64.dll（由 NuGet 自动复制）。");
            }
        }

        /// <summary>
        /// Any character above 0x7F, that is anything outside 7-bit ASCII, triggers the copy.
        /// </summary>
        private static bool NeedsAsciiCopy(string path) => path.Any(c => c > 0x7F);

        /// <summary>
        /// Dispose can run more than once, because Capture is set to null after its first release.
        /// A temp file that cannot be deleted is left in place without an error.
        /// </summary>
        public void Dispose()
        {
            if (Capture != null)
            {
                Capture.Dispose();
                Capture = null;
            }
            if (_tempCopy != null)
            {
                try { if (File.Exists(_tempCopy)) File.Delete(_tempCopy); }
                catch { /* 临时文件残留不影响后续操作 */ }
            }
        }
    }

    public static class FrameExtractor
    {
        public const string FrameFilePrefix = "frame_";
        public const string ManifestFileName = "frameset.json";

        /// <summary>读取视频的分辨率、帧率与时长（部分编码下 FrameCount 不可靠，会逐帧计数兜底）。</summary>
        public static VideoInfo Probe(string videoPath)
        {
            // The using releases the capture and any temp copy even when the checks below throw.
            using (var src = new VideoSource(videoPath))
            {
                var cap = src.Capture;
                var info = new VideoInfo
                {
                    Width = (int)cap.Get(VideoCaptureProperties.FrameWidth),
                    Height = (int)cap.Get(VideoCaptureProperties.FrameHeight),
                    Fps = cap.Get(VideoCaptureProperties.Fps),
                    FrameCount = (int)cap.Get(VideoCaptureProperties.FrameCount)
                };

                // A count of zero or less from the container triggers a full decode in
                // CountFrames, which costs as much as reading the whole video.
                if (info.FrameCount <= 0)
                    info.FrameCount = CountFrames(cap);

                if (info.Width <= 0 || info.Height <= 0 || info.FrameCount <= 0)
                    throw new PetDesktopException("视频信息读取失败：未能解析出有效的画面尺寸或帧数。");

                // Example: 300 frames at 30 fps give 10 seconds. A rate of 0.01 or less yields 0
                // instead of a huge or infinite value.
                info.DurationSeconds = info.Fps > 0.01 ? info.FrameCount / info.Fps : 0;
                return info;
            }
        }

        /// <summary>逐帧计数：部分编码下 CAP_PROP_FRAME_COUNT 会返回 0。</summary>
        private static int CountFrames(VideoCapture cap)
        {
            // Reads until the first failed or empty frame, so the count is the number of frames
            // that actually decode.
            int n = 0;
            using (var tmp = new Mat())
                while (cap.Read(tmp) && !tmp.Empty())
                    n++;
            // Seeking back to frame 0 lets the next reader of this capture start at the beginning.
            // ReadScheduled depends on that, because it counts frame numbers from its own first
            // read.
            cap.Set(VideoCaptureProperties.PosFrames, 0);
            return n;
        }

        /// <summary>
        /// 均匀抽取少量帧用于设置面板的实时预览（不落盘，速度快、内存小）。
        /// 视频解码是顺序的：抽帧必须沿帧号递增读取，否则 PosFrames 的 seek 容易定位偏差。
        /// </summary>
        public static List<Mat> LoadPreviewFrames(string videoPath, int count, CancellationToken token)
        {
            // On success the caller owns every frame cloned into result. The catch disposes them
            // all if anything fails, including cancellation.
            var result = new List<Mat>();
            try
            {
                using (var src = new VideoSource(videoPath))
                {
                    var cap = src.Capture;
                    int total = (int)cap.Get(VideoCaptureProperties.FrameCount);
                    if (total <= 0)
                        total = CountFrames(cap);
                    if (total <= 0)
                        throw new PetDesktopException("视频中没有解码出任何一帧，文件可能已损坏或编码不受支持。");

                    var schedule = BuildSchedule(total, count);
                    // ReadScheduled passes one reused buffer, so each frame is cloned before the
                    // next read overwrites it.
                    ReadScheduled(cap, schedule, token, (i, frame) => result.Add(frame.Clone()));
                }

                // ReadScheduled throws when the very first read fails, so this check catches an
                // empty schedule, such as a count of 0.
                if (result.Count == 0)
                    throw new PetDesktopException("视频中没有解码出任何一帧，文件可能已损坏或编码不受支持。");
                return result;
            }
            catch
            {
                foreach (var m in result)
                    m.Dispose();
                throw;
            }
        }

        /// <summary>
        /// 执行完整的抠像流程：逐帧抠像 → 计算锚点 → 编码为 PNG → 统一对齐 →
        /// 写出 frame_XXXX.png 与 frameset.json。
        /// </summary>
        public static FrameSetManifest Extract(
            string videoPath,
            string outputDirectory,
            int frameCount,
            ChromaKeyOptions chromaKey,
            AlignAnchor anchorMode,
            IProgress<ExtractionProgress> progress,
            CancellationToken token)
        {
            // Fewer than 4 frames is rejected before any directory or video is touched.
            if (frameCount < 4)
                throw new PetDesktopException("帧数至少为 4。");
            if (string.IsNullOrWhiteSpace(outputDirectory))
                throw new PetDesktopException("请先指定帧输出目录。");

            try { Directory.CreateDirectory(outputDirectory); }
            catch (Exception ex)
            { throw new PetDesktopException("无法创建输出目录：" + ex.Message, ex); }

            // Normalize runs on the clone, so chromaKey is left as passed and the manifest records
            // the values actually used.
            var options = chromaKey.Clone();
            options.Normalize();

            // width and height come from the first delivered frame and stay 0 if none arrives.
            // anchors and encoded grow in step, with one entry per keyed frame.
            int width = 0, height = 0;
            var anchors = new List<Point2d>();
            var encoded = new List<byte[]>();

            using (var src = new VideoSource(videoPath))
            {
                var cap = src.Capture;
                int total = (int)cap.Get(VideoCaptureProperties.FrameCount);
                if (total <= 0)
                    total = CountFrames(cap);
                if (total <= 0)
                    throw new PetDesktopException("视频中没有解码出任何一帧，文件可能已损坏或编码不受支持。");

                var schedule = BuildSchedule(total, frameCount);

                ReadScheduled(cap, schedule, token, (i, frame) =>
                {
                    // Keying reports i out of frameCount * 2, so it fills only the first half of
                    // the progress range.
                    Report(progress, i, frameCount * 2, "正在抠像 " + (i + 1) + "/" + frameCount);

                    if (width == 0)
                    {
                        width = frame.Width;
                        height = frame.Height;
                    }

                    // The alpha and the composed image are disposed at the end of each callback;
                    // only the anchor and the PNG bytes carry over to the second pass.
                    using (var alpha = ChromaKeyProcessor.BuildAlpha(frame, options))
                    using (var bgra = ChromaKeyProcessor.Compose(frame, alpha, options.SuppressSpill))
                    {
                        // The anchor is taken from the unshifted alpha, so it records where the
                        // subject sits in the original frame.
                        anchors.Add(ComputeAnchor(alpha, anchorMode, width, height));

                        byte[] png;
                        Cv2.ImEncode(".png", bgra, out png);
                        if (png == null || png.Length == 0)
                            throw new PetDesktopException("第 " + (i + 1) + " 帧编码 PNG 失败。");
                        encoded.Add(png);
                    }
                });
            }

            // encoded can be shorter than frameCount when the video ends before the schedule does;
            // having zero frames is an error.
            if (encoded.Count == 0)
                throw new PetDesktopException("没有成功生成任何一帧，请检查视频文件与绿幕参数。");

            // 所有帧统一平移到参考锚点的均值位置，消除姿态偏移
            double ax = anchors.Average(p => p.X);
            double ay = anchors.Average(p => p.Y);

            // Old frame files are deleted only after every frame has been keyed, so a failure or
            // cancellation in the first pass leaves the previous set in place.
            ClearOldFrames(outputDirectory);

            for (int i = 0; i < encoded.Count; i++)
            {
                // Cancellation is also checked before each write in the second pass.
                token.ThrowIfCancellationRequested();
                Report(progress, frameCount + i, frameCount * 2, "正在对齐并写出 " + (i + 1) + "/" + encoded.Count);

                using (var bgra = Cv2.ImDecode(encoded[i], ImreadModes.Unchanged))
                {
                    if (bgra.Empty())
                        throw new PetDesktopException("第 " + (i + 1) + " 帧解码失败。");

                    // Example: anchors at x 100, 110 and 120 give ax 110. The first frame then
                    // shifts 10 pixels right, the second stays put and the third shifts 10 pixels
                    // left.
                    int dx = (int)Math.Round(ax - anchors[i].X);
                    int dy = (int)Math.Round(ay - anchors[i].Y);
                    using (var aligned = Translate(bgra, dx, dy))
                    {
                        // The index is zero-padded to four digits in the invariant culture, giving
                        // names like frame_0007.png, so the ordinal sort in ListFrameFiles returns
                        // the frames in write order.
                        string path = Path.Combine(outputDirectory, FrameFilePrefix + i.ToString("D4", CultureInfo.InvariantCulture) + ".png");
                        WritePng(path, aligned);
                    }
                }

                // Clearing each entry after it is written lets that frame's PNG bytes be reclaimed
                // before the loop ends.
                encoded[i] = null;
            }

            // FrameCount records the frames actually written, and AnchorX/AnchorY the mean point
            // that every frame was moved onto.
            var manifest = new FrameSetManifest
            {
                SourceVideo = videoPath,
                FrameCount = encoded.Count,
                Width = width,
                Height = height,
                AnchorX = ax,
                AnchorY = ay,
                Anchor = anchorMode.ToString(),
                ChromaKey = options,
                GeneratedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            };

            // The frames are already on disk at this point, so a failure here leaves a complete
            // frame set without its manifest.
            try
            { SettingsStore.WriteJson(Path.Combine(outputDirectory, ManifestFileName), manifest); }
            catch (Exception ex)
            { throw new PetDesktopException("帧已生成，但写入 frameset.json 失败：" + ex.Message, ex); }

            // The final report sets Current equal to Total, even when fewer frames were written
            // than requested.
            Report(progress, frameCount * 2, frameCount * 2, "完成，共 " + encoded.Count + " 帧");
            return manifest;
        }

        /// <summary>后台线程执行 Extract，避免阻塞 UI 线程。</summary>
        public static Task<FrameSetManifest> ExtractAsync(
            string videoPath,
            string outputDirectory,
            int frameCount,
            ChromaKeyOptions chromaKey,
            AlignAnchor anchorMode,
            IProgress<ExtractionProgress> progress,
            CancellationToken token)
            => Task.Run(() => Extract(videoPath, outputDirectory, frameCount, chromaKey, anchorMode, progress, token), token);

        private static void Report(IProgress<ExtractionProgress> progress, int cur, int total, string msg)
        {
            // A null progress is allowed and turns reporting into a no-op.
            if (progress == null) return;
            progress.Report(new ExtractionProgress { Current = cur, Total = total, Message = msg });
        }

        /// <summary>
        /// 均匀抽帧计划：对 total 帧均匀抽取 count 帧，帧号按顺序递增。
        /// </summary>
        internal static List<int> BuildSchedule(int total, int count)
        {
            // Example: 100 frames with a count of 4 give 0, 25, 50, 75. When count exceeds total,
            // entries repeat: 3 frames with a count of 6 give 0, 0, 1, 2, 2, 2. The clamps keep
            // every entry within 0 to total - 1.
            var schedule = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                int f = (int)Math.Round(i * (double)total / count);
                if (f >= total) f = total - 1;
                if (f < 0) f = 0;
                schedule.Add(f);
            }
            return schedule;
        }

        /// <summary>顺序解码并回调指定的帧；读到末尾时停止，不再回调。</summary>
        private static void ReadScheduled(VideoCapture cap, List<int> schedule, CancellationToken token, Action<int, Mat> onFrame)
        {
            // current is the index of the frame now in the buffer, or -1 before the first read.
            // The schedule must not decrease, because the loop only ever reads forward.
            int current = -1;
            using (var frame = new Mat())
            {
                for (int i = 0; i < schedule.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    int target = schedule[i];
                    // A repeated target reads nothing and hands the same buffer to onFrame again.
                    while (current < target)
                    {
                        if (!cap.Read(frame) || frame.Empty())
                        {
                            // Reaching the end of the stream after at least one decoded frame
                            // stops reading quietly. A failure on the very first read is treated
                            // as an unreadable video.
                            if (current >= 0) break;
                            throw new PetDesktopException("视频中没有解码出任何一帧，文件可能已损坏或编码不受支持。");
                        }
                        current++;
                    }
                    // An empty buffer here ends the whole schedule, so later entries get no
                    // callback and the caller may receive fewer frames than it asked for.
                    if (frame.Empty()) break;
                    onFrame(i, frame);
                }
            }
        }

        /// <summary>按锚点模式计算 alpha 通道中前景的参考点。</summary>
        internal static Point2d ComputeAnchor(Mat alpha, AlignAnchor mode, int width, int height)
        {
            using (var binary = new Mat())
            {
                // Uses the same cut as KeepLargestComponent: alpha of 128 or more is foreground.
                Cv2.Threshold(alpha, binary, ChromaKeyProcessor.SolidThreshold - 1, 255, ThresholdTypes.Binary);

                if (mode == AlignAnchor.Centroid)
                {
                    // With binaryImage set, M00 is the number of foreground pixels, and M10/M00
                    // and M01/M00 are their mean x and y.
                    var m = Cv2.Moments(binary, binaryImage: true);
                    if (m.M00 > 1e-6)
                        return new Point2d(m.M10 / m.M00, m.M01 / m.M00);
                    // A frame with no foreground falls back to the image centre in both branches.
                    return new Point2d(width / 2.0, height / 2.0);
                }

                using (var pts = new Mat())
                {
                    Cv2.FindNonZero(binary, pts);
                    if (pts.Total() == 0)
                        return new Point2d(width / 2.0, height / 2.0);

                    var bb = Cv2.BoundingRect(pts);
                    // Example: a box at X 10, Y 20 sized 40×60 gives (30, 80) for BottomCenter and
                    // (30, 50) for any other non-centroid mode. Y + Height is one row below the
                    // last foreground row.
                    return mode == AlignAnchor.BottomCenter
                        ? new Point2d(bb.X + bb.Width / 2.0, bb.Y + bb.Height)
                        : new Point2d(bb.X + bb.Width / 2.0, bb.Y + bb.Height / 2.0);
                }
            }
        }

        /// <summary>对整张图像做行列平移（保持四通道、不插值）。</summary>
        private static Mat Translate(Mat bgra, int dx, int dy)
        {
            // A zero shift still returns a clone, so the caller can always dispose the result
            // separately from the input.
            if (dx == 0 && dy == 0)
                return bgra.Clone();

            var result = new Mat();
            // The 2×3 matrix [1 0 dx; 0 1 dy] is a pure translation. With whole-pixel offsets and
            // nearest-neighbour sampling, pixel values are moved and never blended.
            using (var m = new Mat(2, 3, MatType.CV_64FC1))
            {
                m.Set(0, 0, 1.0); m.Set(0, 1, 0.0); m.Set(0, 2, (double)dx);
                m.Set(1, 0, 0.0); m.Set(1, 1, 1.0); m.Set(1, 2, (double)dy);

                Cv2.WarpAffine(
                    bgra, result, m,
                    new Size(bgra.Width, bgra.Height),
                    InterpolationFlags.Nearest,
                    BorderTypes.Constant,
                    new Scalar(0, 0, 0, 0));  // 透明黑色作边界填充，被平移出去的前景直接裁掉
            }
            return result;
        }

        private static void WritePng(string path, Mat bgra)
        {
            // Encoding and writing are separate steps, so an encode failure and a file-system
            // failure produce different messages.
            byte[] png;
            Cv2.ImEncode(".png", bgra, out png);
            if (png == null || png.Length == 0)
                throw new PetDesktopException("PNG 编码失败：" + path);
            try { File.WriteAllBytes(path, png); }
            catch (Exception ex)
            { throw new PetDesktopException("写入帧文件失败：" + path + "　" + ex.Message, ex); }
        }

        private static void ClearOldFrames(string dir)
        {
            try
            {
                // Only files matching frame_*.png are removed; frameset.json and any other files
                // in the directory stay.
                foreach (var f in Directory.GetFiles(dir, FrameFilePrefix + "*.png"))
                    File.Delete(f);
            }
            catch (Exception ex)
            { throw new PetDesktopException("清理旧帧文件失败：" + ex.Message, ex); }
        }

        /// <summary>按文件名顺序列出输出目录下的帧文件。</summary>
        public static string[] ListFrameFiles(string dir)
        {
            // A blank or nonexistent directory yields an empty array rather than an exception.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                return new string[0];
            return Directory.GetFiles(dir, FrameFilePrefix + "*.png")
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
