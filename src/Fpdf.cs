/*
 * Lays out text cells on Letter-size PDF pages with PdfSharp, tracking a cursor in millimetres and
 * converting to points only when drawing. AddPage must run before any Cell, because it creates the
 * graphics that Cell draws on and resets the cursor to the margins. Cell moves right by each
 * width, and Ln returns to the left margin and moves down. Nothing breaks pages automatically, so
 * callers check Y themselves. Save releases the page graphics and returns the document as bytes.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;

/// <summary>Reimplementación del subconjunto de FPDF que usa el informe.</summary>
internal sealed class Fpdf : IDisposable
{
    private readonly PdfDocument doc = new();
    private XGraphics g = null!;
    private double x, y, lasth;
    private bool bold, underline;
    private double size = 10;
    /// <summary>
    /// Points per millimetre: multiplying by it turns a millimetre position into points, and
    /// dividing turns points back into millimetres.
    /// </summary>
    private const double K = 72.0 / 25.4;
    private const double LMargin = 20, TMargin = 10;

    /// <summary>
    /// Runs once before any font is built, so "Times New Roman" can be resolved from the installed
    /// Windows fonts, and off Windows from Liberation Serif.
    /// </summary>
    static Fpdf()
    {
        PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        if (!OperatingSystem.IsWindows()) PdfSharp.Fonts.GlobalFontSettings.FontResolver = new LiberationSerif();
    }

    /// <summary>Liberation Serif (fonts-liberation) tiene las métricas de Times New Roman.</summary>
    private sealed class LiberationSerif : PdfSharp.Fonts.IFontResolver
    {
        /// <summary>
        /// Resolves any family name to Liberation Serif, choosing the bold or regular face from the
        /// bold flag alone and ignoring italic; GetFont then reads that face from the fixed
        /// Liberation directory.
        /// </summary>
        public PdfSharp.Fonts.FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
            new(bold ? "LiberationSerif-Bold" : "LiberationSerif-Regular");
        public byte[] GetFont(string faceName) => File.ReadAllBytes($"/usr/share/fonts/truetype/liberation/{faceName}.ttf");
    }

    public int PageNo => doc.PageCount;

    public void AddPage()
    {
        g?.Dispose();
        var page = doc.AddPage();
        page.Width = XUnit.FromMillimeter(215.9);
        page.Height = XUnit.FromMillimeter(279.4);
        g = XGraphics.FromPdfPage(page);
        x = LMargin;
        y = TMargin;
    }

    public double Y => y;

    public void SetFont(string style, double sz)
    {
        bold = style.Contains('B', StringComparison.OrdinalIgnoreCase);
        underline = style.Contains('U', StringComparison.OrdinalIgnoreCase);
        size = sz;
    }

    private XFont Font => new("Times New Roman", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);

    public void Cell(double w, double h, string txt, string align = "L")
    {
        txt ??= "";
        var f = Font;
        double tw = txt.Length == 0 ? 0 : g.MeasureString(txt, f, XStringFormats.Default).Width / K;
        // Left and right alignment keep a 1 mm inset from the cell edge; centred text splits the
        // spare width evenly.
        double dx = align switch
        {
            "R" => w - 1 - tw,
            "C" => (w - tw) / 2,
            _ => 1
        };
        double fsPt = size / K;
        // The baseline sits mid-cell plus 0.3 of the font size in millimetres: size 10 gives 10/K
        // ≈ 3.53 mm, so with h = 5 the baseline is y + 2.5 + 1.06 ≈ y + 3.56 mm.
        double baseline = y + 0.5 * h + 0.3 * fsPt;
        if (txt.Length > 0)
        {
            g.DrawString(txt, f, XBrushes.Black, new XPoint((x + dx) * K, baseline * K), XStringFormats.BaseLineLeft);
            // The underline is a filled bar 0.1·size points below the baseline, 0.05·size points
            // thick and as wide as the measured text; for size 10 it is 1 pt below and 0.5 pt
            // thick.
            if (underline)
                g.DrawRectangle(XBrushes.Black, (x + dx) * K, baseline * K + 0.1 * size, tw * K, 0.05 * size);
        }
        // The cursor moves right by w even for empty text, so blank cells still take up their
        // column.
        lasth = h;
        x += w;
    }

    public void Ln(double? h = null)
    {
        x = LMargin;
        y += h ?? lasth;
    }

    public byte[] Save()
    {
        g?.Dispose();
        g = null!;
        using var ms = new MemoryStream();
        // Passing false keeps the memory stream open so its bytes can be read afterwards.
        doc.Save(ms, false);
        return ms.ToArray();
    }

    public void Dispose()
    {
        g?.Dispose();
        doc.Dispose();
    }
}
