/*
 * Plans a card panel that flows left to right at a given DPI. `MetricsAtDpi` scales base pixel
 * sizes from 96 DPI. `Compute` then uses those metrics and the available width to pick a column
 * count and card width and to split the leftover space into paddings. `Fits` applies the same
 * side-margin rule as `Compute`, so the chosen column count agrees with the widths computed
 * afterwards.
 */
using System;

namespace BrilaTro.Services
{
    /// <summary>
    /// Tanımlar kart planı: kolon sayısı, kart genişliği, panel kenar/aralık boşlukları.
    /// WinForms'tan bağımsız saf fonksiyon kümesi.
    /// </summary>
    internal static class DefinitionsFluidLayout
    {
        internal struct Metrics
        {
            public int Side;
            public int Gap;
            public int Top;
            public int Bottom;
            public int MinCardWidth;
        }

        internal struct Plan
        {
            public int Columns;
            public int CardWidth;
            public int LeftPad;
            public int RightPad;
            public int TopPad;
            public int BottomPad;
            public int Gap;
        }

        internal static Metrics MetricsAtDpi(int dpi)
        {
            // DPI values below 96 are clamped, so the metrics never fall below their base values.
            // At 144 DPI: Side 24, Gap 18, MinCardWidth 360.
            if (dpi < 96) dpi = 96;
            return new Metrics
            {
                Side = Scale(16, dpi),
                Gap = Scale(12, dpi),
                Top = Scale(12, dpi),
                Bottom = Scale(12, dpi),
                MinCardWidth = Scale(240, dpi)
            };
        }

        /// <summary>
        /// Minimum kart genişliğiyle 3 kolon sığmıyorsa 2 kolona, o da sığmıyorsa 1 kolona düşer.
        /// </summary>
        internal static int ChooseColumns(int availableWidth, Metrics metrics)
        {
            if (Fits(availableWidth, 3, metrics)) return 3;
            if (Fits(availableWidth, 2, metrics)) return 2;
            return 1;
        }

        /// <summary>
        /// Kart genişliği paneli doldurur; fazlalık sol/sağ kenar boşluklarına eşit paylanır.
        /// </summary>
        internal static Plan Compute(int availableWidth, Metrics metrics)
        {
            int available = Math.Max(1, availableWidth);
            int gap = Math.Max(0, metrics.Gap);
            // Each side margin is at least one gap wide.
            int sideGuaranteed = Math.Max(gap, metrics.Side);
            int columns = ChooseColumns(available, metrics);
            int inner = available - sideGuaranteed * 2;
            // Each card needs at least one pixel. If the margins leave fewer pixels than there are
            // columns, the margins and gaps are dropped and the whole width is used.
            if (inner < columns)
            {
                sideGuaranteed = 0;
                gap = 0;
                inner = available;
            }
            int totalGap = gap * Math.Max(0, columns - 1);
            int cardWidth = Math.Max(1, (inner - totalGap) / columns);
            int content = cardWidth * columns + totalGap;
            int freeSpace = Math.Max(0, inner - content);
            // Example at 96 DPI with width 900: three columns fit (776 needed). Inner is 868, card
            // width (868-24)/3 = 281, content 867, free space 1. Left pad 16, right pad 17, and
            // the returned right pad is 5.
            int leftPad = sideGuaranteed + freeSpace / 2;
            int rightPad = sideGuaranteed + (freeSpace - freeSpace / 2);
            // The returned right padding is one gap smaller than the computed right margin, and
            // never below 0.
            int flowRight = Math.Max(0, rightPad - gap);
            return new Plan
            {
                Columns = columns,
                CardWidth = cardWidth,
                LeftPad = leftPad,
                RightPad = flowRight,
                TopPad = Math.Max(0, metrics.Top),
                BottomPad = Math.Max(0, metrics.Bottom),
                Gap = gap
            };
        }

        private static bool Fits(int availableWidth, int columns, Metrics metrics)
        {
            int sideGuaranteed = Math.Max(metrics.Gap, metrics.Side);
            int needed = metrics.MinCardWidth * columns + metrics.Gap * Math.Max(0, columns - 1)
                + sideGuaranteed * 2;
            return availableWidth >= needed;
        }

        private static int Scale(int logicalAt96, int dpi)
        {
            // Rounds to the nearest pixel: 12 at 120 DPI gives 15.
            return (int)Math.Round(logicalAt96 * (dpi / 96.0));
        }
    }
}
