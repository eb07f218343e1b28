/*
 * Turns a direction angle into an index on a ring of frames spanning 360 degrees, easing the index
 * toward its target over time. Update is called every tick with the angle and the elapsed seconds.
 * The first call snaps straight to the target. Later calls move along the shorter way around the
 * ring. Reset makes the next Update snap again.
 */
using System;

namespace PetDesktop.Services
{
    public sealed class HeadAngleAnimator
    {
        private double _current;
        private bool _initialized;

        public int FrameCount { get; set; }
        public double FirstFrameDirectionDegrees { get; set; }
        public double FollowSpeed { get; set; }

        public HeadAngleAnimator(int frameCount, double firstFrameDirectionDegrees, double followSpeed)
        {
            FrameCount = Math.Max(1, frameCount);
            FirstFrameDirectionDegrees = firstFrameDirectionDegrees;
            FollowSpeed = followSpeed;
        }

        public double CurrentIndex
        {
            get { return _current; }
        }

        public static double AngleFromDelta(double dx, double dy)
        {
            // Zero points along negative dy and 90 along positive dx: dx=1, dy=0 gives 90, and
            // dx=0, dy=1 gives 180.
            double deg = Math.Atan2(dx, -dy) * 180.0 / Math.PI;
            return Normalize360(deg);
        }

        public static double Normalize360(double deg)
        {
            deg %= 360.0;
            if (deg < 0) deg += 360.0;
            return deg;
        }

        public double TargetIndexFromAngle(double angleDegrees)
        {
            double rel = Normalize360(angleDegrees - FirstFrameDirectionDegrees);
            // Example with 36 frames and the first frame at 0 degrees: an angle of 95 maps to
            // index 9.5.
            return (rel / 360.0) * FrameCount;
        }

        public static double ShortestDelta(double from, double to, int frameCount)
        {
            double fc = frameCount;
            // Example with 36 frames going from 35 to 1: -34 wraps to 2, which is not above 18, so
            // the result is +2 rather than -34.
            double raw = (to - from) % fc;
            if (raw < 0) raw += fc;
            if (raw > fc / 2.0) raw -= fc;
            return raw;
        }

        public int Update(double angleDegrees, double dtSeconds)
        {
            double target = TargetIndexFromAngle(angleDegrees);

            if (!_initialized)
            {
                _current = target;
                _initialized = true;
            }
            else
            {
                // Clamping dt keeps a long stall from making a jump, and keeps a negative dt from
                // moving backwards.
                if (dtSeconds > 0.25) dtSeconds = 0.25;
                if (dtSeconds < 0) dtSeconds = 0;

                double delta = ShortestDelta(_current, target, FrameCount);
                // Exponential easing that does not depend on frame rate: speed 10 with dt 0.1
                // closes about 63% of the gap.
                double alpha = 1.0 - Math.Exp(-FollowSpeed * dtSeconds);
                _current += delta * alpha;
            }

            _current %= FrameCount;
            if (_current < 0) _current += FrameCount;

            // Rounding can reach FrameCount (35.6 of 36 rounds to 36), so the index wraps to 0.
            int idx = (int)Math.Round(_current);
            if (idx >= FrameCount) idx -= FrameCount;
            if (idx < 0) idx += FrameCount;
            return idx;
        }

        public void Reset()
        {
            _initialized = false;
            _current = 0;
        }
    }
}
