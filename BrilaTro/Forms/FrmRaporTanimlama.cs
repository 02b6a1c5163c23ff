/*
 * Shows the stored report definitions in an editable grid where the user can add, delete and save
 * rows, and opens the designer on the focused row's .frx file. Edits stay in the in-memory list
 * `_rows` until Save writes every row back. Rows with an Id of 0 or less are inserted and take the
 * id Insert returns; all other rows are updated. Reload rebuilds the list and the grid from the
 * service on Load and after each save. Design first writes the focused row to the service so the
 * designer gets the stored file name.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>Rapor tanım kayıtları + FastReport tasarım açışı.</summary>
    public sealed class FrmRaporTanimlama : XtraForm
    {
        /// <summary>
        /// Not readonly because Reload swaps in a new list each time. It stays null until the Load
        /// event runs, which is why OnAdd and OnSave test it.
        /// </summary>
        private System.ComponentModel.BindingList<LocalReportDefinition> _rows;
        private readonly GridControl _grid;
        private readonly GridView _view;
        private readonly SimpleButton _btnAdd;
        private readonly SimpleButton _btnDel;
        private readonly SimpleButton _btnSave;
        private readonly SimpleButton _btnDesign;
        private readonly SimpleButton _btnClose;
        /// <summary>
        /// One service instance serves the form's whole lifetime for reads and writes. OpenDesign
        /// is called on the type instead.
        /// </summary>
        private readonly ReportDefinitionLocalService _svc = new ReportDefinitionLocalService();

        public FrmRaporTanimlama()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Rapor Tanımlama";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(560, 360);
            ClientSize = new Size(900, 600);
            // KeyPreview sends key presses to the form's KeyDown before the focused control gets
            // them, so Escape closes the window from the grid or from a button.
            KeyPreview = true;
            BackColor = Color.FromArgb(248, 249, 252);

            var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.White, Padding = new Padding(16, 12, 16, 8) };
            var title = new Label
            {
                Text = "Rapor Tanımlama",
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                ForeColor = Color.FromArgb(32, 36, 44),
                AutoSize = true,
                Location = new Point(16, 16)
            };
            var sub = new Label
            {
                Text = "Barkod etiket şablonlarını ekleyin; Tasarım ile FastReport düzenleyin.",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(100, 103, 112),
                AutoSize = true,
                Location = new Point(18, 46)
            };
            _btnClose = MakeBtn("Kapat", 110);
            // 900 − 140 = 760, so the 110 px button leaves a 30 px right margin. The Resize
            // handler below keeps that offset, not an anchor: under Mono Resize comes before the
            // header's docking, and an anchor would then push the button off the right edge.
            _btnClose.Location = new Point(ClientSize.Width - 140, 14);
            _btnClose.Click += (_, __) => Close();
            header.Controls.Add(title);
            header.Controls.Add(sub);
            header.Controls.Add(_btnClose);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White, Padding = new Padding(16, 10, 16, 10) };
            _btnAdd = MakeBtn("Ekle", 100);
            _btnDel = MakeBtn("Sil", 90);
            _btnSave = MakeBtn("Kaydet", 110);
            _btnDesign = MakeBtn("Tasarım", 120);
            _btnAdd.Location = new Point(16, 10);
            _btnDel.Location = new Point(126, 10);
            _btnSave.Location = new Point(226, 10);
            _btnDesign.Location = new Point(346, 10);
            _btnAdd.Click += (_, __) => OnAdd();
            _btnDel.Click += (_, __) => OnDelete();
            _btnSave.Click += (_, __) => OnSave();
            _btnDesign.Click += (_, __) => OnDesign();
            footer.Controls.Add(_btnAdd);
            footer.Controls.Add(_btnDel);
            footer.Controls.Add(_btnSave);
            footer.Controls.Add(_btnDesign);

            _grid = new GridControl { Dock = DockStyle.Fill };
            _view = new GridView(_grid);
            _grid.MainView = _view;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsBehavior.Editable = true;
            _view.RowHeight = 36;
            _view.Appearance.HeaderPanel.Font = new Font("Segoe UI Semibold", 10f);
            _view.Appearance.Row.Font = new Font("Segoe UI", 10.5f);
            // The Fill grid is added before the footer and header, so WinForms docks the two
            // panels first and the grid takes only the space left between them.
            Controls.Add(_grid);
            Controls.Add(footer);
            Controls.Add(header);

            Resize += (_, __) =>
            {
                // This keeps the 140 px offset on every resize. For example, at a width of 1000
                // the button moves to x 860.
                if (_btnClose != null) _btnClose.Location = new Point(ClientSize.Width - 140, 14);
            };
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };
            Load += (_, __) => Reload();

            FormWorkingAreaFit.Attach(this);
        }

        /// <summary>
        /// Without UseFont the DevExpress appearance ignores the Font that was set, and the button
        /// keeps the skin's default font.
        /// </summary>
        private static SimpleButton MakeBtn(string text, int width)
        {
            var b = new SimpleButton { Text = text, Width = width, Height = 42, Cursor = Cursors.Hand };
            b.Appearance.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            b.Appearance.Options.UseFont = true;
            return b;
        }

        private void Reload()
        {
            // Unsaved edits and unsaved new rows are dropped here, because the list is built fresh
            // from the service.
            _rows = new System.ComponentModel.BindingList<LocalReportDefinition>(_svc.GetAllForEdit());
            _grid.DataSource = _rows;
            // PopulateColumns rebuilds one column per property of the bound type on every reload,
            // so captions and widths must be set again each time. The null checks skip any
            // property the type lacks.
            _view.PopulateColumns();
            if (_view.Columns["Id"] != null) _view.Columns["Id"].Visible = false;
            if (_view.Columns["DisplayName"] != null) { _view.Columns["DisplayName"].Caption = "Tasarım adı"; _view.Columns["DisplayName"].Width = 260; }
            if (_view.Columns["FileName"] != null) { _view.Columns["FileName"].Caption = "Dosya (.frx)"; _view.Columns["FileName"].Width = 220; }
            if (_view.Columns["IsActive"] != null) { _view.Columns["IsActive"].Caption = "Aktif"; _view.Columns["IsActive"].Width = 70; }
        }

        private void OnAdd()
        {
            if (_rows == null) _rows = new System.ComponentModel.BindingList<LocalReportDefinition>();
            // An Id of 0 marks the row as not stored yet, and both OnSave and OnDesign insert it
            // when they run.
            _rows.Add(new LocalReportDefinition { Id = 0, DisplayName = "Yeni tasarım", FileName = "", IsActive = true });
            _grid.RefreshDataSource();
            // The last row handle is the new row as long as no sort or filter reorders the grid.
            _view.FocusedRowHandle = _view.RowCount - 1;
        }

        private void OnDelete()
        {
            var row = _view.GetRow(_view.FocusedRowHandle) as LocalReportDefinition;
            if (row == null) return;
            if (XtraMessageBox.Show(this, "Tanım silinsin mi?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // A stored row is soft-deleted at once, without waiting for Save. A row with Id 0 is
            // only taken out of the list.
            if (row.Id > 0) _svc.SoftDelete(row.Id);
            _rows.Remove(row);
            _grid.RefreshDataSource();
        }

        private void OnSave()
        {
            // Closing the editor and updating the row push a value still being typed into the
            // bound object. Without this, Save would miss the last edit.
            _view.CloseEditor();
            _view.UpdateCurrentRow();
            if (_rows == null) return;
            // The loop runs over a snapshot of the list, and each Insert writes its new id back
            // into the row, so a later save updates that row instead of inserting it again.
            foreach (var row in _rows.ToList())
            {
                // A blank name is replaced with the default before it is written, so no record is
                // stored without a name.
                if (string.IsNullOrWhiteSpace(row.DisplayName)) row.DisplayName = "Yeni tasarım";
                if (row.Id <= 0)
                    row.Id = _svc.Insert(row.DisplayName, row.FileName, row.IsActive);
                else
                    _svc.Update(row.Id, row.DisplayName, row.FileName, row.IsActive);
            }
            // Reload reads the records back, so the grid shows the values as stored, not the ones
            // that were typed.
            Reload();
            XtraMessageBox.Show(this, "Kaydedildi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OnDesign()
        {
            _view.CloseEditor();
            _view.UpdateCurrentRow();
            var row = _view.GetRow(_view.FocusedRowHandle) as LocalReportDefinition;
            if (row == null)
            {
                XtraMessageBox.Show(this, "Tasarım için bir satır seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // An unsaved row is inserted first, so it has an id and a stored record before the
            // designer opens.
            if (row.Id <= 0)
            {
                row.Id = _svc.Insert(row.DisplayName, row.FileName, row.IsActive);
                var id = row.Id;
                var stored = _svc.GetAllForEdit().FirstOrDefault(x => x.Id == id);
                // The stored record is read by the id Insert returned, and its FileName is copied
                // into the grid row so other rows in the list stay as they are. If no record has
                // that id, the designer is not opened.
                if (stored == null) return;
                row.FileName = stored.FileName;
                _grid.RefreshDataSource();
            }
            else
            {
                // The grid edits are written first, and then the local variable points at the
                // reread record so its FileName is used. The grid's row object is left unchanged,
                // and if no record is found the grid row is used.
                _svc.Update(row.Id, row.DisplayName, row.FileName, row.IsActive);
                var fresh = _svc.GetAllForEdit().FirstOrDefault(x => x.Id == row.Id);
                if (fresh != null) row = fresh;
            }
            // Any exception from opening the designer is shown as a warning with its message, so
            // it does not escape the click handler.
            try
            {
                ReportDefinitionLocalService.OpenDesign(row.FileName, this, null);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "Tasarım açılamadı.\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
