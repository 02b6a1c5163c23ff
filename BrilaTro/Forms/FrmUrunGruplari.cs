/*
 * Edits the local list of product groups in a grid where each group carries a name, a
 * cash-register section number, a VAT rate, an order and an active flag. Rows are loaded from
 * ProductGroupLocalService into a BindingList, and edits reach storage only through
 * TryPersistGroupsLocal. Every device or catalog action calls that method first, so new rows have
 * Ids before they are used. The section lookup list (_sectionItems) is shared state: it is rebuilt
 * from the cached or fetched departments plus the sections groups use, and it supplies both the
 * section display text and the VAT given to a group.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using BrilaTro.Models;
using BrilaTro.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace BrilaTro.Forms
{
    /// <summary>
    /// Every long action follows one pattern. The form is disabled, a YazarkasaConnectingForm is
    /// shown modally, and its Shown handler runs the work through Task.Run and then closes it.
    /// Results and exceptions go into captured locals, which are read only after ShowDialog
    /// returns, once cancel and disposal have been checked.
    /// </summary>
    public class FrmUrunGruplari : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Store for the groups: it loads the editable rows, inserts and updates them on save, and
        /// deletes them in btnDel_Click.
        /// </summary>
        private readonly ProductGroupLocalService _svc = new ProductGroupLocalService();
        /// <summary>
        /// Settings handed to the product and category cloud sync services.
        /// </summary>
        private readonly AppSettingsService _settings = new AppSettingsService();
        /// <summary>
        /// The list bound to the grid. It stays null until the first ReloadGrid, so every user of
        /// it checks for null. Each reload replaces it with a new instance, so a reference kept
        /// across a reload points to rows the grid no longer shows.
        /// </summary>
        private BindingList<LocalProductGroup> _rows;
        /// <summary>
        /// Editor for the section column. Its DataSource is swapped for a fresh copy of
        /// _sectionItems on each RefreshSectionLookup.
        /// </summary>
        private RepositoryItemLookUpEdit _sectionLookup;
        /// <summary>
        /// Editor for the VAT column, which offers a fixed set of rates built once in
        /// SetupVatCombo.
        /// </summary>
        private RepositoryItemLookUpEdit _vatLookup;
        /// <summary>
        /// Section entries ordered by number, with at most one entry per number. They are read for
        /// display text, for VAT and for the cache write. The field is readonly, so
        /// RefreshSectionLookup clears and refills this same list instead of replacing it.
        /// </summary>
        private readonly List<SectionLookupItem> _sectionItems = new List<SectionLookupItem>();

        private System.ComponentModel.IContainer components = null;
        private PanelControl pnlTop;
        private LabelControl lblTitle;
        private LabelControl lblFisLimiti;
        private TextEdit txtFisLimiti;
        private SimpleButton btnAlignProductVat;
        private SimpleButton btnSendDepartments;
        private SimpleButton btnGetDepartments;
        private SimpleButton btnKapat;
        private PanelControl pnlMain;
        private PanelControl pnlGrid;
        private DevExpress.XtraGrid.GridControl gridGroups;
        private GridView viewGroups;
        private GridColumn colId;
        private GridColumn colName;
        private GridColumn colCode;
        private GridColumn colFiscalSectionNo;
        private GridColumn colVatRate;
        private GridColumn colDisplayOrder;
        private GridColumn colIsActive;
        private PanelControl pnlBottom;
        private SimpleButton btnAdd;
        private SimpleButton btnDel;
        private SimpleButton btnSave;

        public FrmUrunGruplari()
        {
            // Must run first, because the two setup calls below attach editors and handlers to the
            // grid, the view and the columns created here.
            InitializeComponent();
            // The VAT editor does not depend on the section data, so it can be set up before
            // anything is loaded.
            SetupVatCombo();
            // Leaves the section editor with an empty list. It gets real entries only when the
            // Load handler calls ReloadGrid.
            SetupFiscalSectionEditor();
            FormWorkingAreaFit.Attach(this);
        }

        private void FrmUrunGruplari_Load(object sender, EventArgs e)
        {
            // Shows the stored limit as a whole number with no group separators, so a stored 12000
            // appears as "12000" and any fraction is rounded off.
            txtFisLimiti.Text = YazarkasaIniStore.GetPaygoDepartmentLimit()
                .ToString("0", CultureInfo.GetCultureInfo("tr-TR"));
            // Loads the groups after the limit box is filled. ReloadGrid also builds the section
            // lookup from the cached departments.
            ReloadGrid();
        }

        /// <summary>
        /// Sends the groups to a Paygo register as departments. The order is: brand check, limit
        /// check, save of the limit, save of the groups, background send, then a second save, a
        /// reload and a result message.
        /// </summary>
        private void btnSendDepartments_Click(object sender, EventArgs e)
        {
            // This checks the Paygo brand as well as the register being enabled. Other brands
            // never reach the send.
            if (!YazarkasaIniStore.IsPaygoYazarkasaActive())
            {
                XtraMessageBox.Show(
                    this,
                    "Kısım gönderme yalnızca yazarkasa kullanılıyor ve marka Paygo iken yapılır.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The limit must parse and be above zero. A zero, a negative number or text that does
            // not parse stops the send before anything is saved or sent.
            if (!YazarkasaIniStore.TryParseDepartmentLimit(txtFisLimiti.Text, out var limit)
                || limit <= 0m)
            {
                XtraMessageBox.Show(
                    this,
                    "Geçerli bir fiş limiti girin (örnek: 12000).",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                txtFisLimiti.Focus();
                return;
            }

            // The limit is saved and written back in tr-TR format with no decimals before the
            // send. It stays stored even if the later group save or the send fails.
            YazarkasaIniStore.SavePaygoDepartmentLimit(limit);
            txtFisLimiti.Text = limit.ToString("0", CultureInfo.GetCultureInfo("tr-TR"));

            // Groups are saved first, so new rows get real Ids before they are sent. If validation
            // fails, nothing is sent.
            if (!TryPersistGroupsLocal())
                return;

            // Snapshot of the rows taken on the UI thread. The background send below then works on
            // this list and not on the live BindingList, which the grid can still change.
            var groups = _rows?.ToList() ?? new BindingList<LocalProductGroup>().ToList();
            // Both locals are set inside the Shown handler and read only after ShowDialog returns.
            // At most one of them ends up non-null, because the exception path skips the
            // assignment of sendResult.
            PaygoDepartmentSendResult sendResult = null;
            Exception actionError = null;

            // Disabling the form keeps the grid and buttons from changing rows while the send runs
            // on another thread.
            Enabled = false;
            using (var wait = new YazarkasaConnectingForm("Paygo"))
            {
                wait.SetBrand("Paygo");
                wait.SetStatus("Kısımlar yazarkasaya gönderiliyor…");
                // The work starts only once the wait dialog is shown. Otherwise Close could run
                // before ShowDialog, and the modal loop would never end.
                wait.Shown += async (s, ev) =>
                {
                    try
                    {
                        // Runs off the UI thread. ConfigureAwait(true) brings the code back to the
                        // UI thread, so wait.Close in the finally block runs on the thread that
                        // owns the dialog.
                        await System.Threading.Tasks.Task.Run(() =>
                            sendResult = PaygoFiscalService.Instance.SendProductGroupDepartments(groups, limit))
                            .ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        actionError = ex;
                    }
                    finally
                    {
                        // The dialog may already be disposed if the user cancelled it. Closing it
                        // then would throw.
                        if (!wait.IsDisposed) wait.Close();
                    }
                };

                // Blocks until the Shown handler closes the dialog or the user cancels it.
                wait.ShowDialog(this);
                // On cancel the form is enabled again, and nothing is persisted or reported. The
                // background task may still finish and set sendResult, which is then ignored.
                if (wait.WasCancelled)
                {
                    Enabled = true;
                    return;
                }
            }

            Enabled = true;
            // The form may have been closed while the modal dialog was running. Showing message
            // boxes on a disposed owner must be avoided.
            if (IsDisposed)
                return;

            // Persists again after the send, even when it failed, then reloads. This way any row
            // values changed during the send reach the database and the grid shows the stored
            // state.
            TryPersistGroupsLocal();
            ReloadGrid();

            // An exception takes precedence over any result. Its message is shown as an error, and
            // the result text is not built.
            if (actionError != null)
            {
                XtraMessageBox.Show(
                    this,
                    actionError.Message,
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // A null result with no exception still means failure, so a fixed message is shown in
            // its place.
            var message = sendResult == null ? "Kısım gönderilemedi." : sendResult.Message;
            // Per-line details from the result follow the summary after a blank line, one per
            // line.
            if (sendResult != null && sendResult.Lines.Count > 0)
                message += Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, sendResult.Lines);

            // The information icon appears only when a result exists and reports Ok. A null result
            // or a result that is not Ok gets a warning icon.
            XtraMessageBox.Show(
                this,
                message,
                Text,
                MessageBoxButtons.OK,
                sendResult != null && sendResult.Ok
                    ? MessageBoxIcon.Information
                    : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Builds the VAT drop-down from four fixed rates. The cell stores the decimal VatRate and
        /// shows the Title text.
        /// </summary>
        private void SetupVatCombo()
        {
            var items = new[]
            {
                new VatComboItem { VatRate = 0m, Title = "0" },
                new VatComboItem { VatRate = 1m, Title = "1" },
                new VatComboItem { VatRate = 10m, Title = "10" },
                new VatComboItem { VatRate = 20m, Title = "20" },
            };

            // The grid cell holds a decimal, so ValueMember points at the decimal VatRate.
            // NullText shows "0" when the cell has no value.
            _vatLookup = new RepositoryItemLookUpEdit
            {
                DataSource = items,
                DisplayMember = "Title",
                ValueMember = "VatRate",
                NullText = "0",
                ShowHeader = false,
                ShowFooter = false
            };
            _vatLookup.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            _vatLookup.Appearance.Options.UseTextOptions = true;
            // Replaces the default columns with a single text column, so the drop-down shows only
            // the rate.
            _vatLookup.Columns.Clear();
            _vatLookup.Columns.Add(new LookUpColumnInfo(nameof(VatComboItem.Title), "KDV"));
            // There are four items, so the drop-down shows all of them without scrolling.
            _vatLookup.DropDownRows = items.Length;

            // The editor is registered with the grid and then assigned to the column, so every
            // cell in the VAT column uses it.
            gridGroups.RepositoryItems.Add(_vatLookup);
            colVatRate.ColumnEdit = _vatLookup;
        }

        /// <summary>
        /// One choice in the VAT drop-down: VatRate is the stored value and Title is the text
        /// shown.
        /// </summary>
        private sealed class VatComboItem
        {
            public decimal VatRate { get; set; }
            public string Title { get; set; }
        }

        /// <summary>
        /// One entry of the section lookup. SectionNo is nullable to match the group's nullable
        /// section number. VatRate stays 0 for placeholder entries that were built only from a
        /// group's number.
        /// </summary>
        private sealed class SectionLookupItem
        {
            public int? SectionNo { get; set; }
            public string DisplayText { get; set; }
            public decimal VatRate { get; set; }
        }

        /// <summary>
        /// Sets up the section column editor and hooks four handlers. Two of them turn raw values
        /// into section numbers and names, and two copy the section's VAT into the group row when
        /// the section changes.
        /// </summary>
        private void SetupFiscalSectionEditor()
        {
            _sectionLookup = new RepositoryItemLookUpEdit
            {
                DisplayMember = nameof(SectionLookupItem.DisplayText),
                ValueMember = nameof(SectionLookupItem.SectionNo),
                NullText = "(Kısım seçin)",
                ShowHeader = false,
                ShowFooter = false,
                AllowNullInput = DefaultBoolean.True,
                DataSource = new List<SectionLookupItem>()
            };
            _sectionLookup.Columns.Clear();
            _sectionLookup.Columns.Add(new LookUpColumnInfo(
                nameof(SectionLookupItem.DisplayText), "Kısım"));
            // The popup is resized to its content, because device section names can be longer than
            // the cell.
            _sectionLookup.BestFitMode = BestFitMode.BestFitResizePopup;
            _sectionLookup.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            _sectionLookup.Appearance.Options.UseTextOptions = true;
            // ParseEditValue makes sure every value the editor posts is an int or null, whatever
            // type the grid handed in.
            _sectionLookup.ParseEditValue += SectionLookup_ParseEditValue;
            _sectionLookup.CustomDisplayText += SectionLookup_CustomDisplayText;
            _sectionLookup.EditValueChanged += SectionLookup_EditValueChanged;
            gridGroups.RepositoryItems.Add(_sectionLookup);
            colFiscalSectionNo.ColumnEdit = _sectionLookup;
            // These hook the view as well as the editor. Display text must also work for cells not
            // being edited, and posted changes must also update VAT.
            viewGroups.CustomColumnDisplayText += ViewGroups_CustomColumnDisplayText;
            viewGroups.CellValueChanged += ViewGroups_CellValueChanged;
        }

        /// <summary>
        /// Turns any grid or editor value into a section number, or null. Int, short and parsed
        /// text go through NormalizeFiscalSectionNo. A long outside 1..99 is rejected before the
        /// cast, so the cast to int cannot overflow. Example: 5L gives 5, 300L gives null, "7"
        /// gives 7, DBNull gives null.
        /// </summary>
        private static int? TryCoerceSectionNo(object value)
        {
            // DBNull is checked next to null, because the grid can pass either for an empty cell.
            if (value == null || value == DBNull.Value)
                return null;
            if (value is int i)
                return ProductGroupLocalService.NormalizeFiscalSectionNo(i);
            if (value is long l)
            {
                if (l <= 0 || l > 99)
                    return null;
                return ProductGroupLocalService.NormalizeFiscalSectionNo((int)l);
            }
            if (value is short s)
                return ProductGroupLocalService.NormalizeFiscalSectionNo(s);
            // Any other type goes through invariant text and integer parsing. For example, 5m
            // gives "5" and then 5, while 5.5m gives "5.5", which fails and so returns null.
            if (int.TryParse(
                Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsed))
                return ProductGroupLocalService.NormalizeFiscalSectionNo(parsed);
            return null;
        }

        private void SectionLookup_ParseEditValue(object sender, ConvertEditValueEventArgs e)
        {
            // The editor value is always replaced with a coerced int? so the lookup's ValueMember
            // matches. Text that cannot be parsed becomes null and clears the section.
            e.Value = TryCoerceSectionNo(e.Value);
            // Handled tells the editor to keep the value set above and skip its own conversion.
            e.Handled = true;
        }

        /// <summary>
        /// Shows the device's name for the section when it is known. Otherwise it falls back to
        /// "Kısım N", so a saved number missing from the lookup still shows text. It returns null
        /// when there is no section, which leaves the null text in place.
        /// </summary>
        private string ResolveSectionDisplayText(object value)
        {
            var sectionNo = TryCoerceSectionNo(value);
            if (!sectionNo.HasValue)
                return null;

            // Looks the entry up by number, so the name follows the lookup list as it is after the
            // last RefreshSectionLookup.
            var row = _sectionItems.FirstOrDefault(x => x.SectionNo == sectionNo.Value);
            if (row != null && !string.IsNullOrWhiteSpace(row.DisplayText))
                return row.DisplayText;

            return "Kısım " + sectionNo.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Editor-side display for the section cell while it is being edited.
        /// </summary>
        private void SectionLookup_CustomDisplayText(object sender, CustomDisplayTextEventArgs e)
        {
            var text = ResolveSectionDisplayText(e.Value);
            // The text is replaced only when one was resolved. A null section keeps the editor's
            // "(Kısım seçin)" null text.
            if (!string.IsNullOrEmpty(text))
                e.DisplayText = text;
        }

        /// <summary>
        /// The grid's display handler is needed as well as the editor's. Cells that are not being
        /// edited do not run the repository item's CustomDisplayText for values missing from the
        /// DataSource.
        /// </summary>
        private void ViewGroups_CustomColumnDisplayText(
            object sender,
            DevExpress.XtraGrid.Views.Base.CustomColumnDisplayTextEventArgs e)
        {
            if (e.Column != colFiscalSectionNo)
                return;

            var text = ResolveSectionDisplayText(e.Value);
            if (!string.IsNullOrEmpty(text))
                e.DisplayText = text;
        }

        /// <summary>
        /// Fires while the user is still in the cell, so the VAT column updates before the value is
        /// posted. CellValueChanged covers the posted value, so the VAT may be applied twice, which
        /// gives the same result.
        /// </summary>
        private void SectionLookup_EditValueChanged(object sender, EventArgs e)
        {
            // The sender is the in-place editor open in the cell. Its EditValue may still be raw
            // text or another type, so it is coerced below.
            if (!(sender is LookUpEdit edit))
                return;

            // Uses the focused row, because the editor is open on the focused row.
            var row = viewGroups.GetRow(viewGroups.FocusedRowHandle) as LocalProductGroup;
            // A row that is not a LocalProductGroup, or a value that is not a section, makes
            // ApplyVatToGroup return without changes.
            ApplyVatToGroup(row, TryCoerceSectionNo(edit.EditValue));
        }

        private void ViewGroups_CellValueChanged(
            object sender,
            DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e)
        {
            if (e.Column != colFiscalSectionNo)
                return;

            // Uses the handle of the row that changed, not the focused row, because a posted
            // change may come from a row that has lost focus.
            var row = viewGroups.GetRow(e.RowHandle) as LocalProductGroup;
            // The VAT is applied only if the new section is in _sectionItems. Clearing the section
            // leaves the group's VAT as it was.
            ApplyVatToGroup(row, TryCoerceSectionNo(e.Value));
        }

        /// <summary>
        /// Checks, in this order, that a register is enabled, that a brand is chosen, and that the
        /// brand supports fetching. Each failed check shows its own message and stops before
        /// anything is fetched.
        /// </summary>
        private void btnGetDepartments_Click(object sender, EventArgs e)
        {
            if (!YazarkasaIniStore.IsYazarkasaEnabled())
            {
                XtraMessageBox.Show(
                    this,
                    "Yazarkasa kullanılmıyor. Önce Yazarkasa Ayarları'ndan \"Yazarkasa Kullanılıyor\" seçin ve markayı kaydedin.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(YazarkasaIniStore.GetActiveBrand()))
            {
                XtraMessageBox.Show(
                    this,
                    "Aktif yazarkasa markası seçilmemiş. Yazarkasa Ayarları'ndan marka seçip kaydedin.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (!FiscalDepartmentProvider.CanFetchFromActiveDevice())
            {
                // The provider is called only to get its explanatory message for brands that
                // cannot be fetched. It may still return null, so a default text is used.
                var probe = FiscalDepartmentProvider.GetDepartmentsFromActiveDevice();
                XtraMessageBox.Show(
                    this,
                    probe.Message
                    ?? "Bu yazarkasa markası için departman listesi henüz alınamıyor.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Runs only after all three checks pass. This call does not persist the grid first, so
            // edits in progress stay in the rows.
            FetchDepartmentsFromActiveDevice();
        }

        /// <summary>
        /// Reloads the groups from storage and rebuilds the section lookup from the cached
        /// departments.
        /// </summary>
        private void ReloadGrid()
        {
            // Rows are rebuilt from storage each time, so any unsaved edits in the grid are
            // dropped. Callers persist before they reload.
            _rows = new BindingList<LocalProductGroup>(_svc.GetEditableGroups().ToList());
            // Binding the new list and refreshing makes the grid drop any rows and edits it held
            // before.
            gridGroups.DataSource = _rows;
            gridGroups.RefreshDataSource();
            // Section names come from the local cache here, not the device. The lookup is rebuilt
            // after _rows is set, so the sections used by groups are added as placeholders.
            RefreshSectionLookup(FiscalDepartmentProvider.LoadCachedDepartments());
        }

        /// <summary>
        /// Reads the department list from the active register in the background. The result then
        /// goes through one of three paths: BEKO X30, Hugin, or any other brand.
        /// </summary>
        private void FetchDepartmentsFromActiveDevice()
        {
            // The form may have been closed while the message or check before this call was on
            // screen.
            if (IsDisposed)
                return;

            // The brand name is used only as the title text of the wait dialog.
            var brandName = FiscalDepartmentProvider.GetActiveBrandDisplayName();
            if (string.IsNullOrWhiteSpace(brandName))
                brandName = "Yazarkasa";

            FiscalDepartmentListResult result = null;
            Exception actionError = null;

            Enabled = false;
            using (var wait = new YazarkasaConnectingForm(brandName))
            {
                wait.SetBrand(brandName);
                wait.SetStatus("Yazarkasa departmanları alınıyor…");
                wait.Shown += async (s, ev) =>
                {
                    try
                    {
                        await System.Threading.Tasks.Task.Run(() =>
                            result = FiscalDepartmentProvider.GetDepartmentsFromActiveDevice())
                            .ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        actionError = ex;
                    }
                    finally
                    {
                        if (!wait.IsDisposed) wait.Close();
                    }
                };

                wait.ShowDialog(this);
                if (wait.WasCancelled)
                {
                    Enabled = true;
                    return;
                }
            }

            Enabled = true;
            if (IsDisposed)
                return;

            // For BEKO X30, failure and empty lists get their own messages. A successful fetch
            // also sets group VAT from the device sections and warns about sections the device
            // does not have.
            if (YazarkasaIniStore.IsBekoX30YazarkasaActive())
            {
                // For this brand, an exception, a null result and a result that is not Ok all get
                // the same connection message. The exception and the result text are not shown.
                if (actionError != null || result == null || !result.Ok)
                {
                    XtraMessageBox.Show(
                        this,
                        "Yazarkasa kısımları alınırken bir hata oluştu. Bağlantıyı kontrol edip tekrar deneyiniz.",
                        "Yazarkasa Kısımları",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                if (result.Departments == null || result.Departments.Count == 0)
                {
                    XtraMessageBox.Show(
                        this,
                        "Yazarkasadan kısım bilgisi alınamadı.",
                        "Yazarkasa Kısımları",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // The order matters. ApplyFetchedVatToGroups reads VAT from _sectionItems, so the
                // lookup must already hold the fetched rows. Otherwise groups would get VAT from
                // the old list, or none.
                RefreshSectionLookup(result.Departments);
                ApplyFetchedVatToGroups(result.Departments);
                WarnBekoMissingDeviceSections(result.Departments);
                XtraMessageBox.Show(
                    this,
                    "Yazarkasa kısımları başarıyla alındı. Toplam "
                    + result.Departments.Count.ToString(CultureInfo.InvariantCulture) + " kısım bulundu.",
                    "Yazarkasa Kısımları",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // For Hugin, only the lookup list is refreshed. Group VAT is not changed from the
            // fetched departments.
            if (YazarkasaIniStore.IsHuginYazarkasaActive()
                && actionError == null
                && result != null
                && result.Ok
                && result.Departments != null
                && result.Departments.Count > 0)
            {
                RefreshSectionLookup(result.Departments);
                XtraMessageBox.Show(
                    this,
                    "Hugin departmanları alındı. Toplam "
                    + result.Departments.Count.ToString(CultureInfo.InvariantCulture) + " departman.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Other brands: the error text from the exception or the result is shown if there is
            // one. A successful fetch applies VAT silently, with no success message.
            if (actionError != null || result == null || !result.Ok || result.Departments == null || result.Departments.Count == 0)
            {
                XtraMessageBox.Show(
                    this,
                    actionError?.Message ?? result?.Message ?? "Yazarkasa kısımları alınamadı.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The same order as in the BEKO path. The lookup is refreshed first, then VAT is
            // copied into the groups.
            RefreshSectionLookup(result.Departments);
            ApplyFetchedVatToGroups(result.Departments);
            WarnBekoMissingDeviceSections(result.Departments);
        }

        /// <summary>
        /// Forwards to the product VAT alignment. The group-to-section alignment in
        /// AlignBekoFiscalSections is a separate method.
        /// </summary>
        private void btnAlignProductVat_Click(object sender, EventArgs e)
        {
            AlignProductVatToSelectedSections();
        }

        /// <summary>
        /// Remaps each group to a device section with the same VAT as its products, through
        /// FiscalSectionLocalMappingService. Groups are saved first, so the service sees the
        /// current rows.
        /// </summary>
        private void AlignBekoFiscalSections()
        {
            var confirm = XtraMessageBox.Show(
                this,
                "Her ürün grubunun yazarkasa kısmı, o gruptaki ürünlerin KDV oranı ile aynı olan "
                + "gerçek BEKO X30 mali kısmına eşleştirilecek."
                + Environment.NewLine + Environment.NewLine
                + "Ürün KDV, fiyat ve stok değişmez. Eşleşme yerel veritabanına kaydedilir. "
                + "Devam edilsin mi?",
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm != DialogResult.Yes)
                return;

            // Saves the groups before Reconcile, so new groups have Ids and the current sections
            // are stored. A validation failure stops the alignment.
            if (!TryPersistGroupsLocal())
                return;

            // An empty list means neither the cache nor the lookup holds a section that carries
            // VAT, so there is nothing to match against.
            var deviceRows = ResolveBekoDeviceSectionsForAlign();
            if (deviceRows.Count == 0)
            {
                XtraMessageBox.Show(
                    this,
                    "Önce \"Yazarkasa Departmanlarını Getir\" ile X30 mali kısımlarını alın.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            FiscalSectionLocalMappingService.ReconcileResult result;
            try
            {
                // The service decides every remap. Any exception it throws is shown as an error,
                // and the grid is not reloaded.
                result = FiscalSectionLocalMappingService.Reconcile(deviceRows);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(
                    this,
                    ex.Message,
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // Reloads so the grid shows the mappings as Reconcile stored them.
            ReloadGrid();

            string summary;
            // "Already aligned" is reported only when nothing was remapped or skipped and at least
            // one group was left unchanged.
            if (result.Remapped == 0 && result.Unchanged > 0
                && result.SkippedMixedVat == 0 && result.SkippedNoMatchingSection == 0)
            {
                summary = "Yazarkasa kısım eşleşmeleri zaten ürün KDV'leri ile uyumlu."
                    + " Kayıt yerel olarak korundu.";
            }
            else if (result.Remapped == 0)
            {
                summary = "Otomatik eşleştirilecek uygun grup bulunamadı.";
            }
            else
            {
                summary = result.Remapped.ToString(CultureInfo.InvariantCulture)
                    + " grubun yazarkasa kısmı ürün KDV'sine göre eşleştirildi.";
            }

            // The unchanged count is added only next to a remap count. In the "already aligned"
            // case the first line already says so.
            if (result.Unchanged > 0 && result.Remapped > 0)
            {
                summary += Environment.NewLine
                    + result.Unchanged.ToString(CultureInfo.InvariantCulture)
                    + " grup zaten doğru kısma bağlıydı.";
            }

            if (result.Warnings.Count > 0)
            {
                summary += Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, result.Warnings);
            }

            // Skipped groups turn the summary into a warning, even when some groups were remapped.
            XtraMessageBox.Show(
                this,
                summary,
                Text,
                MessageBoxButtons.OK,
                result.SkippedMixedVat > 0 || result.SkippedNoMatchingSection > 0
                    ? MessageBoxIcon.Warning
                    : MessageBoxIcon.Information);
        }

        /// <summary>
        /// Merges the sections available for alignment. Cached device rows win for each section
        /// number. Lookup items are added only when their text holds a '%', which is taken as a
        /// VAT-bearing device label and not a "Kısım N" placeholder. The result is ordered by
        /// section number.
        /// </summary>
        private List<FiscalDepartmentRow> ResolveBekoDeviceSectionsForAlign()
        {
            var map = new Dictionary<int, FiscalDepartmentRow>();
            foreach (var cached in FiscalDepartmentProvider.LoadCachedDepartments() ?? Array.Empty<FiscalDepartmentRow>())
            {
                if (cached == null || cached.SectionNo <= 0)
                    continue;
                // A later cached row with the same number replaces an earlier one, so each number
                // keeps one row.
                map[cached.SectionNo] = cached;
            }

            foreach (var item in _sectionItems)
            {
                if (item == null || !item.SectionNo.HasValue || item.SectionNo.Value <= 0)
                    continue;
                if (map.ContainsKey(item.SectionNo.Value))
                    continue;

                var display = item.DisplayText ?? string.Empty;
                // A lookup item whose text has no '%' is skipped. This leaves out "Kısım N"
                // placeholders and names without a VAT figure.
                if (display.IndexOf('%') < 0)
                    continue;

                map[item.SectionNo.Value] = new FiscalDepartmentRow
                {
                    SectionNo = item.SectionNo.Value,
                    DisplayText = item.DisplayText,
                    VatRate = FiscalDepartmentProvider.ResolveVatRate(item.VatRate, item.DisplayText)
                };
            }

            // Ordered by number, so Reconcile receives the sections sorted.
            return map.Values.OrderBy(x => x.SectionNo).ToList();
        }

        /// <summary>
        /// Sets each product's VAT to the VAT of its group's section. Only saved groups (Id &gt; 0)
        /// that have a section take part. Groups with no section are counted and reported.
        /// </summary>
        private void AlignProductVatToSelectedSections()
        {
            var confirm = XtraMessageBox.Show(
                this,
                "Yazarkasa kısmı seçili gruplardaki ürünlerin yalnızca KDV oranı, kısım KDV'sine çekilecek."
                + Environment.NewLine + Environment.NewLine
                + "Ürün adı, fiyat ve stok değişmez. Değişiklik yerel katalog ve buluta yazılır. "
                + "Devam edilsin mi?",
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm != DialogResult.Yes)
                return;

            // Persisting first gives new groups an Id. Without it they would be skipped by the Id
            // > 0 check.
            if (!TryPersistGroupsLocal())
                return;

            // One pair per saved group that has a section: the group Id and the VAT its section
            // resolves to.
            var mappings = new List<(long GroupId, decimal VatRate)>();
            int skippedNoSection = 0;
            foreach (var group in _rows ?? new BindingList<LocalProductGroup>())
            {
                if (group == null || group.Id <= 0)
                    continue;

                // Uses the stored section number after normalizing. A group whose number
                // normalizes to null counts as having no section.
                var sectionNo = ProductGroupLocalService.NormalizeFiscalSectionNo(group.FiscalSectionNo);
                if (!sectionNo.HasValue)
                {
                    skippedNoSection++;
                    continue;
                }

                var vat = ResolveSectionVatForAlign(group, sectionNo.Value);
                mappings.Add((group.Id, vat));
            }

            // Nothing to align, because every saved group lacked a section. The wait dialog and
            // the product update are not started.
            if (mappings.Count == 0)
            {
                XtraMessageBox.Show(
                    this,
                    "KDV düzeltmek için önce gruplara yazarkasa kısmı seçin.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Captured by the Shown handler. align can be set even when the dialog is later
            // cancelled during the cloud wait, which the cancel branch checks.
            ProductVatAlignResult align = null;
            ProductOutboundSyncResult cloud = null;
            Exception actionError = null;

            Enabled = false;
            using (var wait = new YazarkasaConnectingForm("KDV düzeltme"))
            {
                wait.SetBrand("Katalog");
                wait.SetStatus("Ürün KDV'leri güncelleniyor…");
                wait.Shown += async (s, ev) =>
                {
                    try
                    {
                        // Product VAT is rewritten in the local catalog off the UI thread, using
                        // the group-to-VAT pairs built above.
                        await System.Threading.Tasks.Task.Run(() =>
                            align = new ProductLocalService().AlignProductVatRatesToGroups(mappings))
                            .ConfigureAwait(true);

                        // The cloud drain is awaited only when at least one product changed. When
                        // nothing changed, cloud stays null, and the message then reads "nothing
                        // to send".
                        wait.SetStatus("Bulut senkronu gönderiliyor…");
                        if (align != null && align.Changed > 0)
                        {
                            cloud = await ProductOutboundSyncService.DrainPendingAndWaitAsync(_settings)
                                .ConfigureAwait(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        actionError = ex;
                    }
                    finally
                    {
                        if (!wait.IsDisposed) wait.Close();
                    }
                };

                wait.ShowDialog(this);
                if (wait.WasCancelled)
                {
                    Enabled = true;
                    // The user cancelled during the cloud wait. If the local change already
                    // happened, a background sync is asked for so the cloud does not fall out of
                    // date.
                    if (align != null && align.Changed > 0)
                        ProductOutboundSyncService.RequestBackgroundSync(_settings);
                    return;
                }
            }

            Enabled = true;
            if (IsDisposed)
                return;

            // An exception from either the local update or the cloud drain ends up here. In that
            // case no reload or summary takes place.
            if (actionError != null)
            {
                XtraMessageBox.Show(
                    this,
                    actionError.Message,
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // A null result is replaced with an empty one, so the counters below can be read
            // without null checks.
            if (align == null)
                align = new ProductVatAlignResult();

            // Reloads groups and then refreshes open catalog screens, so the changed product VAT
            // shows outside this form as well.
            ReloadGrid();
            RefreshOpenCatalogUi();

            // localOk is never set to false here. Local failures come out as actionError and
            // return earlier.
            var localOk = true;
            var cloudLine = "Bulut güncelleme: Gönderilecek değişiklik yok";
            var cloudIcon = MessageBoxIcon.Information;
            // Cloud status is worked out only when products changed. Otherwise the default
            // "nothing to send" line and the information icon remain.
            if (align.Changed > 0)
            {
                // A null result after a change means the drain did not report back. A background
                // sync is asked for so the pending changes are retried.
                if (cloud == null)
                {
                    cloudLine = "Bulut güncelleme: Sonuç alınamadı (kuyrukta bekliyor olabilir)";
                    cloudIcon = MessageBoxIcon.Warning;
                    ProductOutboundSyncService.RequestBackgroundSync(_settings);
                }
                else if (cloud.Skipped)
                {
                    cloudLine = "KDV düzeltme işlemi yerelde tamamlandı ancak bulut senkronizasyonu tamamlanamadı."
                        + Environment.NewLine + (cloud.Message ?? "Çevrimdışı veya senkron kapalı.");
                    cloudIcon = MessageBoxIcon.Warning;
                    ProductOutboundSyncService.RequestBackgroundSync(_settings);
                }
                else if (!cloud.Success)
                {
                    cloudLine = "KDV düzeltme işlemi yerelde tamamlandı ancak bulut senkronizasyonu tamamlanamadı."
                        + Environment.NewLine + (cloud.Message ?? "API hatası");
                    cloudIcon = MessageBoxIcon.Warning;
                    ProductOutboundSyncService.RequestBackgroundSync(_settings);
                }
                else
                {
                    cloudLine = "Bulut güncelleme: Başarılı ("
                        + cloud.Synced.ToString(CultureInfo.InvariantCulture)
                        + "/" + cloud.Attempted.ToString(CultureInfo.InvariantCulture) + ")";
                }
            }

            // The summary lists checked, changed and unchanged product counts, the local status
            // and the cloud line, in that order.
            var message = "KDV DÜZELTME TAMAMLANDI" + Environment.NewLine + Environment.NewLine
                + "Kontrol edilen ürün: " + align.Checked.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                + "KDV'si değişen ürün: " + align.Changed.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                + "Değişmeyen ürün: " + align.Unchanged.ToString(CultureInfo.InvariantCulture) + Environment.NewLine + Environment.NewLine
                + "Yerel güncelleme: " + (localOk ? "Başarılı" : "Başarısız") + Environment.NewLine
                + cloudLine;

            // Groups without a section were counted in the loop before the update and are reported
            // here.
            if (skippedNoSection > 0)
            {
                message += Environment.NewLine + Environment.NewLine
                    + skippedNoSection.ToString(CultureInfo.InvariantCulture)
                    + " grup kısım seçilmediği için atlandı.";
            }

            // The icon comes only from the cloud outcome, since local failures never reach this
            // point.
            XtraMessageBox.Show(
                this,
                message,
                Text,
                MessageBoxButtons.OK,
                cloudIcon);
        }

        /// <summary>
        /// Refreshes open catalog screens after product VAT changes. Failures are ignored because
        /// the VAT update has already been committed. Only the first MainForm found is refreshed.
        /// </summary>
        private static void RefreshOpenCatalogUi()
        {
            try
            {
                // Each refresh sits in its own try, so a failure in the first one does not prevent
                // the MainForm refresh.
                PosModalUiGuard.NotifyOpenProductsFormsInboundRefresh();
            }
            catch
            {
            }

            try
            {
                // Application.OpenForms is scanned for a MainForm. The break stops after the first
                // one that is not disposed.
                foreach (Form open in Application.OpenForms)
                {
                    if (open is MainForm main && !main.IsDisposed)
                    {
                        main.RefreshCatalogAfterManualBootstrap();
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Order for finding a section's VAT: the Paygo section table first, then the cached device
        /// rows, then the lookup list, then the group's own VAT. Every result is normalized to a
        /// group VAT rate.
        /// </summary>
        private decimal ResolveSectionVatForAlign(LocalProductGroup group, int sectionNo)
        {
            // A VAT value from the Paygo section table wins without looking at the cache or the
            // lookup.
            var paygoVat = PaygoFiscalService.TryGetSectionVatPercent(sectionNo);
            if (paygoVat.HasValue)
                return ProductGroupLocalService.NormalizeGroupVatRate(paygoVat.Value);

            var cached = FiscalDepartmentProvider.LoadCachedDepartments();
            if (cached != null)
            {
                foreach (var row in cached)
                {
                    // Only the first cached row for the section that is not a placeholder is used.
                    // A "Kısım N" row with zero VAT carries no real VAT and is passed over.
                    if (row == null || row.SectionNo != sectionNo
                        || IsSectionPlaceholder(sectionNo, row.VatRate, row.DisplayText))
                        continue;
                    return ProductGroupLocalService.NormalizeGroupVatRate(
                        FiscalDepartmentProvider.ResolveVatRate(row.VatRate, row.DisplayText));
                }
            }

            var lookup = _sectionItems.FirstOrDefault(x => x.SectionNo == sectionNo);
            // The same placeholder rule applies to the lookup entry. Placeholders built in
            // RefreshSectionLookup have zero VAT and so are skipped here.
            if (lookup != null && !IsSectionPlaceholder(sectionNo, lookup.VatRate, lookup.DisplayText))
            {
                return ProductGroupLocalService.NormalizeGroupVatRate(
                    FiscalDepartmentProvider.ResolveVatRate(lookup.VatRate, lookup.DisplayText));
            }

            // Last fallback: the group keeps its current VAT, normalized, or 0 when the group is
            // null.
            return ProductGroupLocalService.NormalizeGroupVatRate(group?.VatRate ?? 0m);
        }

        /// <summary>
        /// True only when the VAT is zero and the text is exactly "Kısım N" for this number,
        /// compared ordinally. For example, (5, 0, "Kısım 5") is true, while (5, 10, "Kısım 5") and
        /// (5, 0, "kısım 5") are false.
        /// </summary>
        private static bool IsSectionPlaceholder(int sectionNo, decimal vatRate, string displayText)
        {
            return vatRate == 0m && string.Equals(
                displayText,
                "Kısım " + sectionNo.ToString(CultureInfo.InvariantCulture),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Rebuilds the lookup, keyed by section number. Existing items come first, then device
        /// rows replace them, then placeholders are added for sections used by groups that are not
        /// yet listed. Example: existing {3}, device {1,3} and a group on 9 give 1 and 3 from the
        /// device, plus "Kısım 9".
        /// </summary>
        private void RefreshSectionLookup(IReadOnlyList<FiscalDepartmentRow> deviceRows)
        {
            var map = new Dictionary<int, SectionLookupItem>();

            foreach (var item in _sectionItems)
            {
                // Existing entries whose number does not coerce are dropped from the rebuilt list.
                var no = TryCoerceSectionNo(item?.SectionNo);
                if (no.HasValue)
                    map[no.Value] = item;
            }

            if (deviceRows != null)
            {
                foreach (var device in deviceRows)
                {
                    if (device == null || device.SectionNo <= 0)
                        continue;

                    // A device row replaces any existing entry with that number. A blank device
                    // name becomes "Kısım N", and the VAT is resolved from the row's rate and its
                    // text.
                    map[device.SectionNo] = new SectionLookupItem
                    {
                        SectionNo = device.SectionNo,
                        DisplayText = string.IsNullOrWhiteSpace(device.DisplayText)
                            ? "Kısım " + device.SectionNo.ToString(CultureInfo.InvariantCulture)
                            : device.DisplayText,
                        VatRate = FiscalDepartmentProvider.ResolveVatRate(device.VatRate, device.DisplayText)
                    };
                }
            }

            if (_rows != null)
            {
                foreach (var group in _rows)
                {
                    var no = ProductGroupLocalService.NormalizeFiscalSectionNo(group?.FiscalSectionNo);
                    // Placeholders are added only for numbers no entry covers yet, so they never
                    // overwrite device or earlier entries.
                    if (!no.HasValue || map.ContainsKey(no.Value))
                        continue;

                    // VatRate is left at 0, so IsSectionPlaceholder recognizes this entry and
                    // ApplyVatToGroup gives such a group 0 after normalizing.
                    map[no.Value] = new SectionLookupItem
                    {
                        SectionNo = no.Value,
                        DisplayText = "Kısım " + no.Value.ToString(CultureInfo.InvariantCulture)
                    };
                }
            }

            // Clears and refills in place. Code holding the readonly list, such as the display
            // resolvers, sees the new entries at once.
            _sectionItems.Clear();
            _sectionItems.AddRange(map.Values.OrderBy(x => x.SectionNo));

            // A copy is bound so the editor does not hold the list that gets cleared here. The
            // drop-down shows between 1 and 12 rows, even when the list is empty.
            _sectionLookup.DataSource = _sectionItems.ToList();
            _sectionLookup.DropDownRows = Math.Min(12, Math.Max(1, _sectionItems.Count));
            // Redraws the grid, so the section cells pick up the new display texts and the VAT
            // values set by callers.
            viewGroups.RefreshData();
        }

        /// <summary>
        /// Copies each group's section VAT from _sectionItems into the group. With BEKO X30 active
        /// and rows given, only groups on sections in those rows are updated.
        /// </summary>
        private void ApplyFetchedVatToGroups(IReadOnlyList<FiscalDepartmentRow> deviceRows = null)
        {
            if (_rows == null)
                return;

            HashSet<int> deviceSections = null;
            // For BEKO X30, only groups whose section is in the fetched device list get VAT. Other
            // groups keep their VAT, which matches the "not changed" warning shown afterwards.
            if (YazarkasaIniStore.IsBekoX30YazarkasaActive() && deviceRows != null)
            {
                deviceSections = new HashSet<int>(deviceRows
                    .Where(x => x != null && x.SectionNo > 0)
                    .Select(x => x.SectionNo));
            }

            // For other brands, deviceSections stays null, so every group is passed on.
            // ApplyVatToGroup still skips groups with no section or a section missing from the
            // lookup.
            foreach (var group in _rows)
            {
                var sectionNo = ProductGroupLocalService.NormalizeFiscalSectionNo(group?.FiscalSectionNo);
                if (deviceSections != null
                    && (!sectionNo.HasValue || !deviceSections.Contains(sectionNo.Value)))
                {
                    continue;
                }

                ApplyVatToGroup(group, sectionNo);
            }

            viewGroups.RefreshData();
        }

        /// <summary>
        /// Warns only when BEKO X30 is active. It lists groups whose section number is not in the
        /// fetched rows and changes nothing.
        /// </summary>
        private void WarnBekoMissingDeviceSections(IReadOnlyList<FiscalDepartmentRow> deviceRows)
        {
            if (!YazarkasaIniStore.IsBekoX30YazarkasaActive() || _rows == null || deviceRows == null)
                return;

            var deviceSections = new HashSet<int>(deviceRows
                .Where(x => x != null && x.SectionNo > 0)
                .Select(x => x.SectionNo));

            var missing = new List<string>();
            foreach (var group in _rows)
            {
                var sectionNo = ProductGroupLocalService.NormalizeFiscalSectionNo(group?.FiscalSectionNo);
                // Groups without a section are skipped, as are groups whose section the device
                // reported.
                if (!sectionNo.HasValue || deviceSections.Contains(sectionNo.Value))
                    continue;

                // A blank name shows as "(isimsiz grup)". For example, a group named "Çay" on
                // section 7 adds the line "Çay → Kısım 7".
                var name = string.IsNullOrWhiteSpace(group.Name) ? "(isimsiz grup)" : group.Name.Trim();
                missing.Add(name + " → Kısım " + sectionNo.Value.ToString(CultureInfo.InvariantCulture));
            }

            if (missing.Count == 0)
                return;

            XtraMessageBox.Show(
                this,
                "Aşağıdaki ürün gruplarının kayıtlı yazarkasa kısmı bu X30 listesinde yok."
                + " Seçimler değiştirilmedi."
                + Environment.NewLine + Environment.NewLine
                + string.Join(Environment.NewLine, missing),
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Does nothing when there is no group, no section, or the section is not in the lookup.
        /// The group VAT is then left as it was, not reset.
        /// </summary>
        private void ApplyVatToGroup(LocalProductGroup group, int? sectionNo)
        {
            // Returns when the group or the section is missing, so clearing a section never resets
            // the VAT.
            if (group == null || !sectionNo.HasValue)
                return;

            var row = _sectionItems.FirstOrDefault(x => x.SectionNo == sectionNo.Value);
            if (row == null)
                return;

            // The VAT is resolved from both the entry's rate and its text, then normalized to a
            // group rate before it is stored on the row.
            var vat = FiscalDepartmentProvider.ResolveVatRate(row.VatRate, row.DisplayText);
            group.VatRate = ProductGroupLocalService.NormalizeGroupVatRate(vat);
        }

        /// <summary>
        /// Adds an unsaved row (Id 0) that is active with VAT 0. It is inserted into storage only
        /// on the next persist.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            // Covers a click before the first load. The new list is not bound here, but
            // RefreshDataSource still runs below.
            if (_rows == null)
                _rows = new BindingList<LocalProductGroup>();

            // The new row goes after the highest order, not the count, so gaps and duplicates in
            // DisplayOrder do not cause a clash.
            var nextOrder = _rows.Count == 0 ? 0 : _rows.Max(x => x.DisplayOrder) + 1;
            _rows.Add(new LocalProductGroup
            {
                Id = 0,
                Name = "Yeni grup",
                Code = null,
                DisplayOrder = nextOrder,
                IsActive = true,
                VatRate = 0m
            });
            gridGroups.RefreshDataSource();
        }

        private void btnDel_Click(object sender, EventArgs e)
        {
            // Acts on the focused row. With no focused group row, nothing happens.
            var row = viewGroups.GetRow(viewGroups.FocusedRowHandle) as LocalProductGroup;
            if (row == null)
                return;

            // Unsaved rows are only removed from the grid. Saved rows are deleted from the
            // database first. If the service refuses with InvalidOperationException, the row is
            // kept.
            if (row.Id > 0)
            {
                var confirm = XtraMessageBox.Show(
                    this,
                    "Bu ürün grubu veritabanından silinsin mi?" + Environment.NewLine + Environment.NewLine
                    + "Pasifleştirilmez, kayıt silinir. Bağlı ürünler varsa diğer bir gruba taşınır.",
                    Text,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes)
                    return;

                try
                {
                    _svc.RemoveGroupFromEditor(row.Id);
                }
                catch (InvalidOperationException ex)
                {
                    XtraMessageBox.Show(
                        this,
                        ex.Message,
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
            }

            // Reached for unsaved rows and for saved rows the service removed. A refusal from the
            // service returns before this point.
            _rows.Remove(row);
            gridGroups.RefreshDataSource();
        }

        /// <summary>
        /// Writes every grid row to storage and then saves the section lookup to the department
        /// cache. It returns false only when validation fails. Exceptions from the service are not
        /// caught here and reach the caller.
        /// </summary>
        private bool TryPersistGroupsLocal()
        {
            // With no list loaded there is nothing to save, so callers go on as if the save
            // worked.
            if (_rows == null)
                return true;

            // Commits the cell being edited into the bound object. Without this, the last edit
            // would be missing from the save.
            viewGroups.PostEditor();
            viewGroups.CloseEditor();
            viewGroups.UpdateCurrentRow();

            // All rows are checked before any is written, so a negative order blocks the whole
            // save and never leaves it half done.
            foreach (var row in _rows)
            {
                if (row == null)
                    continue;
                if (row.DisplayOrder < 0)
                {
                    XtraMessageBox.Show(
                        this,
                        "Sıra numarası 0 veya daha büyük bir tam sayı olmalıdır.",
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return false;
                }
            }

            foreach (var row in _rows)
            {
                if (row == null)
                    continue;

                // A blank name is saved as a dash placeholder, not rejected.
                if (string.IsNullOrWhiteSpace(row.Name))
                    row.Name = "—";

                // The section number is normalized on the row itself, so the stored value and the
                // grid match after the save.
                row.FiscalSectionNo = ProductGroupLocalService.NormalizeFiscalSectionNo(row.FiscalSectionNo);

                var order = row.DisplayOrder;
                if (row.Id <= 0)
                {
                    // InsertGroup returns the new Id, which is put on the row. A later persist
                    // then updates this row instead of inserting it again.
                    row.Id = _svc.InsertGroup(row.Name, row.Code, order, row.IsActive, row.FiscalSectionNo, row.VatRate);
                }
                else
                {
                    _svc.UpdateGroup(row.Id, row.Name, row.Code, order, row.IsActive, row.FiscalSectionNo, row.VatRate);
                }
                row.DisplayOrder = order;
            }

            // The lookup, including placeholder sections, is written to the department cache. This
            // keeps section names and VAT across reloads, since ReloadGrid reads this cache.
            FiscalDepartmentProvider.SaveCachedDepartments(_sectionItems
                .Where(x => x != null && x.SectionNo.HasValue && x.SectionNo.Value > 0)
                .Select(x => new FiscalDepartmentRow
                {
                    SectionNo = x.SectionNo.Value,
                    DisplayText = x.DisplayText,
                    VatRate = x.VatRate
                }));

            return true;
        }

        /// <summary>
        /// An async void click handler. Code after the await runs on the UI thread because of
        /// ConfigureAwait(true).
        /// </summary>
        private async void btnSave_Click(object sender, EventArgs e)
        {
            if (_rows == null)
                return;

            // A validation failure stops the save before any sync or reload.
            if (!TryPersistGroupsLocal())
                return;

            try
            {
                // A failed cloud sync is ignored on purpose. The local save has already succeeded,
                // and the category queue is retried on a later sync.
                await new CategoryOutboundSyncService(_settings).SyncPendingCategoriesAsync().ConfigureAwait(true);
            }
            catch
            {
                /* yerel kayıt tamam; kuyruk sonraki senkronda */
            }

            // Reloads after the sync attempt, whatever its outcome, so the grid shows the stored
            // rows with their new Ids.
            ReloadGrid();
            XtraMessageBox.Show(
                this,
                "Ürün grupları kaydedildi. Bulut senkronu kuyruğa alındı.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private void btnKapat_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// KeyPreview is set in InitializeComponent, so Escape reaches this handler even while a
        /// grid cell or the limit box has focus.
        /// </summary>
        private void FrmUrunGruplari_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                Close();
            }
        }

        /// <summary>
        /// Disposes the component container when there is one, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. A top bar holds the title, the limit box and four action buttons, and
        /// below it are the grid and a bar with add, delete and save. Id and Code are hidden, and
        /// the visible columns run name, section, VAT, order, active. The section and VAT editors
        /// are attached later by the constructor's setup methods. BeginInit/EndInit and
        /// Suspend/ResumeLayout bracket the setup so DevExpress controls and panels lay out once at
        /// the end. KeyPreview, Load and KeyDown are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlTop = new PanelControl();
            this.lblTitle = new LabelControl();
            this.lblFisLimiti = new LabelControl();
            this.txtFisLimiti = new TextEdit();
            this.btnAlignProductVat = new SimpleButton();
            this.btnSendDepartments = new SimpleButton();
            this.btnGetDepartments = new SimpleButton();
            this.btnKapat = new SimpleButton();
            this.pnlMain = new PanelControl();
            this.pnlGrid = new PanelControl();
            this.gridGroups = new DevExpress.XtraGrid.GridControl();
            this.viewGroups = new GridView();
            this.colId = new GridColumn();
            this.colName = new GridColumn();
            this.colCode = new GridColumn();
            this.colDisplayOrder = new GridColumn();
            this.colFiscalSectionNo = new GridColumn();
            this.colVatRate = new GridColumn();
            this.colIsActive = new GridColumn();
            this.pnlBottom = new PanelControl();
            this.btnAdd = new SimpleButton();
            this.btnDel = new SimpleButton();
            this.btnSave = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.txtFisLimiti.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlTop)).BeginInit();
            this.pnlTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlMain)).BeginInit();
            this.pnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlGrid)).BeginInit();
            this.pnlGrid.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridGroups)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewGroups)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlBottom)).BeginInit();
            this.pnlBottom.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlTop
            // 
            this.pnlTop.Appearance.BackColor = Color.White;
            this.pnlTop.Appearance.Options.UseBackColor = true;
            this.pnlTop.BorderStyle = BorderStyles.NoBorder;
            this.pnlTop.Controls.Add(this.lblTitle);
            this.pnlTop.Controls.Add(this.lblFisLimiti);
            this.pnlTop.Controls.Add(this.txtFisLimiti);
            this.pnlTop.Controls.Add(this.btnAlignProductVat);
            this.pnlTop.Controls.Add(this.btnSendDepartments);
            this.pnlTop.Controls.Add(this.btnGetDepartments);
            this.pnlTop.Controls.Add(this.btnKapat);
            this.pnlTop.Dock = DockStyle.Top;
            this.pnlTop.Location = new Point(0, 0);
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Padding = new System.Windows.Forms.Padding(20);
            this.pnlTop.Size = new Size(1480, 80);
            this.pnlTop.TabIndex = 0;
            // 
            // lblTitle
            // 
            this.lblTitle.Appearance.Font = new Font("Segoe UI", 20.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(162)));
            this.lblTitle.Appearance.ForeColor = Color.FromArgb(32, 36, 44);
            this.lblTitle.Appearance.Options.UseFont = true;
            this.lblTitle.Appearance.Options.UseForeColor = true;
            this.lblTitle.Location = new Point(23, 22);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(177, 37);
            this.lblTitle.TabIndex = 1;
            this.lblTitle.Text = "Ürün Grupları";
            // 
            // lblFisLimiti
            // 
            this.lblFisLimiti.Appearance.Font = new Font("Segoe UI Semibold", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(162)));
            this.lblFisLimiti.Appearance.ForeColor = Color.FromArgb(32, 36, 44);
            this.lblFisLimiti.Appearance.Options.UseFont = true;
            this.lblFisLimiti.Appearance.Options.UseForeColor = true;
            this.lblFisLimiti.Location = new Point(220, 30);
            this.lblFisLimiti.Name = "lblFisLimiti";
            this.lblFisLimiti.Size = new Size(67, 20);
            this.lblFisLimiti.TabIndex = 3;
            this.lblFisLimiti.Text = "Fiş limiti";
            // 
            // txtFisLimiti
            // 
            this.txtFisLimiti.Location = new Point(293, 24);
            this.txtFisLimiti.Name = "txtFisLimiti";
            this.txtFisLimiti.Properties.Appearance.Font = new Font("Segoe UI", 11.25F);
            this.txtFisLimiti.Properties.Appearance.Options.UseFont = true;
            this.txtFisLimiti.Size = new Size(100, 34);
            this.txtFisLimiti.TabIndex = 4;
            // 
            // btnAlignProductVat
            // 
            this.btnAlignProductVat.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnAlignProductVat.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(162)));
            this.btnAlignProductVat.Appearance.Options.UseFont = true;
            this.btnAlignProductVat.Cursor = Cursors.Hand;
            this.btnAlignProductVat.Location = new Point(460, 17);
            this.btnAlignProductVat.Name = "btnAlignProductVat";
            this.btnAlignProductVat.Size = new Size(330, 46);
            this.btnAlignProductVat.TabIndex = 6;
            this.btnAlignProductVat.Text = "KDV'leri kısımlara göre düzelt";
            this.btnAlignProductVat.Click += new EventHandler(this.btnAlignProductVat_Click);
            // 
            // btnSendDepartments
            // 
            this.btnSendDepartments.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnSendDepartments.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(162)));
            this.btnSendDepartments.Appearance.Options.UseFont = true;
            this.btnSendDepartments.Cursor = Cursors.Hand;
            this.btnSendDepartments.Location = new Point(798, 17);
            this.btnSendDepartments.Name = "btnSendDepartments";
            this.btnSendDepartments.Size = new Size(210, 46);
            this.btnSendDepartments.TabIndex = 5;
            this.btnSendDepartments.Text = "Yazarkasaya Kısım Yolla";
            this.btnSendDepartments.Click += new EventHandler(this.btnSendDepartments_Click);
            // 
            // btnGetDepartments
            // 
            this.btnGetDepartments.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnGetDepartments.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(162)));
            this.btnGetDepartments.Appearance.Options.UseFont = true;
            this.btnGetDepartments.Cursor = Cursors.Hand;
            this.btnGetDepartments.Location = new Point(1016, 17);
            this.btnGetDepartments.Name = "btnGetDepartments";
            this.btnGetDepartments.Size = new Size(304, 46);
            this.btnGetDepartments.TabIndex = 2;
            this.btnGetDepartments.Text = "Yazarkasa Departmanlarını Getir";
            this.btnGetDepartments.Click += new EventHandler(this.btnGetDepartments_Click);
            // 
            // btnKapat
            // 
            this.btnKapat.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnKapat.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(162)));
            this.btnKapat.Appearance.Options.UseFont = true;
            this.btnKapat.Cursor = Cursors.Hand;
            this.btnKapat.Location = new Point(1328, 17);
            this.btnKapat.Name = "btnKapat";
            this.btnKapat.Size = new Size(132, 46);
            this.btnKapat.TabIndex = 0;
            this.btnKapat.Text = "Kapat";
            this.btnKapat.Click += new EventHandler(this.btnKapat_Click);
            // 
            // pnlMain
            // 
            this.pnlMain.Appearance.BackColor = Color.FromArgb(248, 249, 252);
            this.pnlMain.Appearance.Options.UseBackColor = true;
            this.pnlMain.BorderStyle = BorderStyles.NoBorder;
            this.pnlMain.Controls.Add(this.pnlGrid);
            this.pnlMain.Controls.Add(this.pnlBottom);
            this.pnlMain.Dock = DockStyle.Fill;
            this.pnlMain.Location = new Point(0, 80);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Padding = new System.Windows.Forms.Padding(20);
            this.pnlMain.Size = new Size(1480, 520);
            this.pnlMain.TabIndex = 1;
            // 
            // pnlGrid
            // 
            this.pnlGrid.BorderStyle = BorderStyles.Simple;
            this.pnlGrid.Controls.Add(this.gridGroups);
            this.pnlGrid.Dock = DockStyle.Fill;
            this.pnlGrid.Location = new Point(20, 20);
            this.pnlGrid.Name = "pnlGrid";
            this.pnlGrid.Size = new Size(1440, 420);
            this.pnlGrid.TabIndex = 1;
            // 
            // gridGroups
            // 
            this.gridGroups.Dock = DockStyle.Fill;
            this.gridGroups.Location = new Point(2, 2);
            this.gridGroups.MainView = this.viewGroups;
            this.gridGroups.Name = "gridGroups";
            this.gridGroups.Size = new Size(1436, 416);
            this.gridGroups.TabIndex = 0;
            this.gridGroups.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewGroups});
            // 
            // viewGroups
            // 
            this.viewGroups.Appearance.HeaderPanel.Font = new Font("Segoe UI Semibold", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(162)));
            this.viewGroups.Appearance.HeaderPanel.Options.UseFont = true;
            this.viewGroups.Appearance.HeaderPanel.Options.UseTextOptions = true;
            this.viewGroups.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            this.viewGroups.Appearance.HeaderPanel.TextOptions.VAlignment = VertAlignment.Center;
            this.viewGroups.Appearance.Row.Font = new Font("Segoe UI", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(162)));
            this.viewGroups.Appearance.Row.Options.UseFont = true;
            this.viewGroups.Appearance.Row.Options.UseTextOptions = true;
            this.viewGroups.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Near;
            this.viewGroups.Appearance.Row.TextOptions.VAlignment = VertAlignment.Center;
            this.viewGroups.Columns.AddRange(new GridColumn[] {
            this.colId,
            this.colName,
            this.colCode,
            this.colFiscalSectionNo,
            this.colVatRate,
            this.colDisplayOrder,
            this.colIsActive});
            this.viewGroups.GridControl = this.gridGroups;
            this.viewGroups.Name = "viewGroups";
            this.viewGroups.OptionsBehavior.Editable = true;
            this.viewGroups.OptionsView.ColumnAutoWidth = true;
            this.viewGroups.OptionsView.ShowGroupPanel = false;
            this.viewGroups.RowHeight = 48;
            // 
            // colId
            // 
            this.colId.FieldName = "Id";
            this.colId.Name = "colId";
            this.colId.Visible = false;
            // 
            // colName
            // 
            this.colName.Caption = "Grup Adı";
            this.colName.FieldName = "Name";
            this.colName.Name = "colName";
            this.colName.MinWidth = 140;
            this.colName.Visible = true;
            this.colName.VisibleIndex = 0;
            this.colName.Width = 300;
            // 
            // colCode
            // 
            this.colCode.Caption = "Kod";
            this.colCode.FieldName = "Code";
            this.colCode.Name = "colCode";
            this.colCode.OptionsColumn.AllowShowHide = false;
            this.colCode.OptionsColumn.ShowInCustomizationForm = false;
            this.colCode.Visible = false;
            // 
            // colFiscalSectionNo
            // 
            this.colFiscalSectionNo.Caption = "Yazarkasa Kısım";
            this.colFiscalSectionNo.FieldName = "FiscalSectionNo";
            this.colFiscalSectionNo.Name = "colFiscalSectionNo";
            this.colFiscalSectionNo.AppearanceCell.Options.UseTextOptions = true;
            this.colFiscalSectionNo.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
            this.colFiscalSectionNo.AppearanceCell.TextOptions.VAlignment = VertAlignment.Center;
            this.colFiscalSectionNo.MinWidth = 120;
            this.colFiscalSectionNo.Visible = true;
            this.colFiscalSectionNo.VisibleIndex = 1;
            this.colFiscalSectionNo.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowAlways;
            this.colFiscalSectionNo.Width = 180;
            // 
            // colVatRate
            // 
            this.colVatRate.Caption = "KDV";
            this.colVatRate.FieldName = "VatRate";
            this.colVatRate.Name = "colVatRate";
            this.colVatRate.AppearanceCell.Options.UseTextOptions = true;
            this.colVatRate.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
            this.colVatRate.AppearanceCell.TextOptions.VAlignment = VertAlignment.Center;
            this.colVatRate.MinWidth = 70;
            this.colVatRate.Visible = true;
            this.colVatRate.VisibleIndex = 2;
            this.colVatRate.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowAlways;
            this.colVatRate.Width = 100;
            // 
            // colDisplayOrder
            // 
            this.colDisplayOrder.Caption = "Sıra";
            this.colDisplayOrder.FieldName = "DisplayOrder";
            this.colDisplayOrder.Name = "colDisplayOrder";
            this.colDisplayOrder.AppearanceCell.Options.UseTextOptions = true;
            this.colDisplayOrder.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
            this.colDisplayOrder.AppearanceCell.TextOptions.VAlignment = VertAlignment.Center;
            this.colDisplayOrder.MinWidth = 50;
            this.colDisplayOrder.Visible = true;
            this.colDisplayOrder.VisibleIndex = 3;
            this.colDisplayOrder.Width = 80;
            // 
            // colIsActive
            // 
            this.colIsActive.Caption = "Aktif";
            this.colIsActive.FieldName = "IsActive";
            this.colIsActive.Name = "colIsActive";
            this.colIsActive.MinWidth = 50;
            this.colIsActive.Visible = true;
            this.colIsActive.VisibleIndex = 4;
            this.colIsActive.Width = 80;
            // 
            // pnlBottom
            // 
            this.pnlBottom.BorderStyle = BorderStyles.NoBorder;
            this.pnlBottom.Controls.Add(this.btnAdd);
            this.pnlBottom.Controls.Add(this.btnDel);
            this.pnlBottom.Controls.Add(this.btnSave);
            this.pnlBottom.Dock = DockStyle.Bottom;
            this.pnlBottom.Location = new Point(20, 440);
            this.pnlBottom.Name = "pnlBottom";
            this.pnlBottom.Size = new Size(1440, 60);
            this.pnlBottom.TabIndex = 2;
            // 
            // btnAdd
            // 
            this.btnAdd.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold);
            this.btnAdd.Appearance.Options.UseFont = true;
            this.btnAdd.Cursor = Cursors.Hand;
            this.btnAdd.Location = new Point(0, 10);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new Size(148, 46);
            this.btnAdd.TabIndex = 0;
            this.btnAdd.Text = "Grup ekle";
            this.btnAdd.Click += new EventHandler(this.btnAdd_Click);
            // 
            // btnDel
            // 
            this.btnDel.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold);
            this.btnDel.Appearance.Options.UseFont = true;
            this.btnDel.Cursor = Cursors.Hand;
            this.btnDel.Location = new Point(158, 10);
            this.btnDel.Name = "btnDel";
            this.btnDel.Size = new Size(112, 46);
            this.btnDel.TabIndex = 1;
            this.btnDel.Text = "Sil";
            this.btnDel.Click += new EventHandler(this.btnDel_Click);
            // 
            // btnSave
            // 
            this.btnSave.Appearance.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold);
            this.btnSave.Appearance.Options.UseFont = true;
            this.btnSave.Cursor = Cursors.Hand;
            this.btnSave.Location = new Point(280, 10);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(132, 46);
            this.btnSave.TabIndex = 2;
            this.btnSave.Text = "Kaydet";
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            // 
            // FrmUrunGruplari
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.FromArgb(248, 249, 252);
            this.ClientSize = new Size(1480, 600);
            this.Controls.Add(this.pnlMain);
            this.Controls.Add(this.pnlTop);
            this.KeyPreview = true;
            this.MinimumSize = new Size(720, 400);
            this.Name = "FrmUrunGruplari";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Ürün Grupları";
            this.Load += new EventHandler(this.FrmUrunGruplari_Load);
            this.KeyDown += new KeyEventHandler(this.FrmUrunGruplari_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.txtFisLimiti.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlTop)).EndInit();
            this.pnlTop.ResumeLayout(false);
            this.pnlTop.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlMain)).EndInit();
            this.pnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pnlGrid)).EndInit();
            this.pnlGrid.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridGroups)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewGroups)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlBottom)).EndInit();
            this.pnlBottom.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
