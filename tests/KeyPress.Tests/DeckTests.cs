using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace KeyPress.Tests
{
    // The on-screen keyboard of the send-keys builder. These make controls, so they need a
    // display (Xvfb where there is no desktop).
    public class DeckTests
    {
        [Fact]
        public void KeysDraggedFromTheDeckSetASequenceTheParserAccepts()
        {
            using (SendKeysBuilder b = new SendKeysBuilder(null, null))
            {
                b.SetBounds(0, 0, 620, 120);
                b.SetAction("sendkeys");
                KeyboardDeck deck = b.Deck;
                // The space bar reaches the right-hand Alt, one key gap away, as every key of a row does.
                Assert.Equal(deck.TestBoardLocalKeyRect("alt2").Left, deck.TestBoardLocalKeyRect("space").Right + KeyboardDeckLayout.Gap);
                // The deck's stepper gives the length of the next dropped wait.
                deck.SetWaitValue(300);
                // Below the chip row, inside the drop well, so no drop lands on a chip.
                Point well = new Point(300, 45);
                foreach (string id in new[] { "ctrl", "shift", ";", "wait", "enter" })
                    b.Chips.TestDrop(deck.TestTokenForId(id), well);

                b.TestSetClicked();

                Assert.Equal("ctrl+shift+semicolon; wait 300; enter", b.TypedText);
                SendKeysParseResult r = SendKeysParser.Parse(b.TypedText);
                Assert.True(r.Valid);
                Assert.Equal(3, r.Steps.Count);
                Assert.Equal(new[] { "ctrl", "shift" }, r.Steps[0].Modifiers);
                Assert.Equal("semicolon", r.Steps[0].Key);
                Assert.Equal(SendKeysStepKind.Wait, r.Steps[1].Kind);
                Assert.Equal(300, r.Steps[1].WaitMs);
                Assert.Equal("enter", r.Steps[2].Key);
            }
        }

        [Fact]
        public void HoldCaptureAddsTheKeyOnlyAfterTheFullHold()
        {
            using (KeyboardDeck deck = new KeyboardDeck())
            {
                List<string> added = new List<string>();
                deck.KeyAdded += (s, e) => added.Add(((KeyAddedEventArgs)e).Id);
                deck.TestCaptureManual = true;

                // Released before the hold is complete: nothing is added.
                deck.BeginCapture();
                deck.TestCaptureDown(Keys.Y);
                deck.TestCaptureElapsed(3000);
                deck.TestCaptureUp(Keys.Y);
                Assert.False(deck.IsAdded("y"));
                Assert.StartsWith("Cancelled", deck.TestCaptureMessage);

                // Held on: still not added part-way, added once the hold is complete.
                deck.BeginCapture();
                deck.TestCaptureDown(Keys.Y);
                deck.TestCaptureElapsed(3000);
                Assert.False(deck.IsAdded("y"));
                deck.TestCaptureElapsed(2000);
                Assert.True(deck.IsAdded("y"));
                Assert.Equal(new[] { "y" }, added);
            }
        }
    }
}
