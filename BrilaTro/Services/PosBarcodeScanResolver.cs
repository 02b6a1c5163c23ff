using System;

namespace BrilaTro.Services
{
    /// <summary>
    /// POS ana arama ve el terazisi okumaları — öncelik: tam ürün barkodu → terazi → hata.
    /// </summary>
    public static class PosBarcodeScanResolver
    {
        /// <summary>
        /// Order matters: an exact product match wins even if the code also looks like a scale
        /// label. tartiVarsayilan is true when the code matched a product exactly.
        /// </summary>
        public static PosBarcodeScanKind Resolve(
            string barcode,
            bool tartiVarsayilan,
            Func<string, bool> isScaleProductFunc)
        {
            if (tartiVarsayilan)
                return PosBarcodeScanKind.ExactProduct;

            if (barcode != null && barcode.Trim().Length == 13)
            {
                // The first 7 digits are taken as the scale product key; only 13-character input
                // reaches here, so Substring cannot overflow.
                var prefix = barcode.Trim().Substring(0, 7);
                if (isScaleProductFunc != null && isScaleProductFunc(prefix))
                {
                    if (ScaleBarcodeParser.TryParse(barcode, out var parsed))
                        return PosBarcodeScanKind.ScaleBarcode;

                    // A recognised scale prefix whose label fails to parse is reported as a bad
                    // label, not as unknown.
                    if (parsed != null && !string.IsNullOrEmpty(parsed.ErrorMessage))
                        return PosBarcodeScanKind.ScaleFormatInvalid;
                }
            }

            return PosBarcodeScanKind.NotFound;
        }
    }
}
