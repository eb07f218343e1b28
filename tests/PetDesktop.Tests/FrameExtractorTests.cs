/*
 * Exercises FrameExtractor and VideoSource on a real file: each test gets its own temporary folder
 * holding a 24-frame, 10 fps MJPG video of a red figure sliding right across green. The tests
 * check what Probe reads, preview frame choice, Extract's frames, manifest, replacement of an
 * earlier run and behaviour on cancel or bad input, non-ASCII paths, BuildSchedule's spacing,
 * ComputeAnchor's modes and ListFrameFiles' filter and order. Dispose removes the folder with
 * everything in it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using OpenCvSharp;
using PetDesktop.Models;
using PetDesktop.Services;
using Xunit;

namespace PetDesktop.Tests
{
    public class FrameExtractorTests : IDisposable
    {
        private const int VideoFrames = 24;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh folder.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        private readonly string _video;
        private readonly string _output;

        public FrameExtractorTests()
        {
            _video = Path.Combine(_dir, "pet.avi");
            _output = Path.Combine(_dir, "frames");
            // The red figure moves 2 pixels right each frame, so its place tells which frame it is.
            WriteVideo(_video, 80, 60, i => ChromaKeyProcessorTests.GreenFrame(new Rect(4 + 2 * i, 15, 20, 30)));
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>Writes a 10 fps MJPG video of <see cref="VideoFrames"/> frames, frame i drawn by <paramref name="frame"/>.</summary>
        private static void WriteVideo(string path, int width, int height, Func<int, Mat> frame)
        {
            // MJPG is lossy, so checks on decoded frames allow a tolerance.
            using (var writer = new VideoWriter(path, FourCC.MJPG, 10, new Size(width, height)))
                for (int i = 0; i < VideoFrames; i++)
                    using (var mat = frame(i))
                        writer.Write(mat);
        }

        private static Point2d FigureAnchor(Mat alpha)
        {
            // The bottom-centre of the mask locates the figure; the mask's own size is passed as
            // the frame size.
            return FrameExtractor.ComputeAnchor(alpha, AlignAnchor.BottomCenter, alpha.Width, alpha.Height);
        }

        private FrameSetManifest Extract(int frameCount, CancellationToken token = default)
        {
            return FrameExtractor.Extract(_video, _output, frameCount, new ChromaKeyOptions(), AlignAnchor.BottomCenter, null, token);
        }

        [Fact]
        public void ProbeReadsSizeFrameRateAndFrameCount()
        {
            var info = FrameExtractor.Probe(_video);

            Assert.Equal(new[] { 80, 60, VideoFrames }, new[] { info.Width, info.Height, info.FrameCount });
            // 24 frames at 10 fps make 2.4 seconds.
            Assert.Equal(10, info.Fps, 3);
            Assert.Equal(2.4, info.DurationSeconds, 3);
        }

        [Fact]
        public void LoadPreviewFramesGivesTwelveEvenlySpreadFrames()
        {
            // Twelve of 24 frames means every second one.
            var frames = FrameExtractor.LoadPreviewFrames(_video, 12, CancellationToken.None);
            try
            {
                Assert.Equal(12, frames.Count);
                var options = new ChromaKeyOptions();
                // Preview k is video frame 2k, whose figure spans x 4 + 4k to 23 + 4k, so its
                // centre is 14 + 4k.
                for (int k = 0; k < frames.Count; k++)
                    using (var alpha = ChromaKeyProcessor.BuildAlpha(frames[k], options))
                        // Frame 2k, whose figure is centred at 4 + 4k + 10; MJPG blurs its edges.
                        Assert.Equal(14 + 4 * k, FigureAnchor(alpha).X, 1.0);
            }
            finally
            {
                frames.ForEach(f => f.Dispose());
            }
        }

        [Fact]
        public void ExtractWritesAlignedFramesAndManifestAndReplacesAnEarlierRun()
        {
            // Eight frames first, then six: frame_0006 and frame_0007 from the first run must not
            // remain.
            Extract(8);
            var manifest = Extract(6);

            string[] files = FrameExtractor.ListFrameFiles(_output);
            // Names have four digits, so "frame_000" + i matches for these single-digit indexes.
            Assert.Equal(Enumerable.Range(0, 6).Select(i => "frame_000" + i + ".png"), files.Select(Path.GetFileName));
            var written = SettingsStore.ReadJson<FrameSetManifest>(Path.Combine(_output, FrameExtractor.ManifestFileName));
            // The anchor is stored by its enum name.
            Assert.Equal(new object[] { 6, 80, 60, "BottomCenter", _video }, new object[] { written.FrameCount, written.Width, written.Height, written.Anchor, written.SourceVideo });

            // The figure moved 8 pixels between the frames taken; every written frame has it at the mean anchor.
            foreach (string file in files)
                using (var bgra = Cv2.ImRead(file, ImreadModes.Unchanged))
                using (var alpha = bgra.ExtractChannel(3))
                {
                    // Each written frame has been shifted so its figure's bottom-centre lands on
                    // the manifest's anchor, within half a pixel.
                    var anchor = FigureAnchor(alpha);
                    Assert.Equal(manifest.AnchorX, anchor.X, 0.5);
                    Assert.Equal(manifest.AnchorY, anchor.Y, 0.5);
                }
        }

        [Fact]
        public void CancelledExtractLeavesTheOldFramesInPlace()
        {
            Extract(4);
            // Keeps the bytes of the four frames to compare after the cancelled run.
            var before = FrameExtractor.ListFrameFiles(_output).Select(File.ReadAllBytes).ToArray();

            // The token is already cancelled, so Extract throws before the old frames are touched.
            Assert.Throws<OperationCanceledException>(() => Extract(8, new CancellationToken(true)));

            // Same number of files and byte-for-byte the same content.
            Assert.Equal(before, FrameExtractor.ListFrameFiles(_output).Select(File.ReadAllBytes));
        }

        [Fact]
        public void BadInputsGiveMessagesForTheUser()
        {
            // A missing video, a blank output folder and a frame count of 3 are each refused with
            // PetDesktopException.
            Assert.Throws<PetDesktopException>(() => FrameExtractor.Probe(Path.Combine(_dir, "missing.avi")));
            Assert.Throws<PetDesktopException>(() => FrameExtractor.Extract(_video, " ", 8, new ChromaKeyOptions(), AlignAnchor.Centroid, null, CancellationToken.None));
            Assert.Throws<PetDesktopException>(() => Extract(3));
            // None of the refused calls created the output folder.
            Assert.False(Directory.Exists(_output));
        }

        [Fact]
        public void VideoPathWithNonAsciiCharactersStillOpens()
        {
            // A copy of the same video under a Chinese file name.
            string path = Path.Combine(_dir, "小猫转头.avi");
            File.Copy(_video, path);

            Assert.Equal(VideoFrames, FrameExtractor.Probe(path).FrameCount);
        }

        [Fact]
        public void TwoNonAsciiVideosOpenAtOnceEachKeepTheirOwnFrames()
        {
            // Two non-ASCII videos, one opened while the other is opened and closed.
            string first = Path.Combine(_dir, "小猫.avi"), second = Path.Combine(_dir, "小狗.avi");
            // Noise keeps the first video too large for the decoder to have read it whole on opening.
            WriteVideo(first, 320, 240, i =>
            {
                var frame = new Mat(240, 320, MatType.CV_8UC3);
                Cv2.Randu(frame, Scalar.All(0), Scalar.All(255));
                return frame;
            });
            WriteVideo(second, 40, 30, i => new Mat(30, 40, MatType.CV_8UC3, Scalar.All(0)));

            using (var source = new VideoSource(first))
            {
                // Opening and disposing the second source must not disturb the first.
                new VideoSource(second).Dispose();
                int frames = 0;
                using (var mat = new Mat())
                    while (source.Capture.Read(mat) && !mat.Empty() && mat.Width == 320)
                        frames++;
                Assert.Equal(VideoFrames, frames);
            }
        }

        [Fact]
        public void BuildScheduleSpreadsEvenlyAndRepeatsWhenShort()
        {
            // Exact positions i * 100 / 8 fall on 12.5, 37.5, 62.5 and 87.5; the expected values
            // take the even neighbour of each: 12, 38, 62, 88.
            Assert.Equal(new[] { 0, 12, 25, 38, 50, 62, 75, 88 }, FrameExtractor.BuildSchedule(100, 8));
            // With 3 frames for 4 slots, frame 2 appears twice.
            Assert.Equal(new[] { 0, 1, 2, 2 }, FrameExtractor.BuildSchedule(3, 4));
        }

        [Theory]
        [InlineData(AlignAnchor.BottomCenter, 30, 50)]
        [InlineData(AlignAnchor.BoundingBoxCenter, 30, 30)]
        [InlineData(AlignAnchor.Centroid, 29.5, 29.5)]
        public void ComputeAnchorFollowsTheMode(AlignAnchor mode, double x, double y)
        {
            using (var alpha = new Mat(100, 100, MatType.CV_8UC1, Scalar.All(0)))
            {
                // The rectangle covers x 20–39 and y 10–49: its bottom-centre is (30, 50), box
                // centre (30, 30), and the mean of its pixel positions (29.5, 29.5).
                alpha.Rectangle(new Rect(20, 10, 20, 40), Scalar.All(255), -1);
                Assert.Equal(new Point2d(x, y), FrameExtractor.ComputeAnchor(alpha, mode, 100, 100));
            }
            // An empty mask gives the frame centre, (80 / 2, 100 / 2), in every mode; note rows
            // 100 and columns 80.
            using (var empty = new Mat(100, 80, MatType.CV_8UC1, Scalar.All(0)))
                Assert.Equal(new Point2d(40, 50), FrameExtractor.ComputeAnchor(empty, mode, 80, 100));
        }

        [Fact]
        public void ListFrameFilesKeepsNumericOrder()
        {
            Directory.CreateDirectory(_output);
            // other.png lacks the frame_ prefix and must be left out.
            foreach (string name in new[] { "frame_0010.png", "frame_0002.png", "frame_0001.png", "other.png" })
                File.WriteAllText(Path.Combine(_output, name), "");

            Assert.Equal(new[] { "frame_0001.png", "frame_0002.png", "frame_0010.png" },
                FrameExtractor.ListFrameFiles(_output).Select(Path.GetFileName));
        }
    }
}
