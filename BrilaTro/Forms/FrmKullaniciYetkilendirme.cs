/*
 * Edits the sixteen POS permission flags of one operator record. The constructor copies the
 * record's flags into the check boxes, and the select-all and clear-all buttons only change those
 * check boxes. Save writes every check box back onto the same record object and closes with OK.
 * Cancel closes with Cancel and leaves the record as it was. A caller reads OperatorRecord after
 * an OK result to get the edited flags.
 */
using System;
using System.Windows.Forms;
using DevExpress.Drawing;
using DevExpress.XtraEditors;
using BrilaTro.Services;

namespace BrilaTro.Forms
{
    public partial class FrmKullaniciYetkilendirme : XtraForm
    {
        /// <summary>
        /// Serves as both the source the check boxes are filled from and the target Save writes
        /// into. Its flags change only when Save is clicked.
        /// </summary>
        public PosOperatorRecord OperatorRecord { get; private set; }

        public FrmKullaniciYetkilendirme(PosOperatorRecord operatorRecord)
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the label and BindDetails below write to
            // controls created there. The null check runs before either of them dereferences the
            // record.
            OperatorRecord = operatorRecord ?? throw new ArgumentNullException(nameof(operatorRecord));

            lblUserInfo.Text = "Seçili Kullanıcı: " + OperatorRecord.DisplayName + " (" + OperatorRecord.UserCode + ")";

            BindDetails();

            btnSelectAll.Click += BtnSelectAll_Click;
            btnClearAll.Click += BtnClearAll_Click;
            btnSave.Click += BtnSave_Click;
            btnCancel.Click += BtnCancel_Click;

            FormWorkingAreaFit.Attach(this);
        }

        /// <summary>
        /// Copies each flag into its check box one by one. A new permission has to be added here,
        /// in SetAllAuths and in BtnSave_Click, or it will show wrong, skip the bulk buttons, or
        /// never be saved.
        /// </summary>
        private void BindDetails()
        {
            chkAuthUrunSil.Checked = OperatorRecord.AuthUrunSil;
            chkAuthSepetSil.Checked = OperatorRecord.AuthSepetSil;
            chkAuthSepetteUrunSil.Checked = OperatorRecord.AuthSepetteUrunSil;
            chkAuthIndirimYap.Checked = OperatorRecord.AuthIndirimYap;
            chkAuthRaporGor.Checked = OperatorRecord.AuthRaporGor;
            chkAuthKullaniciAyarlari.Checked = OperatorRecord.AuthKullaniciAyarlari;
            chkAuthTeraziAyarlari.Checked = OperatorRecord.AuthTeraziAyarlari;
            chkAuthYaziciAyarlari.Checked = OperatorRecord.AuthYaziciAyarlari;
            chkAuthYazarkasaAyarlari.Checked = OperatorRecord.AuthYazarkasaAyarlari;
            chkAuthMusteriTahsilat.Checked = OperatorRecord.AuthMusteriTahsilat;
            chkAuthVeresiyeSatis.Checked = OperatorRecord.AuthVeresiyeSatis;
            chkAuthNakitSatis.Checked = OperatorRecord.AuthNakitSatis;
            chkAuthKartliSatis.Checked = OperatorRecord.AuthKartliSatis;
            chkAuthParcaliOdeme.Checked = OperatorRecord.AuthParcaliOdeme;
            chkAuthFaturaKes.Checked = OperatorRecord.AuthFaturaKes;
            chkAuthFiyatDegistir.Checked = OperatorRecord.AuthFiyatDegistir;
        }

        /// <summary>
        /// Touches only the check boxes, not the record. For example, Select All followed by Close
        /// leaves every stored flag as it was.
        /// </summary>
        private void SetAllAuths(bool value)
        {
            chkAuthUrunSil.Checked = value;
            chkAuthSepetSil.Checked = value;
            chkAuthSepetteUrunSil.Checked = value;
            chkAuthIndirimYap.Checked = value;
            chkAuthRaporGor.Checked = value;
            chkAuthKullaniciAyarlari.Checked = value;
            chkAuthTeraziAyarlari.Checked = value;
            chkAuthYaziciAyarlari.Checked = value;
            chkAuthYazarkasaAyarlari.Checked = value;
            chkAuthMusteriTahsilat.Checked = value;
            chkAuthVeresiyeSatis.Checked = value;
            chkAuthNakitSatis.Checked = value;
            chkAuthKartliSatis.Checked = value;
            chkAuthParcaliOdeme.Checked = value;
            chkAuthFaturaKes.Checked = value;
            chkAuthFiyatDegistir.Checked = value;
        }

        private void BtnSelectAll_Click(object sender, EventArgs e)
        {
            SetAllAuths(true);
        }

        private void BtnClearAll_Click(object sender, EventArgs e)
        {
            SetAllAuths(false);
        }

        /// <summary>
        /// Writes all sixteen flags back, whether or not the user changed them, so the record ends
        /// up matching the screen exactly.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            OperatorRecord.AuthUrunSil = chkAuthUrunSil.Checked;
            OperatorRecord.AuthSepetSil = chkAuthSepetSil.Checked;
            OperatorRecord.AuthSepetteUrunSil = chkAuthSepetteUrunSil.Checked;
            OperatorRecord.AuthIndirimYap = chkAuthIndirimYap.Checked;
            OperatorRecord.AuthRaporGor = chkAuthRaporGor.Checked;
            OperatorRecord.AuthKullaniciAyarlari = chkAuthKullaniciAyarlari.Checked;
            OperatorRecord.AuthTeraziAyarlari = chkAuthTeraziAyarlari.Checked;
            OperatorRecord.AuthYaziciAyarlari = chkAuthYaziciAyarlari.Checked;
            OperatorRecord.AuthYazarkasaAyarlari = chkAuthYazarkasaAyarlari.Checked;
            OperatorRecord.AuthMusteriTahsilat = chkAuthMusteriTahsilat.Checked;
            OperatorRecord.AuthVeresiyeSatis = chkAuthVeresiyeSatis.Checked;
            OperatorRecord.AuthNakitSatis = chkAuthNakitSatis.Checked;
            OperatorRecord.AuthKartliSatis = chkAuthKartliSatis.Checked;
            OperatorRecord.AuthParcaliOdeme = chkAuthParcaliOdeme.Checked;
            OperatorRecord.AuthFaturaKes = chkAuthFaturaKes.Checked;
            OperatorRecord.AuthFiyatDegistir = chkAuthFiyatDegistir.Checked;

            // Set before Close so that a caller waiting on ShowDialog receives OK and knows the
            // record was updated.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Nothing is copied back on this path, so any check box edits are thrown away with the
        /// form.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
