/*
 * Reads and writes weighings in SQL Server through Dapper. Every call builds a fresh SqlConnection
 * from the static Cs, which has to hold the connection string before the first call. Writes go
 * through Ejecutar, which turns Dapper's affected-row count into a bool, and reads go through
 * Traer, which loads the whole result into a list. The SQL is put together from the constants plus
 * WHERE fragments: Cerrar, then a key filter, then Abierto for the non-admin closes. Both start
 * paths share Insertar, which fixes PESO and PESO_FG at 0 and stamps FECHA_INICIO with local now;
 * the list queries later filter on FECHA_INICIO.
 */
using System.Globalization;
using Dapper;
using FumWeb.Pesaje_Clientes;
using Microsoft.Data.SqlClient;

namespace FumWeb;
/// <summary>
/// Pesajes por OSM y por cliente en SQL Server (tablas Pesajes, Clientes y Tbal), con la misma
/// cadena "Fum" que el resto de la app. Cada escritura devuelve false cuando no tocó ninguna fila.
/// </summary>
public static class PesajeService
    {
        /// <summary>Cadena de conexión; la fija Program.cs.</summary>
        public static string Cs = "";
        /// <summary>
        /// Each caller disposes its own connection with using, so no connection is shared between
        /// calls, and Dapper opens and closes it around each command.
        /// </summary>
        static SqlConnection Conn() => new(Cs);

        /// <summary>
        /// PESO and PESO_FG start at 0, so a new weighing is open and a normal close can still
        /// match it.
        /// </summary>
        const string Insertar = @"insert into Pesajes (LOTE, CODIGO_PESAJE, CLIENTECODIGO, OSM, NOM_OSM, FORM_CARGA, OBSERVACIONES,
            FECHA_DESPACHO, USACONFIGCLIENTE, BANDERA_1, PESO, PESO_FG, FECHA_INICIO)
            values (@lote, @cod_pesaje, @cod_cliente, @cod_osm, @nom_osm, @form_carga, @observaciones,
            @FECHA_DESPACHO, @UsaConfigCliente, @BANDERA_1, 0, 0, @inicio)";
        // Cierra el pesaje con su peso; la versión normal solo si sigue abierto (PESO_FG = 0)
        const string Cerrar = "update Pesajes set PESO = @peso, PESO_FG = 1 where LOTE = @lote and CODIGO_PESAJE = @cod_pesaje";
        const string Abierto = " and PESO_FG = 0";
        /// <summary>
        /// The left join keeps weighings whose CLIENTECODIGO has no Clientes row; for those, NOMBRE
        /// and PRODUCTO come back null.
        /// </summary>
        const string Lista = "select p.*, c.NOMBRE, c.PRODUCTO from Pesajes p left join Clientes c on c.CLIENTECODIGO = p.CLIENTECODIGO";
        /// <summary>
        /// Mover has no WHERE of its own, so each caller appends the filter that limits the update
        /// to one weighing.
        /// </summary>
        const string Mover = "update Pesajes set BALANZA = @Balanza, PID = @PID, MARCA = @Marca";

        /// <summary>
        /// Because the using sits inside the async method, the connection is disposed only after
        /// the awaited command finishes. A database error surfaces as an exception from the task,
        /// not as false.
        /// </summary>
        static async Task<bool> Ejecutar(string sql, object p)
        {
            using var db = Conn();
            return await db.ExecuteAsync(sql, p) > 0;
        }

        /// <summary>
        /// ToList buffers every row before the connection is disposed. p stays null for queries
        /// without parameters.
        /// </summary>
        static List<T> Traer<T>(string sql, object? p = null)
        {
            using var db = Conn();
            return db.Query<T>(sql, p).ToList();
        }

        /// <summary>
        /// The dispatch date is parsed with the invariant culture, so "2026-12-20" becomes that
        /// date at midnight. A null or unparsable string stores NULL instead of failing the insert.
        /// BANDERA_1 is forced to 0 here, while the client path takes it from the request.
        /// </summary>
        public static Task<bool> IniciarPesaje(SolicitudPesaje s) => Ejecutar(Insertar, new
        {
            s.lote, s.cod_pesaje, s.cod_cliente, s.cod_osm, s.nom_osm, s.form_carga, s.observaciones,
            FECHA_DESPACHO = DateTime.TryParse(s.FECHA_DESPACHO, CultureInfo.InvariantCulture, out var f) ? f : (DateTime?)null,
            s.UsaConfigCliente, BANDERA_1 = 0, inicio = DateTime.Now
        });

        /// <summary>
        /// Client weighings never record a dispatch date.
        /// </summary>
        public static Task<bool> Iniciar_Pesaje_Clientes(Pesaje_Clientes.Pesaje_Clientes p) => Ejecutar(Insertar, new
        {
            p.lote, p.cod_pesaje, p.cod_cliente, p.cod_osm, p.nom_osm, p.form_carga, p.observaciones,
            FECHA_DESPACHO = (DateTime?)null, p.UsaConfigCliente, p.BANDERA_1, inicio = DateTime.Now
        });

        public static Task<bool> FinalizarPesaje(SolicitudPesaje s) => Ejecutar(Cerrar + " and OSM = @cod_osm" + Abierto, s);
        /// <summary>
        /// The admin variant leaves out Abierto, so it overwrites the weight of an already closed
        /// weighing as long as the lot, code and OSM match.
        /// </summary>
        public static Task<bool> FinalizarAdmPesaje(SolicitudPesaje s) => Ejecutar(Cerrar + " and OSM = @cod_osm", s);
        /// <summary>
        /// The client pair mirrors the OSM pair but matches on CLIENTECODIGO instead of OSM.
        /// </summary>
        public static Task<bool> Finalizar_Pesaje_Clientes(Pesaje_Clientes.Pesaje_Clientes p) => Ejecutar(Cerrar + " and CLIENTECODIGO = @cod_cliente" + Abierto, p);
        public static Task<bool> FinalizarAdm_Pesaje_Clientes(Pesaje_Clientes.Pesaje_Clientes p) => Ejecutar(Cerrar + " and CLIENTECODIGO = @cod_cliente", p);

        /// <summary>
        /// The delete ignores PESO_FG, so closed weighings can be removed too.
        /// </summary>
        public static Task<bool> Eliminar_Pesaje_Cliente(Pesaje_Clientes.Pesaje_Clientes p) =>
            Ejecutar("delete from Pesajes where CLIENTECODIGO = @cod_cliente and LOTE = @lote and CODIGO_PESAJE = @cod_pesaje", p);

        public static Task<bool> MoverBalanza(DatosPesaje_Cliente_Mover s) =>
            Ejecutar(Mover + " where LOTE = @lote and CODIGO_PESAJE = @Codnpesaje and OSM = @Osm", s);
        public static Task<bool> Mover_Balanza_Cliente(DatosPesaje_Cliente_Mover s) =>
            Ejecutar(Mover + ", OSM = @Osm where LOTE = @lote and CODIGO_PESAJE = @Codnpesaje and CLIENTECODIGO = @Clientecodigo", s);

        // Pesajes iniciados en los últimos 'dias' días
        public static List<PesajeXCliente> TraerPesajesPorOSM(int cod_osm, int dias) =>
            Traer<PesajeXCliente>(Lista + " where p.OSM = @cod_osm and p.FECHA_INICIO >= @desde order by p.INDICE", new { cod_osm, desde = DateTime.Now.AddDays(-dias) });
        /// <summary>
        /// desde is local now minus dias; with dias = 1, only weighings started in the last 24
        /// hours are returned, in INDICE order.
        /// </summary>
        public static List<PesajeXCliente> TraerPesajesPorCliente(int cod_cliente, int dias) =>
            Traer<PesajeXCliente>(Lista + " where p.CLIENTECODIGO = @cod_cliente and p.FECHA_INICIO >= @desde order by p.INDICE", new { cod_cliente, desde = DateTime.Now.AddDays(-dias) });

        /// <summary>
        /// Rows with OSM 0 or below are left out. max(NOM_OSM) picks one name per OSM when the rows
        /// disagree.
        /// </summary>
        public static List<CodigoOSM> TraerOSMs() =>
            Traer<CodigoOSM>("select OSM, max(NOM_OSM) as NOM_OSM from Pesajes where OSM > 0 group by OSM order by OSM");
        public static List<CodigoCliente> Traer_Lista_Codigo_Cliente() =>
            Traer<CodigoCliente>("select CLIENTECODIGO, NOMBRE from Clientes order by CLIENTECODIGO");

        /// <summary>
        /// The TBal property names must match the placeholders. The insert is synchronous and
        /// returns true once the row is in.
        /// </summary>
        public static bool DejarPesaje(TBal t)
        {
            using var db = Conn();
            return db.Execute(@"insert into Tbal (BALANZA, PID, LOTE, CODIGO_PESAJE, CLIENTECODIGO, OSM, MARCA, PESO)
                values (@BALANZA, @PID, @LOTE, @CODIGO_PESAJE, @CLIENTECODIGO, @OSM, @MARCA, @PESO)", t) > 0;
        }
    }
