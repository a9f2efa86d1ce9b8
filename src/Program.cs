/*
 * Runs a local web app that serves static files and exposes JSON endpoints over SQL Server for
 * fumigation processes, their history events and catalogs, plus the weighing routes under
 * /api/pesaje. Each handler opens its own connection through Conn() and disposes it at the end of
 * the request. The edit endpoints first check that the record exists and that every field name is
 * on a whitelist, then for each field read the old value, update it and pass both values to Audit.
 * Dates are stored as unix seconds: EpochAIso turns them into ISO text for clients and IsoAEpoch
 * turns client text back into seconds. Audit appends one tab-separated line per change to a flat
 * file, under a lock shared by all requests.
 */
using System.Text.Json;
using Dapper;
using FumWeb;
using FumWeb.Pesaje_Clientes;
using Microsoft.Data.SqlClient;

// Web local de fumigaciones: procesos + historial en SQL Server, con auditoría de cambios.
var builder = WebApplication.CreateBuilder(args);
// nombres JSON tal como están escritos (PesajeXCliente: NOMBRE, PRODUCTO…)
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
string cs = app.Configuration.GetConnectionString("Fum")!;
// The log lives under the content root, and CreateDirectory makes sure App_Data exists before the
// first append; it does nothing if the folder is already there.
string auditPath = Path.Combine(app.Environment.ContentRootPath, "App_Data", "auditoria.log");
Directory.CreateDirectory(Path.GetDirectoryName(auditPath)!);
// Requests run concurrently, so this single lock keeps their log lines from interleaving.
var auditLock = new object();
// UseDefaultFiles must come before UseStaticFiles, so that a request for "/" is rewritten to the
// default page before the static file middleware serves it.
app.UseDefaultFiles();
app.UseStaticFiles();

SqlConnection Conn() => new(cs);
// The same connection string is handed to PesajeService through a static member before its routes
// are mapped.
PesajeService.Cs = cs;
app.MapGroup("/api/pesaje").MapPesajeEndPoints().MapPesajeClientesEndPoints();

// listado resumen
app.MapGet("/api/procesos", async () =>
{
    using var db = Conn();
    // A derived process takes its start and end times from its parent's history through
    // isnull(derivada_de, f.id): process 12 derived from 7 shows the min and max fecha of events
    // whose id_fumigacion is 7.
    var rows = await db.QueryAsync(@"
        select f.id, f.derivada_de, f.camara, c.nombre as camaraNombre, f.tipofumigacion,
               rtrim(t.nombreoficial) as tipoNombre, f.estadofumigacion,
               (select min(fecha) from fum_historial h where h.id_fumigacion = isnull(f.derivada_de, f.id)) as inicio,
               (select max(fecha) from fum_historial h where h.id_fumigacion = isnull(f.derivada_de, f.id)) as fin,
               rtrim(d.producto1) as producto, rtrim(d.inspector) as inspector, rtrim(d.operador) as operador
        from fum_fumigacion f
        left join fum_camara c on c.id = f.camara
        left join fum_tipofumigacion t on t.id = f.tipofumigacion
        left join fum_fumigaciondatos d on d.fumigacion = f.id
        order by f.id desc");
    // Dapper returns dynamic rows, so inicio and fin are cast to long? before conversion; a
    // process with no events gets null dates.
    return rows.Select(r => new
    {
        id = r.id, derivada_de = r.derivada_de, camara = r.camara, camaraNombre = r.camaraNombre,
        tipofumigacion = r.tipofumigacion, tipoNombre = r.tipoNombre,
        estadofumigacion = r.estadofumigacion, inicio = EpochAIso((long?)r.inicio), fin = EpochAIso((long?)r.fin),
        producto = r.producto, inspector = r.inspector, operador = r.operador
    });
});

app.MapGet("/api/catalogos", async () =>
{
    using var db = Conn();
    var camaras = await db.QueryAsync("select id, rtrim(nombre) as nombre from fum_camara order by id");
    var tipos = await db.QueryAsync("select id, rtrim(nombreoficial) as nombre, tipodosis, duracion from fum_tipofumigacion order by nombreoficial, duracion");
    return new { camaras, tipos, eventos = Informe.CatalogoEventos() };
});

// informe completo de un proceso
app.MapGet("/api/procesos/{id:long}", async (long id) =>
{
    using var db = Conn();
    var m = await Informe.Construir(db, id);
    // Informe.Construir returns null for an unknown id, which becomes a 404.
    return m == null ? Results.NotFound() : Results.Json(m);
});

// PDF del informe (mismo JSON que el informe HTML → un solo origen de datos);
//  ?descargar=1 emite attachment y sin él, inline (vista previa)
app.MapGet("/api/procesos/{id:long}/pdf", async (long id, int? descargar) =>
{
    using var db = Conn();
    var m = await Informe.Construir(db, id);
    if (m == null) return Results.NotFound();
    // The report is serialized to a JsonElement so the PDF is built from the same JSON shape the
    // HTML report receives.
    var bytes = PdfInforme.Generar(JsonSerializer.SerializeToElement(m));
    // Only descargar=1 sends a named attachment; a missing value or any other number shows the PDF
    // inline.
    return descargar == 1
        ? Results.File(bytes, "application/pdf", $"informe_fumigacion_{id}.pdf")
        : Results.File(bytes, "application/pdf");
});

// grabar campos de la fumigación (con auditoría)
var camposDatosTxt = new[] { "certificado1_ini","certificado1_fin","certificado2_ini","certificado2_fin","producto1","procedencia1","origen1","destino1","operador","inspector" };
var camposDatosInt = new[] { "pallets1","cajas1","tamb","tppa1","tppa2","tppa3","tppa4","tppa5","duracion" };
app.MapPut("/api/procesos/{id:long}/datos", async (long id, Dictionary<string, JsonElement> body) =>
{
    using var db = Conn();
    var existe = await db.ExecuteScalarAsync<int>("select count(*) from fum_fumigacion where id=@id", new { id });
    if (existe == 0) return Results.NotFound();
    // validar todo el cuerpo antes de grabar, sin cambios a medias ("" o null en un entero graba 0)
    var malo = body.Keys.FirstOrDefault(c => c != "tipofumigacion" && c != "camara" && !camposDatosTxt.Contains(c) && !camposDatosInt.Contains(c));
    if (malo != null) return Results.BadRequest("Campo no permitido: " + malo);
    // An empty string is accepted here and later stored as 0, as is JSON null, whose ToString is
    // empty; 12 passes, while 12.5 or "abc" returns 400 before anything is written.
    var noEntero = body.Keys.FirstOrDefault(c => camposDatosInt.Contains(c) && body[c].ToString() != "" && !int.TryParse(body[c].ToString(), out _));
    if (noEntero != null) return Results.BadRequest("Valor no entero: " + noEntero);
    // asegurar fila de datos
    var n = await db.ExecuteScalarAsync<int>("select count(*) from fum_fumigaciondatos where fumigacion=@id", new { id });
    // A datos row is created with only the fumigacion key, so the per-field updates below have a
    // row to change.
    if (n == 0) await db.ExecuteAsync("insert into fum_fumigaciondatos (fumigacion) values (@id)", new { id });

    foreach (var (campo, val) in body)
    {
        if (campo == "tipofumigacion" || campo == "camara")
        {
            // columnas de fum_fumigacion (audita como fum_fumigacion)
            int nuevo = val.GetInt32();
            var viejo = await db.ExecuteScalarAsync("select " + campo + " from fum_fumigacion where id=@id", new { id });
            await db.ExecuteAsync("update fum_fumigacion set " + campo + "=@v where id=@id", new { v = nuevo, id });
            Audit("fum_fumigacion", id, campo, viejo, nuevo);
            continue;
        }
        object? v;
        // Text fields store null as an empty string; integer fields store any value that does not
        // parse as 0.
        if (camposDatosTxt.Contains(campo)) v = val.ValueKind == JsonValueKind.Null ? "" : val.ToString();
        else if (camposDatosInt.Contains(campo)) v = int.TryParse(val.ToString(), out var i) ? i : 0;
        else return Results.BadRequest("Campo no permitido: " + campo);
        var viejoValor = await db.ExecuteScalarAsync("select " + campo + " from fum_fumigaciondatos where fumigacion=@id", new { id });
        await db.ExecuteAsync("update fum_fumigaciondatos set " + campo + "=@v where fumigacion=@id", new { v, id });
        Audit("fum_fumigaciondatos", id, campo, viejoValor, v);
    }
    return Results.Ok();
});

// editar / añadir / eliminar eventos del historial (con auditoría)
var camposHist = new HashSet<string>(
    Enumerable.Range(1, 15).Select(i => $"pulpa{i}")
        .Concat(new[] { "ambiente1", "ambiente2", "evaporador", "dumper", "ventilador", "valvula",
                        "eventid", "rangodosis" })
        .Concat(Enumerable.Range(1, 6).Select(i => $"concentracion{i}")));

app.MapPut("/api/historial/{id:long}", async (long id, Dictionary<string, JsonElement> body) =>
{
    using var db = Conn();
    // Field names must be fecha, pesoinyeccion, equipo or one of the 29 names in camposHist: 15
    // pulpa, 8 fixed names and 6 concentracion.
    if (await db.ExecuteScalarAsync<int>("select count(*) from fum_historial where id=@id", new { id }) == 0) return Results.NotFound();
    var malo = body.Keys.FirstOrDefault(c => c != "fecha" && c != "pesoinyeccion" && c != "equipo" && !camposHist.Contains(c));
    if (malo != null) return Results.BadRequest("Campo no permitido: " + malo);
    foreach (var (campo, val) in body)
    {
        object? v;
        if (campo == "fecha") v = IsoAEpoch(val.GetString()!);
        else if (campo == "pesoinyeccion") v = decimal.Parse(val.ToString().Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
        else if (campo == "equipo") v = val.ToString();
        else if (camposHist.Contains(campo)) v = val.GetInt32();
        else return Results.BadRequest("Campo no permitido: " + campo);
        var old = await db.ExecuteScalarAsync("select " + campo + " from fum_historial where id=@id", new { id });
        await db.ExecuteAsync("update fum_historial set " + campo + "=@v where id=@id", new { v, id });
        Audit("fum_historial", id, campo, old, v);
    }
    return Results.Ok();
});

app.MapPost("/api/procesos/{id:long}/historial", async (long id, Dictionary<string, JsonElement> body) =>
{
    using var db = Conn();
    // Events belong to the root process: for a derived process the parent's id is used. The query
    // returns null only when no process row exists.
    var derivada = await db.ExecuteScalarAsync<long?>("select isnull(derivada_de,id) from fum_fumigacion where id=@id", new { id });
    if (derivada == null) return Results.NotFound();
    long fecha = body.TryGetValue("fecha", out var f) ? IsoAEpoch(f.GetString()!) : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    // With no fecha in the body the event gets the current UTC time in seconds, and with no
    // eventid it gets 104.
    int eventid = body.TryGetValue("eventid", out var e) ? e.GetInt32() : 104;
    // cols names 18 columns and vals repeats the same literal 18 times, so both counts must change
    // together.
    string cols = string.Join(",", Enumerable.Range(1, 15).Select(i => $"pulpa{i}")) + ",ambiente1,ambiente2,evaporador";
    string vals = string.Join(",", Enumerable.Repeat("555", 18));
    // scope_identity() in the same batch returns the id generated by this insert, which is sent
    // back to the client.
    long nuevoId = await db.ExecuteScalarAsync<long>($@"
        insert into fum_historial (id_fumigacion, fecha, eventid, {cols}, dumper, ventilador, valvula,
            concentracion1, concentracion2, concentracion3, concentracion4, concentracion5, concentracion6, rangodosis, pesoinyeccion, equipo)
        values (@d, @fecha, @eventid, {vals}, 768, 256, 768, -555, -555, -555, -555, -555, -555, 0, 0, '');
        select cast(scope_identity() as bigint)", new { d = derivada, fecha, eventid });
    Audit("fum_historial", nuevoId, "INSERT", null, $"proceso {derivada} evento {eventid}");
    return Results.Ok(new { id = nuevoId });
});

app.MapDelete("/api/historial/{id:long}", async (long id) =>
{
    using var db = Conn();
    // The whole row is read before deleting so that the log keeps a JSON snapshot of it; Dapper's
    // dynamic rows implement IDictionary<string, object>, which allows the cast.
    var antes = await db.QuerySingleOrDefaultAsync("select * from fum_historial where id=@id", new { id });
    if (antes == null) return Results.NotFound();
    await db.ExecuteAsync("delete from fum_historial where id=@id", new { id });
    Audit("fum_historial", id, "DELETE", JsonSerializer.Serialize((IDictionary<string, object>)antes), null);
    return Results.Ok();
});

// helpers de fecha (ISO ↔ unix)
static string? EpochAIso(long? epoch) => epoch == null ? null : Informe.ADate(epoch.Value).ToString("yyyy-MM-ddTHH:mm:ss");
// The parsed time is marked as Local, so the server's time zone decides the seconds stored; the
// result matches the local text EpochAIso produces.
static long IsoAEpoch(string iso) => new DateTimeOffset(DateTime.SpecifyKind(DateTime.Parse(iso, System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Local)).ToUnixTimeSeconds();

// auditoría: toda corrección deja 'cuándo/qué' en un log plano
void Audit(string tabla, long id, string campo, object? antes, object? despues)
{
    // Errors are caught because the database change has already been made; a failed log write only
    // prints to stderr.
    try
    {
        // Each line holds time, table, id, field, old value, => and new value; a null value prints
        // as an empty column.
        lock (auditLock) File.AppendAllText(auditPath,
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{tabla}\t{id}\t{campo}\t{antes}\t=>\t{despues}{Environment.NewLine}");
    }
    catch (Exception ex) { Console.Error.WriteLine("AUDITORIA FALLÓ: " + ex.Message); }
}

app.Run();
