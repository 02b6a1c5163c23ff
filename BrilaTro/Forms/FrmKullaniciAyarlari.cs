/*
 * Lists the operator records loaded from PosOperatorStore in a read-only grid, and lets the user
 * add, edit, delete and set permissions on them. Each accepted change writes the whole list back
 * through SaveData. The focused-row handler keeps _currentUser in step with the grid, and the
 * edit, delete and permission actions work on that record. The Load handler creates _users, so it
 * must run before any button handler can use the list.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraLayout;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    public class FrmKullaniciAyarlari : XtraForm
    {
        /// <summary>
        /// This is the grid's data source, so Add and Remove show in the grid without rebinding,
        /// and SaveData stores this same list as a whole.
        /// </summary>
        private System.ComponentModel.BindingList<PosOperatorRecord> _users;
        /// <summary>
        /// Only the focused-row handler sets this field, and it is null when no data row has focus.
        /// </summary>
        private PosOperatorRecord _currentUser;

        private IContainer components;
        private LayoutControl layoutControl1;
        private DevExpress.XtraGrid.GridControl gridUsers;
        private DevExpress.XtraGrid.Views.Grid.GridView viewUsers;
        private SimpleButton btnNew;
        private SimpleButton btnEdit;
        private SimpleButton btnDelete;
        private SimpleButton btnAuth;
        private SimpleButton btnClose;
        private LayoutControlGroup Root;
        private LayoutControlItem layoutControlItemGrid;
        private LayoutControlGroup layoutControlGroupButtons;
        private LayoutControlItem layoutControlItemNew;
        private LayoutControlItem layoutControlItemEdit;
        private LayoutControlItem layoutControlItemDelete;
        private LayoutControlItem layoutControlItemAuth;
        private LayoutControlItem layoutControlItemClose;

        public FrmKullaniciAyarlari()
        {
            InitializeComponent();
            this.Load += FrmKullaniciAyarlari_Load;

            viewUsers.FocusedRowChanged += ViewUsers_FocusedRowChanged;
            btnNew.Click += BtnNew_Click;
            btnEdit.Click += BtnEdit_Click;
            btnDelete.Click += BtnDelete_Click;
            btnAuth.Click += BtnAuth_Click;
            btnClose.Click += BtnClose_Click;
            FormWorkingAreaFit.Attach(this);
        }

        private void FrmKullaniciAyarlari_Load(object sender, EventArgs e)
        {
            _users = new System.ComponentModel.BindingList<PosOperatorRecord>(PosOperatorStore.Load());
            gridUsers.DataSource = _users;
            // PopulateColumns makes one column per record property, and the loop below then leaves
            // only the name and code columns visible.
            viewUsers.PopulateColumns();
            foreach (DevExpress.XtraGrid.Columns.GridColumn col in viewUsers.Columns)
            {
                if (col.FieldName == "DisplayName" || col.FieldName == "UserCode")
                    col.Visible = true;
                else
                    col.Visible = false;
            }
            // The null checks skip the caption when the record type has no such column.
            if (viewUsers.Columns["DisplayName"] != null)
                viewUsers.Columns["DisplayName"].Caption = "Ad Soyad";
            if (viewUsers.Columns["UserCode"] != null)
                viewUsers.Columns["UserCode"].Caption = "Kullanıcı Kodu";
        }

        private void ViewUsers_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            // Negative handles are not data rows, so the selection is cleared for them.
            if (e.FocusedRowHandle >= 0)
                _currentUser = viewUsers.GetRow(e.FocusedRowHandle) as PosOperatorRecord;
            else
                _currentUser = null;
        }

        private void BtnNew_Click(object sender, EventArgs e)
        {
            // Passing null opens the dialog for a new record, which is taken from OperatorRecord
            // and appended to the list.
            using (var frm = new FrmKullaniciEkleDuzenle(null))
            {
                if (frm.ShowDialog() == DialogResult.OK)
                {
                    _users.Add(frm.OperatorRecord);
                    SaveData();
                    // The last handle is RowCount minus 1, so with 3 rows focus moves to handle 2.
                    viewUsers.FocusedRowHandle = viewUsers.RowCount - 1;
                }
            }
        }

        private void BtnEdit_Click(object sender, EventArgs e)
        {
            if (_currentUser == null) return;
            // Nothing is copied back after OK, so the save and RefreshRow depend on the dialog
            // having changed this same record in place.
            using (var frm = new FrmKullaniciEkleDuzenle(_currentUser))
            {
                if (frm.ShowDialog() == DialogResult.OK)
                {
                    SaveData();
                    viewUsers.RefreshRow(viewUsers.FocusedRowHandle);
                }
            }
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            if (_currentUser != null)
            {
                if (DevExpress.XtraEditors.XtraMessageBox.Show("Seçili kullanıcıyı silmek istediğinize emin misiniz?", "Onay", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    _users.Remove(_currentUser);
                    SaveData();
                }
            }
        }

        private void BtnAuth_Click(object sender, EventArgs e)
        {
            if (_currentUser == null)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Lütfen yetkilendirme yapılacak kullanıcıyı seçin.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The permission dialog receives the focused record itself, and the list is saved only
            // when the dialog returns OK.
            using (var frm = new FrmKullaniciYetkilendirme(_currentUser))
            {
                if (frm.ShowDialog() == DialogResult.OK)
                {
                    SaveData();
                }
            }
        }

        private void SaveData()
        {
            // When the list is empty, a warning is shown and nothing is written, so storage keeps
            // its last non-empty list.
            if (_users.Count == 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Tüm kullanıcıları silmek tehlikelidir, en az 1 kullanıcı bırakmalısınız.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // ToList hands the store a new list holding the same record objects.
            PosOperatorStore.Save(_users.ToList());
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Escape closes the form even while the grid has focus, and returning true marks the key
        /// as handled.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                this.Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Root is a one-column table: row 0 is 100 percent high and holds the grid, and the
        /// autosized row 1 holds the button group. That group splits five 20 percent columns in one
        /// 60 pixel row, and each button has a minimum size of 100 by 50.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new LayoutControl();
            this.gridUsers = new DevExpress.XtraGrid.GridControl();
            this.viewUsers = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.btnNew = new SimpleButton();
            this.btnEdit = new SimpleButton();
            this.btnDelete = new SimpleButton();
            this.btnAuth = new SimpleButton();
            this.btnClose = new SimpleButton();
            this.Root = new LayoutControlGroup();
            this.layoutControlItemGrid = new LayoutControlItem();
            this.layoutControlGroupButtons = new LayoutControlGroup();
            this.layoutControlItemNew = new LayoutControlItem();
            this.layoutControlItemEdit = new LayoutControlItem();
            this.layoutControlItemDelete = new LayoutControlItem();
            this.layoutControlItemAuth = new LayoutControlItem();
            this.layoutControlItemClose = new LayoutControlItem();
            ((ISupportInitialize)this.layoutControl1).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((ISupportInitialize)this.gridUsers).BeginInit();
            ((ISupportInitialize)this.viewUsers).BeginInit();
            ((ISupportInitialize)this.Root).BeginInit();
            ((ISupportInitialize)this.layoutControlItemGrid).BeginInit();
            ((ISupportInitialize)this.layoutControlGroupButtons).BeginInit();
            ((ISupportInitialize)this.layoutControlItemNew).BeginInit();
            ((ISupportInitialize)this.layoutControlItemEdit).BeginInit();
            ((ISupportInitialize)this.layoutControlItemDelete).BeginInit();
            ((ISupportInitialize)this.layoutControlItemAuth).BeginInit();
            ((ISupportInitialize)this.layoutControlItemClose).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Dock = DockStyle.Fill;
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(800, 600);
            // 
            // gridUsers
            // 
            this.gridUsers.MainView = this.viewUsers;
            this.gridUsers.Name = "gridUsers";
            this.gridUsers.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewUsers });
            this.layoutControl1.Controls.Add(this.gridUsers);
            // 
            // viewUsers
            // 
            this.viewUsers.GridControl = this.gridUsers;
            this.viewUsers.Name = "viewUsers";
            this.viewUsers.OptionsBehavior.Editable = false;
            this.viewUsers.OptionsView.ShowGroupPanel = false;
            // 
            // btnNew
            // 
            this.btnNew.Name = "btnNew";
            this.btnNew.Text = "Yeni Kullanıcı";
            this.btnNew.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold);
            this.btnNew.Appearance.Options.UseFont = true;
            this.layoutControl1.Controls.Add(this.btnNew);
            // 
            // btnEdit
            // 
            this.btnEdit.Name = "btnEdit";
            this.btnEdit.Text = "Düzelt";
            this.btnEdit.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold);
            this.btnEdit.Appearance.Options.UseFont = true;
            this.layoutControl1.Controls.Add(this.btnEdit);
            // 
            // btnDelete
            // 
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Text = "Sil";
            this.btnDelete.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold);
            this.btnDelete.Appearance.Options.UseFont = true;
            this.layoutControl1.Controls.Add(this.btnDelete);
            // 
            // btnAuth
            // 
            this.btnAuth.Name = "btnAuth";
            this.btnAuth.Text = "Yetkiler";
            this.btnAuth.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold);
            this.btnAuth.Appearance.Options.UseFont = true;
            this.layoutControl1.Controls.Add(this.btnAuth);
            // 
            // btnClose
            // 
            this.btnClose.Name = "btnClose";
            this.btnClose.Text = "Kapat";
            this.btnClose.Appearance.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold);
            this.btnClose.Appearance.Options.UseFont = true;
            this.layoutControl1.Controls.Add(this.btnClose);
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.LayoutMode = DevExpress.XtraLayout.Utils.LayoutMode.Table;
            this.Root.OptionsTableLayoutGroup.ColumnDefinitions.Add(new ColumnDefinition { SizeType = SizeType.Percent, Width = 100D });
            this.Root.OptionsTableLayoutGroup.RowDefinitions.Add(new RowDefinition { SizeType = SizeType.Percent, Height = 100D });
            this.Root.OptionsTableLayoutGroup.RowDefinitions.Add(new RowDefinition { SizeType = SizeType.AutoSize });
            this.Root.Items.AddRange(new BaseLayoutItem[] { this.layoutControlItemGrid, this.layoutControlGroupButtons });
            // 
            // layoutControlItemGrid
            // 
            this.layoutControlItemGrid.Control = this.gridUsers;
            this.layoutControlItemGrid.TextVisible = false;
            // 
            // layoutControlGroupButtons
            // 
            this.layoutControlGroupButtons.GroupBordersVisible = false;
            this.layoutControlGroupButtons.OptionsTableLayoutItem.RowIndex = 1;
            this.layoutControlGroupButtons.LayoutMode = DevExpress.XtraLayout.Utils.LayoutMode.Table;
            this.layoutControlGroupButtons.OptionsTableLayoutGroup.ColumnDefinitions.Add(new ColumnDefinition { SizeType = SizeType.Percent, Width = 20D });
            this.layoutControlGroupButtons.OptionsTableLayoutGroup.ColumnDefinitions.Add(new ColumnDefinition { SizeType = SizeType.Percent, Width = 20D });
            this.layoutControlGroupButtons.OptionsTableLayoutGroup.ColumnDefinitions.Add(new ColumnDefinition { SizeType = SizeType.Percent, Width = 20D });
            this.layoutControlGroupButtons.OptionsTableLayoutGroup.ColumnDefinitions.Add(new ColumnDefinition { SizeType = SizeType.Percent, Width = 20D });
            this.layoutControlGroupButtons.OptionsTableLayoutGroup.ColumnDefinitions.Add(new ColumnDefinition { SizeType = SizeType.Percent, Width = 20D });
            this.layoutControlGroupButtons.OptionsTableLayoutGroup.RowDefinitions.Add(new RowDefinition { SizeType = SizeType.Absolute, Height = 60D });
            this.layoutControlGroupButtons.Items.AddRange(new BaseLayoutItem[] { this.layoutControlItemNew, this.layoutControlItemEdit, this.layoutControlItemDelete, this.layoutControlItemAuth, this.layoutControlItemClose });
            // 
            // layoutControlItemNew
            // 
            this.layoutControlItemNew.Control = this.btnNew;
            this.layoutControlItemNew.OptionsTableLayoutItem.ColumnIndex = 0;
            this.layoutControlItemNew.MinSize = new System.Drawing.Size(100, 50);
            this.layoutControlItemNew.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItemNew.TextVisible = false;
            // 
            // layoutControlItemEdit
            // 
            this.layoutControlItemEdit.Control = this.btnEdit;
            this.layoutControlItemEdit.OptionsTableLayoutItem.ColumnIndex = 1;
            this.layoutControlItemEdit.MinSize = new System.Drawing.Size(100, 50);
            this.layoutControlItemEdit.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItemEdit.TextVisible = false;
            // 
            // layoutControlItemDelete
            // 
            this.layoutControlItemDelete.Control = this.btnDelete;
            this.layoutControlItemDelete.OptionsTableLayoutItem.ColumnIndex = 2;
            this.layoutControlItemDelete.MinSize = new System.Drawing.Size(100, 50);
            this.layoutControlItemDelete.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItemDelete.TextVisible = false;
            // 
            // layoutControlItemAuth
            // 
            this.layoutControlItemAuth.Control = this.btnAuth;
            this.layoutControlItemAuth.OptionsTableLayoutItem.ColumnIndex = 3;
            this.layoutControlItemAuth.MinSize = new System.Drawing.Size(100, 50);
            this.layoutControlItemAuth.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItemAuth.TextVisible = false;
            // 
            // layoutControlItemClose
            // 
            this.layoutControlItemClose.Control = this.btnClose;
            this.layoutControlItemClose.OptionsTableLayoutItem.ColumnIndex = 4;
            this.layoutControlItemClose.MinSize = new System.Drawing.Size(100, 50);
            this.layoutControlItemClose.SizeConstraintsType = SizeConstraintsType.Custom;
            this.layoutControlItemClose.TextVisible = false;
            // 
            // FrmKullaniciAyarlari
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 600);
            this.Controls.Add(this.layoutControl1);
            this.Name = "FrmKullaniciAyarlari";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Kullanıcı Ayarları";
            ((ISupportInitialize)this.layoutControl1).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((ISupportInitialize)this.gridUsers).EndInit();
            ((ISupportInitialize)this.viewUsers).EndInit();
            ((ISupportInitialize)this.Root).EndInit();
            ((ISupportInitialize)this.layoutControlItemGrid).EndInit();
            ((ISupportInitialize)this.layoutControlGroupButtons).EndInit();
            ((ISupportInitialize)this.layoutControlItemNew).EndInit();
            ((ISupportInitialize)this.layoutControlItemEdit).EndInit();
            ((ISupportInitialize)this.layoutControlItemDelete).EndInit();
            ((ISupportInitialize)this.layoutControlItemAuth).EndInit();
            ((ISupportInitialize)this.layoutControlItemClose).EndInit();
            this.ResumeLayout(false);
        }
    }
}
