/*
 * Runs the installer as a local web app. It takes a machine-wide mutex so only one copy runs,
 * loads product configurations, registers the services as singletons and binds to the first free
 * loopback port from 7744. In production it serves the embedded Angular UI; in development it
 * redirects to a separate dev server. The update guard is restored and imported modules are
 * deleted at startup, on shutdown and on SIGHUP. It then opens a browser and blocks in app.Run
 * until the host stops.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Bootstrapper.Endpoints;
using Bootstrapper.Infrastructure;
using Bootstrapper.Services;
using Microsoft.AspNetCore.Http.Json;
using System.Text;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

// Solo se permite una instancia del instalador por equipo
Mutex? mutex = null;
bool createdNew = false;
try
{
    // Passing true makes this process own the mutex from creation until it is disposed after
    // app.Run. The Global prefix makes the mutex visible across sessions.
    mutex = new Mutex(true, "Global\\RalbeFen", out createdNew);
}
catch (UnauthorizedAccessException)
{
}

// createdNew stays false both when another instance already owns the mutex and when creation threw
// UnauthorizedAccessException, so either case exits with code 1.
if (!createdNew)
{
    Console.Error.WriteLine("El instalador ya está abierto en este equipo. Usa esa ventana o ciérrala antes de abrirlo de nuevo.");
    return 1;
}

var builder = WebApplication.CreateBuilder(args);

// Habilitar encodings adicionales (code pages)
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

// The catalog and the DI container share one ActiveProductHolder instance, so both refer to the
// same current selection.
var activeHolder = new ActiveProductHolder();
var products = ProductConfigLoader.LoadAllProducts(builder.Environment);
var productCatalog = new ProductCatalog(products, activeHolder);

// With exactly one configured product it is selected up front; otherwise Current stays unset here.
if (products.Count == 1)
    activeHolder.Current = products.Values.First();

builder.Services.AddSingleton(activeHolder);
builder.Services.AddSingleton(productCatalog);
builder.Services.AddHttpClient(Options.DefaultName)
    .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler());
builder.Services.AddSingleton<IFreshDownloadService, FreshDownloadService>();
builder.Services.AddSingleton<IPrerequisiteService, PrerequisiteService>();
builder.Services.AddSingleton<IDeployService, DeployService>();
builder.Services.AddSingleton<IConfigureService, ConfigureService>();
builder.Services.AddSingleton<IDiagnosticsService, DiagnosticsService>();
builder.Services.AddSingleton<IVersionService, VersionService>();
builder.Services.AddSingleton<IModulesService, ModulesService>();
builder.Services.AddSingleton<IProcessService, ProcessService>();
builder.Services.AddSingleton<IUpdateGuardService, UpdateGuardService>();
builder.Services.AddSingleton<IModuleImportService, ModuleImportService>();
builder.Services.AddCors(corsOptions =>
{
    // Only the Angular dev server origin gets cross-origin access; in production the UI comes from
    // the same origin.
    corsOptions.AddDefaultPolicy(policy =>
        policy.WithOrigins("http://localhost:4200")
              .AllowAnyHeader()
              .AllowAnyMethod());
});
builder.Services.ConfigureHttpJsonOptions(jsonOptions =>
{
    // Enums are written and read in JSON as their names, not as numbers.
    jsonOptions.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
});
builder.Services.AddRouting();

// El puerto inicial se detecta en tiempo de ejecución; si está ocupado se prueba el siguiente.
int FindAvailablePort(int preferred)
{
    // Probes ten ports, from preferred to preferred+9. For example, with 7744 taken and 7745 free,
    // it returns 7745. If all ten are busy, it still returns preferred.
    for (var port = preferred; port < preferred + 10; port++)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
            // The listener stops at once, so the port is only known to be free at probe time and
            // is not reserved.
            listener.Stop();
            return port;
        }
        catch
        {
            // puerto ocupado, probar el siguiente
        }
    }
    return preferred;
}

var port = FindAvailablePort(7744);

builder.WebHost.UseUrls($"http://localhost:{port}");

var app = builder.Build();

var guardService = app.Services.GetRequiredService<IUpdateGuardService>();
// Restore runs before any request is served, and again on graceful stop and on SIGHUP below.
guardService.Restore();

app.Lifetime.ApplicationStopping.Register(() => guardService.Restore());

var importService = app.Services.GetRequiredService<IModuleImportService>();
importService.DeleteImports();

app.Lifetime.ApplicationStopping.Register(() => importService.DeleteImports());

// using var keeps the signal registration alive until the top-level code ends after app.Run.
using var sigHup = PosixSignalRegistration.Create(PosixSignal.SIGHUP, _ =>
{
    guardService.Restore();
    importService.DeleteImports();
});

app.UseCors();

// In development the root redirects to the Angular dev server and passes the chosen backend port
// in the query string.
if (app.Environment.IsDevelopment())
{
    // En desarrollo el backend solo actúa como API. El frontend Angular
    // corre aparte en el puerto 4200.
    app.MapGet("/", () => Results.Redirect($"http://localhost:4200?port={port}"));
}
else
{
    // En producción el backend sirve el SPA Angular desde los recursos embebidos
    var wwwrootProvider = new ManifestEmbeddedFileProvider(
        typeof(Program).Assembly, "wwwroot");
    // UseDefaultFiles must come before UseStaticFiles so that / is rewritten to index.html before
    // the file lookup.
    app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = wwwrootProvider });
    app.UseStaticFiles(new StaticFileOptions { FileProvider = wwwrootProvider });
    // Unmatched paths fall back to index.html so client-side routes load the SPA; explicitly
    // mapped API routes take precedence.
    app.MapFallbackToFile("index.html", new StaticFileOptions { FileProvider = wwwrootProvider });
}

app.MapProductEndpoints();
app.MapStatusEndpoints();
app.MapPrerequisiteEndpoints();
app.MapVersionsEndpoints();
app.MapDeployEndpoints();
app.MapConfigureEndpoints();
app.MapModulesEndpoints();
app.MapDiagnosticsEndpoints();
app.MapProcessEndpoints();

if (!app.Environment.IsDevelopment())
{
    // This is fire-and-forget. After 500 ms the URL is opened with the shell's default handler,
    // and if that throws, msedge.exe is started with the URL instead.
    _ = Task.Delay(500).ContinueWith(_ =>
    {
        var url = $"http://localhost:{port}";
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch
        {
            // Fallback: abrir con Edge
            System.Diagnostics.Process.Start("msedge.exe", url);
        }
    });
}

app.Run();

// Reached only once app.Run returns at shutdown; this closes the mutex handle.
mutex?.Dispose();
return 0;
