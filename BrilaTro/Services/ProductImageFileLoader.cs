/*
 * Reads local image files into Bitmaps that are detached from the file, and turns files GDI+
 * cannot decode into JPEGs it can. Conversion decodes with DevExpress DXImage, re-encodes to JPEG
 * in memory, loads that with GDI+, and saves the result through a temp file that is then moved
 * onto the target. CanOpenWithGdi is the readability test used here and by the cache service, and
 * LoadFromFile converts only when its caller allows it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace BrilaTro.Services
{
    /// <summary>
    /// Loads images only from existing local JPEG/PNG files — never passes WebP to PictureBox.
    /// </summary>
    public static class ProductImageFileLoader
    {
        /// <summary>
        /// Quality passed to the JPEG encoder, on its 0 to 100 scale.
        /// </summary>
        private const long JpegQuality = 92L;

        public static Bitmap LoadFromFile(string path, bool allowConvert = true)
        {
            string p = (path ?? string.Empty).Trim();
            if (p.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                p = p.Substring(7);
            if (p.Length == 0 || !File.Exists(p))
                return null;

            // A file that passes the GDI+ check but then fails to load returns null, with no
            // conversion attempt.
            if (CanOpenWithGdi(p))
            {
                try
                {
                    // Copying into a new Bitmap lets the source image be disposed, which releases
                    // the file that Image.FromFile holds open.
                    using (var img = Image.FromFile(p))
                        return new Bitmap(img);
                }
                catch
                {
                    return null;
                }
            }

            if (!allowConvert)
                return null;

            // The file is handed to conversion under the same path and then loaded again from that
            // path.
            if (!EnsureJpegOnDisk(p))
                return null;

            try
            {
                using (var img = Image.FromFile(p))
                    return new Bitmap(img);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// If the file is not GDI-readable (e.g. WebP saved as .jpg), converts in place to standard JPEG.
        /// </summary>
        public static bool EnsureJpegOnDisk(string filePath)
        {
            string p = (filePath ?? string.Empty).Trim();
            if (p.Length == 0 || !File.Exists(p))
                return false;

            // An early true needs both a .jpg, .jpeg or .png extension and a successful GDI+ open.
            // A readable file with any other extension still goes to conversion.
            if (IsStandardJpegOrPngFile(p) && CanOpenWithGdi(p))
                return true;

            return TryConvertFileToJpeg(p, p);
        }

        /// <summary>Converts downloaded bytes (typically WebP) to a .jpg path suitable for PictureBox.</summary>
        public static bool NormalizeDownloadToJpeg(string sourcePath, string jpegPath)
        {
            // DevExpress conversion is tried first; GDI+ is the fallback for sources that DXImage
            // cannot read but GDI+ can.
            if (TryConvertFileToJpeg(sourcePath, jpegPath))
                return true;

            if (!CanOpenWithGdi(sourcePath))
                return false;

            try
            {
                using (var img = Image.FromFile(sourcePath))
                    SaveAsJpeg(img, jpegPath);
                // Success requires the written JPEG to open in GDI+, not merely to exist.
                return File.Exists(jpegPath) && CanOpenWithGdi(jpegPath);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsWebPFile(string path)
        {
            byte[] header;
            if (!ReadHeader(path, out header))
                return false;
            // Needs at least 12 header bytes and compares fixed values at offsets 0 and 1 and at
            // offsets 8 to 11. Offsets 2 to 7 are not checked.
            return header.Length >= 12
                   && header[0] == 0x52 && header[1] == 0x49
                   && header[8] == 0x57 && header[9] == 0x45 && header[10] == 0x42 && header[11] == 0x50;
        }

        private static bool IsStandardJpegOrPngFile(string path)
        {
            string ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext))
                return false;
            ext = ext.ToLowerInvariant();
            return ext == ".jpg" || ext == ".jpeg" || ext == ".png";
        }

        public static bool CanOpenWithGdi(string path)
        {
            try
            {
                // The image is fully opened and its size checked, so a zero-sized image counts as
                // unreadable. Any exception means false.
                using (var img = Image.FromFile(path))
                    return img.Width > 0 && img.Height > 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryConvertFileToJpeg(string sourcePath, string jpegPath)
        {
            try
            {
                // The source stream stays open until SaveAsJpeg returns, because the using blocks
                // close only after it.
                using (var fs = File.OpenRead(sourcePath))
                using (var dx = DevExpress.Drawing.DXImage.FromStream(fs))
                using (var decoded = DxImageToBitmap(dx))
                {
                    if (decoded == null)
                        return false;
                    SaveAsJpeg(decoded, jpegPath);
                    return File.Exists(jpegPath);
                }
            }
            catch
            {
                return false;
            }
        }

        private static Bitmap DxImageToBitmap(DevExpress.Drawing.DXImage dx)
        {
            if (dx == null)
                return null;

            using (var ms = new MemoryStream())
            {
                dx.Save(ms, DevExpress.Drawing.DXImageFormat.Jpeg);
                // The stream must be rewound because Save leaves the position at the end, where
                // GDI+ would find no data.
                ms.Position = 0;
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
        }

        private static void SaveAsJpeg(Image image, string jpegPath)
        {
            string dir = Path.GetDirectoryName(jpegPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Writing to a temp name first means a failed encode leaves any existing target
            // untouched.
            string tmp = jpegPath + ".norm.tmp";
            try
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);

                // The JPEG encoder is needed to apply the quality setting; if none is found, the
                // default JPEG save is used.
                ImageCodecInfo jpg = GetJpegCodec();
                if (jpg != null)
                {
                    using (var encoder = new EncoderParameters(1))
                    {
                        encoder.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);
                        image.Save(tmp, jpg, encoder);
                    }
                }
                else
                {
                    image.Save(tmp, ImageFormat.Jpeg);
                }

                // The existing target is deleted first because File.Move does not overwrite an
                // existing destination.
                if (File.Exists(jpegPath))
                    File.Delete(jpegPath);
                File.Move(tmp, jpegPath);
            }
            finally
            {
                // The temp file is removed whether or not the save succeeded, but exceptions from
                // the save still reach the caller.
                try
                {
                    if (File.Exists(tmp))
                        File.Delete(tmp);
                }
                catch
                {
                    // ignore
                }
            }
        }

        private static ImageCodecInfo GetJpegCodec()
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
            foreach (ImageCodecInfo c in codecs)
            {
                if (c.FormatID == ImageFormat.Jpeg.Guid)
                    return c;
            }

            return null;
        }

        private static bool ReadHeader(string path, out byte[] header)
        {
            header = null;
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    header = new byte[16];
                    int n = fs.Read(header, 0, header.Length);
                    // Fewer than 12 bytes read counts as no header. Otherwise the array is trimmed
                    // to the count read, so a 14-byte file gives a 14-byte header.
                    if (n < 12)
                        return false;
                    if (n < header.Length)
                        Array.Resize(ref header, n);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
