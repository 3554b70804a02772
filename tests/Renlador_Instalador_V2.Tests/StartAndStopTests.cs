/*
 * Integration tests that run the installer web app in-process through WebApplicationFactory and
 * check what happens on start-up, on finish and on shutdown. Each test calls WaitForNoInstance
 * before building a factory, because a second live instance is refused. Tests that touch the
 * registry first call UseNewRegistry, then seed the sync value. The installer is expected to undo
 * a pause and remove left-over imports both when it starts and when it is disposed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Bootstrapper.Infrastructure;
using Bootstrapper.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using static Bootstrapper.Tests.InstallerHost;

namespace Bootstrapper.Tests;

/// <summary>The installer's start and stop, each on a host of its own.</summary>
public class StartAndStopTests
{
    /// <summary>
    /// Pause writes dword:0 here (as checked later), and undoing the pause puts dword:1 back.
    /// </summary>
    private const string SyncEnabledValue = @"HKCU\SOFTWARE\RalbeFen\Sync\Enabled";
    private static readonly string ImportsFolder = Path.Combine(Path.GetTempPath(), "tk_installer", "imports", "left-over");

    [Fact]
    public async Task StartsOneInstanceWithTheOnlyProductChosenAndNothingLeftOver()
    {
        // A pause and an import that a crashed installer left behind
        UseNewRegistry();
        WriteRegistry(SyncEnabledValue, "dword:1");
        var shipped = ProductConfigLoader.Load(Path.Combine(RepoRoot, "products", "ralbefen", "product.json"));
        // The guard is built outside any host, so this pause persists the way one left by a
        // crashed run would.
        new UpdateGuardService(new ActiveProductHolder { Current = shipped }, NullLogger<UpdateGuardService>.Instance).Pause();
        Directory.CreateDirectory(ImportsFolder);

        WaitForNoInstance();
        await using var installer = new WebApplicationFactory<Program>();
        // Redirects stay off so the Location header of "/" can be read instead of followed.
        var client = installer.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        Assert.Equal("dword:1", ReadRegistry(SyncEnabledValue));
        Assert.Equal("Enabled", TaskState("RalbeFen Sync"));
        Assert.False(Directory.Exists(ImportsFolder));
        Assert.Equal("ralbefen", (await client.GetFromJsonAsync<JsonElement>("/api/product")).GetProperty("id").GetString());
        // The default factory environment is Development, where "/" redirects to the dev server on
        // port 4200; the next test checks Production.
        Assert.StartsWith("http://localhost:4200", (await client.GetAsync("/")).Headers.Location!.OriginalString);

        await using var second = new WebApplicationFactory<Program>();
        // A second instance started while the first is alive must fail to start.
        Assert.Throws<InvalidOperationException>(() => second.CreateClient());
    }

    [Fact]
    public async Task ServesTheEmbeddedPageInProduction()
    {
        WaitForNoInstance();
        await using var installer = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder.UseEnvironment("Production"));
        var client = installer.CreateClient();

        Assert.Contains("Instalador de RalbeFen", await client.GetStringAsync("/"));
        Assert.Equal("ralbefen", (await client.GetFromJsonAsync<JsonElement>("/api/product")).GetProperty("id").GetString());
    }

    [Fact]
    public async Task FinishLaunchesTheProgramAndStopsTheInstaller()
    {
        WaitForNoInstance();
        await using var installer = new WebApplicationFactory<Program>();
        var holder = installer.Services.GetRequiredService<ActiveProductHolder>();
        // The record copy points the deploy target at a fresh folder, so the program launched is
        // the test script.
        holder.Current = holder.Current with { DeployTarget = NewFolder() };
        // The script creates "<path>.ran", which is the proof that it ran.
        var executable = Write(Path.Combine(holder.Current.DeployTarget, "RalbeFen.exe"), "#!/bin/sh\ntouch \"$0.ran\"\n", executable: true);
        var stopped = installer.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopped;

        Assert.Equal(HttpStatusCode.OK, (await installer.CreateClient().PostAsync("/api/finish", null)).StatusCode);

        Assert.True(SpinWait.SpinUntil(() => File.Exists(executable + ".ran"), TimeSpan.FromSeconds(10)));
        Assert.True(stopped.WaitHandle.WaitOne(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task StoppingUndoesThePauseAndDropsTheImports()
    {
        UseNewRegistry();
        WriteRegistry(SyncEnabledValue, "dword:1");
        WaitForNoInstance();
        // Not disposed by using, because the test disposes it explicitly and then checks the
        // effects.
        var installer = new WebApplicationFactory<Program>();
        installer.Services.GetRequiredService<IUpdateGuardService>().Pause();
        Directory.CreateDirectory(ImportsFolder);
        Assert.Equal("dword:0", ReadRegistry(SyncEnabledValue));

        await installer.DisposeAsync();

        Assert.Equal("dword:1", ReadRegistry(SyncEnabledValue));
        Assert.False(Directory.Exists(ImportsFolder));
    }
}
