/*
 * Tests ChromaKeyProcessor on made-up 80×60 frames: green background with solid red rectangles as
 * the figure. They check that Apply gives a BGRA image with see-through green and an opaque
 * figure, that Compose pulls green spill down only when asked, that BuildAlpha can drop a small
 * second blob, and that AutoSample finds green's hue without changing the options it is given.
 * GreenFrame is shared with FrameExtractorTests to draw its video.
 */
using OpenCvSharp;
using PetDesktop.Models;
using PetDesktop.Services;
using Xunit;

namespace PetDesktop.Tests
{
    public class ChromaKeyProcessorTests
    {
        /// <summary>
        /// OpenCV scalars are in BGR order, so green is (0, 255, 0) and red (0, 0, 255).
        /// </summary>
        private static readonly Scalar Green = new Scalar(0, 255, 0);
        private static readonly Scalar Red = new Scalar(0, 0, 255);

        /// <summary>A green-screen frame with a red figure in each of <paramref name="figures"/>.</summary>
        internal static Mat GreenFrame(params Rect[] figures)
        {
            // Mat takes rows then columns: 60 high, 80 wide.
            var frame = new Mat(60, 80, MatType.CV_8UC3, Green);
            foreach (var figure in figures)
                frame.Rectangle(figure, Red, -1);
            return frame;
        }

        [Fact]
        public void ApplyMakesTheGreenSeeThroughAndTheFigureSolid()
        {
            using (var frame = GreenFrame(new Rect(20, 15, 30, 30)))
            using (var bgra = ChromaKeyProcessor.Apply(frame, new ChromaKeyOptions()))
            using (var mask = ChromaKeyProcessor.BuildAlpha(frame, new ChromaKeyOptions()))
            {
                Assert.Equal(MatType.CV_8UC4, bgra.Type());
                // At takes row then column; (5, 5) is background, and Item3 is alpha.
                Assert.Equal(0, bgra.At<Vec4b>(5, 5).Item3);
                // Row 30, column 35 lies inside the figure (x 20–49, y 15–44); its red stays
                // unchanged and fully opaque.
                Assert.Equal(new Vec4b(0, 0, 255, 255), bgra.At<Vec4b>(30, 35));
                Assert.Equal(new byte[] { 0, 255 }, new[] { mask.At<byte>(5, 5), mask.At<byte>(30, 35) });
            }
        }

        [Theory]
        [InlineData(true, 50)]
        [InlineData(false, 200)]
        public void SuppressSpillPullsGreenDownOnGreenTintedPixels(bool suppress, int expectedGreen)
        {
            using (var bgr = new Mat(1, 2, MatType.CV_8UC3))
            using (var alpha = new Mat(1, 2, MatType.CV_8UC1, Scalar.All(255)))
            {
                // B 40, G 200, R 60: (40 + 60) / 2 = 50, so suppression brings green to 50, and
                // without it green stays 200.
                bgr.Set(0, 0, new Vec3b(40, 200, 60));
                // Green 50 is well below (200 + 60) / 2 = 130.
                bgr.Set(0, 1, new Vec3b(200, 50, 60));
                using (var result = ChromaKeyProcessor.Compose(bgr, alpha, suppress))
                {
                    Assert.Equal(expectedGreen, result.At<Vec4b>(0, 0).Item1);
                    // Green below (B + R) / 2 is no spill and stays.
                    Assert.Equal(50, result.At<Vec4b>(0, 1).Item1);
                }
            }
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 255)]
        public void KeepLargestComponentOnlyDropsASmallSecondBlob(bool keepLargest, int expectedBlobAlpha)
        {
            // Feathering and despeckling are off, so the 6×6 blob is not eroded away and alpha
            // stays exactly 0 or 255.
            var options = new ChromaKeyOptions { KeepLargestComponentOnly = keepLargest, FeatherRadius = 0, DespeckleSize = 0 };
            using (var frame = GreenFrame(new Rect(10, 10, 30, 30), new Rect(65, 45, 6, 6)))
            using (var alpha = ChromaKeyProcessor.BuildAlpha(frame, options))
            {
                Assert.Equal(255, alpha.At<byte>(25, 25));
                // Row 48, column 68 lies inside the small blob (x 65–70, y 45–50).
                Assert.Equal(expectedBlobAlpha, alpha.At<byte>(48, 68));
            }
        }

        [Fact]
        public void AutoSampleFindsTheGreenAndLeavesTheTemplateAsItWas()
        {
            // A template hue range of 100–120 misses green, so a range around 60 can only come
            // from the frame.
            var template = new ChromaKeyOptions { HueMin = 100, HueMax = 120 };
            using (var frame = GreenFrame(new Rect(20, 15, 30, 30)))
            {
                var sampled = ChromaKeyProcessor.AutoSample(frame, template);

                // Pure green is hue 60 on OpenCV's scale.
                Assert.InRange(60, sampled.HueMin, sampled.HueMax);
                Assert.True(sampled.HueMax - sampled.HueMin < 20);
                // The template keeps its values, so AutoSample returned new options rather than
                // editing it.
                Assert.Equal(new[] { 100, 120 }, new[] { template.HueMin, template.HueMax });
            }
        }
    }
}
