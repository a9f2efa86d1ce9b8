/*
 * Exposes the customer-weighing routes and defines the models they bind and return. Start, finish,
 * administrative finish, move and delete each pass a request model to a PesajeService call and
 * report its boolean result. The delete route builds a Pesaje_Clientes from the nullable
 * DatosPesaje_cliente before calling the service. The GET for a customer's weighings returns 200
 * with an empty list when the service gives null, and 500 with the exception message if the call
 * throws. The other GET returns 404 when its list is null or empty.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FumWeb.Pesaje_Clientes;
/// <summary>
/// Route mappings for customer weighings; every POST answers 200 with success and message, or a 500
/// problem when the service returns false (the delete answers 400 without lote or cod_pesaje).
/// </summary>
public static class PesajeClientes_EndPoints
    {
        public static RouteGroupBuilder MapPesajeClientesEndPoints(this RouteGroupBuilder group)
        {
            // Binds to Pesaje_Clientes, whose int fields have no nullable form, so an omitted
            // number arrives as 0.
            group.MapPost("/iniciarPesaje_Clientes", async Task<IResult> (Pesaje_Clientes solicitud) =>
            {
                // Llama al método gestionado
                bool resultado = await PesajeService.Iniciar_Pesaje_Clientes(solicitud);

                return resultado
                    ? Results.Ok(new { success = true, message = "Pesaje iniciado correctamente" })
                    : Results.Problem("Error al iniciar pesaje",
                                    statusCode: StatusCodes.Status500InternalServerError);
            });

            group.MapPost("/finalizarPesaje_Clientes", async Task<IResult> (Pesaje_Clientes solicitud) =>
            {
            bool resultado = await PesajeService.Finalizar_Pesaje_Clientes(solicitud);
                return resultado
                    ? Results.Ok(new { success = true, message = "Pesaje finalizado correctamente" })
                    : Results.Problem("Error al finalizar pesaje",
                                    statusCode: StatusCodes.Status500InternalServerError);
            });

            group.MapPost("/finalizarAdmPesaje_Clientes", async Task<IResult> (Pesaje_Clientes solicitud) =>
            {
                bool resultado = await PesajeService.FinalizarAdm_Pesaje_Clientes(solicitud);
                return resultado
                    ? Results.Ok(new { success = true, message = "Pesaje finalizado correctamente" })
                    : Results.Problem("Error al finalizar pesaje",
                                    statusCode: StatusCodes.Status500InternalServerError);
            });

            group.MapGet("/traerPesajesX_Cliente/{cod_cliente}/{dias}", async Task<IResult> (int cod_cliente, int dias) =>
            {
                try
                {
                    // Called inside the try block, so an exception the service throws reaches the
                    // catch and becomes a 500.
                    var pesajes = PesajeService.TraerPesajesPorCliente(cod_cliente, dias);
                    // Count() may enumerate the sequence, and a null result logs 0. For example, a
                    // null result for customer 12 prints "Se encontraron 0 pesajes para el cliente
                    // 12".
                    Console.WriteLine($"Se encontraron {pesajes?.Count() ?? 0} pesajes para el cliente {cod_cliente}");
                    // A null result is replaced with an empty sequence, so the client receives 200
                    // with [] rather than 404.
                    return Results.Ok(pesajes ?? Enumerable.Empty<PesajeXCliente>());
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error: {ex.Message}");
                    // The exception text is written to the console and also sent to the client as
                    // the problem detail.
                    return Results.Problem(ex.Message, statusCode: 500);
                }
            });

            group.MapGet("/traerCodigosPesajeXCliente", async Task<IResult> () =>
            {
               List<CodigoCliente> Lista = PesajeService.Traer_Lista_Codigo_Cliente();
                 // Both a null list and an empty list give 404.
                 return Lista == null || !Lista.Any()
                    ? Results.NotFound("No se encontró ningún cliente")
                        : Results.Ok(Lista);

            });

            // The request carries nullable numbers; a missing lote or cod_pesaje is rejected before
            // the casts below.
            group.MapPost("/EliminarPesaje_Clientes", async Task<IResult> (DatosPesaje_cliente solicitud) =>
            {
                if (solicitud.lote == null || solicitud.cod_pesaje == null)
                    return Results.BadRequest("Faltan lote o cod_pesaje");
                // Only the customer, lote and cod_pesaje are copied. The request's peso is not
                // carried over, and cod_osm, form_carga, peso, UsaConfigCliente and BANDERA_1 keep
                // their defaults.
                Pesaje_Clientes temp_pesaje = new Pesaje_Clientes
                {
                    cod_cliente = solicitud.cod_cliente.ToString(),
                    lote = (int)solicitud.lote,
                    cod_pesaje = (int)solicitud.cod_pesaje

                }; // Llama al método gestionado

                bool resultado = await PesajeService.Eliminar_Pesaje_Cliente(temp_pesaje);

                return resultado
                    ? Results.Ok(new { success = true, message = "Pesaje eliminado correctamente" })
                    : Results.Problem("Error al eliminar pesaje",
                                    statusCode: StatusCodes.Status500InternalServerError);
            });
            
            group.MapPost("/MoverBalanza_Cliente", async Task<IResult> (DatosPesaje_Cliente_Mover solicitud) =>
            {
                bool resultado = await PesajeService.Mover_Balanza_Cliente(solicitud);

                return resultado
                    ? Results.Ok(new { success = true, message = "Pesaje movido correctamente" })
                    : Results.Problem("Error al mover pesaje",
                                    statusCode: StatusCodes.Status500InternalServerError);
            });
            return group;
        }
    }

/// <summary>
/// All fields are nullable, so the delete route can detect missing values itself instead of
/// receiving 0.
/// </summary>
public class DatosPesaje_cliente
{
    public int? cod_cliente { get; set; }
    public int? lote { get; set; }
    public int? cod_pesaje { get; set; }
    public float? peso { get; set; }
}

public class DatosPesaje_Cliente_Mover{
    /// <summary>
    /// Non-nullable fields, so any key missing from the JSON binds as 0.
    /// </summary>
    public int Clientecodigo { get; set; }
    public int Codnpesaje { get; set; }
    public int Balanza { get; set; }
    public int lote { get; set; }
    public int PID{get;set;}
    public float Marca { get; set; }

    /// <summary>
    /// Osm is a float here, while OSM is an int in the other models.
    /// </summary>
    public float Osm { get; set; }

    public float Kiwa { get; set; }

}
/// <summary>
/// cod_cliente is a string here, but an int or int? in every other model in this document.
/// </summary>
public class Pesaje_Clientes
{
    /// <summary>
    /// The null! initializer only silences the nullable warning. The property stays null until a
    /// value is set, and the delete route never sets nom_osm or observaciones.
    /// </summary>
    public string cod_cliente { get; set; } = null!;
    public int cod_osm { get; set; } = 0;
    public int lote { get; set; }
    public string nom_osm { get; set; } = null!;
    public int form_carga { get; set; }
    public int cod_pesaje { get; set; }
    public float peso { get; set; }
    public string observaciones { get; set; } = null!;
    public int UsaConfigCliente{get;set;}

    /// <summary>
    /// BANDERA_1 defaults to 0 whenever the request omits it.
    /// </summary>
    public int BANDERA_1 { get; set; } = 0;
}

public class PesajeXCliente
{
    public int Indice { get; set; }
    public int PID { get; set; }
    public int LOTE { get; set; }
    public int CODIGO_PESAJE { get; set; }
    public int CLIENTECODIGO { get; set; }
    /// <summary>
    /// NOMBRE and PRODUCTO are declared non-nullable but have no initializer.
    /// </summary>
    public string NOMBRE { get; set; }// El JSON espera NOMBRE
    public string PRODUCTO { get; set; } // El JSON espera PRODUCTO
    public int BALANZA { get; set; }
    /// <summary>
    /// PESO_FG is an int, while PESO is a float.
    /// </summary>
    public int PESO_FG { get; set; }
    public float PESO { get; set; }
    public int OSM { get; set; }
    public float MARCA { get; set; }
    public string? OBSERVACIONES { get; set; }    
    /// <summary>
    /// A non-nullable DateTime, unlike the optional string FECHA_DESPACHO in SolicitudPesaje.
    /// </summary>
    public DateTime FECHA_DESPACHO{ get; set; }
}

/// <summary>Cliente de la tabla Clientes.</summary>
public class CodigoCliente
{
    /// <summary>
    /// CLIENTECODIGO is always present, while NOMBRE may be null.
    /// </summary>
    public int CLIENTECODIGO { get; set; }
    public string? NOMBRE { get; set; }
}
