/*
 * Checks where OverlayLayout.Place puts an overlay inside a target rectangle for each corner
 * anchor, margin and top inset.
 */
using System.Drawing;
using Versus.Companion;
using Xunit;

namespace Versus.Tests
{
    public class OverlayLayoutTests
    {
        /// <summary>
        /// Target at 200,100 sized 500×255, overlay 390×124, margin 14. Left is 200+14=214 and
        /// right is 200+500−390−14=296; top is 100+14=114 and bottom is 100+255−124−14=217. Anchors
        /// 0–3 are top-left, top-right, bottom-left and bottom-right.
        /// </summary>
        [Theory]
        [InlineData(0, 214, 114)]
        [InlineData(1, 296, 114)]
        [InlineData(2, 214, 217)]
        [InlineData(3, 296, 217)]
        public void OverlaySitsInItsCornerOfTheTarget(int anchor, int x, int y)
        {
            var target = new Rectangle(200, 100, 500, 255);
            Assert.Equal(new Rectangle(x, y, 390, 124), OverlayLayout.Place(target, 390, 124, anchor, 14, 0));
        }

        [Fact]
        public void OverlayStaysBelowTheClientsTitleBar()
        {
            var target = new Rectangle(200, 100, 500, 255);
            // An inset of 30 pushes the top anchors to 100+30+14=144; the bottom anchors stay at
            // 217.
            Assert.Equal(144, OverlayLayout.Place(target, 390, 124, 1, 14, 30).Y);
            Assert.Equal(217, OverlayLayout.Place(target, 390, 124, 3, 14, 30).Y);
        }

        [Fact]
        public void OverlayShrinksToATooSmallTarget()
        {
            var target = new Rectangle(50, 60, 100, 50);
            // An overlay larger than the target is given the target rectangle itself.
            Assert.Equal(target, OverlayLayout.Place(target, 390, 124, 3, 14, 0));
        }
    }
}
