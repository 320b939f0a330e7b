using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace KeyPress
{
    // Behaviour + theme interaction tests: deck clicks and capture, builder drops and chips,
    // wait steps, simulation, theme cycle and config round-trip.
    partial class MainForm : Form
    {
        // ---- Keyboard deck interactions ----------------------------------------------------
        // Default-added keys, click-to-add with the KeyAdded event, manual hold capture
        // (commit, early release, unsupported key, bare modifier) and the builder's toasts.
        private void SectionInteractDeck()
        {
            // Standalone deck on the form, separate from any builder, so its added set starts from
            // the defaults only and the counts below are exact.
            KeyboardDeck deck = new KeyboardDeck();
            Controls.Add(deck);
            deck.TestNoDrag = true;       // click + capture tests: a base-position hit
            deck.TestSetClientWidth(600); // pin width so every count/scan assert is stable
            deck.SetCompact(false);
            deck.TestRelayout();

            _deckKeyAddedCount = 0;
            _deckLastAdded = null;
            // Records every KeyAdded raise; if the args are not KeyAddedEventArgs the last id
            // becomes null, which fails the id check instead of throwing.
            deck.KeyAdded += (s, ea) =>
            {
                _deckKeyAddedCount++;
                KeyAddedEventArgs kea = ea as KeyAddedEventArgs;
                _deckLastAdded = kea != null ? kea.Id : null;
            };

            // The literal must match the length of BuilderDrag.DefaultAddedKeys; changing that
            // list means changing this count.
            C("ui.interact.deck.defaults-count", () => deck.TestAddedCount == 14);
            foreach (string k in BuilderDrag.DefaultAddedKeys)
            {
                // Copy so each closure keeps this iteration's key rather than the shared loop
                // variable.
                string key = k;
                C("ui.interact.deck.default." + SafeName(key), () => deck.IsAdded(key));
            }
            C("ui.interact.deck.default.nondefault-absent", () => !deck.IsAdded("a"));

            // Click adds exactly the key and raises KeyAdded with its id.
            _deckKeyAddedCount = 0;
            // Reset so the click checks below see only this one click.
            _deckLastAdded = null;
            deck.TestClickKey("a");
            C("ui.interact.deck.click.adds", () => deck.IsAdded("a"));
            C("ui.interact.deck.click.raises", () => _deckKeyAddedCount == 1 && _deckLastAdded == "a");
            int afterFirst = deck.TestAddedCount;
            // A second click on an added key must neither add again nor raise KeyAdded; the count
            // stays 1 from the first click.
            deck.TestClickKey("a");
            C("ui.interact.deck.click.no-duplicate",
                () => deck.TestAddedCount == afterFirst && _deckKeyAddedCount == 1);

            // Each deck-only key adds once (none are default-added, so counts are exact).
            string[] deckKeys = new string[] {
                "b", "z", "1", "7", "f1", "f9", "insert", "pageup", "pagedown", "caps",
                "menu", "prtsc", "scrlk", "numlock" };
            foreach (string k in deckKeys)
            {
                string key = k;
                // Before-count and event count are taken per key, so each key is checked on its
                // own. This only holds because no key in deckKeys is a default or was added
                // earlier.
                int before = deck.TestAddedCount;
                _deckKeyAddedCount = 0;
                deck.TestClickKey(key);
                C("ui.interact.deck.addkey." + SafeName(key) + ".adds", () => deck.IsAdded(key));
                C("ui.interact.deck.addkey." + SafeName(key) + ".event",
                    () => _deckKeyAddedCount == 1 && deck.TestAddedCount == before + 1);
            }

            // ---- Manual hold capture: one key per category (Letters / Function keys /
            // Numbers / Other), held long enough to commit. ----
            deck.TestCaptureManual = true;
            // These three arrays run in parallel by index: deck id, virtual key to press, and the
            // category BuilderDrag must report.
            string[] capKeys  = { "y", "f7", "6", "pause" };
            Keys[]   capVks   = { Keys.Y, Keys.F7, Keys.D6, Keys.Pause };
            string[] capCats  = { "Letters", "Function keys", "Numbers", "Other" };
            for (int i = 0; i < capKeys.Length; i++)
            {
                string key = capKeys[i];
                int before = deck.TestAddedCount;
                deck.BeginCapture();
                deck.TestCaptureDown(capVks[i]);
                // Sampled right after key-down. The elapsed call below commits the hold and
                // replaces the message, so this cannot be read later.
                bool holding = deck.TestCapturing && deck.TestCaptureMessage != null
                    && deck.TestCaptureMessage.StartsWith("Holding", StringComparison.Ordinal);
                // Must be long enough to commit. The early-release case shows 3000 ms still short
                // of full fill, so the commit time lies above that.
                deck.TestCaptureElapsed(5000);
                // The category comes from BuilderDrag, not the deck, so a key can be added yet
                // still sit in the wrong group.
                string cat = BuilderDrag.Category(key);
                string wantCat = capCats[i];
                C("ui.interact.deck.capture." + SafeName(key) + ".holding", () => holding);
                C("ui.interact.deck.capture." + SafeName(key) + ".added", () => deck.IsAdded(key));
                C("ui.interact.deck.capture." + SafeName(key) + ".category", () => cat == wantCat);
                C("ui.interact.deck.capture." + SafeName(key) + ".count",
                    () => deck.TestAddedCount == before + 1);
                // Cancel and hide after every key so the next BeginCapture starts from idle, not
                // from a committed or visible capture.
                deck.CancelCapture();
                deck.TestHideCapture();
            }

            // Early release cancels: no error, no add, the cancelled message.
            deck.BeginCapture();
            deck.TestCaptureDown(Keys.U);
            // 3000 ms must land strictly between half and full fill, so the release below counts
            // as early.
            deck.TestCaptureElapsed(3000);
            // Read before key-up, because the release cancels the capture and the fill no longer
            // reflects the hold.
            bool midFill = deck.TestCaptureFill > 0.5f && deck.TestCaptureFill < 1f;
            deck.TestCaptureUp(Keys.U);
            C("ui.interact.deck.capture.early.fill", () => midFill);
            C("ui.interact.deck.capture.early.noadd", () => !deck.IsAdded("u"));
            C("ui.interact.deck.capture.early.msg", () => deck.TestCaptureMessage != null
                && deck.TestCaptureMessage.StartsWith("Cancelled", StringComparison.Ordinal));
            deck.CancelCapture();
            deck.TestHideCapture();

            // Unsupported key: message only, no add.
            int beforeUnsup = deck.TestAddedCount;
            deck.BeginCapture();
            // Oem8 must fall outside the deck's supported set. The capture should only report this
            // and leave the added count unchanged.
            deck.TestCaptureDown(Keys.Oem8);
            C("ui.interact.deck.capture.unsupported.msg",
                () => deck.TestCaptureMessage != null
                    && deck.TestCaptureMessage.IndexOf("supported", StringComparison.Ordinal) >= 0);
            C("ui.interact.deck.capture.unsupported.noadd",
                () => deck.TestAddedCount == beforeUnsup);
            deck.CancelCapture();
            deck.TestHideCapture();

            // A bare Ctrl press while capturing does not start holding.
            deck.BeginCapture();
            // ControlKey is the bare modifier key. A null message passes too; the check only needs
            // the message not to be in the holding state.
            deck.TestCaptureDown(Keys.ControlKey);
            C("ui.interact.deck.capture.bare-mod.ignored", () => deck.TestCaptureMessage == null
                || deck.TestCaptureMessage.IndexOf("Holding", StringComparison.Ordinal) < 0);
            deck.CancelCapture();
            deck.TestHideCapture();
            // Turn manual capture off before disposal so this flag does not leak into later use of
            // the deck type.
            deck.TestCaptureManual = false;
            Controls.Remove(deck);
            deck.Dispose();

            // Builder path: clicking a deck key and completing a capture both toast
            // "Added" with the key's category.
            SendKeysBuilder tb = MakeTestBuilder();
            tb.Deck.TestNoDrag = true;
            // Pin the layout to the builder deck's current width instead of 600, so its key
            // positions match what the builder shows.
            tb.Deck.TestSetClientWidth(tb.Deck.Width);
            tb.Deck.TestRelayout();
            // "q" is not among the keys added above and belongs to Letters, so the toast must name
            // that category.
            tb.Deck.TestClickKey("q");
            C("ui.interact.deck.toast.click-added",
                () => tb.TestLastToast != null && tb.TestLastToast.IndexOf("Added", StringComparison.Ordinal) >= 0);
            C("ui.interact.deck.toast.click-category",
                () => tb.TestLastToast != null && tb.TestLastToast.IndexOf("Letters", StringComparison.Ordinal) >= 0);
            tb.Deck.TestCaptureManual = true;
            tb.Deck.BeginCapture();
            tb.Deck.TestCaptureDown(Keys.F8);
            tb.Deck.TestCaptureElapsed(5000);
            C("ui.interact.deck.toast.capture-added",
                () => tb.TestLastToast != null && tb.TestLastToast.IndexOf("Added", StringComparison.Ordinal) >= 0);
            C("ui.interact.deck.toast.capture-category",
                () => tb.TestLastToast != null && tb.TestLastToast.IndexOf("Function keys", StringComparison.Ordinal) >= 0);
            tb.Deck.CancelCapture();
            tb.Deck.TestHideCapture();
            // Every builder made by MakeTestBuilder is released through DropInteractBuilder, on
            // this path and in every section below.
            DropInteractBuilder(tb);
        }

        // Drop resolution on the chips strip: single keys, modifier combos, waits, merging
        // onto an existing chip, reordering steps, and an invalid key shown in red.
        private void SectionInteractDrop()
        {
            SendKeysBuilder builder = MakeTestBuilder();
            BuilderChips chips = builder.Chips;
            BuilderModel model = builder.TestModel;
            // Drops at this point append to the model. The merge case below targets a chip's
            // centre instead.
            Point pos = new Point(30, 30);

            // A single key adds its own step.
            model.Clear();
            // Refresh before each drop so slot and chip rectangles match the model after Clear.
            chips.TestRefresh();
            chips.TestDrop("key:a", pos);
            C("ui.interact.drop.key-a.value", () => builder.TestModel.BuilderString() == "a");
            C("ui.interact.drop.key-a.valid", () => builder.TestModel.HasValidSteps());
            model.Clear();

            // A modifier followed by a key builds one combo step.
            chips.TestRefresh();
            // An open modifier followed by a key joins the same step, giving one combo instead of
            // two steps.
            chips.TestDrop("mod:ctrl", pos);
            chips.TestDrop("key:a", pos);
            C("ui.interact.drop.ctrl-a.value",
                () => builder.TestModel.BuilderString() == "ctrl+a");
            model.Clear();

            // A wait with a custom duration.
            chips.TestRefresh();
            // The wait token carries no duration; the drop uses the model's current wait value,
            // here 800.
            model.SetWaitMs(800);
            chips.TestDrop("wait", pos);
            C("ui.interact.drop.wait.value", () => builder.TestModel.BuilderString() == "wait 800");
            List<BuilderChip> wchips = builder.TestModel.Chips();
            C("ui.interact.drop.wait.type",
                () => wchips.Count == 1 && wchips[0].Type == "wait" && wchips[0].Ms == 800);
            model.Clear();

            // A key dropped onto the existing ctrl chip merges into that step.
            chips.TestRefresh();
            chips.TestDrop("mod:ctrl", pos);
            // Refresh after the modifier drop so slot 0 measures the ctrl chip just created.
            chips.TestRefresh();
            Rectangle modRect = chips.TestSlotRect(0);
            // Centre of the slot, e.g. rect (10, 4, 60, 24) gives (40, 16).
            Point over = new Point(modRect.X + modRect.Width / 2, modRect.Y + modRect.Height / 2);
            chips.TestDrop("key:a", over);
            C("ui.interact.drop.merge.value", () => builder.TestModel.BuilderString() == "ctrl+a");
            C("ui.interact.drop.merge.one-chip", () => builder.TestModel.Chips().Count == 1);
            model.Clear();

            // Successive keys become separate steps; dragging the second chip to the far
            // left moves it before the first.
            chips.TestRefresh();
            chips.TestDrop("key:a", pos);
            chips.TestDrop("key:b", pos);
            C("ui.interact.drop.order.before", () => builder.TestModel.BuilderString() == "a; b");
            chips.TestRefresh();
            Rectangle first = chips.TestChipRect(0);
            // x = 2 lies left of the first chip while y stays on its row. "chip:1" names the
            // second chip by index, so it moves to the front.
            chips.TestDrop("chip:1", new Point(2, first.Y + first.Height / 2));
            C("ui.interact.drop.reorder.value", () => builder.TestModel.BuilderString() == "b; a");
            model.Clear();

            // A key that cannot be sent appends an invalid step and the preview shows red.
            chips.TestRefresh();
            // prtsc is a deck key that still appends a step, but the model marks it invalid.
            chips.TestDrop("key:prtsc", pos);
            C("ui.interact.drop.invalid.value", () => builder.TestModel.BuilderString() == "prtsc");
            List<BuilderChip> ichips = builder.TestModel.Chips();
            C("ui.interact.drop.invalid.invalid", () => ichips.Count == 1 && !ichips[0].Valid);
            C("ui.interact.drop.invalid.will-red",
                () => chips.TestWillProduce().IndexOf("fix the highlighted chip", StringComparison.Ordinal) >= 0);
            model.Clear();
            DropInteractBuilder(builder);
        }

        // chip X/+/-, End, Step, Clear, the will-produce preview, Set, and simulate gating.
        private void SectionInteractChips()
        {
            SendKeysBuilder builder = MakeTestBuilder();
            BuilderChips chips = builder.Chips;
            BuilderModel model = builder.TestModel;
            Point pos = new Point(30, 30);

            // chip X removes one atom from the model.
            model.Clear();
            model.AddMod("ctrl", "Ctrl");
            model.AddKey("a", "A");
            model.AddKey("b", "B");
            chips.TestRefresh();
            int rawBefore = model.Raw.Count;
            int chipsBefore = builder.TestModel.Chips().Count;
            // Raw [ctrl, a, b] forms chips "ctrl+a; b". X on chip 0 removes one atom, "a", leaving
            // ctrl open, so b joins it: raw [ctrl, b], one chip "ctrl+b".
            chips.TestClickX(0);
            C("ui.interact.chips.x.atoms", () => model.Raw.Count == rawBefore - 1);
            C("ui.interact.chips.x.value", () => builder.TestModel.BuilderString() == "ctrl+b");
            C("ui.interact.chips.x.count", () => builder.TestModel.Chips().Count == chipsBefore - 1);

            // +/- step a wait by 100ms and clamp at the bounds (0 ms, 10000 ms).
            model.Clear();
            model.AddWait(500);
            chips.TestRefresh();
            // 500 + 100 = 600; two minus clicks then give 600 - 200 = 400.
            chips.TestClickPlus(0);   // steps up to 600
            C("ui.interact.chips.wait.plus", () => model.NextWaitMs() == 600);
            chips.TestClickMinus(0);
            chips.TestClickMinus(0);
            C("ui.interact.chips.wait.minus", () => model.NextWaitMs() == 400);
            model.Clear();
            model.AddWait(0);
            chips.TestRefresh();
            // At 0, minus must stay at 0 and not go negative.
            chips.TestClickMinus(0);
            C("ui.interact.chips.wait.clamp-min", () => model.NextWaitMs() == 0);
            model.Clear();
            model.AddWait(10000);
            chips.TestRefresh();
            // At 10000, plus must stay at 10000.
            chips.TestClickPlus(0);
            C("ui.interact.chips.wait.clamp-max", () => model.NextWaitMs() == 10000);
            model.Clear();

            // End on a chip closes the open step; a key added afterwards starts a new one.
            model.AddMod("ctrl", "Ctrl");
            model.AddMod("shift", "Shift");
            chips.TestRefresh();
            // Two modifiers with no key leave the step open, which End on a chip must close.
            C("ui.interact.chips.end.open", () => chips.FirstOpenMods() != null);
            chips.TestClickEnd(0);
            model.AddKey("esc", "Esc");
            C("ui.interact.chips.end.sealed", () => builder.TestModel.BuilderString() == "ctrl+shift; esc");
            model.Clear();

            // Step: close the open step, then a key starts a new one.
            model.AddMod("ctrl", "Ctrl");
            model.AddMod("shift", "Shift");
            chips.TestRefresh();
            // Same closing effect as End on a chip, but done with the builder-wide Step button.
            chips.TestClickStep();  // STEP button
            model.AddKey("esc", "Esc");
            C("ui.interact.chips.step.sealed", () => builder.TestModel.BuilderString() == "ctrl+shift; esc");
            model.Clear();

            // Step with three open modifiers.
            model.AddMod("ctrl", "Ctrl");
            model.AddMod("alt", "Alt");
            model.AddMod("shift", "Shift");
            chips.TestRefresh();
            chips.TestClickStep();
            model.AddKey("esc", "Esc");
            C("ui.interact.chips.step.first-open", () => builder.TestModel.BuilderString() == "ctrl+alt+shift; esc");
            model.Clear();

            // Clear empties both the chips and the raw atoms.
            model.AddKey("a", "A");
            model.AddKey("b", "B");
            chips.TestRefresh();
            chips.TestClickClear();
            C("ui.interact.chips.clear.empty", () => builder.TestModel.Chips().Count == 0);
            C("ui.interact.chips.clear.raw", () => model.Raw.Count == 0);

            // Will-produce preview for empty, key, combo, sequence and invalid models.
            model.Clear();
            chips.TestRefresh();
            C("ui.interact.chips.will.empty", () => chips.TestWillProduce().StartsWith("Add keys", StringComparison.Ordinal));
            model.Clear();
            model.AddKey("a", "A");
            chips.TestRefresh();
            C("ui.interact.chips.will.key", () => chips.TestWillProduce().IndexOf("Press Win", StringComparison.Ordinal) >= 0);
            model.Clear();
            model.AddMod("win", "Win");
            model.AddKey("a", "A");
            chips.TestRefresh();
            C("ui.interact.chips.will.combo", () => chips.TestWillProduce().IndexOf("combo, or End", StringComparison.Ordinal) >= 0);
            model.Clear();
            model.AddMod("win", "Win");
            model.AddKey("a", "A");
            model.AddWait(700);
            model.AddKey("enter", "Enter");
            chips.TestRefresh();
            // The preview text must start with the wait step and mention "+ End"; both substrings
            // are checked.
            C("ui.interact.chips.will.seq", () => chips.TestWillProduce().StartsWith("Press: wait 700", StringComparison.Ordinal)
                && chips.TestWillProduce().IndexOf("+ End", StringComparison.Ordinal) >= 0);
            model.Clear();
            model.AddMod("ctrl", "Ctrl");
            chips.TestRefresh();
            C("ui.interact.chips.will.invalid", () => chips.TestWillProduce().IndexOf("fix the highlighted chip", StringComparison.Ordinal) >= 0);
            model.Clear();
            model.AddMod("ctrl", "Ctrl");
            model.AddKey("a", "A");

            // Set writes the model's value and raises ValueProduced; an invalid model
            // changes nothing.
            builder.TypedText = "";
            int produced = 0;
            // Held in a variable so the same delegate can be unsubscribed below.
            EventHandler onProduced = (s, ea) => produced++;
            builder.ValueProduced += onProduced;
            builder.TestSetClicked();
            C("ui.interact.chips.set.value", () => builder.TypedText == "ctrl+a");
            C("ui.interact.chips.set.raises", () => produced == 1);
            model.Clear();
            model.AddMod("ctrl", "Ctrl");
            // Sentinel text: an invalid model must leave it untouched and must not raise
            // ValueProduced.
            builder.TypedText = "keep";
            produced = 0;
            builder.TestSetClicked();
            C("ui.interact.chips.set.invalid-keeps", () => builder.TypedText == "keep");
            C("ui.interact.chips.set.invalid-no-raise", () => produced == 0);
            C("ui.interact.chips.set.count", () => builder.TypedText == "keep");
            builder.ValueProduced -= onProduced;
            model.Clear();
            model.AddMod("ctrl", "Ctrl");
            model.AddKey("a", "A");

            // Set gating follows model validity.
            builder.OnTypedTextChanged();
            C("ui.interact.chips.set.enabled-valid", () => builder.TestSetEnabled);
            model.Clear();
            model.AddMod("ctrl", "Ctrl");
            builder.OnTypedTextChanged();
            C("ui.interact.chips.set.disabled-invalid", () => !builder.TestSetEnabled);
            model.Clear();
            builder.OnTypedTextChanged();
            C("ui.interact.chips.set.disabled-empty", () => !builder.TestSetEnabled);

            // A lone modifier leaves Set and Simulate disabled.
            model.Clear();
            builder.TypedText = "";
            chips.TestDrop("mod:ctrl", pos);
            C("ui.interact.chips.sim.lone-mod-disabled", () => !builder.TestSimulateEnabled);
            C("ui.interact.chips.set.lone-mod-disabled", () => !builder.TestSetEnabled);

            // A valid model enables both; removing its chip disables them again.
            model.Clear();
            builder.TypedText = "";
            chips.TestDrop("key:a", pos);
            C("ui.interact.chips.sim.valid-model-enabled", () => builder.TestSimulateEnabled);
            C("ui.interact.chips.set.valid-model-enabled", () => builder.TestSetEnabled);
            chips.TestClickX(0);
            C("ui.interact.chips.sim.after-remove-disabled", () => !builder.TestSimulateEnabled);
            C("ui.interact.chips.set.after-remove-disabled", () => !builder.TestSetEnabled);

            // With typed text present, Simulate follows the typed value while Set stays
            // disabled for the invalid model.
            model.Clear();
            // Valid typed text beside an invalid model: Simulate follows the typed value, while
            // Set follows the model and stays disabled.
            builder.TypedText = "ctrl+a";
            chips.TestDrop("mod:ctrl", pos);
            C("ui.interact.chips.sim.typed-only-enabled", () => builder.TestSimulateEnabled);
            C("ui.interact.chips.set.typed-only-disabled", () => !builder.TestSetEnabled);
            model.Clear();
            builder.TypedText = "";
            DropInteractBuilder(builder);
        }

        private void SectionInteractWait()
        {
            // Direct stepper: ±100 steps and hard clamp at [0,10000].
            LcdWaitStepper st = new LcdWaitStepper();
            st.Value = 700;
            C("ui.interact.wait.initial", () => st.Value == 700);
            st.StepUp();
            C("ui.interact.wait.step-up", () => st.Value == 800);
            st.StepDown();
            st.StepDown();
            C("ui.interact.wait.step-down", () => st.Value == 600);
            // Assignment clamps rather than throws: 20000 reads back as 10000 and -5 as 0.
            st.Value = 20000; // out-of-range raw assignment
            C("ui.interact.wait.clamp-hi", () => st.Value == 10000);
            st.Value = -5;
            C("ui.interact.wait.clamp-lo", () => st.Value == 0);

            // Direct typing: commit clamps and updates, editing starts on buffer edits,
            // invalid text keeps the value, and cancel keeps the value.
            st.TestEditType("1234");
            st.TestCommit();
            C("ui.interact.wait.typed", () => st.Value == 1234);
            // A successful commit must clear the buffer and leave edit mode.
            C("ui.interact.wait.typed-clears-buffer", () => st.TestEditBuffer == "" && !st.TestEditing);
            st.TestEditType("abc");
            st.TestCommit();
            // Text that does not parse keeps the last committed value, 1234.
            C("ui.interact.wait.invalid-keeps", () => st.Value == 1234);
            st.TestEditType("99999");
            st.TestCommit();
            // Typed input is clamped the same way as assignment: 99999 becomes 10000.
            C("ui.interact.wait.typed-clamp", () => st.Value == 10000);
            st.TestEditType("250");
            C("ui.interact.wait.editing", () => st.TestEditing);
            st.TestCancel();
            // Cancel discards the buffered "250", so the value stays at 10000.
            C("ui.interact.wait.cancel-keeps", () => st.Value == 10000 && !st.TestEditing);
            st.Dispose();

            // Through the keyboard deck, plus its drag tokens.
            KeyboardDeck deck = new KeyboardDeck();
            Controls.Add(deck);
            deck.TestSetClientWidth(600);
            deck.TestRelayout();
            // The value must reach both the deck and its embedded stepper.
            deck.SetWaitValue(900);
            C("ui.interact.wait.deck-value", () => deck.WaitValue == 900);
            C("ui.interact.wait.deck-stepper-sync", () => deck.TestStepperValue == 900);
            // And the reverse: a stepper change must flow back to the deck.
            deck.TestSetStepperValue(1100);
            C("ui.interact.wait.deck-stepper-to-deck", () => deck.WaitValue == 1100);
            // Drag tokens: "wait" stays bare, modifiers get "mod:" and other keys get "key:".
            // These are the tokens the chips strip accepts on drop.
            C("ui.interact.wait.drag-token", () => deck.TestTokenForId("wait") == "wait");
            C("ui.interact.wait.mod-token", () => deck.TestTokenForId("ctrl") == "mod:ctrl");
            C("ui.interact.wait.key-token", () => deck.TestTokenForId("a") == "key:a");
            Controls.Remove(deck);
            deck.Dispose();
        }

        // Simulation of a typed value, of the chips model, of deck gestures and of each
        // action type, plus the disabled states for empty or invalid values.
        private void SectionInteractSimulate()
        {
            // A typed sequence simulates each step in order.
            SendKeysBuilder b = MakeTestBuilder();
            b.TypedText = "win+a; wait 300; enter";
            // With log capture on, simulation records steps in TestSim instead of sending input.
            // The flag stays set for the chips run below.
            b.TestCaptureLog = true;
            b.TestClearLog();
            b.SimulateInput();
            // 16000 ms is only a timeout. The busy-reset check below fails if the run did not
            // finish in time.
            PumpUntil(() => !b.TestBusy, 16000);
            C("ui.interact.sim.typed.done", () => b.TestStatus.IndexOf("done", StringComparison.Ordinal) >= 0);
            C("ui.interact.sim.typed.done-once",
                () => b.TestLastToast != null && b.TestLastToast.IndexOf("simulated: done", StringComparison.Ordinal) >= 0);
            C("ui.interact.sim.typed.busy-reset", () => !b.TestBusy);
            // The typed path logs "Tap:" lines and the wait step as "Type: 300"; three entries for
            // three steps.
            C("ui.interact.sim.typed.step1", () => TestSim.Snapshot().IndexOf("Tap: win+a", StringComparison.Ordinal) >= 0);
            C("ui.interact.sim.typed.step2", () => TestSim.Snapshot().IndexOf("Type: 300", StringComparison.Ordinal) >= 0);
            C("ui.interact.sim.typed.step3", () => TestSim.Snapshot().IndexOf("Tap: Enter", StringComparison.Ordinal) >= 0);
            C("ui.interact.sim.typed.count", () => TestSim.CountSnapshot() == 3);

            // The chips model simulates when Simulate is requested.
            BuilderModel m = b.TestModel;
            m.Clear();
            m.AddMod("ctrl", "Ctrl");
            m.AddKey("a", "A");
            m.AddWait(100);
            m.AddKey("enter", "Enter");
            b.TestClearLog();
            // This runs the chips model rather than the typed text; its log lines use "Press:" and
            // "Wait: ... ms".
            b.TestSimulateRequested();
            PumpUntil(() => !b.TestBusy, 16000);
            C("ui.interact.sim.chips.done", () => b.TestStatus.IndexOf("done", StringComparison.Ordinal) >= 0);
            C("ui.interact.sim.chips.done-once",
                () => b.TestLastToast != null && b.TestLastToast.IndexOf("simulated: done", StringComparison.Ordinal) >= 0);
            C("ui.interact.sim.chips.step1", () => TestSim.Snapshot().IndexOf("Press: ctrl+a", StringComparison.Ordinal) >= 0);
            C("ui.interact.sim.chips.wait", () => TestSim.Snapshot().IndexOf("Wait: 100 ms", StringComparison.Ordinal) >= 0);
            C("ui.interact.sim.chips.step3", () => TestSim.Snapshot().IndexOf("Press: Enter", StringComparison.Ordinal) >= 0);
            C("ui.interact.sim.chips.busy-reset", () => !b.TestBusy);

            // Each deck gesture on a key completes exactly once and leaves no keys pressed.
            KeyboardDeck deck = b.Deck;
            string[] gestures = { "tap", "double", "hold" };
            foreach (string g in gestures)
            {
                string gesture = g;
                // A fresh counter per gesture, so "done == 1" catches a completion callback that
                // fires twice.
                int done = 0;
                deck.AnimateGestureKey("a", gesture, () => done++);
                // Waits for both the callback and the busy flag to clear; either alone could pass
                // while the gesture is still running.
                PumpUntil(() => done > 0 && !deck.TestGestureBusy, 8000);
                C("ui.interact.sim.gesture." + gesture + ".done-once", () => done == 1);
                C("ui.interact.sim.gesture." + gesture + ".keys-clear", () => !deck.TestGestureBusy);
                // Stop and pump between gestures so the next one does not start during the
                // previous animation.
                deck.HandStop();
                Pump();
            }

            // Each action type simulates through the same path and logs instead of acting.
            SimulateField("openapp", "notepad", "Open app: notepad");
            SimulateField("openurl", "https://x.test", "Open URL: https://x.test");
            SimulateField("typetext", "3000", "Type text: 3000");

            // An empty or invalid value leaves Simulate disabled and does nothing.
            b.SetAction("sendkeys");
            b.TypedText = "";
            // Empty text disables Simulate, and a direct SimulateInput call must still do nothing:
            // not busy, no log entries.
            C("ui.interact.sim.empty.disabled", () => !b.TestSimulateEnabled);
            b.TestClearLog();
            b.SimulateInput();
            C("ui.interact.sim.empty.noop-busy", () => !b.TestBusy);
            C("ui.interact.sim.empty.noop-log", () => TestSim.CountSnapshot() == 0);
            b.SetAction("openapp");
            b.TypedText = "";
            C("ui.interact.sim.empty.openapp-disabled", () => !b.TestSimulateEnabled);
            b.SetAction("sendkeys");
            // A trailing "+" with no key is invalid, so Simulate stays disabled.
            b.TypedText = "ctrl+";
            C("ui.interact.sim.invalid.disabled", () => !b.TestSimulateEnabled);
            DropInteractBuilder(b);
        }

        /// <summary>
        /// Runs one non-sendkeys action through simulation on a fresh builder. It expects an expand
        /// request, the last action's type, log text marked as sending no input, and the done
        /// status and toast.
        /// </summary>
        private void SimulateField(string action, string value, string expectedLog)
        {
            SendKeysBuilder b = MakeTestBuilder();
            int expands = 0;
            b.RequestExpand += delegate { expands++; };
            b.SetAction(action);
            b.TypedText = value;
            b.TestCaptureLog = true;
            b.TestClearLog();
            b.SimulateInput();
            PumpUntil(() => !b.TestBusy, 9000);
            C("ui.interact.sim." + action + ".expand", () => expands > 0);
            C("ui.interact.sim." + action + ".open",
                () => b.TestLastAction != null && b.TestLastAction.Type == action);
            C("ui.interact.sim." + action + ".log",
                () => TestSim.Snapshot().IndexOf("Phase 4 action", StringComparison.Ordinal) >= 0
                    && TestSim.Snapshot().IndexOf(expectedLog, StringComparison.Ordinal) >= 0
                    && TestSim.Snapshot().IndexOf("(no input sent)", StringComparison.Ordinal) >= 0);
            C("ui.interact.sim." + action + ".done", () => b.TestStatus.IndexOf("done", StringComparison.Ordinal) >= 0);
            C("ui.interact.sim." + action + ".toast",
                () => b.TestLastToast != null && b.TestLastToast.IndexOf("simulated: done", StringComparison.Ordinal) >= 0);
            DropInteractBuilder(b);
        }

        // ---- Theme interactions: cycle twice, geometry stability ----
        private void SectionInteractTheme()
        {
            // Record the starting theme so the section leaves it as it found it.
            bool before = Palette.IsDark;
            // Capture from a fixed client size so the layout is stable regardless of how
            // many tests ran before.
            int[] geo = ThemeGeometry();
            SetDark(!before);
            C("ui.interact.theme.flip", () => Palette.IsDark == !before);
            C("ui.interact.theme.repaint-form", () => RepaintOk(this));
            C("ui.interact.theme.repaint-builder", () => RepaintOk(_tapBuilder));
            C("ui.interact.theme.geometry-dark", () => EqArr(geo, ThemeGeometry()));
            // Holds the background of the opposite theme to the starting one. It is the dark
            // colour only when the run started light.
            System.Drawing.Color flippedBg = Palette.WindowBg;
            SetDark(before);
            C("ui.interact.theme.restored", () => Palette.IsDark == before);
            C("ui.interact.theme.geometry-restored", () => EqArr(geo, ThemeGeometry()));
            // The two themes read different window backgrounds, and flipping again lands on
            // the same colours each time.
            System.Drawing.Color startBg = Palette.WindowBg;
            C("ui.interact.theme.palette-differs", () => flippedBg != startBg);
            SetDark(!before);
            C("ui.interact.theme.palette-flips", () => Palette.WindowBg == flippedBg);
            SetDark(before);
            C("ui.interact.theme.palette-restored-bg", () => Palette.WindowBg == startBg);
        }

        // Geometry snapshot of the cards and the scroll extent at a fixed client size.
        private int[] ThemeGeometry()
        {
            // A fixed client size, so card positions and scroll extent depend only on the theme.
            ClientSize = new System.Drawing.Size(898, 656);
            LayoutControls();
            Pump();
            return new int[] { _gestCard.Top, _gestCard.Height, _activityCard.Top, _activityCard.Height,
                _main.AutoScrollMinSize.Height };
        }

        // ---- Config round-trip, hand-written load, and action validation limits ----
        private void SectionInteractConfig()
        {
            // Round-trip through the config store: serialise one mapping then read it back.
            Config c = new Config();
            KeyMapping km = new KeyMapping();
            // Both End keys use the same values: scan code 79, vk 35, extended.
            km.ScanCode = 79; km.Vk = 35; km.Extended = true; km.KeyName = "End";
            km.Tap = new ActionDef("sendkeys", "win+a; wait 700; enter");
            km.Hold = new ActionDef("none", "");
            km.DoubleTap = new ActionDef("none", "");
            c.Mappings.Add(km);
            string json = c.Serialize();
            Config back = Config.Deserialize(json);
            C("ui.interact.config.roundtrip-count", () => back.Mappings.Count == 1);
            C("ui.interact.config.roundtrip-type", () => back.Mappings[0].Tap.Type == "sendkeys");
            C("ui.interact.config.roundtrip-value", () => back.Mappings[0].Tap.Value == "win+a; wait 700; enter");
            // Serialising the loaded config must give the same text back, so nothing is lost or
            // reordered on the way.
            C("ui.interact.config.roundtrip-stable", () => back.Serialize() == json);
            C("ui.interact.config.roundtrip-valid", () => SendKeysParser.Parse(back.Mappings[0].Tap.Value).Valid);

            // A hand-written config loads.
            string legacy = "{\"DevicePath\":\"\",\"DeviceName\":\"\",\"DeviceVidPid\":\"\",\"HoldMs\":500,\"DoubleTapMs\":350,\"Enabled\":false,\"StartWithWindows\":false,\"Mappings\":[{\"ScanCode\":79,\"Vk\":35,\"Extended\":true,\"KeyName\":\"End\",\"Tap\":{\"Type\":\"openurl\",\"Value\":\"https://x\"},\"Hold\":{\"Type\":\"none\",\"Value\":\"\"},\"DoubleTap\":{\"Type\":\"none\",\"Value\":\"\"}}]}";
            Config lg = Config.Deserialize(legacy);
            C("ui.interact.config.legacy-loads", () => lg.Mappings.Count == 1);
            C("ui.interact.config.legacy-action", () => lg.Mappings[0].Tap.Type == "openurl" && lg.Mappings[0].Tap.Value == "https://x");
            C("ui.interact.config.legacy-none", () => lg.Mappings[0].Hold.Type == "none");

            // An unknown action type is rejected on load.
            bool rejected = false;
            // "openurl" occurs once in the text, so only the Tap type changes, and the load must
            // throw ConfigException.
            try { Config.Deserialize(legacy.Replace("openurl", "bogus")); }
            catch (ConfigException) { rejected = true; }
            C("ui.interact.config.unknown-rejected", () => rejected);

            // Typed text up to 16384 chars and an app target up to 2048 chars are accepted;
            // one more is rejected.
            C("ui.interact.config.maxtl-at-limit", () => TrySerializeAction(new ActionDef("typetext", new string('a', ActionRunner.MaxTextLength))));
            C("ui.interact.config.maxtl-over", () => !TrySerializeAction(new ActionDef("typetext", new string('a', ActionRunner.MaxTextLength + 1))));
            C("ui.interact.config.target-at-limit", () => TrySerializeAction(new ActionDef("openapp", new string('a', ActionRunner.MaxLaunchLength))));
            C("ui.interact.config.target-over", () => !TrySerializeAction(new ActionDef("openapp", new string('a', ActionRunner.MaxLaunchLength + 1))));
        }

        // Serialize one remapped-key config, true if the store accepted the action.
        private static bool TrySerializeAction(ActionDef action)
        {
            // Only ConfigException means rejection. Any other exception propagates out of the
            // check.
            try
            {
                Config c = new Config();
                KeyMapping km = new KeyMapping();
                km.ScanCode = 79; km.Vk = 35; km.Extended = true; km.KeyName = "End";
                // Hold and DoubleTap get default ActionDefs, so any rejection comes from the Tap
                // action under test.
                km.Tap = action; km.Hold = new ActionDef(); km.DoubleTap = new ActionDef();
                c.Mappings.Add(km);
                c.Serialize();
                return true;
            }
            catch (ConfigException) { return false; }
        }
    }
}
