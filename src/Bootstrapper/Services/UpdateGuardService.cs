/*
 * Pause and Restore bracket an update of the active product. Pause records the prior data of the
 * configured registry values, and the scheduled tasks, in a JSON file under the temp folder. It
 * then sets those values to DWord 0 and disables the tasks. Restore writes the recorded data back,
 * re-enables the tasks and deletes the file. A reset given to ScheduleResetAfterRestore is applied
 * once, at the end of the next Restore, whether or not a pause was saved.
 */
using System.Diagnostics;
using System.Text.Json;
using Bootstrapper.Infrastructure;
using Bootstrapper.Models;
using Microsoft.Win32;

namespace Bootstrapper.Services;

/// <summary>
/// Pauses the program's sync while it is updated (its registry values set to 0, its scheduled tasks disabled) and
/// undoes the pause. What the pause changed is saved to a file first, so that the Restore at the next start undoes
/// a pause that a crash left behind.
/// </summary>
public class UpdateGuardService(ActiveProductHolder activeProductHolder, ILogger<UpdateGuardService> logger) : IUpdateGuardService
{
    /// <summary>
    /// Kept under the temp folder so it outlives the process; its existence alone marks a pause
    /// that has not been undone.
    /// </summary>
    private static readonly string SavedStatePath = Path.Combine(Path.GetTempPath(), "tk_installer", "update-guard.json");

    /// <summary>What Pause changed: each value's previous data (null where it was absent) and the disabled tasks.</summary>
    private record SavedState(string? RegistryKey, Dictionary<string, JsonElement?> Values, List<string> ScheduledTasks);

    /// <summary>
    /// Serialises Pause, Restore and ScheduleResetAfterRestore over the saved file and
    /// _pendingReset.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Held in memory only, unlike the saved pause.
    /// </summary>
    private SyncResetConfig? _pendingReset;

    public void Pause()
    {
        lock (_gate)
        {
            // Without a PauseDuringUpdate setting, or without an active product, nothing is
            // changed.
            if (activeProductHolder.Current?.PauseDuringUpdate is not { } pause) return;

            // A second Pause keeps the first save: it holds the values from before any pause
            if (!File.Exists(SavedStatePath))
            {
                var values = new Dictionary<string, JsonElement?>();
                if (pause.RegistryKey != null)
                {
                    using var key = RegistryHives.OpenKey(pause.RegistryKey);
                    foreach (var name in pause.RegistryValues ?? [])
                        values[name] = key?.GetValue(name) is { } data ? JsonSerializer.SerializeToElement(data) : null;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(SavedStatePath)!);
                File.WriteAllText(SavedStatePath, JsonSerializer.Serialize(new SavedState(pause.RegistryKey, values, pause.ScheduledTasks ?? [])));
            }

            if (pause.RegistryKey != null)
            {
                // CreateKey makes the key when it is absent, so the zeros can always be written.
                using var key = RegistryHives.CreateKey(pause.RegistryKey);
                foreach (var name in pause.RegistryValues ?? [])
                    key.SetValue(name, 0, RegistryValueKind.DWord);
            }

            foreach (var task in pause.ScheduledTasks ?? [])
                ChangeScheduledTask(task, "/DISABLE");

            logger.LogInformation("Sync paused for the update");
        }
    }

    public void Restore()
    {
        lock (_gate)
        {
            if (File.Exists(SavedStatePath))
            {
                var saved = JsonSerializer.Deserialize<SavedState>(File.ReadAllText(SavedStatePath))!;
                if (saved.RegistryKey != null)
                {
                    using var key = RegistryHives.CreateKey(saved.RegistryKey);
                    foreach (var (name, data) in saved.Values)
                    {
                        // A DWord read by Pause serialises as a JSON number and goes back as a
                        // DWord; other data goes back as a string.
                        if (data is not { } element)
                            key.DeleteValue(name, throwOnMissingValue: false);
                        else if (element.ValueKind == JsonValueKind.Number)
                            key.SetValue(name, element.GetInt32(), RegistryValueKind.DWord);
                        else
                            key.SetValue(name, element.GetString()!, RegistryValueKind.String);
                    }
                }

                foreach (var task in saved.ScheduledTasks)
                    ChangeScheduledTask(task, "/ENABLE");

                // The file is deleted only after the values and tasks are handled. An exception
                // before this point leaves the file for the next Restore.
                File.Delete(SavedStatePath);
                logger.LogInformation("Sync pause undone");
            }

            // The reset is cleared before it is applied, so it runs at most once even when a write
            // fails.
            if (_pendingReset is { } reset)
            {
                _pendingReset = null;
                using var key = RegistryHives.CreateKey(reset.RegistryKey);
                foreach (var (name, value) in reset.ResetValues)
                    key.SetValue(name, value, RegistryValueKind.DWord);
                foreach (var name in reset.DeleteValues)
                    key.DeleteValue(name, throwOnMissingValue: false);
                logger.LogInformation("Sync reset after the update");
            }
        }
    }

    /// <summary>
    /// Only the latest schedule is kept; a second call replaces the first.
    /// </summary>
    public void ScheduleResetAfterRestore(SyncResetConfig syncResetConfig)
    {
        lock (_gate)
            _pendingReset = syncResetConfig;
    }

    private void ChangeScheduledTask(string taskName, string change)
    {
        try
        {
            // ArgumentList passes the task name as one argument, even when it contains spaces.
            using var process = Process.Start(new ProcessStartInfo("schtasks.exe")
            {
                ArgumentList = { "/Change", "/TN", taskName, change },
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            process.WaitForExit();
            // Failures are only logged, so a task that cannot be changed does not stop Pause or
            // Restore.
            if (process.ExitCode != 0)
                logger.LogWarning("schtasks {Change} {Task} exited with {Code}", change, taskName, process.ExitCode);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Could not run schtasks {Change} {Task}", change, taskName);
        }
    }
}
