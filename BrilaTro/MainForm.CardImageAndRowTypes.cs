/*
 * Fills a point-of-sale product card's image area. It first tries the in-memory cache, then
 * several disk path candidates, and finally a cancellable background download whose bitmap is
 * handed back to the UI thread with BeginInvoke. If the control has no window handle yet, the
 * bitmap is kept in _pendingBitmap instead. _loadCts, _pendingBitmap and _imageSourceUrl are
 * shared between the UI thread and the download task, and PrepareImageArea and Dispose both cancel
 * any running load before anything else. A picture box subclass paints the image on white, and the
 * rest are plain data holders for cart lines, payments, baskets, layout snapshots and input modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.Utils;
using BrilaTro.Forms;
using BrilaTro.Services;

namespace BrilaTro
{
    public partial class MainForm : XtraForm, System.Windows.Forms.IMessageFilter
    {
        /// <summary>Ürün kartı; görsel alanı önbellekten ya da arka planda indirilerek doldurulur.</summary>
        private sealed partial class PosProductCardControl : System.Windows.Forms.Panel
        {
            /// <summary>Beyaz ürün adı yazısı için arka plan: parlaklık 150 üzeri (çok açık pastel) ise koyultulur.</summary>
            private static System.Drawing.Color EnsureContrastSwatchForWhiteText(System.Drawing.Color swatch)
            {
                // Weighted brightness with 299/587/114 weights on a 0–255 scale; for example
                // (240,240,240) gives 240 and is darkened, while (100,150,200) gives 140 and is
                // returned unchanged.
                int lum = (swatch.R * 299 + swatch.G * 587 + swatch.B * 114) / 1000;
                if (lum <= 150)
                    return swatch;
                // A single pass scales each channel by 0.72 and keeps alpha: (240,240,240) becomes
                // (172,172,172), which is still above 150, because the result is not checked
                // again.
                const double factor = 0.72;
                return System.Drawing.Color.FromArgb(swatch.A, System.Math.Max(0, (int)(swatch.R * factor)),
                    System.Math.Max(0, (int)(swatch.G * factor)), System.Math.Max(0, (int)(swatch.B * factor)));
            }

            /// <summary>Önce RAM / disk önbelleği; bulunamazsa görsel arka planda indirilir.</summary>
            private void PrepareImageArea(string url)
            {
                // An image already present in the top area ends the method here, leaving the
                // current image, mode and any running load as they are.
                if (HasProductImageInTop) return;

                _imageSourceUrl = (url ?? string.Empty).Trim();

                // The previous load is cancelled before any new path is chosen, so a download that
                // finishes late sees its own token cancelled and disposes its bitmap instead of
                // painting over this card.
                _loadCts?.Cancel();
                _loadCts?.Dispose();
                _loadCts = null;

                if (string.IsNullOrWhiteSpace(_imageSourceUrl))
                {
                    SetImageAreaMode(ImageAreaMode.NoImage);
                    return;
                }

                // 1) RAM’de varsa (veya önceki kart doldurmuş olabilir) anında boyar.
                var memo = ProductCardImageLoader.TryLoadFromCacheOnly(_imageSourceUrl);
                // A memory cache hit is applied at once on the calling thread, with no Loading
                // state shown.
                if (memo != null)
                {
                    ApplyImageToCard(memo);
                    return;
                }

                // 2) Ham yol, çözümlenmiş yol ve disk önbelleği; hiçbiri yoksa indirme.

                foreach (var path in BuildImagePathCandidates(_imageSourceUrl))
                {
                    // Candidates are tried in order (raw, resolved, cached raw, cached resolved),
                    // and the first that loads wins.
                    if (TryLoadImageFromDisk(path))
                        return;
                }

                // Resolve is called again here; an empty result means there is nothing to
                // download.
                var downloadUrl = ProductImageRuntime.Resolve(_imageSourceUrl);
                if (downloadUrl.Length == 0)
                {
                    SetImageAreaMode(ImageAreaMode.NoImage);
                    return;
                }

                if (!downloadUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    && !downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // İndirilecek bir http(s) adresi değil.
                    SetImageAreaMode(ImageAreaMode.NoImage);
                    return;
                }

                // Loading stays visible until the background task posts the image or Failed.
                SetImageAreaMode(ImageAreaMode.Loading);

                // The lambda captures local copies, and not the _loadCts field, so a later
                // PrepareImageArea that replaces the field does not change which token this task
                // checks.
                var sourceForDownload = downloadUrl;
                _loadCts = new System.Threading.CancellationTokenSource();
                var token = _loadCts.Token;

                // Fire-and-forget; passing the token to Task.Run means the delegate never starts
                // if cancellation comes first.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        var paths = await ProductImageCacheService.EnsureCachedAsync(sourceForDownload, token).ConfigureAwait(false);
                        // A cancelled token or an empty path returns silently with no mode change.
                        if (token.IsCancellationRequested || string.IsNullOrWhiteSpace(paths)) return;
                        // From here until it is handed to ApplyImageToCard or _pendingBitmap, this
                        // task owns the bitmap, so each early exit below must dispose it.
                        var copyOwned = ProductImageFileLoader.LoadFromFile(paths, true);
                        if (copyOwned == null) return;
                        if (token.IsCancellationRequested)
                        {
                            copyOwned.Dispose();
                            return;
                        }

                        // Without a handle BeginInvoke cannot be used, so the bitmap is parked;
                        // any older pending bitmap is disposed so only the latest is kept.
                        if (!IsHandleCreated)
                        {
                            _pendingBitmap?.Dispose();
                            _pendingBitmap = copyOwned;
                            return;
                        }

                        try
                        {
                            // The posted lambda checks disposal and cancellation again, because
                            // the card may be disposed or reloaded between posting and running.
                            BeginInvoke((Action)(() =>
                            {
                                if (IsDisposed || token.IsCancellationRequested)
                                {
                                    copyOwned.Dispose();
                                    return;
                                }

                                ApplyImageToCard(copyOwned);
                            }));
                        }
                        catch (InvalidOperationException)
                        {
                            // BeginInvoke throws InvalidOperationException when the handle is gone
                            // by then, so the bitmap falls back to the pending slot instead of
                            // leaking.
                            _pendingBitmap?.Dispose();
                            _pendingBitmap = copyOwned;
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch
                    {
                        // Any other failure shows Failed only while the load is still current and
                        // the control has a handle; otherwise it is ignored.
                        if (token.IsCancellationRequested || !IsHandleCreated) return;
                        try
                        {
                            // A BeginInvoke failure here is swallowed by the empty catch, leaving
                            // the mode unchanged.
                            BeginInvoke((Action)(() =>
                            {
                                if (!IsDisposed) SetImageAreaMode(ImageAreaMode.Failed);
                            }));
                        }
                        catch { }
                    }
                }, token);
            }

            /// <summary>Ham kaynak, çözümlenmiş yol ve mevcut önbellek yolları; tekrarsız.</summary>
            private static List<string> BuildImagePathCandidates(string imageSourceUrl)
            {
                // An ordered list plus a case-insensitive set keeps first-seen order while
                // dropping repeats; if Resolve returns "IMG/a.jpg" for raw "img/a.jpg", only the
                // raw entry is kept.
                var list = new List<string>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                void Add(string p)
                {
                    p = (p ?? string.Empty).Trim();
                    // Null or whitespace-only entries trim to empty and are skipped.
                    if (p.Length == 0 || !seen.Add(p)) return;
                    list.Add(p);
                }

                Add(imageSourceUrl);
                var resolved = ProductImageRuntime.Resolve(imageSourceUrl);
                Add(resolved);
                if (ProductImageCacheService.TryGetExistingCachedPath(imageSourceUrl, out var cachedRaw)) Add(cachedRaw);
                // The cache lookup for the resolved path is done only when it differs from the raw
                // source, ignoring case, since otherwise it would repeat the lookup above.
                if (!string.Equals(resolved, imageSourceUrl, StringComparison.OrdinalIgnoreCase)
                    && ProductImageCacheService.TryGetExistingCachedPath(resolved, out var cachedResolved))
                    Add(cachedResolved);
                return list;
            }

            /// <summary>
            /// Uses the cache-only loader with a path, so a miss returns false and the caller moves
            /// on to the next candidate.
            /// </summary>
            private bool TryLoadImageFromDisk(string path)
            {
                var bmp = ProductCardImageLoader.TryLoadFromCacheOnly(path);
                if (bmp == null) return false;
                ApplyImageToCard(bmp);
                return true;
            }

            /// <summary>
            /// In order: stop the click timer, cancel the load so the background task stops at its
            /// next token check, then release the shown and pending bitmaps.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _clickFillTimer?.Stop();
                    _clickFillTimer?.Dispose();
                    _clickFillTimer = null;
                    _loadCts?.Cancel();
                    _loadCts?.Dispose();
                    _loadCts = null;
                    ClearTopProductImage();
                    _pendingBitmap?.Dispose();
                    _pendingBitmap = null;
                }

                base.Dispose(disposing);
            }

            /// <summary>
            /// Static readonly, so one light-blue colour value is shared by every card.
            /// </summary>
            private static readonly System.Drawing.Color ProductCardClickFill = System.Drawing.Color.FromArgb(219, 234, 254);

            /// <summary>Görsel alanı: beyaz zemin üzerine ürün görselini çizen <see cref="PictureBox"/>.</summary>
            private sealed class ProductCoverPictureBox : System.Windows.Forms.PictureBox
            {
                /// <summary>
                /// SizeMode Normal leaves scaling to OnPaint, and the user-paint and double-buffer
                /// styles let OnPaint draw the whole surface without flicker.
                /// </summary>
                public ProductCoverPictureBox()
                {
                    SizeMode = System.Windows.Forms.PictureBoxSizeMode.Normal;
                    BackColor = System.Drawing.Color.White;
                    BorderStyle = System.Windows.Forms.BorderStyle.None;
                    SetStyle(System.Windows.Forms.ControlStyles.UserPaint
                             | System.Windows.Forms.ControlStyles.SupportsTransparentBackColor
                             | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint
                             | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer,
                        true);
                }

                /// <summary>
                /// With an image the background is plain white instead of the base background,
                /// which may show the parent through the transparent back colour.
                /// </summary>
                protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs pevent)
                {
                    if (Image == null)
                    {
                        base.OnPaintBackground(pevent);
                        return;
                    }

                    pevent.Graphics.Clear(System.Drawing.Color.White);
                }

                protected override void OnPaint(System.Windows.Forms.PaintEventArgs pe)
                {
                    // The whole paint body runs inside the profiler's measurement under the given
                    // label.
                    PosUiPerfProfiler.MeasurePaintBody("ProductCoverPictureBox.OnPaint", () =>
                    {
                        var im = Image;
                        if (im == null)
                        {
                            base.OnPaint(pe);
                            return;
                        }

                        var cr = ClientRectangle;
                        // Nothing is drawn when the client area is under 2 pixels in width or
                        // height.
                        if (cr.Width < 2 || cr.Height < 2) return;

                        var g = pe.Graphics;
                        // High-quality bicubic and pixel-offset settings apply to the scaling done
                        // by DrawContainedProductImage.
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        g.Clear(System.Drawing.Color.White);
                        DrawContainedProductImage(g, cr, im);
                    });
                }
            }

            /// <summary>
            /// Placeholder is an alias with the same value as NoImage, so a comparison against
            /// either matches both.
            /// </summary>
            private enum ImageAreaMode
            {
                NoImage,
                Loading,
                Ready,
                Failed,
                Placeholder = NoImage
            }
        }

        /// <summary>
        /// Immutable pair set only through the constructor; no range checks are made on either
        /// value.
        /// </summary>
        internal sealed class PosFilledBasketInfo
        {
            public int BasketNumber { get; }

            public int ItemCount { get; }

            public PosFilledBasketInfo(int basketNumber, int itemCount)
            {
                BasketNumber = basketNumber;
                ItemCount = itemCount;
            }
        }

        /// <summary>
        /// Plain mutable holder that computes nothing, so LineTotal is not kept in step with
        /// Quantity, UnitPrice or Discount here; Multiplier starts at 1 and every other field at
        /// its type default.
        /// </summary>
        private sealed class CartLineRow
        {
            public string ProductId;
            public long LocalDbId;
            public string Barcode;
            public string Code;
            public string ProductName;
            public decimal Quantity;
            public string Unit;
            public decimal UnitPrice;
            public decimal Discount;
            public decimal LineTotal;
            public bool IsServiceFee;
            public decimal VatRate;
            public int? FiscalSectionNo;
            public long VariantId;
            public string AlternativeBarcode;
            public decimal Multiplier = 1m;
        }

        /// <summary>
        /// CreatedAt is held as a string, not a DateTime, and no payment field is validated here.
        /// </summary>
        private sealed class PaymentRow
        {
            public string PaymentType;
            public decimal Amount;
            public string CashBankId;
            public string PosAccountCloudId;
            public string AccountCloudId;
            public string PosAccountName;
            public string MealVoucherOrganizationId;
            public string MealVoucherOrganizationName;
            public string CreatedAt;
        }

        /// <summary>Hızlı satış ekranının yatay düzen anlık görüntüsü.</summary>
        internal struct FastSaleLayoutSnapshot
        {
            /// <summary>
            /// Being a struct, every copy is independent, and unset fields read as zero or false.
            /// </summary>
            public int ClientWidth;
            public int ClientHeight;
            /// <summary>Üst başlık satırı sayısı.</summary>
            public int HeaderRowCount;
            public int HeaderHeight;
            public bool HeaderRow2Visible;
            public bool CloudSyncBadgeVisible;
            public int CloudSyncBadgeWidth;
            public bool FiscalModeVisible;
            public bool CloseButtonVisible;
            public int CloseButtonRight;

            /// <summary>Ödeme paneli satır sayısı.</summary>
            public int PaymentRowCount;
            public bool AllPaymentButtonsVisible;
            /// <summary>Sağ kartın otomatik kaydırması açık mı.</summary>
            public bool RightCardAutoScroll;
            /// <summary>Toplam tutarın font boyutu (pt).</summary>
            public int GrandTotalFontPt;

            // ── Dijital tutar paneli ve etiketinin boyut/konumu ──
            public int DigitalPanelWidth;
            public int DigitalPanelHeight;
            public int DigitalLabelWidth;
            public int DigitalLabelHeight;
            public int DigitalLabelLeft;
            public int DigitalLabelTop;

            /// <summary>Kapat düğmesi ekranda mı.</summary>
            public bool HeaderCloseOnScreen;
            public int TotalsRight;
            public int TotalsBottom;
            public int RightCardRight;
            /// <summary>Sepet listesi yüksekliği (px).</summary>
            public int CartGridHeight;

            /// <summary>Orta sepet panelinin sağ kenarı (px).</summary>
            public int CenterCardRight;
        }

        /// <summary>
        /// Normal is the first member, so default(InputMode) and an uninitialised field are both
        /// Normal.
        /// </summary>
        public enum InputMode
        {
            Normal,
            RowDiscount,
            GlobalDiscount,
            PriceChange,
            QtyChange
        }
    }
}
