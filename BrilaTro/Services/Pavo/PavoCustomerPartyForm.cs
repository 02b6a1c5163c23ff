/*
 * Holds a billed-sale customer record that checks itself and converts to a request dictionary,
 * plus a modal dialog that collects that record. Choosing a radio button calls ApplyType, which
 * shows only the rows for that customer type, restacks them and resizes the form. Pressing the
 * start button runs TryAccept: BuildParty copies the visible inputs into a new PavoCustomerParty,
 * and Validate either returns a message, which is shown while the dialog stays open, or null. On
 * null the record is stored in Party and the dialog closes with OK. For public customers, Validate
 * also writes the normalized IBAN back into the record.
 */
using System;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BrilaTro.Services.Pavo
{
    /// <summary>
    /// Plain property bag with no constructor logic; CustomerType is 0 until set, and 0 fails the
    /// first check in Validate.
    /// </summary>
    internal sealed class PavoCustomerParty
    {
        public const int TypeIndividual = 1;
        public const int TypeCorporate = 2;
        public const int TypePublic = 3;

        public int CustomerType { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string FamilyName { get; set; }
        public string CompanyName { get; set; }
        public string TaxOfficeCode { get; set; }
        public string TaxNumber { get; set; }
        public string Phone { get; set; }
        public string EMail { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string District { get; set; }
        public string Neighborhood { get; set; }
        public string Address { get; set; }
        public string ExpenditureTaxNumber { get; set; }
        public string PayeeFinancialAccount { get; set; }

        /// <summary>null ise gecerli; aksi halde hata mesaji.</summary>
        public string Validate()
        {
            // Checks run in a fixed order and the first failure is returned, so a record with a
            // bad type and a bad tax number only reports the type.
            if (CustomerType != TypeIndividual && CustomerType != TypeCorporate && CustomerType != TypePublic)
                return "Müşteri tipi seçiniz.";

            if (CustomerType == TypeIndividual)
            {
                // Individuals need exactly 11 ASCII digits; corporate and public customers fall to
                // the else branch and need exactly 10.
                if (!IsDigits(TaxNumber, 11))
                    return "T.C. Kimlik Numarası 11 haneli rakam olmalıdır.";
                if (string.IsNullOrWhiteSpace(FirstName))
                    return "Ad zorunludur.";
                if (string.IsNullOrWhiteSpace(FamilyName))
                    return "Soyad zorunludur.";
            }
            else
            {
                if (!IsDigits(TaxNumber, 10))
                    return "Vergi Kimlik Numarası 10 haneli rakam olmalıdır.";
                if (string.IsNullOrWhiteSpace(CompanyName))
                    return CustomerType == TypePublic ? "Kurum ünvanı zorunludur." : "Firma ünvanı zorunludur.";
            }

            // Runs after the tax number and title checks, so a public customer must pass both the
            // 10-digit VKN rule and these extra checks.
            if (CustomerType == TypePublic)
            {
                if (!IsDigits(ExpenditureTaxNumber, 10))
                    return "Harcama Birimi VKN 10 haneli rakam olmalıdır.";
                // Whitespace is removed and letters uppercased before the check, so " tr12 3456
                // ..." is tested as "TR123456...".
                var iban = NormalizeIban(PayeeFinancialAccount);
                if (!IsTrIban(iban))
                    return "IBAN TR ile başlamalı ve 26 karakter olmalıdır.";
                // Validate writes the normalized IBAN back into the record, so a caller that skips
                // Validate sends the IBAN exactly as typed.
                PayeeFinancialAccount = iban;
            }

            // An empty email passes; a non-empty one fails when '@' is missing (IndexOf gives -1)
            // or is the first character (index 0).
            if (!string.IsNullOrWhiteSpace(EMail) && EMail.IndexOf('@') < 1)
                return "E-posta adresi geçersiz.";

            return null;
        }

        /// <summary>
        /// Any CustomerType other than 1 or 2 takes the final branch and gets the public-only keys,
        /// so this is meant to be called on a record that passed Validate.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> ToRequestObject()
        {
            var obj = new System.Collections.Generic.Dictionary<string, object>();
            obj["CustomerType"] = CustomerType;
            if (CustomerType == TypeIndividual)
            {
                obj["FirstName"] = TextOrEmpty(FirstName);
                obj["MiddleName"] = TextOrEmpty(MiddleName);
                obj["FamilyName"] = TextOrEmpty(FamilyName);
                obj["CompanyName"] = "";
                obj["TaxOfficeCode"] = TextOrEmpty(TaxOfficeCode);
                // TaxNumber is only null-guarded, not trimmed, unlike most text fields.
                obj["TaxNumber"] = TaxNumber ?? "";
                obj["Phone"] = TextOrEmpty(Phone);
                obj["EMail"] = TextOrEmpty(EMail);
                obj["Country"] = TextOrEmpty(Country);
                obj["City"] = TextOrEmpty(City);
                obj["District"] = TextOrEmpty(District);
                obj["Neighborhood"] = TextOrEmpty(Neighborhood);
                obj["Address"] = TextOrEmpty(Address);
            }
            else if (CustomerType == TypeCorporate)
            {
                obj["FirstName"] = "";
                // Optional corporate fields use NullIfEmpty, so blank values go out as null rather
                // than "" as in the individual branch.
                obj["MiddleName"] = NullIfEmpty(MiddleName);
                obj["FamilyName"] = NullIfEmpty(FamilyName);
                obj["CompanyName"] = TextOrEmpty(CompanyName);
                obj["TaxOfficeCode"] = TextOrEmpty(TaxOfficeCode);
                obj["TaxNumber"] = TaxNumber ?? "";
                obj["Phone"] = NullIfEmpty(Phone);
                obj["EMail"] = NullIfEmpty(EMail);
                obj["Country"] = TextOrEmpty(Country);
                obj["City"] = TextOrEmpty(City);
                obj["District"] = TextOrEmpty(District);
                obj["Neighborhood"] = NullIfEmpty(Neighborhood);
                obj["Address"] = NullIfEmpty(Address);
            }
            else
            {
                obj["FirstName"] = "";
                obj["MiddleName"] = TextOrEmpty(MiddleName);
                obj["FamilyName"] = TextOrEmpty(FamilyName);
                obj["CompanyName"] = TextOrEmpty(CompanyName);
                obj["TaxOfficeCode"] = TextOrEmpty(TaxOfficeCode);
                obj["TaxNumber"] = TaxNumber ?? "";
                obj["Phone"] = NullIfEmpty(Phone);
                obj["EMail"] = NullIfEmpty(EMail);
                obj["Country"] = TextOrEmpty(Country);
                obj["City"] = TextOrEmpty(City);
                obj["District"] = TextOrEmpty(District);
                obj["Neighborhood"] = TextOrEmpty(Neighborhood);
                obj["Address"] = TextOrEmpty(Address);
                // Only this branch adds ExpenditureTaxNumber and PayeeFinancialAccount; the other
                // two types omit the keys.
                obj["ExpenditureTaxNumber"] = ExpenditureTaxNumber ?? "";
                obj["PayeeFinancialAccount"] = PayeeFinancialAccount ?? "";
            }
            return obj;
        }

        /// <summary>
        /// Only '0' to '9' count, so full-width or other Unicode digits fail; null, empty or wrong
        /// length also return false. "12345678901" with length 11 is true.
        /// </summary>
        public static bool IsDigits(string value, int length)
        {
            if (string.IsNullOrEmpty(value) || value.Length != length) return false;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] < '0' || value[i] > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// Strips every character that is not an ASCII digit, e.g. "123-45 6" becomes "123456";
        /// null or empty gives "".
        /// </summary>
        public static string DigitsOnly(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] >= '0' && value[i] <= '9') sb.Append(value[i]);
            }
            return sb.Length == 0 ? "" : sb.ToString();
        }

        public static string NormalizeIban(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return Regex.Replace(value, @"\s+", "").ToUpperInvariant();
        }

        /// <summary>
        /// The prefix compare is ordinal, so only uppercase "TR" passes, and NormalizeIban must run
        /// first; the remaining 24 characters must be ASCII digits.
        /// </summary>
        public static bool IsTrIban(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 26) return false;
            if (!value.StartsWith("TR", StringComparison.Ordinal)) return false;
            for (int i = 2; i < value.Length; i++)
            {
                if (value[i] < '0' || value[i] > '9') return false;
            }
            return true;
        }

        private static string TextOrEmpty(string value)
        {
            // Whitespace-only input trims to "", so it is sent as an empty string.
            return value == null ? "" : value.Trim();
        }

        /// <summary>
        /// Returns object so that a dictionary entry can hold a real null; whitespace-only input
        /// counts as empty.
        /// </summary>
        private static object NullIfEmpty(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            return value.Trim();
        }
    }

    internal sealed class PavoCustomerPartyForm : Form
    {
        /// <summary>
        /// Each label and text box pair forms one row, and ApplyType shows, hides and positions
        /// that row as a unit.
        /// </summary>
        private readonly RadioButton _rbPerson;
        private readonly RadioButton _rbCompany;
        private readonly RadioButton _rbPublic;
        private readonly Label _lblTax;
        private readonly TextBox _txtTax;
        private readonly Label _lblFirst;
        private readonly TextBox _txtFirst;
        private readonly Label _lblFamily;
        private readonly TextBox _txtFamily;
        private readonly Label _lblCompany;
        private readonly TextBox _txtCompany;
        private readonly Label _lblTaxOffice;
        private readonly TextBox _txtTaxOffice;
        private readonly Label _lblSpend;
        private readonly TextBox _txtSpend;
        private readonly Label _lblIban;
        private readonly TextBox _txtIban;
        private readonly Button _btnStart;
        private readonly Button _btnCancel;

        /// <summary>
        /// Assigned only by TryAccept after Validate returns null, so it stays null when the dialog
        /// is cancelled or closed.
        /// </summary>
        public PavoCustomerParty Party { get; private set; }

        public PavoCustomerPartyForm()
        {
            Text = "Faturalı İşlem – Müşteri Bilgileri";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9.5f);
            ClientSize = new Size(520, 260);
            BackColor = Color.White;

            Controls.Add(Caption("Müşteri tipi", 16, 12));
            _rbPerson = Radio("Şahıs (TCKN)", 16, 32, true);
            _rbCompany = Radio("Tüzel Kişi (VKN)", 150, 32, false);
            _rbPublic = Radio("Kamu Kurumu (VKN)", 310, 32, false);
            // CheckedChanged fires on both the button that turns off and the one that turns on, so
            // ApplyType runs twice per switch; it only sets values from the current state, so the
            // repeat is harmless.
            _rbPerson.CheckedChanged += delegate { ApplyType(); };
            _rbCompany.CheckedChanged += delegate { ApplyType(); };
            _rbPublic.CheckedChanged += delegate { ApplyType(); };

            // MakeRow places every row at y=0; the ApplyType call at the end of the constructor
            // gives the rows their real positions.
            MakeRow("TCKN", out _lblTax, out _txtTax);
            _txtTax.MaxLength = 11;
            // The key filter only stops typed characters, so pasted text can still hold
            // non-digits, and BuildParty strips them with DigitsOnly.
            _txtTax.KeyPress += DigitsOnlyKeyPress;

            MakeRow("Ad", out _lblFirst, out _txtFirst);
            MakeRow("Soyad", out _lblFamily, out _txtFamily);
            MakeRow("Firma Ünvanı", out _lblCompany, out _txtCompany);
            MakeRow("Vergi Dairesi Kodu", out _lblTaxOffice, out _txtTaxOffice);
            MakeRow("Harcama Birimi VKN", out _lblSpend, out _txtSpend);
            _txtSpend.MaxLength = 10;
            _txtSpend.KeyPress += DigitsOnlyKeyPress;
            MakeRow("IBAN", out _lblIban, out _txtIban);
            // Allows up to 32 characters so that spaces can be typed between IBAN groups;
            // NormalizeIban removes them before the 26-character check.
            _txtIban.MaxLength = 32;
            _txtIban.CharacterCasing = CharacterCasing.Upper;

            _btnCancel = ActionButton("İPTAL", 148, 210, Color.WhiteSmoke, Color.Black);
            _btnStart = ActionButton("SATIŞI BAŞLAT", 328, 210, Color.FromArgb(31, 45, 61), Color.White);
            // Cancel closes the dialog directly, while Start has no DialogResult, so the dialog
            // stays open until TryAccept sets OK.
            _btnCancel.DialogResult = DialogResult.Cancel;
            _btnStart.Click += delegate { TryAccept(); };
            CancelButton = _btnCancel;
            // With AcceptButton set, pressing Enter raises the same click and runs the same
            // validation.
            AcceptButton = _btnStart;
            Controls.AddRange(new Control[] { _rbPerson, _rbCompany, _rbPublic, _lblTax, _txtTax,
                _lblFirst, _txtFirst, _lblFamily, _txtFamily, _lblCompany, _txtCompany,
                _lblTaxOffice, _txtTaxOffice, _lblSpend, _txtSpend, _lblIban, _txtIban, _btnCancel, _btnStart });
            ApplyType();
        }

        private void ApplyType()
        {
            bool person = _rbPerson.Checked;
            bool company = _rbCompany.Checked;
            bool spend = _rbPublic.Checked;
            _lblTax.Text = person ? "TCKN" : "VKN";
            _txtTax.MaxLength = person ? 11 : 10;
            // Lowering MaxLength does not shorten text that is already there, so an 11-digit TCKN
            // is cut to its first 10 digits when switching to a VKN type.
            if (!person && _txtTax.Text.Length > 10) _txtTax.Text = _txtTax.Text.Substring(0, 10);
            _lblCompany.Text = spend ? "Kurum Ünvanı" : "Firma Ünvanı";

            // Rows stack from y=64 at 32 pixels each. For a person, the tax, first name and family
            // name rows give row 160, the buttons sit at 172 and the height is 224. For a public
            // customer the tax, title, VKN and IBAN rows give 192, the buttons sit at 204 and the
            // height is 256.
            int row = 64;
            row = Place(row, true, _lblTax, _txtTax);
            row = Place(row, person, _lblFirst, _txtFirst);
            row = Place(row, person, _lblFamily, _txtFamily);
            row = Place(row, !person, _lblCompany, _txtCompany);
            row = Place(row, company, _lblTaxOffice, _txtTaxOffice);
            row = Place(row, spend, _lblSpend, _txtSpend);
            row = Place(row, spend, _lblIban, _txtIban);
            row += 12;
            _btnCancel.Top = row;
            _btnStart.Top = row;
            ClientSize = new Size(520, row + 52);
        }

        private static int Place(int y, bool visible, Label label, TextBox box)
        {
            label.Visible = visible;
            box.Visible = visible;
            // A hidden row returns y unchanged, so it takes no vertical space and the rows below
            // move up.
            if (!visible) return y;
            // The label sits 4 pixels lower than its box so that its text lines up with the text
            // inside the box.
            label.Top = y + 4;
            box.Top = y;
            return y + 32;
        }

        private void TryAccept()
        {
            var party = BuildParty();
            var error = party.Validate();
            // On a validation message the dialog stays open with its inputs unchanged, so the user
            // can correct them and retry.
            if (!string.IsNullOrEmpty(error))
            {
                MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Party = party;
            DialogResult = DialogResult.OK;
            Close();
        }

        private PavoCustomerParty BuildParty()
        {
            var party = new PavoCustomerParty();
            if (_rbCompany.Checked) party.CustomerType = PavoCustomerParty.TypeCorporate;
            else if (_rbPublic.Checked) party.CustomerType = PavoCustomerParty.TypePublic;
            else party.CustomerType = PavoCustomerParty.TypeIndividual;

            party.TaxNumber = PavoCustomerParty.DigitsOnly(_txtTax.Text);
            // Fields that belong to another type are blanked, so text typed before the type
            // changed is never copied into the record.
            party.FirstName = _rbPerson.Checked ? _txtFirst.Text : "";
            party.MiddleName = "";
            party.FamilyName = _rbPerson.Checked ? _txtFamily.Text : "";
            party.CompanyName = _rbPerson.Checked ? "" : _txtCompany.Text;
            party.TaxOfficeCode = _rbCompany.Checked ? _txtTaxOffice.Text : "";
            party.ExpenditureTaxNumber = _rbPublic.Checked ? PavoCustomerParty.DigitsOnly(_txtSpend.Text) : "";
            party.PayeeFinancialAccount = _rbPublic.Checked ? PavoCustomerParty.NormalizeIban(_txtIban.Text) : "";
            // The country is fixed and the contact and address fields are sent empty, because the
            // dialog has no inputs for them.
            party.Country = "Türkiye";
            party.City = "";
            party.District = "";
            party.Neighborhood = "";
            party.Address = "";
            party.Phone = "";
            party.EMail = "";
            return party;
        }

        private static void DigitsOnlyKeyPress(object sender, KeyPressEventArgs e)
        {
            // Control characters such as Backspace and Ctrl+V pass through, so editing and pasting
            // still work.
            if (char.IsControl(e.KeyChar)) return;
            if (e.KeyChar < '0' || e.KeyChar > '9') e.Handled = true;
        }

        private static Label Caption(string text, int x, int y)
        {
            return new Label { Text = text, AutoSize = true, Location = new Point(x, y), ForeColor = Color.FromArgb(60, 60, 60) };
        }

        private static void MakeRow(string text, out Label label, out TextBox box)
        {
            label = Caption(text, 16, 0);
            // The box starts at y=0 as a placeholder; Place assigns the real Top.
            box = new TextBox { Location = new Point(180, 0), Width = 320, Height = 24 };
        }

        private static RadioButton Radio(string text, int x, int y, bool on)
        {
            return new RadioButton { Text = text, AutoSize = true, Location = new Point(x, y), Checked = on };
        }

        private static Button ActionButton(string text, int x, int y, Color back, Color fore)
        {
            return new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(172, 34),
                BackColor = back,
                ForeColor = fore,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            };
        }
    }
}
