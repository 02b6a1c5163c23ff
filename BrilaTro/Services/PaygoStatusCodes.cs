/*
 * Turns the raw result strings returned by the PayGo ECR into yes/no checks and Turkish user
 * messages. Every check first trims the status, turning null into empty, and then compares it to a
 * code without regard to case. Describe picks a message branch from the upper-cased operation
 * name. An empty status is handled first and reported as "no reply from the device". Report,
 * VAT-rate and department commands are judged by a looser rule: the status must end in "00" and
 * must not be "1700".
 */
using System.Globalization;

namespace BrilaTro.Services
{
    /// <summary>
    /// PayGo ECR yanıt kodları (sonuç + HAL2). Başarı için genelde HAL2 = "00".
    /// </summary>
    public static class PaygoStatusCodes
    {
        // Bağlantı sonucu
        /// <summary>Bağlantı kuruldu — eşleştirme yapılmalı (sonuç "1101").</summary>
        public const string ConnectNeedsPair1101 = "1101";
        /// <summary>Bağlantı + eşleştirme tamam (sonuç "1100").</summary>
        public const string ConnectPaired1100 = "1100";
        /// <summary>
        /// These aliases hold the same values as ConnectNeedsPair1101 and ConnectPaired1100, so
        /// checking against either name matches the same status string.
        /// </summary>
        public const string ConnectOk1101 = ConnectNeedsPair1101;
        public const string ConnectOk1100 = ConnectPaired1100;
        /// <summary>
        /// Describe returns this message when a connect call gets "1101", with the raw code
        /// appended in parentheses.
        /// </summary>
        public const string PairRequiredUserMessage = "Yazarkasa eşleşmesi bulunamadı. Lütfen Ayarlar > PayGo bölümünden eşleştirme yapınız.";
        public const string PairOk = "1000";

        // Kasiyer & mod
        public const string CashierLoginOk = "2100";
        /// <summary>
        /// "21CB" and "0067" have no helper method; only Describe's cashier-login branch and
        /// receipt-void branch test for them.
        /// </summary>
        public const string CashierPwdWrong = "21CB";
        public const string NeedRePair = "0067";
        public const string CashierLogoutOk = "3100";
        public const string ChangeEcrModeOk = "3300";
        /// <summary>Kasiyer girişi gerekli (1700).</summary>
        public const string NeedCashierLogin = "1700";

        // Ödeme
        public const string PaymentOk = "2800";
        /// <summary>Ödeme alındı, kalan tutar var.</summary>
        public const string PaymentRemainOk = "2600";
        /// <summary>Ödeme alınamadı.</summary>
        public const string PaymentNotTaken = "2601";
        /// <summary>Yazarkasa kağıdı bitti.</summary>
        public const string PaperOut2802 = "2802";
        /// <summary>Yazarkasa kağıdı bitti.</summary>
        public const string PaperOut2702 = "2702";
        public const string PaperOutCaption = "Dikkat — Yazarkasa Kağıdı Bitti";

        // Fiş iptal
        public const string ReceiptVoidOk = "2400";

        /// <summary>
        /// Null becomes empty and surrounding whitespace is removed, so " 2800 " and "2800" are
        /// treated as the same code.
        /// </summary>
        public static string Normalize(string status) => (status ?? string.Empty).Trim();

        /// <summary>
        /// Both sides are normalized and letters are compared ignoring case, so "21cb" equals
        /// CashierPwdWrong.
        /// </summary>
        public static bool Eq(string status, string code) =>
            string.Equals(Normalize(status), Normalize(code), System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True for both "1100" and "1101", meaning the link is up whether or not pairing is done;
        /// IsConnectSuccess accepts only "1100".
        /// </summary>
        public static bool IsConnectLinkUp(string status)
        {
            string s = Normalize(status);
            if (s.Length == 0)
                return false;
            return Eq(s, ConnectPaired1100) || Eq(s, ConnectNeedsPair1101);
        }

        /// <summary>a) Sonuç "1101" — bağlantı kuruldu, eşleştirme yapılmalı.</summary>
        public static bool IsConnectNeedsPairing(string status) => Eq(status, ConnectNeedsPair1101);

        /// <summary>b) Sonuç "1100" — bağlantı + eşleştirme tamam.</summary>
        public static bool IsConnectPaired(string status) => Eq(status, ConnectPaired1100);

        /// <summary>Yalnızca 1100 başarı sayılır.</summary>
        public static bool IsConnectSuccess(string status) => IsConnectPaired(status);
        public static bool IsPairSuccess(string status) => Eq(status, PairOk);
        public static bool IsCashierLoginSuccess(string status) => Eq(status, CashierLoginOk);
        public static bool IsCashierLogoutSuccess(string status) => Eq(status, CashierLogoutOk);
        public static bool IsPaymentSuccess(string status) => Eq(status, PaymentOk);
        public static bool IsPaymentRemainSuccess(string status) => Eq(status, PaymentRemainOk);
        /// <summary>
        /// True for "2800" and for "2600" alike, so a caller that needs to know whether a balance
        /// remains must also check IsPaymentRemainSuccess or the remaining amount.
        /// </summary>
        public static bool IsPaymentAccepted(string status) => IsPaymentSuccess(status) || IsPaymentRemainSuccess(status);
        public static bool IsPaymentNotTaken(string status) => Eq(status, PaymentNotTaken);

        /// <summary>REMAINAMOUNT sıfır veya altı = kalan yok.</summary>
        public static bool IsRemainAmountSettled(decimal remainAmount) => remainAmount <= 0m;

        /// <summary>Bakiye var ama ödeme alındı — kullanıcı mesajı.</summary>
        public static string RemainAmountPendingMessage(decimal remainAmount)
        {
            // The amount is formatted in Turkish style with two decimals, so 1234.5 becomes
            // "1.234,50 TL".
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            // A zero or negative amount leaves balance empty, which selects the generic message
            // without a figure.
            string balance = remainAmount > 0m
                ? remainAmount.ToString("N2", tr) + " TL"
                : string.Empty;
            return string.IsNullOrEmpty(balance)
                ? "Ödeme alındı, kalan bakiye var. Lütfen ödemeye devam edin."
                : "Ödeme alındı. Kalan bakiye: " + balance + ". Lütfen ödemeye devam edin.";
        }
        /// <summary>
        /// Either of the two paper-out codes counts, so callers need only this single check.
        /// </summary>
        public static bool IsPaperOut(string status) => Eq(status, PaperOut2802) || Eq(status, PaperOut2702);
        public static bool IsReceiptVoidSuccess(string status) => Eq(status, ReceiptVoidOk);
        public static bool IsChangeEcrModeSuccess(string status) => Eq(status, ChangeEcrModeOk);
        public static bool NeedsCashierLogin(string status) => Eq(status, NeedCashierLogin);

        /// <summary>
        /// Rapor / zaman ayarı komutları: sonuç HAL2 "00" ile biterse başarılı sayılır (1700 hariç).
        /// </summary>
        public static bool IsPrintReportSuccess(string status)
        {
            // "1700" also ends in "00", so it is ruled out here before the suffix test; otherwise
            // a login-required reply would count as success.
            string s = Normalize(status);
            if (s.Length == 0 || NeedsCashierLogin(s))
                return false;
            // Traced: "3500" gives true, "1700" gives false (excluded above), and "0" gives false
            // because it is shorter than two characters.
            return s.Length >= 2 && s.EndsWith("00", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Operasyon + ham durum kodundan kullanıcı dostu açıklama.</summary>
        public static string Describe(string operation, string status)
        {
            string s = Normalize(status);
            // Only the operation is upper-cased, so "pair" matches case "PAIR"; the status keeps
            // its case because Eq already ignores it.
            string op = Normalize(operation).ToUpperInvariant();

            // An empty status means the device gave no result. It is handled before the main
            // switch, so each operation gets a "no response" message instead of a failure message
            // that would quote an empty code.
            if (s.Length == 0)
            {
                switch (op)
                {
                    case "CONNECT":
                    case "OPENPORT":
                    case "OPEN":
                        return "Yazarkasa bulunamadı veya yanıt vermiyor. " +
                               "Cihazın açık, bağlı ve doğru COM portunda olduğundan emin olun.";
                    case "ESLESTIR":
                    case "PAIR":
                        return "Yazarkasa bulunamadı; eşleştirme yanıtı alınamadı.";
                    case "KASIYER":
                    case "LOGIN":
                    case "CASHIERLOGIN":
                        return "Yazarkasa yanıt vermedi; kasiyer girişi yapılamadı.";
                    default:
                        // For unknown operations the trimmed operation name is quoted, or the word
                        // "işlem" when the name is blank.
                        return "Yazarkasa yanıt vermedi (" + (string.IsNullOrWhiteSpace(operation) ? "işlem" : operation.Trim()) + ").";
                }
            }

            switch (op)
            {
                case "CONNECT":
                case "OPENPORT":
                case "OPEN":
                    // "1100" is checked before "1101", and any other code counts as a failed
                    // connection.
                    if (IsConnectPaired(s)) return "Bağlantı başarılı, eşleştirme mevcut. (" + s + ")";
                    if (IsConnectNeedsPairing(s)) return PairRequiredUserMessage + " (" + s + ")";
                    return "Yazarkasa bağlantısı başarısız. Durum: " + s;

                case "ESLESTIR":
                case "PAIR":
                    if (IsPairSuccess(s)) return "Eşleştirme başarılı. (" + s + ")";
                    return "Eşleştirme başarısız. Durum: " + s;

                case "KASIYER":
                case "LOGIN":
                case "CASHIERLOGIN":
                    if (IsCashierLoginSuccess(s)) return "Kasiyer girişi başarılı. (" + s + ")";
                    // Success is tested first, then the two specific failure codes; anything else
                    // gets the generic failure text with the raw code.
                    if (Eq(s, CashierPwdWrong)) return "Kasiyer şifresi hatalı. (" + s + ")";
                    if (Eq(s, NeedRePair))       return "Cihazı yeniden eşleştirin. (" + s + ")";
                    return "Kasiyer girişi başarısız. Durum: " + s;

                case "LOGOUT":
                case "CASHIERLOGOUT":
                    if (IsCashierLogoutSuccess(s)) return "Kasiyer çıkışı başarılı. (" + s + ")";
                    return "Kasiyer çıkışı tamamlanamadı. Durum: " + s;

                case "PAYMENT":
                case "NAKIT":
                case "KREDI":
                case "YEMEK":
                case "FATURA":
                    if (IsPaymentSuccess(s)) return "İşlem başarılı. (" + s + ")";
                    if (IsPaymentRemainSuccess(s)) return "Ödeme alındı, kalan bakiye var. (" + s + ")";
                    if (IsPaymentNotTaken(s)) return "Ödeme alınamadı. Durum: " + s;
                    // Paper-out is tested only after the payment codes. Its multi-line message is
                    // returned without the raw code.
                    if (IsPaperOut(s)) return PaperOutUserMessage;
                    return "İşlem başarısız. Durum: " + s;

                case "FISIPTAL":
                case "VOID":
                case "IPTAL":
                    if (IsReceiptVoidSuccess(s)) return "Fiş iptal işlemi başarılı. (" + s + ")";
                    if (Eq(s, NeedRePair)) return "Cihazı yeniden eşleştirin. (" + s + ")";
                    return "Fiş iptal edilemedi. Durum: " + s;

                case "DEPLIST":
                case "GETDEPLIST":
                    if (s.Length == 0) return "Departman listesi alınamadı.";
                    return "Departman listesi — Durum: " + s;

                case "VATRATES":
                case "GETVATRATES":
                    // Same "ends in 00" rule as reports, including the 1700 exclusion.
                    if (s.Length >= 2 && !NeedsCashierLogin(s) && s.EndsWith("00", System.StringComparison.OrdinalIgnoreCase))
                        return "KDV oranları alındı. (" + s + ")";
                    return "KDV oranları alınamadı. Durum: " + s;

                case "SETDEP":
                case "SETDEPLIST":
                    // Same suffix test as VATRATES. Here a "1700" reply gets the plain failure
                    // text, because this branch has no separate cashier-login message.
                    if (s.Length >= 2 && !NeedsCashierLogin(s) && s.EndsWith("00", System.StringComparison.OrdinalIgnoreCase))
                        return "Kısım yazarkasaya gönderildi. (" + s + ")";
                    return "Kısım gönderilemedi. Durum: " + s;

                case "ECRMODE":
                case "CHANGEECR":
                    // "3300" means success; "1700" gets the cashier-login message; any other code
                    // falls to the failure text.
                    if (IsChangeEcrModeSuccess(s))
                        return "Yazarkasa modu değiştirildi. (" + s + ")";
                    if (NeedsCashierLogin(s))
                        return "Kasiyer girişi gerekli. (" + s + ")";
                    return "Yazarkasa modu değiştirilemedi. Durum: " + s;

                case "XREPORT":
                case "ZREPORT":
                case "REPORT":
                    // Test order is success, then cashier login, then paper out. "1700" cannot
                    // reach success because IsPrintReportSuccess excludes it.
                    if (IsPrintReportSuccess(s))
                        return "Rapor yazarkasaya gönderildi. (" + s + ")";
                    if (NeedsCashierLogin(s))
                        return "Kasiyer girişi gerekli. (" + s + ")";
                    if (IsPaperOut(s))
                        return PaperOutUserMessage;
                    return "Rapor yazarkasaya gönderilemedi. Durum: " + s;

                default:
                    // The operation is echoed as given, without trimming, followed by the
                    // normalized status.
                    return operation + " — Durum: " + s;
            }
        }

        /// <summary>Kağıt bitti — kullanıcı mesajı.</summary>
        public static readonly string PaperOutUserMessage =
            "Yazarkasa kağıdı tükenmiştir." + System.Environment.NewLine + System.Environment.NewLine +
            "Lütfen yeni kağıt rulosunu takınız." + System.Environment.NewLine +
            "Tamam'a bastıktan sonra yazarkasanın mevcut fişi basmasını bekleyiniz.";
    }
}
