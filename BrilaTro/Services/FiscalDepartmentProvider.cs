/*
 * Fetches the list of fiscal departments (sections) from whichever device brand YazarkasaIniStore
 * reports as active, and keeps the last good list in a local JSON cache.
 * GetDepartmentsFromActiveDevice checks the enabled flag and the brand, then hands off to one
 * brand-specific reader. Each reader turns its device data into FiscalDepartmentRow items and
 * wraps them, or a failure message, in a FiscalDepartmentListResult. Every successful read passes
 * its rows to SaveCachedDepartments, and LoadCachedDepartments applies the same filter,
 * de-duplicate and sort cleanup when reading them back. VAT rates come from ResolveVatRate, which
 * prefers a trailing percentage in the display text over the numeric rate.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BrilaTro.Models;

namespace BrilaTro.Services
{
    /// <summary>
    /// Aktif yazarkasa markasına (YazarkasaIniStore) göre cihazdaki mali kısım / departman listesini alır.
    /// PAYGO ve INPOS doğrudan SDK; BEKO X30 ve HUGIN mevcut uygulama servislerini kullanır.
    /// </summary>
    public static class FiscalDepartmentProvider
    {
        /// <summary>
        /// Only the file name is fixed here; CacheFilePath combines it with the per-user folder on
        /// every access.
        /// </summary>
        private const string CacheFileName = "fiscal-departments-cache.json";

        public static string GetActiveBrandDisplayName()
        {
            return YazarkasaIniStore.GetBrandDisplayName(YazarkasaIniStore.GetActiveBrand());
        }

        /// <summary>
        /// Uses the same brand tests as GetDepartmentsFromActiveDevice but skips its empty-brand
        /// check. A true result therefore means a reader exists for the brand, not that the device
        /// will answer.
        /// </summary>
        public static bool CanFetchFromActiveDevice()
        {
            if (!YazarkasaIniStore.IsYazarkasaEnabled())
            {
                return false;
            }

            string b = YazarkasaIniStore.GetActiveBrand();
            // The BEKO test reads its own flag rather than the brand string b, so it can be true
            // whatever b holds.
            return YazarkasaIniStore.IsPaygoBrand(b) || YazarkasaIniStore.IsInposBrand(b)
                   || YazarkasaIniStore.IsBekoX30YazarkasaActive() || YazarkasaIniStore.IsHuginBrand(b);
        }

        public static FiscalDepartmentListResult GetDepartmentsFromActiveDevice()
        {
            if (!YazarkasaIniStore.IsYazarkasaEnabled())
            {
                return Fail(
                           string.Empty,
                           "Yazarkasa kullanılmıyor. Önce Yazarkasa Ayarları'ndan \"Yazarkasa Kullanılıyor\" seçin ve markayı kaydedin.");
            }

            // The checks below run in a fixed order, and the first match wins. A brand that passes
            // both the BEKO flag test and the Hugin brand test is read as BEKO.
            string brand = YazarkasaIniStore.GetActiveBrand();
            if (string.IsNullOrWhiteSpace(brand))
            {
                return Fail(string.Empty, "Aktif yazarkasa markası seçilmemiş. Yazarkasa Ayarları'ndan marka seçip kaydedin.");
            }

            if (YazarkasaIniStore.IsPaygoBrand(brand))
            {
                return GetPaygoDepartments();
            }

            if (YazarkasaIniStore.IsInposBrand(brand))
            {
                return GetInposDepartments();
            }

            if (YazarkasaIniStore.IsBekoX30YazarkasaActive())
            {
                return GetBekoDepartments();
            }

            if (YazarkasaIniStore.IsHuginBrand(brand))
            {
                return GetHuginDepartments();
            }

            return Fail(brand, YazarkasaIniStore.GetBrandDisplayName(brand) + " markası için departman listesi henüz desteklenmiyor.");
        }

        private static FiscalDepartmentListResult GetPaygoDepartments()
        {
            IReadOnlyList<PaygoDepartmentRow> raw;
            // The service fills raw through the out parameter. MapPaygoRows copes with a null or
            // empty list, so mapping is safe even when the connect step failed.
            PaygoConnectResult connectResult = PaygoFiscalService.Instance.GetDepartmentList(out raw);
            IReadOnlyList<FiscalDepartmentRow> mapped = MapPaygoRows(raw);
            // An OK connection that returns no usable rows still counts as failure, so an empty
            // device list never overwrites the cache.
            bool success = connectResult != null && connectResult.Ok && mapped.Count > 0;
            if (success)
            {
                SaveCachedDepartments(mapped);
            }

            return new FiscalDepartmentListResult
            {
                Ok = success,
                Brand = "PAYGO",
                BrandDisplayName = YazarkasaIniStore.GetBrandDisplayName("PAYGO"),
                Message = success ? connectResult.Message ?? "Departman listesi alındı." : (connectResult?.Message ?? "Yazarkasa kısımları alınamadı."),
                Departments = mapped
            };
        }

        private static FiscalDepartmentListResult GetInposDepartments()
        {
            IReadOnlyList<FiscalDepartmentRow> raw;
            InPosConnectResult connectResult = InPosFiscalService.Instance.GetDepartmentList(out raw);
            // A null out value is replaced by an empty array, so Departments is never null and the
            // Count check below cannot throw.
            IReadOnlyList<FiscalDepartmentRow> list = raw ?? System.Array.Empty<FiscalDepartmentRow>();
            bool success = connectResult != null && connectResult.Ok && list.Count > 0;
            if (success)
            {
                SaveCachedDepartments(list);
            }

            return new FiscalDepartmentListResult
            {
                Ok = success,
                Brand = "INPOS",
                BrandDisplayName = YazarkasaIniStore.GetBrandDisplayName("INPOS"),
                Message = success ? connectResult.Message ?? "Departman listesi alındı." : (connectResult?.Message ?? "Yazarkasa kısımları alınamadı."),
                Departments = list
            };
        }

        private static FiscalDepartmentListResult GetBekoDepartments()
        {
            try
            {
                BekoX30FiscalService svc = BekoX30FiscalService.Instance;
                // The service is connected only when it is not already connected. The connect
                // message is discarded in favour of a fixed text.
                if (!svc.IsConnected)
                {
                    string connMsg;
                    if (!svc.Connect(out connMsg))
                    {
                        return Fail("BEKOX30", "BEKO X30 bağlantısı bulunamadı. Yazarkasa bağlantısını kontrol edin.");
                    }
                }

                IReadOnlyList<FiscalDepartmentRow> rows;
                string msg;
                // The service's own message in msg is not used. Any failure yields the same
                // generic text as the catch block below.
                if (!svc.TryGetFiscalDepartmentRows(out rows, out msg))
                {
                    return Fail("BEKOX30", "BEKO X30 mali kısım bilgileri alınamadı.");
                }

                // Ok is set to true whenever the service call succeeds, even with zero rows.
                // SaveCachedDepartments returns without writing when nothing usable remains, so an
                // empty result leaves the previous cache file in place.
                SaveCachedDepartments(rows);
                return new FiscalDepartmentListResult
                {
                    Ok = true,
                    Brand = "BEKOX30",
                    BrandDisplayName = YazarkasaIniStore.GetBrandDisplayName("BEKOX30"),
                    Message = "Beko X30 mali kısımları alındı.",
                    Departments = rows
                };
            }
            catch (System.Exception)
            {
                return Fail("BEKOX30", "BEKO X30 mali kısım bilgileri alınamadı.");
            }
        }

        /// <summary>Son başarılı çekimden sonra aynı formatta yerel JSON dosyası (menü sonra yazarkasa bağlantısı).</summary>
        public static string CacheFilePath
        {
            // The folder is not created here; SaveCachedDepartments creates it before writing.
            get
            {
                // The file lives under the per-user local application data folder in an "BrilaTro"
                // subfolder.
                string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(folder, "BrilaTro", CacheFileName);
            }
        }

        /// <summary>Önbellek dosyasından satırları okur; dosya yoksa veya boşsa boş liste döner.</summary>
        public static IReadOnlyList<FiscalDepartmentRow> LoadCachedDepartments()
        {
            try
            {
                string path = CacheFilePath;
                // A missing file, blank content, a JSON null or an empty array all give the same
                // empty result. Any read or parse exception is also turned into an empty list by
                // the catch below.
                if (!File.Exists(path))
                {
                    return System.Array.Empty<FiscalDepartmentRow>();
                }

                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return System.Array.Empty<FiscalDepartmentRow>();
                }

                List<FiscalDepartmentRow> parsed = JsonConvert.DeserializeObject<List<FiscalDepartmentRow>>(json);
                if (parsed == null || parsed.Count == 0)
                {
                    return System.Array.Empty<FiscalDepartmentRow>();
                }

                // Rows that are null or have a SectionNo of 0 or less are dropped. For duplicate
                // section numbers only the first row is kept, and the result is sorted by
                // SectionNo. Example: sections 3, 1, 3, 0 give [1, 3] with the first 3.
                return parsed
                       .Where(x => x != null && x.SectionNo > 0)
                       .GroupBy(x => x.SectionNo)
                       .OrderBy(g => g.Key)
                       .Select(g => NormalizeCachedRow(g.First()))
                       .ToList();
            }
            catch
            {
                return System.Array.Empty<FiscalDepartmentRow>();
            }
        }

        /// <summary>
        /// Builds a new row rather than changing src, and copies only SectionNo, DisplayText and
        /// VatRate, so any Name value is not carried into the cache. A blank text becomes "Kısım
        /// N", for example "Kısım 4" for section 4.
        /// </summary>
        private static FiscalDepartmentRow NormalizeCachedRow(FiscalDepartmentRow src)
        {
            string display = string.IsNullOrWhiteSpace(src.DisplayText) ? "Kısım " + src.SectionNo.ToString() : src.DisplayText.Trim();
            return new FiscalDepartmentRow
            {
                SectionNo = src.SectionNo,
                DisplayText = display,
                VatRate = ResolveVatRate(src.VatRate, display)
            };
        }

        public static void SaveCachedDepartments(IEnumerable<FiscalDepartmentRow> rows)
        {
            try
            {
                if (rows == null)
                {
                    return;
                }

                // Applies the same cleanup as LoadCachedDepartments, so what is written is already
                // de-duplicated, sorted and normalized.
                List<FiscalDepartmentRow> clean = rows
                                                  .Where(x => x != null && x.SectionNo > 0)
                                                  .GroupBy(x => x.SectionNo)
                                                  .OrderBy(g => g.Key)
                                                  .Select(g => NormalizeCachedRow(g.First()))
                                                  .ToList();

                // Writing stops here when nothing survives the cleanup. This keeps an older
                // non-empty cache rather than replacing it with an empty file.
                if (clean.Count == 0)
                {
                    return;
                }

                string path = CacheFilePath;
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The whole file is rewritten each time, as an indented JSON array of the cleaned
                // rows.
                File.WriteAllText(path, JsonConvert.SerializeObject(clean, Formatting.Indented));
            }
            catch
            {
                // Önbellek isteğe bağlı.
            }
        }

        private static FiscalDepartmentListResult GetHuginDepartments()
        {
            HuginPcLinkSettings settings = HuginPcLinkSettings.Load();
            // Any non-empty text from Validate is treated as an error and returned to the caller
            // unchanged.
            string validationMessage = HuginPcLinkSettings.Validate(settings, true);
            if (!string.IsNullOrEmpty(validationMessage))
            {
                return Fail("HUGIN", validationMessage);
            }

            HuginPcLinkClient client;
            try
            {
                // The constructor can throw for bad settings, so it is wrapped separately. The
                // exception text becomes the user message when it is not blank.
                client = new HuginPcLinkClient(settings);
            }
            catch (System.Exception ex)
            {
                return Fail("HUGIN", string.IsNullOrWhiteSpace(ex.Message) ? "Hugin cihaz adresi geçersiz." : ex.Message);
            }

            // Disposes the client on every return path inside this block, including the failure
            // returns.
            using (client)
            {
                HuginHttpResult httpResult;
                try
                {
                    // The async call is started on the thread pool and then waited on
                    // synchronously. This keeps the continuation off any caller synchronization
                    // context, which could otherwise deadlock a blocking wait.
                    // GetAwaiter().GetResult() rethrows the original exception rather than an
                    // AggregateException.
                    httpResult = System.Threading.Tasks.Task.Run(
                                        () => client.GetSettingsAsync(true, CancellationToken.None)).GetAwaiter().GetResult();
                }
                catch (System.Exception ex)
                {
                    return Fail("HUGIN", string.IsNullOrWhiteSpace(ex.Message) ? "Hugin cihaza ulaşılamadı." : ex.Message);
                }

                // A null result, a timeout, a connection failure and a non-success reply are all
                // folded into one failure. A null result gets a fixed text; otherwise the message
                // is formatted from the reply JSON and error.
                if (httpResult == null || httpResult.TimedOut || httpResult.ConnectionFailed || !httpResult.IsHuginSuccess)
                {
                    string message = httpResult == null ? "Hugin cihaza ulaşılamadı." : HuginPcLinkJson.FormatHuginError(httpResult.Json, httpResult.Error);
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        message = "Hugin departman listesi alınamadı.";
                    }

                    return Fail("HUGIN", message);
                }

                List<FiscalDepartmentRow> rows = ParseHuginDepartments(httpResult.Json);
                if (rows.Count == 0)
                {
                    // A successful reply without usable departments is still a failure, so the
                    // cache is not touched.
                    return Fail("HUGIN", "Hugin /v1/settings başarılı fakat departments listesi boş.");
                }

                // The returned rows keep Name, but the cached copy does not. NormalizeCachedRow
                // also de-duplicates the cached copy, while the returned list can still hold
                // repeated section numbers.
                SaveCachedDepartments(rows);
                return new FiscalDepartmentListResult
                {
                    Ok = true,
                    Brand = "HUGIN",
                    BrandDisplayName = YazarkasaIniStore.GetBrandDisplayName("HUGIN"),
                    Message = "Hugin departman listesi alındı.",
                    Departments = rows
                };
            }
        }

        private static List<FiscalDepartmentRow> ParseHuginDepartments(Dictionary<string, object> json)
        {
            List<FiscalDepartmentRow> rows = new List<FiscalDepartmentRow>();
            // Expects the list at data.departments. Anything that is not enumerable there yields
            // an empty list rather than an error.
            System.Collections.IEnumerable departments = HuginPcLinkJson.Get(json, "data", "departments") as System.Collections.IEnumerable;
            if (departments == null)
            {
                return rows;
            }

            foreach (object item in departments)
            {
                Dictionary<string, object> dept = HuginPcLinkJson.AsDictionary(item);
                if (dept == null)
                {
                    continue;
                }

                int sectionNo;
                // Items without an id that reads as a positive whole number are skipped rather
                // than failing the whole list.
                if (!TryReadHuginDepartmentId(HuginPcLinkJson.Get(dept, "id"), out sectionNo))
                {
                    continue;
                }

                string name = HuginPcLinkJson.GetString(dept, "name");
                decimal vatRate = 0m;
                object vatRaw = HuginPcLinkJson.Get(dept, "vatRate");
                if (vatRaw != null)
                {
                    try
                    {
                        // The direct conversion is tried first. If it throws, the value's string
                        // form is parsed with invariant culture. If both fail, the rate stays 0.
                        vatRate = System.Convert.ToDecimal(vatRaw, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        decimal parsedVat;
                        if (decimal.TryParse(System.Convert.ToString(vatRaw, CultureInfo.InvariantCulture),
                                             System.Globalization.NumberStyles.Number,
                                             CultureInfo.InvariantCulture,
                                             out parsedVat))
                        {
                            vatRate = parsedVat;
                        }
                    }
                }

                // With a name of " Gıda " and a rate of 10, the row gets Name "Gıda" and
                // DisplayText "Gıda %10". Without a name, DisplayText is null and the cache later
                // shows it as "Kısım N".
                string displayName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
                rows.Add(new FiscalDepartmentRow
                {
                    SectionNo = sectionNo,
                    Name = displayName,
                    DisplayText = string.IsNullOrWhiteSpace(displayName)
                        ? null
                        : displayName + " %" + vatRate.ToString("G", CultureInfo.InvariantCulture),
                    VatRate = vatRate
                });
            }

            return rows;
        }

        private static bool TryReadHuginDepartmentId(object raw, out int id)
        {
            id = 0;
            if (raw == null)
            {
                return false;
            }

            decimal numeric;
            try
            {
                // A direct conversion covers numeric JSON values. The string fallback below uses
                // NumberStyles.Integer, so text with a decimal point is rejected there.
                numeric = System.Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
            }
            catch
            {
                if (!decimal.TryParse(System.Convert.ToString(raw, CultureInfo.InvariantCulture),
                                      System.Globalization.NumberStyles.Integer,
                                      CultureInfo.InvariantCulture,
                                      out numeric))
                {
                    return false;
                }
            }

            // Accepts only whole values from 1 to int.MaxValue. For example 3.0 gives 3, while
            // 2.5, 0 and -1 return false.
            if (numeric != decimal.Truncate(numeric) || numeric <= 0 || numeric > int.MaxValue)
            {
                return false;
            }

            id = (int)numeric;
            return true;
        }

        /// <summary>
        /// Duplicates and non-positive sections are handled as in the cache cleanup, but the
        /// display text is not trimmed. The rate comes only from the text, because 0 is passed as
        /// the numeric rate.
        /// </summary>
        private static IReadOnlyList<FiscalDepartmentRow> MapPaygoRows(IReadOnlyList<PaygoDepartmentRow> paygoRows)
        {
            if (paygoRows == null || paygoRows.Count == 0)
            {
                return System.Array.Empty<FiscalDepartmentRow>();
            }

            return paygoRows
                   .Where(x => x != null && x.SectionNo > 0)
                   .GroupBy(x => x.SectionNo)
                   .OrderBy(g => g.Key)
                   .Select(g =>
                   {
                       PaygoDepartmentRow src = g.First();
                       string display = string.IsNullOrWhiteSpace(src.DisplayText)
                           ? "Kısım " + src.SectionNo.ToString()
                           : src.DisplayText;
                       return new FiscalDepartmentRow
                       {
                           SectionNo = src.SectionNo,
                           DisplayText = display,
                           VatRate = ResolveVatRate(0m, display)
                       };
                   })
                   .ToList();
        }

        /// <summary>Görünen metindeki <c>%sayı</c> olduğu gibi korunur (metinde KDV yazmıyorsa KDV sütunu 0); metin yoksa grup KDV’si kullanılır.</summary>
        public static decimal ResolveVatRate(decimal vatRate, string displayText)
        {
            // Any percent sign, wherever it appears, switches to text parsing. If the text does
            // not end in a valid percentage, the result is 0 and vatRate is ignored.
            string s = (displayText ?? string.Empty).Trim();
            if (s.IndexOf('%') >= 0)
            {
                return ParseVatPercentFromDisplay(s);
            }

            // Reached only when the text has no percent sign. The numeric rate is then passed
            // through the group-rate normalization.
            return ProductGroupLocalService.NormalizeGroupVatRate(vatRate);
        }

        /// <summary>Cihaz metninde olduğu gibi oran (KDV sütunu için); metinde yoksa 0.</summary>
        public static decimal ParseVatPercentFromDisplay(string displayText)
        {
            string s = (displayText ?? string.Empty).Trim();
            if (s.Length == 0)
            {
                return 0m;
            }

            // The percentage must be the last thing in the text: one or two digits, optionally
            // followed by a dot or comma and one or two more digits. "Gıda %8" gives 8 and "%18,5"
            // gives 18.5. "%100" and "%8 Gıda" do not match and give 0.
            System.Text.RegularExpressions.Match m =
                System.Text.RegularExpressions.Regex.Match(
                    s,
                    @"%\s*(\d{1,2}(?:[.,]\d{1,2})?)\s*$");
            if (!m.Success)
            {
                return 0m;
            }

            decimal parsed;
            if (!decimal.TryParse(
                m.Groups[1].Value.Replace(',', '.'),
                System.Globalization.NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out parsed))
            {
                return 0m;
            }

            return ProductGroupLocalService.NormalizeGroupVatRate(parsed);
        }

        /// <summary>
        /// The brand is stored as an empty string when null, but GetBrandDisplayName receives the
        /// original value. Departments is an empty array, never null, so callers can enumerate it
        /// without a check.
        /// </summary>
        private static FiscalDepartmentListResult Fail(string brand, string message)
        {
            return new FiscalDepartmentListResult
            {
                Ok = false,
                Brand = brand ?? string.Empty,
                BrandDisplayName = YazarkasaIniStore.GetBrandDisplayName(brand),
                Message = message,
                Departments = System.Array.Empty<FiscalDepartmentRow>()
            };
        }
    }

    /// <summary>
    /// Result of a department fetch. Ok is false on failure, with Message giving the reason and
    /// Departments left empty.
    /// </summary>
    public sealed class FiscalDepartmentListResult
    {
        public bool Ok { get; set; }

        public string Brand { get; set; }

        public string BrandDisplayName { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// For PAYGO, INPOS and HUGIN a successful result always holds at least one row; for BEKO
        /// it may be empty.
        /// </summary>
        public IReadOnlyList<FiscalDepartmentRow> Departments { get; set; }
    }
}
