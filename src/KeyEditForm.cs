/*
 * Lets the user assign what each of three gestures (tap, hold, double-tap) on one physical key
 * should do, and turns key scan codes into readable names. KeyEditForm copies the incoming
 * mapping, builds one group of controls per gesture, and keeps each group's visible fields,
 * labels, hints and cue banner in step with its selected action type through UpdateValueRow. Save
 * runs TryAccept, which checks all three gestures and writes them back to the copy only when every
 * one passes, then exposes that copy as Result. Closing the dialog any other way leaves Result
 * null. KeyNames is a separate static lookup that picks a name from scan-code tables, falls back
 * to virtual-key ranges, and otherwise builds an SC_ code.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace KeyPress
{
    /// <summary>Modal per-key editor. Edits on a clone of the mapping and
    /// exposes the result only through accepted <see cref="DialogResult.OK"/>.</summary>
    internal class KeyEditForm : Form
    {
        /// <summary>
        /// Shown as the hint, and as the rejection message on save, whenever the combo's index
        /// falls outside TypeValues, such as the -1 produced when a stored type string is not in
        /// that array.
        /// </summary>
        private const string UnsupportedHint =
            "This stored action type is unsupported. Choose one of the four action types, or Cancel to keep the original.";
        /// <summary>
        /// Shared by the Type text hint label and the multiline box's accessible description, so
        /// both read the same wording.
        /// </summary>
        private const string TextHint =
            "Spaces, tabs and line breaks are kept exactly. Enter adds a line; Tab moves to the next control. Type text is plaintext in portable configuration; Windows sign-in is not supported.";
        /// <summary>
        /// Set as the value box's cue banner only while Send keys (index 4) is selected; every
        /// other kind clears it, as ApplyCue does.
        /// </summary>
        private const string SendKeysPlaceholder = "e.g. win+a; wait 700; enter";

        /// <summary>
        /// TypeNames and TypeValues are parallel arrays. The combo shows TypeNames, and its index
        /// selects the stored string, so 0 none, 1 openapp, 2 openurl, 3 typetext, 4 sendkeys are
        /// the numbers that UpdateValueRow and TryAccept test directly.
        /// </summary>
        private static readonly string[] TypeNames = { "None", "Open application", "Open website", "Type text", "Send keys" };
        private static readonly string[] TypeValues = { "none", "openapp", "openurl", "typetext", "sendkeys" };
        /// <summary>
        /// Index i here is the gesture row used by every per-row array below, and it matches the
        /// Tap, Hold, DoubleTap order on the mapping.
        /// </summary>
        private static readonly string[] GestureNames = { "Tap", "Hold", "DoubleTap" };

        /// <summary>
        /// Copy made in the constructor and edited in place; the caller's object is never written.
        /// </summary>
        private readonly KeyMapping _mapping;
        private readonly IEditorServices _services;
        private readonly Rectangle _workingArea;
        private readonly UiTheme _theme;
        /// <summary>
        /// Per-gesture controls indexed by row 0..2, filled by BuildActionGroup.
        /// </summary>
        private readonly ComboBox[] _typeBoxes = new ComboBox[3];
        private readonly TextBox[] _valueBoxes = new TextBox[3];
        private readonly TextBox[] _textBoxes = new TextBox[3];
        private readonly Button[] _browseButtons = new Button[3];
        private readonly Label[] _valueLabels = new Label[3];
        private readonly Label[] _hintLabels = new Label[3];
        /// <summary>
        /// Keeps one draft per launch kind per row, so switching between Open application and Open
        /// website brings back each kind's last text. The column is the type index minus one.
        /// </summary>
        private readonly string[,] _launchDrafts = new string[3, 2]; // [row, 0=openapp|1=openurl]
        /// <summary>
        /// Type index last rendered by UpdateValueRow; it starts at -1 so the first render saves no
        /// draft.
        /// </summary>
        private readonly int[] _shownTypes = { -1, -1, -1 };
        private Panel _body;
        private TableLayoutPanel _content;
        private Button _saveButton;
        /// <summary>
        /// Reentrancy guard, because resizing _content raises its Layout event, which calls
        /// LayoutBody again.
        /// </summary>
        private bool _layingOut;

        /// <summary>
        /// Used only to send EM_SETCUEBANNER with a string lParam.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        /// <summary>
        /// A wParam of 1 keeps the cue text visible even while the box has focus.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// Set only by a successful TryAccept, and reset to null on close unless DialogResult is
        /// OK.
        /// </summary>
        public KeyMapping Result { get; private set; }

        /// <summary>
        /// Uses a 500 ms hold and 350 ms double-tap; the form uses these values only in the timing
        /// hint text.
        /// </summary>
        public KeyEditForm(KeyMapping existing, bool isNew)
            : this(existing, isNew, 500, 350, new WindowsEditorServices())
        {
        }

        /// <summary>
        /// Both timings must be positive; they appear only in the timing hint label.
        /// </summary>
        public KeyEditForm(KeyMapping existing, bool isNew, int holdMs, int doubleTapMs, IEditorServices services)
        {
            if (services == null) throw new ArgumentNullException("services");
            if (holdMs <= 0) throw new ArgumentOutOfRangeException("holdMs");
            if (doubleTapMs <= 0) throw new ArgumentOutOfRangeException("doubleTapMs");
            _services = services;
            _workingArea = services.WorkingArea;
            // A null existing mapping starts from a new KeyMapping; either way Cancel leaves the
            // caller's object unchanged.
            _mapping = existing != null ? existing.Clone() : new KeyMapping();
            Text = (isNew ? "Assign actions: " : "Edit actions: ") + (_mapping.KeyName ?? "?");
            Name = "KeyActionEditor";
            AccessibleName = "Key action editor";
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            // Resizable: at large DPIs or system fonts the scrolling body
            // keeps every gesture and command reachable.
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = false;
            _theme = new UiTheme();
            // If theming, building or fitting throws, the half-built form is disposed before
            // rethrowing; base.Dispose() reaches the Dispose(bool) override below, which also
            // disposes _theme.
            try
            {
                _theme.Apply(this);
                BuildUi(holdMs, doubleTapMs);
                // The first fit asks for 640x720 with a 360x280 minimum; OnLoad fits again using
                // the ClientSize it then has.
                UiTheme.FitToWorkingArea(this, _workingArea,
                    new Size(640, 720), new Size(360, 280));
            }
            catch
            {
                base.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Root has two rows: the scrolling body takes the remaining height and the footer sizes
        /// itself, so Save and Cancel stay outside the scrolled area.
        /// </summary>
        private void BuildUi(int holdMs, int doubleTapMs)
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Name = "EditorRoot";
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 2;
            root.Padding = new Padding(16);
            root.Margin = Padding.Empty;
            root.TabStop = false;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _body = new Panel();
            _body.Name = "EditorBody";
            _body.AccessibleName = "Action settings";
            _body.AutoScroll = true;
            _body.Dock = DockStyle.Fill;
            _body.Margin = Padding.Empty;
            _body.TabIndex = 0;
            _body.TabStop = false;
            // Docked to the top and auto-sized in height only; LayoutBody sets its width, so the
            // body scrolls vertically.
            _content = new TableLayoutPanel();
            _content.Name = "EditorContent";
            _content.Dock = DockStyle.Top;
            _content.AutoSize = true;
            _content.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _content.ColumnCount = 1;
            // Rows 0-3 hold the heading, identity, timing and plaintext labels; rows 4-6 receive
            // the gesture groups at 4 + i.
            _content.RowCount = 7;
            _content.Margin = Padding.Empty;
            _content.TabStop = false;
            _content.TabIndex = 0;
            _content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int row = 0; row < 7; row++)
                _content.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label keyLabel = AddLabel(_content, 0, "KeyLabel", "Key: " + (_mapping.KeyName ?? "?"));
            // With mnemonics off, an ampersand in a key name is shown literally instead of
            // becoming an access-key underline.
            keyLabel.UseMnemonic = false;
            keyLabel.Font = _theme.HeadingFont;
            keyLabel.AccessibleName = keyLabel.Text;
            keyLabel.AccessibleDescription = "Selected key display label.";
            // Two upper-case hex digits in the invariant culture; for example scan 0x1E without E0
            // reads "Scan code: 0x1E | E0: No".
            Label identity = AddLabel(_content, 1, "KeyIdentityLabel",
                string.Format(CultureInfo.InvariantCulture,
                    "Scan code: 0x{0:X2} | E0: {1}",
                    _mapping.ScanCode, _mapping.Extended ? "Yes" : "No"));
            identity.UseMnemonic = false;
            identity.AccessibleName = identity.Text;
            identity.AccessibleDescription = "The scan code and E0 flag are the stable physical key identity.";
            Label timingHint = AddLabel(_content, 2, "TimingHint",
                string.Format(CultureInfo.InvariantCulture,
                    "Hold: keep the key down for at least {0} ms, independent of Double-tap.\r\n" +
                    "Double-tap: press again strictly within {1} ms after the first release; the exact boundary is too late.",
                    holdMs, doubleTapMs));
            timingHint.UseMnemonic = false;
            Label plaintextWarning = AddLabel(_content, 3, "PlaintextWarning",
                "Type text is stored as plaintext in portable configuration. Windows sign-in is not supported.");
            plaintextWarning.UseMnemonic = false;

            // Order must match GestureNames and the rows written back in TryAccept.
            ActionDef[] actions = { _mapping.Tap, _mapping.Hold, _mapping.DoubleTap };
            for (int i = 0; i < 3; i++)
                BuildActionGroup(i, actions[i]);

            FlowLayoutPanel buttonRow = new FlowLayoutPanel();
            buttonRow.Name = "EditorFooter";
            buttonRow.AccessibleName = "Editor commands";
            buttonRow.Dock = DockStyle.Fill;
            buttonRow.AutoSize = true;
            buttonRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // With right-to-left flow, the first control added (Cancel) sits at the right edge and
            // Save sits to its left, so the order of the Add calls below sets their positions.
            buttonRow.FlowDirection = FlowDirection.RightToLeft;
            buttonRow.WrapContents = true;
            buttonRow.TabStop = false;
            buttonRow.TabIndex = 1;
            buttonRow.Margin = new Padding(0, 8, 0, 0);
            _saveButton = UiTheme.CreateButton("SaveButton", "&Save");
            _saveButton.TabIndex = 0;
            _saveButton.Margin = new Padding(0, 0, 8, 0);
            _saveButton.Click += OnSave;
            Button cancelButton = UiTheme.CreateButton("CancelButton", "&Cancel");
            cancelButton.TabIndex = 1;
            cancelButton.DialogResult = DialogResult.Cancel;
            buttonRow.Controls.Add(cancelButton);
            buttonRow.Controls.Add(_saveButton);
            _body.Controls.Add(_content);
            root.Controls.Add(_body, 0, 0);
            root.Controls.Add(buttonRow, 0, 1);
            Controls.Add(root);
            // Enter runs Save through AcceptButton, except while a multiline text box has focus.
            // Escape presses Cancel, whose DialogResult closes the dialog.
            AcceptButton = _saveButton;
            CancelButton = cancelButton;
            // Both events keep the content width tied to the body's client width; the direct call
            // sizes it once before the form is shown.
            _body.ClientSizeChanged += LayoutBody;
            _content.Layout += LayoutBody;
            LayoutBody(this, EventArgs.Empty);
        }

        /// <summary>Builds one gesture's group: label, action type, value
        /// field, text field, browse button and hint stacked vertically.</summary>
        private void BuildActionGroup(int i, ActionDef action)
        {
            // The replacement has a null type, which Array.IndexOf cannot find in TypeValues, so
            // this gesture starts with no selection and in the unsupported state.
            if (action == null) action = new ActionDef(null, null);
            string g = GestureNames[i];
            GroupBox group = new GroupBox();
            group.Name = g + "Group";
            group.Text = (i == 2) ? "Double-tap (two quick presses)" : g;
            group.AccessibleName = (i == 2) ? "Double-tap action" : (g + " action");
            group.Dock = DockStyle.Top;
            group.AutoSize = true;
            group.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            group.Padding = new Padding(8);
            group.Margin = new Padding(0, 8, 0, 8);
            // Groups take tab indexes 4..6, after the four header labels at 0..3.
            group.TabIndex = 4 + i;
            group.TabStop = false;

            TableLayoutPanel fields = new TableLayoutPanel();
            fields.Name = g + "Fields";
            fields.Dock = DockStyle.Top;
            fields.AutoSize = true;
            fields.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            fields.ColumnCount = 1;
            fields.RowCount = 7;
            fields.Margin = Padding.Empty;
            fields.TabStop = false;
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int row = 0; row < 7; row++)
                fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Each row uses a different mnemonic letter (a, o, n), so the three groups' access
            // keys do not collide; the browse and value labels follow the same rule.
            string[] labels = { "Tap &action:", "Hold acti&on:", "Double-tap actio&n:" };
            AddLabel(fields, 0, g + "ActionLabel", labels[i]);

            ComboBox type = new ComboBox();
            type.Name = g + "ActionType";
            type.AccessibleName = group.AccessibleName + " type";
            type.DropDownStyle = ComboBoxStyle.DropDownList;
            type.Dock = DockStyle.Top;
            type.TabIndex = 1;
            type.Margin = new Padding(0, 0, 0, 8);
            type.Items.AddRange(TypeNames);
            // A stored type missing from TypeValues gives -1, which leaves the combo with no
            // selection; UpdateValueRow treats that as unsupported and TryAccept rejects it.
            type.SelectedIndex = Array.IndexOf(TypeValues, action.Type);
            _typeBoxes[i] = type;
            fields.Controls.Add(type, 0, 1);
            // Row 1 gets an absolute height from the combo's preferred height, and it is set again
            // when the font changes or the handle is created, since the preferred height can
            // differ then.
            SyncComboRow(fields, type);
            type.FontChanged += (s, e) => { SyncComboRow(fields, type); fields.PerformLayout(); };
            type.HandleCreated += (s, e) => { SyncComboRow(fields, type); fields.PerformLayout(); };
            _valueLabels[i] = AddLabel(fields, 2, g + "ValueLabel", "Action value:");

            TextBox value = new TextBox();
            value.Name = g + "LaunchValue";
            value.AccessibleName = group.AccessibleName + " launch value";
            value.Dock = DockStyle.Top;
            value.TabIndex = 3;
            // Zero lifts the edit control's length limit; TryAccept enforces 2048 or 16384
            // characters instead.
            value.MaxLength = 0; // bounded by policy, not WM_SETTEXT's 32767
            value.Text = action.Value ?? "";
            value.BackColor = SystemColors.Window;
            value.ForeColor = SystemColors.WindowText;
            value.Margin = new Padding(0, 0, 0, 8);
            // Seeds the draft for the stored launch kind so the first UpdateValueRow puts it back;
            // a stored openurl value lands in _launchDrafts[i, 1].
            if (type.SelectedIndex == 1 || type.SelectedIndex == 2)
                _launchDrafts[i, type.SelectedIndex - 1] = action.Value;
            _valueBoxes[i] = value;

            TextBox text = new TextBox();
            text.Name = g + "Text";
            text.AccessibleName = group.AccessibleName + " text";
            text.AccessibleDescription = TextHint;
            text.Dock = DockStyle.Top;
            text.TabIndex = 4;
            text.Multiline = true;
            // Own the Enter key inside the edit; Tab remains available to
            // move between controls.
            text.AcceptsReturn = true;
            text.AcceptsTab = false;
            text.WordWrap = true;
            text.ScrollBars = ScrollBars.Vertical;
            text.MaxLength = 0;
            text.MinimumSize = new Size(0, 96);
            // Type text and unsupported types put the stored value in the multiline box (read-only
            // when unsupported, so it can still be seen); other kinds start it empty.
            text.Text = (type.SelectedIndex == 3 || type.SelectedIndex < 0)
                ? (action.Value ?? "") : "";
            text.BackColor = SystemColors.Window;
            text.ForeColor = SystemColors.WindowText;
            text.Margin = new Padding(0, 0, 0, 8);
            { Size m = text.MinimumSize; text.Height = Math.Max(m.Height, text.Font.Height * 6 + 16); }
            text.FontChanged += (s, e) =>
                text.Height = Math.Max(text.MinimumSize.Height,
                    text.Font.Height * 6 + 16);
            // While a multiline box has focus, AcceptButton is cleared so Enter adds a line break
            // instead of saving; leaving the box restores Save.
            text.Enter += (s, e) => AcceptButton = null;
            text.Leave += (s, e) => AcceptButton = _saveButton;
            _textBoxes[i] = text;
            // The cue needs a native handle, so it is applied again on creation; i is this call's
            // parameter, so each lambda keeps its own row.
            value.HandleCreated += (s, e) => ApplyCue(i);
            fields.Controls.Add(value, 0, 3);
            fields.Controls.Add(text, 0, 4);

            string[] browseLabels = { "&Browse…", "B&rowse…", "Bro&wse…" };
            Button browse = UiTheme.CreateButton(g + "Browse", browseLabels[i]);
            browse.AccessibleName = group.AccessibleName + " browse for application";
            browse.TabIndex = 5;
            browse.Anchor = AnchorStyles.Left;
            browse.Margin = new Padding(0, 0, 0, 8);
            // Routed through the injected services.
            browse.Click += (s, e) => Browse(i);
            _browseButtons[i] = browse;
            fields.Controls.Add(browse, 0, 5);

            // Left empty here; UpdateValueRow fills it for the current type.
            _hintLabels[i] = AddLabel(fields, 6, g + "ValueHint", "");
            _hintLabels[i].UseMnemonic = false;

            group.Controls.Add(fields);
            _content.Controls.Add(group, 0, 4 + i);

            // Attached after SelectedIndex is set and every array slot is filled, so the first
            // change cannot reach missing controls; the direct call renders the initial state.
            type.SelectedIndexChanged += (s, e) => UpdateValueRow(i);
            UpdateValueRow(i);
        }

        // Sizes the combo row to the combo's preferred height plus margin.
        private static void SyncComboRow(TableLayoutPanel fields, ComboBox combo)
        {
            // Replacing RowStyles[1] requires the fields table to already have its seven row
            // styles.
            fields.RowStyles[1] = new RowStyle(SizeType.Absolute,
                combo.PreferredHeight + combo.Margin.Vertical);
        }

        /// <summary>
        /// Puts a label in the given row with TabIndex equal to that row. A MaximumSize with height
        /// 0 lets the auto-sized label wrap at that width. The first width is the parent's whole
        /// client width; later resizes subtract the parent's padding and the label's margin.
        /// </summary>
        private Label AddLabel(TableLayoutPanel parent, int row, string name, string caption)
        {
            Label l = UiTheme.CreateLabel(name, caption);
            l.TabIndex = row;
            parent.Controls.Add(l, 0, row);
            parent.ClientSizeChanged += (s, e) => l.MaximumSize = new Size(
                Math.Max(1, parent.ClientSize.Width
                    - parent.Padding.Horizontal - l.Margin.Horizontal), 0);
            l.MaximumSize = new Size(Math.Max(1, parent.ClientSize.Width), 0);
            return l;
        }

        private void LayoutBody(object sender, EventArgs e)
        {
            // Skips nested calls triggered by this method's own resizing, and any call made before
            // _body exists.
            if (_layingOut || _body == null) return;
            _layingOut = true;
            try
            {
                // The scrollbar width is reserved whether or not the bar is shown, so the bar
                // appearing does not change the content width; a 600 px client with a 17 px bar
                // gives 583.
                int width = Math.Max(1, _body.ClientSize.Width -
                    SystemInformation.VerticalScrollBarWidth);
                // Equal minimum and maximum widths pin the width, leaving AutoSize free to change
                // only the height.
                _content.MinimumSize = new Size(width, 0);
                _content.MaximumSize = new Size(width, 0);
                _content.Width = width;
                _content.PerformLayout();
            }
            finally
            {
                _layingOut = false;
            }
        }

        private void UpdateValueRow(int i)
        {
            // Draft-preserving value area: keep the in-progress value per
            // launch mode so toggling app↔url never loses typed input.
            int prev = _shownTypes[i];
            // Saves the text of the launch kind being left before the shared value box is reused
            // for the new kind.
            if (prev == 1 || prev == 2)
                _launchDrafts[i, prev - 1] = _valueBoxes[i].Text;

            int type = _typeBoxes[i].SelectedIndex;
            // No selection (-1) counts as unsupported, just like an index past the end.
            bool unsupported = type < 0 || type >= TypeValues.Length;
            bool needsText = type == 3 || unsupported;
            _valueBoxes[i].Visible = !needsText;
            // Enabled only for app, website and send keys, so None shows a visible but disabled
            // value box.
            _valueBoxes[i].Enabled = needsText == false &&
                (type == 1 || type == 2 || type == 4);
            // Restores the draft of the chosen launch kind. For example, type "notepad" under app
            // and switch to website: "notepad" goes to draft [i,0] and the box shows draft [i,1]
            // or empty; switching back shows "notepad" again. Send keys and None keep whatever
            // text the box already had.
            if (type == 1 || type == 2)
                _valueBoxes[i].Text = _launchDrafts[i, type - 1] ?? "";
            _textBoxes[i].Visible = needsText;
            // Unsupported types show the stored value read-only in the multiline box.
            _textBoxes[i].ReadOnly = unsupported;
            _browseButtons[i].Visible = type == 1;
            string labelPrefix = type == 4 ? "Send keys " : (type == 2 ? "Website address "
                : (type == 1 ? "Program or shortcut " : (needsText ? "Text " : "Action ")));
            string[] vl = { "&value:", "val&ue:", "va&lue:" };
            _valueLabels[i].Text = labelPrefix + vl[i];
            _valueLabels[i].AccessibleName = labelPrefix + "value";
            string valueHint;
            if (unsupported) valueHint = UnsupportedHint;
            else if (type == 4) valueHint = "Enter a send-keys sequence: steps separated by ; (or ,), each step a combo like ctrl+shift+esc or a wait like wait 700 (0-10000 ms).";
            else if (type == 3) valueHint = TextHint;
            else if (type == 2) valueHint =
                "Enter an HTTP or HTTPS website address. A missing scheme uses HTTPS when the action runs.";
            else if (type == 1) valueHint =
                "Program or shortcut path, notepad, calc, or app package identifier. Stored forms are kept; launch support is checked by the action runner.";
            else valueHint = "No action. An inapplicable stored value is cleared only when you Save.";
            _hintLabels[i].Text = valueHint;
            _hintLabels[i].AccessibleName = valueHint;
            _valueBoxes[i].AccessibleDescription = valueHint;
            _textBoxes[i].AccessibleDescription = valueHint;
            _typeBoxes[i].AccessibleDescription = unsupported
                ? UnsupportedHint : "Choose None, Open application, Open website, Type text, or Send keys.";
            ApplyCue(i);
            // Recorded last, so the next call knows which draft to save.
            _shownTypes[i] = type;
        }

        /// <summary>Hint according to the active kind; never an authored
        /// value, and only on a created native handle.</summary>
        private void ApplyCue(int i)
        {
            // Only Send keys gets a cue; the value box's cue is cleared for every other kind, and
            // the text box's cue is always cleared.
            int type = _typeBoxes[i].SelectedIndex;
            SetCue(_valueBoxes[i], type == 4 ? SendKeysPlaceholder : "");
            SetCue(_textBoxes[i], "");
        }

        private static void SetCue(TextBox box, string cue)
        {
            if (box == null || !box.IsHandleCreated) return;
            // Exceptions from the interop call are ignored, so a missing cue never interrupts
            // editing.
            try { SendMessage(box.Handle, EM_SETCUEBANNER, new IntPtr(1), cue ?? ""); }
            catch { }
        }

        private void Browse(int i)
        {
            try
            {
                // A null result leaves the box as it was; any exception from the chooser is
                // reported with a fixed message.
                string path = _services.ChooseProgram(this);
                if (path != null) _valueBoxes[i].Text = path;
            }
            catch
            {
                _services.ShowError(this, "The application chooser could not be opened.");
            }
        }

        private void OnSave(object sender, EventArgs e)
        {
            // On failure Reject has already shown the error and focused the field, and the dialog
            // stays open.
            if (!TryAccept()) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Checks the three rows in order and stops at the first failure. The mapping is written
        /// only after all three pass, so a rejected save leaves _mapping as it was. It is internal,
        /// so validation can run without a button click.
        /// </summary>
        internal bool TryAccept()
        {
            ActionDef[] built = new ActionDef[3];
            for (int i = 0; i < 3; i++)
            {
                int type = _typeBoxes[i].SelectedIndex;
                if (type < 0 || type >= TypeValues.Length)
                    return Reject(_typeBoxes[i], UnsupportedHint);
                // None stores an empty value, which is how a stale stored value is cleared on
                // Save.
                if (type == 0)
                {
                    built[i] = new ActionDef("none", "");
                    continue;
                }
                TextBox input = type == 3 ? _textBoxes[i] : _valueBoxes[i];
                string value = input.Text;
                // Empty input is always rejected; whitespace-only input is allowed only for Type
                // text.
                if (value.Length == 0 || (type != 3 && string.IsNullOrWhiteSpace(value)))
                    return Reject(input, "Enter a value for the selected action.");
                // The limit is 16384 characters for Type text and Send keys and 2048 for app and
                // website, so a 2049-character path is rejected.
                if (value.Length > (type == 3 || type == 4 ? 16384 : 2048))
                    return Reject(input, "The value exceeds the limit for the selected action.");
                // App, website and send-keys values must also contain no control characters.
                if (type != 3 && !IsSupportedLaunchDraft(value))
                    return Reject(input, "Application paths and website addresses contain unsupported characters.");
                if (type == 2)
                {
                    string trimmedUrl = value.Trim();
                    bool hasScheme = trimmedUrl.IndexOf("://",
                        StringComparison.Ordinal) >= 0;
                    Uri parsed;
                    if ((!hasScheme && trimmedUrl.IndexOf('.') < 0) ||
                        (!Uri.TryCreate(hasScheme ? trimmedUrl : "https://" + trimmedUrl,
                            UriKind.Absolute, out parsed) ||
                         (parsed.Scheme != Uri.UriSchemeHttp &&
                          parsed.Scheme != Uri.UriSchemeHttps) ||
                         String.IsNullOrEmpty(parsed.Host) ||
                         !String.IsNullOrEmpty(parsed.UserInfo)))
                        return Reject(input,
                            "Enter a valid HTTP or HTTPS website address.");
                }
                if (type == 3 && !IsSupportedText(value))
                    return Reject(input, "The text contains unsupported characters.");
                // Stores the value as typed, not trimmed and without any scheme added.
                built[i] = new ActionDef(TypeValues[type], value);
            }
            // Written back only after every row passed.
            _mapping.Tap = built[0];
            _mapping.Hold = built[1];
            _mapping.DoubleTap = built[2];
            Result = _mapping;
            return true;
        }

        /// <summary>
        /// Shows the message, scrolls the field into view and focuses it; it always returns false,
        /// so callers can return its result directly.
        /// </summary>
        private bool Reject(Control input, string genericMessage)
        {
            _services.ShowError(this, genericMessage);
            _body.ScrollControlIntoView(input);
            input.Focus();
            return false;
        }

        /// <summary>
        /// Launch values follow the text rules and also forbid every control character, including
        /// tabs and line breaks.
        /// </summary>
        private static bool IsSupportedLaunchDraft(string value)
        {
            if (!IsSupportedText(value)) return false;
            foreach (char ch in value)
                if (char.IsControl(ch)) return false;
            return true;
        }

        private static bool IsSupportedText(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\0' || char.IsLowSurrogate(value[i])) return false;
                if (char.IsHighSurrogate(value[i]))
                {
                    if (i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1]))
                        return false;
                    i++;
                }
            }
            return true;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Fits again using the current ClientSize as the requested size, then resizes the
            // content to match the final body width.
            UiTheme.FitToWorkingArea(this, _workingArea, ClientSize, new Size(360, 280));
            LayoutBody(this, EventArgs.Empty);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing any way other than a successful Save (X, Escape or Cancel) clears Result, so
            // callers can treat null as no change.
            if (DialogResult != DialogResult.OK) Result = null;
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The theme is disposed after base disposal even if that throws, and only when
            // disposing is true.
            try { base.Dispose(disposing); }
            finally { if (disposing && _theme != null) _theme.Dispose(); }
        }
    }

    /// <summary>Human names for key scan codes. Unmapped keys fall back to
    /// the virtual key code, including F13-F24 (124-135).</summary>
    internal static class KeyNames
    {
        /// <summary>
        /// Two tables keyed by scan code, one for plain codes and one for E0-prefixed codes; both
        /// are built once by static initialization.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, string> Map = BuildMap();
        private static readonly System.Collections.Generic.Dictionary<int, string> ExtMap = BuildExtMap();

        /// <summary>
        /// Covers the main key block, with F11 and F12 at 0x57 and 0x58 and F13-F24 at 0x64-0x6F.
        /// </summary>
        private static System.Collections.Generic.Dictionary<int, string> BuildMap()
        {
            var d = new System.Collections.Generic.Dictionary<int, string>();
            d[0x02] = "1"; d[0x03] = "2"; d[0x04] = "3"; d[0x05] = "4"; d[0x06] = "5";
            d[0x07] = "6"; d[0x08] = "7"; d[0x09] = "8"; d[0x0A] = "9"; d[0x0B] = "0";
            d[0x0C] = "Minus"; d[0x0D] = "Equals"; d[0x0E] = "Backspace"; d[0x0F] = "Tab";
            d[0x1A] = "Bracket Open [";  d[0x1B] = "Bracket Close ]";
            d[0x1C] = "Enter";            d[0x1D] = "Left Ctrl";
            d[0x1E] = "A"; d[0x1F] = "S"; d[0x20] = "D"; d[0x21] = "F"; d[0x22] = "G";
            d[0x23] = "H"; d[0x24] = "J"; d[0x25] = "K"; d[0x26] = "L";
            d[0x27] = "Semicolon ;"; d[0x28] = "Apostrophe '"; d[0x29] = "Backtick `";
            d[0x2A] = "Left Shift"; d[0x2B] = "Backslash \\";
            d[0x2C] = "Z"; d[0x2D] = "X"; d[0x2E] = "C"; d[0x2F] = "V"; d[0x30] = "B";
            d[0x31] = "N"; d[0x32] = "M";
            d[0x33] = "Comma ,"; d[0x34] = "Period ."; d[0x35] = "Slash /";
            d[0x36] = "Right Shift";
            d[0x37] = "Numpad *";
            d[0x38] = "Left Alt"; d[0x39] = "Space"; d[0x3A] = "Caps Lock";
            d[0x3B] = "F1"; d[0x3C] = "F2"; d[0x3D] = "F3"; d[0x3E] = "F4"; d[0x3F] = "F5";
            d[0x40] = "F6"; d[0x41] = "F7"; d[0x42] = "F8"; d[0x43] = "F9"; d[0x44] = "F10";
            d[0x45] = "Num Lock"; d[0x46] = "Scroll Lock";
            d[0x47] = "Numpad 7"; d[0x48] = "Numpad 8"; d[0x49] = "Numpad 9";
            d[0x4A] = "Numpad -";
            d[0x4B] = "Numpad 4"; d[0x4C] = "Numpad 5"; d[0x4D] = "Numpad 6";
            d[0x4E] = "Numpad +";
            d[0x4F] = "Numpad 1"; d[0x50] = "Numpad 2"; d[0x51] = "Numpad 3";
            d[0x52] = "Numpad 0"; d[0x53] = "Numpad Decimal";
            d[0x10] = "Q"; d[0x11] = "W"; d[0x12] = "E"; d[0x13] = "R"; d[0x14] = "T";
            d[0x15] = "Y"; d[0x16] = "U"; d[0x17] = "I"; d[0x18] = "O"; d[0x19] = "P";
            d[0x57] = "F11"; d[0x58] = "F12";
            d[0x64] = "F13"; d[0x65] = "F14"; d[0x66] = "F15"; d[0x67] = "F16";
            d[0x68] = "F17"; d[0x69] = "F18"; d[0x6A] = "F19"; d[0x6B] = "F20";
            d[0x6C] = "F21"; d[0x6D] = "F22"; d[0x6E] = "F23"; d[0x6F] = "F24";
            return d;
        }

        /// <summary>
        /// E0 codes reuse base scan codes, so 0x1C here is Numpad Enter while 0x1C in Map is Enter.
        /// </summary>
        private static System.Collections.Generic.Dictionary<int, string> BuildExtMap()
        {
            var d = new System.Collections.Generic.Dictionary<int, string>();
            d[0x1C] = "Numpad Enter";
            d[0x1D] = "Right Ctrl";
            d[0x35] = "Numpad /";
            d[0x37] = "Print Screen";
            d[0x38] = "Right Alt (AltGr)";
            d[0x47] = "Home";
            d[0x48] = "Up Arrow";
            d[0x49] = "Page Up";
            d[0x4B] = "Left Arrow";
            d[0x4C] = "Numpad 5 (center)";
            d[0x4D] = "Right Arrow";
            d[0x4F] = "End";
            d[0x50] = "Down Arrow";
            d[0x51] = "Page Down";
            d[0x52] = "Insert";
            d[0x53] = "Delete";
            d[0x5B] = "Left Windows";
            d[0x5C] = "Right Windows";
            d[0x5D] = "Application Menu";
            return d;
        }

        /// <summary>
        /// The ext flag picks which table is checked first; then virtual-key ranges apply: letters
        /// 0x41-0x5A, digits 0x30-0x39, F1-F12 at 0x70-0x7B, and F13-F24 at 0x7C-0x87. For example,
        /// vk 0x7C gives "F" + (0x7C - 0x70 + 1) = "F13". Otherwise the result is SC_ plus two hex
        /// digits, with E added for extended keys, so unmapped extended scan 0x60 with vk 0 gives
        /// "SC_60E".
        /// </summary>
        public static string Name(int scan, bool ext, int vk)
        {
            string n;
            if (ext && ExtMap.TryGetValue(scan, out n) && !string.IsNullOrEmpty(n)) return n;
            if (!ext && Map.TryGetValue(scan, out n) && !string.IsNullOrEmpty(n)) return n;
            // VK fallback for unmapped scan codes and for F13-F24.
            if (vk >= 0x41 && vk <= 0x5A) return ((char)('A' + (vk - 0x41))).ToString();
            if (vk >= 0x30 && vk <= 0x39) return ((char)('0' + (vk - 0x30))).ToString();
            if (vk >= 0x70 && vk <= 0x7B) return "F" + (vk - 0x70 + 1);
            if (vk >= 0x7C && vk <= 0x87) return "F" + (vk - 0x70 + 1);
            return "SC_" + scan.ToString("X2") + (ext ? "E" : "");
        }
    }
}
