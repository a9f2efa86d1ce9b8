/*
 * Builds the methyl bromide fumigation report as PDF bytes from one JSON object, reading every
 * value through lenient helpers that turn missing or mistyped properties into empty text or zero.
 * Generar writes the sections in order on an Fpdf: page one with doses, injections, inspection
 * temperatures, products and certificates, then temperature readings, concentration measurements
 * and alarms. New pages are started only by Cabecera, which adds a page and repeats the process
 * header. Rows go through Fila, which splits a fixed width by percentages and sets the font for
 * each cell before calling Fpdf.Cell.
 */
using System.Globalization;
using System.Text.Json;

/// <summary>
/// Genera el informe de fumigación con bromuro de metilo como PDF a partir de un JSON.
/// </summary>
internal static class PdfInforme
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const double Ancho = 186;

    /// <summary>
    /// Returns a default element, whose kind is Undefined, when e is not an object or lacks the
    /// property, so lookups can be chained over absent data and the helpers below fall back to
    /// empty text or zero.
    /// </summary>
    private static JsonElement P(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) ? v : default;

    /// <summary>
    /// Strings are returned as they are, numbers as their JSON text, and any other kind, absent
    /// included, as an empty string.
    /// </summary>
    private static string Str(JsonElement e, string n)
    {
        var v = P(e, n);
        return v.ValueKind == JsonValueKind.String ? v.GetString()! :
               v.ValueKind == JsonValueKind.Number ? v.ToString() : "";
    }

    /// <summary>
    /// Only JSON numbers are read; strings, null or absent values give 0, so a quoted number prints
    /// as 0.
    /// </summary>
    private static decimal Num(JsonElement e, string n)
    {
        var v = P(e, n);
        return v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0;
    }

    /// <summary>Peso con un decimal.</summary>
    internal static string PesoTexto(JsonElement arr, int i)
    {
        // An index past the end or a non-array gives a default element, and the text is then "0"
        // rather than "0.0"; an entry {"peso": 12.34} gives "12.3".
        var e = arr.ValueKind == JsonValueKind.Array && i < arr.GetArrayLength() ? arr[i] : default;
        return e.ValueKind == JsonValueKind.Object ? F1(Num(e, "peso")) : "0";
    }

    /// <summary>
    /// Same lookup as PesoTexto, but it returns the decimal itself, 0 when the entry is missing,
    /// for the arithmetic in Inyec.
    /// </summary>
    internal static decimal Peso(JsonElement arr, int i)
    {
        var e = arr.ValueKind == JsonValueKind.Array && i < arr.GetArrayLength() ? arr[i] : default;
        return e.ValueKind == JsonValueKind.Object ? Num(e, "peso") : 0;
    }

    private static string Gr(decimal v) => v.ToString("0.#", Inv); // hasta 1 decimal, sin ceros finales
    /// <summary>
    /// Always one decimal: 12 becomes "12.0", where Gr prints "12".
    /// </summary>
    private static string F1(decimal v) => v.ToString("0.0", Inv);

    // ---------- helpers de dibujo ----------

    private static void Fila(Fpdf p, string[] datos, double[]? anchos, string[]? bold, double h,
        double fs, string[]? aligns = null)
    {
        // Each cell gets its own style; a missing or short bold array leaves the remaining cells
        // plain, and a short aligns array leaves them left-aligned.
        for (int i = 0; i < datos.Length; i++)
        {
            p.SetFont(bold != null && i < bold.Length ? bold[i] : "", fs);
            // Without widths the 186 mm are split evenly, so four cells get 46.5 mm each; with
            // widths each entry is a percentage of 186, so 8 gives 14.88 mm, and cells past the
            // end of the widths get 0 mm.
            double w = anchos == null ? Ancho / datos.Length :
                       i < anchos.Length ? Ancho * anchos[i] / 100 : 0;
            p.Cell(w, h, datos[i], aligns != null && i < aligns.Length ? aligns[i] : "L");
        }
        // Ln without a height advances by the last cell's height, which is h, so the row height
        // decides where the next row starts.
        p.Ln();
    }

    /// <summary>
    /// Tall rows: 5 mm high, 10-point, equal widths, one style for every cell.
    /// </summary>
    private static void FilaAlta(Fpdf p, string[] d, string b) =>
        Fila(p, d, null, Enumerable.Repeat(b, d.Length).ToArray(), 5, 10);

    /// <summary>
    /// Regular rows: 4 mm high, 10-point, with widths and styles given per cell.
    /// </summary>
    private static void FilaNormal(Fpdf p, string[] d, double[] a, string[] b) =>
        Fila(p, d, a, b, 4, 10);

    /// <summary>
    /// Small rows for the dense readings table: 3 mm high, 6-point, one style for every cell.
    /// </summary>
    private static void FilaChica(Fpdf p, string[] d, double[] a, string b) =>
        Fila(p, d, a, Enumerable.Repeat(b, d.Length).ToArray(), 3, 6);

    /// <summary>
    /// Bold underlined text centred on the full width; given only spaces, it draws an underline
    /// with no visible text, which the report uses for blank lines to write on.
    /// </summary>
    private static void TituloCentrado(Fpdf p, string t)
    {
        p.SetFont("BU", 10);
        p.Cell(Ancho, 5, t, "C");
        p.Ln();
    }

    /// <summary>
    /// A 5 mm blank gap, with the cursor back at the left margin.
    /// </summary>
    private static void Linea(Fpdf p) => p.Ln(5);

    /// <summary>
    /// Maps each character to a cell style: b or B gives bold, U gives bold underlined, anything
    /// else plain; B("") yields an empty array, which Fila treats as all plain.
    /// </summary>
    private static string[] B(string pattern) =>
        pattern.Select(c => c switch { 'b' => "B", 'B' => "B", 'U' => "BU", _ => "" }).ToArray();

    /// <summary>
    /// Always adds a new page, so the page number printed is that of the page just added. From the
    /// 10 mm top margin the header takes 60 mm (three 5 mm rows, two 5 mm titles, three 5 mm gaps,
    /// the section title row and three tall rows), leaving the cursor at 70 mm.
    /// </summary>
    private static void Cabecera(Fpdf p, JsonElement m, string titulo)
    {
        p.AddPage();
        p.SetFont("", 10);
        // Six equal columns of 31 mm with only the last right-aligned, so the page number sits at
        // the right edge.
        Fila(p, new[] { "Servicios Demo", "", "", "", "", "  Página N° " + p.PageNo },
            null, null, 5, 10, new[] { "L", "L", "L", "L", "L", "R" });
        Fila(p, new[] { "Id Proceso :N°" + Str(m, "idReal"), "", "", Str(m, "titulo").Trim() },
            null, null, 5, 10, new[] { "L", "L", "L", "R" });
        Fila(p, new[] { "", "", "", Str(m, "subtitulo").Trim() },
            null, null, 5, 10, new[] { "L", "L", "L", "R" });
        TituloCentrado(p, "INFORME DE FUMIGACIÓN CON BROMURO DE METILO");
        TituloCentrado(p, Str(m, "tipoFumigacionOficial"));
        Linea(p);
        Fila(p, new[] { titulo }, null, new[] { "B" }, 5, 10);
        Linea(p);
        FilaAlta(p, new[] { "Proceso:", "Sector:", "F/H Inicio", "F/H Informe" }, "B");
        FilaAlta(p, new[] { Str(m, "tipoFumigacionOficial"), Str(m, "camara"), Str(m, "inicio"), Str(m, "informe") }, "");
        FilaAlta(p, new[] { "Solicitud:" }, "B");
        Linea(p);
    }

    public static byte[] Generar(JsonElement m)
    {
        // Disposal at the end of the method releases the document after Save has produced the
        // bytes.
        using var pdf = new Fpdf();
        Cabecera(pdf, m, "1.- RECORD DE FRUTAS POR PALLET");

        // Con.ini / Con.fin
        foreach (var (etiqueta, clave) in new[] { ("Con.ini:", "inicial"), ("Con.fin:", "final") })
        {
            // A missing or non-object entry prints a placeholder row instead of the dose details.
            var c = P(m, clave);
            if (c.ValueKind != JsonValueKind.Object)
            {
                FilaNormal(pdf, new[] { etiqueta, "--" }, new double[] { 8, 15 }, B(""));
            }
            else
            {
                FilaNormal(pdf, new[] { etiqueta, Gr(Num(c, "dosis")) + "  (gr/m3)",
                    "T.Min:", F1(Num(c, "temperatura")) + "(°C)", "F/H:", Str(c, "fecha"),
                    "Cant inyec:", Gr(Num(c, "masa")) + "(Kg)" },
                    new double[] { 8, 15, 7, 15, 6, 21, 13, 15 },
                    new[] { "", "", "", "", "", "", "B", "" });
            }
        }
        Linea(pdf);

        JsonElement iny = P(m, "inyeccion");
        var w2 = new double[] { 18, 15, 17, 15, 12, 21 };
        // Each tuple names which entries of the weight arrays belong to the two cylinders: the
        // first injection uses indexes 0 and 1, the re-injection 2 and 3, with start weights from
        // pesoInyeccion and end weights from pesoReinyeccion.
        foreach (var (titulo, bal1, bal2, inicio, fin, total) in new[] {
            ("INYECCIÓN",   0, 1, FechaONula(iny, "tiempoInyeccionInicial"), FechaONula(iny, "tiempoInyeccionFinal"),      Gr(Num(iny, "totalPesoInyeccion"))),
            ("Re-INYECCIÓN",2, 3, FechaONula(iny, "tiempoReinyeccionInicial"),  FechaONula(iny, "tiempoReinyeccionFinal"),       Gr(Num(iny, "totalPesoReinyeccion"))) })
        {
            FilaAlta(pdf, new[] { titulo }, "BU");
            // Missing or non-string start and end times print as "--".
            FilaNormal(pdf, new[] { "Peso Ini Bal. 1", PesoTexto(P(iny, "pesoInyeccion"), bal1) + " (Kg)",
                "Peso ini Bal.2", PesoTexto(P(iny, "pesoInyeccion"), bal2) + " (Kg)", "Inicio Iny.", inicio ?? "--" }, w2, B(""));
            FilaNormal(pdf, new[] { "Peso Fin Bal. 1", PesoTexto(P(iny, "pesoReinyeccion"), bal1) + " (Kg)",
                "Peso Fin Bal.2", PesoTexto(P(iny, "pesoReinyeccion"), bal2) + " (Kg)", "Fin Iny.", fin ?? "--" }, w2, B(""));
            // The amount per cylinder is the start weight minus the end weight at the same index,
            // computed by Inyec.
            FilaNormal(pdf, new[] { "Inyec Bal. 1", Inyec(iny, bal1) + " (Kg)", "Inyec bal.2",
                Inyec(iny, bal2) + " (Kg)", "Total Iny:", total + " (Kg)" }, w2, new[] { "", "", "", "", "B", "" });
            Linea(pdf);
        }

        FilaAlta(pdf, new[] { "TOTAL INYECTADO" }, "BU");
        FilaNormal(pdf, new[] { "Inyeccion:", Gr(Num(iny, "totalPesoInyeccion")) + " (kg)",
            "Reinyección:", Gr(Num(iny, "totalPesoReinyeccion")) + " (Kg)",
            "Total:", Gr(Num(iny, "totalPesoConsumido")) + " (Kg)" },
            new double[] { 15, 10, 15, 10, 15, 10 }, new[] { "B", "", "B", "", "B", "" });
        Linea(pdf);

        FilaAlta(pdf, new[] { "TEMPERATURAS INICIALES" }, "BU");
        {
            var insp = new List<string> { "Ingresadas por insp:" };
            string[] etiquetas = { "Amb:", "Ppa 1:", "Ppa 2:", "Ppa 3:", "Ppa 4:", "Ppa 5:" };
            int ii = 0;
            // etiquetas holds only six labels, so a seventh reading would throw IndexOutOfRange.
            // If "inspeccion" is not an array, EnumerateArray throws.
            foreach (var t in P(m, "inspeccion").EnumerateArray())
            {
                insp.Add(etiquetas[ii++]);
                var v = P(t, "t");
                // Inspection temperatures are in tenths of a degree: 215 prints "21.5(°C)", and a
                // non-numeric value prints "NR".
                insp.Add(v.ValueKind == JsonValueKind.Number ? F1(v.GetDecimal() / 10m) + "(°C)" : "NR");
            }
            // Thirteen widths cover the label plus six label/value pairs; with fewer readings the
            // extra widths go unused.
            FilaNormal(pdf, insp.ToArray(),
                new double[] { 18, 6, 7, 6, 7, 6, 7, 6, 7, 6, 7, 6, 7 },
                new[] { "B", "B", "", "B", "", "B", "", "B", "", "B", "", "B", "" });
        }
        Linea(pdf);

        JsonElement datos = P(m, "productos");
        FilaAlta(pdf, new[] { "DETALLE DE PRODUCTOS" }, "BU");
        var w3 = new double[] { 14, 10, 10, 24, 21, 21 };
        FilaNormal(pdf, new[] { "Producto", "#Pallets", "#Cajas", "Procedencia", "Origen", "Destino" }, w3, B(""));
        Linea(pdf);
        decimal tp = 0, tc = 0;
        // Only the first product slot is printed, and only when its name is not blank; the totals
        // row then repeats its pallet and box counts, or shows 0 when no product is printed.
        if (Str(datos, "producto1").Trim() != "")
        {
            tp = Num(datos, "pallets1"); tc = Num(datos, "cajas1");
            FilaNormal(pdf, new[] { Str(datos, "producto1"), Gr(tp), Gr(tc), Str(datos, "procedencia1"),
                Str(datos, "origen1"), Str(datos, "destino1") }, w3, B(""));
        }
        FilaNormal(pdf, new[] { "TOTALES:", Gr(tp), Gr(tc), "", "", "" }, w3, new[] { "B", "", "", "", "", "" });
        Linea(pdf);

        FilaAlta(pdf, new[] { "CERTIFICADOS" }, "BU");
        var w4 = new double[] { 25, 15, 5, 15 };
        FilaNormal(pdf, new[] { "Cert. correlativo #:", Str(datos, "certificado1Ini"), "al", Str(datos, "certificado1Fin") }, w4, B(""));
        // A second certificate range is added only when its start is not blank.
        if (Str(datos, "certificado2Ini").Trim() != "")
            FilaNormal(pdf, new[] { "Cert. correlativo #:", Str(datos, "certificado2Ini").Trim(), "al", Str(datos, "certificado2Fin").Trim() }, w4, B(""));
        Linea(pdf);
        FilaNormal(pdf, new[] { "INSPECTOR:", Str(datos, "inspector"), "OPERADOR :", Str(datos, "operador") },
            new double[] { 15, 25, 15, 25 }, new[] { "B", "", "B", "" });
        Linea(pdf);
        FilaAlta(pdf, new[] { "OBSERVACIONES" }, "BU");
        // Two underlined 91-space lines leave room for handwritten observations.
        TituloCentrado(pdf, new string(' ', 91));
        TituloCentrado(pdf, new string(' ', 91));

        // Página 2: TEMPERATURAS Y EVENTOS
        {
            var w5 = new double[] { 8, 8, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 3, 3, 3 };
            var cab = new[] { "Fecha", "Hora", "P1", "P2", "P3", "P4", "P5", "P6", "P7", "P8", "P9", "P10", "P11", "P12", "P13", "P14", "P15", "A1", "A2", "Iny.", "Vent.", "Dum." };
            // Unit row: blank for date and time, degrees for the 17 temperature columns, blank for
            // the three event columns.
            var unds = new[] { "", "" }.Concat(Enumerable.Repeat("(°C)", 17)).Concat(new[] { "", "", "" }).ToArray();
            // Starting the counter above 35 forces a header on the first reading; after that each
            // page holds 36 readings, since the 37th pushes the counter to 36. With no readings no
            // page is added, and the lines after the loop continue on the current page.
            int filas = 300;
            foreach (var l in P(m, "lecturas").EnumerateArray())
            {
                if (++filas > 35)
                {
                    Cabecera(pdf, m, "2.- TEMPERATURAS Y EVENTOS");
                    Linea(pdf);
                    FilaChica(pdf, cab, w5, "B");
                    FilaChica(pdf, unds, w5, "");
                    filas = 0;
                }
                var linea = new List<string> { Str(l, "fechaIso"), Str(l, "hora") };
                foreach (var t in P(l, "temperaturas").EnumerateArray())
                {
                    // Readings are integer tenths of a degree: -12 prints "-1.2", 555 prints "---"
                    // and -555 prints "NC"; GetInt32 throws on a non-integer value.
                    int v = t.GetInt32();
                    linea.Add(v == 555 ? "---" : v == -555 ? "NC" : F1(v / 10m));
                }
                linea.Add(Str(l, "valvula"));
                linea.Add(Str(l, "ventilador"));
                linea.Add(Str(l, "dumper"));
                FilaChica(pdf, linea.ToArray(), w5, "");
            }
            Linea(pdf);
            FilaNormal(pdf, new[] { "Temperatura mínima del Proceso :", Str(m, "tempMinTexto") }, new double[] { 40, 60 }, new[] { "B", "" });
            Linea(pdf);
        }

        // Página 3: REGISTRO DE CONCENTRACIONES
        {
            // The count of concentration names chooses the column layout: 3, 4, or anything else,
            // which gets the 6-point layout. This throws if "nombresConcentracion" is not an array.
            int cc = P(m, "nombresConcentracion").GetArrayLength();
            // No Cabecera call here, so this section continues on the current page until the
            // cursor passes 255 mm.
            FilaAlta(pdf, new[] { "3.- REGISTRO DE CONCENTRACIONES" }, "B");
            Linea(pdf);
            string[] cab; double[] w6;
            switch (cc)
            {
                case 3: cab = new[] { "Fecha", "Hora", "Pta.", "Med.", "Fdo.", "Reg.", "Equ." };
                        w6 = new[] { 15.0, 15, 14, 14, 14, 14, 14 }; break;
                case 4: cab = new[] { "Fecha", "Hora", "Pta.", "Med.", "Fdo.", "Int.Pta.", "Reg.", "Equ." };
                        w6 = new[] { 15.0, 15, 11, 11, 11, 11, 11, 11 }; break;
                default: cab = new[] { "Fecha", "Hora", "Pta.", "Med.", "Fdo.", "Int.Pta.", "Int.Fdo.", "Extra", "Reg.", "Equ." };
                        w6 = new[] { 10.0, 9, 9, 9, 9, 9, 9, 9, 10, 10 }; break;
            }
            FilaNormal(pdf, cab, w6, Enumerable.Repeat("B", cab.Length).ToArray());
            // Four of the header columns are date, time, gender and type, so the rest are value
            // columns: 3, 4 or 6 of them.
            int ccr = cab.Length - 4;
            foreach (var l in P(m, "mediciones").EnumerateArray())
            {
                // The 255 mm check runs before each row and leaves room at the bottom of the 279.4
                // mm page; a continuation page repeats the header and the column titles.
                if (pdf.Y > 255.0)
                {
                    Cabecera(pdf, m, "3.- REGISTRO DE CONCENTRACIONES (cont.)");
                    Linea(pdf);
                    FilaNormal(pdf, cab, w6, Enumerable.Repeat("B", cab.Length).ToArray());
                }
                var linea = new List<string> { Str(l, "fechaIso"), Str(l, "hora") };
                var valores = P(l, "valores").EnumerateArray().Select(v => v.GetInt32()).ToList();
                for (int c = 0; c < ccr; c++)
                    linea.Add(c < valores.Count ? (valores[c] == -555 ? "---" : valores[c].ToString(Inv)) : "");
                linea.Add(Str(l, "genero"));
                linea.Add(Str(l, "tipo"));
                FilaNormal(pdf, linea.ToArray(), w6, B(""));
            }
            Linea(pdf);
            Linea(pdf);
            Linea(pdf);
            TituloCentrado(pdf, new string(' ', 76));
            TituloCentrado(pdf, "FIRMA SUPERVISOR");
        }

        // Página 4: ALARMAS
        {
            var w7 = new double[] { 15, 15, 70 };
            // Same 36-rows-per-page counter as the readings table; with no messages, the signature
            // block lands on the current page.
            int filas = 300;
            foreach (var l in P(m, "mensajes").EnumerateArray())
            {
                if (++filas > 35)
                {
                    Cabecera(pdf, m, "4.- ALARMAS EMITIDAS DURANTE EL PROCESO");
                    Linea(pdf);
                    FilaNormal(pdf, new[] { "Fecha", "Hora", "Mensaje" }, w7, B("BBB"));
                    filas = 0;
                }
                FilaNormal(pdf, new[] { Str(l, "fecha"), Str(l, "hora"), Str(l, "texto") }, w7, B(""));
            }
            Linea(pdf);
            Linea(pdf);
            Linea(pdf);
            Linea(pdf);
            TituloCentrado(pdf, new string(' ', 69));
            TituloCentrado(pdf, "FIRMA INSPECTOR");
            // Underlined blank stretches in the first and third cells form two signature lines,
            // which the next row labels.
            FilaAlta(pdf, new[] { new string(' ', 69), "", new string(' ', 69) }, "U");
            FilaAlta(pdf, new[] { "         TIMBRE VALIDACION                           ", "", "       FIRMA Y TIMBRE SUPERVISOR                          " }, "");
        }
        return pdf.Save();
    }

    /// <summary>
    /// Non-string times give null, which callers print as "--".
    /// </summary>
    private static string? FechaONula(JsonElement iny, string n)
    {
        var v = P(iny, n);
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>
    /// Start minus end weight, rounded to one decimal with the default to-even rule: 50 - 42.35 =
    /// 7.65 rounds to 7.6 and prints "7.6".
    /// </summary>
    private static string Inyec(JsonElement iny, int idx) =>
        Gr(Math.Round(Peso(P(iny, "pesoInyeccion"), idx) - Peso(P(iny, "pesoReinyeccion"), idx), 1));
}
