/*
 * Tests the fumigation process endpoints, the history endpoints and the root page against data
 * each test seeds with Proceso(n). Proceso inserts a chamber, a fumigation type, the process, its
 * data row and a fixed series of history events. Ids come from n (chamber and type n, process
 * 2600000000 + n), so tests sharing the one database do not collide. Event times are offsets in
 * seconds from T0. Results are checked through the JSON report, the PDF text extracted with
 * pdftotext, direct queries via app.Valor, and the audit log via app.Auditoria.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace FumWeb.Tests;

[Collection("App")]
public class ProcesosTests(App app)
{
    /// <summary>
    /// T0 is in Unix seconds. Every history fecha is T0 plus an offset, and the listing test
    /// converts it back to local time for comparison.
    /// </summary>
    const long T0 = 1765000000;
    readonly HttpClient http = app.CreateClient();

    /// <summary>
    /// The order of these columns must match the values Fila writes: id, time, event, 17
    /// temperatures (pulpa1 to pulpa15, ambiente1, ambiente2), three fixed values, three
    /// concentrations, rangodosis, pesoinyeccion and equipo.
    /// </summary>
    static string Cols = "id_fumigacion, fecha, eventid, " + string.Join(", ", Enumerable.Range(1, 15).Select(i => $"pulpa{i}"))
        + ", ambiente1, ambiente2, dumper, ventilador, valvula, concentracion1, concentracion2, concentracion3, rangodosis, pesoinyeccion, equipo";

    /// <summary>
    /// One temp fills all 17 temperature columns. peso is written with the invariant culture, so
    /// -2.5m enters the SQL as -2.5 and not with a decimal comma.
    /// </summary>
    static string Fila(long id, long dt, int ev, int temp = 150, decimal peso = 0, string conc = "-555, -555, -555", string equipo = "") =>
        $"({id}, {T0 + dt}, {ev}, {string.Join(", ", Enumerable.Repeat(temp, 17))}, 768, 256, 768, {conc}, 1, {peso.ToString(CultureInfo.InvariantCulture)}, '{equipo}')";

    /// <summary>Proceso n (cámara y tipo n) con lecturas, inyección, reinyección, concentraciones y alarmas.</summary>
    long Proceso(int n)
    {
        long id = 2600000000 + n;
        // The seeded cylinder weights are 50 and 30 on the two 102 events and 40 and 25.5 on the
        // two 103 events. The expected totals follow from them: 50 - 40 = 10 injected, 30 - 25.5 =
        // 4.5 reinjected, 14.5 consumed. Event 120 adds -2.5. The lowest temperature seeded is
        // 125, on event 104 at T0 + 600.
        app.Sql($@"insert into fum_camara (id, nombre, metroscuadrados, mediciones_concentraciones) values ({n}, 'Camara {n}', 150, 3);
            insert into fum_tipofumigacion (id, nombreoficial, tipodosis, duracion) values ({n}, 'T101-{n}', 0, 120);
            insert into fum_fumigacion (id, derivada_de, camara, tipofumigacion, estadofumigacion, tipodosis) values ({id}, null, {n}, {n}, 2, 0);
            insert into fum_fumigaciondatos (fumigacion, producto1, pallets1, cajas1, procedencia1, origen1, destino1, certificado1_ini, certificado1_fin,
                operador, inspector, tamb, tppa1, tppa2, tppa3, tppa4, tppa5)
            values ({id}, 'UVA RED GLOBE', 20, 1000, 'Chile', 'Copiapo', 'USA', 'C-100', 'C-120', 'Juan Perez', 'Pedro Soto', 180, 170, 555, 0, 175, 172);
            insert into fum_historial ({Cols}) values {string.Join(",\n", new[] {
                Fila(id, 0, 101), Fila(id, 60, 102, peso: 50), Fila(id, 120, 3003, 140), Fila(id, 600, 104, 125), Fila(id, 900, 3006),
                Fila(id, 960, 103, peso: 40), Fila(id, 1200, 120, peso: -2.5m), Fila(id, 1260, 102, peso: 30), Fila(id, 1320, 3003, 145),
                Fila(id, 1500, 3006), Fila(id, 1560, 103, peso: 25.5m), Fila(id, 1800, 106, conc: "40, 42, 41", equipo: "Fumiscopio|2"),
                Fila(id, 2000, 1007), Fila(id, 9000, 122) })}");
        return id;
    }

    /// <summary>
    /// Returns the first row of an event by id. Event 102 appears twice, and the edit test expects
    /// this to be the 50 kg row.
    /// </summary>
    long Evento(long id, int ev) => app.Valor<long>($"select min(id) from fum_historial where id_fumigacion = {id} and eventid = {ev}");

    [Fact]
    public async Task Listado_une_camara_tipo_datos_y_fechas_del_historial()
    {
        var id = Proceso(1);
        // The test picks its own process with Single by id because other tests add processes to
        // the same listing.
        var p = (await http.GetFromJsonAsync<JsonElement[]>("/api/procesos"))!.Single(p => p.GetProperty("id").GetInt64() == id);
        Assert.Equal("Camara 1", p.GetProperty("camaraNombre").GetString());
        Assert.Equal("T101-1", p.GetProperty("tipoNombre").GetString());
        Assert.Equal("UVA RED GLOBE", p.GetProperty("producto").GetString());
        // inicio and fin match the first and last history times, T0 and T0 + 9000, in local time
        // without an offset.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(T0).LocalDateTime.ToString("yyyy-MM-ddTHH:mm:ss"), p.GetProperty("inicio").GetString());
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(T0 + 9000).LocalDateTime.ToString("yyyy-MM-ddTHH:mm:ss"), p.GetProperty("fin").GetString());
    }

    [Fact]
    public async Task Catalogos_traen_camaras_tipos_y_eventos()
    {
        Proceso(2);
        var c = await http.GetFromJsonAsync<JsonElement>("/api/catalogos");
        Assert.Contains(c.GetProperty("camaras").EnumerateArray(), x => x.GetProperty("nombre").GetString() == "Camara 2");
        Assert.Contains(c.GetProperty("tipos").EnumerateArray(), x => x.GetProperty("nombre").GetString() == "T101-2" && x.GetProperty("duracion").GetInt32() == 120);
        // Catalog events use the short keys c (code) and t (text).
        Assert.Contains(c.GetProperty("eventos").EnumerateArray(), x => x.GetProperty("c").GetInt32() == 101 && x.GetProperty("t").GetString() == "Inicio proceso");
    }

    [Fact]
    public async Task Informe_calcula_dosis_pesos_temperatura_minima_y_mensajes()
    {
        var id = Proceso(3);
        var m = await http.GetFromJsonAsync<JsonElement>($"/api/procesos/{id}");
        var ini = m.GetProperty("inicial");
        Assert.Equal(64, ini.GetProperty("dosis").GetInt32());
        Assert.Equal(9.6m, ini.GetProperty("masa").GetDecimal());
        Assert.Equal(14m, ini.GetProperty("temperatura").GetDecimal());
        var iny = m.GetProperty("inyeccion");
        Assert.Equal(10m, iny.GetProperty("totalPesoInyeccion").GetDecimal());
        Assert.Equal(4.5m, iny.GetProperty("totalPesoReinyeccion").GetDecimal());
        Assert.Equal(14.5m, iny.GetProperty("totalPesoConsumido").GetDecimal());
        Assert.Equal(30m, iny.GetProperty("pesoInyeccion")[2].GetProperty("peso").GetDecimal());
        Assert.StartsWith("12.5 (°C) el :", m.GetProperty("tempMinTexto").GetString());
        Assert.Equal("Operador", m.GetProperty("mediciones")[0].GetProperty("genero").GetString());
        var textos = m.GetProperty("mensajes").EnumerateArray().Select(x => x.GetProperty("texto").GetString()).ToList();
        // The reinjection message quotes the second 102 row's 30 kg.
        Assert.Contains("Re-inyeccion Peso inicial cilindro 2 : 30 Kg.", textos);
        Assert.Contains("Inyectado adicional 2.5 Kg.", textos);
        Assert.Contains("Advertencia :temperatura bajo rango minimo.", textos);
        // con cambio de dosis, la temperatura final es la del registro del cambio, sin la mínima inicial ni la de inspección
        app.Sql($"update fum_historial set rangodosis = 3, {string.Join(", ", Enumerable.Range(1, 15).Select(i => $"pulpa{i} = 190"))}, ambiente1 = 190, ambiente2 = 190 where fecha = {T0 + 1320} and eventid = 3003 and id_fumigacion = {id}");
        // The second 3003 event (T0 + 1320) now has rangodosis 3 and 190 in every temperature
        // column, and the final dose and temperature are expected from that row.
        var fin = (await http.GetFromJsonAsync<JsonElement>($"/api/procesos/{id}")).GetProperty("final");
        Assert.Equal(48, fin.GetProperty("dosis").GetInt32());
        Assert.Equal(19m, fin.GetProperty("temperatura").GetDecimal());
        // An unknown process id gives 404 rather than an empty report.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/procesos/999")).StatusCode);
    }

    [Fact]
    public async Task Pdf_muestra_lo_que_da_el_informe_en_linea_y_como_descarga()
    {
        var id = Proceso(4);
        var enLinea = await http.GetAsync($"/api/procesos/{id}/pdf");
        Assert.Equal("application/pdf", enLinea.Content.Headers.ContentType!.MediaType);
        // Without descargar there is no Content-Disposition, so the PDF shows inline. With
        // descargar=1 it becomes an attachment named after the process id.
        Assert.Null(enLinea.Content.Headers.ContentDisposition);
        var descarga = await http.GetAsync($"/api/procesos/{id}/pdf?descargar=1");
        Assert.Equal("attachment", descarga.Content.Headers.ContentDisposition!.DispositionType);
        Assert.Equal($"informe_fumigacion_{id}.pdf", descarga.Content.Headers.ContentDisposition.FileName);
        var archivo = Path.GetTempFileName();
        File.WriteAllBytes(archivo, await descarga.Content.ReadAsByteArrayAsync());
        // pdftotext must be on PATH. -layout keeps line layout and "-" sends the text to standard
        // output, which is read to the end.
        var p = Process.Start(new ProcessStartInfo("pdftotext", $"-layout {archivo} -") { RedirectStandardOutput = true })!;
        var texto = await p.StandardOutput.ReadToEndAsync();
        // The expected strings mix computed figures with seeded data such as the final certificate
        // C-120, the inspector and the equipment name.
        foreach (var s in new[] { "N°4", "T101-4", "64 (gr/m3)", "9.6(Kg)", "14.0(°C)", "50.0 (Kg)", "25.5 (Kg)", "14.5 (Kg)", "17.0(°C)", "UVA RED GLOBE",
                                  "C-120", "Pedro Soto", "12.5", "Fumiscopio", "Re-inyeccion Peso final cilindro 2 : 25.5 Kg.", "Advertencia :temperatura bajo rango minimo." })
            Assert.Contains(s, texto);
    }

    [Fact]
    public async Task Corregir_datos_audita_y_rechaza_campos_y_procesos_desconocidos()
    {
        var id = Proceso(5);
        // pallets1 arrives as the string "7" and is stored as the integer 7. camara belongs to
        // fum_fumigacion, so one PUT updates both tables.
        Assert.Equal(HttpStatusCode.OK, (await http.PutAsJsonAsync($"/api/procesos/{id}/datos", new { producto1 = "KIWI", pallets1 = "7", camara = 1 })).StatusCode);
        Assert.Equal("KIWI", app.Valor<string>($"select producto1 from fum_fumigaciondatos where fumigacion = {id}"));
        Assert.Equal(7, app.Valor<int>($"select pallets1 from fum_fumigaciondatos where fumigacion = {id}"));
        Assert.Equal(1, app.Valor<int>($"select camara from fum_fumigacion where id = {id}"));
        // Audit lines are tab-separated: table, id, column, old value, "=>", new value. The camara
        // line reads 5 to 1 because Proceso(5) seeded chamber 5.
        Assert.Contains($"fum_fumigaciondatos\t{id}\tproducto1\tUVA RED GLOBE\t=>\tKIWI", app.Auditoria());
        Assert.Contains($"fum_fumigacion\t{id}\tcamara\t5\t=>\t1", app.Auditoria());
        // estado is not an editable field and gives 400; the unknown process 999 gives 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync($"/api/procesos/{id}/datos", new { estado = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.PutAsJsonAsync("/api/procesos/999/datos", new { producto1 = "x" })).StatusCode);
    }

    [Fact]
    public async Task Corregir_evento_del_historial_audita()
    {
        var ev = Evento(Proceso(6), 102);
        // "51,5" uses a decimal comma, yet it is stored and audited as 51.5.
        var r = await http.PutAsJsonAsync($"/api/historial/{ev}", new Dictionary<string, object> { ["pesoinyeccion"] = "51,5", ["pulpa1"] = 123, ["equipo"] = "X|1" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal(51.5m, app.Valor<decimal>($"select pesoinyeccion from fum_historial where id = {ev}"));
        Assert.Equal(123, app.Valor<int>($"select pulpa1 from fum_historial where id = {ev}"));
        Assert.Contains($"fum_historial\t{ev}\tpesoinyeccion\t50\t=>\t51.5", app.Auditoria());
        // id_fumigacion cannot be changed, so the edit is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync($"/api/historial/{ev}", new { id_fumigacion = 1 })).StatusCode);
    }

    [Fact]
    public async Task Agregar_y_eliminar_evento_del_historial_auditan()
    {
        var id = Proceso(7);
        var r = await http.PostAsJsonAsync($"/api/procesos/{id}/historial", new { eventid = 104, fecha = "2025-12-06T07:00:00" });
        var nuevo = (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();
        // The event was added without temperatures, and pulpa1 = 555 confirms the value the
        // endpoint fills in.
        Assert.Equal(id, app.Valor<long>($"select id_fumigacion from fum_historial where id = {nuevo} and eventid = 104 and pulpa1 = 555"));
        // An insert is audited with an empty old value and "proceso id evento code" as the new
        // value.
        Assert.Contains($"fum_historial\t{nuevo}\tINSERT\t\t=>\tproceso {id} evento 104", app.Auditoria());
        Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsJsonAsync("/api/procesos/999/historial", new { eventid = 104 })).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await http.DeleteAsync($"/api/historial/{nuevo}")).StatusCode);
        Assert.Equal(0, app.Valor<int>($"select count(*) from fum_historial where id = {nuevo}"));
        // The delete audit keeps the removed row as JSON, starting with its id.
        Assert.Contains($"fum_historial\t{nuevo}\tDELETE\t{{\"id\":{nuevo},", app.Auditoria());
        // Deleting the same row again finds nothing and returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.DeleteAsync($"/api/historial/{nuevo}")).StatusCode);
    }

    [Fact]
    public async Task Pagina_lista_procesos_con_enlaces_al_informe()
    {
        // The root page fetches the process list in the browser and links each process to its PDF
        // download.
        var html = await http.GetStringAsync("/");
        Assert.Contains("fetch('/api/procesos')", html);
        Assert.Contains("/pdf?descargar=1", html);
    }
}
