/*
 * Manages FastReport label and receipt templates stored as .frx files in a "raporlar" folder under
 * the application base directory, along with a SQLite table of report definitions and a JSON list
 * of shelf-label templates. EnsureTemplateFile creates template files on demand, either from
 * built-in XML or from a layout built in code. Insert, Update and the render, print, export and
 * designer methods all call it first, so a missing or empty file is rebuilt before use. The
 * database reads seed fixed rows through EnsureSeed, and GetShelfLabelTemplates rebuilds the JSON
 * list from the folder on every call. Every rendering path fills a DataTable named sql1 and
 * registers it under the name the templates bind to.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using FastReport;
using FastReport.Data;
using FastReport.Export.Image;
using FastReport.Export.Pdf;
using FastReport.Utils;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;
using BrilaTro.Models;
using Newtonsoft.Json;

namespace BrilaTro.Services
{
    /// <summary>
    /// Holds no instance state. The database methods are instance members, but each opens its own
    /// connection through LocalDbContext. Everything else is static and shares only the reports
    /// folder on disk, the JSON metadata file and FastReport's process-wide Config settings.
    /// </summary>
    public sealed class ReportDefinitionLocalService
    {
        /// <summary>
        /// Labels per BK-2052 sheet, used as the sample quantity when the queue is empty so that a
        /// preview fills exactly one page. The number follows from the template. The printable
        /// width is 210 − 10 − 10 = 190 mm, which fits three 48 mm column steps plus a final 46 mm
        /// label, so 4 columns. The printable height is 297 − 12 − 12 = 273 mm, and dividing by the
        /// 21 mm band height gives 13 rows. 4 × 13 = 52.
        /// </summary>
        public const int Bk2052LabelsPerPage = 52;

        /// <summary>
        /// The four built-in shelf-label templates. IsDefaultShelfLabelTemplate matches against
        /// this array, so these names are refused by DeleteShelfLabelTemplate and kept out of the
        /// alphabetically sorted tail in GetShelfLabelTemplates. Editing the array changes both
        /// behaviours.
        /// </summary>
        public static readonly string[] DefaultShelfLabelFileNames = new[]
        {
            "Raf_Etiketi.frx",
            "YatayRaf.frx",
            "DikeyRaf.frx",
            "BK-2052.frx"
        };

        /// <summary>
        /// Report files that the folder scan in GetShelfLabelTemplates must not offer as shelf
        /// labels. The comparison ignores case, so "Z_RAPORU.FRX" is skipped as well. A new
        /// non-label template dropped into the folder shows up in the shelf-label list unless its
        /// name is added here.
        /// </summary>
        private static readonly HashSet<string> NonShelfReportFiles =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "bilgi_fisi.frx",
                "kasa_raporu.frx",
                "departman_satis_raporu.frx",
                "satis_iptal_raporu.frx",
                "satis_raporu_urun.frx",
                "vardiya_kapanis_raporu.frx",
                "x_raporu.frx",
                "z_raporu.frx",
                "50x30_barkod_etiketi.frx",
                "barkod_etiketi.frx"
            };

        /// <summary>
        /// Raporların kaydedildiği/yüklendiği merkezi dizin. Exe çalışma dizininde
        /// alt klasör olarak hazır bulunur. Bulunamazsa oluşturulur (boş olsa da).
        /// Geliştirme sırasında bu dizin bin/Debug altında yer alır.
        /// </summary>
        public static string ReportsFolder
        {
            // Computed on every access rather than cached. Each read therefore probes the disk and
            // recreates the folder if it was removed while the program runs.
            get
            {
                var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "raporlar");
                try
                {
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);
                }
                catch
                {
                    // Sessizce geç; çağıran taraf kendi yazma hatasını raporlar.
                }

                // The path is returned even when creation failed, so callers only see the error
                // when they later read or write a file there.
                return folder;
            }
        }

        /// <summary>
        /// Bir .frx şablon dosyasının tam yolunu döndürür. Giriş yalnızca dosya adına
        /// indirgenir ve 'raporlar' dizini altında çözülür.
        /// </summary>
        public static string ResolveTemplatePath(string fileName)
        {
            // Null, empty and whitespace-only names all throw here, so the Trim below never sees
            // null.
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("Dosya adı boş.", "fileName");

            // Directory parts are dropped before the extension is added, so "..\\other\\Etiket"
            // and "C:\\temp\\Etiket.frx" both resolve to "Etiket.frx" inside the reports folder.
            // An extension check that ignores case leaves "Etiket.FRX" unchanged.
            var safeName = Path.GetFileName(fileName.Trim());
            if (!safeName.EndsWith(".frx", StringComparison.OrdinalIgnoreCase))
                safeName += ".frx";

            return Path.Combine(ReportsFolder, safeName);
        }

        // ────────────────────────── CRUD ──────────────────────────

        public List<LocalReportDefinition> GetAll()
        {
            // Seeding runs on every read. Each call therefore checks the default template files on
            // disk and may write to the table before the SELECT, so even a fresh database returns
            // the seeded rows.
            EnsureSeed();

            var list = new List<LocalReportDefinition>();
            using var conn = LocalDbContext.CreateOpenConnection();
            using var cmd = conn.CreateCommand();
            // Only active rows are read; soft-deleted rows stay in the table but are hidden here.
            // NOCASE sorts "barkod" and "Barkod" together, and Id breaks ties between equal names
            // so the order is stable across calls.
            cmd.CommandText = @"
SELECT Id, DisplayName, FileName, IsActive
FROM ReportDefinitions
WHERE IsActive = 1
ORDER BY DisplayName COLLATE NOCASE, Id";

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // NULL text columns become empty strings and a NULL IsActive counts as inactive,
                // so callers never receive null names.
                list.Add(new LocalReportDefinition
                {
                    Id = r.GetInt64(0),
                    DisplayName = r.IsDBNull(1) ? "" : r.GetString(1),
                    FileName = r.IsDBNull(2) ? "" : r.GetString(2),
                    IsActive = !r.IsDBNull(3) && r.GetInt64(3) != 0
                });
            }

            return list;
        }

        /// <summary>
        /// Same mapping as GetAll but without the IsActive filter, so an editor can list
        /// soft-deleted rows and reactivate them through Update.
        /// </summary>
        public List<LocalReportDefinition> GetAllForEdit()
        {
            EnsureSeed();

            var list = new List<LocalReportDefinition>();
            using var conn = LocalDbContext.CreateOpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
SELECT Id, DisplayName, FileName, IsActive
FROM ReportDefinitions
ORDER BY DisplayName COLLATE NOCASE, Id";

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new LocalReportDefinition
                {
                    Id = r.GetInt64(0),
                    DisplayName = r.IsDBNull(1) ? "" : r.GetString(1),
                    FileName = r.IsDBNull(2) ? "" : r.GetString(2),
                    IsActive = !r.IsDBNull(3) && r.GetInt64(3) != 0
                });
            }

            return list;
        }

        public long Insert(string displayName, string fileName, bool isActive = true)
        {
            // A blank or null display name falls back to a fixed default name. When fileName is
            // also blank, that default name drives the generated file name as well.
            var name = (displayName ?? "").Trim();
            if (name.Length == 0) name = "Yeni tasarım";

            // The template file is created before the row is inserted, so a failing write throws
            // here and no row is left pointing at a missing file. Example: a blank fileName with
            // the name "Raf Ön" yields "raf_ön.frx". EnsureTemplateFile then fills it with the
            // default shelf layout because the name contains "raf".
            var file = NormalizeFileName(fileName, name);
            EnsureTemplateFile(file);

            using var conn = LocalDbContext.CreateOpenConnection();
            using var cmd = conn.CreateCommand();
            // The INSERT and last_insert_rowid() run as one command on the same connection, so the
            // scalar is the new row's Id. SQLite returns it as a 64-bit integer, which the cast to
            // long relies on.
            cmd.CommandText = @"
INSERT INTO ReportDefinitions(DisplayName, FileName, IsActive, UpdatedAt)
VALUES($n, $f, $a, $u);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$n", name);
            cmd.Parameters.AddWithValue("$f", file);
            cmd.Parameters.AddWithValue("$a", isActive ? 1 : 0);
            // UpdatedAt is stored as round-trip ISO 8601 text in UTC. That fixed-width form sorts
            // as text in the same order as the times it records.
            cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
            return (long)cmd.ExecuteScalar();
        }

        public void Update(long id, string displayName, string fileName, bool isActive)
        {
            // Non-positive ids are ignored silently instead of throwing. A positive id with no
            // matching row updates nothing, but the template file is still ensured.
            if (id <= 0) return;

            var name = (displayName ?? "").Trim();
            if (name.Length == 0) name = "Yeni tasarım";

            // Name and file get the same defaults as in Insert. Clearing the file name during an
            // edit therefore points the row at a file derived from the display name, and the
            // previous file is left on disk.
            var file = NormalizeFileName(fileName, name);
            EnsureTemplateFile(file);

            using var conn = LocalDbContext.CreateOpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
UPDATE ReportDefinitions
SET DisplayName=$n, FileName=$f, IsActive=$a, UpdatedAt=$u
WHERE Id=$id";
            cmd.Parameters.AddWithValue("$n", name);
            cmd.Parameters.AddWithValue("$f", file);
            cmd.Parameters.AddWithValue("$a", isActive ? 1 : 0);
            cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        public void SoftDelete(long id)
        {
            // Rows are never removed, only flagged inactive. EnsureDefinitionRow counts inactive
            // rows too, so EnsureSeed does not re-create a seed row that was soft-deleted.
            if (id <= 0) return;

            using var conn = LocalDbContext.CreateOpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE ReportDefinitions SET IsActive=0, UpdatedAt=$u WHERE Id=$id";
            cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Setup that runs before each read: template files first, then row repairs, then missing
        /// rows. Repeating it changes nothing beyond UpdatedAt on the barcode rows, because each
        /// insert is guarded by an existence check.
        /// </summary>
        public void EnsureSeed()
        {
            using var conn = LocalDbContext.CreateOpenConnection();
            using var cmd = conn.CreateCommand();

            // Both barcode names receive the 50×30 barcode layout. The four shelf templates get
            // their own built-in layouts if they are missing or empty.
            EnsureTemplateFile("50x30_barkod_etiketi.frx");
            EnsureTemplateFile("barkod_etiketi.frx");
            EnsureTemplateFile("Raf_Etiketi.frx");
            EnsureTemplateFile("YatayRaf.frx");
            EnsureTemplateFile("DikeyRaf.frx");
            EnsureTemplateFile("BK-2052.frx");

            // The shared command is reset before each reuse so parameters from an earlier
            // statement do not stay attached.
            cmd.Parameters.Clear();
            // Folds any row using the older barcode file name or either older display name onto
            // the 50×30 name and file. This runs before the existence check below, so
            // EnsureDefinitionRow finds the row and does not add a second barcode row. For
            // example, a row stored with "barkod_etiketi.frx" ends up pointing at
            // "50x30_barkod_etiketi.frx".
            cmd.CommandText = @"
UPDATE ReportDefinitions 
SET DisplayName='50x30_barkod_etiketi', FileName='50x30_barkod_etiketi.frx', UpdatedAt=$u 
WHERE FileName IN ('barkod_etiketi.frx', '50x30_barkod_etiketi.frx') 
   OR DisplayName IN ('Barkod Etiketi (50 × 30 mm)', 'Standart Barkod');";
            cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();

            // Each call inserts a row only when no row with that file name exists, ignoring case.
            // Display names of existing rows are left as they are.
            EnsureDefinitionRow(cmd, "50x30_barkod_etiketi", "50x30_barkod_etiketi.frx");
            EnsureDefinitionRow(cmd, "Raf Etiketi", "Raf_Etiketi.frx");
            EnsureDefinitionRow(cmd, "YatayRaf", "YatayRaf.frx");
            EnsureDefinitionRow(cmd, "DikeyRaf", "DikeyRaf.frx");
            EnsureDefinitionRow(cmd, "BK-2052 (46×21 mm – 52'li A4)", "BK-2052.frx");

            cmd.Parameters.Clear();
            // Renames a Raf_Etiketi row whose display name contains "100" followed later by "38",
            // such as the "Raf Etiketi 100x38" title of the built-in shelf XML, back to "Raf
            // Etiketi". Rows with other names are not touched.
            cmd.CommandText = "UPDATE ReportDefinitions SET DisplayName='Raf Etiketi' WHERE FileName='Raf_Etiketi.frx' COLLATE NOCASE AND DisplayName LIKE '%100%38%'";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reuses the caller's command and connection, clearing parameters before each statement.
        /// The count and the insert are two separate statements, not one atomic step.
        /// </summary>
        private static void EnsureDefinitionRow(SqliteCommand cmd, string displayName, string fileName)
        {
            cmd.Parameters.Clear();
            // COLLATE NOCASE makes "raf_etiketi.frx" and "Raf_Etiketi.frx" the same file, in line
            // with the case-insensitive comparisons used elsewhere in this class.
            cmd.CommandText = @"SELECT COUNT(1) FROM ReportDefinitions WHERE FileName=$f COLLATE NOCASE";
            cmd.Parameters.AddWithValue("$f", fileName);
            // Convert.ToInt64 turns the boxed integer returned for COUNT into a number that can be
            // compared.
            var exists = Convert.ToInt64(cmd.ExecuteScalar());
            if (exists > 0) return;

            cmd.Parameters.Clear();
            cmd.CommandText = @"
INSERT INTO ReportDefinitions(DisplayName, FileName, IsActive, UpdatedAt)
VALUES($n, $f, 1, $u)";
            cmd.Parameters.AddWithValue("$n", displayName);
            cmd.Parameters.AddWithValue("$f", fileName);
            cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Turns free input into a stored file name. A given name is only trimmed and given ".frx";
        /// a blank one is built from the display name. No prefix or timestamp is added, so two rows
        /// with the same display name and blank file names share one template file.
        /// </summary>
        private static string NormalizeFileName(string fileName, string displayName)
        {
            var file = (fileName ?? "").Trim();
            if (file.Length == 0)
            {
                var baseName = displayName ?? "tasarim";
                // Invalid file-name characters become underscores, then spaces do too, and the
                // result is lower-cased. For example, "Etiket A/B" becomes "etiket_a_b.frx".
                foreach (var c in Path.GetInvalidFileNameChars())
                {
                    baseName = baseName.Replace(c, '_');
                }
                file = baseName.Replace(' ', '_').ToLowerInvariant() + ".frx";
            }

            // "etiket.FRX" is kept as is because the check ignores case, while "etiket" becomes
            // "etiket.frx".
            if (!file.EndsWith(".frx", StringComparison.OrdinalIgnoreCase))
                file += ".frx";

            return file;
        }

        // ─────────────────── Raf Etiketi Şablonları ───────────────────

        public static bool IsDefaultShelfLabelTemplate(string fileName)
        {
            // Only the bare file name is compared, ignoring case. "C:\\x\\bk-2052.FRX" counts as a
            // default, while "BK-2052.frx.bak" does not.
            if (string.IsNullOrWhiteSpace(fileName)) return false;
            var name = Path.GetFileName(fileName.Trim());
            return DefaultShelfLabelFileNames.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Rebuilds the shelf-label list from the JSON metadata, the four defaults and the .frx
        /// files in the folder. It then drops entries whose file is gone, orders the rest and
        /// writes the result back. Every call rewrites the JSON file, and the create, copy, import
        /// and delete methods below call this first and then save again with their own change
        /// applied.
        /// </summary>
        public static List<ShelfLabelTemplateItem> GetShelfLabelTemplates()
        {
            var folder = ReportsFolder;
            // The four default files are written first if missing or empty, so the existence
            // filter below does not drop a default entry for lack of its file.
            EnsureTemplateFile("Raf_Etiketi.frx");
            EnsureTemplateFile("YatayRaf.frx");
            EnsureTemplateFile("DikeyRaf.frx");
            EnsureTemplateFile("BK-2052.frx");

            var filePath = Path.Combine(folder, "raf_etiketleri_sablonlari.json");
            List<ShelfLabelTemplateItem> list = null;

            // A missing, blank or unreadable JSON file leaves list null and the method continues
            // from an empty list. Parse errors are swallowed, so a corrupt file is silently
            // replaced by the rebuilt list when it is saved.
            if (File.Exists(filePath))
            {
                try
                {
                    var json = File.ReadAllText(filePath, Encoding.UTF8);
                    if (!string.IsNullOrWhiteSpace(json))
                        list = JsonConvert.DeserializeObject<List<ShelfLabelTemplateItem>>(json);
                }
                catch { }
            }

            if (list == null)
                list = new List<ShelfLabelTemplateItem>();

            // The defaults are forced back into the list with fixed names and IsDefault set,
            // overriding any renaming stored in the JSON.
            EnsureDefaultTemplateEntry(list, "Raf_Etiketi.frx", "Raf Etiketi");
            EnsureDefaultTemplateEntry(list, "YatayRaf.frx", "YatayRaf");
            EnsureDefaultTemplateEntry(list, "DikeyRaf.frx", "DikeyRaf");
            EnsureDefaultTemplateEntry(list, "BK-2052.frx", "BK-2052 (46×21 mm – 52'li A4)");

            try
            {
                // Any .frx in the folder that is neither a known non-label report nor already
                // listed is added, so a file copied in by hand appears without registration. Its
                // title comes from ReportInfo.Name in the file header, else from the file name
                // with underscores turned into spaces. For example, "raf_kampanya.frx" without a
                // title becomes "raf kampanya".
                var frxFiles = Directory.GetFiles(folder, "*.frx");
                foreach (var path in frxFiles)
                {
                    var fileName = Path.GetFileName(path);
                    if (string.IsNullOrWhiteSpace(fileName)) continue;
                    if (NonShelfReportFiles.Contains(fileName)) continue;
                    // Files already in the list keep their stored display name; only newly found
                    // files get a title read from disk.
                    if (list.Any(x => string.Equals(x.FileName, fileName, StringComparison.OrdinalIgnoreCase))) continue;

                    // Names ending in .bak or .tmp are skipped, so the side copies written by
                    // SafeSaveReport and EnsureTemplateBackup never show up as templates.
                    if (fileName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) || fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                        continue;

                    string title = GetFrxReportTitle(path);
                    if (string.IsNullOrWhiteSpace(title))
                        title = Path.GetFileNameWithoutExtension(fileName).Replace('_', ' ');

                    // Entries found by the scan take the file's creation time as CreatedAt.
                    // Defaults added by EnsureDefaultTemplateEntry take the current time instead.
                    list.Add(new ShelfLabelTemplateItem
                    {
                        FileName = fileName,
                        DisplayName = title,
                        IsDefault = false,
                        CreatedAt = File.GetCreationTime(path)
                    });
                }
            }
            catch { }

            // Entries whose file no longer exists are dropped. This is how a template deleted
            // outside the program disappears from the list and from the saved JSON.
            list.RemoveAll(x => !File.Exists(Path.Combine(folder, x.FileName)));

            // The output order is Raf_Etiketi, YatayRaf, DikeyRaf and BK-2052, then the rest
            // sorted by display name in the current culture, ignoring case. Only the first entry
            // for each default file name is kept, so duplicate default entries in the JSON
            // collapse to one.
            var ordered = new List<ShelfLabelTemplateItem>();
            var raf = list.FirstOrDefault(x => string.Equals(x.FileName, "Raf_Etiketi.frx", StringComparison.OrdinalIgnoreCase));
            if (raf != null) ordered.Add(raf);
            var yatay = list.FirstOrDefault(x => string.Equals(x.FileName, "YatayRaf.frx", StringComparison.OrdinalIgnoreCase));
            if (yatay != null) ordered.Add(yatay);
            var dikey = list.FirstOrDefault(x => string.Equals(x.FileName, "DikeyRaf.frx", StringComparison.OrdinalIgnoreCase));
            if (dikey != null) ordered.Add(dikey);
            var bk = list.FirstOrDefault(x => string.Equals(x.FileName, "BK-2052.frx", StringComparison.OrdinalIgnoreCase));
            if (bk != null) ordered.Add(bk);
            var others = list.Where(x => !IsDefaultShelfLabelTemplate(x.FileName)).OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
            ordered.AddRange(others);

            // Saving is best-effort because SaveShelfLabelTemplatesMetadata swallows write errors,
            // so a read-only folder still returns the list.
            SaveShelfLabelTemplatesMetadata(ordered);
            return ordered;
        }

        /// <summary>
        /// Matches by file name, ignoring case. A new entry is stamped with the current local time.
        /// An existing entry keeps its CreatedAt and other fields and only gets the fixed display
        /// name and the default flag.
        /// </summary>
        private static void EnsureDefaultTemplateEntry(List<ShelfLabelTemplateItem> list, string fileName, string displayName)
        {
            var existing = list.FirstOrDefault(x => string.Equals(x.FileName, fileName, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                list.Add(new ShelfLabelTemplateItem
                {
                    FileName = fileName,
                    DisplayName = displayName,
                    IsDefault = true,
                    CreatedAt = DateTime.Now
                });
            }
            else
            {
                existing.DisplayName = displayName;
                existing.IsDefault = true;
            }
        }

        /// <summary>
        /// Overwrites the whole JSON file with the given list as indented UTF-8. Any failure is
        /// swallowed, so the caller cannot tell whether the file was written.
        /// </summary>
        public static void SaveShelfLabelTemplatesMetadata(List<ShelfLabelTemplateItem> list)
        {
            try
            {
                var filePath = Path.Combine(ReportsFolder, "raf_etiketleri_sablonlari.json");
                var json = JsonConvert.SerializeObject(list, Formatting.Indented);
                File.WriteAllText(filePath, json, Encoding.UTF8);
            }
            catch { }
        }

        private static string GetFrxReportTitle(string fullPath)
        {
            try
            {
                if (!File.Exists(fullPath)) return null;
                using (var reader = new StreamReader(fullPath, Encoding.UTF8))
                {
                    for (int i = 0; i < 20; i++)
                    {
                        var line = reader.ReadLine();
                        if (line == null) break;
                        var marker = "ReportInfo.Name=\"";
                        var idx = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                        if (idx >= 0)
                        {
                            var start = idx + marker.Length;
                            // end > start rejects an empty value such as ReportInfo.Name="", where
                            // the closing quote sits right at start. A value whose closing quote
                            // is on a later line finds no quote and is skipped.
                            var end = line.IndexOf('"', start);
                            if (end > start)
                            {
                                var name = line.Substring(start, end - start).Trim();
                                if (!string.IsNullOrWhiteSpace(name))
                                    return name;
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Copies the current file to the same path plus ".bak", overwriting any older backup, so
        /// only the state just before the latest call is kept. Blank or missing paths do nothing,
        /// and copy errors are swallowed.
        /// </summary>
        public static void EnsureTemplateBackup(string targetPath)
        {
            if (string.IsNullOrWhiteSpace(targetPath) || !File.Exists(targetPath))
                return;

            try
            {
                var bak = targetPath + ".bak";
                File.Copy(targetPath, bak, true);
            }
            catch { }
        }

        /// <summary>
        /// Writes through a temporary sibling file so that a failed save cannot truncate the
        /// existing template. The report goes to the .tmp file, is checked to be non-empty, the
        /// current template is copied to .bak, and only then is the temporary copy written over the
        /// target.
        /// </summary>
        public static void SafeSaveReport(Report report, string targetPath)
        {
            if (report == null) throw new ArgumentNullException("report");
            if (string.IsNullOrWhiteSpace(targetPath)) throw new ArgumentNullException("targetPath");

            // Both side files sit next to the target with an extra extension: "YatayRaf.frx" gets
            // "YatayRaf.frx.tmp" and "YatayRaf.frx.bak". The .bak is the same file that
            // EnsureTemplateBackup writes.
            var tmp = targetPath + ".tmp";
            var bak = targetPath + ".bak";

            report.Save(tmp);

            var fi = new FileInfo(tmp);
            // A missing or zero-length temporary file means Save produced no usable output.
            // Throwing here leaves the real template and its backup untouched.
            if (!fi.Exists || fi.Length == 0)
                throw new IOException("Şablon dosyası kaydedilemedi veya dosya boyutu sıfır.");

            // A failed backup copy does not stop the save.
            if (File.Exists(targetPath))
            {
                try { File.Copy(targetPath, bak, true); } catch { }
            }

            // The temporary file is copied over the target with overwrite and then deleted
            // best-effort. If the delete fails, the .tmp file stays beside the template, where the
            // scan in GetShelfLabelTemplates skips it.
            File.Copy(tmp, targetPath, true);
            try { File.Delete(tmp); } catch { }
        }

        /// <summary>
        /// Creates a uniquely named template file and records it in the JSON list. The file is
        /// copied from baseModelFileName when that file exists in the folder, and otherwise filled
        /// with the default 100×38 shelf layout. Example: the display name "Kampanya" gives
        /// "raf_kampanya_&lt;yyyyMMdd_HHmmss&gt;.frx".
        /// </summary>
        public static ShelfLabelTemplateItem CreateNewShelfLabelTemplate(string displayName, string baseModelFileName)
        {
            var name = (displayName ?? "").Trim();
            if (string.IsNullOrEmpty(name)) name = "Yeni Raf Etiketi";

            // The name is unique against files already in the folder, so the overwriting copy
            // below does not replace another template unless one appears between these two steps.
            var safeFileName = GenerateUniqueTemplateFileName(name);
            var targetPath = ResolveTemplatePath(safeFileName);

            if (!string.IsNullOrEmpty(baseModelFileName))
            {
                // ResolveTemplatePath reduces the base name to a bare file inside the folder, so
                // only templates already there can serve as a base. An unknown name falls back to
                // the default layout without an error.
                var baseModelPath = ResolveTemplatePath(baseModelFileName);
                if (File.Exists(baseModelPath))
                {
                    File.Copy(baseModelPath, targetPath, true);
                }
                else
                {
                    File.WriteAllText(targetPath, GetDefaultShelfLabelFrxXml(), Encoding.UTF8);
                }
            }
            else
            {
                File.WriteAllText(targetPath, GetDefaultShelfLabelFrxXml(), Encoding.UTF8);
            }

            var item = new ShelfLabelTemplateItem
            {
                FileName = safeFileName,
                DisplayName = name,
                IsDefault = false,
                CreatedAt = DateTime.Now
            };

            // GetShelfLabelTemplates has already scanned the new file and listed it under its
            // embedded title, which is "Raf Etiketi 100x38" for the default layout. This lookup
            // usually finds that entry and renames it to the requested name before saving again.
            var list = GetShelfLabelTemplates();
            var existing = list.FirstOrDefault(x => string.Equals(x.FileName, safeFileName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.DisplayName = name;
            }
            else
            {
                list.Add(item);
            }
            SaveShelfLabelTemplatesMetadata(list);
            // When an existing entry was found, the returned item is a separate object from that
            // entry, though both carry the same file and display name.
            return item;
        }

        /// <summary>
        /// Copies an existing template to a new file and registers it. Without customFileName, the
        /// name is generated unique with the raf_ prefix and a timestamp. With one, it only goes
        /// through NormalizeFileName, gets no prefix, and any existing file of that name is
        /// overwritten by the copy.
        /// </summary>
        public static ShelfLabelTemplateItem SaveAsNewShelfLabelTemplate(string sourceFileName, string newDisplayName, string customFileName = null)
        {
            var name = (newDisplayName ?? "").Trim();
            if (string.IsNullOrEmpty(name)) name = "Kopya Raf Etiketi";

            var safeFileName = string.IsNullOrWhiteSpace(customFileName)
                ? GenerateUniqueTemplateFileName(name)
                : NormalizeFileName(customFileName, name);
                
            // A missing source is not an error; the target then receives the default shelf layout
            // instead of a copy.
            var sourcePath = ResolveTemplatePath(sourceFileName);
            var targetPath = ResolveTemplatePath(safeFileName);

            if (File.Exists(sourcePath))
            {
                File.Copy(sourcePath, targetPath, true);
            }
            else
            {
                File.WriteAllText(targetPath, GetDefaultShelfLabelFrxXml(), Encoding.UTF8);
            }

            var item = new ShelfLabelTemplateItem
            {
                FileName = safeFileName,
                DisplayName = name,
                IsDefault = false,
                CreatedAt = DateTime.Now
            };

            // The scan has already listed the copied file under the source's embedded title, for
            // example "YatayRaf" when copying YatayRaf.frx. This step replaces that title with the
            // new display name.
            var list = GetShelfLabelTemplates();
            var existing = list.FirstOrDefault(x => string.Equals(x.FileName, safeFileName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.DisplayName = name;
            }
            else
            {
                list.Add(item);
            }
            SaveShelfLabelTemplatesMetadata(list);
            return item;
        }

        /// <summary>
        /// Copies an external .frx into the folder, renamed to carry the raf_ prefix and the .frx
        /// extension. "Etiket.frx" becomes "raf_Etiket.frx" and "label" becomes "raf_label.frx". A
        /// file of that name already in the folder is overwritten without prompting.
        /// </summary>
        public static ShelfLabelTemplateItem ImportShelfLabelTemplate(string sourceFilePath, string displayName = null)
        {
            // A missing or blank source path throws FileNotFoundException before anything is
            // written.
            if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
                throw new FileNotFoundException("Seçilen şablon dosyası bulunamadı.", sourceFilePath);

            var fileName = Path.GetFileName(sourceFilePath);
            if (!fileName.StartsWith("raf_", StringComparison.OrdinalIgnoreCase))
            {
                fileName = "raf_" + fileName;
            }
            if (!fileName.EndsWith(".frx", StringComparison.OrdinalIgnoreCase))
            {
                fileName += ".frx";
            }

            var targetPath = ResolveTemplatePath(fileName);
            File.Copy(sourceFilePath, targetPath, true);

            // Without a display name, the label comes from the final file name, so
            // "raf_Etiket.frx" is shown as "raf Etiket".
            var name = (displayName ?? "").Trim();
            if (string.IsNullOrEmpty(name))
            {
                name = Path.GetFileNameWithoutExtension(fileName).Replace('_', ' ');
            }

            var item = new ShelfLabelTemplateItem
            {
                FileName = fileName,
                DisplayName = name,
                IsDefault = false,
                CreatedAt = DateTime.Now
            };

            var list = GetShelfLabelTemplates();
            var existing = list.FirstOrDefault(x => string.Equals(x.FileName, fileName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.DisplayName = name;
            }
            else
            {
                list.Add(item);
            }
            SaveShelfLabelTemplatesMetadata(list);
            return item;
        }

        /// <summary>
        /// The four defaults are refused with an exception before anything is touched. For any
        /// other name, the file is deleted best-effort and its entry removed from the JSON. The
        /// method returns true whether or not the file existed or could be deleted.
        /// </summary>
        public static bool DeleteShelfLabelTemplate(string fileName)
        {
            if (IsDefaultShelfLabelTemplate(fileName)) throw new System.InvalidOperationException("Varsayılan şablonlar silinemez.");

            // ResolveTemplatePath strips directories, so this method can only delete a file inside
            // the reports folder.
            var targetPath = ResolveTemplatePath(fileName);
            if (File.Exists(targetPath))
            {
                try { File.Delete(targetPath); } catch { }
            }

            // GetShelfLabelTemplates already drops entries whose file is gone. The explicit
            // RemoveAll also removes the entry when the delete failed and the file still exists.
            var list = GetShelfLabelTemplates();
            list.RemoveAll(x => string.Equals(x.FileName, fileName, StringComparison.OrdinalIgnoreCase));
            SaveShelfLabelTemplatesMetadata(list);
            return true;
        }

        /// <summary>
        /// Builds "raf_&lt;cleaned name&gt;_&lt;yyyyMMdd_HHmmss&gt;.frx" and, if that file exists,
        /// tries _1, _2 and so on until a free name is found. Example: "Yeni Raf Etiketi" is
        /// cleaned to "yeni_raf_etiketi", which lacks the prefix and becomes
        /// "raf_yeni_raf_etiketi_&lt;timestamp&gt;.frx". A null prefix starts from "raf_tasarim",
        /// which already has the prefix.
        /// </summary>
        public static string GenerateUniqueTemplateFileName(string basePrefix)
        {
            var prefix = (basePrefix ?? "raf_tasarim").Trim();
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                prefix = prefix.Replace(c, '_');
            }
            // Cleaning happens before the prefix check, so "Raf Etiketi" lower-cases to
            // "raf_etiketi" and is not prefixed a second time.
            prefix = prefix.Replace(' ', '_').ToLowerInvariant();

            if (!prefix.StartsWith("raf_", StringComparison.OrdinalIgnoreCase))
            {
                prefix = "raf_" + prefix;
            }

            // A trailing ".frx" is removed so the timestamp goes before the extension. "Foo.frx"
            // becomes "raf_foo_<timestamp>.frx", not "raf_foo.frx_<timestamp>.frx".
            if (prefix.EndsWith(".frx", StringComparison.OrdinalIgnoreCase))
            {
                prefix = prefix.Substring(0, prefix.Length - 4);
            }

            // The timestamp is local time to the second, so two names generated within the same
            // second depend on the counter loop to differ.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var baseCandidate = prefix + "_" + timestamp + ".frx";

            var candidate = baseCandidate;
            int counter = 1;
            // Uniqueness is checked only against files on disk, not against the JSON list or the
            // database.
            while (File.Exists(ResolveTemplatePath(candidate)))
            {
                candidate = $"{prefix}_{timestamp}_{counter}.frx";
                counter++;
            }
            return candidate;
        }

        // ────────────────── Şablon Dosyası İşlemleri ──────────────────

        public static void EnsureTemplateFile(string fileName)
        {
            // Creates or repairs one template file by name. The two barcode names are rewritten
            // when missing, empty or lacking the text "50x30". Any other name is left alone once
            // it exists with non-zero length; otherwise it gets a built-in layout chosen by name,
            // the default shelf layout if the name contains "raf", or a 50×30 layout built in
            // code.
            var target = ResolveTemplatePath(fileName);
            // The raw name is tested for "raf" anywhere, ignoring case, so "raf_kampanya.frx" and
            // "YatayRaf.frx" both qualify. The named cases below are checked before this flag is
            // used.
            var isShelf = (fileName ?? "").IndexOf("raf", StringComparison.OrdinalIgnoreCase) >= 0;

            if (string.Equals(fileName, "50x30_barkod_etiketi.frx", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fileName, "barkod_etiketi.frx", StringComparison.OrdinalIgnoreCase))
            {
                // The built-in barcode XML names its report "50x30_barkod_etiketi", so a file
                // written from it passes the content check. An older file lacking that text is
                // replaced, discarding any edits made to it. A read error leaves needsOverwrite
                // false.
                bool needsOverwrite = false;
                if (File.Exists(target))
                {
                    try
                    {
                        var existingContent = File.ReadAllText(target, Encoding.UTF8);
                        if (!existingContent.Contains("50x30")) needsOverwrite = true;
                    }
                    catch { }
                }

                // The length is read only when the file exists, because the || chain stops at the
                // first true test.
                if (!File.Exists(target) || needsOverwrite || new FileInfo(target).Length == 0)
                {
                    File.WriteAllText(target, GetBarkodEtiketiFrxXml(), Encoding.UTF8);
                }
                return;
            }

            // From here on, an existing non-empty file is never touched, so user edits to the
            // other templates survive every call.
            if (File.Exists(target) && new FileInfo(target).Length > 0)
                return;

            if (string.Equals(fileName, "bilgi_fisi.frx", StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllText(target, GetBilgiFisiFrxXml(), Encoding.UTF8);
            }
            else if (string.Equals(fileName, "YatayRaf.frx", StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllText(target, GetYatayRafFrxXml(), Encoding.UTF8);
            }
            else if (string.Equals(fileName, "DikeyRaf.frx", StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllText(target, GetDikeyRafFrxXml(), Encoding.UTF8);
            }
            else if (string.Equals(fileName, "BK-2052.frx", StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllText(target, GetBk2052FrxXml(), Encoding.UTF8);
            }
            else if (string.Equals(fileName, "50x30_barkod_etiketi.frx", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(fileName, "barkod_etiketi.frx", StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllText(target, GetBarkodEtiketiFrxXml(), Encoding.UTF8);
            }
            else if (isShelf)
            {
                File.WriteAllText(target, GetDefaultShelfLabelFrxXml(), Encoding.UTF8);
            }
            else
            {
                // Used for names that are neither built in nor shelf-like. A report is assembled
                // in code and saved, bound to the same sql1 table shape that the render methods
                // register later.
                using (var report = new Report())
                {
                    var dt = CreateBarcodeDataTable();
                    // The source is looked up by the same name and enabled before the band is
                    // bound to it, the same steps every other method here uses with sql1.
                    report.RegisterData(dt, "sql1");

                    var ds = report.GetDataSource("sql1");
                    if (ds != null)
                        ds.Enabled = true;

                    var page = new ReportPage();
                    report.Pages.Add(page);

                    // Page sizes are in millimetres, object bounds in report units at about 3.78
                    // units per millimetre. The 50×30 mm page with 2 mm margins leaves 46 mm,
                    // roughly 174 units, so the 170-unit-wide texts fit across. The three 18-unit
                    // rows at 0, 20 and 40 fit inside the 80-unit band.
                    page.PaperWidth = 50.0f;
                    page.PaperHeight = 30.0f;
                    page.LeftMargin = 2f;
                    page.TopMargin = 2f;
                    page.RightMargin = 2f;
                    page.BottomMargin = 2f;

                    var data = new DataBand();
                    data.Height = 80.0f;
                    data.DataSource = ds;
                    page.Bands.Add(data);

                    var nameText = new TextObject();
                    nameText.Bounds = new System.Drawing.RectangleF(0f, 0f, 170f, 18f);
                    nameText.Text = "[sql1.Name]";
                    nameText.HorzAlign = HorzAlign.Center;
                    nameText.Font = new System.Drawing.Font("Arial", 8f, System.Drawing.FontStyle.Bold);
                    data.Objects.Add(nameText);

                    var barcodeText = new TextObject();
                    barcodeText.Bounds = new System.Drawing.RectangleF(0f, 20f, 170f, 18f);
                    barcodeText.Text = "[sql1.Barcode]";
                    barcodeText.HorzAlign = HorzAlign.Center;
                    barcodeText.Font = new System.Drawing.Font("Arial", 9f);
                    data.Objects.Add(barcodeText);

                    var priceText = new TextObject();
                    priceText.Bounds = new System.Drawing.RectangleF(0f, 40f, 170f, 18f);
                    priceText.Text = "[sql1.Price]";
                    priceText.HorzAlign = HorzAlign.Center;
                    priceText.Font = new System.Drawing.Font("Arial", 9f, System.Drawing.FontStyle.Bold);
                    data.Objects.Add(priceText);

                    // Only the saved file remains once the using block disposes the report.
                    report.Save(target);
                }
            }
        }

        /// <summary>
        /// Opens the template in the FastReport designer with one sample row bound, so fields show
        /// realistic values while editing. The template is ensured and copied to .bak before
        /// loading, so the state from just before this session can be restored.
        /// </summary>
        public static bool OpenDesign(string fileName, IWin32Window owner = null, ShelfLabelItem sampleItem = null)
        {
            EnsureTemplateFile(fileName);
            var path = ResolveTemplatePath(fileName);

            EnsureTemplateBackup(path);

            using (var report = new Report())
            {
                report.Load(path);

                var dt = CreateBarcodeDataTable();
                var item = sampleItem ?? CreateSampleShelfLabelItem();
                // The caller's item, or the fixed sample, is bound as a single row without
                // quantity expansion.
                PopulateShelfLabelDataTable(dt, new[] { item });
                report.RegisterData(dt, "sql1");

                var ds = report.GetDataSource("sql1");
                if (ds != null)
                    ds.Enabled = true;

                // These are process-wide FastReport settings rather than per-report ones, so they
                // also apply to any report shown afterwards.
                FastReport.Utils.Config.ReportSettings.ShowProgress = false;
                FastReport.Utils.Config.PreviewSettings.ShowInTaskbar = true;
                FastReport.Utils.Config.PreviewSettings.TopMost = false;

                // Replaces the designer's save dialog. Whatever folder the user browses to, only
                // the chosen file name is kept and joined to ReportsFolder, so saving from the
                // designer always writes into the reports folder. Cancelling the dialog cancels
                // the save.
                void openSaveDialogHandler(object s, FastReport.Design.OpenSaveDialogEventArgs e)
                {
                    using (var sfd = new System.Windows.Forms.SaveFileDialog())
                    {
                        sfd.Title = "Raf Etiketi Şablonunu Kaydet";
                        sfd.Filter = "FastReport Şablonu (*.frx)|*.frx";
                        sfd.InitialDirectory = ReportsFolder;
                        sfd.FileName = Path.GetFileName(e.FileName);

                        if (sfd.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK)
                        {
                            var selectedFileName = Path.GetFileName(sfd.FileName);
                            var fullPath = Path.Combine(ReportsFolder, selectedFileName);
                            e.FileName = fullPath;
                            e.Cancel = false;
                        }
                        else
                        {
                            e.Cancel = true;
                        }
                    }
                }

                // CustomSaveDialog is a static event, so the handler is attached only for this
                // session and detached in finally. Without that, handlers from earlier calls would
                // stay subscribed and each would keep its captured owner alive.
                FastReport.Utils.Config.DesignerSettings.CustomSaveDialog += openSaveDialogHandler;
                try
                {
                    // Design(true) opens the designer modally. The designer's own Save writes the
                    // template, so nothing is written after it closes: edits discarded there stay
                    // out of the file and the pre-edit ".bak" is kept. The method returns true.
                    report.Design(true);
                    return true;
                }
                finally
                {
                    FastReport.Utils.Config.DesignerSettings.CustomSaveDialog -= openSaveDialogHandler;

                    // After the modal designer closes, the owning form is brought back to the
                    // front if it still exists and is visible. Activation errors are ignored.
                    var parentForm = owner as System.Windows.Forms.Form;
                    if (parentForm != null && !parentForm.IsDisposed && parentForm.Visible)
                    {
                        try
                        {
                            parentForm.BringToFront();
                            parentForm.Activate();
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Only the exact BK-2052 file name counts, ignoring case and directory. A copy saved under
        /// another name does not get the 52-label sample in CreateBoundShelfLabelReport.
        /// </summary>
        public static bool IsBk2052Template(string fileName)
        {
            var name = Path.GetFileName(fileName ?? "");
            return string.Equals(name, "BK-2052.frx", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>BK-2052 şablonunun ilk sayfasını görüntü olarak üretir; kuyruk boşsa sayfa örnek ürünle doldurulur.</summary>
        public static Bitmap RenderBk2052LayoutPreview(string fileName, IList<ShelfLabelItem> queue, float dpi = 150f)
        {
            // A null queue is handled like an empty one. The sample's quantity of
            // Bk2052LabelsPerPage with repeatByQuantity produces 52 identical rows, exactly one
            // full sheet. The method returns null only when the template file is absent after
            // EnsureTemplateFile.
            EnsureTemplateFile(fileName);
            var path = ResolveTemplatePath(fileName);
            if (!File.Exists(path)) return null;

            using (var report = new Report())
            {
                report.Load(path);

                var dt = CreateBarcodeDataTable();
                if (queue != null && queue.Count > 0)
                {
                    // Queue items are repeated by their quantity, each clamped to 1..999 in
                    // PopulateShelfLabelDataTable. A queue with more than 52 labels spills onto
                    // later pages, which the export below leaves out.
                    PopulateShelfLabelDataTable(dt, queue, repeatByQuantity: true);
                }
                else
                {
                    // Same values as CreateSampleShelfLabelItem except for the quantity.
                    var sample = new ShelfLabelItem
                    {
                        Name = "ÖRNEK ÜRÜN ADI BURAYA",
                        Barcode = "8691234567890",
                        Code = "123456",
                        Price = 47.90m,
                        Unit = "Adet",
                        VatRate = 1m,
                        Origin = "TÜRKİYE",
                        PriceDate = "23.10.2026",
                        PrintDate = DateTime.Now.ToString("dd.MM.yyyy"),
                        Quantity = Bk2052LabelsPerPage
                    };
                    PopulateShelfLabelDataTable(dt, new[] { sample }, repeatByQuantity: true);
                }
                report.RegisterData(dt, "sql1");
                var ds = report.GetDataSource("sql1");
                if (ds != null) ds.Enabled = true;

                FastReport.Utils.Config.ReportSettings.ShowProgress = false;
                report.Prepare();

                using (var exporter = new FastReport.Export.Image.ImageExport())
                {
                    exporter.ImageFormat = FastReport.Export.Image.ImageExportFormat.Png;
                    // The resolution is rounded and never drops below 72 dpi: 150.4 gives 150, and
                    // 50 gives 72. PageNumbers "1" limits the export to the first prepared page.
                    exporter.Resolution = Math.Max(72, (int)Math.Round(dpi));
                    exporter.ShowProgress = false;
                    exporter.PageNumbers = "1";

                    using (var ms = new MemoryStream())
                    {
                        report.Export(exporter, ms);
                        ms.Position = 0;
                        // The caller owns the returned Bitmap and should dispose it.
                        return new Bitmap(ms);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a loaded, data-bound report that has not been prepared. The caller owns it and
        /// must dispose it, which is why there is no using block here. With a null or empty queue,
        /// a sample is bound instead: 52 copies for BK-2052 so a full sheet shows, and one copy for
        /// any other template.
        /// </summary>
        public static FastReport.Report CreateBoundShelfLabelReport(string fileName, IList<ShelfLabelItem> queue)
        {
            EnsureTemplateFile(fileName);
            var path = ResolveTemplatePath(fileName);

            var report = new Report();
            report.Load(path);

            var dt = CreateBarcodeDataTable();
            if (queue != null && queue.Count > 0)
            {
                PopulateShelfLabelDataTable(dt, queue, repeatByQuantity: true);
            }
            else
            {
                if (IsBk2052Template(fileName))
                {
                    var sample = CreateSampleShelfLabelItem();
                    sample.Quantity = Bk2052LabelsPerPage;
                    PopulateShelfLabelDataTable(dt, new[] { sample }, repeatByQuantity: true);
                }
                else
                {
                    PopulateShelfLabelDataTable(dt, new[] { CreateSampleShelfLabelItem() });
                }
            }

            report.RegisterData(dt, "sql1");
            var ds = report.GetDataSource("sql1");
            if (ds != null) ds.Enabled = true;

            // ShowProgress is switched off process-wide, as in the other entry points.
            FastReport.Utils.Config.ReportSettings.ShowProgress = false;
            return report;
        }

        /// <summary>
        /// Returns a fresh instance on each call, so CreateBoundShelfLabelReport can change
        /// Quantity without affecting other callers. PrintDate is today's date in dd.MM.yyyy form.
        /// </summary>
        private static ShelfLabelItem CreateSampleShelfLabelItem()
        {
            return new ShelfLabelItem
            {
                Name = "ÖRNEK ÜRÜN ADI BURAYA",
                Barcode = "8691234567890",
                Code = "123456",
                Price = 47.90m,
                Unit = "Adet",
                VatRate = 1m,
                Origin = "TÜRKİYE",
                PriceDate = "23.10.2026",
                PrintDate = DateTime.Now.ToString("dd.MM.yyyy"),
                Quantity = 1
            };
        }

        /// <summary>
        /// Renders the template with a single row and returns it as a PNG-backed Bitmap. Without an
        /// item, a smaller sample is used that leaves VatRate, Origin and the dates unset. Under
        /// the BK-2052 script, that sample's barcode "8690000000000" fails the EAN-13 check: the
        /// weighted sum is 35, so the expected check digit is 5 but the actual one is 0. It is
        /// therefore drawn as Code 128.
        /// </summary>
        public static Bitmap RenderReportToBitmap(string fileName, ShelfLabelItem item, float dpi = 300f)
        {
            EnsureTemplateFile(fileName);
            var path = ResolveTemplatePath(fileName);

            if (!File.Exists(path)) return null;

            using (var report = new Report())
            {
                report.Load(path);

                var dt = CreateBarcodeDataTable();
                var sampleItem = item ?? new ShelfLabelItem { Name = "ÖRNEK ÜRÜN ADI", Barcode = "8690000000000", Price = 49.90m, Code = "12345", Unit = "Adet" };
                PopulateShelfLabelDataTable(dt, new[] { sampleItem });
                report.RegisterData(dt, "sql1");

                var ds = report.GetDataSource("sql1");
                if (ds != null)
                    ds.Enabled = true;

                FastReport.Utils.Config.ReportSettings.ShowProgress = false;
                report.Prepare();

                using (var exporter = new ImageExport())
                {
                    exporter.ImageFormat = ImageExportFormat.Png;
                    // Unlike the BK-2052 preview, the dpi is only rounded and has no lower bound.
                    exporter.Resolution = (int)Math.Round(dpi);
                    exporter.ShowProgress = false;

                    using (var ms = new MemoryStream())
                    {
                        report.Export(exporter, ms);
                        ms.Position = 0;
                        return new Bitmap(ms);
                    }
                }
            }
        }

        /// <summary>
        /// Prints the queue without user interaction. A null or empty queue throws before anything
        /// is loaded, and quantities are expanded into repeated rows.
        /// </summary>
        public static void PrintWithFastReport(string fileName, IList<ShelfLabelItem> queue, string printerName)
        {
            if (queue == null || queue.Count == 0)
                throw new InvalidOperationException("Yazdırılacak etiket bulunmuyor.");

            EnsureTemplateFile(fileName);
            var path = ResolveTemplatePath(fileName);

            using (var report = new Report())
            {
                report.Load(path);

                var dt = CreateBarcodeDataTable();
                PopulateShelfLabelDataTable(dt, queue, repeatByQuantity: true);
                report.RegisterData(dt, "sql1");

                var ds = report.GetDataSource("sql1");
                if (ds != null)
                    ds.Enabled = true;

                // Yazdırma diyaloğu gösterilmez; hedef yazıcı adı ShelfLabelPrintService üzerinden çözülür.
                FastReport.Utils.Config.ReportSettings.ShowProgress = false;
                report.PrintSettings.ShowDialog = false;
                // Copies is forced to 1 because repeats are already expanded into rows. Otherwise
                // a copy count saved in the template would multiply every label.
                report.PrintSettings.Copies = 1;
                report.PrintSettings.PrintMode = PrintMode.Default;

                // The requested name goes through ShelfLabelPrintService.ResolvePreferredPrinter.
                // A blank result keeps whatever printer the loaded report's print settings already
                // hold.
                var resolvedPrinter = ShelfLabelPrintService.ResolvePreferredPrinter(printerName);
                if (!string.IsNullOrWhiteSpace(resolvedPrinter))
                {
                    report.PrintSettings.Printer = resolvedPrinter;
                }

                report.Prepare();
                report.Print();
            }
        }

        /// <summary>
        /// Binds the queue the same way as PrintWithFastReport but writes the prepared pages to a
        /// PDF. A null or empty queue throws, and pdfFilePath is passed to FastReport as given, not
        /// resolved into the reports folder.
        /// </summary>
        public static void ExportPdfWithFastReport(string fileName, IList<ShelfLabelItem> queue, string pdfFilePath)
        {
            if (queue == null || queue.Count == 0)
                throw new InvalidOperationException("Dışa aktarılacak etiket bulunmuyor.");

            EnsureTemplateFile(fileName);
            var path = ResolveTemplatePath(fileName);

            using (var report = new Report())
            {
                report.Load(path);

                var dt = CreateBarcodeDataTable();
                PopulateShelfLabelDataTable(dt, queue, repeatByQuantity: true);
                report.RegisterData(dt, "sql1");

                var ds = report.GetDataSource("sql1");
                if (ds != null)
                    ds.Enabled = true;

                FastReport.Utils.Config.ReportSettings.ShowProgress = false;
                report.Prepare();

                using (var exporter = new PDFExport())
                {
                    exporter.ShowProgress = false;
                    report.Export(exporter, pdfFilePath);
                }
            }
        }

        /// <summary>
        /// Tries the FirmaAdi setting, then CustomerDisplayCompanyName, trimming each value. If
        /// both are blank or missing, it falls back to a fixed name.
        /// </summary>
        public static string GetDefaultCompanyName()
        {
            var settings = new AppSettingsService();
            var name = settings.GetValue("FirmaAdi", null)?.Trim();
            if (string.IsNullOrEmpty(name))
                name = settings.GetValue("CustomerDisplayCompanyName", null)?.Trim();
            if (string.IsNullOrEmpty(name))
                name = "OBLALIA DESKTOP";
            return name;
        }

        /// <summary>
        /// Appends rows to dt: one per item, or with repeatByQuantity, Quantity copies clamped to
        /// 1..999. A quantity of 0 or below gives 1, 5 gives 5, and 1200 gives 999. Null items are
        /// skipped, and a null table or list does nothing. The columns written unconditionally must
        /// exist in dt, as they do in CreateBarcodeDataTable.
        /// </summary>
        public static void PopulateShelfLabelDataTable(DataTable dt, IEnumerable<ShelfLabelItem> items, bool repeatByQuantity = false)
        {
            if (dt == null || items == null) return;
            // Read once per call rather than per row, so every row in a batch carries the same
            // company name.
            var defaultCompanyName = GetDefaultCompanyName();
            // tr-TR formatting applies only to PriceWithSymbol: 47.90 becomes "₺47,90" and 1234.5
            // becomes "₺1.234,50". The other price strings come from the item's own formatted
            // properties.
            var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

            foreach (var item in items)
            {
                if (item == null) continue;
                int times = repeatByQuantity ? Math.Max(1, Math.Min(item.Quantity, 999)) : 1;
                for (int i = 0; i < times; i++)
                {
                    var row = dt.NewRow();
                    row["Name"] = item.Name ?? "";
                    // Name and Price are each written under two column names, so templates using
                    // either name show the same value.
                    row["ProductName"] = item.Name ?? "";
                    row["Barcode"] = item.Barcode ?? "";
                    row["Price"] = item.Price;
                    row["SalePrice"] = item.Price;
                    row["Code"] = item.Code ?? "";
                    row["Unit"] = item.Unit ?? "Adet";
                    row["PriceInteger"] = item.PriceIntegerPart;
                    row["PriceDecimal"] = item.PriceDecimalPart;
                    row["PriceFormatted"] = item.FormattedPrice;
                    row["Currency"] = "₺";
                    row["UnitPrice"] = item.UnitPriceFormatted;
                    row["VatRate"] = item.VatFormatted;
                    row["Origin"] = item.OriginFormatted;
                    row["PriceDate"] = item.PriceDateFormatted;
                    row["PrintDate"] = item.PrintDateFormatted;
                    row["IsYerli"] = item.IsYerli;

                    // These Contains checks let the method fill tables built elsewhere that omit
                    // these columns. The table from CreateBarcodeDataTable has all of them.
                    if (dt.Columns.Contains("PriceWithSymbol"))
                        row["PriceWithSymbol"] = "₺" + item.Price.ToString("N2", tr);

                    if (dt.Columns.Contains("CompanyName"))
                        row["CompanyName"] = defaultCompanyName;
                    if (dt.Columns.Contains("FirmaAdi"))
                        row["FirmaAdi"] = defaultCompanyName;
                    // Rows filled here always have IsPlaceholder false. The BK-2052 script hides a
                    // label's contents only when this flag is set, or when name, barcode and
                    // formatted price are all empty.
                    if (dt.Columns.Contains("IsPlaceholder"))
                        row["IsPlaceholder"] = false;

                    dt.Rows.Add(row);
                }
            }
        }

        /// <summary>
        /// Defines the table name and column set that the label templates bind to as [sql1.Column].
        /// Renaming a column here breaks every template that uses it. It is a superset: each
        /// built-in label template declares only part of these columns, and the generated fallback
        /// layout uses just three.
        /// </summary>
        public static DataTable CreateBarcodeDataTable()
        {
            return new DataTable("sql1")
            {
                Columns =
                {
                    { "Name", typeof(string) },
                    { "Barcode", typeof(string) },
                    { "Price", typeof(decimal) },
                    { "Code", typeof(string) },
                    { "Unit", typeof(string) },
                    { "ProductName", typeof(string) },
                    { "SalePrice", typeof(decimal) },
                    { "PriceInteger", typeof(string) },
                    { "PriceDecimal", typeof(string) },
                    { "PriceFormatted", typeof(string) },
                    { "PriceWithSymbol", typeof(string) },
                    { "Currency", typeof(string) },
                    { "UnitPrice", typeof(string) },
                    { "VatRate", typeof(string) },
                    { "Origin", typeof(string) },
                    { "PriceDate", typeof(string) },
                    { "PrintDate", typeof(string) },
                    { "CompanyName", typeof(string) },
                    { "FirmaAdi", typeof(string) },
                    { "IsYerli", typeof(bool) },
                    { "IsPlaceholder", typeof(bool) }
                }
            };
        }

        // ─────────────── FRX Şablon XML'leri ───────────────

        public static string GetBarkodEtiketiFrxXml()
        {
            // Built-in 50×30 mm barcode label. EnsureTemplateFile looks for the "50x30" in its
            // report name before deciding whether to overwrite the file. The band script picks
            // EAN-13 for codes of 12 or 13 digits, such as "8691234567890", and Code 128
            // otherwise, falling back to Code 128 if EAN-13 cannot be set. An empty barcode keeps
            // the designed Code 128. The price and company text come from the PriceWithSymbol and
            // CompanyName columns that PopulateShelfLabelDataTable fills.
            return @"<?xml version=""1.0"" encoding=""utf-8""?>
<Report ScriptLanguage=""CSharp"" ReportInfo.Created=""11/18/2026 12:00:00"" ReportInfo.Modified=""11/18/2026 16:20:00"" ReportInfo.CreatorVersion=""2019.4.9.0"" ReportInfo.Name=""50x30_barkod_etiketi"" PrintSettings.ShowDialog=""false"">
  <ScriptText>
    using System;
    using FastReport;
    using FastReport.Barcode;
    namespace FastReport
    {
      public class ReportScript
      {
        private void Data1_BeforePrint(object sender, EventArgs e)
        {
          try
          {
            // Barkod EAN-13 vs Code 128 Seçimi (Fontlara müdahale edilmez, kullanıcının tasarım panelindeki punto ve font ayarları korunur)
            string b = Convert.ToString(Report.GetColumnValue(""sql1.Barcode""));
            if (!string.IsNullOrEmpty(b))
            {
              b = b.Trim();
              bool allDigits = true;
              for (int i = 0; i &lt; b.Length; i++)
              {
                if (b[i] &lt; '0' || b[i] &gt; '9') { allDigits = false; break; }
              }
              if ((b.Length == 12 || b.Length == 13) &amp;&amp; allDigits)
              {
                try { Barcode1.Barcode = new BarcodeEAN13(); }
                catch { Barcode1.Barcode = new Barcode128(); }
              }
              else
              {
                Barcode1.Barcode = new Barcode128();
              }
            }
          }
          catch { }
        }
      }
    }
  </ScriptText>
  <Dictionary>
    <TableDataSource Name=""sql1"" ReferenceName=""sql1"" DataType=""System.Int32"" Enabled=""true"">
      <Column Name=""Name"" DataType=""System.String""/>
      <Column Name=""Barcode"" DataType=""System.String""/>
      <Column Name=""Price"" DataType=""System.Decimal""/>
      <Column Name=""Code"" DataType=""System.String""/>
      <Column Name=""Unit"" DataType=""System.String""/>
      <Column Name=""ProductName"" DataType=""System.String""/>
      <Column Name=""SalePrice"" DataType=""System.Decimal""/>
      <Column Name=""PriceInteger"" DataType=""System.String""/>
      <Column Name=""PriceDecimal"" DataType=""System.String""/>
      <Column Name=""PriceFormatted"" DataType=""System.String""/>
      <Column Name=""PriceWithSymbol"" DataType=""System.String""/>
      <Column Name=""Currency"" DataType=""System.String""/>
      <Column Name=""CompanyName"" DataType=""System.String""/>
      <Column Name=""FirmaAdi"" DataType=""System.String""/>
    </TableDataSource>
  </Dictionary>
  <ReportPage Name=""Page1"" PaperWidth=""50"" PaperHeight=""30"" LeftMargin=""1.5"" TopMargin=""1.5"" RightMargin=""1.5"" BottomMargin=""1.5"" Watermark.Font=""Arial, 60pt"">
    <DataBand Name=""Data1"" Width=""177.64"" Height=""102.05"" DataSource=""sql1"" BeforePrintEvent=""Data1_BeforePrint"">
      <ShapeObject Name=""OuterBorder"" Left=""0.6"" Top=""0.6"" Width=""176.44"" Height=""100.85"" Shape=""Rectangle"" Border.Lines=""All"" Border.Width=""1.2"" Border.Color=""Black""/>
      <TextObject Name=""TextName"" Left=""2"" Top=""2"" Width=""173.64"" Height=""24"" Text=""[sql1.Name]"" HorzAlign=""Center"" VertAlign=""Center"" WordWrap=""true"" AutoShrink=""FontSize"" AutoShrinkMinSize=""6"" Font=""Arial, 8.5pt, style=Bold""/>
      <LineObject Name=""LineTopAccent"" Left=""0.6"" Top=""27"" Width=""176.44"" Border.Color=""11, 103, 238"" Border.Width=""1.2""/>
      <BarcodeObject Name=""Barcode1"" Left=""4"" Top=""30"" Width=""66"" Height=""32"" AutoSize=""false"" ShowText=""false"" DataColumn=""sql1.Barcode"" Text=""[sql1.Barcode]"" AllowExpressions=""true"" Barcode=""Code128""/>
      <TextObject Name=""TextBarcodeDigits"" Left=""2"" Top=""63"" Width=""70"" Height=""12"" Text=""[sql1.Barcode]"" HorzAlign=""Center"" VertAlign=""Center"" WordWrap=""false"" Font=""Arial, 8pt""/>
      <LineObject Name=""LineMiddleDivider"" Left=""75"" Top=""30"" Height=""44"" Border.Color=""166, 164, 165"" Border.Width=""0.8""/>
      <TextObject Name=""TextPrice"" Left=""79"" Top=""28"" Width=""94"" Height=""48"" Text=""[sql1.PriceWithSymbol]"" HorzAlign=""Center"" VertAlign=""Center"" WordWrap=""false"" Padding=""1, 0, 1, 0"" AutoShrink=""FontSize"" AutoShrinkMinSize=""6"" Font=""Tahoma, 9pt, style=Bold""/>
      <LineObject Name=""LineBottomAccent"" Left=""0.6"" Top=""78.5"" Width=""176.44"" Border.Color=""11, 103, 238"" Border.Width=""1.2""/>
      <TextObject Name=""TextCompany"" Left=""2"" Top=""79.5"" Width=""173.64"" Height=""21"" Text=""[sql1.CompanyName]"" HorzAlign=""Center"" VertAlign=""Center"" WordWrap=""false"" Font=""Arial, 11pt, style=Bold""/>
    </DataBand>
  </ReportPage>
</Report>";
        }

        public static string GetDefaultShelfLabelFrxXml()
        {
            // Default 100×38 mm shelf label, also used for new templates, copies whose source is
            // missing, and raf-named files. Its report name "Raf Etiketi 100x38" is the title
            // GetFrxReportTitle reads from copies, and the pattern EnsureSeed renames back to "Raf
            // Etiketi". The large integer part and the smaller "decimal ₺" part of the price come
            // from the separate PriceInteger and PriceDecimal columns. It has no script, so the
            // barcode stays Code 128.
            return @"<?xml version=""1.0"" encoding=""utf-8""?>
<Report ScriptLanguage=""CSharp"" ReportInfo.Created=""09/08/2026 00:00:00"" ReportInfo.Modified=""10/23/2026 12:00:00"" ReportInfo.CreatorVersion=""2019.4.9.0"" ReportInfo.Name=""Raf Etiketi 100x38"" PrintSettings.ShowDialog=""false"">
  <Dictionary>
    <TableDataSource Name=""sql1"" ReferenceName=""sql1"" DataType=""System.Int32"" Enabled=""true"">
      <Column Name=""Name"" DataType=""System.String""/>
      <Column Name=""Barcode"" DataType=""System.String""/>
      <Column Name=""Price"" DataType=""System.Decimal""/>
      <Column Name=""Code"" DataType=""System.String""/>
      <Column Name=""Unit"" DataType=""System.String""/>
      <Column Name=""ProductName"" DataType=""System.String""/>
      <Column Name=""SalePrice"" DataType=""System.Decimal""/>
      <Column Name=""PriceInteger"" DataType=""System.String""/>
      <Column Name=""PriceDecimal"" DataType=""System.String""/>
      <Column Name=""PriceFormatted"" DataType=""System.String""/>
      <Column Name=""Currency"" DataType=""System.String""/>
      <Column Name=""UnitPrice"" DataType=""System.String""/>
      <Column Name=""VatRate"" DataType=""System.String""/>
      <Column Name=""Origin"" DataType=""System.String""/>
      <Column Name=""PriceDate"" DataType=""System.String""/>
      <Column Name=""PrintDate"" DataType=""System.String""/>
    </TableDataSource>
  </Dictionary>
  <ReportPage Name=""Page1"" PaperWidth=""100"" PaperHeight=""38"" LeftMargin=""1.5"" TopMargin=""1.5"" RightMargin=""1.5"" BottomMargin=""1.5"" Watermark.Font=""Arial, 60pt"">
    <DataBand Name=""Data1"" Width=""366.61"" Height=""132.28"" DataSource=""sql1"">
      <ShapeObject Name=""OuterBorder"" Left=""0"" Top=""0"" Width=""366.61"" Height=""132.28"" Shape=""Rectangle"" Border.Lines=""All"" Border.Width=""1.2""/>
      <TextObject Name=""TextName"" Left=""8"" Top=""6"" Width=""214"" Height=""42"" Text=""[sql1.Name]"" WordWrap=""true"" Font=""Arial, 10.5pt, style=Bold""/>
      <TextObject Name=""TextCode"" Left=""8"" Top=""49"" Width=""214"" Height=""14"" Text=""Ürün Kodu: [sql1.Code]"" Font=""Arial, 7pt""/>
      <BarcodeObject Name=""Barcode1"" Left=""8"" Top=""65"" Width=""144"" Height=""48"" AutoSize=""false"" ShowText=""true"" DataColumn=""sql1.Barcode"" Text=""[sql1.Barcode]"" AllowExpressions=""true"" Barcode=""Code128""/>
      <ShapeObject Name=""PriceBox"" Left=""226"" Top=""6"" Width=""133"" Height=""58"" Shape=""Rectangle"" Border.Lines=""All"" Border.Width=""1.2""/>
      <TextObject Name=""TextPriceHeader"" Left=""226"" Top=""7"" Width=""133"" Height=""14"" Text=""SATIŞ FİYATI"" HorzAlign=""Center"" VertAlign=""Center"" Font=""Arial, 7.5pt, style=Bold""/>
      <LineObject Name=""PriceHeaderLine"" Left=""226"" Top=""22"" Width=""133"" Border.Width=""1""/>
      <TextObject Name=""TextPriceInteger"" Left=""227"" Top=""23"" Width=""82"" Height=""39"" Text=""[sql1.PriceInteger]"" HorzAlign=""Right"" VertAlign=""Center"" Font=""Arial, 21pt, style=Bold""/>
      <TextObject Name=""TextPriceDecimal"" Left=""310"" Top=""26"" Width=""48"" Height=""34"" Text=""[sql1.PriceDecimal] ₺"" HorzAlign=""Left"" VertAlign=""Top"" Font=""Arial, 9.5pt, style=Bold""/>
      <ShapeObject Name=""InfoBox"" Left=""156"" Top=""66"" Width=""203"" Height=""47"" Shape=""Rectangle"" Border.Lines=""All"" Border.Width=""0.8""/>
      <LineObject Name=""InfoBoxHLine"" Left=""156"" Top=""82"" Width=""203"" Border.Width=""0.8""/>
      <LineObject Name=""InfoBoxVLine1"" Left=""223"" Top=""66"" Height=""47"" Border.Width=""0.8""/>
      <LineObject Name=""InfoBoxVLine2"" Left=""290"" Top=""66"" Height=""47"" Border.Width=""0.8""/>
      <TextObject Name=""TextUnitHdr"" Left=""156"" Top=""67"" Width=""67"" Height=""14"" Text=""Birim Fiyatı"" HorzAlign=""Center"" VertAlign=""Center"" Font=""Arial, 6pt""/>
      <TextObject Name=""TextUnitVal"" Left=""156"" Top=""83"" Width=""67"" Height=""28"" Text=""[sql1.UnitPrice]"" HorzAlign=""Center"" VertAlign=""Center"" Font=""Arial, 6.5pt, style=Bold""/>
      <TextObject Name=""TextVatHdr"" Left=""223"" Top=""67"" Width=""67"" Height=""14"" Text=""KDV Dahildir"" HorzAlign=""Center"" VertAlign=""Center"" Font=""Arial, 6pt""/>
      <TextObject Name=""TextVatVal"" Left=""223"" Top=""83"" Width=""67"" Height=""28"" Text=""[sql1.VatRate]"" HorzAlign=""Center"" VertAlign=""Center"" Font=""Arial, 6.5pt, style=Bold""/>
      <TextObject Name=""TextOriginHdr"" Left=""290"" Top=""67"" Width=""69"" Height=""14"" Text=""Menşei"" HorzAlign=""Center"" VertAlign=""Center"" Font=""Arial, 6pt""/>
      <TextObject Name=""TextOriginVal"" Left=""290"" Top=""83"" Width=""69"" Height=""28"" Text=""[sql1.Origin]"" HorzAlign=""Center"" VertAlign=""Center"" Font=""Arial, 6.5pt, style=Bold""/>
      <LineObject Name=""FooterLine"" Left=""0"" Top=""117"" Width=""366.61"" Border.Width=""1""/>
      <TextObject Name=""TextFooterLeft"" Left=""8"" Top=""118"" Width=""180"" Height=""13"" Text=""Ürün Kodu: [sql1.Code]"" HorzAlign=""Left"" VertAlign=""Center"" Font=""Arial, 6.5pt, style=Bold""/>
      <TextObject Name=""TextFooterRight"" Left=""190"" Top=""118"" Width=""169"" Height=""13"" Text=""Fiyat Değişiklik Tarihi: [sql1.PriceDate]"" HorzAlign=""Right"" VertAlign=""Center"" Font=""Arial, 6.5pt, style=Bold""/>
    </DataBand>
  </ReportPage>
</Report>";
        }

        public static string GetBilgiFisiFrxXml()
        {
            // 80 mm roll receipt with unlimited page height. It binds to Header, Items, Totals,
            // Payments and Account instead of sql1; no method in this file registers those
            // sources, so whoever prints it must supply them under those names. The phone line
            // hides when Header.Telefon is empty, and the balance line shows only when
            // Header.ShowAccount is the text "1". NonShelfReportFiles keeps it out of the
            // shelf-label list.
            return @"<?xml version=""1.0"" encoding=""utf-8""?>
<Report ScriptLanguage=""CSharp"" ReportInfo.Created=""09/07/2026 12:00:00"" ReportInfo.Modified=""11/21/2026 16:50:00"" ReportInfo.CreatorVersion=""2019.4.9.0"" PrintSettings.ShowDialog=""false"" ReportInfo.Name=""Bilgi Fişi"" PaperSize=""Roll80mm"">
  <Dictionary>
    <TableDataSource Name=""Header"" ReferenceName=""Header"" DataType=""System.Int32"" Enabled=""true"">
      <Column Name=""Firma"" DataType=""System.String""/>
      <Column Name=""Telefon"" DataType=""System.String""/>
      <Column Name=""Kasa"" DataType=""System.String""/>
      <Column Name=""Kasiyer"" DataType=""System.String""/>
      <Column Name=""Tarih"" DataType=""System.String""/>
      <Column Name=""Saat"" DataType=""System.String""/>
      <Column Name=""FisNo"" DataType=""System.String""/>
      <Column Name=""YerelNo"" DataType=""System.String""/>
      <Column Name=""Musteri"" DataType=""System.String""/>
      <Column Name=""Odeme"" DataType=""System.String""/>
      <Column Name=""Baslik"" DataType=""System.String""/>
      <Column Name=""MaliUyari"" DataType=""System.String""/>
      <Column Name=""ShowAccount"" DataType=""System.String""/>
      <Column Name=""OncekiBorc"" DataType=""System.String""/>
      <Column Name=""SatisTutari"" DataType=""System.String""/>
      <Column Name=""ToplamBorc"" DataType=""System.String""/>
      <Column Name=""Alacak"" DataType=""System.String""/>
      <Column Name=""GuncelBakiye"" DataType=""System.String""/>
      <Column Name=""BakiyeEtiket"" DataType=""System.String""/>
      <Column Name=""BakiyeDurum"" DataType=""System.String""/>
      <Column Name=""BakiyeTamMetin"" DataType=""System.String""/>
    </TableDataSource>
    <TableDataSource Name=""Items"" ReferenceName=""Items"" DataType=""System.Int32"" Enabled=""true"">
      <Column Name=""UrunAdi"" DataType=""System.String""/>
      <Column Name=""Barkod"" DataType=""System.String""/>
      <Column Name=""Miktar"" DataType=""System.Decimal""/>
      <Column Name=""MiktarText"" DataType=""System.String""/>
      <Column Name=""Birim"" DataType=""System.String""/>
      <Column Name=""BirimFiyat"" DataType=""System.Decimal""/>
      <Column Name=""Tutar"" DataType=""System.Decimal""/>
      <Column Name=""KdvOran"" DataType=""System.Decimal""/>
      <Column Name=""Detay"" DataType=""System.String""/>
    </TableDataSource>
    <TableDataSource Name=""Totals"" ReferenceName=""Totals"" DataType=""System.Int32"" Enabled=""true"">
      <Column Name=""AraToplam"" DataType=""System.Decimal""/>
      <Column Name=""Indirim"" DataType=""System.Decimal""/>
      <Column Name=""KDV"" DataType=""System.Decimal""/>
      <Column Name=""GenelToplam"" DataType=""System.Decimal""/>
      <Column Name=""AraToplamText"" DataType=""System.String""/>
      <Column Name=""KdvText"" DataType=""System.String""/>
      <Column Name=""GenelToplamText"" DataType=""System.String""/>
    </TableDataSource>
    <TableDataSource Name=""Payments"" ReferenceName=""Payments"" DataType=""System.Int32"" Enabled=""true"">
      <Column Name=""OdemeTuru"" DataType=""System.String""/>
      <Column Name=""Tutar"" DataType=""System.Decimal""/>
    </TableDataSource>
    <TableDataSource Name=""Account"" ReferenceName=""Account"" DataType=""System.Int32"" Enabled=""true"">
      <Column Name=""Musteri"" DataType=""System.String""/>
      <Column Name=""OncekiBorc"" DataType=""System.String""/>
      <Column Name=""SatisTutari"" DataType=""System.String""/>
      <Column Name=""ToplamBorc"" DataType=""System.String""/>
      <Column Name=""Alacak"" DataType=""System.String""/>
      <Column Name=""GuncelBakiye"" DataType=""System.String""/>
      <Column Name=""BakiyeEtiket"" DataType=""System.String""/>
      <Column Name=""BakiyeDurum"" DataType=""System.String""/>
      <Column Name=""BakiyeTamMetin"" DataType=""System.String""/>
    </TableDataSource>
  </Dictionary>
  <ReportPage Name=""Page1"" PaperWidth=""80"" PaperHeight=""297"" LeftMargin=""2"" TopMargin=""2"" RightMargin=""2"" BottomMargin=""10"" UnlimitedHeight=""true"" PrintOnRollPaper=""true"" Watermark.Font=""Arial, 60pt"">
    <ReportTitleBand Name=""ReportTitle1"" Width=""287.28"" Height=""146"" CanGrow=""true"" CanShrink=""true"">
      <TextObject Name=""Text1"" Left=""4"" Top=""2"" Width=""279"" Height=""18"" Text=""[Header.Firma]"" HorzAlign=""Center"" Font=""Arial, 12pt, style=Bold""/>
      <TextObject Name=""TextTel"" Left=""4"" Top=""20"" Width=""279"" Height=""12"" Text=""Tel: [Header.Telefon]"" HorzAlign=""Center"" Font=""Arial, 8pt"" CanShrink=""true"" HideZeros=""true"" VisibleExpression=""[Header.Telefon] != &quot;&quot;""/>
      <TextObject Name=""Text2"" Left=""4"" Top=""34"" Width=""279"" Height=""16"" Text=""[Header.Baslik]"" HorzAlign=""Center"" Font=""Arial, 10pt, style=Bold"" ShiftMode=""WhenOverlapped""/>

      <TextObject Name=""LblTarih"" Left=""4"" Top=""54"" Width=""90"" Height=""13"" Text=""Tarih"" Font=""Arial, 8pt""/>
      <TextObject Name=""ValTarih"" Left=""94"" Top=""54"" Width=""189"" Height=""13"" Text=""[Header.Tarih]"" HorzAlign=""Right"" Font=""Arial, 8pt""/>
      <TextObject Name=""LblFis"" Left=""4"" Top=""67"" Width=""90"" Height=""13"" Text=""Fiş No"" Font=""Arial, 8pt""/>
      <TextObject Name=""ValFis"" Left=""94"" Top=""67"" Width=""189"" Height=""13"" Text=""[Header.FisNo]"" HorzAlign=""Right"" Font=""Arial, 8pt""/>
      <TextObject Name=""LblMusteri"" Left=""4"" Top=""80"" Width=""90"" Height=""13"" Text=""Müşteri"" Font=""Arial, 8pt""/>
      <TextObject Name=""ValMusteri"" Left=""94"" Top=""80"" Width=""189"" Height=""13"" Text=""[Header.Musteri]"" HorzAlign=""Right"" Font=""Arial, 8pt""/>
      <TextObject Name=""LblOdeme"" Left=""4"" Top=""93"" Width=""90"" Height=""13"" Text=""Ödeme"" Font=""Arial, 8pt""/>
      <TextObject Name=""ValOdeme"" Left=""94"" Top=""93"" Width=""189"" Height=""13"" Text=""[Header.Odeme]"" HorzAlign=""Right"" Font=""Arial, 8pt""/>

      <TextObject Name=""LblBakiye"" Left=""4"" Top=""106"" Width=""122"" Height=""13"" Text=""[Header.BakiyeEtiket]"" Font=""Arial, 8pt, style=Bold"" CanShrink=""true"" VisibleExpression=""[Header.ShowAccount] = &quot;1&quot;""/>
      <TextObject Name=""ValBakiye"" Left=""128"" Top=""106"" Width=""155"" Height=""13"" Text=""[Header.GuncelBakiye]"" HorzAlign=""Right"" Font=""Arial, 8pt, style=Bold"" CanShrink=""true"" VisibleExpression=""[Header.ShowAccount] = &quot;1&quot;""/>

      <LineObject Name=""Line1"" Left=""4"" Top=""123"" Width=""279"" Border.Style=""Dash""/>
      <TextObject Name=""TextUrun"" Left=""4"" Top=""127"" Width=""104"" Height=""13"" Text=""Ürün"" Font=""Arial, 8pt, style=Bold""/>
      <TextObject Name=""TextMiktar"" Left=""110"" Top=""127"" Width=""68"" Height=""13"" Text=""Miktar"" HorzAlign=""Right"" Font=""Arial, 8pt, style=Bold""/>
      <TextObject Name=""TextFiyat"" Left=""180"" Top=""127"" Width=""48"" Height=""13"" Text=""Fiyat"" HorzAlign=""Right"" Font=""Arial, 8pt, style=Bold""/>
      <TextObject Name=""TextTutar"" Left=""229"" Top=""127"" Width=""54"" Height=""13"" Text=""Tutar"" HorzAlign=""Right"" Font=""Arial, 8pt, style=Bold""/>
      <LineObject Name=""LineH"" Left=""4"" Top=""142"" Width=""279"" Border.Style=""Dash""/>
    </ReportTitleBand>

    <DataBand Name=""Data1"" Top=""150"" Width=""287.28"" Height=""15"" DataSource=""Items"" KeepTogether=""true"" CanGrow=""true"" CanShrink=""true"">
      <TextObject Name=""Text7"" Left=""4"" Top=""1"" Width=""104"" Height=""13"" Text=""[Items.UrunAdi]"" Font=""Arial, 8pt, style=Bold"" CanGrow=""true"" CanShrink=""true"" WordWrap=""true"" Padding=""0, 0, 0, 0"" ShiftMode=""Never""/>
      <TextObject Name=""TextQty"" Left=""110"" Top=""1"" Width=""68"" Height=""13"" Text=""[Items.MiktarText]"" HorzAlign=""Right"" Font=""Arial, 8pt"" WordWrap=""false"" ShiftMode=""Never""/>
      <TextObject Name=""TextFiyatVal"" Left=""180"" Top=""1"" Width=""48"" Height=""13"" Text=""[Items.BirimFiyat]"" Format=""Number"" Format.UseLocale=""true"" Format.DecimalDigits=""2"" HorzAlign=""Right"" Font=""Arial, 8pt"" ShiftMode=""Never""/>
      <TextObject Name=""Text9"" Left=""229"" Top=""1"" Width=""54"" Height=""13"" Text=""[Items.Tutar]"" Format=""Number"" Format.UseLocale=""true"" Format.DecimalDigits=""2"" HorzAlign=""Right"" Font=""Arial, 8pt"" ShiftMode=""Never""/>
    </DataBand>

    <ReportSummaryBand Name=""ReportSummary1"" Top=""170"" Width=""287.28"" Height=""82"" CanShrink=""true"" Child=""ChildFooter"">
      <LineObject Name=""Line2"" Left=""4"" Top=""3"" Width=""279"" Border.Style=""Dash""/>
      <TextObject Name=""Text10"" Left=""4"" Top=""8"" Width=""140"" Height=""13"" Text=""Ara Toplam"" Font=""Arial, 8pt""/>
      <TextObject Name=""Text11"" Left=""144"" Top=""8"" Width=""139"" Height=""13"" Text=""[Totals.AraToplamText]"" HorzAlign=""Right"" Font=""Arial, 8pt""/>
      <TextObject Name=""Text14"" Left=""4"" Top=""22"" Width=""140"" Height=""13"" Text=""KDV"" Font=""Arial, 8pt""/>
      <TextObject Name=""Text15"" Left=""144"" Top=""22"" Width=""139"" Height=""13"" Text=""[Totals.KdvText]"" HorzAlign=""Right"" Font=""Arial, 8pt""/>
      <TextObject Name=""Text16"" Left=""4"" Top=""38"" Width=""140"" Height=""16"" Text=""GENEL TOPLAM"" Font=""Arial, 10pt, style=Bold""/>
      <TextObject Name=""Text17"" Left=""144"" Top=""38"" Width=""139"" Height=""16"" Text=""[Totals.GenelToplamText]"" HorzAlign=""Right"" Font=""Arial, 10pt, style=Bold""/>
      <LineObject Name=""Line3"" Left=""4"" Top=""58"" Width=""279"" Border.Style=""Dash""/>
    </ReportSummaryBand>

    <ChildBand Name=""ChildFooter"" Top=""260"" Width=""287.28"" Height=""52"" CanShrink=""true"">
      <TextObject Name=""TextThanks"" Left=""4"" Top=""2"" Width=""279"" Height=""13"" Text=""Bizi tercih ettiğiniz için teşekkür ederiz."" HorzAlign=""Center"" Font=""Arial, 8pt""/>
      <TextObject Name=""TextFooter"" Left=""4"" Top=""16"" Width=""279"" Height=""13"" Text=""[Header.MaliUyari]"" HorzAlign=""Center"" Font=""Arial, 8pt""/>
      <TextObject Name=""TextFisBox"" Left=""52"" Top=""32"" Width=""183"" Height=""18"" Text=""[Header.FisNo]"" HorzAlign=""Center"" VertAlign=""Center"" Font=""Arial, 8pt"" Border.Lines=""All"" Border.Style=""Dash""/>
    </ChildBand>
  </ReportPage>
</Report>";
        }

        public static string GetYatayRafFrxXml()
        {
            return @"<?xml version=""1.0"" encoding=""utf-8""?>
<Report ScriptLanguage=""CSharp"" ReportInfo.Created=""10/23/2026 12:00:00"" ReportInfo.Modified=""10/23/2026 12:00:00"" ReportInfo.CreatorVersion=""2019.4.9.0"" ReportInfo.Name=""YatayRaf"" PrintSettings.ShowDialog=""false"">
  <ScriptText>
    using System;
    using System.Drawing;
    using FastReport;
    namespace FastReport
    {
      public class ReportScript
      {
        private void Data1_BeforePrint(object sender, EventArgs e)
        {
          try
          {
            string pDate = Convert.ToString(Report.GetColumnValue(""sql1.PriceDate""));
            string origin = Convert.ToString(Report.GetColumnValue(""sql1.Origin""));
            bool isYerli = Convert.ToBoolean(Report.GetColumnValue(""sql1.IsYerli""));
            
            bool hasPriceDate = !string.IsNullOrEmpty(pDate) && pDate.Trim() != ""-"";
            bool hasOrigin = !string.IsNullOrEmpty(origin) && origin.Trim() != ""-"";
            
            TextDate.Visible = hasPriceDate;
            TextOrigin.Visible = hasOrigin;
            
            ShapeYerliBox.Visible = isYerli;
            ShapeYerliBlack.Visible = isYerli;
            TextYerliIcon.Visible = isYerli;
            TextYerli.Visible = isYerli;
            
            float curY = TextUnitPrice.Top + TextUnitPrice.Height + 1.5f;
            if (hasPriceDate)
            {
              TextDate.Top = curY;
              curY += TextDate.Height + 1.5f;
            }
            if (hasOrigin)
            {
              TextOrigin.Top = curY;
              curY += TextOrigin.Height + 1.5f;
            }
            TextPrintDate.Top = curY;
          }
          catch { }
        }
      }
    }
  </ScriptText>
  <Dictionary>
    <TableDataSource Name=""sql1"" ReferenceName=""sql1"" DataType=""System.Int32"" Enabled=""true"">
      <Column Name=""Name"" DataType=""System.String""/>
      <Column Name=""Barcode"" DataType=""System.String""/>
      <Column Name=""Price"" DataType=""System.Decimal""/>
      <Column Name=""Code"" DataType=""System.String""/>
      <Column Name=""Unit"" DataType=""System.String""/>
      <Column Name=""ProductName"" DataType=""System.String""/>
      <Column Name=""SalePrice"" DataType=""System.Decimal""/>
      <Column Name=""PriceInteger"" DataType=""System.String""/>
      <Column Name=""PriceDecimal"" DataType=""System.String""/>
      <Column Name=""PriceFormatted"" DataType=""System.String""/>
      <Column Name=""Currency"" DataType=""System.String""/>
      <Column Name=""UnitPrice"" DataType=""System.String""/>
      <Column Name=""VatRate"" DataType=""System.String""/>
      <Column Name=""Origin"" DataType=""System.String""/>
      <Column Name=""PriceDate"" DataType=""System.String""/>
      <Column Name=""PrintDate"" DataType=""System.String""/>
      <Column Name=""IsYerli"" DataType=""System.Boolean""/>
    </TableDataSource>
  </Dictionary>
  <ReportPage Name=""Page1"" PaperWidth=""100"" PaperHeight=""38"" LeftMargin=""1.5"" TopMargin=""1.5"" RightMargin=""1.5"" BottomMargin=""1.5"" Watermark.Font=""Arial, 60pt"">
    <DataBand Name=""Data1"" Width=""366.61"" Height=""132.28"" DataSource=""sql1"" BeforePrintEvent=""Data1_BeforePrint"">
      <ShapeObject Name=""OuterBorder"" Left=""0"" Top=""0"" Width=""366.61"" Height=""132.28"" Shape=""RoundRectangle"" Curve=""3"" Border.Lines=""All"" Border.Width=""1.2""/>
      
      <TextObject Name=""TextName"" Left=""8"" Top=""6"" Width=""188"" Height=""32"" Text=""[sql1.Name]"" WordWrap=""true"" Font=""Arial, 10pt, style=Bold""/>
      <TextObject Name=""TextUnitPrice"" Left=""8"" Top=""40"" Width=""188"" Height=""12"" Text=""Birim Fiyatı: [sql1.UnitPrice]"" Font=""Arial, 7pt""/>
      <TextObject Name=""TextDate"" Left=""8"" Top=""53"" Width=""188"" Height=""12"" Text=""Fiyat Değişiklik Tarihi: [sql1.PriceDate]"" Font=""Arial, 7pt""/>
      <TextObject Name=""TextOrigin"" Left=""8"" Top=""66"" Width=""188"" Height=""12"" Text=""Üretim Yeri: [sql1.Origin]"" Font=""Arial, 7pt""/>
      <TextObject Name=""TextPrintDate"" Left=""8"" Top=""79"" Width=""188"" Height=""12"" Text=""Basım Tarihi: [sql1.PrintDate]"" Font=""Arial, 7pt""/>
      
      <ShapeObject Name=""ShapeYerliBox"" Left=""8"" Top=""95"" Width=""76"" Height=""32"" Shape=""RoundRectangle"" Curve=""1"" Border.Lines=""All"" Border.Width=""1.2""/>
      <ShapeObject Name=""ShapeYerliBlack"" Left=""10"" Top=""97"" Width=""24"" Height=""28"" Shape=""Rectangle"" Fill.Color=""Black"" Border.Lines=""None""/>
      <TextObject Name=""TextYerliIcon"" Left=""10"" Top=""97"" Width=""24"" Height=""28"" Text=""🤝"" TextFill.Color=""White"" HorzAlign=""Center"" VertAlign=""Center"" Font=""Arial, 10pt""/>
      <TextObject Name=""TextYerli"" Left=""36"" Top=""98"" Width=""46"" Height=""26"" Text=""YERLİ&#13;&#10;ÜRETİM"" HorzAlign=""Center"" VertAlign=""Center"" Font=""Arial, 6.5pt, style=Bold""/>
      
      <LineObject Name=""CenterDivider"" Left=""202"" Top=""6"" Height=""120"" Border.Width=""1""/>
      
      <TextObject Name=""TextPrice"" Left=""206"" Top=""8"" Width=""152"" Height=""44"" Text=""[sql1.PriceFormatted]"" HorzAlign=""Center"" VertAlign=""Center"" Font=""Arial, 22pt, style=Bold""/>
      <TextObject Name=""TextVatDesc"" Left=""206"" Top=""52"" Width=""152"" Height=""13"" Text=""KDV Dahil Satış Fiyatı"" HorzAlign=""Center"" VertAlign=""Center"" Font=""Arial, 7pt, style=Bold""/>
      
      <BarcodeObject Name=""Barcode1"" Left=""210"" Top=""67"" Width=""144"" Height=""56"" AutoSize=""false"" ShowText=""true"" DataColumn=""sql1.Barcode"" Text=""[sql1.Barcode]"" AllowExpressions=""true"" Barcode=""Code128""/>
    </DataBand>
  </ReportPage>
</Report>";
        }

        public static string GetDikeyRafFrxXml()
        {
            // Vertical 38×100 mm form of YatayRaf with its texts rotated 270 degrees. The stacked
            // info lines become side-by-side columns, so the script shifts Left instead of Top.
            // Trace: the unit-price column ends at 38 + 12 = 50, so curLeft starts at 51.5. With
            // both optional columns shown, the date lands at 51.5, origin at 65 and print date at
            // 78.5, matching the designed positions; with neither, the print date moves to 51.5.
            return @"<?xml version=""1.0"" encoding=""utf-8""?>
<Report ScriptLanguage=""CSharp"" ReportInfo.Created=""10/23/2026 12:00:00"" ReportInfo.Modified=""10/23/2026 12:00:00"" ReportInfo.CreatorVersion=""2019.4.9.0"" ReportInfo.Name=""DikeyRaf"" PrintSettings.ShowDialog=""false"">
  <ScriptText>
    using System;
    using System.Drawing;
    using FastReport;
    namespace FastReport
    {
      public class ReportScript
      {
        private void Data1_BeforePrint(object sender, EventArgs e)
        {
          try
          {
            string pDate = Convert.ToString(Report.GetColumnValue(""sql1.PriceDate""));
            string origin = Convert.ToString(Report.GetColumnValue(""sql1.Origin""));
            bool isYerli = Convert.ToBoolean(Report.GetColumnValue(""sql1.IsYerli""));
            
            bool hasPriceDate = !string.IsNullOrEmpty(pDate) && pDate.Trim() != ""-"";
            bool hasOrigin = !string.IsNullOrEmpty(origin) && origin.Trim() != ""-"";
            
            TextDate.Visible = hasPriceDate;
            TextOrigin.Visible = hasOrigin;
            
            ShapeYerliBox.Visible = isYerli;
            ShapeYerliBlack.Visible = isYerli;
            TextYerliIcon.Visible = isYerli;
            TextYerli.Visible = isYerli;
            
            float curLeft = TextUnitPrice.Left + TextUnitPrice.Width + 1.5f;
            if (hasPriceDate)
            {
              TextDate.Left = curLeft;
              curLeft += TextDate.Width + 1.5f;
            }
            if (hasOrigin)
            {
              TextOrigin.Left = curLeft;
              curLeft += TextOrigin.Width + 1.5f;
            }
            TextPrintDate.Left = curLeft;
          }
          catch { }
        }
      }
    }
  </ScriptText>
  <Dictionary>
    <TableDataSource Name=""sql1"" ReferenceName=""sql1"" DataType=""System.Int32"" Enabled=""true"">
      <Column Name=""Name"" DataType=""System.String""/>
      <Column Name=""Barcode"" DataType=""System.String""/>
      <Column Name=""Price"" DataType=""System.Decimal""/>
      <Column Name=""Code"" DataType=""System.String""/>
      <Column Name=""Unit"" DataType=""System.String""/>
      <Column Name=""ProductName"" DataType=""System.String""/>
      <Column Name=""SalePrice"" DataType=""System.Decimal""/>
      <Column Name=""PriceInteger"" DataType=""System.String""/>
      <Column Name=""PriceDecimal"" DataType=""System.String""/>
      <Column Name=""PriceFormatted"" DataType=""System.String""/>
      <Column Name=""Currency"" DataType=""System.String""/>
      <Column Name=""UnitPrice"" DataType=""System.String""/>
      <Column Name=""VatRate"" DataType=""System.String""/>
      <Column Name=""Origin"" DataType=""System.String""/>
      <Column Name=""PriceDate"" DataType=""System.String""/>
      <Column Name=""PrintDate"" DataType=""System.String""/>
      <Column Name=""IsYerli"" DataType=""System.Boolean""/>
    </TableDataSource>
  </Dictionary>
  <ReportPage Name=""Page1"" PaperWidth=""38"" PaperHeight=""100"" LeftMargin=""1.5"" TopMargin=""1.5"" RightMargin=""1.5"" BottomMargin=""1.5"" Watermark.Font=""Arial, 60pt"">
    <DataBand Name=""Data1"" Width=""132.28"" Height=""366.61"" DataSource=""sql1"" BeforePrintEvent=""Data1_BeforePrint"">
      <ShapeObject Name=""OuterBorder"" Left=""0"" Top=""0"" Width=""132.28"" Height=""366.61"" Shape=""RoundRectangle"" Curve=""3"" Border.Lines=""All"" Border.Width=""1.2""/>
      
      <!-- Top Section (Price + Barcode rotated 270 degrees) -->
      <TextObject Name=""TextPrice"" Left=""8"" Top=""10"" Width=""44"" Height=""152"" Text=""[sql1.PriceFormatted]"" HorzAlign=""Center"" VertAlign=""Center"" Angle=""270"" Font=""Arial, 22pt, style=Bold""/>
      <TextObject Name=""TextVatDesc"" Left=""52"" Top=""10"" Width=""13"" Height=""152"" Text=""KDV Dahil Satış Fiyatı"" HorzAlign=""Center"" VertAlign=""Center"" Angle=""270"" Font=""Arial, 7pt, style=Bold""/>
      <BarcodeObject Name=""Barcode1"" Left=""67"" Top=""12"" Width=""56"" Height=""144"" AutoSize=""false"" ShowText=""true"" Angle=""270"" DataColumn=""sql1.Barcode"" Text=""[sql1.Barcode]"" AllowExpressions=""true"" Barcode=""Code128""/>
      
      <!-- Horizontal divider line in the middle -->
      <LineObject Name=""CenterDivider"" Left=""6"" Top=""164.61"" Width=""120"" Height=""0"" Border.Width=""1""/>
      
      <!-- Bottom Section (Product Name + Info + Yerli Uretim rotated 270 degrees) -->
      <TextObject Name=""TextName"" Left=""6"" Top=""172"" Width=""30"" Height=""188"" Text=""[sql1.Name]"" WordWrap=""true"" Angle=""270"" Font=""Arial, 10pt, style=Bold""/>
      <TextObject Name=""TextUnitPrice"" Left=""38"" Top=""172"" Width=""12"" Height=""188"" Text=""Birim Fiyatı: [sql1.UnitPrice]"" Angle=""270"" Font=""Arial, 7pt""/>
      <TextObject Name=""TextDate"" Left=""51.5"" Top=""172"" Width=""12"" Height=""188"" Text=""Fiyat Değişiklik Tarihi: [sql1.PriceDate]"" Angle=""270"" Font=""Arial, 7pt""/>
      <TextObject Name=""TextOrigin"" Left=""65"" Top=""172"" Width=""12"" Height=""188"" Text=""Üretim Yeri: [sql1.Origin]"" Angle=""270"" Font=""Arial, 7pt""/>
      <TextObject Name=""TextPrintDate"" Left=""78.5"" Top=""172"" Width=""12"" Height=""188"" Text=""Basım Tarihi: [sql1.PrintDate]"" Angle=""270"" Font=""Arial, 7pt""/>
      
      <ShapeObject Name=""ShapeYerliBox"" Left=""92"" Top=""280"" Width=""38"" Height=""78"" Shape=""RoundRectangle"" Curve=""1"" Border.Lines=""All"" Border.Width=""1.2""/>
      <ShapeObject Name=""ShapeYerliBlack"" Left=""94"" Top=""330"" Width=""34"" Height=""24"" Shape=""Rectangle"" Fill.Color=""Black"" Border.Lines=""None""/>
      <TextObject Name=""TextYerliIcon"" Left=""94"" Top=""330"" Width=""34"" Height=""24"" Text=""🤝"" TextFill.Color=""White"" HorzAlign=""Center"" VertAlign=""Center"" Angle=""270"" Font=""Arial, 10pt""/>
      <TextObject Name=""TextYerli"" Left=""95"" Top=""282"" Width=""32"" Height=""48"" Text=""YERLİ&#13;&#10;ÜRETİM"" HorzAlign=""Center"" VertAlign=""Center"" Angle=""270"" Font=""Arial, 6.5pt, style=Bold""/>
    </DataBand>
  </ReportPage>
</Report>";
        }

        public static string GetBk2052FrxXml()
        {
            // A4 sheet of 46×21 mm labels in 4 columns, where the 48 mm column step leaves 2 mm
            // between labels. The script verifies check digits before picking a symbology. For
            // EAN-13, digits at even positions weigh 1 and odd ones 3, so "8691234567890" sums to
            // 37 + 3 × 31 = 130, giving expected check digit 0, which matches. EAN-8 uses the
            // opposite weights; anything else prints as Code 128. Placeholder rows keep only their
            // border.
            return @"<?xml version=""1.0"" encoding=""utf-8""?>
<!--
  BK-2052 – A4 / 52'li Raf Etiketi
  Kağıt: A4 210 × 297 mm (dikey)
  Etiket: 46 × 21 mm, yatay  (173.86 × 79.37 FR birimi)
  Yerleşim: DataBand sütunları, 4 sütun × 13 satır = 52 / sayfa (AcrossThenDown)
  Sol / Sağ kenar boşluğu: 10 mm
  Sütun adımı (Columns.Width): 48 mm (181.42 FR birimi) – etiketler arası yatay boşluk: 2 mm

  Dört kenardan 1 mm iç boşluklu güvenli alan içerik yerleşimi:
    TextName: Sol üst (Left=5, Top=5, Width=102, Height=20, 7.5pt Bold)
    TextPrice: Sağ üst (Left=108, Top=5, Width=60.5, Height=14, 10.5pt Bold, sağa hizalı)
    TextUnit: Fiyat altı (Left=108, Top=19, Width=60.5, Height=9, 6.5pt, sağa hizalı)
    Barcode1: Orta bölüm (Left=19, Top=30, Width=136, Height=26, ortalı, sessiz alan korumalı)
    TextBarcode: Alt orta (Left=10, Top=57.5, Width=154, Height=13, 6.5pt, ortalı, alt kenardan >1 mm boşluk)
-->
<Report ScriptLanguage=""CSharp"" ReportInfo.Created=""11/07/2026 17:00:00"" ReportInfo.Modified=""11/08/2026 13:00:00"" ReportInfo.CreatorVersion=""2019.4.9.0"" ReportInfo.Name=""BK-2052 A4 52'li Raf Etiketi"" PrintSettings.ShowDialog=""false"" PrintSettings.PrintMode=""Default"">
  <ScriptText>
    using System;
    using FastReport;
    using FastReport.Barcode;
    namespace FastReport
    {
      public class ReportScript
      {
        private bool IsValidEan13(string code)
        {
          if (string.IsNullOrEmpty(code) || code.Length != 13) return false;
          int sum = 0;
          for (int i = 0; i &lt; 12; i++)
          {
            if (code[i] &lt; '0' || code[i] &gt; '9') return false;
            int d = code[i] - '0';
            sum += (i % 2 == 0) ? d : d * 3;
          }
          if (code[12] &lt; '0' || code[12] &gt; '9') return false;
          int expected = (10 - (sum % 10)) % 10;
          return expected == (code[12] - '0');
        }

        private bool IsValidEan8(string code)
        {
          if (string.IsNullOrEmpty(code) || code.Length != 8) return false;
          int sum = 0;
          for (int i = 0; i &lt; 7; i++)
          {
            if (code[i] &lt; '0' || code[i] &gt; '9') return false;
            int d = code[i] - '0';
            sum += (i % 2 == 0) ? d * 3 : d;
          }
          if (code[7] &lt; '0' || code[7] &gt; '9') return false;
          int expected = (10 - (sum % 10)) % 10;
          return expected == (code[7] - '0');
        }

        private void Data1_BeforePrint(object sender, EventArgs e)
        {
          try
          {
            bool placeholder = false;
            try { placeholder = Convert.ToBoolean(Report.GetColumnValue(""sql1.IsPlaceholder"")); } catch { }
            string name = Convert.ToString(Report.GetColumnValue(""sql1.Name""));
            string barcode = Convert.ToString(Report.GetColumnValue(""sql1.Barcode""));
            string price = Convert.ToString(Report.GetColumnValue(""sql1.PriceFormatted""));
            if (!placeholder)
            {
              placeholder = string.IsNullOrEmpty(name) &amp;&amp; string.IsNullOrEmpty(barcode) &amp;&amp; string.IsNullOrEmpty(price);
            }
            TextName.Visible = !placeholder;
            TextPrice.Visible = !placeholder;
            Barcode1.Visible = !placeholder;
            TextBarcode.Visible = !placeholder;
            TextUnit.Visible = !placeholder;

            if (!placeholder &amp;&amp; !string.IsNullOrEmpty(barcode))
            {
              barcode = barcode.Trim();
              if (IsValidEan13(barcode))
                Barcode1.Barcode = new BarcodeEAN13();
              else if (IsValidEan8(barcode))
                Barcode1.Barcode = new BarcodeEAN8();
              else
                Barcode1.Barcode = new Barcode128();
            }
          }
          catch { }
        }
      }
    }
  </ScriptText>
  <Dictionary>
    <TableDataSource Name=""sql1"" ReferenceName=""sql1"" DataType=""System.Int32"" Enabled=""true"">
      <Column Name=""Name"" DataType=""System.String""/>
      <Column Name=""Barcode"" DataType=""System.String""/>
      <Column Name=""Price"" DataType=""System.Decimal""/>
      <Column Name=""Code"" DataType=""System.String""/>
      <Column Name=""Unit"" DataType=""System.String""/>
      <Column Name=""ProductName"" DataType=""System.String""/>
      <Column Name=""SalePrice"" DataType=""System.Decimal""/>
      <Column Name=""PriceInteger"" DataType=""System.String""/>
      <Column Name=""PriceDecimal"" DataType=""System.String""/>
      <Column Name=""PriceFormatted"" DataType=""System.String""/>
      <Column Name=""Currency"" DataType=""System.String""/>
      <Column Name=""UnitPrice"" DataType=""System.String""/>
      <Column Name=""VatRate"" DataType=""System.String""/>
      <Column Name=""Origin"" DataType=""System.String""/>
      <Column Name=""PriceDate"" DataType=""System.String""/>
      <Column Name=""PrintDate"" DataType=""System.String""/>
      <Column Name=""IsYerli"" DataType=""System.Boolean""/>
      <Column Name=""IsPlaceholder"" DataType=""System.Boolean""/>
    </TableDataSource>
  </Dictionary>
  <ReportPage Name=""Page1"" PaperWidth=""210"" PaperHeight=""297"" RawPaperSize=""9"" Landscape=""false"" LeftMargin=""10"" TopMargin=""12"" RightMargin=""10"" BottomMargin=""12"" Watermark.Font=""Arial, 60pt"">
    <DataBand Name=""Data1"" Top=""0"" Width=""173.86"" Height=""79.37"" Columns.Count=""4"" Columns.Width=""181.42"" Columns.Layout=""AcrossThenDown"" DataSource=""sql1"" CanGrow=""false"" CanShrink=""false"" BeforePrintEvent=""Data1_BeforePrint"">
      <ShapeObject Name=""OuterBorder"" Left=""1.5"" Top=""1.5"" Width=""170.86"" Height=""76.37"" Shape=""RoundRectangle"" Curve=""2"" Border.Lines=""All"" Border.Width=""0.8""/>
      <TextObject Name=""TextName"" Left=""5"" Top=""5"" Width=""102"" Height=""20"" Text=""[sql1.Name]"" WordWrap=""true"" CanGrow=""false"" HorzAlign=""Left"" VertAlign=""Top"" Font=""Arial, 7.5pt, style=Bold""/>
      <TextObject Name=""TextPrice"" Left=""108"" Top=""5"" Width=""60.5"" Height=""14"" Text=""[sql1.PriceFormatted]"" WordWrap=""false"" CanGrow=""false"" HorzAlign=""Right"" VertAlign=""Top"" Font=""Arial, 10.5pt, style=Bold""/>
      <TextObject Name=""TextUnit"" Left=""108"" Top=""19"" Width=""60.5"" Height=""9"" Text=""[sql1.Unit]"" WordWrap=""false"" CanGrow=""false"" HorzAlign=""Right"" VertAlign=""Top"" Font=""Arial, 6.5pt""/>
      <BarcodeObject Name=""Barcode1"" Left=""19"" Top=""30"" Width=""136"" Height=""26"" AutoSize=""false"" ShowText=""false"" DataColumn=""sql1.Barcode"" Text=""[sql1.Barcode]"" AllowExpressions=""true"" Barcode=""Code128""/>
      <TextObject Name=""TextBarcode"" Left=""10"" Top=""57.5"" Width=""154"" Height=""13"" Text=""[sql1.Barcode]"" WordWrap=""false"" CanGrow=""false"" HorzAlign=""Center"" VertAlign=""Center"" Font=""Arial, 6.5pt""/>
    </DataBand>
  </ReportPage>
</Report>";
        }
    }
}
