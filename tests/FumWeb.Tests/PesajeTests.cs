/*
 * Drives the /api/pesaje endpoints end to end through the shared App's HTTP client and checks the
 * effects by querying the database with app.Valor. All test classes share one app and one
 * database, so each test uses its own lot numbers and, where it lists, looks for its row with
 * Contains. A write that matches no row comes back as 500 Internal Server Error. The tests use
 * this to show that normal closes work once while admin closes can be repeated.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace FumWeb.Tests;

[Collection("App")]
public class PesajeTests(App app)
{
    const string B = "/api/pesaje";
    readonly HttpClient http = app.CreateClient();

    async Task<HttpStatusCode> Post(string ruta, object body) => (await http.PostAsJsonAsync(B + ruta, body)).StatusCode;
    /// <summary>
    /// Reads PESO by lot alone, so it relies on each test's lot holding a single weighing. The
    /// float return matches literals such as 1234.5f.
    /// </summary>
    float Peso(int lote) => app.Valor<float>($"select PESO from Pesajes where LOTE = {lote}");

    [Fact]
    public async Task Pesaje_OSM_se_inicia_finaliza_una_vez_y_administracion_lo_corrige()
    {
        Assert.Equal(HttpStatusCode.OK, await Post("/iniciarPesaje", new { cod_cliente = -1, cod_osm = 501, lote = 10, nom_osm = "OSM 501", cod_pesaje = 1, FECHA_DESPACHO = "2026-12-20" }));
        Assert.Equal(HttpStatusCode.OK, await Post("/finalizarPesaje", new { cod_osm = 501, lote = 10, cod_pesaje = 1, peso = 1234.5 }));
        Assert.Equal(1234.5f, Peso(10));
        // PESO_FG is 1 after the first close, so this normal close matches no row and the endpoint
        // answers 500.
        Assert.Equal(HttpStatusCode.InternalServerError, await Post("/finalizarPesaje", new { cod_osm = 501, lote = 10, cod_pesaje = 1, peso = 1 }));
        // The admin close ignores PESO_FG and overwrites 1234.5 with 1300. The next call, with OSM
        // 502, matches nothing and gets 500.
        Assert.Equal(HttpStatusCode.OK, await Post("/finalizarAdmPesaje", new { cod_osm = 501, lote = 10, cod_pesaje = 1, peso = 1300 }));
        Assert.Equal(1300f, Peso(10));
        Assert.Equal(HttpStatusCode.InternalServerError, await Post("/finalizarAdmPesaje", new { cod_osm = 502, lote = 10, cod_pesaje = 1, peso = 1 }));
    }

    [Fact]
    public async Task Pesajes_por_OSM_traen_cliente_y_los_OSM_su_nombre()
    {
        // The client row is inserted directly so the left join has a NOMBRE to return.
        app.Sql("insert into Clientes (CLIENTECODIGO, NOMBRE, PRODUCTO) values (21, 'Frutera Sur', 'Uva')");
        await Post("/iniciarPesaje", new { cod_cliente = 21, cod_osm = 601, lote = 11, nom_osm = "OSM 601", cod_pesaje = 2 });
        // The path segments are OSM 601 and one day. The weighing was started moments ago, so it
        // falls inside that window.
        var p = Assert.Single((await http.GetFromJsonAsync<JsonElement[]>(B + "/traerPesajesPorOSM/601/1"))!);
        Assert.Equal("Frutera Sur", p.GetProperty("NOMBRE").GetString());
        Assert.Equal(11, p.GetProperty("LOTE").GetInt32());
        // An OSM without weighings gives an empty array, not an error.
        Assert.Empty((await http.GetFromJsonAsync<JsonElement[]>(B + "/traerPesajesPorOSM/602/1"))!);
        var osms = await http.GetFromJsonAsync<JsonElement[]>(B + "/traerTodosLosOSM");
        Assert.Contains(osms!, o => o.GetProperty("OSM").GetInt32() == 601 && o.GetProperty("NOM_OSM").GetString() == "OSM 601");
    }

    [Fact]
    public async Task Mover_pesaje_OSM_de_balanza_y_dejarlo_en_Tbal()
    {
        // A minimal start, without client or date, is enough to give MoverBalanza a row to match.
        await Post("/iniciarPesaje", new { cod_osm = 701, lote = 12, cod_pesaje = 3 });
        Assert.Equal(HttpStatusCode.OK, await Post("/MoverBalanza", new { Osm = 701, lote = 12, Codnpesaje = 3, Balanza = 4, PID = 9, Marca = 2.5 }));
        Assert.Equal(4, app.Valor<int>("select BALANZA from Pesajes where LOTE = 12"));
        // Osm 702 differs from the row's 701, so nothing is updated and the endpoint answers 500.
        Assert.Equal(HttpStatusCode.InternalServerError, await Post("/MoverBalanza", new { Osm = 702, lote = 12, Codnpesaje = 3, Balanza = 5 }));
        Assert.Equal(HttpStatusCode.OK, await Post("/dejarpesaje", new { BALANZA = 4, LOTE = 12, CODIGO_PESAJE = 3, OSM = 701, PESO = 980.5 }));
        Assert.Equal(980.5f, app.Valor<float>("select PESO from Tbal where LOTE = 12 and BALANZA = 4"));
    }

    [Fact]
    public async Task Pesaje_de_cliente_se_inicia_finaliza_corrige_y_elimina()
    {
        // The same object is used to start and for both normal closes. cod_cliente goes as the
        // string "31" here and as the number 31 in the deletes, and the endpoints accept both
        // forms.
        var p = new { cod_cliente = "31", lote = 20, cod_pesaje = 5, peso = 800.25, nom_osm = "", observaciones = "" };
        Assert.Equal(HttpStatusCode.OK, await Post("/iniciarPesaje_Clientes", p));
        Assert.Equal(HttpStatusCode.OK, await Post("/finalizarPesaje_Clientes", p));
        Assert.Equal(800.25f, Peso(20));
        // The second normal close finds PESO_FG at 1 and fails. The admin close below still
        // rewrites the weight to 810.
        Assert.Equal(HttpStatusCode.InternalServerError, await Post("/finalizarPesaje_Clientes", p));
        Assert.Equal(HttpStatusCode.OK, await Post("/finalizarAdmPesaje_Clientes", new { cod_cliente = "31", lote = 20, cod_pesaje = 5, peso = 810 }));
        Assert.Equal(810f, Peso(20));
        Assert.Equal(HttpStatusCode.OK, await Post("/EliminarPesaje_Clientes", new { cod_cliente = 31, lote = 20, cod_pesaje = 5 }));
        Assert.Equal(0, app.Valor<int>("select count(*) from Pesajes where LOTE = 20"));
        // The row is already gone, so the repeated delete matches nothing and returns 500.
        Assert.Equal(HttpStatusCode.InternalServerError, await Post("/EliminarPesaje_Clientes", new { cod_cliente = 31, lote = 20, cod_pesaje = 5 }));
    }

    [Fact]
    public async Task Pesajes_de_cliente_listados_y_clientes()
    {
        app.Sql("insert into Clientes (CLIENTECODIGO, NOMBRE, PRODUCTO) values (41, 'Agricola Norte', 'Kiwi')");
        await Post("/iniciarPesaje_Clientes", new { cod_cliente = "41", lote = 30, cod_pesaje = 6, observaciones = "cámara 2" });
        var p = Assert.Single((await http.GetFromJsonAsync<JsonElement[]>(B + "/traerPesajesX_Cliente/41/1"))!);
        Assert.Equal("Kiwi", p.GetProperty("PRODUCTO").GetString());
        // The accented observation checks that non-ASCII text survives the insert and the list
        // query.
        Assert.Equal("cámara 2", p.GetProperty("OBSERVACIONES").GetString());
        Assert.Empty((await http.GetFromJsonAsync<JsonElement[]>(B + "/traerPesajesX_Cliente/42/1"))!);
        var clientes = await http.GetFromJsonAsync<JsonElement[]>(B + "/traerCodigosPesajeXCliente");
        Assert.Contains(clientes!, c => c.GetProperty("CLIENTECODIGO").GetInt32() == 41 && c.GetProperty("NOMBRE").GetString() == "Agricola Norte");
    }

    [Fact]
    public async Task Mover_pesaje_de_cliente_de_balanza()
    {
        await Post("/iniciarPesaje_Clientes", new { cod_cliente = "51", lote = 40, cod_pesaje = 7 });
        // The weighing was started without an OSM. This move sets OSM 801 along with BALANZA and
        // PID, and the query below filters on all three to confirm each was written.
        Assert.Equal(HttpStatusCode.OK, await Post("/MoverBalanza_Cliente", new { Clientecodigo = 51, lote = 40, Codnpesaje = 7, Balanza = 2, PID = 3, Marca = 1.5, Osm = 801 }));
        Assert.Equal(801, app.Valor<int>("select OSM from Pesajes where LOTE = 40 and BALANZA = 2 and PID = 3"));
        // Clientecodigo 52 does not match the row's 51, so the move fails with 500.
        Assert.Equal(HttpStatusCode.InternalServerError, await Post("/MoverBalanza_Cliente", new { Clientecodigo = 52, lote = 40, Codnpesaje = 7, Balanza = 2 }));
    }
}
