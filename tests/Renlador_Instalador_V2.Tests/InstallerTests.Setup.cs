/*
 * Tests of setup steps: detecting and installing prerequisites from registry values, listing and
 * stopping the program's processes, preparing an update and undoing it on configure, resetting the
 * sync once after an update, saving the configuration over an earlier install, and diagnostics.
 * Registry and scheduled-task state are read and written as files under the folders that
 * host.Use() sets. Install stages a package over earlier user data and then posts the
 * configuration that the save and diagnostics tests check.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Bootstrapper.Infrastructure;
using Bootstrapper.Models;
using Bootstrapper.Services;
using Microsoft.Extensions.DependencyInjection;
using static Bootstrapper.Tests.InstallerHost;

namespace Bootstrapper.Tests;

public partial class InstallerTests
{
    /// <summary>
    /// The key whose Release DWORD decides the first prerequisite; the test expects 528040 to meet
    /// the shipped minimum and 461808 not to.
    /// </summary>
    private const string RuntimeKey = @"HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
    /// <summary>
    /// The key holding the sync flags that prepare-update and configure switch.
    /// </summary>
    private const string SyncKey = @"HKCU\SOFTWARE\RalbeFen\Sync";

    [Fact]
    public async Task ChecksThePrerequisites()
    {
        host.Use(product =>
        {
            // Each copy of the first prerequisite changes only the value read and whether it is
            // compared as a number or as a version.
            var runtime = product.Prerequisites[0];
            return product with
            {
                Prerequisites =
                [
                    runtime,
                    runtime with { Id = "bajo", DetectionValue = "Old" },
                    runtime with { Id = "version", DetectionValue = "Version", DetectionMinValue = null, DetectionMinVersion = "8.0" },
                    runtime with { Id = "version-baja", DetectionValue = "OldVersion", DetectionMinValue = null, DetectionMinVersion = "8.0" },
                    runtime with { Id = "ausente", DetectionValue = "Absent" },
                ],
            };
        });
        // Numbers are written with the "dword:" prefix that the registry files use; strings are
        // written as they are.
        WriteRegistry(RuntimeKey + @"\Release", "dword:528040");
        WriteRegistry(RuntimeKey + @"\Old", "dword:461808");
        // "v8.0.11" meets the minimum version 8.0 and "v6.0.36" does not; "Absent" has no file at
        // all and is also Missing.
        WriteRegistry(RuntimeKey + @"\Version", "v8.0.11");
        WriteRegistry(RuntimeKey + @"\OldVersion", "v6.0.36");

        var statuses = await client.GetFromJsonAsync<JsonElement>("/api/prereqs/status");

        Assert.Equal(["Detected", "Missing", "Detected", "Missing", "Missing"], statuses.EnumerateArray().Select(status => status.GetProperty("state").GetString()));
        Assert.Equal("528040", statuses[0].GetProperty("installedVersion").GetString());
        // /api/status is expected to give the same JSON as /api/prereqs/status.
        Assert.Equal(statuses.ToString(), (await client.GetFromJsonAsync<JsonElement>("/api/status")).ToString());
    }

    [Fact]
    public async Task InstallsTheMissingPrerequisites()
    {
        var installerUrl = host.Use().Prerequisites[0].InstallerUrl;
        // The downloaded installer is a shell script that writes the Release value, so detection
        // finds the prerequisite once it has run.
        host.DownloadServer.Files[installerUrl] = Encoding.UTF8.GetBytes($"""
            #!/bin/sh
            key="$REGISTRY_ROOT/{RuntimeKey.Replace('\\', '/')}"
            mkdir -p "$key" && printf dword:528040 > "$key/Release"
            """);

        var events = await ReadEvents(client, "/api/prereqs/stream");
        // Every message before the last one carries a state as an integer; the last one gives the
        // outcome.
        Assert.Equal([PrereqState.Installing, PrereqState.Installed], events.SkipLast(1).Select(State));
        Assert.Equal("complete", events[^1].GetProperty("type").GetString());

        // Use() brings a new registry, and a script that writes nothing leaves the prerequisite
        // undetected, so it ends Failed and the stream ends with an error.
        host.Use();
        host.DownloadServer.Files[installerUrl] = "#!/bin/sh\n"u8.ToArray();
        events = await ReadEvents(client, "/api/prereqs/stream");
        Assert.Equal([PrereqState.Installing, PrereqState.Failed], events.SkipLast(1).Select(State));
        Assert.Equal("error", events[^1].GetProperty("type").GetString());

        static PrereqState State(JsonElement message) => (PrereqState)message.GetProperty("data").GetProperty("state").GetInt32();
    }

    [Fact]
    public async Task ListsTheProgramsRunningProcesses()
    {
        // The sleep copy runs inside DeployTarget for 60 seconds; disposing the Process does not
        // end it, so the test kills it.
        using var process = StartInside(host.Use());

        var running = await client.GetFromJsonAsync<JsonElement>("/api/app/processes");

        Assert.Contains(running.EnumerateArray(), listed => listed.GetProperty("id").GetInt32() == process.Id);
        process.Kill();
    }

    [Fact]
    public async Task PreparesAnUpdateThatTheConfigurationUndoes()
    {
        var product = host.Use();
        WriteRegistry(SyncKey + @"\Enabled", "dword:1");
        using var process = StartInside(product);

        // prepare-update sets Enabled to 0, disables the "RalbeFen Sync" task, and ends the
        // running process within five seconds.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/app/prepare-update", null)).StatusCode);
        Assert.Equal("dword:0", ReadRegistry(SyncKey + @"\Enabled"));
        Assert.Equal("Disabled", TaskState("RalbeFen Sync"));
        Assert.True(process.WaitForExit(TimeSpan.FromSeconds(5)));

        // Saving the configuration brings both the flag and the task back to enabled.
        Assert.Equal(HttpStatusCode.OK, (await Configure(new() { ["server"] = "db.local" })).StatusCode);
        Assert.Equal("dword:1", ReadRegistry(SyncKey + @"\Enabled"));
        Assert.Equal("Enabled", TaskState("RalbeFen Sync"));
    }

    [Fact]
    public async Task ResetsTheSyncOnceAfterAnUpdateOverAPriorInstall()
    {
        var product = host.Use();
        // A RalbeFen.dll of 2.0.0 already in DeployTarget makes staging 2.1.0 an update over a
        // prior install.
        WriteDll(Path.Combine(product.DeployTarget, "RalbeFen.dll"), "2.0.0");
        await Stage(product, "2.1.0");
        WriteRegistry(SyncKey + @"\LastSyncId", "dword:77");
        WriteRegistry(SyncKey + @"\SyncToken", "abc");

        // Configure resets LastSyncId to 0 and deletes SyncToken.
        Assert.Equal(HttpStatusCode.OK, (await Configure(new() { ["server"] = "db.local" })).StatusCode);
        Assert.Equal("dword:0", ReadRegistry(SyncKey + @"\LastSyncId"));
        Assert.Null(ReadRegistry(SyncKey + @"\SyncToken"));

        WriteRegistry(SyncKey + @"\LastSyncId", "dword:78");
        // Calling Restore afterwards leaves the value written since untouched, so the reset
        // happens only once.
        host.Services.GetRequiredService<IUpdateGuardService>().Restore();
        Assert.Equal("dword:78", ReadRegistry(SyncKey + @"\LastSyncId"));
    }

    [Fact]
    public async Task SavesTheConfiguration()
    {
        var product = await Install();
        var moduleFolder = Path.Combine(InstalledVersions.ModulesDirectory(product), "Pagos");

        Assert.Equal("2.1.0", InstalledVersions.ForProduct(product));
        // The user's database stays as "mine" instead of the package's "new"; the same holds for
        // Pagos.config.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(product.DeployTarget, "RalbeFen.db")));
        Assert.Equal("1.3.0", InstalledVersions.ForModule(product, product.Modules![0]));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(moduleFolder, "Pagos.config")));
        // A file that only the earlier module folder had is gone after the install.
        Assert.False(File.Exists(Path.Combine(moduleFolder, "Pagos.old.dll")));
        // ModuleFolder writes COM1, so COM3 shows that the install changed the dataphone's
        // properties.
        Assert.Contains("port = COM3", File.ReadAllText(Path.Combine(moduleFolder, "PinPad", "config", "pinpad.properties")));
        Assert.Equal(Path.Combine(moduleFolder, "PinPad"), ReadRegistry(DataphoneFolderValue));
        Assert.Equal("db.local", ReadRegistry(@"HKCU\SOFTWARE\RalbeFen\Server"));
        Assert.Equal(product.DeployTarget, ReadRegistry(@"HKCU\SOFTWARE\RalbeFen\InstallPath"));
    }

    [Fact]
    public async Task InstallsAnImportedModule()
    {
        // With Dataphone removed, no driver key has to be written before configuring.
        var product = host.Use(product => product with { Modules = [product.Modules![0] with { Dataphone = null }] });
        var import = await Upload("/api/modules/pagos/import", ZipForm(ModuleFolder("1.4.0")));

        // The module's source is the import's token prefixed with "local:", in place of a URL.
        var response = await Configure(new() { ["server"] = "db.local", ["module:pagos"] = "local:" + import.GetProperty("token").GetString() });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("1.4.0", InstalledVersions.ForModule(product, product.Modules![0]));
    }

    [Fact]
    public async Task RefusesABlankRequiredField()
    {
        host.Use();

        // A single space counts as blank; the error names the field's label and InstallPath is
        // never written.
        var response = await Configure(new() { ["server"] = " " });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Servidor de la base de datos", await response.Content.ReadAsStringAsync());
        Assert.Null(ReadRegistry(@"HKCU\SOFTWARE\RalbeFen\InstallPath"));
    }

    [Fact]
    public async Task DiagnosesAFullInstall()
    {
        await Install();
        // Install's Use() brought a new registry, so the runtime value is written after it.
        WriteRegistry(RuntimeKey + @"\Release", "dword:528040");

        var result = await client.GetFromJsonAsync<DiagnosticsResult>("/api/diagnostics");

        Assert.True(result!.Ok, string.Join("; ", result.Checks.Where(check => !check.Ok).Select(check => check.Detail)));
        Assert.Equal(6, result.Checks.Count);
    }

    [Fact]
    public async Task DiagnosticsNameWhatIsMissing()
    {
        var product = await Install();
        WriteRegistry(RuntimeKey + @"\Release", "dword:528040");
        // Deleting the Server value and the executable leaves exactly these two checks failing, in
        // this order.
        File.Delete(RegistryFile(@"HKCU\SOFTWARE\RalbeFen\Server"));
        File.Delete(Path.Combine(product.DeployTarget, "RalbeFen.exe"));

        var result = await client.GetFromJsonAsync<DiagnosticsResult>("/api/diagnostics");

        Assert.False(result!.Ok);
        Assert.Equal([@"HKCU\SOFTWARE\RalbeFen\Server", "RalbeFen.exe"], result.Checks.Where(check => !check.Ok).Select(check => check.Name));
    }

    /// <summary>Stages a package over a prior install and saves the configuration with the Pagos module from the server.</summary>
    private async Task<ProductConfig> Install()
    {
        var product = host.Use();
        var module = product.Modules![0];
        var moduleFolder = Path.Combine(InstalledVersions.ModulesDirectory(product), "Pagos");
        // Earlier user data is written before staging, so the tests can see it survive.
        Write(Path.Combine(product.DeployTarget, "RalbeFen.db"), "mine");
        Write(Path.Combine(moduleFolder, "Pagos.config"), "mine");
        Write(Path.Combine(moduleFolder, "Pagos.old.dll"), "");
        await Stage(product, "2.1.0");
        // The module is served only after Stage, which serves just the package's URL.
        host.DownloadServer.Files[module.FixedUrl!] = Zip(ModuleFolder("1.3.0"));
        // The dataphone's USB driver is installed already
        WriteRegistry(module.Dataphone!.Setup!.DriverDetectionKey + @"\Version", "1.0");

        var response = await Configure(new() { ["server"] = "db.local", ["module:pagos"] = module.FixedUrl! });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return product;
    }

    private Task<HttpResponseMessage> Configure(Dictionary<string, string> values) => client.PostAsJsonAsync("/api/configure", values);

    /// <summary>Starts a copy of an executable that lies inside the product's DeployTarget.</summary>
    private static Process StartInside(ProductConfig product)
    {
        // Each Use() gives a new DeployTarget, so File.Copy, which throws when the target exists,
        // finds none.
        var executable = Path.Combine(product.DeployTarget, "sleep");
        Directory.CreateDirectory(product.DeployTarget);
        File.Copy("/bin/sleep", executable);
        return Process.Start(executable, "60");
    }
}
