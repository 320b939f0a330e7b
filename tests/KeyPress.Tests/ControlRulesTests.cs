using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace KeyPress.Tests
{
    // A rule of the keys list that the reorder job rests on: only a row held first is dragged.
    // These make controls, so they need a display (Xvfb where there is no desktop).
    public class ControlRulesTests
    {
        // Drives the list's own mouse handlers, as a real press, move and release would.
        private sealed class MouseKeysView : KeysGridView
        {
            public void Down(int y) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 20, y, 0)); }
            public void Drag(int y) { OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, 20, y, 0)); }
            public void Up(int y) { OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 20, y, 0)); }
        }

        private static KeyMapping Key(int scan, string name)
        {
            return new KeyMapping { ScanCode = scan, KeyName = name };
        }

        private static List<string> Names(IList<KeyMapping> list)
        {
            var names = new List<string>();
            foreach (KeyMapping m in list) names.Add(m.KeyName);
            return names;
        }

        [Fact]
        public void DraggingWithoutHoldingFirstDoesNotReorder()
        {
            using (var view = new MouseKeysView { Width = 231, Height = 400 })
            {
                view.SetMappings(new List<KeyMapping> { Key(0x4F, "End"), Key(0x50, "Down") }, -1);
                int ordered = 0;
                view.OrderChanged += (s, e) => ordered++;

                view.Down(2);
                view.Drag(390);
                view.Up(390);

                Assert.Equal(0, ordered);
                Assert.Equal(new[] { "End", "Down" }, Names(view.Mappings));
                Assert.Equal("End", view.SelectedMapping.KeyName);
            }
        }
    }
}
