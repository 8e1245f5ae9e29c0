/*
 * Builds a one-page receipt for a thermal roll and opens it in a print preview. Preview first
 * measures every row to size the paper height, then installs a PrintPage handler that draws the
 * optional workshop logo and the same rows with the same fonts and spacing. The fonts, logo and
 * row list are shared by both passes and are disposed when Preview returns, after the dialog has
 * closed.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace MotoTaller.Cliente;

public static class ThermalReceiptLayout
{
    /// <summary>
    /// Lays out receipt lines on a roll of width rollMm and shows them in a print preview, sizing
    /// the page height to the measured content so the receipt is one continuous page.
    /// </summary>
    public static void Preview(IWin32Window owner, PrintDocument document, IReadOnlyList<string> lines, int rollMm)
    {
        // All lengths are in hundredths of an inch: inset is 2 mm and footer is 5 mm, since 2 ×
        // 100 / 25.4 = 7.874016.
        const float logoReserve = 8f;
        const float inset = 7.874016f;
        const float footer = 19.68504f;
        // An 80 mm roll gives 80 × 100 / 25.4 = 314.96, rounded to a page width of 315.
        int pageWidth = (int)Math.Round(rollMm * 100d / 25.4);
        document.OriginAtMargins = false;
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        var available = pageWidth - 2 * inset;
        using var normal = new Font("Arial", 8f, FontStyle.Regular, GraphicsUnit.Point);
        using var title = new Font("Arial", 9f, FontStyle.Bold, GraphicsUnit.Point);
        using var logo = File.Exists(WorkshopLogo.PathName) ? Image.FromFile(WorkshopLogo.PathName) : null;
        // The logo takes 80% of the text width, up to 170. On an 80 mm roll the available width is
        // about 299, so the logo is 170 wide, and a 400×300 image gets a height of 127.5, which
        // the cap below scales to 113.3 × 85.
        float logoWidth = logo == null ? 0 : Math.Min(available * .8f, 170f);
        float logoHeight = logo == null ? 0 : logoWidth * logo.Height / logo.Width;
        if (logoHeight > 85f)
        {
            logoWidth *= 85f / logoHeight;
            logoHeight = 85f;
        }
        var rows = new List<(string Text, bool Title)>();
        for (int i = 0; i < lines.Count; i++)
        {
            string l = lines[i];
            // The first line, and any line starting with TOTAL: or SALDO: in any letter case, is
            // drawn in the bold title font.
            rows.Add((l, i == 0 || l.StartsWith("TOTAL:", StringComparison.OrdinalIgnoreCase) || l.StartsWith("SALDO:", StringComparison.OrdinalIgnoreCase)));
        }
        // Mono does not implement CreateMeasurementGraphics; a 100-dpi bitmap measures in the same
        // hundredths of an inch.
        using var probe = new Bitmap(1, 1);
        probe.SetResolution(100, 100);
        // Falls back to the 100-dpi bitmap only when the printer settings throw
        // NotImplementedException.
        Graphics Measurement() { try { return document.PrinterSettings.CreateMeasurementGraphics(); } catch (NotImplementedException) { return Graphics.FromImage(probe); } }
        using (var g = Measurement())
        {
            float total(Graphics graphics)
            {
                float y = inset + (logo == null ? 0 : logoHeight + logoReserve);
                using var format = new StringFormat(StringFormat.GenericTypographic)
                {
                    Trimming = StringTrimming.None
                };
                foreach (var row in rows)
                {
                    string l = row.Text;
                    bool bold = row.Title;
                    if (string.IsNullOrEmpty(l))
                    {
                        // Blank lines add a fixed 9 instead of a measured height, and the drawing
                        // pass does the same so the page length matches what is drawn.
                        y += 9f;
                        continue;
                    }
                    var font = bold ? title : normal;
                    var measured = graphics.MeasureString(l, font, new SizeF(available, 10000f), format);
                    // Each row advances by the larger of one font line and its wrapped height
                    // within the available width, plus 3 of spacing.
                    y += Math.Max(font.GetHeight(graphics), measured.Height) + 3f;
                }
                return y + footer + inset;
            }
            float requested = total(g);
            // The measured height gets 12% plus 12 of slack and is clamped to 100–30000, so a
            // measured 500 becomes ceil(560 + 12) = 572.
            document.DefaultPageSettings.PaperSize = new PaperSize($"Ticket {rollMm} mm", pageWidth, Math.Clamp((int)Math.Ceiling(requested * 1.12f + 12), 100, 30000));
        }
        document.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            using var format = new StringFormat(StringFormat.GenericTypographic)
            {
                Trimming = StringTrimming.None
            };
            float x = Math.Max(inset, e.PageSettings.HardMarginX + 2f);
            float y = Math.Max(inset, e.PageSettings.HardMarginY + 2f);
            // The right margin mirrors the left one, and the text width never drops below 80.
            float width = Math.Max(80f, e.PageBounds.Width - x - Math.Max(inset, e.PageSettings.HardMarginX + 2f));
            if (logo != null)
            {
                // Centres the logo in the text width, or keeps it at the left edge when it is
                // wider than that width.
                float left = x + Math.Max(0, (width - logoWidth) / 2f);
                g.DrawImage(logo, new RectangleF(left, y, logoWidth, logoHeight));
                y += logoHeight + logoReserve;
            }
            // Mono draws a printer's text in points (1/72 inch) while shapes, images and measures
            // stay in hundredths of an inch, as on Windows: the text is scaled back to hundredths.
            // Its preview draws text in hundredths already.
            if (Type.GetType("Mono.Runtime") != null && !document.PrintController.IsPreview)
                g.ScaleTransform(.72f, .72f);
            foreach (var row in rows)
            {
                string l = row.Text;
                bool isTitle = row.Title;
                if (string.IsNullOrEmpty(l))
                {
                    y += 9f;
                    continue;
                }
                var font = isTitle ? title : normal;
                var measured = g.MeasureString(l, font, new SizeF(width, 10000f), format);
                float rowH = Math.Max(font.GetHeight(g), measured.Height) + 3f;
                g.DrawString(l, font, Brushes.Black, new RectangleF(x, y, width, rowH + 2f), format);
                y += rowH;
            }
            // The paper was sized to the content, so the receipt does not continue onto a second
            // page.
            e.HasMorePages = false;
        };
        // StandardPrintController prints from the preview without showing the progress dialog.
        document.PrintController = new StandardPrintController();
        using var preview = new PrintPreviewDialog { Document = document, Text = document.DocumentName, Width = 520, Height = 760 };
        preview.ShowDialog(owner);
    }
}
