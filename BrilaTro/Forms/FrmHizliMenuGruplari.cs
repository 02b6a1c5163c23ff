/*
 * Edits the quick-menu groups through FastSaleLocalService. Add, rename, toggle, delete and move
 * each call the service and then Reload, which re-reads the ordered list and refocuses a given id,
 * so _groups and the grid always show the stored state after a change. The name box follows the
 * focused row through FocusedRowChanged, and rename and add read it back through ReadName.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Hızlı Menü Grupları: add, rename, remove, activate and order the quick-menu groups. Every
    /// change is written at once; the order is saved as 0, 1, 2… in list order.
    /// </summary>
    public sealed class FrmHizliMenuGruplari : XtraForm
    {
        private readonly FastSaleLocalService _service = new FastSaleLocalService();
        private readonly GridControl _grid;
        private readonly GridView _view;
        private readonly TextEdit _txtName;
        /// <summary>
        /// Replaced by every Reload and bound directly as the grid's data source; AddGroup and
        /// MoveFocused index into it, so it must be the list the grid shows.
        /// </summary>
        private List<FastSaleGroup> _groups = new List<FastSaleGroup>();

        public FrmHizliMenuGruplari()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = "Hızlı Menü Grupları";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(720, 520);
            BackColor = Color.FromArgb(245, 246, 248);
            KeyPreview = true;
            // KeyPreview lets the form see Escape before the focused editor does, so Escape closes
            // the form from any control.
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(10, 10, 10, 4), WrapContents = false };
            _txtName = new TextEdit { Width = 260 };
            _txtName.Properties.NullValuePrompt = "Grup adı";
            _txtName.Properties.NullValuePromptShowForEmptyValue = true;
            top.Controls.AddRange(new Control[]
            {
                _txtName,
                MakeButton("Grup Ekle", AddGroup),
                MakeButton("Adı Güncelle", RenameGroup)
            });

            _grid = new GridControl { Dock = DockStyle.Fill };
            _view = new GridView(_grid);
            _grid.MainView = _view;
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ColumnAutoWidth = true;
            _view.Columns.AddVisible("DisplayOrder", "Sıra").Width = 60;
            _view.Columns.AddVisible("Name", "Grup adı");
            _view.Columns.AddVisible("IsActive", "Aktif").Width = 60;
            // Focusing a row copies its name into the box, so Adı Güncelle starts from the current
            // name; with no focused row the box is cleared.
            _view.FocusedRowChanged += (_, __) => _txtName.Text = (_view.GetFocusedRow() as FastSaleGroup)?.Name ?? string.Empty;

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10, 8, 10, 8), WrapContents = false };
            bottom.Controls.AddRange(new Control[]
            {
                MakeButton("Yukarı", () => MoveFocused(-1)),
                MakeButton("Aşağı", () => MoveFocused(1)),
                MakeButton("Aktif / Pasif", ToggleActive),
                MakeButton("Sil", DeleteGroup),
                MakeButton("Kapat", Close)
            });

            // WinForms docks the last-added control first, so top and bottom take their edges and
            // the Fill grid, added first, gets what remains.
            Controls.Add(_grid);
            Controls.Add(bottom);
            Controls.Add(top);
            // No id is passed, so the grid keeps its default focus on the first row, if any.
            Reload(null);
        }

        private static SimpleButton MakeButton(string text, Action onClick)
        {
            var b = new SimpleButton { Text = text, Size = new Size(120, 36) };
            b.Click += (_, __) => onClick();
            return b;
        }

        /// <summary>
        /// Rebinds the freshly read list. Focus moves only when focusId is found; null or an id no
        /// longer stored leaves focus where the grid puts it.
        /// </summary>
        private void Reload(long? focusId)
        {
            _groups = _service.GetAllGroupsOrdered();
            _grid.DataSource = _groups;
            _grid.RefreshDataSource();
            // FindIndex gives the list position, and GetRowHandle turns it into the view's row
            // handle for focusing.
            int idx = focusId.HasValue ? _groups.FindIndex(g => g.Id == focusId.Value) : -1;
            if (idx >= 0)
                _view.FocusedRowHandle = _view.GetRowHandle(idx);
        }

        private FastSaleGroup FocusedGroup() => _view.GetFocusedRow() as FastSaleGroup;

        /// <summary>
        /// Returns the trimmed name, or null after a warning when it is blank; callers stop on
        /// null.
        /// </summary>
        private string ReadName()
        {
            string name = (_txtName.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                XtraMessageBox.Show(this, "Grup adı boş olamaz.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtName.Focus();
                return null;
            }
            return name;
        }

        private void AddGroup()
        {
            string name = ReadName();
            if (name == null)
                return;
            // The new group goes after the highest DisplayOrder, not after Count. For example,
            // orders 0, 1, 5 give 6; an empty list gives 0.
            int order = _groups.Count == 0 ? 0 : _groups.Max(g => g.DisplayOrder) + 1;
            long id = _service.InsertGroup(name, order);
            Reload(id);
        }

        private void RenameGroup()
        {
            var g = FocusedGroup();
            // With no focused group ReadName is never called, so nothing is shown and nothing is
            // saved.
            string name = g == null ? null : ReadName();
            if (name == null)
                return;
            // Only the name changes; order and active flag are written back as they are.
            _service.UpdateGroup(g.Id, name, g.DisplayOrder, g.IsActive);
            Reload(g.Id);
        }

        private void ToggleActive()
        {
            var g = FocusedGroup();
            if (g == null)
                return;
            _service.UpdateGroup(g.Id, g.Name, g.DisplayOrder, !g.IsActive);
            Reload(g.Id);
        }

        private void DeleteGroup()
        {
            var g = FocusedGroup();
            if (g == null)
                return;
            // Deletion happens only on Yes. Reload(null) follows because the deleted id can no
            // longer be focused.
            if (XtraMessageBox.Show(this, "'" + g.Name + "' grubu ve içindeki hızlı menü ürünleri silinsin mi?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            _service.DeleteGroup(g.Id);
            Reload(null);
        }

        /// <summary>Swaps the focused group with its neighbour and renumbers every group.</summary>
        private void MoveFocused(int delta)
        {
            // Maps the focused handle to its index in _groups; with no focused row it is negative
            // and the method returns.
            int i = _view.GetDataSourceRowIndex(_view.FocusedRowHandle);
            int j = i + delta;
            if (i < 0 || j < 0 || j >= _groups.Count)
                return;
            // The copy is reordered and every group is rewritten with its new position k, so gaps
            // are closed. For example, orders 0, 1, 5 for a, b, c, with c moved up, are written as
            // a=0, c=1, b=2.
            var list = _groups.ToList();
            var moved = list[i];
            list.RemoveAt(i);
            list.Insert(j, moved);
            for (int k = 0; k < list.Count; k++)
                _service.UpdateGroup(list[k].Id, list[k].Name, k, list[k].IsActive);
            Reload(moved.Id);
        }
    }
}
