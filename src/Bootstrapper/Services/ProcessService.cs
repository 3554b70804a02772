/*
 * Finds and closes the processes running from the active product's deploy folder. GetRunning
 * matches each process's main module path against that folder by prefix. CloseAll takes that list,
 * asks each process to close its main window, kills its process tree when that fails, and throws
 * when one is still running afterwards.
 */
using System.Diagnostics;
using Bootstrapper.Infrastructure;
using Bootstrapper.Models;

namespace Bootstrapper.Services;

/// <summary>The program's running processes: those whose executable lies inside the product's DeployTarget.</summary>
public class ProcessService(ActiveProductHolder activeProductHolder, ILogger<ProcessService> logger) : IProcessService
{
    public List<RunningProcess> GetRunning()
    {
        // The trailing separator makes the prefix match whole folder names: C:\App\ does not match
        // C:\AppData\x.exe.
        var deployFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(activeProductHolder.Current.DeployTarget)) + Path.DirectorySeparatorChar;
        var running = new List<RunningProcess>();

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // The installer's own process is skipped, so closing the product does not stop the
                // installer even when it runs from DeployTarget.
                if (process.Id == Environment.ProcessId) continue;
                string? executablePath;
                try
                {
                    executablePath = process.MainModule?.FileName;
                }
                catch (Exception)
                {
                    continue; // exited, or not ours to read
                }

                if (executablePath != null && executablePath.StartsWith(deployFolder, StringComparison.OrdinalIgnoreCase))
                    running.Add(new RunningProcess(process.Id, process.ProcessName, executablePath));
            }
        }

        return running;
    }

    public void CloseAll()
    {
        foreach (var running in GetRunning())
        {
            Process process;
            try
            {
                // Each process is looked up again by Id, because GetRunning disposed its Process
                // objects.
                process = Process.GetProcessById(running.Id);
            }
            catch (ArgumentException)
            {
                continue; // exited already
            }

            using (process)
            {
                logger.LogInformation("Closing {Name} (PID {Id})", running.Name, running.Id);
                // Kill follows when the process has no main window to close, or has not exited 5
                // seconds after the request.
                if (!process.CloseMainWindow() || !process.WaitForExit(TimeSpan.FromSeconds(5)))
                {
                    try
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                    {
                        logger.LogWarning(exception, "Could not kill {Name} (PID {Id})", running.Name, running.Id);
                    }
                }

                // Another 10 seconds are allowed. A process still running after that throws, and
                // the processes after it in the list are not closed.
                if (!process.WaitForExit(TimeSpan.FromSeconds(10)))
                    throw new InvalidOperationException($"{running.Name} (PID {running.Id}) sigue abierto. Ciérralo y vuelve a intentarlo.");
            }
        }
    }
}
