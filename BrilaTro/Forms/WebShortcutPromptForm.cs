/*
 * Asks which browser the desktop web shortcut should open with, or whether there should be no
 * shortcut, then passes the choice to WebShortcutService.Apply. Ok_Click first checks that the
 * chosen browser's executable can be found. A missing browser, or a non-empty error string from
 * Apply, shows a message and leaves the dialog open so the user can choose again. Only a
 * successful Apply sets DialogResult.OK and closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BrilaTro.Services.DesktopUpdate;

namespace BrilaTro.Forms
{
    public sealed class WebShortcutPromptForm : Form
    {
        private readonly RadioButton _chrome;
        private readonly RadioButton _edge;
        private readonly RadioButton _none;

        /// <summary>
        /// The choice is derived from the radio buttons rather than stored. Edge and None are
        /// tested explicitly, and any other state, including the default one, reads as Chrome.
        /// </summary>
        public WebShortcutChoice SelectedChoice
        {
            get
            {
                if (_edge.Checked)
                    return WebShortcutChoice.Edge;
                if (_none.Checked)
                    return WebShortcutChoice.None;
                return WebShortcutChoice.Chrome;
            }
        }

        public WebShortcutPromptForm()
        {
            Text = "OblaLia POS Web kısayolu";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            TopMost = true;
            Size = new Size(480, 360);
            BackColor = Color.FromArgb(242, 244, 248);
            Font = new Font("Segoe UI", 10f);

            var accent = new Panel { Dock = DockStyle.Left, Width = 5, BackColor = Color.FromArgb(249, 115, 22) };

            var title = new Label
            {
                Text = "Web kısayolu tarayıcısı",
                Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(154, 52, 18),
                Location = new Point(28, 20),
                AutoSize = true
            };

            var info = new Label
            {
                Text =
                    "Güncelleme sonrası masaüstü OblaLia POS Web kısayolu" + Environment.NewLine +
                    "hangi tarayıcı ile açılsın? Aynı anda yalnızca bir seçenek.",
                Location = new Point(28, 56),
                Size = new Size(420, 52),
                ForeColor = Color.FromArgb(71, 85, 105)
            };

            // All three radio buttons share the form as their container, so checking one clears
            // the others. Chrome starts checked, so a choice always exists.
            _chrome = NewRadio("Google Chrome", new Point(32, 122), true);
            _edge = NewRadio("Microsoft Edge", new Point(32, 158), false);
            _none = NewRadio("Hiçbiri (web kısayolu oluşturma / sil)", new Point(32, 194), false);

            // DialogResult.None stops a click, or Enter through AcceptButton, from closing the
            // dialog on its own; Ok_Click closes it only after Apply succeeds.
            var btnOk = new Button
            {
                Text = "Tamam",
                DialogResult = DialogResult.None,
                Size = new Size(120, 36),
                Location = new Point(322, 268),
                BackColor = Color.FromArgb(249, 115, 22),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold)
            };
            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Click += Ok_Click;

            Controls.Add(btnOk);
            Controls.Add(_none);
            Controls.Add(_edge);
            Controls.Add(_chrome);
            Controls.Add(info);
            Controls.Add(title);
            Controls.Add(accent);

            AcceptButton = btnOk;
        }

        /// <summary>
        /// This shared factory gives the three options identical styling; only their text, position
        /// and initial checked state differ.
        /// </summary>
        private static RadioButton NewRadio(string text, Point location, bool isChecked)
        {
            return new RadioButton
            {
                Text = text,
                Location = location,
                AutoSize = true,
                Checked = isChecked,
                ForeColor = Color.FromArgb(30, 41, 59)
            };
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            var choice = SelectedChoice;

            // A missing Chrome is reported as an error instead of quietly switching the choice to
            // Edge, so the user must pick another option.
            if (choice == WebShortcutChoice.Chrome &&
                string.IsNullOrEmpty(WebShortcutService.FindChromeExe()))
            {
                TortadorMessageBox.Show(this,
                    "Google Chrome bu bilgisayarda bulunamadı." + Environment.NewLine +
                    Environment.NewLine +
                    "Kontrol edilen konumlar:" + Environment.NewLine +
                    @"  C:\Program Files\Google\Chrome\Application\chrome.exe" + Environment.NewLine +
                    @"  C:\Program Files (x86)\Google\Chrome\Application\chrome.exe" + Environment.NewLine +
                    Environment.NewLine +
                    "Chrome kurulu değilse Microsoft Edge seçebilir veya hiçbiri diyebilirsiniz. Otomatik olarak Edge'e geçilmez.",
                    "Google Chrome bulunamadı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // Edge gets the same executable check, while the None choice skips both checks and
            // goes straight to Apply.
            if (choice == WebShortcutChoice.Edge &&
                string.IsNullOrEmpty(WebShortcutService.FindEdgeExe()))
            {
                TortadorMessageBox.Show(this,
                    "Microsoft Edge bu bilgisayarda bulunamadı." + Environment.NewLine +
                    Environment.NewLine +
                    "Edge kurulu olduğundan emin olun, Google Chrome seçin veya hiçbiri deyin.",
                    "Microsoft Edge bulunamadı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // Apply reports failure through its return value: a null or empty string means
            // success, and any other text is shown as the warning message.
            var err = WebShortcutService.Apply(choice);
            if (!string.IsNullOrEmpty(err))
            {
                TortadorMessageBox.Show(this, err, "Web kısayolu",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
