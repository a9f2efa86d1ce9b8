using Dapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Stubs.SqlServer;

namespace FumWeb.Tests;

/// <summary>Una sola app para todas las clases: PesajeService guarda la cadena de conexión en un campo estático.</summary>
[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<App>;

/// <summary>La app bajo prueba, con ConnectionStrings:Fum en un stand-in de SQL Server nuevo en un puerto libre.</summary>
public sealed class App : WebApplicationFactory<Program>
{
    public readonly string Cs;

    public App()
    {
        var sql = new Servidor(0, Path.Combine(Path.GetTempPath(), $"fum_{Guid.NewGuid():N}.db"), Path.Combine(AppContext.BaseDirectory, "schema.sql"));
        Cs = $"Server=127.0.0.1,{sql.Puerto};User Id=fum;Password=fum;Encrypt=False";
    }

    protected override void ConfigureWebHost(IWebHostBuilder b) =>
        b.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Fum"] = Cs }));

    public void Sql(string sql) { using var db = new SqlConnection(Cs); db.Execute(sql); }
    public T Valor<T>(string sql) { using var db = new SqlConnection(Cs); return db.ExecuteScalar<T>(sql)!; }
    public string Auditoria() => File.ReadAllText(Path.Combine(Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "App_Data", "auditoria.log"));
}
