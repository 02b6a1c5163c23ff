/*
 * Builds and shows a modal message dialog as a small form instead of the system message box. Show
 * and ShowInFront both go through ShowCore, which marshals onto the owner's UI thread when needed,
 * builds a BoxForm, picks how it is centred, shows it modally and disposes it. BoxForm lays out an
 * icon, the wrapped text and a right-aligned row of buttons taken from ButtonsFor. It also lets
 * the caller replace the first and last button captions and sets which buttons Enter and Esc
 * trigger.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrilaTro;

/// <summary>
/// The program's message box: a plain dialog whose buttons may carry their own captions. When
/// UiTestSink is set, no box is shown; the sink receives the text and its answer is returned, so
/// the self-checks can read every message.
/// </summary>
public static class TortadorMessageBox
{
    public static Func<string, DialogResult> UiTestSink { get; set; }

    /// <summary>
    /// okButtonText replaces the first button's caption and cancelButtonText the last one's, only
    /// when the box has more than one button. showCancelButton only decides whether an OK-only box
    /// gets a title-bar close box.
    /// </summary>
    public static DialogResult Show(
        IWin32Window owner,
        string text,
        string caption,
        MessageBoxButtons buttons,
        MessageBoxIcon icon,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
        string okButtonText = null,
        string cancelButtonText = null,
        bool showCancelButton = false)
    {
        return ShowCore(owner, text, caption, buttons, icon, defaultButton, okButtonText, cancelButtonText, showCancelButton, false);
    }

    /// <summary>Same as Show, but the box stays above every other window.</summary>
    public static DialogResult ShowInFront(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        // Always uses the first button as default and the built-in captions.
        return ShowCore(owner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1, null, null, false, true);
    }

    private static DialogResult ShowCore(
        IWin32Window owner,
        string text,
        string caption,
        MessageBoxButtons buttons,
        MessageBoxIcon icon,
        MessageBoxDefaultButton defaultButton,
        string okButtonText,
        string cancelButtonText,
        bool showCancelButton,
        bool topMost)
    {
        // The sink is read once into a local, so a change to the static property between the null
        // check and the call cannot break it.
        var sink = UiTestSink;
        if (sink != null)
        {
            return sink(text);
        }

        // A box asked for from a worker thread is shown on the owner's thread.
        if (owner is Control c && !c.IsDisposed && c.IsHandleCreated && c.InvokeRequired)
        {
            // Invoke blocks the worker until the user answers. The re-entered call checks the sink
            // again and then runs on the owner's thread, where InvokeRequired is false.
            return (DialogResult)c.Invoke(new Func<DialogResult>(() =>
                ShowCore(owner, text, caption, buttons, icon, defaultButton, okButtonText, cancelButtonText, showCancelButton, topMost)));
        }

        // ShowDialog does not dispose the form, so the using block releases it once an answer is
        // returned.
        using (var box = new BoxForm(text, caption, buttons, icon, defaultButton, okButtonText, cancelButtonText, showCancelButton))
        {
            // An ownerless box is made topmost so it cannot open hidden behind other windows.
            box.TopMost = topMost || owner == null;
            // A disposed or hidden owner gives no usable parent to centre on, so the box centres
            // on the screen and is shown without an owner.
            if (owner == null || (owner is Control oc && (oc.IsDisposed || !oc.Visible)))
            {
                box.StartPosition = FormStartPosition.CenterScreen;
                return box.ShowDialog();
            }

            return box.ShowDialog(owner);
        }
    }

    private sealed class BoxForm : Form
    {
        public BoxForm(
            string text,
            string caption,
            MessageBoxButtons buttons,
            MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton,
            string okButtonText,
            string cancelButtonText,
            bool showCancelButton)
        {
            Text = caption ?? string.Empty;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // An OK-only box can be closed from the title bar only when the caller asks for it.
            ControlBox = buttons != MessageBoxButtons.OK || showCancelButton;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10.5f);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            // Row 0 holds the icon and text columns, and row 1 holds the button row spanning both
            // columns.
            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
            var iconBox = new PictureBox { Size = new Size(40, 40), SizeMode = PictureBoxSizeMode.Zoom, Image = IconFor(icon), Margin = new Padding(0, 0, 12, 0) };
            // A maximum width of 520 with height 0 makes long text wrap at 520 pixels and grow
            // downward without limit.
            var label = new Label { AutoSize = true, MaximumSize = new Size(520, 0), Text = text ?? string.Empty, Margin = new Padding(0, 8, 0, 16) };
            layout.Controls.Add(iconBox, 0, 0);
            layout.Controls.Add(label, 1, 0);

            var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, WrapContents = false };
            layout.Controls.Add(row, 0, 1);
            layout.SetColumnSpan(row, 2);
            Controls.Add(layout);

            var spec = ButtonsFor(buttons);
            var made = new Button[spec.Length];
            for (int i = 0; i < spec.Length; i++)
            {
                string buttonText = spec[i].Item1;
                // For YesNoCancel with both captions given, Yes and Cancel are renamed and No
                // keeps its built-in caption.
                if (i == 0 && !string.IsNullOrWhiteSpace(okButtonText)) buttonText = okButtonText;
                // The i > 0 test stops a one-button box from having its only caption replaced by
                // the cancel text.
                if (i == spec.Length - 1 && i > 0 && !string.IsNullOrWhiteSpace(cancelButtonText)) buttonText = cancelButtonText;
                made[i] = new Button { Text = buttonText, DialogResult = spec[i].Item2, AutoSize = true, MinimumSize = new Size(96, 36), Margin = new Padding(8, 0, 0, 0) };
            }

            // RightToLeft flow: the last added button stands at the left, so add them backwards.
            for (int i = made.Length - 1; i >= 0; i--) row.Controls.Add(made[i]);

            // Button2 maps to index 1, Button3 to 2, and anything else to 0.
            int defaultIndex = defaultButton == MessageBoxDefaultButton.Button2 ? 1 : defaultButton == MessageBoxDefaultButton.Button3 ? 2 : 0;
            // The index is clamped to the last button, so Button3 on a two-button box selects the
            // second button.
            var defaultChoice = made[Math.Min(defaultIndex, made.Length - 1)];
            AcceptButton = defaultChoice;
            ActiveControl = defaultChoice;
            // Esc triggers the first button whose result is Cancel or No. For YesNoCancel this
            // finds No before Cancel, and an OK-only box gets no cancel button.
            var cancel = Array.Find(made, b => b.DialogResult == DialogResult.Cancel || b.DialogResult == DialogResult.No);
            if (cancel != null) CancelButton = cancel;
        }

        /// <summary>
        /// OK and any value not listed fall to the default single OK button.
        /// </summary>
        private static Tuple<string, DialogResult>[] ButtonsFor(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel:
                    return new[] { T("Tamam", DialogResult.OK), T("İptal", DialogResult.Cancel) };
                case MessageBoxButtons.YesNo:
                    return new[] { T("Evet", DialogResult.Yes), T("Hayır", DialogResult.No) };
                case MessageBoxButtons.YesNoCancel:
                    return new[] { T("Evet", DialogResult.Yes), T("Hayır", DialogResult.No), T("İptal", DialogResult.Cancel) };
                case MessageBoxButtons.RetryCancel:
                    return new[] { T("Yeniden Dene", DialogResult.Retry), T("İptal", DialogResult.Cancel) };
                case MessageBoxButtons.AbortRetryIgnore:
                    return new[] { T("Durdur", DialogResult.Abort), T("Yeniden Dene", DialogResult.Retry), T("Yoksay", DialogResult.Ignore) };
                default:
                    return new[] { T("Tamam", DialogResult.OK) };
            }
        }

        private static Tuple<string, DialogResult> T(string text, DialogResult result) => Tuple.Create(text, result);

        /// <summary>
        /// Hand, Stop, Exclamation and Asterisk share values with these four members, so they map
        /// too. Any other value gives no image, but the empty 40-pixel picture box still takes its
        /// space.
        /// </summary>
        private static Image IconFor(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Error: return SystemIcons.Error.ToBitmap();
                case MessageBoxIcon.Warning: return SystemIcons.Warning.ToBitmap();
                case MessageBoxIcon.Question: return SystemIcons.Question.ToBitmap();
                case MessageBoxIcon.Information: return SystemIcons.Information.ToBitmap();
                default: return null;
            }
        }
    }
}
