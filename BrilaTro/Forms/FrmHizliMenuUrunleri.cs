/*
 * Edits the ordered product list of one quick-menu group. The group combo is filled once when the
 * form opens, and choosing a group loads its product ids from FastSaleLocalService and resolves
 * each through ProductLocalService into _items. Adding through the picker, removing and moving
 * change only _items and set _dirty. Save writes the whole ordered id list and reloads. Closing
 * asks for confirmation while _dirty is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Hızlı Menü Ürünleri: the products of one quick-menu group, in button order. Products are
    /// added with the product picker, removed and moved here, and stored with "Kaydet".
    /// </summary>
    public sealed class FrmHizliMenuUrunleri : XtraForm
    {
        /// <summary>
        /// Wraps a group for the combo; ToString is the shown text, with inactive groups marked "
        /// (pasif)".
        /// </summary>
        private sealed class GroupItem
        {
            public FastSaleGroup Group;
            public override string ToString() => Group.Name + (Group.IsActive ? string.Empty : " (pasif)");
        }

        private readonly FastSaleLocalService _service = new FastSaleLocalService();
        private readonly ProductLocalService _productService = new ProductLocalService();
        private readonly ComboBoxEdit _cmbGroup;
        private readonly GridControl _grid;
        private readonly GridView _view;
        /// <summary>
        /// Working list in display order. The grid gets a copy of it, so grid indexes match _items
        /// only because Bind rebinds after every change.
        /// </summary>
        private List<LocalProduct> _items = new List<LocalProduct>();
        /// <summary>
        /// Set by every edit and cleared by LoadItems and Save; FormClosing reads it.
        /// </summary>
        private bool _dirty;

        public FrmHizliMenuUrunleri()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = "Hızlı Menü Ürünleri";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(860, 580);
            BackColor = Color.FromArgb(245, 246, 248);
            KeyPreview = true;
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(10, 10, 10, 4), WrapContents = false };
            _cmbGroup = new ComboBoxEdit { Width = 300 };
            _cmbGroup.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
            // All groups are listed, inactive ones included, and only at construction; groups
            // added later appear only when the form is opened again.
            foreach (var g in _service.GetAllGroupsOrdered())
                _cmbGroup.Properties.Items.Add(new GroupItem { Group = g });
            // Changing the group reloads from the store and clears _dirty without asking, so
            // unsaved edits for the previous group are discarded.
            _cmbGroup.EditValueChanged += (_, __) => LoadItems();
            top.Controls.AddRange(new Control[]
            {
                new Label { Text = "Hızlı menü grubu:", AutoSize = true, Margin = new Padding(0, 8, 6, 0) },
                _cmbGroup,
                MakeButton("Ürün Ekle", AddProducts)
            });

            _grid = new GridControl { Dock = DockStyle.Fill };
            _view = new GridView(_grid);
            _grid.MainView = _view;
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ColumnAutoWidth = true;
            _view.Columns.AddVisible("Barcode", "Barkod");
            _view.Columns.AddVisible("Name", "Ürün adı");
            _view.Columns.AddVisible("Price", "Fiyat");

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10, 8, 10, 8), WrapContents = false };
            bottom.Controls.AddRange(new Control[]
            {
                MakeButton("Yukarı", () => MoveFocused(-1)),
                MakeButton("Aşağı", () => MoveFocused(1)),
                MakeButton("Çıkar", RemoveFocused),
                MakeButton("Kaydet", Save),
                MakeButton("Kapat", Close)
            });

            Controls.Add(_grid);
            Controls.Add(bottom);
            Controls.Add(top);
            FormClosing += (_, e) =>
            {
                // Only a No answer cancels closing. Escape and Kapat both go through Close, so
                // they are asked too.
                if (_dirty && XtraMessageBox.Show(this, "Kaydedilmemiş değişiklikler var. Çıkılsın mı?", Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    e.Cancel = true;
            };
            // Selecting the first group changes EditValue, which triggers LoadItems; with no
            // groups the grid stays empty.
            if (_cmbGroup.Properties.Items.Count > 0)
                _cmbGroup.SelectedIndex = 0;
        }

        private static SimpleButton MakeButton(string text, Action onClick)
        {
            var b = new SimpleButton { Text = text, Size = new Size(120, 36) };
            b.Click += (_, __) => onClick();
            return b;
        }

        /// <summary>
        /// Null when no group is selected, which makes AddProducts warn and Save do nothing.
        /// </summary>
        private FastSaleGroup SelectedGroup => (_cmbGroup.SelectedItem as GroupItem)?.Group;

        private void LoadItems()
        {
            var g = SelectedGroup;
            _items = g == null
                ? new List<LocalProduct>()
                : _service.GetActiveProductIdsForGroup(g.Id).Select(id => _productService.GetById(id)).Where(p => p != null).ToList();
            _dirty = false;
            Bind(0);
        }

        private void Bind(int focus)
        {
            // The grid gets its own copy. A focus index out of range, such as -1 on an empty list,
            // leaves focus alone.
            _grid.DataSource = _items.ToList();
            _grid.RefreshDataSource();
            if (focus >= 0 && focus < _items.Count)
                _view.FocusedRowHandle = _view.GetRowHandle(focus);
        }

        private void AddProducts()
        {
            var g = SelectedGroup;
            if (g == null)
            {
                XtraMessageBox.Show(this, "Önce bir hızlı menü grubu ekleyin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Ids already listed are passed to the picker as its starting selection and used below
            // to tell new picks from existing ones.
            var current = new HashSet<long>(_items.Select(p => p.Id));
            using (var pick = new FastSaleProductPickForm(LookAndFeel, current, _service.GetActiveGroupsOrdered(), g.Id))
            {
                if (pick.ShowDialog(this) != DialogResult.OK)
                    return;
                // The multi-select list is preferred and de-duplicated, then the single id. If
                // both are empty the result is empty, which empties the list below.
                var picked = pick.SelectedLocalProductIds != null && pick.SelectedLocalProductIds.Count > 0
                    ? pick.SelectedLocalProductIds.Distinct().ToList()
                    : pick.SelectedLocalProductId.HasValue ? new List<long> { pick.SelectedLocalProductId.Value } : new List<long>();
                // The picker returns the whole selection: unticked products leave, new ones go last.
                var keep = new HashSet<long>(picked);
                // Kept products stay in their old order. For example, items A, B, C with picks C,
                // D, A give A, C, and then D is appended, giving A, C, D.
                _items = _items.Where(p => keep.Contains(p.Id)).ToList();
                foreach (long id in picked.Where(id => !current.Contains(id)))
                {
                    var p = _productService.GetById(id);
                    if (p != null)
                        _items.Add(p);
                }
            }
            _dirty = true;
            // Focus goes to the last row, where new products land. A cancelled picker has already
            // returned, so _dirty stays unchanged.
            Bind(_items.Count - 1);
        }

        private void RemoveFocused()
        {
            // Maps the focused grid row to its _items index; a negative index means no row is
            // focused.
            int i = _view.GetDataSourceRowIndex(_view.FocusedRowHandle);
            if (i < 0 || i >= _items.Count)
                return;
            _items.RemoveAt(i);
            _dirty = true;
            // Focus stays on the same index, or on the new last row when the last row was removed;
            // an emptied list gives -1, which Bind ignores.
            Bind(Math.Min(i, _items.Count - 1));
        }

        /// <summary>
        /// Moves the focused product one place up or down with delta −1 or 1. Focus follows it, and
        /// the first or last row cannot move past the edge.
        /// </summary>
        private void MoveFocused(int delta)
        {
            int i = _view.GetDataSourceRowIndex(_view.FocusedRowHandle);
            int j = i + delta;
            if (i < 0 || j < 0 || j >= _items.Count)
                return;
            var p = _items[i];
            _items.RemoveAt(i);
            _items.Insert(j, p);
            _dirty = true;
            Bind(j);
        }

        private void Save()
        {
            var g = SelectedGroup;
            if (g == null)
                return;
            // List position is button order, so the full id sequence is written in one call.
            _service.SaveItemsForGroup(g.Id, _items.Select(p => p.Id).ToList());
            _dirty = false;
            XtraMessageBox.Show(this, "Hızlı menü ürünleri kaydedildi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloads from the store so the grid shows the saved state; products that no longer
            // resolve disappear.
            LoadItems();
        }
    }
}
