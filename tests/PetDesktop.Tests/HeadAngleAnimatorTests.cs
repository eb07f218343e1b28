using PetDesktop.Services;
using Xunit;

namespace PetDesktop.Tests
{
    public class HeadAngleAnimatorTests
    {
        [Fact]
        public void HeadSnapsFirstThenEasesTowardThePointer()
        {
            var animator = new HeadAngleAnimator(36, 0, 1.0);

            // A pointer straight to the right of the pet is 90°, a quarter of the 36 frames.
            Assert.Equal(9, animator.Update(HeadAngleAnimator.AngleFromDelta(50, 0), 0.03));

            int eased = animator.Update(HeadAngleAnimator.AngleFromDelta(0, 50), 0.1);
            Assert.Equal(10, eased);
        }

        [Fact]
        public void HeadTurnsTheShortWayAcrossTheWrap()
        {
            var animator = new HeadAngleAnimator(36, 0, 3.0);
            Assert.Equal(35, animator.Update(350, 0));

            // 10° is frame 1: two frames forward through 0, not 34 frames back.
            int index = animator.Update(10, 0.25);

            Assert.Equal(0, index);
            Assert.InRange(animator.CurrentIndex, 0, 1);
        }
    }
}
