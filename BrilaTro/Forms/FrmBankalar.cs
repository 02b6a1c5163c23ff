/*
 * Shows the local POS bank accounts in a read-only grid and lets the user link each account to a
 * bank app installed on the current cash-register device. On load, both grids are filled from
 * PosPosAccountSyncService.GetAllAccounts, and the mapping grid merges in the saved mappings for
 * the current device key, matched by the account's cloud ID. The mapping grid stays read-only and
 * shows saved bank names until QueryHuginBanks succeeds. That sets _queried, fills the lookup
 * editor, auto-matches unmapped rows and swaps in an editable ID lookup column. SaveMappings then
 * hands every row that has a positive ID to the store in one call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    public sealed class FrmBankalar : XtraForm
    {
        private readonly GridControl _accountsGrid;
        private readonly GridView _accountsView;
        private readonly GridControl _mapGrid;
        private readonly GridView _mapView;
        private readonly LabelControl _lblDevice;
        private readonly SimpleButton _btnQuery;
        private readonly SimpleButton _btnSave;
        private readonly DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit _huginLookup;

        /// <summary>
        /// Rows behind the mapping grid. LoadMappings builds a new list each time,
        /// AutoMatchUnmapped and cell edits change rows in place, and SaveMappings reads them.
        /// </summary>
        private BindingList<MappingRow> _mapRows = new BindingList<MappingRow>();
        /// <summary>
        /// Result of the last successful device query. It is never null: it starts empty and a null
        /// result is replaced with an empty list. It feeds the lookup items and FindAppName.
        /// </summary>
        private List<HuginPcLinkAcquirer.InstalledApp> _queriedApps = new List<HuginPcLinkAcquirer.InstalledApp>();
        /// <summary>
        /// Chooses between the read-only name column and the editable ID lookup in ApplyMapColumns.
        /// It is set only after a successful query and never reset, so later reloads keep the
        /// editable mode.
        /// </summary>
        private bool _queried;

        public FrmBankalar()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Bankalar";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(560, 360);
            ClientSize = new Size(980, 640);
            // Lets the form's KeyDown handler see Escape before the focused grid or editor does.
            KeyPreview = true;
            BackColor = Color.FromArgb(248, 249, 252);

            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 72,
                BackColor = Color.White,
                Padding = new Padding(16, 12, 16, 8)
            };
            var title = new Label
            {
                Text = "Bankalar",
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                ForeColor = Color.FromArgb(32, 36, 44),
                AutoSize = true,
                Location = new Point(16, 12)
            };
            var hint = new Label
            {
                Text = "Banka hesaplarını ve yazarkasa POS eşleştirmelerini yönetin.",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(100, 103, 112),
                AutoSize = true,
                Location = new Point(18, 46)
            };
            var btnClose = MakeBtn("Kapat", 110);
            // Placed by the Resize handler below, not anchored: under Mono Resize comes before the
            // header's docking, and an anchor would then push the button off the right edge.
            btnClose.Location = new Point(ClientSize.Width - 140, 14);
            btnClose.Click += (_, __) => Close();
            header.Controls.Add(title);
            header.Controls.Add(hint);
            header.Controls.Add(btnClose);

            var tabs = new DevExpress.XtraTab.XtraTabControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder
            };
            tabs.AppearancePage.Header.Font = new Font("Segoe UI Semibold", 10.5f);
            tabs.AppearancePage.Header.Options.UseFont = true;

            var accPage = new DevExpress.XtraTab.XtraTabPage { Text = "Banka Hesapları" };
            _accountsGrid = new GridControl { Dock = DockStyle.Fill };
            _accountsView = new GridView(_accountsGrid);
            _accountsGrid.MainView = _accountsView;
            ConfigureReadOnlyGrid(_accountsView);
            accPage.Controls.Add(_accountsGrid);

            var mapPage = new DevExpress.XtraTab.XtraTabPage { Text = "Hugin Banka Eşleştirme" };
            var mapHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 58,
                BackColor = Color.White,
                Padding = new Padding(12, 8, 12, 8)
            };
            _lblDevice = new LabelControl
            {
                AutoSizeMode = LabelAutoSizeMode.None,
                Location = new Point(12, 16),
                Size = new Size(430, 28),
                Text = HuginBankMappingStore.CurrentDeviceDisplay()
            };
            _lblDevice.Appearance.Font = new Font("Segoe UI", 10f);
            _lblDevice.Appearance.ForeColor = Color.FromArgb(56, 60, 70);
            _lblDevice.Appearance.Options.UseFont = true;
            _lblDevice.Appearance.Options.UseForeColor = true;
            _btnQuery = MakeBtn("Bankaları Sorgula", 170);
            _btnSave = MakeBtn("Eşleştirmeleri Kaydet", 190);
            // Anchoring gives a first placement, but LayoutMapButtons sets the final positions on
            // Load and on every Resize.
            _btnQuery.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnSave.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnQuery.Click += (_, __) => QueryHuginBanks();
            _btnSave.Click += (_, __) => SaveMappings();
            mapHeader.Controls.Add(_lblDevice);
            mapHeader.Controls.Add(_btnQuery);
            mapHeader.Controls.Add(_btnSave);

            _mapGrid = new GridControl { Dock = DockStyle.Fill };
            _mapView = new GridView(_mapGrid);
            _mapGrid.MainView = _mapView;
            ConfigureReadOnlyGrid(_mapView);
            // ConfigureReadOnlyGrid has just turned editing off. The real editable and read-only
            // state of this view is set again by ApplyMapColumns, depending on _queried.
            _mapView.OptionsBehavior.Editable = true;

            // Shows an installed app's Name but stores its Id in the row's HuginBankId. BindLookup
            // sets its data source, and it is attached to the column only in queried mode.
            _huginLookup = new DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit
            {
                DisplayMember = "Name",
                ValueMember = "Id",
                NullText = "(Eşleştirme yok)",
                ShowHeader = false,
                ShowFooter = false
            };
            _huginLookup.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Name", "Hugin Bankası"));
            // Lets the user clear a choice. The CellValueChanged handler treats any value of zero
            // or less as no mapping.
            _huginLookup.AllowNullInput = DefaultBoolean.True;
            _mapGrid.RepositoryItems.Add(_huginLookup);
            _mapView.CellValueChanged += MapView_CellValueChanged;

            // The Fill grid is added before the Top panel. Docking handles the later-added control
            // first, so the panel takes its strip and the grid fills the rest. The same order is
            // used for tabs and header below.
            mapPage.Controls.Add(_mapGrid);
            mapPage.Controls.Add(mapHeader);

            tabs.TabPages.Add(accPage);
            tabs.TabPages.Add(mapPage);

            Controls.Add(tabs);
            Controls.Add(header);

            // Keeps the close button 140 px from the right edge and re-runs the map-button layout
            // so it follows the new width.
            Resize += (_, __) =>
            {
                btnClose.Location = new Point(ClientSize.Width - 140, 14);
                LayoutMapButtons();
            };
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };
            // Both grids are filled here rather than in the constructor. Layout runs last so it
            // uses the final client size.
            Load += (_, __) =>
            {
                LoadAccounts();
                LoadMappings();
                LayoutMapButtons();
            };

            FormWorkingAreaFit.Attach(this);
        }

        /// <summary>
        /// Right-aligns Save 28 px from the client edge, puts Query 12 px to its left, and shrinks
        /// the device label to end 24 px before Query. The Math.Max floors stop overlap on narrow
        /// forms. At width 980: Save left 952-190=762, Query left 762-12-170=580, label width 556.
        /// At width 560: Save left max(460,342)=460, Query left max(280,278)=280, label 256.
        /// </summary>
        private void LayoutMapButtons()
        {
            if (_btnSave == null || _btnQuery == null || _lblDevice == null) return;

            int rightEdge = ClientSize.Width - 28;
            _btnSave.Location = new Point(Math.Max(460, rightEdge - _btnSave.Width), 8);
            _btnQuery.Location = new Point(Math.Max(280, _btnSave.Left - 12 - _btnQuery.Width), 8);
            _lblDevice.Width = Math.Max(160, _btnQuery.Left - 24);
        }

        /// <summary>
        /// Shared styling for both grids. The mapping view later has its editing switched back on
        /// by ApplyMapColumns.
        /// </summary>
        private static void ConfigureReadOnlyGrid(GridView view)
        {
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowIndicator = false;
            view.OptionsBehavior.Editable = false;
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            view.RowHeight = 34;
            view.Appearance.HeaderPanel.Font = new Font("Segoe UI Semibold", 10f);
            view.Appearance.Row.Font = new Font("Segoe UI", 10.5f);
        }

        private static SimpleButton MakeBtn(string text, int width)
        {
            var btn = new SimpleButton
            {
                Text = text,
                Width = width,
                Height = 42,
                Cursor = Cursors.Hand
            };
            btn.Appearance.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            btn.Appearance.Options.UseFont = true;
            return btn;
        }

        /// <summary>
        /// Binds the account list directly and generates columns from its properties. The caption
        /// and hide helpers skip fields that do not exist, so a renamed property just shows as a
        /// default column.
        /// </summary>
        private void LoadAccounts()
        {
            var accounts = PosPosAccountSyncService.GetAllAccounts();
            _accountsGrid.DataSource = accounts;
            _accountsView.PopulateColumns();
            SetCaption(_accountsView, "BankName", "Banka adı", 180);
            SetCaption(_accountsView, "AccountName", "Hesap adı", 220);
            SetCaption(_accountsView, "CloudId", "Hesap ID", 260);
            SetCaption(_accountsView, "IsActive", "Aktif", 80);
            HideColumn(_accountsView, "Id");
            HideColumn(_accountsView, "CommissionRate");
            HideColumn(_accountsView, "BlockDay");
            HideColumn(_accountsView, "UpdatedAt");
        }

        /// <summary>
        /// Builds one row per account that has a non-blank trimmed cloud ID. A saved mapping is
        /// attached only when its HuginBankId is positive; otherwise the row starts unmapped.
        /// </summary>
        private void LoadMappings()
        {
            _lblDevice.Text = HuginBankMappingStore.CurrentDeviceDisplay();

            var accounts = PosPosAccountSyncService.GetAllAccounts();
            // Keys are trimmed and compared case-insensitively, so " abc" and "ABC" land in the
            // same slot. When keys repeat, the later list entry overwrites the earlier one.
            var maps = new Dictionary<string, HuginBankMapping>(StringComparer.OrdinalIgnoreCase);
            var list = HuginBankMappingStore.GetForDevice(HuginBankMappingStore.CurrentDeviceKey());
            for (int i = 0; i < list.Count; i++)
            {
                var m = list[i];
                if (m == null || string.IsNullOrWhiteSpace(m.PosAccountCloudId)) continue;
                maps[m.PosAccountCloudId.Trim()] = m;
            }

            _mapRows = new BindingList<MappingRow>();
            for (int i = 0; i < accounts.Count; i++)
            {
                var acc = accounts[i];
                if (acc == null) continue;
                // Accounts without a cloud ID get no mapping row because mappings are keyed by
                // that ID. They still appear on the accounts tab.
                string id = (acc.CloudId ?? "").Trim();
                if (id.Length == 0) continue;

                var row = new MappingRow
                {
                    PosAccountCloudId = id,
                    BankName = acc.BankName ?? "",
                    AccountName = acc.AccountName ?? "",
                    TortadorAccountDisplay = FormatAccount(acc)
                };

                HuginBankMapping existing;
                if (maps.TryGetValue(id, out existing) && existing != null && existing.HuginBankId > 0)
                {
                    row.HuginBankId = existing.HuginBankId;
                    row.HuginBankName = existing.HuginBankName ?? "";
                    // The manual flag is restored so AutoMatchUnmapped leaves user choices alone.
                    // Rows with an ID are skipped there anyway.
                    row.IsManual = existing.IsManual;
                }

                // Must follow the HuginBankId assignment so that Status and HuginBankIdText agree
                // with it.
                row.RefreshStatus();
                _mapRows.Add(row);
            }

            // PopulateColumns rebuilds all columns from MappingRow, which drops earlier settings.
            // ApplyMapColumns therefore has to run after it every time.
            _mapGrid.DataSource = _mapRows;
            _mapView.PopulateColumns();
            ApplyMapColumns();
        }

        /// <summary>
        /// HuginBankId and HuginBankName share visible slot 1 and the same caption. Queried mode
        /// shows the editable ID lookup; otherwise the saved name is shown read-only.
        /// </summary>
        private void ApplyMapColumns()
        {
            HideColumn(_mapView, "PosAccountCloudId");
            HideColumn(_mapView, "BankName");
            HideColumn(_mapView, "AccountName");
            HideColumn(_mapView, "IsManual");

            SetCaption(_mapView, "TortadorAccountDisplay", "OblaLia Banka Hesabı", 280);
            SetCaption(_mapView, "HuginBankIdText", "Hugin Banka ID", 130);
            SetCaption(_mapView, "Status", "Eşleştirme Durumu", 150);
            LockColumn(_mapView, "TortadorAccountDisplay");
            LockColumn(_mapView, "HuginBankIdText");
            LockColumn(_mapView, "Status");
            SetVisibleIndex(_mapView, "TortadorAccountDisplay", 0);
            SetVisibleIndex(_mapView, "HuginBankIdText", 2);
            SetVisibleIndex(_mapView, "Status", 3);

            var nameCol = _mapView.Columns["HuginBankName"];
            var idCol = _mapView.Columns["HuginBankId"];
            // The view becomes editable, but the display, ID-text and status columns are locked
            // above and the other fields are hidden. That leaves the ID lookup as the only
            // editable cell.
            if (_queried)
            {
                _mapView.OptionsBehavior.ReadOnly = false;
                _mapView.OptionsBehavior.Editable = true;

                if (nameCol != null)
                {
                    nameCol.Visible = false;
                    nameCol.ColumnEdit = null;
                }

                if (idCol != null)
                {
                    idCol.Visible = true;
                    idCol.VisibleIndex = 1;
                    idCol.Caption = "Hugin Banka Adı";
                    idCol.Width = 220;
                    idCol.ColumnEdit = _huginLookup;
                    idCol.OptionsColumn.AllowEdit = true;
                    idCol.OptionsColumn.ReadOnly = false;
                }
            }
            else
            {
                // Before a query there is no list of installed apps to choose from, so the whole
                // view is read-only and only saved names are shown.
                _mapView.OptionsBehavior.ReadOnly = true;
                _mapView.OptionsBehavior.Editable = false;
                if (idCol != null)
                {
                    idCol.Visible = false;
                    idCol.ColumnEdit = null;
                }

                if (nameCol != null)
                {
                    nameCol.Visible = true;
                    nameCol.VisibleIndex = 1;
                    nameCol.Caption = "Hugin Banka Adı";
                    nameCol.Width = 220;
                    nameCol.ColumnEdit = null;
                    nameCol.OptionsColumn.AllowEdit = false;
                    nameCol.OptionsColumn.ReadOnly = true;
                }
            }
        }

        /// <summary>
        /// On failure it shows the error and changes nothing, so rows, lookup and mode stay as
        /// loaded. A success with zero apps still switches to edit mode; the lookup then offers
        /// only the no-mapping entry.
        /// </summary>
        private void QueryHuginBanks()
        {
            _lblDevice.Text = HuginBankMappingStore.CurrentDeviceDisplay();
            Cursor = Cursors.WaitCursor;
            List<HuginPcLinkAcquirer.InstalledApp> apps;
            string error;
            bool ok;
            try
            {
                ok = HuginPcLinkAcquirer.TryQueryInstalledApplications(out apps, out error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            if (!ok)
            {
                TortadorMessageBox.Show(this,
                    string.IsNullOrWhiteSpace(error) ? "Hugin bankaları sorgulanamadı. Kayıtlı eşleştirmeler korundu." : error + Environment.NewLine + Environment.NewLine + "Kayıtlı eşleştirmeler silinmedi.",
                    "Hugin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A null app list counts as empty, so later loops over _queriedApps need no null
            // check.
            _queriedApps = apps ?? new List<HuginPcLinkAcquirer.InstalledApp>();
            _queried = true;
            // The lookup is filled before ApplyMapColumns attaches it. Auto-matching runs before
            // RefreshData so the grid redraws with the new IDs.
            BindLookup();
            AutoMatchUnmapped();
            ApplyMapColumns();
            _mapView.RefreshData();

            if (_queriedApps.Count == 0)
            {
                TortadorMessageBox.Show(this, "Cihazda yüklü banka uygulaması bulunamadı. Kayıtlı eşleştirmeler korundu.", "Hugin",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Entry Id 0 is the explicit no-mapping choice. Apps with Id of zero or less are dropped
        /// so they cannot clash with it. A blank name falls back to the ID text: Id 7 with name "
        /// " shows as "7". Duplicate IDs are kept as they come.
        /// </summary>
        private void BindLookup()
        {
            var items = new List<HuginPcLinkAcquirer.InstalledApp>();
            items.Add(new HuginPcLinkAcquirer.InstalledApp { Id = 0, Name = "(Eşleştirme yok)" });
            for (int i = 0; i < _queriedApps.Count; i++)
            {
                var a = _queriedApps[i];
                if (a == null || a.Id <= 0) continue;
                items.Add(new HuginPcLinkAcquirer.InstalledApp
                {
                    Id = a.Id,
                    Name = string.IsNullOrWhiteSpace(a.Name) ? a.Id.ToString(CultureInfo.InvariantCulture) : a.Name.Trim()
                });
            }

            _huginLookup.DataSource = items;
        }

        /// <summary>
        /// Fills only rows that are neither manual nor already mapped. A row the user cleared has
        /// IsManual true and ID 0, so it is skipped and the cleared choice survives a re-query. A
        /// cleared row is not saved, though, so after a reload it can be auto-matched again.
        /// </summary>
        private void AutoMatchUnmapped()
        {
            if (_mapRows == null || _queriedApps.Count == 0) return;
            for (int i = 0; i < _mapRows.Count; i++)
            {
                var row = _mapRows[i];
                if (row == null || row.IsManual || row.HuginBankId > 0) continue;
                int id;
                string name;
                if (HuginPcLinkAcquirer.TryMatchUnique(row.BankName, row.AccountName, _queriedApps, out id, out name))
                {
                    row.HuginBankId = id;
                    row.HuginBankName = name ?? "";
                    // Marks the row as auto-matched; only a grid edit sets the flag to true.
                    row.IsManual = false;
                    row.RefreshStatus();
                }
            }
        }

        /// <summary>
        /// Reacts only to the HuginBankId column, which is the one the lookup edits. Any edit, even
        /// re-picking the same app, marks the row manual.
        /// </summary>
        private void MapView_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            if (e.Column == null || e.Column.FieldName != "HuginBankId") return;
            var row = _mapView.GetRow(e.RowHandle) as MappingRow;
            if (row == null) return;
            row.IsManual = true;
            // Zero and negative values both mean no mapping and are normalised to 0 with an empty
            // name.
            if (row.HuginBankId <= 0)
            {
                row.HuginBankId = 0;
                row.HuginBankName = "";
            }
            else
            {
                row.HuginBankName = FindAppName(row.HuginBankId);
            }
            row.RefreshStatus();
            // Status and ID text are not bound to the edited cell, so the row is redrawn to show
            // their new values.
            _mapView.RefreshRow(e.RowHandle);
        }

        /// <summary>
        /// Linear search over the raw query result. The name is returned untrimmed and without the
        /// ID fallback that BindLookup shows. Returns "" when the ID is not found or the name is
        /// null.
        /// </summary>
        private string FindAppName(int id)
        {
            for (int i = 0; i < _queriedApps.Count; i++)
            {
                var a = _queriedApps[i];
                if (a != null && a.Id == id) return a.Name ?? "";
            }
            return "";
        }

        /// <summary>
        /// Without a device key nothing is written. Rows with no positive ID are left out, and the
        /// rest go to ReplaceForDevice in a single call for this device key. Saving before any
        /// query writes back the loaded mappings with the same values.
        /// </summary>
        private void SaveMappings()
        {
            string deviceKey = HuginBankMappingStore.CurrentDeviceKey();
            if (string.IsNullOrEmpty(deviceKey))
            {
                TortadorMessageBox.Show(this, "Hugin SerialNo yok. Önce Yazarkasa Ayarları üzerinden cihaz eşleştirmesi yapın. Mevcut kayıtlar değiştirilmedi.",
                    "Hugin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var list = new List<HuginBankMapping>();
            if (_mapRows != null)
            {
                for (int i = 0; i < _mapRows.Count; i++)
                {
                    var row = _mapRows[i];
                    // Unmapped or cleared rows produce no record, so their manual flag is not
                    // kept.
                    if (row == null || row.HuginBankId <= 0) continue;
                    list.Add(new HuginBankMapping
                    {
                        PosAccountCloudId = row.PosAccountCloudId,
                        HuginDeviceKey = deviceKey,
                        HuginBankId = row.HuginBankId,
                        HuginBankName = row.HuginBankName,
                        IsManual = row.IsManual
                    });
                }
            }

            // Store errors are shown to the user, and the success message appears only when the
            // call returned normally.
            try
            {
                HuginBankMappingStore.ReplaceForDevice(deviceKey, list);
            }
            catch (Exception ex)
            {
                TortadorMessageBox.Show(this, string.IsNullOrWhiteSpace(ex.Message) ? "Eşleştirmeler kaydedilemedi." : ex.Message,
                    "Hugin", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            TortadorMessageBox.Show(this, "Hugin banka eşleştirmeleri kaydedildi.", "Bankalar",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Builds the account label from trimmed parts. For example: bank "X" and name "Main" give
        /// "X — Main"; bank "X" and name "x" give "X"; an empty bank and name "Main" give "Main";
        /// both empty give "".
        /// </summary>
        private static string FormatAccount(LocalPosAccount acc)
        {
            string bank = (acc.BankName ?? "").Trim();
            string name = (acc.AccountName ?? "").Trim();
            if (bank.Length == 0) return name;
            if (name.Length == 0 || string.Equals(bank, name, StringComparison.OrdinalIgnoreCase)) return bank;
            return bank + " — " + name;
        }

        /// <summary>
        /// Also forces the column visible, so calling it after HideColumn shows the column again. A
        /// missing field is skipped without error.
        /// </summary>
        private static void SetCaption(GridView view, string field, string caption, int width)
        {
            if (view == null || view.Columns[field] == null) return;
            view.Columns[field].Caption = caption;
            view.Columns[field].Width = width;
            view.Columns[field].Visible = true;
        }

        private static void HideColumn(GridView view, string field)
        {
            if (view == null || view.Columns[field] == null) return;
            view.Columns[field].Visible = false;
        }

        /// <summary>
        /// Blocks in-cell editing for one column even while the view itself is editable.
        /// </summary>
        private static void LockColumn(GridView view, string field)
        {
            if (view == null || view.Columns[field] == null) return;
            view.Columns[field].OptionsColumn.AllowEdit = false;
            view.Columns[field].OptionsColumn.ReadOnly = true;
        }

        private static void SetVisibleIndex(GridView view, string field, int index)
        {
            if (view == null || view.Columns[field] == null) return;
            view.Columns[field].VisibleIndex = index;
        }

        /// <summary>
        /// Row model for the mapping grid. Its property names are used as string field names in the
        /// column helpers, so renaming one silently stops its caption, hiding or locking from
        /// applying.
        /// </summary>
        private sealed class MappingRow
        {
            public string PosAccountCloudId { get; set; }
            public string BankName { get; set; }
            public string AccountName { get; set; }
            public string TortadorAccountDisplay { get; set; }
            public string HuginBankName { get; set; }
            public int HuginBankId { get; set; }
            /// <summary>
            /// Derived from HuginBankId and only updated by RefreshStatus. Any code that changes
            /// the ID must call RefreshStatus afterwards.
            /// </summary>
            public string HuginBankIdText { get; set; }
            public string Status { get; set; }
            public bool IsManual { get; set; }

            /// <summary>
            /// An ID of 5 gives the matched text and "5". An ID of zero or less gives the unmatched
            /// text and an empty ID text.
            /// </summary>
            public void RefreshStatus()
            {
                Status = HuginBankId > 0 ? "Eşleşti" : "Eşleşmedi";
                HuginBankIdText = HuginBankId > 0 ? HuginBankId.ToString(CultureInfo.InvariantCulture) : "";
            }
        }
    }
}
