/*
 * Tests of the product's package endpoints: listing the fixed download sources with the size and
 * date each HEAD answer gives, importing an uploaded package and checking what is in it, and
 * staging a package, uploaded or served, through the deploy event stream. Staging unpacks into
 * DeployTarget plus ".new" and writes the version into DeployTarget plus ".new.ready". Stage and
 * Upload are the shared helpers, and Stage is used by the setup tests as well.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Bootstrapper.Models;
using static Bootstrapper.Tests.InstallerHost;

namespace Bootstrapper.Tests;

public partial class InstallerTests
{
    [Fact]
    public async Task ListsTheDownloadableVersions()
    {
        // Two fixed sources, which FakeServer answers with bodies of 10 and 20 bytes.
        host.Use(product => product with
        {
            DownloadConfig = new DownloadConfig("fixed", FixedSources: [new("Estable", "http://localhost:8080/a.zip"), new("Pruebas", "http://localhost:8080/b.zip")]),
        });
        host.DownloadServer.Files["http://localhost:8080/a.zip"] = new byte[10];
        host.DownloadServer.Files["http://localhost:8080/b.zip"] = new byte[20];

        var versions = (await client.GetFromJsonAsync<JsonElement>("/api/versions")).EnumerateArray().ToList();

        Assert.Equal(["Estable", "Pruebas"], versions.Select(version => version.GetProperty("sourceLabel").GetString()));
        // Size comes from each HEAD answer's Content-Length and the date from FakeServer's fixed
        // Last-Modified header; the URLs carry no version, and the test expects "latest" for both.
        Assert.Equal([10, 20], versions.Select(version => version.GetProperty("size").GetInt64()));
        Assert.All(versions, version => Assert.Equal(FakeServer.LastModified, version.GetProperty("lastModified").GetDateTimeOffset()));
        Assert.All(versions, version => Assert.Equal("latest", version.GetProperty("version").GetString()));

        host.DownloadServer.Files.Clear();
        // With no files the HEAD requests get 404, FreshDownloadService throws, and the listing
        // answers 502.
        Assert.Equal(HttpStatusCode.BadGateway, (await client.GetAsync("/api/versions")).StatusCode);
    }

    [Fact]
    public async Task ImportsAnUploadedPackage()
    {
        host.Use();

        // PackageFolder writes RalbeFen.dll with file version 2.1.0, and that is the version the
        // import reports.
        var result = await Upload("/api/versions/import", Form("file", "RalbeFen.zip", Zip(PackageFolder("2.1.0"))));

        Assert.True(result.GetProperty("isValid").GetBoolean());
        Assert.Equal("2.1.0", result.GetProperty("version").GetString());
    }

    [Fact]
    public async Task RefusesAnUploadThatIsNotAPackageOfTheProduct()
    {
        host.Use();
        // A .rar name is refused outright with 400, before any result with errors is built.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/versions/import", Form("file", "RalbeFen.rar", [1]))).StatusCode);

        var withoutExecutable = PackageFolder("2.1.0");
        File.Delete(Path.Combine(withoutExecutable, "RalbeFen.exe"));
        // A zip that lacks the executable still answers 200, with isValid false and the first
        // error naming RalbeFen.exe.
        var missing = await Upload("/api/versions/import", Form("file", "RalbeFen.zip", Zip(withoutExecutable)));
        Assert.False(missing.GetProperty("isValid").GetBoolean());
        Assert.Contains("RalbeFen.exe", missing.GetProperty("errors")[0].GetString());

        // A zip built by hand with a single entry whose name climbs two folders above the package.
        var escaping = new MemoryStream();
        using (var archive = new ZipArchive(escaping, ZipArchiveMode.Create, leaveOpen: true))
            archive.CreateEntry("RalbeFen/../../fuera.txt");
        var escaped = await Upload("/api/versions/import", Form("file", "RalbeFen.zip", escaping.ToArray()));
        Assert.Contains("Ruta no permitida", escaped.GetProperty("errors")[0].GetString());
    }

    [Fact]
    public async Task StagesAnUploadedPackage()
    {
        var product = host.Use();
        var package = PackageFolder("2.1.0");
        Write(Path.Combine(package, "Configuración.xml"), "<a/>");
        var upload = await Upload("/api/versions/import", Form("file", "RalbeFen.zip", Zip(package)));

        // The upload's token, prefixed with "local:", takes the place of a download URL in the
        // stream's url parameter.
        var events = await ReadEvents(client, "/api/deploy/stream?url=local:" + upload.GetProperty("token").GetString());

        Assert.Equal("complete", events[^1].GetProperty("type").GetString());
        Assert.True(File.Exists(Path.Combine(product.DeployTarget + ".new", "RalbeFen.exe")));
        // A file name with an accented letter survives the zip and the staging.
        Assert.True(File.Exists(Path.Combine(product.DeployTarget + ".new", "Configuración.xml")));
        Assert.Equal("2.1.0", File.ReadAllText(product.DeployTarget + ".new.ready"));
    }

    [Fact]
    public async Task DownloadsAndStagesAServedPackage()
    {
        var product = host.Use();

        await Stage(product, "2.1.0");

        // The package's root folder is unpacked straight into DeployTarget.new: just these three
        // files, with no RalbeFen subfolder.
        Assert.Equal(["RalbeFen.db", "RalbeFen.dll", "RalbeFen.exe"], Directory.GetFiles(product.DeployTarget + ".new").Select(Path.GetFileName).Order());
        Assert.Equal("2.1.0", File.ReadAllText(product.DeployTarget + ".new.ready"));
        // FreshDownloadService marks every request no-cache, and the first request recorded proves
        // it.
        Assert.True(host.DownloadServer.Requests[0].Headers.CacheControl!.NoCache);

        // otro.zip is not served and answers 404, so the stream ends with an error and the .new
        // folder left by the earlier staging is gone too.
        var events = await ReadEvents(client, "/api/deploy/stream?url=http://localhost:8080/otro.zip");
        Assert.Equal("error", events[^1].GetProperty("type").GetString());
        Assert.False(Directory.Exists(product.DeployTarget + ".new"));
    }

    /// <summary>Serves a package of that version at the product's URL and stages it through the deploy stream.</summary>
    private async Task Stage(ProductConfig product, string version)
    {
        // FakeServer looks up the full URI string, so the package is keyed by FixedUrl exactly as
        // the installer will request it.
        host.DownloadServer.Files[product.DownloadConfig!.FixedUrl!] = Zip(PackageFolder(version));
        // The URL goes into a query string, so it is escaped.
        var events = await ReadEvents(client, "/api/deploy/stream?url=" + Uri.EscapeDataString(product.DownloadConfig.FixedUrl!));
        Assert.Equal("complete", events[^1].GetProperty("type").GetString());
    }

    /// <summary>
    /// Requiring 200 means a refused package has to come back as JSON with isValid false.
    /// </summary>
    private async Task<JsonElement> Upload(string url, MultipartFormDataContent form)
    {
        var response = await client.PostAsync(url, form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
