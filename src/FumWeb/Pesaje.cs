/*
 * Exposes the weighing routes on a route group and defines the request and response shapes they
 * use. Each POST hands its deserialized body to a PesajeService method and turns the boolean
 * result into either a 200 JSON object carrying success and message, or a 500 problem response.
 * The two GET routes return data from PesajeService directly, with 404 for some empty results.
 * SolicitudPesaje pins its JSON keys with attributes, while TBal and CodigoOSM are bound by their
 * property names.
 */
using System.Text.Json.Serialization;
using FumWeb.Pesaje_Clientes;
namespace FumWeb;
public static class Pesaje_EndPoints
    {
        /// <summary>
        /// Extension method on a RouteGroupBuilder, so every route here is added under the group's
        /// prefix. It returns the same group so calls can be chained.
        /// </summary>
        public static RouteGroupBuilder MapPesajeEndPoints(this RouteGroupBuilder group){

            // Endpoint para iniciar pesaje
            group.MapPost("/iniciarPesaje", async Task<IResult> (SolicitudPesaje solicitud) =>
            {
                // Llama al método gestionado
                bool resultado = await PesajeService.IniciarPesaje(solicitud);

                // A false result is reported as a ProblemDetails 500 rather than a 400, whatever
                // the service's reason for failing.
                return resultado
                    ? Results.Ok(new { success = true, message = "Pesaje iniciado correctamente" })
                    : Results.Problem("Error al iniciar pesaje",
                                    statusCode: StatusCodes.Status500InternalServerError);
            });

            // Endpoint para finalizar pesaje
            group.MapPost("/finalizarPesaje", async Task<IResult> (SolicitudPesaje solicitud) =>
            {
            bool resultado = await PesajeService.FinalizarPesaje(solicitud);
                return resultado
                    ? Results.Ok(new { success = true, message = "Pesaje finalizado correctamente" })
                    : Results.Problem("Error al finalizar pesaje",
                                    statusCode: StatusCodes.Status500InternalServerError);
            });

            // Endpoint para finalizar pesaje administrativamente
            group.MapPost("/finalizarAdmPesaje", async Task<IResult> (SolicitudPesaje solicitud) =>
            {
            bool resultado = await PesajeService.FinalizarAdmPesaje(solicitud);
                // Uses the same messages as /finalizarPesaje, so a client cannot tell from the
                // response which of the two routes answered.
                return resultado
                    ? Results.Ok(new { success = true, message = "Pesaje finalizado correctamente" })
                    : Results.Problem("Error al finalizar pesaje",
                                    statusCode: StatusCodes.Status500InternalServerError);
            });
            
            // Both route segments bind to int, so a non-numeric segment fails binding before the
            // handler runs.
            group.MapGet("/traerPesajesPorOSM/{cod_osm}/{dias}", async Task<IResult> (int cod_osm, int dias) =>
            {
            // Called without await; the lambda contains no await, so it completes synchronously.
            var pesajes = PesajeService.TraerPesajesPorOSM(cod_osm, dias);
                // Only a null result gives 404; an empty collection is still returned as 200.
                return pesajes is null
                    ? Results.NotFound("No se encontraron pesajes para este OSM")
                    : Results.Ok(pesajes);
            });

            group.MapGet("/traerTodosLosOSM", async Task<IResult> () =>
            {
               List<CodigoOSM> ListaOSMs = PesajeService.TraerOSMs();
                 // Unlike the OSM weighings route, both null and an empty list produce 404 here.
                 return ListaOSMs == null || !ListaOSMs.Any()
                    ? Results.NotFound("No se encontró ningún cliente")
                        : Results.Ok(ListaOSMs);

            });

            // Same body type as the customer move, but handled by MoverBalanza.
            group.MapPost("/MoverBalanza", async Task<IResult> (DatosPesaje_Cliente_Mover solicitud) =>
            {
                bool resultado = await PesajeService.MoverBalanza(solicitud);

                return resultado
                    ? Results.Ok(new { success = true, message = "Pesaje movido correctamente" })
                    : Results.Problem("Error al mover pesaje",
                                    statusCode: StatusCodes.Status500InternalServerError);
            });

            group.MapPost("/dejarpesaje", async Task<IResult> (TBal solicitud) =>
            {
                // Synchronous call returning bool directly, unlike the awaited service calls
                // above.
                bool resultado = PesajeService.DejarPesaje(solicitud);

                return resultado
                    ? Results.Ok(new { success = true, message = "Pesaje dejado en Tbal con exito" })
                    : Results.Problem("Error al dejar el pesaje en Tbal",
                                    statusCode: StatusCodes.Status500InternalServerError);
            });

            // Returning the group allows further Map calls to chain on it.
            return group;
        }
    }

// Modelo de datos que recibe el endpoint
public class SolicitudPesaje
    {
        /// <summary>
        /// Every property is nullable, so a key missing from the JSON binds as null instead of 0.
        /// </summary>
        [JsonPropertyName("cod_cliente")]   // puede ser -1
        public int ? cod_cliente { get; set; }
        
        [JsonPropertyName("cod_osm")] 
        public int? cod_osm { get; set; }
        
        [JsonPropertyName("lote")] 
        public int? lote { get; set; }
        
        [JsonPropertyName("nom_osm")] 
        public string? nom_osm { get; set; }
        
        [JsonPropertyName("form_carga")] 
        public int? form_carga { get; set; }
        
        [JsonPropertyName("cod_pesaje")] 
        public int? cod_pesaje { get; set; }
        
        [JsonPropertyName("peso")] 
        public float? peso { get; set; }
        
        [JsonPropertyName("observaciones")]
        public string? observaciones { get; set; }

        // Fecha de despacho opcional que viene del front en formato YYYY-MM-DD (UTC-agnóstico)
        [JsonPropertyName("FECHA_DESPACHO")]
        public string? FECHA_DESPACHO{ get; set; }

        /// <summary>
        /// Being int?, an absent flag (null) stays distinct from an explicit 0.
        /// </summary>
        [JsonPropertyName("UsaConfigCliente")]
        public int? UsaConfigCliente{get;set;}
    }
/// <summary>
/// Positional record, so two instances are equal when both id and peso match.
/// </summary>
internal record Bal(long id, decimal peso);

/// <summary>OSM (orden) con su nombre, tal como aparece en los pesajes.</summary>
public class CodigoOSM
    {
        /// <summary>
        /// OSM is a non-nullable int, while NOM_OSM may be null.
        /// </summary>
        public int OSM { get; set; }
        public string? NOM_OSM { get; set; }
    }

/// <summary>Pesaje que se deja en la tabla Tbal.</summary>
public class TBal
    {
        /// <summary>
        /// Has no JsonPropertyName attributes, so JSON keys are matched against these property
        /// names under the host's serializer settings.
        /// </summary>
        public int BALANZA { get; set; }
        public int PID { get; set; }
        public int LOTE { get; set; }
        public int CODIGO_PESAJE { get; set; }
        public int CLIENTECODIGO { get; set; }
        public int OSM { get; set; }
        /// <summary>
        /// MARCA and PESO are float, while the code fields above are int.
        /// </summary>
        public float MARCA { get; set; }
        public float PESO { get; set; }
    }
