using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Bootstrapper.Infrastructure;
using Bootstrapper.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bootstrapper.Tests;

/// <summary>The installer as Program starts it, its HTTP answered by DownloadServer: one host shared by the tests that need it.</summary>
public class InstallerHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// AppContext.BaseDirectory is
    /// tests/&lt;project&gt;/bin/&lt;configuration&gt;/&lt;framework&gt;/, five levels below the
    /// repository.
    /// </summary>
    public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    public readonly FakeServer DownloadServer = new();

    // Kestrel, as the installer runs: it gives the request body size limit that the uploads set
    public InstallerHost()
    {
        // A host from an earlier test class may still hold the mutex, and a new installer would
        // then be refused as a second instance.
        WaitForNoInstance();
        UseKestrel();
    }

    /// <summary>Waits until no installer of this process holds the single-instance mutex: a stopped one lets go of it
    /// as its Program ends, a refused one when the finalizer closes its handle.</summary>
    public static void WaitForNoInstance() =>
        Assert.True(SpinWait.SpinUntil(() =>
        {
            // Running finalizers closes the handle of a refused instance that never disposed it.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (!Mutex.TryOpenExisting(@"Global\RalbeFen", out var mutex)) return true;
            // This wait's own handle must be closed, or the mutex would stay open.
            mutex.Dispose();
            return false;
        }, TimeSpan.FromSeconds(10)));

    public ActiveProductHolder Holder => Services.GetRequiredService<ActiveProductHolder>();

    /// <summary>
    /// Runs before any test code, so the first host already sees these variables.
    /// </summary>
    [ModuleInitializer]
    internal static void UseThisRunsOwnFolders()
    {
        // The installer's temp files go to this run's own folder; stubs/ stands in for Windows' programs
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateTempSubdirectory("installer-tests").FullName);
        // stubs/ goes ahead of the existing PATH, so its programs win over any others with the
        // same name.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// The installer's default-named HttpClient sends everything to FakeServer instead of the
    /// network.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureTestServices(services => services.AddHttpClient(Options.DefaultName).ConfigurePrimaryHttpMessageHandler(() => DownloadServer));

    /// <summary>Makes the shipped product active with a new DeployTarget, over a new registry and task folder and an empty server.</summary>
    public ProductConfig Use(Func<ProductConfig, ProductConfig>? change = null)
    {
        // Fresh registry and task folders, so nothing an earlier test wrote shows through.
        UseNewRegistry();
        DownloadServer.Files.Clear();
        DownloadServer.Requests.Clear();
        // The catalog entry is left untouched; only this copy gets a new DeployTarget, ending in
        // RalbeFen.
        var product = Services.GetRequiredService<ProductCatalog>().GetAll()[0] with { DeployTarget = Path.Combine(NewFolder(), "RalbeFen") };
        // change receives the copy with the new DeployTarget; a null result falls back to that
        // copy.
        return Holder.Current = change?.Invoke(product) ?? product;
    }

    public static void UseNewRegistry()
    {
        // These variables are read on every access, so setting them here moves every later read
        // and write.
        Environment.SetEnvironmentVariable("REGISTRY_ROOT", NewFolder());
        Environment.SetEnvironmentVariable("SCHTASKS_ROOT", NewFolder());
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// A value that was never written, or was deleted, reads as null.
    /// </summary>
    public static string? ReadRegistry(string valuePath) =>
        File.Exists(RegistryFile(valuePath)) ? File.ReadAllText(RegistryFile(valuePath)) : null;

    public static void WriteRegistry(string valuePath, string data) => Write(RegistryFile(valuePath), data);

    public static string TaskState(string taskName) =>
        File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("SCHTASKS_ROOT")!, taskName));

    /// <summary>
    /// Each value is a file: HKCU\SOFTWARE\RalbeFen\Server becomes
    /// REGISTRY_ROOT/HKCU/SOFTWARE/RalbeFen/Server.
    /// </summary>
    public static string RegistryFile(string valuePath) =>
        Path.Combine(Environment.GetEnvironmentVariable("REGISTRY_ROOT")!, valuePath.Replace('\\', '/'));

    public static string Write(string path, string text, bool executable = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // Shell scripts that stand in for .exe files must be executable to run.
        if (executable) File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>A managed DLL with a file version and one type, as FileVersionInfo and the import read them.</summary>
    public static void WriteDll(string path, string version, string typeName = "RalbeFen.Pagos.PagosModule")
    {
        // typeof(object).Assembly is the core library that the saved file references.
        var assembly = new PersistedAssemblyBuilder(new AssemblyName(Path.GetFileNameWithoutExtension(path)), typeof(object).Assembly);
        // AssemblyFileVersion is what FileVersionInfo reports as the file version.
        assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor([typeof(string)])!, [version]));
        assembly.DefineDynamicModule("Main").DefineType(typeName, TypeAttributes.Public).CreateType();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        assembly.Save(path);
    }

    /// <summary>The product's package: RalbeFen.dll of that version, RalbeFen.exe (a script that leaves a mark) and a database.</summary>
    public static string PackageFolder(string version)
    {
        var folder = Path.Combine(NewFolder(), "RalbeFen");
        WriteDll(Path.Combine(folder, "RalbeFen.dll"), version);
        // When run, the script creates RalbeFen.exe.ran beside itself.
        Write(Path.Combine(folder, "RalbeFen.exe"), "#!/bin/sh\ntouch \"$0.ran\"\n", executable: true);
        Write(Path.Combine(folder, "RalbeFen.db"), "new");
        return folder;
    }

    /// <summary>The Pagos module: Pagos.dll of that version, its settings, and its dataphone's DLL and configuration.</summary>
    public static string ModuleFolder(string version)
    {
        var folder = Path.Combine(NewFolder(), "Pagos");
        WriteDll(Path.Combine(folder, "Pagos.dll"), version);
        WriteDll(Path.Combine(folder, "PinPad", "PinPad.dll"), version, "PinPad.Terminal");
        Write(Path.Combine(folder, "Pagos.config"), "new");
        Write(Path.Combine(folder, "PinPad", "config", "pinpad.properties"), "port = COM1");
        return folder;
    }

    /// <summary>A .zip of the folder, the folder itself as its root.</summary>
    public static byte[] Zip(string folder)
    {
        // The zip is written beside the folder, not inside it. Every entry is under the folder's
        // name, for example RalbeFen/RalbeFen.dll.
        ZipFile.CreateFromDirectory(folder, folder + ".zip", CompressionLevel.Fastest, includeBaseDirectory: true);
        return File.ReadAllBytes(folder + ".zip");
    }

    public static MultipartFormDataContent Form(string field, string fileName, byte[] data) =>
        new() { { new ByteArrayContent(data), field, fileName } };

    /// <summary>The messages of a server-sent event stream.</summary>
    public static async Task<List<JsonElement>> ReadEvents(HttpClient client, string url) =>
        (await client.GetStringAsync(url)).Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(message => JsonDocument.Parse(message["data: ".Length..]).RootElement).ToList();
}

/// <summary>The download server as the installer's HTTP client sees it: each URL in Files answers with its bytes, the rest 404.</summary>
public class FakeServer : HttpMessageHandler
{
    /// <summary>
    /// Fixed, so tests can compare it exactly with what the installer reports.
    /// </summary>
    public static readonly DateTimeOffset LastModified = new(2026, 3, 4, 5, 6, 7, TimeSpan.Zero);

    public readonly Dictionary<string, byte[]> Files = [];
    public readonly List<HttpRequestMessage> Requests = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Locked because the installer may send requests from several threads. The kept messages
        // let tests read their headers afterwards.
        lock (Requests) Requests.Add(request);
        // Keys must equal the whole absolute URI, query included, as Uri.ToString gives it.
        var found = Files.TryGetValue(request.RequestUri!.ToString(), out var body);
        // A 404 also carries an empty body and the Last-Modified header.
        var response = new HttpResponseMessage(found ? HttpStatusCode.OK : HttpStatusCode.NotFound)
        {
            RequestMessage = request,
            Content = new ByteArrayContent(body ?? []),
        };
        response.Content.Headers.LastModified = LastModified;
        return Task.FromResult(response);
    }
}
