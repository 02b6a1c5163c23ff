/*
 * Decides whether the signed-in POS operator may perform an action, using dotted permission keys
 * grouped by screen area. Each check resolves CurrentDisplayName to an operator record through
 * PosOperatorStore, asks that record about the key, and appends one line to a permission debug
 * log. A blank name allows the action and a name with no matching operator denies it. Cart
 * quantity changes add an admin shortcut and a fallback to the sale key, backed by a local
 * database lookup cached for 30 seconds. Deny wraps a check with a warning dialog for UI handlers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Dapper;

namespace BrilaTro.Services
{
    /// <summary>Masa üstü POS işlem grubu anahtarları (DesktopSatis / DesktopUrun / DesktopOdeme / DesktopRapor / DesktopTanim / DesktopMenu).</summary>
    public static class DesktopPosPermissions
    {
        #region DesktopSatis

        public const string SatisYap = "DesktopSatis.SatisYap";
        public const string SatisIptal = "DesktopSatis.SatisIptal";
        public const string Iade = "DesktopSatis.Iade";
        public const string GenelIndirim = "DesktopSatis.GenelIndirim";
        public const string FiyatGor = "DesktopSatis.FiyatGor";
        public const string FiyatDegistir = "DesktopSatis.FiyatDegistir";
        public const string SepetiTemizle = "DesktopSatis.SepetiTemizle";
        public const string FisIptal = "DesktopSatis.FisIptal";
        /// <summary>
        /// The value of SepetMiktarDegistir is also queried verbatim against
        /// PosOperatorPermissions.PermissionKey, so it must match the stored key text exactly.
        /// </summary>
        public const string SepetMiktarDegistir = "DesktopSatis.SepetMiktarDegistir";
        public const string SepetFiyatDegistir = "DesktopSatis.SepetFiyatDegistir";

        #endregion

        #region DesktopMenu

        public const string Musteri = "DesktopMenu.Musteri";
        public const string Raporlar = "DesktopMenu.Raporlar";
        public const string Tanimlamalar = "DesktopMenu.Tanimlamalar";
        public const string MusteriTahsilat = "DesktopMenu.MusteriTahsilat";

        #endregion

        #region DesktopUrun

        public const string UrunEkran = "DesktopUrun.Ekran";
        public const string UrunEkle = "DesktopUrun.Ekle";
        public const string UrunDuzenle = "DesktopUrun.Duzenle";
        public const string UrunSil = "DesktopUrun.Sil";
        public const string FiyatGuncelle = "DesktopUrun.FiyatGuncelle";
        public const string FiyatlariGuncelle = "DesktopUrun.FiyatlariGuncelle";
        public const string BarkodYazdir = "DesktopUrun.BarkodYazdir";
        public const string RafEtiketiYazdir = "DesktopUrun.RafEtiketiYazdir";

        #endregion

        #region DesktopOdeme

        public const string Nakit = "DesktopOdeme.Nakit";
        public const string KrediKarti = "DesktopOdeme.KrediKarti";
        public const string Veresiye = "DesktopOdeme.Veresiye";
        public const string Parcali = "DesktopOdeme.Parcali";
        public const string FaturaKes = "DesktopOdeme.FaturaKes";

        #endregion

        #region DesktopRapor

        public const string GunSonu = "DesktopRapor.GunSonu";
        public const string UrunSatisRaporu = "DesktopRapor.UrunSatis";
        public const string DepartmanSatisRaporu = "DesktopRapor.DepartmanSatis";
        public const string KasaRaporu = "DesktopRapor.Kasa";
        public const string IptalSatislar = "DesktopRapor.IptalSatislar";
        public const string XRaporu = "DesktopRapor.XRaporu";
        public const string ZRaporu = "DesktopRapor.ZRaporu";
        public const string VardiyaAc = "DesktopRapor.VardiyaAc";
        public const string VardiyaKapat = "DesktopRapor.VardiyaKapat";
        public const string Vardiyalar = "DesktopRapor.Vardiyalar";

        #endregion

        #region DesktopTanim

        public const string UrunGruplari = "DesktopTanim.UrunGruplari";
        public const string HizliMenuGruplari = "DesktopTanim.HizliMenuGruplari";
        public const string HizliMenuUrunleri = "DesktopTanim.HizliMenuUrunleri";
        public const string KullaniciAyarlari = "DesktopTanim.KullaniciAyarlari";
        public const string TeraziAyarlari = "DesktopTanim.TeraziAyarlari";
        public const string YaziciAyarlari = "DesktopTanim.YaziciAyarlari";
        public const string YazarkasaAyarlari = "DesktopTanim.YazarkasaAyarlari";
        public const string RaporTanimlama = "DesktopTanim.RaporTanimlama";
        public const string Ayarlar = "DesktopTanim.Ayarlar";

        #endregion

        /// <summary>
        /// Cached answer to whether any local permission row uses the cart-quantity key. Null means
        /// unknown and forces a database query on the next fallback check.
        /// </summary>
        private static bool? _localDbHasCartQtyKey;
        /// <summary>
        /// UTC time of the last such query, which limits database reads to one per 30 seconds. For
        /// example, a check at 10:00:00 is reused until 10:00:30 and re-queried after that.
        /// </summary>
        private static DateTime _lastCartQtyKeyCheckUtc = DateTime.MinValue;

        /// <summary>
        /// Display name of the logged-in cashier. A blank or whitespace name counts as no session:
        /// Allows and AllowsCartQuantityChange then grant every key, and CurrentPersonnelCloudId
        /// returns null.
        /// </summary>
        public static string CurrentDisplayName { get; set; }

        public static bool Allows(string key)
        {
            var name = (CurrentDisplayName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                // With no session every action is permitted, and the check is still logged with
                // the source tag oturum-yok.
                LogCheck(key, null, true, "oturum-yok");
                return true;
            }

            // Nothing is cached in this class, so the operator is resolved again from the store on
            // every call.
            var op = PosOperatorStore.ResolveLoginOperator(name);
            if (op == null)
            {
                LogCheck(key, null, false, "personel-bulunamadi");
                return false;
            }

            var allowed = op.HasPermission(key);
            LogCheck(key, op, allowed, "PosOperatorPermissions");
            return allowed;
        }

        /// <summary>
        /// Writes one pipe-separated diagnostic line per check, holding a round-trip ISO timestamp,
        /// the operator's identifiers, the key, the source tag and the allow or deny result. Any
        /// exception, from the path lookup to the file write, is swallowed, so logging never
        /// changes the permission outcome.
        /// </summary>
        private static void LogCheck(string key, PosOperatorRecord op, bool allowed, string source)
        {
            try
            {
                var logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrilaTro",
                    "logs");
                // PermCount is 0 when there is no operator or no permission list. LastSync falls
                // back from LastPersonnelSyncAt to UpdatedAt, then to empty.
                var line = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:O} | [PermissionCheck] User={1} PersonelId={2} TenantId={3} FirmaId={4} Group={5} Key={6} Source={7} Result={8} PermCount={9} LastSync={10}{11}",
                    DateTime.Now,
                    CurrentDisplayName ?? "",
                    op != null ? (op.CloudPersonelId ?? "") : "",
                    op != null ? (op.TenantId ?? "") : "",
                    op != null ? (op.FirmaId ?? "") : "",
                    op != null ? (op.YetkiGrubuAdi ?? "") : "",
                    key ?? "",
                    source,
                    allowed ? "allow" : "deny",
                    op == null || op.Permissions == null ? 0 : op.Permissions.Count,
                    op != null ? (op.LastPersonnelSyncAt ?? op.UpdatedAt ?? "") : "",
                    Environment.NewLine);
                SafeFileLogger.AppendText(Path.Combine(logDir, "permission_debug.txt"), line);
            }
            catch
            {
                // tanılama logu POS akışını durdurmaz
            }
        }

        /// <summary>
        /// Grants the product-group screen if any of three keys allows it. The || operator stops at
        /// the first true, so a user holding UrunGruplari produces one log line and a user holding
        /// none produces three.
        /// </summary>
        public static bool AllowsUrunGruplariScreen()
        {
            return Allows(UrunGruplari) || Allows(UrunEkran) || Allows(Tanimlamalar);
        }

        /// <summary>
        /// True if any of eleven keys allows it, including the product-screen and shelf-label keys
        /// from other groups. With no session the first call already returns true, so only one line
        /// is logged.
        /// </summary>
        public static bool AllowsAnyDefinitionScreen()
        {
            return Allows(UrunGruplari) ||
                   Allows(HizliMenuGruplari) ||
                   Allows(HizliMenuUrunleri) ||
                   Allows(KullaniciAyarlari) ||
                   Allows(TeraziAyarlari) ||
                   Allows(YaziciAyarlari) ||
                   Allows(YazarkasaAyarlari) ||
                   Allows(RaporTanimlama) ||
                   Allows(Ayarlar) ||
                   Allows(UrunEkran) ||
                   Allows(RafEtiketiYazdir);
        }

        /// <summary>
        /// Forgets the cached key-presence answer, so the next fallback check queries the database
        /// regardless of the 30-second window. The timestamp is left unchanged because a null cache
        /// already forces the query.
        /// </summary>
        public static void InvalidateCartQtyCache()
        {
            _localDbHasCartQtyKey = null;
        }

        /// <summary>Sepet miktar arttır/azalt yetkisi.</summary>
        public static bool AllowsCartQuantityChange()
        {
            var name = (CurrentDisplayName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                LogCheck(SepetMiktarDegistir, null, true, "oturum-yok");
                return true;
            }

            var op = PosOperatorStore.ResolveLoginOperator(name);
            if (op == null)
            {
                LogCheck(SepetMiktarDegistir, null, false, "personel-bulunamadi");
                return false;
            }

            // The AuthSuperAdmin entry or the IsAdmin flag grants quantity changes before the
            // specific key is consulted.
            if (op.Permissions.Contains("AuthSuperAdmin") || op.IsAdmin)
            {
                LogCheck(SepetMiktarDegistir, op, true, "AuthSuperAdmin/Admin");
                return true;
            }

            if (op.HasPermission(SepetMiktarDegistir))
            {
                LogCheck(SepetMiktarDegistir, op, true, "PosOperatorPermissions");
                return true;
            }

            // Eski kayıtlarda sepet miktar anahtarı hiç yoksa SatisYap yetkisi yeterli sayılır.
            if (CheckLegacyCartQuantityFallback(op))
            {
                LogCheck(SepetMiktarDegistir, op, true, "LegacyFallback-SatisYap");
                return true;
            }

            // Reaching here means the operator lacks the key and either cannot sell or the local
            // table does contain the cart-quantity key for some operator.
            LogCheck(SepetMiktarDegistir, op, false, "PosOperatorPermissions");
            return false;
        }

        /// <summary>Sepet satır fiyat düzenle; tek yetki kaynağı PosOperatorPermissions.</summary>
        public static bool AllowsCartPriceChange()
        {
            // Unlike quantity changes, price edits get no admin or SatisYap shortcut in this
            // class; the result is exactly what Allows returns.
            return Allows(SepetFiyatDegistir);
        }

        /// <summary>
        /// Returns true only when the operator holds SatisYap and the local PosOperatorPermissions
        /// table has no row at all with the cart-quantity key. For example, an operator with
        /// SatisYap and a count of 0 gets true, while a count of 3 gives false.
        /// </summary>
        private static bool CheckLegacyCartQuantityFallback(PosOperatorRecord op)
        {
            if (op == null || !op.HasPermission(SatisYap))
            {
                return false;
            }

            try
            {
                // Re-queries when nothing is cached or the last query is more than 30 seconds old.
                if (_localDbHasCartQtyKey == null ||
                    (DateTime.UtcNow - _lastCartQtyKeyCheckUtc).TotalSeconds > 30)
                {
                    using (var cn = Data.LocalDbContext.CreateOpenConnection())
                    {
                        // COUNT(1) yields 0 or more, and only whether it is positive is kept.
                        var count = cn.ExecuteScalar<int>(
                            "SELECT COUNT(1) FROM PosOperatorPermissions WHERE PermissionKey = @key LIMIT 1",
                            new { key = SepetMiktarDegistir });
                        _localDbHasCartQtyKey = count > 0;
                        _lastCartQtyKeyCheckUtc = DateTime.UtcNow;
                    }
                }

                // Only a definite false enables the fallback. A cached true, or a null left by a
                // failed first query, falls through to deny.
                if (_localDbHasCartQtyKey == false)
                {
                    return true;
                }
            }
            catch
            {
            }

            // Any database error also ends here and denies the fallback, leaving the earlier
            // cached value and timestamp untouched.
            return false;
        }

        /// <summary>
        /// Returns the current operator's cloud personnel Guid after trimming the stored id. It
        /// returns null when there is no session or no matching operator, or when the id is blank,
        /// unparsable or Guid.Empty.
        /// </summary>
        public static Guid? CurrentPersonnelCloudId()
        {
            var name = (CurrentDisplayName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                return null;
            }

            var op = PosOperatorStore.ResolveLoginOperator(name);
            if (op == null || string.IsNullOrWhiteSpace(op.CloudPersonelId))
            {
                return null;
            }

            return Guid.TryParse(op.CloudPersonelId.Trim(), out var guid) && guid != Guid.Empty
                ? guid
                : (Guid?)null;
        }

        /// <summary>
        /// Returns true when the action is denied, after a warning built from actionName, so
        /// callers stop on true. An allowed key returns false without any dialog.
        /// </summary>
        public static bool Deny(IWin32Window owner, string key, string actionName)
        {
            if (Allows(key))
            {
                return false;
            }

            TortadorMessageBox.Show(
                owner,
                actionName + " için yetkiniz bulunmuyor.",
                "Yetki Hatası",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return true;
        }
    }
}
