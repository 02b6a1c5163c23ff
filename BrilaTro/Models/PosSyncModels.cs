/*
 * Defines a locally stored POS account with a commission rate and block days. It also defines a
 * selection object built from one account, used to pick the id for sync and a completion text
 * line. Two Json.NET DTOs map personnel changes and login users by their lower-case JSON names.
 * The selection is meant to be made only through From, which fills both id fields from the same
 * trimmed CloudId.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrilaTro.Models
{
    /// <summary>
    /// POS kasiyer listesi için yerel hesap (Settings → POS Kart Komisyonları).
    /// </summary>
    public sealed class LocalPosAccount
    {
        public int Id { get; set; }
        public string CloudId { get; set; }
        public string AccountName { get; set; }
        public string BankName { get; set; }
        public decimal CommissionRate { get; set; }
        public int BlockDay { get; set; }
        public bool IsActive { get; set; }
        public string UpdatedAt { get; set; }

        /// <summary>
        /// A null AccountName shows as empty text. A blank BankName leaves only the account name;
        /// otherwise the two are joined as "A — B".
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrWhiteSpace(BankName))
                return AccountName ?? "";
            return (AccountName ?? "") + " — " + BankName;
        }
    }

    /// <summary>
    /// POS hesap seçimi — sync ve satır zarfı için tek kaynak.
    /// </summary>
    public sealed class PosAccountSelection
    {
        public string PosAccountCloudId { get; set; }
        public string AccountCloudId { get; set; }
        public string PosAccountName { get; set; }
        public string BankName { get; set; }

        /// <summary>
        /// Falls back to AccountCloudId only when PosAccountCloudId is null; an empty string is
        /// returned as it is, not replaced.
        /// </summary>
        public string CashBankIdForSync => PosAccountCloudId ?? AccountCloudId;

        /// <summary>
        /// Null when PosAccountName is blank, so callers can leave the line out; otherwise "POS: "
        /// plus the trimmed name.
        /// </summary>
        public string CompletionLine =>
            !string.IsNullOrWhiteSpace(PosAccountName) ? "POS: " + PosAccountName.Trim() : null;

        /// <summary>
        /// Throws on a null account. A null CloudId becomes an empty string, so both id fields are
        /// never null here. A blank AccountName falls back to BankName without trimming, and that
        /// may itself be null or blank. A blank BankName is stored as null.
        /// </summary>
        public static PosAccountSelection From(LocalPosAccount account)
        {
            if (account == null) throw new ArgumentNullException("account");
            var id = (account.CloudId ?? string.Empty).Trim();
            return new PosAccountSelection
            {
                PosAccountCloudId = id,
                AccountCloudId = id,
                PosAccountName = string.IsNullOrWhiteSpace(account.AccountName)
                    ? account.BankName
                    : account.AccountName.Trim(),
                BankName = string.IsNullOrWhiteSpace(account.BankName) ? null : account.BankName.Trim(),
            };
        }
    }

    public sealed class PosSyncPersonnelChangeDto
    {
        [JsonProperty("cloudPersonelId")] public string CloudPersonelId { get; set; }
        [JsonProperty("employeeCode")] public string EmployeeCode { get; set; }
        [JsonProperty("fullName")] public string FullName { get; set; }
        [JsonProperty("displayName")] public string DisplayName { get; set; }
        [JsonProperty("login")] public string Login { get; set; }
        [JsonProperty("isActive")] public bool IsActive { get; set; }
        [JsonProperty("isDeleted")] public bool IsDeleted { get; set; }
        [JsonProperty("allowDesktopLogin")] public bool AllowDesktopLogin { get; set; }
        /// <summary>
        /// Kept as received text; nothing in this type hashes or compares it.
        /// </summary>
        [JsonProperty("posPinHash")] public string PosPinHash { get; set; }
        [JsonProperty("branchId")] public string BranchId { get; set; }
        [JsonProperty("branchName")] public string BranchName { get; set; }
        [JsonProperty("useBranches")] public bool UseBranches { get; set; }
        /// <summary>
        /// Not nullable, so when Json.NET finds no updatedAt field the value stays
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("updatedAt")] public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Null when the payload has no permissions field; callers should not assume an empty list.
        /// </summary>
        [JsonProperty("permissions")] public List<string> Permissions { get; set; }
    }

    public sealed class PosSyncLoginUserDto
    {
        /// <summary>
        /// Nullable, as EmployeeId is, so either id may be missing from a login user.
        /// </summary>
        [JsonProperty("kullaniciId")] public int? KullaniciId { get; set; }
        [JsonProperty("kullaniciAdi")] public string KullaniciAdi { get; set; }
        [JsonProperty("adSoyad")] public string AdSoyad { get; set; }
        [JsonProperty("rol")] public string Rol { get; set; }
        [JsonProperty("yetkiGrubuAdi")] public string YetkiGrubuAdi { get; set; }
        [JsonProperty("employeeId")] public Guid? EmployeeId { get; set; }
        [JsonProperty("allowDesktopLogin")] public bool AllowDesktopLogin { get; set; }
        [JsonProperty("posPinHash")] public string PosPinHash { get; set; }
        [JsonProperty("permissions")] public List<string> Permissions { get; set; }
    }
}
