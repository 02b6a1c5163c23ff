/*
 * Keeps a local SQLite table that links a POS payment-balance cloud id to a Hugin bank id, scoped
 * per Hugin device key, which is the trimmed SerialNo from the saved PcLink settings. EnsureSchema
 * creates the table and index on a command the caller supplies. The other data methods open their
 * own connections through LocalDbContext. TryGetBankId reads for the current device, GetForDevice
 * reads for a given key, and ReplaceForDevice rewrites one device's whole set inside a single
 * transaction. Both readers trim their inputs and return false or an empty list for a blank key
 * without querying.
 */
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace BrilaTro.Services
{
    /// <summary>
    /// POS Ödeme Dengesi satırındaki <c>CloudId</c> değerini (BankAccountCloudId) Hugin yazarkasa banka
    /// id'sine bağlayan yerel eşleme deposu.
    /// </summary>
    public static class HuginBankMappingStore
    {
        /// <summary>Schema garantisi.</summary>
        public static void EnsureSchema(SqliteCommand cmd)
        {
            // A null command is ignored, so the caller chooses which connection and transaction
            // the schema runs on.
            if (cmd == null) return;
            // The UNIQUE pair allows one bank id per cloud id per device, and inserting an
            // existing pair fails. ReplaceForDevice therefore deletes a device's rows before
            // inserting.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS HuginBankMappings (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    PosAccountCloudId TEXT NOT NULL,
    HuginDeviceKey TEXT NOT NULL,
    HuginBankId INTEGER NOT NULL,
    HuginBankName TEXT NULL,
    IsManual INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NULL,
    UNIQUE(PosAccountCloudId, HuginDeviceKey)
);";
            cmd.ExecuteNonQuery();
            // This index serves the per-device SELECT in GetForDevice and the DELETE in
            // ReplaceForDevice.
            cmd.CommandText = @"CREATE INDEX IF NOT EXISTS IX_HuginBankMappings_Device
ON HuginBankMappings(HuginDeviceKey);";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Şu an aktif Hugin cihaz anahtarı (ayarlardaki <c>SerialNo</c>, trim'li).
        /// </summary>
        public static string CurrentDeviceKey()
        {
            var s = HuginPcLinkSettings.Load();
            // A missing settings object and a null SerialNo both yield an empty string, which
            // TryGetBankId treats as no active device.
            return (s == null) ? "" : (s.SerialNo ?? "").Trim();
        }

        /// <summary>
        /// POS Ayarlar &gt; Yazarkasa (Hugin) etiketi için tek satır.
        /// </summary>
        public static string CurrentDeviceDisplay()
        {
            var s = HuginPcLinkSettings.Load();
            if (s == null)
                return "Bağlı Hugin cihazı: ayar yok";
            string sn = (s.SerialNo ?? "").Trim();
            string ip = (s.DeviceIp ?? "").Trim();
            // A saved port of zero or below falls back to DefaultPort, so the label never shows a
            // non-positive port.
            int port = s.Port > 0 ? s.Port : HuginPcLinkSettings.DefaultPort;
            // There are four label shapes: nothing set, IP only (with port), serial only, or
            // serial with IP and port. The port appears only when an IP is present.
            if (sn.Length == 0)
            {
                if (ip.Length == 0)
                    return "Bağlı Hugin cihazı: eşleştirme yapılmamış";
                return "Bağlı Hugin cihazı: SerialNo yok  (" + ip + ":" + port.ToString(CultureInfo.InvariantCulture) + ")";
            }
            if (ip.Length == 0)
                return "Bağlı Hugin cihazı: " + sn;
            return "Bağlı Hugin cihazı: " + sn + "  (" + ip + ":" + port.ToString(CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Belirli bir POS ödeme dengesi (BankAccountCloudId) için aktif Hugin cihazına kayıtlı banka id'sini döner.
        /// </summary>
        /// <returns>true: eşleme var ve bankId &gt; 0; false: kayıt yok / id 0.</returns>
        public static bool TryGetBankId(string posAccountCloudId, out int bankId)
        {
            // bankId is zeroed up front so that every false return leaves it at 0.
            bankId = 0;
            string cloudId = (posAccountCloudId ?? "").Trim();
            string device = CurrentDeviceKey();
            // Without both a trimmed cloud id and an active device key, no connection is opened.
            if (cloudId.Length == 0 || device.Length == 0)
                return false;

            using (var connection = LocalDbContext.CreateOpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                // The SQL filter HuginBankId > 0 and the later v <= 0 check both reject unset ids.
                // LIMIT 1 picks a single row, and the unique pair already allows at most one.
                cmd.CommandText = @"
SELECT HuginBankId
FROM HuginBankMappings
WHERE PosAccountCloudId = @CloudId
  AND HuginDeviceKey = @Device
  AND HuginBankId > 0
LIMIT 1;";
                cmd.Parameters.AddWithValue("@CloudId", cloudId);
                cmd.Parameters.AddWithValue("@Device", device);

                object scalar = cmd.ExecuteScalar();
                if (scalar == null || scalar == DBNull.Value)
                    return false;
                // SQLite returns INTEGER scalars as 64-bit values, so Convert is used rather than
                // a direct int cast.
                int v = Convert.ToInt32(scalar, CultureInfo.InvariantCulture);
                if (v <= 0)
                    return false;
                bankId = v;
                return true;
            }
        }

        /// <summary>Belirli bir Hugin cihazına ait tüm eşlemeleri okur.</summary>
        public static List<HuginBankMapping> GetForDevice(string deviceKey)
        {
            var list = new List<HuginBankMapping>();
            string device = (deviceKey ?? "").Trim();
            if (device.Length == 0)
                return list;

            using (var connection = LocalDbContext.CreateOpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
SELECT PosAccountCloudId, HuginDeviceKey, HuginBankId, HuginBankName, IsManual
FROM HuginBankMappings
WHERE HuginDeviceKey = @Device;";
                cmd.Parameters.AddWithValue("@Device", device);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // NULL columns become an empty string, 0 or false, so the returned objects
                        // carry no null fields read from the table.
                        list.Add(new HuginBankMapping
                        {
                            PosAccountCloudId = reader.IsDBNull(0) ? "" : reader.GetString(0),
                            HuginDeviceKey = reader.IsDBNull(1) ? "" : reader.GetString(1),
                            HuginBankId = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                            HuginBankName = reader.IsDBNull(3) ? "" : reader.GetString(3),
                            IsManual = !reader.IsDBNull(4) && reader.GetInt32(4) != 0
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Belirli bir Hugin cihazının eşlemelerini atomik olarak değiştirir
        /// (önce o cihaza ait tüm satırlar silinir, sonra verilen liste yazılır).
        /// </summary>
        public static void ReplaceForDevice(string deviceKey, IList<HuginBankMapping> mappings)
        {
            string device = (deviceKey ?? "").Trim();
            // Unlike the readers, a blank device key throws here instead of returning, so rows are
            // never written under an empty key.
            if (device.Length == 0)
                throw new InvalidOperationException("Hugin SerialNo yok. Önce yazarkasa eşleştirmesi yapın.");

            // A single local timestamp in round-trip "o" format is shared by every row written in
            // this call.
            string now = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
            // The delete and all inserts run in one transaction. If any step throws, the
            // uncommitted transaction is disposed and rolled back, and the device's previous rows
            // remain.
            using (var connection = LocalDbContext.CreateOpenConnection())
            using (var tx = connection.BeginTransaction())
            {
                using (var del = connection.CreateCommand())
                {
                    del.Transaction = tx;
                    del.CommandText = "DELETE FROM HuginBankMappings WHERE HuginDeviceKey = @Device;";
                    del.Parameters.AddWithValue("@Device", device);
                    del.ExecuteNonQuery();
                }

                // A null list just clears the device's mappings.
                if (mappings != null)
                {
                    for (int i = 0; i < mappings.Count; i++)
                    {
                        HuginBankMapping m = mappings[i];
                        if (m == null) continue;
                        string cloud = (m.PosAccountCloudId ?? "").Trim();
                        // Null entries, blank cloud ids and bank ids of zero or below are skipped,
                        // so fewer rows than given may be stored. The same cloud id appearing
                        // twice in the list breaks the UNIQUE constraint and aborts the whole
                        // replace.
                        if (cloud.Length == 0 || m.HuginBankId <= 0) continue;
                        using (var ins = connection.CreateCommand())
                        {
                            ins.Transaction = tx;
                            ins.CommandText = @"
INSERT INTO HuginBankMappings
    (PosAccountCloudId, HuginDeviceKey, HuginBankId, HuginBankName, IsManual, UpdatedAt)
VALUES
    (@CloudId, @Device, @BankId, @BankName, @IsManual, @UpdatedAt);";
                            ins.Parameters.AddWithValue("@CloudId", cloud);
                            ins.Parameters.AddWithValue("@Device", device);
                            ins.Parameters.AddWithValue("@BankId", m.HuginBankId);
                            // A null bank name is stored as an empty string, not NULL.
                            ins.Parameters.AddWithValue("@BankName", m.HuginBankName ?? "");
                            ins.Parameters.AddWithValue("@IsManual", m.IsManual ? 1 : 0);
                            ins.Parameters.AddWithValue("@UpdatedAt", now);
                            ins.ExecuteNonQuery();
                        }
                    }
                }
                // Other connections see neither the delete nor the inserts until this commit.
                tx.Commit();
            }
        }
    }
}
