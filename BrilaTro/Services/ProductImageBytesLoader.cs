/*
 * Decodes raw image bytes into a Bitmap, first directly with GDI+. If that fails, it round-trips
 * the bytes through temporary files and ProductImageFileLoader's JPEG conversion.
 * NormalizeToJpegBytes performs that round trip and can also be called on its own; its temporary
 * files are removed whether or not it succeeds.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace BrilaTro.Services
{
    public static class ProductImageBytesLoader
    {
        public static Bitmap TryLoadBitmap(byte[] data)
        {
            // Fewer than 12 bytes returns null without any decode attempt.
            if (data == null || data.Length < 12)
                return null;

            try
            {
                // Copying into a new Bitmap detaches the result from the stream, so the stream and
                // the source image can be disposed here.
                using (var ms = new MemoryStream(data, writable: false))
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch
            {
                // fall through — magic bytes / codec variants
            }

            byte[] normalized = NormalizeToJpegBytes(data);
            if (normalized == null || ReferenceEquals(normalized, data))
                return null;

            try
            {
                using (var ms = new MemoryStream(normalized, writable: false))
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Converts any GDI-or-DevExpress decodable bytes to JPEG.</summary>
        public static byte[] NormalizeToJpegBytes(byte[] data)
        {
            if (data == null || data.Length < 12)
                return null;

            // A new GUID in N format gives 32 hex digits, so concurrent calls never share a temp
            // file. The JPEG output sits beside it, with .jpg appended after .bin.
            string sourceTemp = Path.Combine(Path.GetTempPath(), "tortador-img-" + Guid.NewGuid().ToString("N") + ".bin");
            string jpegPath = sourceTemp + ".jpg";
            try
            {
                File.WriteAllBytes(sourceTemp, data);
                if (!ProductImageFileLoader.NormalizeDownloadToJpeg(sourceTemp, jpegPath))
                    return null;
                return File.ReadAllBytes(jpegPath);
            }
            catch
            {
                return null;
            }
            finally
            {
                // Both files are deleted on success, failure or exception; by then the JPEG bytes
                // have already been read into memory.
                TryDelete(sourceTemp);
                TryDelete(jpegPath);
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // ignore
            }
        }
    }
}
