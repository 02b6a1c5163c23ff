/*
 * Three tests run the shelf-label template "Raf_Etiketi.frx" against a new temporary database. The
 * first exports two items to PDF and searches the raw file for their names and prices. The second
 * opens the designer and checks both the saved file and its .bak copy. The third measures the
 * preview image for one label and for three. Each test points LocalDbContext at a new folder under
 * the temp path before calling LocalDbInitializer.Initialize, so configuration has to come before
 * initialization.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using BrilaTro.Data;
using BrilaTro.Forms;
using BrilaTro.Models;
using BrilaTro.Services;
using Xunit;

namespace BrilaTro.Tests
{
    /// <summary>The default shelf-label template, filled by the program's own service and exported to PDF or shown in the full-screen preview.</summary>
    [Collection("LocalDb")]
    public sealed class ShelfLabelPdfTests
    {
        [Fact]
        public void ShelfLabelPdfHoldsBothProductsAndPrices()
        {
            // A GUID in "N" form (32 hex digits, no dashes) gives each run its own folder, so
            // separate runs do not share a database or an output PDF.
            string dir = Path.Combine(Path.GetTempPath(), "brilatro-labels-" + Guid.NewGuid().ToString("N"));
            LocalDbContext.ConfigureDatabasePath(Path.Combine(dir, "pos.db"));
            LocalDbInitializer.Initialize();
            var items = new List<ShelfLabelItem>
            {
                new ShelfLabelItem { Name = "ELMA STARKING", Barcode = "8690000000001", Price = 12.50m, Code = "A1", Quantity = 1 },
                new ShelfLabelItem { Name = "ARMUT DEVECI", Barcode = "8690000000002", Price = 34.75m, Code = "A2", Quantity = 1 }
            };
            string pdf = Path.Combine(dir, "labels.pdf");

            ReportDefinitionLocalService.ExportPdfWithFastReport("Raf_Etiketi.frx", items, pdf);

            // ISO-8859-1 maps every byte to exactly one character, so the binary PDF becomes a
            // searchable string without decoding failures; the names are looked for inside
            // parentheses, which is the PDF literal-string form.
            string text = Encoding.GetEncoding("iso-8859-1").GetString(File.ReadAllBytes(pdf));
            Assert.Contains("(ELMA STARKING)", text);
            Assert.Contains("(ARMUT DEVECI)", text);
            // The prices 12.50m and 34.75m are expected with a comma as the decimal separator.
            Assert.Contains("12,50", text);
            Assert.Contains("34,75", text);
        }

        [Fact]
        public void ShelfLabelDesigner_KeepsWhatItSaved_AndThePreEditBackup()
        {
            LocalDbContext.ConfigureDatabasePath(Path.Combine(Path.GetTempPath(), "brilatro-labels-" + Guid.NewGuid().ToString("N"), "pos.db"));
            LocalDbInitializer.Initialize();
            // A unique template name keeps this test away from the shared Raf_Etiketi.frx; the
            // finally block removes the file and its backup again.
            string name = "raf_tasarim_" + Guid.NewGuid().ToString("N") + ".frx";
            string path = ReportDefinitionLocalService.ResolveTemplatePath(name);
            ReportDefinitionLocalService.EnsureTemplateFile(name);
            // The content as it stood before the edit; the .bak file is expected to hold exactly
            // this text.
            string before = File.ReadAllText(path);
            string saved = before + "\n<!-- kaydedildi -->";
            try
            {
                // A Windows Forms timer ticks only while a message loop runs, so it fires while
                // the designer window is up and acts in the user's place.
                using (var timer = new Timer { Interval = 200 })
                {
                    timer.Tick += (_, __) =>
                    {
                        // The designer is found by its visible window title, polled every 200 ms
                        // until it appears; Stop runs first so the handler acts only once.
                        var designer = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text.StartsWith("Tasarım"));
                        if (designer == null) return;
                        timer.Stop();
                        File.WriteAllText(path, saved); // the designer's own Save
                        designer.Close();
                    };
                    timer.Start();
                    // The timer must be started before this call, because the assertions below
                    // read the file right after it returns and so expect it to return only once
                    // the designer is closed.
                    ReportDefinitionLocalService.OpenDesign(name);
                }

                Assert.Equal(saved, File.ReadAllText(path));
                Assert.Equal(before, File.ReadAllText(path + ".bak"));
            }
            finally
            {
                File.Delete(path);
                File.Delete(path + ".bak");
            }
        }

        [Fact]
        public void FullScreenPreviewShowsEveryLabel()
        {
            LocalDbContext.ConfigureDatabasePath(Path.Combine(Path.GetTempPath(), "brilatro-labels-" + Guid.NewGuid().ToString("N"), "pos.db"));
            LocalDbInitializer.Initialize();
            // Builds a report bound to the given number of generated items (names "URUN 1" up to
            // "URUN n", price equal to the index) and returns the height of the preview form's
            // private _image field, read by reflection; both the report and the form are disposed
            // on return.
            int PictureHeight(int labels)
            {
                var items = new List<ShelfLabelItem>();
                for (int i = 1; i <= labels; i++)
                    items.Add(new ShelfLabelItem { Name = "URUN " + i, Barcode = "869000000000" + i, Price = i, Code = "A" + i, Quantity = 1 });
                using (var report = ReportDefinitionLocalService.CreateBoundShelfLabelReport("Raf_Etiketi.frx", items))
                using (var preview = new FrmRafEtiketiTamEkranOnizleme(report, "Önizleme"))
                    return ((Image)typeof(FrmRafEtiketiTamEkranOnizleme).GetField("_image", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(preview)).Height;
            }

            // If one label gives a 100-pixel image, three labels must give at least 300, so the
            // preview has to grow with each label rather than stop after the first.
            Assert.True(PictureHeight(3) >= 3 * PictureHeight(1));
        }
    }
}
