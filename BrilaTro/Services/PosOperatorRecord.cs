/*
 * Holds one POS operator: identity, cloud and branch links, login data and a permission set.
 * Permission checks go through HasPermission and HasAnyPermission, which trim the key and look it
 * up in the Permissions set, with the super-admin key granting everything. The Auth properties are
 * views over that set. A getter usually accepts several key spellings, newer and legacy, while a
 * setter writes one or two of them and, through SetCanonicalPermission, removes old aliases.
 * Because getters and setters do not always cover the same keys, writing a flag does not always
 * change what it reads.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrilaTro.Services
{
    public sealed class PosOperatorRecord
    {
        public int Id { get; set; }
        public string UserCode { get; set; }
        public string DisplayName { get; set; }
        public string Pin { get; set; }
        public string? CloudPersonelId { get; set; }
        public string? CloudKullaniciId { get; set; }
        public string? YetkiGrubuAdi { get; set; }
        public string? Rol { get; set; }
        public string? PinHash { get; set; }
        public bool AllowDesktopLogin { get; set; }

        /// <summary>
        /// Role and group names are compared case-insensitively. Either field alone can make the
        /// operator an admin. This flag does not feed HasPermission.
        /// </summary>
        [JsonIgnore]
        public bool IsAdmin =>
            string.Equals(Rol, "Admin", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Rol, "Yönetici", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(YetkiGrubuAdi, "Yönetici", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(YetkiGrubuAdi, "Admin", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Not serialized, so it must be filled from elsewhere after the record is loaded. Keys are
        /// compared ignoring case.
        /// </summary>
        [JsonIgnore]
        public HashSet<string> Permissions { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only trims and turns null into an empty string; case is left to the set's comparer. For
        /// example " kasa.gunsonu " becomes "kasa.gunsonu" and still matches a stored
        /// "Kasa.GunSonu".
        /// </summary>
        private static string NormalizePermissionKey(string? key)
            => (key ?? string.Empty).Trim();

        /// <summary>
        /// A blank key is refused before the super-admin check, so even a super admin gets false
        /// for "" or null. The case-insensitive match holds only while Permissions keeps the
        /// comparer it starts with; a set assigned through the setter brings its own comparer.
        /// </summary>
        public bool HasPermission(string key)
        {
            key = NormalizePermissionKey(key);
            if (key.Length == 0) return false;
            // AuthSuperAdmin grants every non-blank key.
            if (Permissions.Contains("AuthSuperAdmin")) return true;
            return Permissions.Contains(key);
        }

        /// <summary>
        /// Returns on the first key found. Null or blank entries are skipped, so they do not make
        /// the whole call fail.
        /// </summary>
        public bool HasAnyPermission(params string[] keys)
        {
            // The super-admin check runs before the key check, so a super admin gets true even
            // when no keys are passed.
            if (Permissions.Contains("AuthSuperAdmin")) return true;
            if (keys == null || keys.Length == 0) return false;
            foreach (var rawKey in keys)
            {
                var key = NormalizePermissionKey(rawKey);
                if (key.Length > 0 && Permissions.Contains(key)) return true;
            }
            return false;
        }

        /// <summary>
        /// Stores the trimmed key. Adding a key already present or removing one that is absent
        /// changes nothing, and a blank key is ignored in both cases.
        /// </summary>
        public void SetPermission(string key, bool value)
        {
            key = NormalizePermissionKey(key);
            if (key.Length == 0) return;
            if (value) Permissions.Add(key);
            else Permissions.Remove(key);
        }

        /// <summary>
        /// Removes every legacy alias before setting the canonical key. Clearing a permission
        /// therefore also clears old spellings that HasAnyPermission would still accept. Granting
        /// it stores only the canonical key.
        /// </summary>
        public void SetCanonicalPermission(string canonicalKey, bool value, params string[] legacyAliases)
        {
            // With null aliases only the canonical key is set, as AuthFiyatGor does.
            if (legacyAliases != null)
            {
                foreach (var legacyKey in legacyAliases)
                {
                    var normalized = NormalizePermissionKey(legacyKey);
                    if (normalized.Length > 0)
                        Permissions.Remove(normalized);
                }
            }

            // The canonical key is written after the removals, so an alias equal to it in any case
            // does not undo a grant.
            SetPermission(canonicalKey, value);
        }

        /// <summary>
        /// These setters write both keys the getter checks, so clearing the flag makes it read
        /// false unless AuthSuperAdmin is held.
        /// </summary>
        public bool AuthKullaniciAyarlari { get => HasAnyPermission("DesktopTanim.KullaniciAyarlari", "Ayarlar.Goruntule"); set { SetPermission("DesktopTanim.KullaniciAyarlari", value); SetPermission("Ayarlar.Goruntule", value); } }
        public bool AuthTeraziAyarlari { get => HasAnyPermission("DesktopTanim.TeraziAyarlari", "AuthTeraziAyarlari"); set { SetPermission("DesktopTanim.TeraziAyarlari", value); SetPermission("AuthTeraziAyarlari", value); } }
        public bool AuthYaziciAyarlari { get => HasAnyPermission("DesktopTanim.YaziciAyarlari", "AuthYaziciAyarlari"); set { SetPermission("DesktopTanim.YaziciAyarlari", value); SetPermission("AuthYaziciAyarlari", value); } }
        public bool AuthYazarkasaAyarlari { get => HasAnyPermission("DesktopTanim.YazarkasaAyarlari", "AuthYazarkasaAyarlari"); set { SetPermission("DesktopTanim.YazarkasaAyarlari", value); SetPermission("AuthYazarkasaAyarlari", value); } }
        public bool AuthRaporGor { get => HasAnyPermission("DesktopMenu.Raporlar", "Raporlar.Goruntule"); set { SetPermission("DesktopMenu.Raporlar", value); SetPermission("Raporlar.Goruntule", value); } }
        public bool AuthSistemAyarlari { get => HasPermission("Ayarlar.Duzenle"); set => SetPermission("Ayarlar.Duzenle", value); }

        /// <summary>
        /// The getter accepts either the canonical key or the legacy key, while the setter writes
        /// only the canonical one.
        /// </summary>
        public bool AuthUrunEkle { get => HasAnyPermission("Stok.Ekle", "Urunler.Ekle"); set => SetCanonicalPermission("Stok.Ekle", value, "Urunler.Ekle"); }
        public bool AuthUrunDuzenle { get => HasAnyPermission("Stok.Duzenle", "Urunler.Duzenle"); set => SetCanonicalPermission("Stok.Duzenle", value, "Urunler.Duzenle"); }
        /// <summary>
        /// The setter reaches all three keys the getter checks: it writes DesktopUrun.Sil and
        /// Stok.Sil and removes Urunler.Sil.
        /// </summary>
        public bool AuthUrunSil { get => HasAnyPermission("DesktopUrun.Sil", "Stok.Sil", "Urunler.Sil"); set { SetPermission("DesktopUrun.Sil", value); SetCanonicalPermission("Stok.Sil", value, "Urunler.Sil"); } }
        public bool AuthUrunKarti { get => HasAnyPermission("Stok.Goruntule", "Urunler.Goruntule"); set => SetCanonicalPermission("Stok.Goruntule", value, "Urunler.Goruntule"); }
        /// <summary>
        /// These two keys have the same names as their properties and no aliases.
        /// </summary>
        public bool AuthStokGor { get => HasPermission("AuthStokGor"); set => SetPermission("AuthStokGor", value); }
        public bool AuthStokDuzelt { get => HasPermission("AuthStokDuzelt"); set => SetPermission("AuthStokDuzelt", value); }

        /// <summary>
        /// Clearing this flag also removes Satis.SatisYap. AuthSepetteUrunSil writes that key and
        /// the payment flags below read it, so those can turn false along with this one.
        /// </summary>
        public bool AuthSatisYap { get => HasAnyPermission("Satis.SatisYap", "AuthSatisYap"); set => SetCanonicalPermission("Satis.SatisYap", value, "AuthSatisYap"); }
        /// <summary>
        /// Shares the Satis.SatisIptal key with AuthSatisIptal. Setting AuthSepetSil to false
        /// clears AuthSatisIptal too, while setting AuthSatisIptal to true makes AuthSepetSil read
        /// true.
        /// </summary>
        public bool AuthSepetSil { get => HasAnyPermission("DesktopSatis.SepetiTemizle", "Satis.SatisIptal", "Satis.SepetSil", "Satis.SepetTemizle"); set { SetPermission("DesktopSatis.SepetiTemizle", value); SetCanonicalPermission("Satis.SatisIptal", value, "Satis.SepetSil", "Satis.SepetTemizle"); } }
        /// <summary>
        /// The setter writes Satis.SatisYap, which also grants selling and the payment types below.
        /// Satis.SatisIptal still grants this flag after it is cleared.
        /// </summary>
        public bool AuthSepetteUrunSil { get => HasAnyPermission("DesktopSatis.SatisIptal", "Satis.SatisYap", "Satis.SatisIptal", "Satis.SepetteUrunSil"); set { SetPermission("DesktopSatis.SatisIptal", value); SetCanonicalPermission("Satis.SatisYap", value, "Satis.SepetteUrunSil"); } }
        public bool AuthIndirimYap { get => HasAnyPermission("DesktopSatis.GenelIndirim", "Satis.IndirimYap"); set { SetPermission("DesktopSatis.GenelIndirim", value); SetPermission("Satis.IndirimYap", value); } }
        public bool AuthManuelFiyat { get => HasPermission("AuthManuelFiyat"); set => SetPermission("AuthManuelFiyat", value); }
        /// <summary>
        /// The setter writes the desktop and Satis keys and removes the Urunler alias, covering all
        /// three keys the getter reads.
        /// </summary>
        public bool AuthFiyatDegistir { get => HasAnyPermission("DesktopSatis.FiyatDegistir", "Satis.FiyatDegistir", "Urunler.FiyatDegistir"); set { SetPermission("DesktopSatis.FiyatDegistir", value); SetCanonicalPermission("Satis.FiyatDegistir", value, "Urunler.FiyatDegistir"); } }
        public bool AuthSatisIptal { get => HasPermission("Satis.SatisIptal"); set => SetPermission("Satis.SatisIptal", value); }
        /// <summary>
        /// These two basket flags each use one desktop key with no alias.
        /// </summary>
        public bool AuthSepetMiktarDegistir { get => HasPermission("DesktopSatis.SepetMiktarDegistir"); set => SetPermission("DesktopSatis.SepetMiktarDegistir", value); }
        public bool AuthSepetFiyatDegistir { get => HasPermission("DesktopSatis.SepetFiyatDegistir"); set => SetPermission("DesktopSatis.SepetFiyatDegistir", value); }
        /// <summary>
        /// Satis.SatisYap also grants this flag, so setting it to false has no effect while selling
        /// is allowed. The same holds for the next three flags.
        /// </summary>
        public bool AuthNakitSatis { get => HasAnyPermission("DesktopOdeme.Nakit", "AuthNakitSatis", "Satis.SatisYap"); set { SetPermission("DesktopOdeme.Nakit", value); SetPermission("AuthNakitSatis", value); } }
        public bool AuthKartliSatis { get => HasAnyPermission("DesktopOdeme.KrediKarti", "AuthKartliSatis", "Satis.SatisYap"); set { SetPermission("DesktopOdeme.KrediKarti", value); SetPermission("AuthKartliSatis", value); } }
        public bool AuthParcaliOdeme { get => HasAnyPermission("DesktopOdeme.Parcali", "AuthParcaliOdeme", "Satis.SatisYap"); set { SetPermission("DesktopOdeme.Parcali", value); SetPermission("AuthParcaliOdeme", value); } }
        /// <summary>
        /// Besides the desktop key, the setter writes Satis.Veresiye and removes the
        /// AuthVeresiyeSatis alias; Satis.SatisYap still grants the flag.
        /// </summary>
        public bool AuthVeresiyeSatis { get => HasAnyPermission("DesktopOdeme.Veresiye", "Satis.Veresiye", "AuthVeresiyeSatis", "Satis.SatisYap"); set { SetPermission("DesktopOdeme.Veresiye", value); SetCanonicalPermission("Satis.Veresiye", value, "AuthVeresiyeSatis"); } }
        /// <summary>
        /// The setter writes the desktop and Cari keys and removes Musteriler.Tahsilat, so clearing
        /// the flag clears every key the getter reads.
        /// </summary>
        public bool AuthMusteriTahsilat { get => HasAnyPermission("DesktopMenu.MusteriTahsilat", "Cari.Tahsilat", "Musteriler.Tahsilat"); set { SetPermission("DesktopMenu.MusteriTahsilat", value); SetCanonicalPermission("Cari.Tahsilat", value, "Musteriler.Tahsilat"); } }
        public bool AuthMusteriSec { get => HasAnyPermission("Cari.Goruntule", "Musteriler.Goruntule"); set => SetCanonicalPermission("Cari.Goruntule", value, "Musteriler.Goruntule"); }
        /// <summary>
        /// The setter removes no aliases, so Stok.Goruntule or Urunler.Goruntule still grant this
        /// flag after it is set to false.
        /// </summary>
        public bool AuthFiyatGor { get => HasAnyPermission("Satis.Goruntule", "Stok.Goruntule", "Urunler.Goruntule"); set => SetCanonicalPermission("Satis.Goruntule", value); }
        /// <summary>
        /// Satis.IadeAl is treated as an older spelling of Satis.IadeYap and is dropped whenever
        /// the flag is written.
        /// </summary>
        public bool AuthIadeYap { get => HasAnyPermission("Satis.IadeYap", "Satis.IadeAl"); set => SetCanonicalPermission("Satis.IadeYap", value, "Satis.IadeAl"); }

        /// <summary>
        /// The cash-register flags each map to one Kasa key with no alias, so apart from that key
        /// only AuthSuperAdmin grants them.
        /// </summary>
        public bool AuthNakitGiris { get => HasPermission("Kasa.NakitGiris"); set => SetPermission("Kasa.NakitGiris", value); }
        public bool AuthNakitCikis { get => HasPermission("Kasa.NakitCikis"); set => SetPermission("Kasa.NakitCikis", value); }
        public bool AuthKasaHareketleri { get => HasPermission("Kasa.HareketleriGoruntule"); set => SetPermission("Kasa.HareketleriGoruntule", value); }
        public bool AuthGunSonu { get => HasPermission("Kasa.GunSonu"); set => SetPermission("Kasa.GunSonu", value); }
        public bool AuthXRaporu { get => HasPermission("Kasa.XRaporu"); set => SetPermission("Kasa.XRaporu", value); }
        public bool AuthZRaporu { get => HasPermission("Kasa.ZRaporu"); set => SetPermission("Kasa.ZRaporu", value); }

        /// <summary>
        /// Both keys are written and both are read, as with the settings flags above.
        /// </summary>
        public bool AuthFaturaKes { get => HasAnyPermission("DesktopOdeme.FaturaKes", "AuthFaturaKes"); set { SetPermission("DesktopOdeme.FaturaKes", value); SetPermission("AuthFaturaKes", value); } }
        /// <summary>
        /// The e-document keys have the same names as their properties.
        /// </summary>
        public bool AuthEFatura { get => HasPermission("AuthEFatura"); set => SetPermission("AuthEFatura", value); }
        public bool AuthEArsiv { get => HasPermission("AuthEArsiv"); set => SetPermission("AuthEArsiv", value); }

        /// <summary>
        /// User and role keys have the same names as their properties. AuthTumRaporlar instead uses
        /// Raporlar.TumunuGoruntule, which is separate from the keys behind AuthRaporGor.
        /// </summary>
        public bool AuthKullaniciEkle { get => HasPermission("AuthKullaniciEkle"); set => SetPermission("AuthKullaniciEkle", value); }
        public bool AuthKullaniciSil { get => HasPermission("AuthKullaniciSil"); set => SetPermission("AuthKullaniciSil", value); }
        public bool AuthYetkiDuzenle { get => HasPermission("AuthYetkiDuzenle"); set => SetPermission("AuthYetkiDuzenle", value); }
        public bool AuthTumRaporlar { get => HasPermission("Raporlar.TumunuGoruntule"); set => SetPermission("Raporlar.TumunuGoruntule", value); }

        /// <summary>
        /// Setting this also makes every other Auth flag read true, because HasPermission
        /// short-circuits on it.
        /// </summary>
        public bool AuthSuperAdmin { get => HasPermission("AuthSuperAdmin"); set => SetPermission("AuthSuperAdmin", value); }

        /// <summary>
        /// New records start active, and with Newtonsoft.Json a record whose JSON lacks IsActive
        /// keeps this true.
        /// </summary>
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Time stamps here are kept as strings and are not parsed by this class.
        /// </summary>
        public string LastPersonnelSyncAt { get; set; }
        public bool IsDeleted { get; set; }
        public string? TenantId { get; set; }
        public string? FirmaId { get; set; }
        public bool IsCloudUser { get; set; }
        public string? Login { get; set; }
        public string? UpdatedAt { get; set; }
        public string? BranchId { get; set; }
        public string? BranchName { get; set; }

        /// <summary>True when the operator is bound to a branch (a cloud branch id or name).</summary>
        public bool HasAssignedLocation() => !string.IsNullOrWhiteSpace(BranchId) || !string.IsNullOrWhiteSpace(BranchName);
    }
}
