/*
 * Reports on and installs the active product's prerequisites. Check reads each prerequisite's
 * detection value from the registry and gives Detected or Missing. InstallAllAsync streams
 * progress messages while it installs only the missing ones, one after another. InstallAsync
 * downloads an installer into the temp folder, runs it, waits for it, and judges success solely by
 * checking the registry again. A failed install is logged and reported rather than thrown, so the
 * remaining prerequisites still get their turn; cancellation stops the sequence.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Bootstrapper.Infrastructure;
using Bootstrapper.Models;

namespace Bootstrapper.Services;

/// <summary>
/// Detects the product's prerequisites by their registry value, and installs the missing ones by running
/// their downloaded installers.
/// </summary>
public class PrerequisiteService(
    ActiveProductHolder activeProductHolder,
    IFreshDownloadService freshDownloadService,
    ILogger<PrerequisiteService> logger) : IPrerequisiteService
{
    /// <summary>
    /// Reads the registry afresh on every call; nothing is cached.
    /// </summary>
    public List<PrerequisiteStatus> CheckAll() =>
        activeProductHolder.Current.Prerequisites.Select(Check).ToList();

    public async IAsyncEnumerable<SseMessage> InstallAllAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var prerequisites = activeProductHolder.Current.Prerequisites;
        var statuses = prerequisites.Select(Check).ToList();
        // Indexes are kept so each entry in statuses can be replaced in place. The final message
        // then carries every prerequisite, whether it was installed now or already present.
        var missing = Enumerable.Range(0, statuses.Count).Where(index => statuses[index].State == PrereqState.Missing).ToList();
        var failed = new List<string>();

        for (var step = 0; step < missing.Count; step++)
        {
            var index = missing[step];
            var prerequisite = prerequisites[index];
            // Shows the percent before the step. With 3 missing, steps start at 0, 33 and 66 and
            // end at 33, 66 and 100 by integer division. Installing appears only in this message;
            // statuses is not changed until the install returns.
            yield return new SseMessage("progress", $"Instalando {prerequisite.Name}...", step * 100 / missing.Count,
                statuses[index] with { State = PrereqState.Installing });

            // InstallAsync catches install errors other than cancellation itself and returns
            // Installed or Failed.
            statuses[index] = await InstallAsync(prerequisite, cancellationToken);
            var installed = statuses[index].State == PrereqState.Installed;
            if (!installed) failed.Add(prerequisite.Name);
            yield return new SseMessage("progress", installed ? $"{prerequisite.Name} instalado." : $"No se pudo instalar {prerequisite.Name}.",
                (step + 1) * 100 / missing.Count, statuses[index]);
        }

        // With nothing missing, the loop is skipped and complete is sent at once, with the
        // statuses as detected.
        yield return failed.Count == 0
            ? new SseMessage("complete", "Todos los requisitos están instalados.", 100, statuses)
            : new SseMessage("error", $"No se pudieron instalar: {string.Join(", ", failed)}.", null, statuses);
    }

    /// <summary>Downloads and runs the installer, then checks again: Installed when it is detected now, else Failed.</summary>
    private async Task<PrerequisiteStatus> InstallAsync(PrerequisiteConfig prerequisite, CancellationToken cancellationToken)
    {
        try
        {
            // The installer is saved under its configured file name in a shared temp folder, so a
            // later run overwrites it.
            var installerPath = Path.Combine(Path.GetTempPath(), "tk_installer", prerequisite.InstallerFilename);
            Directory.CreateDirectory(Path.GetDirectoryName(installerPath)!);
            logger.LogInformation("{Prerequisite}: downloading {Url}", prerequisite.Name, prerequisite.InstallerUrl);
            using (var response = await freshDownloadService.GetNewestCopyAsync(prerequisite.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            await using (var installerFile = File.Create(installerPath))
                await response.Content.CopyToAsync(installerFile, cancellationToken);

            // On other systems the downloaded file needs the user-execute bit before it can be
            // started directly.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(installerPath, File.GetUnixFileMode(installerPath) | UnixFileMode.UserExecute);

            // With UseShellExecute off, the file itself is started, with InstallerArgs as its
            // command line.
            using var process = Process.Start(new ProcessStartInfo(installerPath, prerequisite.InstallerArgs)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            // Cancelling ends this wait; the installer process is not told to stop.
            await process.WaitForExitAsync(cancellationToken);
            // The exit code is only logged; success is decided by the detection below.
            logger.LogInformation("{Prerequisite}: installer exited with {Code}", prerequisite.Name, process.ExitCode);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogError(exception, "{Prerequisite}: install failed", prerequisite.Name);
        }

        // A prerequisite that is detected now counts as Installed whatever the installer's exit
        // code was.
        var status = Check(prerequisite);
        return status with { State = status.State == PrereqState.Detected ? PrereqState.Installed : PrereqState.Failed };
    }

    /// <summary>Detected when the value is there and meets DetectionMinValue and DetectionMinVersion, where they are set.</summary>
    private static PrerequisiteStatus Check(PrerequisiteConfig prerequisite)
    {
        using var key = RegistryHives.OpenKey(prerequisite.DetectionKey);
        var value = key?.GetValue(prerequisite.DetectionValue)?.ToString();

        // Every minimum that is set must hold. Example: DetectionMinValue 5 passes with "7".
        // DetectionMinVersion "6.0" passes with "v8.0.1", since the leading v is stripped. A value
        // that does not parse fails.
        var detected = value != null
            && (prerequisite.DetectionMinValue is not { } minimumValue
                || long.TryParse(value, out var number) && number >= minimumValue)
            && (prerequisite.DetectionMinVersion is not { } minimumVersion
                || Version.TryParse(value.StartsWith('v') ? value[1..] : value, out var version) && version >= Version.Parse(minimumVersion));

        // The raw value is reported as the installed version even when it falls short of the
        // minimums.
        return new PrerequisiteStatus(prerequisite.Id, prerequisite.Name, detected ? PrereqState.Detected : PrereqState.Missing, value);
    }
}
