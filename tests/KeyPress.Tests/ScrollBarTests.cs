/*
 * Checks two behaviours of FlatScrollBar: lowering the range pulls Value back without raising
 * Scroll, and a press on the track below the thumb pages down and raises Scroll.
 */
using System.Windows.Forms;
using Xunit;

namespace KeyPress.Tests
{
    // The scrolling of both columns follows FlatScrollBar.Scroll (MainForm moves the panel to
    // e.NewValue).
    public class ScrollBarTests
    {
        /// <summary>
        /// Makes the protected OnMouseDown callable, so a test can press the bar at a chosen y
        /// without a real mouse.
        /// </summary>
        private sealed class ClickableBar : FlatScrollBar
        {
            public void Press(int y) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 2, y, 0)); }
        }

        [Fact]
        public void ShrinkingTheRangePullsValueBackSilently()
        {
            var bar = new FlatScrollBar { Minimum = 0, Maximum = 300, LargeChange = 600, Value = 250 };
            int raised = 0;
            bar.Scroll += (s, e) => raised++;

            // Value 250 no longer fits under the new Maximum of 100, so the bar has to clamp it.
            bar.Maximum = 100;

            Assert.Equal(100, bar.Value);
            Assert.Equal(0, raised);
        }

        [Fact]
        public void PressingTheTrackBelowTheThumbPagesDownByLargeChange()
        {
            var bar = new ClickableBar { Height = 400, Minimum = 0, Maximum = 1000, LargeChange = 300 };
            ScrollEventArgs last = null;
            bar.Scroll += (s, e) => last = e;

            // Value starts at 0, so y 390 on the 400-high bar lies below the thumb and one page of
            // 300 is expected.
            bar.Press(390);

            Assert.Equal(300, bar.Value);
            Assert.Equal(ScrollEventType.LargeIncrement, last.Type);
        }

    }
}
