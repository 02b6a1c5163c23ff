/*
 * Lays out the sale screen's right-hand quick buttons, its category chips and its product cards.
 * Quick buttons get their text and font size by measuring fonts from a start size downward until
 * the label fits, first on one line and then split over two. A product card stacks a bordered,
 * rounded chrome panel that holds an image area above a name-and-price footer. The image comes
 * from bytes already on the product, from bytes fetched by local id on a worker thread, from a
 * cached URL image, or from PrepareImageArea. Decoded bitmaps reach the UI thread through
 * BeginInvoke, or wait in a pending field until the card has a window handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using BrilaTro.Data;
using BrilaTro.Models;
using BrilaTro.Services;

namespace BrilaTro
{
    public partial class MainForm : DevExpress.XtraEditors.XtraForm, IMessageFilter
    {
        #region Right panel — Quick Action Buttons

        /// <summary>Sağ quick butonları — metin sığmıyorsa 2 satıra sığdır, yine sığmıyorsa font küçült.</summary>
        private void FitTwoStateActionButtonText(DevExpress.XtraEditors.SimpleButton btn, string singleLine, string line1, string line2, float startSize, int buttonPad, bool shortH)
        {
            // A null button is ignored, so callers can pass buttons that may not exist without
            // checking first.
            if (btn == null)
            {
                return;
            }

            int cw = btn.ClientSize.Width;
            // Before the first layout the client width can be tiny. When it is under 24 px and the
            // right quick table exists, half the table width minus 8 (at least 48) is used
            // instead, so a 300 px table gives 142.
            if (cw < 24 && tableLayoutRightQuick != null)
            {
                cw = Math.Max(48, tableLayoutRightQuick.ClientSize.Width / 2 - 8);
            }

            int availH = btn.ClientSize.Height;
            // A height under 18 px is replaced in the same way: 32 px for short buttons, 40
            // otherwise.
            if (availH < 18)
            {
                availH = shortH ? 32 : 40;
            }
            // The fitting box removes both side paddings plus 8 px of slack horizontally and 4 px
            // vertically, with floors of 40 and 16. For example, width 142 and pad 6 give fitW
            // 122.
            int fitW = Math.Max(40, cw - (buttonPad * 2) - 8);
            int fitH = Math.Max(16, availH - 4);
            // The largest single-line size is found first. The fit is then checked again with that
            // font because the search returns 7 pt even when nothing fits, and in that case the
            // two-line form is tried.
            float multiSize = ComputeQuickButtonMaxFontForText(singleLine, false, startSize, fitW, fitH);
            Font singleFont = MakeUiFont("Segoe UI Semibold", multiSize, FontStyle.Regular);
            if (QuickActionTextFits(singleLine, singleFont, false, fitW, fitH))
            {
                // On the single-line path wrapping is off, and padding and alignment are left as
                // they were.
                btn.Text = singleLine;
                btn.Appearance.Font = singleFont;
                btn.Appearance.Options.UseFont = true;
                btn.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
                btn.Appearance.TextOptions.Trimming = Trimming.None;
                return;
            }
            // On the two-line path line1 and line2 are joined with a newline and the size search
            // runs again in wrap mode, so this form can end up at a different size than the
            // single-line attempt.
            string twoLine = line1 + Environment.NewLine + line2;
            float twoLineSize = ComputeQuickButtonMaxFontForText(twoLine, true, startSize, fitW, fitH);
            btn.Text = twoLine;
            btn.Appearance.Font = MakeUiFont("Segoe UI Semibold", twoLineSize, FontStyle.Regular);
            btn.Appearance.Options.UseFont = true;
            btn.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            btn.Appearance.TextOptions.Trimming = Trimming.None;
            btn.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            btn.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            // The horizontal padding equals the buttonPad that was subtracted when fitW was
            // computed, so the measured box and the drawn text area line up.
            btn.Padding = new Padding(buttonPad, 0, buttonPad, 0);
        }

        private static bool QuickActionTextFits(string text, Font font, bool multiline, int availW, int availH)
        {
            // Multiline measuring wraps at the available width the way a text box does.
            // Single-line measuring drops padding and gets an unbounded width, so the full natural
            // width is reported.
            TextFormatFlags flags = multiline
                ? TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl
                : TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            int wrapW = multiline ? availW : int.MaxValue;
            Size sz = TextRenderer.MeasureText(text, font, new Size(wrapW, int.MaxValue), flags);
            // Wrapped text may measure a few pixels wider than the wrap width, so up to 4 px of
            // overshoot is accepted. Single-line text gets no such allowance.
            if (multiline)
            {
                return sz.Width <= availW + 4 && sz.Height <= availH;
            }
            return sz.Width <= availW && sz.Height <= availH;
        }

        /// <summary>Metin + kutu için en büyük fontu bul (startSize'tan küçüğe, 7pt alt sınır).</summary>
        private float ComputeQuickButtonMaxFontForText(string text, bool multiline, float startSize, int availW, int availH)
        {
            // Steps down in 0.5 pt from startSize while the size is above 7 pt. With startSize 11
            // it tries 11, 10.5 … 7.5 and returns 7 if none fits. The result is therefore never
            // below 7 and not guaranteed to fit.
            for (float size = startSize; size > 7f; size -= 0.5f)
            {
                Font test = MakeUiFont("Segoe UI Semibold", size, FontStyle.Regular);
                if (QuickActionTextFits(text, test, multiline, availW, availH))
                {
                    return size;
                }
            }
            return 7f;
        }

        #endregion

        #region Quick Action Button State

        /// <summary>
        /// The flag is inverted: passing locked = true disables the button. Null buttons are
        /// skipped.
        /// </summary>
        private static void SetQuickActionButtonEnabled(DevExpress.XtraEditors.SimpleButton b, bool locked)
        {
            if (b != null)
            {
                b.Enabled = !locked;
            }
        }

        /// <summary>
        /// Appends a product with no local database row (LocalDbId 0) and a fixed 10 % VAT. A null
        /// image URL becomes empty, so BindProductImage later shows the no-image state instead of
        /// trying a blob fetch.
        /// </summary>
        private void AddProduct(string id, string name, decimal price, string gid, Color sw, string barcode = null, decimal stock = 0m, string imageUrl = null)
        {
            _products.Add(new ProductDto
            {
                Id = id,
                LocalDbId = 0L,
                Name = name,
                Price = price,
                StockQty = stock,
                GroupId = gid,
                Swatch = sw,
                Barcode = barcode,
                ImageUrl = imageUrl ?? string.Empty,
                VatRate = 10m
            });
        }

        /// <summary>
        /// Unlike SetQuickActionButtonEnabled, the flag here is applied as given.
        /// </summary>
        private static void SetButtonEnabled(DevExpress.XtraEditors.SimpleButton b, bool enabled)
        {
            if (b != null)
            {
                b.Enabled = enabled;
            }
        }

        #endregion

        #region Quick Sale — Data Model

        /// <summary>Hızlı satış sekmesindeki sol sepet panelinden türetilmiş dondurma (yalnızca okunur).</summary>
        private sealed class PosBasketSnapshot
        {
            /// <summary>
            /// Created together with the snapshot, so it is never null; an empty list means an
            /// empty basket.
            /// </summary>
            public readonly List<PosCartLineSnapshot> Lines = new List<PosCartLineSnapshot>();

            public Customer SelectedCustomer;

            public bool ServiceFeeActive;

            public decimal GlobalDiscountAmount;
        }

        /// <summary>Sepet satırı dondurma — liste çakışmalarını önlemek için ayrı sınıf.</summary>
        private sealed class PosCartLineSnapshot
        {
            /// <summary>
            /// Quantity, price, discount and line values are kept as text, and Product holds the
            /// DTO the line refers to.
            /// </summary>
            public string ProductName;
            public string Qty;
            public string Price;
            public string Disc;
            public string Line;
            public ProductDto Product;
        }

        private sealed class CategoryDto
        {
            public string Id;

            public string Name;
        }

        private sealed class ProductDto
        {
            /// <summary>
            /// Used as the key in image logs; when it is null, BindProductImage uses LocalDbId as
            /// invariant text instead.
            /// </summary>
            public string Id;

            /// <summary>
            /// Local database key. 0 means no local row, and only values above 0 allow the lazy
            /// image fetch in BindProductImage.
            /// </summary>
            public long LocalDbId;

            public string Name;

            public decimal Price;

            /// <summary>Fiyat 2 (opsiyonel).</summary>
            public decimal Price2;

            /// <summary>Fiyat 3 (opsiyonel).</summary>
            public decimal Price3;

            public decimal StockQty;

            public string GroupId;

            public Color Swatch;

            /// <summary>Ana barkod (tarayıcılar için).</summary>
            public string Barcode;

            /// <summary>Ürün kodu alanı (talep edilirse kullanılabilir); opsiyonel metin.</summary>
            public string Code;

            public string ImageUrl;

            /// <summary>Ürün kartında gösterilecek görsel bayt akışı (yerel DB BLOB önceliği).</summary>
            public byte[] ImageBytes;

            /// <summary>DB <c>image_blob</c> dolu mu — <see cref="ImageBytes"/> liste sorgusunda null dönebilir.</summary>
            public bool HasLocalImage;

            /// <summary>Satış / POS KDV (%).</summary>
            public decimal VatRate;

            public string SearchNormalizedName;

            public int? FiscalSectionNo;

            public bool IsScaleProduct;

            public bool AutoScaleEnabled;

            /// <summary>Marka varyantı (yerel DB PK).</summary>
            public long VariantId;

            public string Color;

            public string Size;

            public string Unit;

            /// <summary>Sipariş/alış birim çarpanı (1 = tek özel birim yok).</summary>
            public decimal Multiplier = 1m;

            public string AlternativeBarcode;

            public string AltUnit;

            /// <summary>
            /// Has no initializer, so it stays null until something fills it.
            /// </summary>
            public List<string> AlternativeBarcodes;
        }

        #endregion

        /// <summary>
        /// A rounded rectangle path; the radius is limited to half the shorter side and the path
        /// stays inside the bounds (the same shape as the account picker's cards).
        /// </summary>
        internal static GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            // The radius is clamped between 1 and half the shorter side. For 100×40 with radius
            // 30, r becomes 20, so the short ends turn into full semicircles.
            int r = Math.Max(1, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2));
            // Using width−1 and height−1 keeps the right and bottom arcs inside the rectangle
            // where a 1 px pen draws. The floor of 1 covers zero-size bounds.
            int right = Math.Max(1, bounds.Width - 1);
            int bottom = Math.Max(1, bounds.Height - 1);
            // Arcs run clockwise, starting at the top-left (180°) and going through top-right
            // (270°), bottom-right (0°) and bottom-left (90°), each sweeping 90°. GraphicsPath
            // joins them with straight edges, and CloseFigure adds the last one.
            path.AddArc(bounds.X, bounds.Y, r * 2, r * 2, 180, 90);
            path.AddArc(bounds.X + right - r * 2, bounds.Y, r * 2, r * 2, 270, 90);
            path.AddArc(bounds.X + right - r * 2, bounds.Y + bottom - r * 2, r * 2, r * 2, 0, 90);
            path.AddArc(bounds.X, bounds.Y + bottom - r * 2, r * 2, r * 2, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>Rounded at the top corners only, square at the bottom (the image area of a product card).</summary>
        internal static GraphicsPath TopRoundedRect(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            // Uses the same radius clamp as RoundedRect, but this shape works from Right and
            // Bottom directly, with no 1 px inset.
            int r = Math.Max(1, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2));
            path.AddArc(bounds.X, bounds.Y, r * 2, r * 2, 180, 90);
            path.AddArc(bounds.Right - r * 2, bounds.Y, r * 2, r * 2, 270, 90);
            // After the two top arcs, straight lines run down the right side and across the
            // bottom, so the lower corners stay square.
            path.AddLine(bounds.Right, bounds.Y + r, bounds.Right, bounds.Bottom);
            path.AddLine(bounds.Right, bounds.Bottom, bounds.X, bounds.Bottom);
            path.CloseFigure();
            return path;
        }

        /// <summary>Turns on the protected DoubleBuffered flag of any control.</summary>
        private static void EnableDoubleBuffered(Control control)
        {
            if (control == null) return;
            // DoubleBuffered is non-public on Control, so it is set by reflection with instance
            // and non-public binding flags. If the lookup returns null, the null-conditional call
            // does nothing.
            typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(control, true, null);
        }

        #region Ürün paneli fare tekeri (global)

        /// <summary>Ürün paneli üzerinde (alt kontroller dahil) fare tekeri → yatay kaydırma.</summary>
        private sealed class ProductHostWheelFilter : IMessageFilter
        {
            private readonly MainForm _form;

            public ProductHostWheelFilter(MainForm form)
            {
                _form = form;
            }

            public bool PreFilterMessage(ref Message m)
            {
                // Only the Win32 mouse-wheel message is handled; every other message passes on
                // unchanged by returning false.
                if (m.Msg != 0x020A)
                {
                    return false;
                }
                // Once the form is disposed it no longer takes wheel input.
                if (_form == null || _form.IsDisposed)
                {
                    return false;
                }

                // The screen cursor position is tested instead of the message's target window, so
                // the wheel is also caught over child controls of the product host.
                if (!_form.IsPointOverProductHost(Control.MousePosition))
                {
                    return false;
                }

                // The wheel delta is the high word of WParam. The cast to short keeps its sign, so
                // one notch toward the user is −120. Returning true consumes the message, which
                // stops the control under the cursor from scrolling as well.
                short delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);
                _form.ApplyProductHostWheelDelta(delta);
                return true;
            }
        }

        #endregion

        /// <summary>Üst şerit kategori chip — DX temasından bağımsız, sabit palet.</summary>
        private sealed class FastSaleCategoryChip : Control
        {
            private bool _active;

            private bool _hover;

            /// <summary>
            /// The font this chip created itself. It is disposed when replaced and when the chip is
            /// disposed; fonts assigned from outside are not tracked here.
            /// </summary>
            private Font _ownedFont;

            public FastSaleCategoryChip()
            {
                // Painting is done by the control with double buffering, and the whole chip is
                // redrawn on resize because the pill shape depends on the full size.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
                TabStop = false;
                Height = 40;
                Margin = new Padding(0, 2, 8, 2);
                Padding = new Padding(16, 0, 16, 0);
                // ApplyChrome then rewrites Padding (at least 10 px on each side) and creates the
                // first owned font at 9 pt.
                ApplyChrome(16, Margin, 9f);
            }

            public bool Active
            {
                get
                {
                    return _active;
                }
                set
                {
                    // Equal values return early, so repeated assignments do not trigger repaints.
                    if (_active == value)
                    {
                        return;
                    }
                    _active = value;
                    Invalidate();
                }
            }

            public void ApplyChrome(int padX, Padding margin, float fontSize)
            {
                // Horizontal padding has a 10 px floor; vertical padding is always zero.
                Padding = new Padding(Math.Max(10, padX), 0, Math.Max(10, padX), 0);
                Margin = margin;
                // The new font is assigned before the previous owned font is disposed, so the
                // control never refers to a disposed font.
                Font f = new Font("Segoe UI Semibold", fontSize, FontStyle.Bold, GraphicsUnit.Point);
                Font prev = _ownedFont;
                _ownedFont = f;
                Font = f;
                if (prev != null)
                {
                    prev.Dispose();
                }
                Invalidate();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    if (_ownedFont != null)
                    {
                        _ownedFont.Dispose();
                        _ownedFont = null;
                    }
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// Hover only changes colours, so invalidating is enough and no layout is needed.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e)
            {
                _hover = true;
                Invalidate();
                base.OnMouseEnter(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                _hover = false;
                Invalidate();
                base.OnMouseLeave(e);
            }

            protected override void OnPaintBackground(PaintEventArgs pevent)
            {
                // The background is cleared to the parent's colour, or to ProductCardPageBack when
                // there is no parent, so the corners outside the rounded pill match the strip
                // behind it.
                Color pb = Parent != null ? Parent.BackColor : ProductCardPageBack;
                pevent.Graphics.Clear(pb);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle r = ClientRectangle;
                // Shrinks the area by 1 px horizontally and 3 px vertically, which leaves room for
                // the shadow drawn 2 px lower.
                r.Inflate(-1, -3);
                // A chip that is too small draws nothing beyond the cleared background.
                if (r.Width < 8 || r.Height < 8)
                {
                    return;
                }

                // The full height is passed as the radius and RoundedRect clamps it to half, which
                // gives round ends; a 34 px tall rectangle gets r = 17.
                int rad = r.Height;
                // Active chips are blue, a darker blue on hover, with white text. Inactive chips
                // are white with a light outline that darkens slightly on hover and dark text.
                Color fill = _active
                    ? (_hover ? Color.FromArgb(29, 78, 216) : Color.FromArgb(37, 99, 235))
                    : Color.White;
                Color stroke = _active ? fill : (_hover ? Color.FromArgb(215, 226, 240) : Color.FromArgb(232, 238, 246));
                Color txt = _active ? Color.White : Color.FromArgb(30, 58, 95);

                // The shadow is the same shape shifted down 2 px and painted first. It is stronger
                // for the active chip (alpha 48) than for the others (alpha 18).
                using (GraphicsPath shadow = MainForm.RoundedRect(new Rectangle(r.X, r.Y + 2, r.Width, r.Height), rad))
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(_active ? 48 : 18, 15, 23, 42)))
                {
                    g.FillPath(sb, shadow);
                }

                using (GraphicsPath path = MainForm.RoundedRect(r, rad))
                using (SolidBrush fb = new SolidBrush(fill))
                using (Pen pen = new Pen(stroke, 1f))
                {
                    g.FillPath(fb, path);
                    g.DrawPath(pen, path);
                }

                // The text is centred on one line and cut with an ellipsis when the chip is too
                // narrow.
                TextRenderer.DrawText(
                    g,
                    Text ?? string.Empty,
                    Font,
                    r,
                    txt,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>Ürün kartı — DB blob/URL görselleri, select-all odak seçimi yok.</summary>
        private sealed partial class PosProductCardControl : Panel
        {
            /// <summary>
            /// Receives the product when the card is activated. It is required: the constructor
            /// throws on null.
            /// </summary>
            private readonly Action<ProductDto> _onActivate;

            /// <summary>
            /// Optional loader that returns image bytes for a local database id. It is called on a
            /// worker thread inside PrepareBlobImageArea.
            /// </summary>
            private readonly Func<long, byte[]> _getImageBlob;

            private DateTime _lastActivateUtc = DateTime.MinValue;

            private string _productName;

            /// <summary>
            /// Panel whose back colour is the border colour. Its 1 px padding lets that colour show
            /// as a border, and UpdateChromeClip gives it a rounded Region.
            /// </summary>
            private readonly Panel _chromeHost;

            private readonly Panel _topHost;

            /// <summary>
            /// Picture box inside the image area; it stays hidden until ApplyImageToCard sets a
            /// bitmap.
            /// </summary>
            private readonly ProductCoverPictureBox _productImageBox;

            private readonly Panel _footerPanel;

            private readonly Panel _footerInner;

            private readonly Panel _priceStrip;

            private readonly LabelControl _lblName;

            private readonly LabelControl _lblPrice;

            private readonly LabelControl _lblStock;

            /// <summary>
            /// The bitmap the card currently shows and is responsible for disposing.
            /// </summary>
            private Image _loadedImage;

            /// <summary>
            /// A decoded bitmap waiting for the window handle. OnHandleCreated applies it, and a
            /// newer pending bitmap replaces and disposes it.
            /// </summary>
            private Bitmap _pendingBitmap;

            /// <summary>
            /// URL of the current image. BindProductImage skips loading when a new URL matches it
            /// and an image is already shown.
            /// </summary>
            private string _imageSourceUrl;

            /// <summary>
            /// Cancelled whenever a new blob load starts or UpdateFromProduct sees a different
            /// image source, so a stale load cannot overwrite newer state.
            /// </summary>
            private CancellationTokenSource _loadCts;

            private ImageAreaMode _imageAreaMode;

            private bool _topHostGradientPaintAttached;

            private bool _cardHover;

            private bool _cardPressed;

            private System.Windows.Forms.Timer _clickFillTimer;

            /// <summary>
            /// Process-wide once-flag for TryWriteTestImageOnce, shared by every card.
            /// </summary>
            private static int _testImageWritten;

            /// <summary>
            /// Builds the card from the outside in: the card's padding surrounds _chromeHost, where
            /// the image area (_topHost) fills the space above a fixed-height footer holding the
            /// name label and a price strip. Size floors are 1 px wide and 40 px tall. Event hooks,
            /// clips and footer state are set before BindProductImage runs last, so an image
            /// available at once lands in a finished layout.
            /// </summary>
            public PosProductCardControl(ProductDto product, int width, int height, Action<ProductDto> onActivate, Func<long, byte[]> getImageBlob = null)
            {
                _onActivate = onActivate ?? throw new ArgumentNullException("onActivate");
                _getImageBlob = getImageBlob;
                // The product is kept in Tag; UpdateFromProduct reads the previous product from
                // there to detect image changes.
                Tag = product;
                _productName = FormatProductNameForCard(product.Name);
                Cursor = Cursors.Hand;
                BackColor = Color.Transparent;
                MinimumSize = Size.Empty;
                MaximumSize = Size.Empty;
                Size = new Size(Math.Max(1, width), Math.Max(40, height));
                Margin = new Padding(MainForm._productCardLayoutMargin);
                Padding = new Padding(4, 2, 4, 10);
                EnableDoubleBuffered(this);
                _chromeHost = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = ProductCardBorder,
                    Padding = new Padding(1)
                };
                EnableDoubleBuffered(_chromeHost);
                _topHost = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.White,
                    Padding = Padding.Empty
                };
                // When the image area is resized, the picture box is laid out again and the image
                // area's clip is refreshed.
                _topHost.Resize += delegate
                {
                    LayoutProductImageBox();
                    UpdateTopHostClip();
                };
                SetTopHostGradientPaintEnabled(true);
                _productImageBox = new ProductCoverPictureBox
                {
                    Visible = false,
                    TabStop = false,
                    Location = Point.Empty
                };
                _topHost.Controls.Add(_productImageBox);
                LayoutProductImageBox();
                int footerH = ProductCardFooterBlockHeightWithName();
                _footerPanel = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = footerH,
                    BackColor = Color.White,
                    Padding = Padding.Empty
                };
                EnableDoubleBuffered(_footerPanel);
                _footerInner = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.White,
                    Padding = new Padding(10, 2, 2, 4)
                };
                _priceStrip = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = ProductCardFooterPriceRowHeight,
                    BackColor = Color.White
                };
                _priceStrip.Resize += delegate
                {
                    LayoutPriceStrip();
                };
                _priceStrip.Paint += PriceStrip_OnPaint;
                EnableDoubleBuffered(_priceStrip);
                _lblPrice = CreatePriceLabel(product.Price);
                _lblStock = CreateStockLabel(product.StockQty);
                // The stock label is created and added to the footer, but kept hidden with zero
                // size.
                _lblStock.Visible = false;
                _lblStock.Dock = DockStyle.None;
                _lblStock.Size = Size.Empty;
                _lblName = CreateNameLabel(_productName);
                _priceStrip.Controls.Add(_lblPrice);
                _footerInner.Controls.Add(_lblName);
                _footerInner.Controls.Add(_priceStrip);
                _footerInner.Controls.Add(_lblStock);
                _footerPanel.Controls.Add(_footerInner);
                // The footer is added first and _topHost is brought to the front. WinForms docks
                // the front-most control last, so the footer takes the bottom and _topHost fills
                // the remaining space.
                _chromeHost.SuspendLayout();
                _chromeHost.Controls.Add(_footerPanel);
                _chromeHost.Controls.Add(_topHost);
                _topHost.BringToFront();
                _chromeHost.ResumeLayout(true);
                Controls.Add(_chromeHost);
                WireCardClick(this);
                WireCardHover(this);
                // The rounded clips depend on size, so they are rebuilt whenever the chrome host
                // changes size.
                _chromeHost.SizeChanged += delegate
                {
                    UpdateChromeClip();
                    UpdateTopHostClip();
                };
                UpdateTopHostClip();
                ApplyFooterForImageState();
                LayoutPriceStrip();
                UpdateChromeClip();
                BindProductImage(product);
            }

            /// <summary>
            /// Picks the image source in this order: bytes already on the product, then bytes
            /// fetched by local id, then the URL; an empty URL means no image. The fetch happens
            /// only when HasLocalImage is set, LocalDbId is positive and a loader was given. For
            /// example, ImageBytes null, HasLocalImage true and LocalDbId 42 with a loader start a
            /// background fetch.
            /// </summary>
            public void BindProductImage(ProductDto product)
            {
                if (product == null)
                {
                    return;
                }

                // Products without an Id are identified in logs by their local id written as
                // invariant text.
                string key = product.Id ?? product.LocalDbId.ToString(CultureInfo.InvariantCulture);
                string url = (product.ImageUrl ?? string.Empty).Trim();
                byte[] hydrated = product.ImageBytes;
                long lid = product.LocalDbId;
                bool haveBlob = hydrated != null && hydrated.Length > 0;
                bool needFetch = !haveBlob && product.HasLocalImage && lid > 0 && _getImageBlob != null;

                if (haveBlob || needFetch)
                {
                    PrepareBlobImageArea(key, product.Name, hydrated, lid, needFetch);
                    return;
                }

                if (url.Length == 0)
                {
                    ProductImageFlowLog.Card("no image productId=" + key);
                    SetImageAreaMode(ImageAreaMode.NoImage);
                    return;
                }

                // If the URL is the same, ignoring case, and an image is already shown, there is
                // nothing to reload.
                if (HasProductImageInTop && string.Equals(_imageSourceUrl, url, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _imageSourceUrl = url;
                // A cached bitmap is applied immediately; only on a cache miss does
                // PrepareImageArea take over with the URL.
                Bitmap cached = ProductCardImageLoader.TryLoadFromCacheOnly(url);
                if (cached != null)
                {
                    ApplyImageToCard(cached);
                    return;
                }

                PrepareImageArea(url);
            }

            /// <summary>
            /// Shows the loading state, cancels any earlier load and starts a thread-pool task
            /// bound to a fresh token. The task uses the given bytes or fetches them by local id,
            /// then decodes them. It reports NoImage, Failed or the bitmap back to the UI thread.
            /// </summary>
            private void PrepareBlobImageArea(string productKey, string productName, byte[] blob, long localId, bool needFetch)
            {
                SetImageAreaMode(ImageAreaMode.Loading);
                _loadCts?.Cancel();
                _loadCts = new CancellationTokenSource();
                CancellationToken token = _loadCts.Token;
                // The loader is copied to a local so the worker uses the delegate captured at this
                // moment.
                Func<long, byte[]> getBlob = _getImageBlob;

                Task.Run(delegate
                {
                    try
                    {
                        // The token is checked before the fetch, after it and after decoding, so a
                        // superseded load stops early and never overwrites a newer image.
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        byte[] bytes = blob;
                        if ((bytes == null || bytes.Length == 0) && needFetch && getBlob != null)
                        {
                            bytes = getBlob(localId);
                        }

                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        // No bytes means no image. UI changes go through BeginInvoke, which needs
                        // a window handle; without one the state is left as it is. An exception
                        // from BeginInvoke, such as when the handle is destroyed in the meantime,
                        // is ignored.
                        if (bytes == null || bytes.Length == 0)
                        {
                            if (!IsHandleCreated)
                            {
                                return;
                            }

                            try
                            {
                                BeginInvoke(new Action(delegate
                                {
                                    if (!IsDisposed && !token.IsCancellationRequested)
                                    {
                                        SetImageAreaMode(ImageAreaMode.NoImage);
                                    }
                                }));
                            }
                            catch
                            {
                            }
                            return;
                        }

                        Bitmap decoded = null;
                        try
                        {
                            // Image.FromStream needs its stream for the image's whole lifetime, so
                            // the image is copied into a new Bitmap and the stream and source
                            // image are disposed straight away. If decoding throws,
                            // ProductCardImageLoader.TryLoadFromBytes gets a second attempt.
                            using (MemoryStream ms = new MemoryStream(bytes, false))
                            using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms))
                            {
                                decoded = new Bitmap(img);
                                PosUiPerfProfiler.NoteBitmap("Card.Decode.FromStream");
                            }
                        }
                        catch
                        {
                            decoded = ProductCardImageLoader.TryLoadFromBytes(bytes);
                        }

                        // A bitmap decoded for a cancelled load is disposed here, since nothing
                        // else will take it.
                        if (token.IsCancellationRequested)
                        {
                            decoded?.Dispose();
                            return;
                        }

                        if (decoded == null)
                        {
                            ProductImageFlowLog.CardDecodeFail("productId=" + productKey);
                            if (!IsHandleCreated)
                            {
                                return;
                            }

                            try
                            {
                                BeginInvoke(new Action(delegate
                                {
                                    if (!IsDisposed && !token.IsCancellationRequested)
                                    {
                                        SetImageAreaMode(ImageAreaMode.NoImage);
                                    }
                                }));
                            }
                            catch
                            {
                            }
                            return;
                        }

                        ProductImageFlowLog.CardDecodeOk("productId=" + productKey + " width=" + decoded.Width.ToString(CultureInfo.InvariantCulture) + " height=" + decoded.Height.ToString(CultureInfo.InvariantCulture));

                        // Without a handle, the bitmap waits in _pendingBitmap until
                        // OnHandleCreated applies it. It replaces and disposes any older pending
                        // bitmap.
                        if (!IsHandleCreated)
                        {
                            _pendingBitmap?.Dispose();
                            _pendingBitmap = decoded;
                            return;
                        }

                        try
                        {
                            // The UI-thread callback checks again, because the card may have been
                            // disposed or the load superseded while the call was queued. In that
                            // case the bitmap is disposed instead of shown.
                            BeginInvoke(new Action(delegate
                            {
                                if (IsDisposed || token.IsCancellationRequested)
                                {
                                    decoded.Dispose();
                                    return;
                                }

                                ApplyImageToCard(decoded);
                            }));
                        }
                        catch (InvalidOperationException)
                        {
                            // If BeginInvoke throws InvalidOperationException, the bitmap is
                            // parked as pending instead of being dropped.
                            _pendingBitmap?.Dispose();
                            _pendingBitmap = decoded;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch
                    {
                        // Any other failure shows the Failed state, unless the load was cancelled
                        // or there is no handle to post to.
                        if (token.IsCancellationRequested || !IsHandleCreated)
                        {
                            return;
                        }
                        try
                        {
                            BeginInvoke(new Action(delegate
                            {
                                if (!IsDisposed)
                                {
                                    SetImageAreaMode(ImageAreaMode.Failed);
                                }
                            }));
                        }
                        catch
                        {
                        }
                    }
                }, token);
            }

            /// <summary>
            /// Refreshes the price, name and stock text in place and reloads the image only when
            /// its source looks different. The old URL (from _imageSourceUrl, or from the previous
            /// Tag when that is empty), the old blob length and the old HasLocalImage flag are read
            /// before Tag is replaced.
            /// </summary>
            public void UpdateFromProduct(ProductDto product)
            {
                if (product == null)
                {
                    return;
                }

                string prevUrl = (_imageSourceUrl ?? string.Empty).Trim();
                ProductDto tagPrev = Tag as ProductDto;
                if (prevUrl.Length == 0 && tagPrev != null)
                {
                    prevUrl = (tagPrev.ImageUrl ?? string.Empty).Trim();
                }

                int prevBlob = (tagPrev != null ? tagPrev.ImageBytes : null) != null ? tagPrev.ImageBytes.Length : 0;
                bool prevLocal = tagPrev != null && tagPrev.HasLocalImage;

                SuspendLayout();
                try
                {
                    Tag = product;
                    if (_lblPrice != null)
                    {
                        // The price is shown with a lira sign and two decimals in the current
                        // culture; 1234.5 becomes "₺1,234.50" under en-US.
                        _lblPrice.Text = "₺" + product.Price.ToString("N2");
                        LayoutPriceStrip();
                        _priceStrip?.Invalidate();
                    }
                    if (_lblStock != null)
                    {
                        _lblStock.Text = FormatStockForCard(product.StockQty);
                        _lblStock.Visible = false;
                    }
                    if (_lblName != null)
                    {
                        _productName = FormatProductNameForCard(product.Name);
                        _lblName.Text = _productName;
                        _topHost?.Invalidate();
                    }
                }
                finally
                {
                    // ResumeLayout(false) does not force an immediate layout pass;
                    // LayoutPriceStrip has already placed the price label.
                    ResumeLayout(false);
                }

                string nextUrl = (product.ImageUrl ?? string.Empty).Trim();
                int nextBlob = product.ImageBytes != null ? product.ImageBytes.Length : 0;
                bool nextLocal = product.HasLocalImage;
                // The image counts as changed when the URL differs (ignoring case), the blob's
                // byte length differs, or the HasLocalImage flag flips.
                bool visualChanged = prevBlob != nextBlob || prevLocal != nextLocal;
                if (!string.Equals(prevUrl, nextUrl, StringComparison.OrdinalIgnoreCase) || visualChanged)
                {
                    // On a change, the running load is cancelled and the cache entries for both
                    // the old and new URL are dropped. The shown image is cleared, and
                    // _imageSourceUrl is emptied so BindProductImage does not take its same-URL
                    // shortcut.
                    _loadCts?.Cancel();
                    if (prevUrl.Length > 0)
                    {
                        ProductImageCacheService.InvalidateCachedUrl(prevUrl);
                    }
                    if (nextUrl.Length > 0)
                    {
                        ProductImageCacheService.InvalidateCachedUrl(nextUrl);
                    }

                    ClearTopProductImage();
                    _imageSourceUrl = string.Empty;
                    BindProductImage(product);
                    return;
                }

                // If nothing changed but no image is shown yet and some source exists, binding
                // runs again. A card still without a picture, for example after a failed decode,
                // therefore retries on each update.
                if (!HasProductImageInTop && (nextUrl.Length > 0 || nextBlob > 0 || product.HasLocalImage))
                {
                    BindProductImage(product);
                }
            }

            /// <summary>
            /// A bitmap decoded before the handle existed is applied as soon as the handle is
            /// created.
            /// </summary>
            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                ApplyPendingBitmapIfAny();
            }

            /// <summary>
            /// The field is cleared before applying, so the same bitmap is not applied twice or
            /// later disposed as a stale pending one.
            /// </summary>
            private void ApplyPendingBitmapIfAny()
            {
                Bitmap bmp = _pendingBitmap;
                if (bmp == null)
                {
                    return;
                }
                _pendingBitmap = null;
                ApplyImageToCard(bmp);
            }

            /// <summary>
            /// Synchronous counterpart of the worker decode: it decodes the blob on the calling
            /// thread, first through Image.FromStream copied into a Bitmap, then through
            /// ProductCardImageLoader. When both fail it logs the first error and returns false.
            /// The blob must not be null, since its length is logged first.
            /// </summary>
            private bool TryApplyBlobToCard(string productKey, string productName, byte[] blob)
            {
                ProductImageFlowLog.CardCheck("bind productId=" + productKey + " name=" + (productName ?? string.Empty) + " blobBytes=" + blob.Length.ToString(CultureInfo.InvariantCulture));

                Bitmap b = null;
                string decodeErr = null;
                try
                {
                    using (MemoryStream ms = new MemoryStream(blob, false))
                    using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms))
                    {
                        b = new Bitmap(img);
                        PosUiPerfProfiler.NoteBitmap("Card.Decode.SyncFromStream");
                    }
                }
                catch (Exception ex)
                {
                    decodeErr = ex.Message;
                }

                if (b == null)
                {
                    b = ProductCardImageLoader.TryLoadFromBytes(blob);
                    if (b == null)
                    {
                        decodeErr = decodeErr ?? "ProductCardImageLoader failed";
                    }
                }

                if (b == null)
                {
                    ProductImageFlowLog.CardDecodeFail("productId=" + productKey + " error=" + (decodeErr ?? "unknown"));
                    return false;
                }

                ProductImageFlowLog.CardDecodeOk("productId=" + productKey + " width=" + b.Width.ToString(CultureInfo.InvariantCulture) + " height=" + b.Height.ToString(CultureInfo.InvariantCulture));
                // The first successful decode in the process is also written once as a JPEG test
                // file.
                TryWriteTestImageOnce(productKey, b);
                ApplyImageToCard(b);
                return true;
            }

            /// <summary>
            /// After the card grid changes, lays out and clips the image again and restores z-order
            /// so the picture stays on top. Cards without an image are left alone.
            /// </summary>
            public void EnsureImageLayoutAfterGrid()
            {
                if (!HasProductImageInTop)
                {
                    return;
                }

                LayoutProductImageBox();
                UpdateTopHostClip();
                _productImageBox?.BringToFront();
                _topHost?.BringToFront();
                _productImageBox?.Invalidate(true);
            }

            private static void TryWriteTestImageOnce(string productKey, System.Drawing.Image img)
            {
                // Interlocked.Exchange returns the old value, so among all cards and threads only
                // the first caller sees 0 and goes on. The flag stays set even if the write then
                // fails.
                if (Interlocked.Exchange(ref _testImageWritten, 1) != 0)
                {
                    return;
                }

                try
                {
                    // The file goes into a BrilaTro\logs folder under the user's local application
                    // data and is overwritten by name. Errors are only logged.
                    string folder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BrilaTro",
                        "logs");
                    Directory.CreateDirectory(folder);
                    string path = Path.Combine(folder, "test-product-image.jpg");
                    img.Save(path, ImageFormat.Jpeg);
                    ProductImageFlowLog.Card("test file written " + path + " productId=" + productKey);
                }
                catch (Exception ex)
                {
                    ProductImageFlowLog.Card("test file write failed " + ex.Message);
                }
            }

            /// <summary>
            /// Takes ownership of decoded: it disposes the bitmap if the card is already disposed,
            /// parks it if there is no handle yet, and otherwise shows it. Null is ignored unless
            /// the card is disposed.
            /// </summary>
            private void ApplyImageToCard(Bitmap decoded)
            {
                if (IsDisposed)
                {
                    decoded?.Dispose();
                    return;
                }

                if (decoded == null)
                {
                    return;
                }

                if (!IsHandleCreated)
                {
                    _pendingBitmap?.Dispose();
                    _pendingBitmap = decoded;
                    return;
                }

                // The placeholder gradient is turned off and the image area is reset to plain
                // white before the picture is shown.
                SetTopHostGradientPaintEnabled(false);
                _topHost.BackgroundImage = null;
                _topHost.BackColor = Color.White;

                // The picture box is detached from its image before any disposal, so it never
                // paints a disposed image. Each old reference is disposed only when it differs
                // from both the incoming bitmap and the other old reference.
                Image oldPb = _productImageBox?.Image;
                if (_productImageBox != null)
                {
                    _productImageBox.Image = null;
                }
                if (_loadedImage != null && !ReferenceEquals(_loadedImage, decoded) && !ReferenceEquals(_loadedImage, oldPb))
                {
                    _loadedImage.Dispose();
                    _loadedImage = null;
                }
                if (oldPb != null && !ReferenceEquals(oldPb, decoded) && !ReferenceEquals(oldPb, _loadedImage))
                {
                    oldPb.Dispose();
                }
                _loadedImage = decoded;

                if (_productImageBox != null)
                {
                    // Layout on the chrome host is suspended while the picture box is configured,
                    // sized and brought to the front, then resumed with a single layout pass.
                    _chromeHost.SuspendLayout();
                    _productImageBox.BackColor = Color.White;
                    _productImageBox.BorderStyle = BorderStyle.None;
                    _productImageBox.Image = decoded;
                    _productImageBox.Visible = true;
                    LayoutProductImageBox();
                    _productImageBox.BringToFront();
                    _topHost.BringToFront();
                    _chromeHost.ResumeLayout(true);
                    _productImageBox.Invalidate(true);
                }

                // Ready is set only after the image is in place, so ApplyFooterForImageState and
                // the clip update see the final state.
                _imageAreaMode = ImageAreaMode.Ready;
                ApplyFooterForImageState();
                UpdateTopHostClip();
            }

            private void UpdateChromeClip()
            {
                // Clips the chrome host to a rounded rectangle. A host smaller than 4 px in either
                // direction keeps its current region.
                if (_chromeHost == null || _chromeHost.Width < 4 || _chromeHost.Height < 4)
                {
                    return;
                }

                // Shrinking by 1 px keeps the right and bottom edges inside the client area, so
                // 120×160 becomes 119×159.
                Rectangle r = _chromeHost.ClientRectangle;
                if (r.Width > 1)
                {
                    r.Width -= 1;
                }
                if (r.Height > 1)
                {
                    r.Height -= 1;
                }

                // The radius is based on the card's width, not the chrome host's.
                int rad = MainForm.ProductCardCornerRadiusFor(Width);
                using (System.Drawing.Drawing2D.GraphicsPath gp = MainForm.RoundedRect(r, rad))
                {
                    // The new Region is assigned before the old one is disposed, so the control
                    // never holds a disposed region.
                    Region old = _chromeHost.Region;
                    _chromeHost.Region = new Region(gp);
                    if (old != null)
                    {
                        old.Dispose();
                    }
                }
            }

            /// <summary>
            /// True when the picture box is visible and has an image, or when the card holds a
            /// loaded image even while the box is hidden.
            /// </summary>
            private bool HasProductImageInTop
            {
                get
                {
                    return (_productImageBox != null && _productImageBox.Visible && _productImageBox.Image != null) || _loadedImage != null;
                }
            }
        }
    }
}
