/*
 * Tests of the module endpoints through the shared installer host, each starting from host.Use()
 * so the registry, task folder and download server begin empty. They cover the version list built
 * from the server's directory listing and its fallback to FixedUrl, the dataphone's state and the
 * registry value that points it at a folder, opening that folder with explorer.exe, and importing
 * a module as uploaded files or as a zip. The private helpers at the end build the module folder
 * on disk and the multipart forms that the import endpoint reads.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Bootstrapper.Infrastructure;
using Bootstrapper.Models;
using static Bootstrapper.Tests.InstallerHost;

namespace Bootstrapper.Tests;

public partial class InstallerTests
{
    /// <summary>
    /// The dataphone's BaseFolder value as hive, key and value name; WriteRegistry and ReadRegistry
    /// map it to a file under this run's REGISTRY_ROOT.
    /// </summary>
    private const string DataphoneFolderValue = @"HKLM\SOFTWARE\PinPad\BaseFolder";

    [Fact]
    public async Task ListsEachModulesVersions()
    {
        // Use() leaves the download server with no files, so the only answer is the listing set
        // just below.
        var module = host.Use().Modules![0];
        // The listing imitates IIS, with a size before each link; the test expects only 1.10.0 and
        // 1.2.0 from it, 1.10.0 first, which numeric order gives where a text sort would not; the
        // unversioned Pagos.zip and Pagos.0.9.0.zip are both left out.
        host.DownloadServer.Files[module.VersionsUrl!] = Encoding.UTF8.GetBytes("""
            <pre>10 <A HREF="Pagos.1.2.0.zip">Pagos.1.2.0.zip</A><br>
            20 <A HREF="Pagos.1.10.0.signed.zip">Pagos.1.10.0.signed.zip</A><br>
            30 <A HREF="Pagos.zip">Pagos.zip</A><br>
            40 <A HREF="Pagos.0.9.0.zip">Pagos.0.9.0.zip</A><br></pre>
            """);

        var versions = await ModuleVersions();
        Assert.Equal(["1.10.0", "1.2.0"], versions.Select(version => version.GetProperty("version").GetString()));
        // The download URL is VersionsUrl followed by the link's name, and the size is the number
        // before that link (10 for 1.2.0).
        Assert.Equal(module.VersionsUrl + "Pagos.1.2.0.zip", versions[1].GetProperty("downloadUrl").GetString());
        Assert.Equal(10, versions[1].GetProperty("size").GetInt64());

        // An empty listing, or one that fails: the FixedUrl
        host.DownloadServer.Files[module.VersionsUrl!] = [];
        // An empty body yields one entry whose download URL is the module's FixedUrl.
        Assert.Equal(module.FixedUrl, Assert.Single(await ModuleVersions()).GetProperty("downloadUrl").GetString());
        host.DownloadServer.Files.Clear();
        // Once the files are cleared the listing URL answers 404, and the one remaining entry
        // carries the version "latest".
        Assert.Equal("latest", Assert.Single(await ModuleVersions()).GetProperty("version").GetString());
    }

    [Fact]
    public async Task ShowsTheDataphonesState()
    {
        // The registry is new, so the module is in place but BaseFolder is not yet set.
        var moduleFolder = PlaceModule(host.Use());

        var unset = Assert.Single(await Dataphones());
        // Even with no BaseFolder, moduleConfigFolder already names PinPad/config inside the
        // placed module.
        Assert.Contains("falta BaseFolder", unset.GetProperty("problems")[0].GetString());
        Assert.Equal(Path.Combine(moduleFolder, "PinPad", "config"), unset.GetProperty("moduleConfigFolder").GetString());

        // Pointing BaseFolder at the module's own PinPad folder clears every problem and sets
        // configInsideModule.
        WriteRegistry(DataphoneFolderValue, Path.Combine(moduleFolder, "PinPad"));
        var configured = Assert.Single(await Dataphones());
        Assert.Empty(configured.GetProperty("problems").EnumerateArray());
        Assert.True(configured.GetProperty("configInsideModule").GetBoolean());

        // ModuleFolder writes pinpad.properties, so deleting it makes that the only name in
        // missingConfigFiles.
        File.Delete(Path.Combine(moduleFolder, "PinPad", "config", "pinpad.properties"));
        Assert.Equal("pinpad.properties", Assert.Single((await Dataphones())[0].GetProperty("missingConfigFiles").EnumerateArray()).GetString());
    }

    [Fact]
    public async Task OpensTheDataphonesConfigurationFolder()
    {
        var product = host.Use();
        // Before the module is placed and BaseFolder is set, the open request answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/modules/pagos/dataphone/open", null)).StatusCode);

        var dataphoneFolder = Path.Combine(PlaceModule(product), "PinPad");
        WriteRegistry(DataphoneFolderValue, dataphoneFolder);
        // Here explorer.exe writes down the folder that it is given
        var explorer = Write(Path.Combine(NewFolder(), "explorer.exe"), "#!/bin/sh\nprintf '%s' \"$1\" > \"$0.opened\"\n", executable: true);
        // PATH belongs to the whole process, so it is put back in finally even when the request
        // throws; the explorer.exe script is found first while the request runs.
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(explorer) + Path.PathSeparator + path);
        try
        {
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/modules/pagos/dataphone/open", null)).StatusCode);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // The script runs apart from the request, so the test waits for its mark file and then for
        // its content, because the file can exist before printf has written the path into it.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(explorer + ".opened"), TimeSpan.FromSeconds(10)));
        Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(explorer + ".opened") == Path.Combine(dataphoneFolder, "config"), TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task PointsTheDataphoneAtTheModulesConfiguration()
    {
        var product = host.Use();
        var moduleFolder = PlaceModule(product);
        // With the module's Dataphone removed, use-module-config answers 409.
        host.Holder.Current = product with { Modules = [product.Modules![0] with { Dataphone = null }] };
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync("/api/modules/pagos/dataphone/use-module-config", null)).StatusCode);

        host.Holder.Current = product;
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/modules/pagos/dataphone/use-module-config", null)).StatusCode);
        // Success writes the module's PinPad folder into BaseFolder.
        Assert.Equal(Path.Combine(moduleFolder, "PinPad"), ReadRegistry(DataphoneFolderValue));

        // Configured already: left alone
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync("/api/modules/pagos/dataphone/use-module-config", null)).StatusCode);
    }

    [Fact]
    public async Task ImportsAModuleFromAFolderOrAZip()
    {
        host.Use();
        // ModuleFolder builds Pagos 1.3.0: Pagos.dll, PinPad/PinPad.dll, Pagos.config and
        // pinpad.properties.
        var moduleFolder = ModuleFolder("1.3.0");

        // Every relative path starts with "Pagos/", and the version is read from Pagos.dll's file
        // version.
        var fromFolder = await Upload("/api/modules/pagos/import", FolderForm(moduleFolder, file => "Pagos/" + Path.GetRelativePath(moduleFolder, file)));
        Assert.True(fromFolder.GetProperty("isValid").GetBoolean());
        Assert.Equal("1.3.0", fromFolder.GetProperty("version").GetString());

        // Zip keeps the folder as the archive's root, and this import is still valid yet warns
        // about the "Pagos" subfolder.
        var fromZip = await Upload("/api/modules/pagos/import", ZipForm(moduleFolder));
        Assert.True(fromZip.GetProperty("isValid").GetBoolean());
        Assert.Contains("subcarpeta \"Pagos\"", fromZip.GetProperty("warnings")[0].GetString());
    }

    [Fact]
    public async Task RefusesAModuleThatIsNotTheOneAsked()
    {
        host.Use();
        var moduleFolder = ModuleFolder("1.3.0");
        // A DLL without the expected class and a dataphone DLL that is not there give exactly two
        // errors, in that order.
        WriteDll(Path.Combine(moduleFolder, "Pagos.dll"), "1.3.0", "Otro.Modulo");
        File.Delete(Path.Combine(moduleFolder, "PinPad", "PinPad.dll"));

        var result = await Upload("/api/modules/pagos/import", ZipForm(moduleFolder));
        Assert.False(result.GetProperty("isValid").GetBoolean());
        var errors = result.GetProperty("errors").EnumerateArray().Select(error => error.GetString()).ToList();
        Assert.Contains("no contiene la clase RalbeFen.Pagos.PagosModule", errors[0]);
        Assert.Contains("PinPad/PinPad.dll", errors[1]);

        // Each path climbs out of the module folder; this upload is refused with 400 rather than
        // answered with a validation result.
        var escaping = FolderForm(moduleFolder, _ => "Pagos/../../fuera.dll");
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/modules/pagos/import", escaping)).StatusCode);
    }

    /// <summary>Places the module, as installed, in the product's Modules folder.</summary>
    private static string PlaceModule(ProductConfig product)
    {
        // Only the parent folder is created, since Directory.Move throws when its destination
        // already exists.
        var moduleFolder = Path.Combine(InstalledVersions.ModulesDirectory(product), "Pagos");
        Directory.CreateDirectory(Path.GetDirectoryName(moduleFolder)!);
        Directory.Move(ModuleFolder("1.3.0"), moduleFolder);
        return moduleFolder;
    }

    /// <summary>
    /// The endpoint answers with one entry per module, and only the first module's versions are
    /// read here.
    /// </summary>
    private async Task<List<JsonElement>> ModuleVersions() =>
        (await client.GetFromJsonAsync<JsonElement>("/api/modules/versions"))[0].GetProperty("versions").EnumerateArray().ToList();

    private async Task<List<JsonElement>> Dataphones() =>
        (await client.GetFromJsonAsync<JsonElement>("/api/modules/dataphone")).EnumerateArray().ToList();

    /// <summary>
    /// Each file gets a "files" part carrying only its name and a "paths" part carrying
    /// relativePath(file), added in the same order so the two lists line up by position.
    /// </summary>
    private static MultipartFormDataContent FolderForm(string folder, Func<string, string> relativePath)
    {
        var form = new MultipartFormDataContent();
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            form.Add(new ByteArrayContent(File.ReadAllBytes(file)), "files", Path.GetFileName(file));
            form.Add(new StringContent(relativePath(file)), "paths");
        }
        return form;
    }

    private static MultipartFormDataContent ZipForm(string folder)
    {
        // The zip goes up under the same "files" field, with kind set to "zip" alongside it.
        var form = Form("files", "Pagos.zip", Zip(folder));
        form.Add(new StringContent("zip"), "kind");
        return form;
    }
}
