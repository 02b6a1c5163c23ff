/*
 * Lets the user pick one variant of a product, first by colour and then by size, and returns it
 * through `Selected` with DialogResult OK. ShowColors builds one button per distinct colour, plus
 * a direct button for each variant without a colour. A colour button calls ShowSizes, which lists
 * that colour's variants by size and offers a way back. If no variant has a colour, the size list
 * opens at once. If only one variant matches, it is chosen without any click, and from the
 * constructor that choice is applied once the dialog is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>Renk ve beden seçimi.</summary>
    public sealed class FrmVariantPick : XtraForm
    {
        private readonly List<LocalProductVariant> _variants;
        private FlowLayoutPanel _flow;
        private Label _hint;
        private string _selectedColor;

        public LocalProductVariant Selected { get; private set; }

        public FrmVariantPick(string productName, IList<LocalProductVariant> variants)
        {
            // Null entries are dropped here so the later lookups on Color and Size can read every
            // element.
            _variants = (variants ?? new List<LocalProductVariant>()).Where(v => v != null).ToList();
            Text = "Renk / Beden";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 360);
            BackColor = Color.White;

            var header = new Label
            {
                Dock = DockStyle.Top,
                Height = 48,
                Padding = new Padding(16, 10, 16, 0),
                Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold),
                ForeColor = Color.FromArgb(32, 36, 44),
                Text = string.IsNullOrWhiteSpace(productName) ? "Varyant seçin" : productName.Trim()
            };

            _hint = new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                Padding = new Padding(16, 0, 16, 0),
                Font = new Font("Segoe UI", 10.5f),
                ForeColor = Color.FromArgb(90, 94, 104),
                Text = "Renk seçin"
            };

            _flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16, 8, 16, 16),
                AutoScroll = true,
                WrapContents = true
            };

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 56 };
            var btnCancel = new SimpleButton { Text = "Vazgeç", Size = new Size(110, 36) };
            btnCancel.Click += (_, __) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            bottom.Controls.Add(btnCancel);
            bottom.Resize += (_, __) =>
            {
                btnCancel.Location = new Point(Math.Max(16, bottom.ClientSize.Width - btnCancel.Width - 16), 10);
            };

            Controls.Add(_flow);
            Controls.Add(bottom);
            Controls.Add(_hint);
            Controls.Add(header);

            ShowColors();
        }

        private void ShowColors()
        {
            _selectedColor = null;
            _hint.Text = "Renk seçin";
            _flow.Controls.Clear();

            // Colours are trimmed, and blanks are skipped. Distinct ignores case and keeps the
            // first spelling met, so "Red" and "red " become one button. Buttons are then sorted
            // by current culture, ignoring case.
            var colors = _variants
                .Select(v => (v.Color ?? string.Empty).Trim())
                .Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // With no coloured variants there is nothing to choose by colour, so the size step is
            // shown for all variants.
            if (colors.Count == 0)
            {
                ShowSizes(string.Empty);
                return;
            }

            foreach (var c in colors)
            {
                string captured = c;
                _flow.Controls.Add(MakeChoiceButton(captured, () => ShowSizes(captured)));
            }

            // Colourless variants cannot be reached through a colour button, so each is offered
            // here for direct selection, labelled by its size or "Seç".
            foreach (var v in _variants.Where(x => string.IsNullOrWhiteSpace(x.Color)))
            {
                LocalProductVariant captured = v;
                _flow.Controls.Add(MakeChoiceButton(string.IsNullOrWhiteSpace(v.Size) ? "Seç" : v.Size.Trim(), () =>
                {
                    Selected = captured;
                    DialogResult = DialogResult.OK;
                    Close();
                }));
            }
        }

        private void ShowSizes(string color)
        {
            _selectedColor = color;
            _hint.Text = string.IsNullOrWhiteSpace(color)
                ? "Beden seçin"
                : color + " — beden seçin";
            _flow.Controls.Clear();

            // An empty colour matches every variant; otherwise trimmed colours are compared
            // ignoring case. For example, Red/S, Red/M and blue/L under "Red" yield S and M.
            var filtered = _variants
                .Where(v => string.IsNullOrWhiteSpace(color)
                    || string.Equals((v.Color ?? string.Empty).Trim(), color, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // A single match needs no choice and is selected straight away. With zero matches,
            // only the back button is shown. When ShowSizes was reached because no variant had a
            // colour, that button rebuilds this same screen.
            if (filtered.Count == 1)
            {
                Selected = filtered[0];
                if (!IsHandleCreated)
                {
                    // Reached from the constructor: the dialog closes as soon as it is shown.
                    Shown += (_, __) =>
                    {
                        DialogResult = DialogResult.OK;
                        Close();
                    };
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // Sorting uses the raw Size, with null treated as empty, so sizeless variants come
            // first. Such a variant is labelled by its colour.
            foreach (var v in filtered.OrderBy(x => x.Size ?? string.Empty, StringComparer.CurrentCultureIgnoreCase))
            {
                LocalProductVariant captured = v;
                string label = string.IsNullOrWhiteSpace(v.Size) ? (v.Color ?? "Seç") : v.Size.Trim();
                _flow.Controls.Add(MakeChoiceButton(label, () =>
                {
                    Selected = captured;
                    DialogResult = DialogResult.OK;
                    Close();
                }));
            }

            var back = MakeChoiceButton("← Renkler", ShowColors);
            _flow.Controls.Add(back);
        }

        private static SimpleButton MakeChoiceButton(string text, Action onClick)
        {
            // The right and bottom margins set the 10 px gaps between wrapped buttons in the flow
            // panel.
            var btn = new SimpleButton
            {
                Text = text,
                Size = new Size(128, 44),
                Margin = new Padding(0, 0, 10, 10)
            };
            btn.Appearance.Font = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold);
            btn.Appearance.BackColor = Color.FromArgb(255, 247, 237);
            btn.Appearance.ForeColor = Color.FromArgb(154, 52, 18);
            btn.Appearance.BorderColor = Color.FromArgb(253, 186, 116);
            btn.Appearance.Options.UseFont = true;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Appearance.Options.UseBorderColor = true;
            btn.Click += (_, __) => onClick();
            return btn;
        }
    }
}
