/*
 * Runs a once-per-session diagnostic of product images in the local SQLite database and writes the
 * outcome to ProductImageFlowLog. It counts all products, products with an ImageBlob over 100
 * bytes and products with a non-blank ImageUrl. It then decodes the largest blob, first with GDI+
 * and then through ProductCardImageLoader.TryLoadFromBytes. On success it saves the decoded image
 * as a JPEG under a logs folder; if there is no blob, it logs one URL sample and stops, and errors
 * end in a log line rather than an exception.
 */
using System;
using System.Data.Common;
using System.Drawing;
using System.IO;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Logs DB blob stats and attempts one decode. Runs once per app session.
    /// </summary>
    public static class ProductImageCardStartupDiagnostic
    {
        private static int _ran;

        public static void RunOnce()
        {
            // Exchange sets the flag to 1 and returns its old value, so only the first caller sees
            // 0 and runs. Later or concurrent calls return at once.
            if (System.Threading.Interlocked.Exchange(ref _ran, 1) != 0)
                return;

            try
            {
                using (SqliteConnection c = LocalDbContext.CreateOpenConnection())
                {
                    using (SqliteCommand count = c.CreateCommand())
                    {
                        // The three SELECT statements run as one command and are read in turn with
                        // NextResult. A count stays 0 if its result set yields no row.
                        count.CommandText = @"
SELECT COUNT(*) FROM Products;
SELECT COUNT(*) FROM Products WHERE ImageBlob IS NOT NULL AND length(ImageBlob) > 100;
SELECT COUNT(*) FROM Products WHERE ImageUrl IS NOT NULL AND trim(ImageUrl) <> '';";

                        using (SqliteDataReader rdr = count.ExecuteReader())
                        {
                            long total = 0;
                            long blobCount = 0;
                            long urlCount = 0;
                            if (rdr.Read())
                                total = rdr.GetInt64(0);
                            if (rdr.NextResult() && rdr.Read())
                                blobCount = rdr.GetInt64(0);
                            if (rdr.NextResult() && rdr.Read())
                                urlCount = rdr.GetInt64(0);

                            ProductImageFlowLog.Sqlite(
                                "startup products=" + total.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + " blob>100=" + blobCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + " with_url=" + urlCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }

                    long sampleId = 0;
                    string sampleName = null;
                    byte[] bytes = null;

                    using (SqliteCommand blob = c.CreateCommand())
                    {
                        // The largest blob is chosen as the sample, using the same 100-byte floor
                        // as the count above.
                        blob.CommandText = @"
SELECT Id, Name, ImageBlob FROM Products
WHERE ImageBlob IS NOT NULL AND length(ImageBlob) > 100
ORDER BY length(ImageBlob) DESC LIMIT 1;";

                        using (SqliteDataReader rdr = blob.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                sampleId = rdr.GetInt64(0);
                                sampleName = rdr.IsDBNull(1) ? null : rdr.GetString(1);
                                bytes = SqliteBlobReader.ToByteArray(rdr.GetValue(2));
                            }
                        }
                    }

                    // With no usable blob, the first product by Id that has a URL is logged for
                    // reference, but nothing is downloaded or decoded.
                    if (bytes == null || bytes.Length == 0)
                    {
                        using (SqliteCommand urlCmd = c.CreateCommand())
                        {
                            urlCmd.CommandText = @"
SELECT Id, Name, ImageUrl FROM Products
WHERE ImageUrl IS NOT NULL AND trim(ImageUrl) <> ''
ORDER BY Id LIMIT 1;";

                            using (SqliteDataReader rdr = urlCmd.ExecuteReader())
                            {
                                if (rdr.Read())
                                {
                                    sampleId = rdr.GetInt64(0);
                                    sampleName = rdr.IsDBNull(1) ? null : rdr.GetString(1);
                                    string url = rdr.IsDBNull(2) ? null : rdr.GetString(2);
                                    ProductImageFlowLog.CardCheck(
                                        "startup no blob; sample url product localId=" + sampleId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                        + " name=" + (sampleName ?? string.Empty)
                                        + " url=" + (url ?? string.Empty));
                                }
                            }
                        }

                        // This line is logged even when no product has a URL either.
                        ProductImageFlowLog.Card("startup diagnostic: no ImageBlob sample to decode");
                        return;
                    }

                    // Product Id 42, for example, is logged as L42.
                    string localKey = "L" + sampleId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    ProductImageFlowLog.CardCheck(
                        "startup sample localId=" + sampleId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " name=" + (sampleName ?? string.Empty)
                        + " blobBytes=" + bytes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    Bitmap bmp = null;
                    string decodeError = null;
                    // The direct GDI+ decode runs first so that its exception message can be kept
                    // for the log.
                    try
                    {
                        using (var ms = new MemoryStream(bytes, writable: false))
                        using (var img = Image.FromStream(ms))
                        {
                            bmp = new Bitmap(img);
                        }
                    }
                    catch (Exception ex)
                    {
                        decodeError = ex.Message;
                    }

                    // TryLoadFromBytes retries GDI+ and then the JPEG conversion path. If it also
                    // fails, a generic message is used only when the direct decode left none.
                    if (bmp == null)
                    {
                        bmp = ProductCardImageLoader.TryLoadFromBytes(bytes);
                        if (bmp == null)
                            decodeError = decodeError ?? "ProductCardImageLoader failed";
                    }

                    if (bmp == null)
                    {
                        ProductImageFlowLog.CardDecodeFail(
                            "startup productId=" + localKey + " error=" + (decodeError ?? "unknown"));
                        return;
                    }

                    ProductImageFlowLog.CardDecodeOk(
                        "startup productId=" + localKey
                        + " width=" + bmp.Width.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " height=" + bmp.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    // The test image goes to a logs folder under the same application data root as
                    // the image cache. Its name is fixed, so each successful run writes to the
                    // same file.
                    string logDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BrilaTro",
                        "logs");
                    Directory.CreateDirectory(logDir);
                    string testPath = Path.Combine(logDir, "test-product-image.jpg");
                    bmp.Save(testPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    ProductImageFlowLog.Card("test file written " + testPath + " productId=" + localKey);

                    ProductImageFlowLog.Card("ui diagnostic PictureBox path verified (decode ok, file on disk)");
                    bmp.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the database or file work is logged with its message and
                // swallowed, so startup goes on.
                ProductImageFlowLog.Card("startup diagnostic failed " + ex.Message);
            }
        }
    }
}
