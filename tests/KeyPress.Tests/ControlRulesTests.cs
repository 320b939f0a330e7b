using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace KeyPress.Tests
{
    // Rules of the main window's list controls that its jobs rest on: refilling a dropdown must
    // not look like a user's pick, and the keys list selects, reorders by hold-and-drag, and never
    // touches the caller's list. These make controls, so they need a display (Xvfb where there is
    // no desktop).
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
        public void DropdownSetItemsIsSilentButTheSetterRaises()
        {
            using (var box = new DropdownBox())
            {
                int raised = 0;
                box.SelectedIndexChanged += (s, e) => raised++;

                box.SetItems(new[] { "None", "Open app", "Open URL" }, 2);
                Assert.Equal(0, raised);
                Assert.Equal(2, box.SelectedIndex);

                box.SelectedIndex = 1;
                Assert.Equal(1, raised);

                box.SetItems(new List<string>(), -1);
                Assert.Equal(1, raised);
                Assert.Empty(box.Items);
                Assert.Equal(-1, box.SelectedIndex);
            }
        }

        [Fact]
        public void KeySelectionFollowsKeyIdAndRaisesOnlyForARealChange()
        {
            using (var view = new KeysGridView { Width = 231, Height = 150 })
            {
                KeyMapping a = Key(0x4F, "End"), b = Key(0x50, "Down");
                int raised = 0;
                view.SelectedKeyChanged += (s, e) => raised++;

                view.SetMappings(new List<KeyMapping> { a, b }, b.KeyId);
                Assert.Same(b, view.SelectedMapping);
                Assert.Equal(0, raised);

                view.ScrollToKey(a.KeyId);
                Assert.Same(a, view.SelectedMapping);
                Assert.Equal(1, raised);

                // An index outside the rows means no selection; it does not throw.
                view.SelectedIndex = 5;
                Assert.Null(view.SelectedMapping);
                Assert.Equal(-1, view.SelectedIndex);
                Assert.Equal(2, raised);
            }
        }

        [Fact]
        public void HoldingARowThenDraggingItMovesItAndRaisesOrderChanged()
        {
            using (var view = new MouseKeysView { Width = 231, Height = 400 })
            {
                var source = new List<KeyMapping> { Key(0x4F, "End"), Key(0x50, "Down"), Key(0x51, "PgDn") };
                view.SetMappings(source, -1);
                int ordered = 0;
                view.OrderChanged += (s, e) =>
                {
                    ordered++;
                    // The handler already sees the new order with the moved key selected.
                    Assert.Equal(new[] { "Down", "PgDn", "End" }, Names(view.Mappings));
                    Assert.Equal("End", view.SelectedMapping.KeyName);
                };

                view.Down(2);
                Thread.Sleep(450);
                // Far below the last row: the gap after it.
                view.Drag(390);
                view.Up(390);

                Assert.Equal(1, ordered);
                Assert.Equal(2, view.SelectedIndex);
                // The caller's list is a separate copy and keeps its order.
                Assert.Equal(new[] { "End", "Down", "PgDn" }, Names(source));
            }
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
