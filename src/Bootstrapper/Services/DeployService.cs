using System.IO.Compression;
using System.Text;
using System.Threading.Channels;
using Bootstrapper.Infrastructure;
using Bootstrapper.Models;
using Microsoft.Extensions.Logging;

namespace Bootstrapper.Services;

public class DeployService(
    ActiveProductHolder activeProductHolder,
    IFreshDownloadService freshDownloadService,
    IUpdateGuardService updateGuardService,
    IModuleImportService moduleImportService,
    ILogger<DeployService> logger) : IDeployService
{
    public async IAsyncEnumerable<SseMessage> DownloadAndDeployAsync(
        string downloadUrl,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Only RunDeployAsync writes to the channel. Because the channel is unbounded, writes
        // never wait on a reader that has stopped.
        var channel = Channel.CreateUnbounded<SseMessage>(new UnboundedChannelOptions { SingleWriter = true });

        // Run the deploy independently of the HTTP response — otherwise the browser closing
        // the connection would abort the download/extract mid-way and leave a half-written package
        _ = Task.Run(() => RunDeployAsync(downloadUrl, channel.Writer, cancellationToken), CancellationToken.None);

        await foreach (var message in channel.Reader.ReadAllAsync(cancellationToken))
        {
            yield return message;
        }
    }

    private async Task RunDeployAsync(
        string downloadUrl,
        ChannelWriter<SseMessage> writer,
        CancellationToken cancellationToken)
    {
        var product = activeProductHolder.Current;
        var deployTarget = Path.TrimEndingDirectorySeparator(product.DeployTarget);
        var stagingDir = deployTarget + ".new";
        var tempDir = Path.Combine(Path.GetTempPath(), "tk_installer");
        var zipPath = Path.Combine(tempDir, "payload.zip");
        // A locally uploaded package is used in place and is never deleted in finally.
        var isLocalImport = downloadUrl.StartsWith(ModuleImportService.LocalUrlPrefix);

        try
        {
            Directory.CreateDirectory(tempDir);

            if (isLocalImport)
            {
                // The text after the prefix identifies the upload. A null result means the upload
                // is no longer available.
                var importedPackage = moduleImportService.GetImportedPackage(downloadUrl[ModuleImportService.LocalUrlPrefix.Length..]);
                if (importedPackage is null)
                    throw new InvalidOperationException("El .zip subido ya no está disponible. Vuelve a subirlo.");

                zipPath = importedPackage;
                logger.LogInformation("Using the uploaded package {Path}", zipPath);
                await writer.WriteAsync(new SseMessage("progress", "Usando el .zip subido desde este equipo. Extrayendo archivos...", 50), cancellationToken);
            }
            else
            {
                await writer.WriteAsync(new SseMessage("progress", "Descargando paquete de instalación...", 0), cancellationToken);
                logger.LogInformation("Downloading payload from {Url}", downloadUrl);

                using var response = await freshDownloadService.GetNewestCopyAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

                // -1 marks a missing Content-Length.
                var total = response.Content.Headers.ContentLength ?? -1L;
                logger.LogInformation("Download started — content-length: {Total}", total);

                await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var fileWriter = File.Create(zipPath);

                var buffer = new byte[81920];
                long downloaded = 0;
                int lastReportedPercent = 0;
                int read;

                while ((read = await responseStream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await fileWriter.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    downloaded += read;

                    if (total > 0)
                    {
                        // The download fills only the first half of the progress bar, and
                        // extraction fills the second half. The message shows percent * 2 as the
                        // download's own percentage. For example, 30 MB of 120 MB gives 12, shown
                        // as "24%". When the length is unknown (-1) or zero, no download progress
                        // is sent.
                        var percent = (int)(downloaded * 50 / total);
                        if (percent > lastReportedPercent)
                        {
                            lastReportedPercent = percent;
                            await writer.WriteAsync(new SseMessage("progress", $"Descargando... {percent * 2}% ({downloaded / 1024} KB)", percent), cancellationToken);
                        }
                    }
                }

                logger.LogInformation("Download complete — {Bytes} bytes → {Path}", downloaded, zipPath);
                await writer.WriteAsync(new SseMessage("progress", $"Descarga completa ({downloaded / 1024} KB). Extrayendo archivos...", 50), cancellationToken);
            }

            // Extract into a staging folder — the current install is untouched, so a failure or a
            // cancelled deploy can never leave it half-written. The actual swap happens afterwards,
            // in CommitStagedPackage, from the update window's Install step
            File.Delete(StagedMarkerPath(deployTarget));
            // Leftovers from an earlier staging run are removed so that their files do not mix
            // with this package.
            if (Directory.Exists(stagingDir))
                Directory.Delete(stagingDir, recursive: true);
            Directory.CreateDirectory(stagingDir);
            logger.LogInformation("Extracting to {Staging}", stagingDir);

            using var zip = OpenZip(zipPath);

            var rootPrefix = GetRootPrefix(zip);
            logger.LogInformation("ZIP: {Count} entries, root prefix: '{Prefix}'", zip.Entries.Count, rootPrefix);

            var entriesTotal = zip.Entries.Count;
            var entriesDone = 0;

            foreach (var entry in zip.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // File names may be stored as CP437 — decode them,
                // rather than leave them garbled
                var fullName = EntryName(entry);

                // Some ZIPs have no root prefix (flat archive)
                var relativePath = rootPrefix.Length > 0 && fullName.StartsWith(rootPrefix)
                    ? fullName[rootPrefix.Length..]
                    : fullName;

                // The root folder's own entry reduces to an empty path. It still counts toward
                // progress so that the total can reach 100.
                if (string.IsNullOrEmpty(relativePath))
                {
                    entriesDone++;
                    continue;
                }

                var targetPath = ModuleImportService.SafeCombine(stagingDir, relativePath);

                // Zip names ending in '/' are directory entries.
                if (relativePath.EndsWith('/'))
                {
                    Directory.CreateDirectory(targetPath);
                }
                else
                {
                    // Archives need not list directory entries, so each file's parent is created
                    // here.
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                    entry.ExtractToFile(targetPath, overwrite: true);

                    // Windows attaches a Zone.Identifier (Mark-of-the-Web) stream to downloaded
                    // files; removing it unblocks the extracted payload
                    try { File.Delete(targetPath + ":Zone.Identifier"); } catch { }
                }

                entriesDone++;

                // Extraction maps to 50–100. With 200 entries, 40 done gives 50 + 10 = 60, which
                // is sent, while 30 done gives 57, which is not. Several consecutive entries can
                // land on the same multiple of 5 and each sends a message. entriesTotal is never
                // zero inside the loop.
                var progress = 50 + (int)((double)entriesDone / entriesTotal * 50);
                if (progress % 5 == 0)
                    await writer.WriteAsync(new SseMessage("progress", $"Extrayendo: {Path.GetFileName(targetPath)}", progress), cancellationToken);
            }

            // Record what is now on disk as not-yet-installed: the Install step clears this once
            // the staging folder is committed
            var markerPath = StagedMarkerPath(deployTarget);
            // The version is read from the staging folder. When none is found, the marker is
            // written empty but still exists.
            var stagedProduct = product with { DeployTarget = stagingDir };
            File.WriteAllText(markerPath, InstalledVersions.ForProduct(stagedProduct) ?? string.Empty);

            logger.LogInformation("Package staged at {Staging}; {Target} untouched until the Install step", stagingDir, deployTarget);
            await writer.WriteAsync(new SseMessage("complete", "Paquete descargado y verificado. Se instalará al aplicar la configuración.", 100), cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Deploy failed");

            // Drop the staged package — the current install was never touched, but the old
            // marker must not keep promising one that no longer exists
            try { File.Delete(StagedMarkerPath(deployTarget)); } catch { /* marker gone already */ }
            try
            {
                if (Directory.Exists(stagingDir))
                    Directory.Delete(stagingDir, recursive: true);
            }
            catch (Exception cleanupEx)
            {
                logger.LogWarning(cleanupEx, "Could not delete {Staging}", stagingDir);
            }

            updateGuardService.Restore();

            // CancellationToken.None lets the error message be written even when the failure was a
            // cancellation.
            await writer.WriteAsync(new SseMessage("error", $"Error durante la instalación: {ex.Message}"), CancellationToken.None);
        }
        finally
        {
            // A failed download must not leave the payload behind, or the next attempt would happily
            // retry with a corrupt file; on success it is no longer needed either
            if (!isLocalImport)
            {
                try { File.Delete(zipPath); } catch { /* temp file */ }
            }

            // Completing the writer ends ReadAllAsync in DownloadAndDeployAsync. Without it the
            // caller would wait forever.
            writer.Complete();
        }
    }

    /// <summary>
    /// Swap the staged package into place, from the update window's Install step — until this call
    /// the install on disk is exactly what it was before the download
    /// </summary>
    public void CommitStagedPackage()
    {
        var product = activeProductHolder.Current;
        var deployTarget = Path.TrimEndingDirectorySeparator(product.DeployTarget);
        var stagingDir = deployTarget + ".new";
        var backupDir = deployTarget + ".bak";
        var markerPath = StagedMarkerPath(deployTarget);

        // Both are needed, because a staging folder without a marker may be a half-extracted
        // package.
        if (!File.Exists(markerPath) || !Directory.Exists(stagingDir))
        {
            // Nothing staged — the install on disk must be left alone
            logger.LogInformation("Nothing staged for {Target}; keeping the current install", deployTarget);
            return;
        }

        // This must run before the swap, while deployTarget still holds the old install. The same
        // applies to hadPriorInstall below.
        var isDowngrade = IsDowngrade(product, stagingDir);

        // Whether an install existed before this commit
        var hadPriorInstall = InstalledVersions.ForProduct(product) is not null;

        var keptDirectoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (Directory.Exists(deployTarget))
        {
            var preserveConfig = product.PreserveOnUpdate;
            if (preserveConfig is not null)
            {
                // On a downgrade the files listed for discarding are not carried over
                var discardFiles = isDowngrade
                    ? product.OnDowngrade?.DiscardFiles ?? []
                    : [];

                // Preserved files are copied into staging before the swap, so they end up in the
                // new install, overwriting the package's copy of the same name.
                CopyPreservedFiles(deployTarget, stagingDir, preserveConfig, discardFiles);

                // Directories the package does ship (a full runtime bundle) are kept out of the
                // backup — because nothing is deleted, the current copy stays in place and only the
                // package's new files get added (see below). The rest go to the backup as before
                keptDirectoryNames.UnionWith(
                    preserveConfig.Directories.Where(directoryName => Directory.Exists(Path.Combine(deployTarget, directoryName))));
            }
        }

        SwapIntoPlace(deployTarget, stagingDir, backupDir, keptDirectoryNames);

        // Committed — the package can no longer be mistaken for a fresh, unvalidated download
        File.Delete(markerPath);

        if (isDowngrade)
            logger.LogInformation("Downgrade: local database not carried over; previous one kept in {Backup}", backupDir);

        // Only an existing install gets its sync reset scheduled
        if (hadPriorInstall && product.ResetSyncOnUpdate is { } resetConfig)
            updateGuardService.ScheduleResetAfterRestore(resetConfig);

        logger.LogInformation("Package committed to {Target} (previous install kept at {Backup})", deployTarget, backupDir);
    }

    /// <summary>Marker file meaning "package extracted under &lt;DeployTarget&gt;.new, not committed yet" —
    /// CommitStagedPackage() swaps it into place from the Install step</summary>
    private static string StagedMarkerPath(string deployTarget) => deployTarget + ".new.ready";

    /// <summary>True when the package being staged is of a lower version than what is installed now</summary>
    private static bool IsDowngrade(ProductConfig product, string stagingDirectory)
    {
        // A missing or unparsable version on either side counts as not a downgrade.
        if (!Version.TryParse(InstalledVersions.ForProduct(product), out var installed)) return false;
        if (!Version.TryParse(InstalledVersions.ForProduct(product with { DeployTarget = stagingDirectory }), out var staged)) return false;
        return staged < installed;
    }

    private void CopyPreservedFiles(
        string sourceDirectory,
        string destinationDirectory,
        PreserveOnUpdateConfig preserveConfig,
        IReadOnlyCollection<string> discardFiles)
    {
        // Only the top level of the install is considered here
        var filePaths = Directory.GetFiles(sourceDirectory);
        foreach (var filePath in filePaths)
        {
            // This is a case-insensitive suffix match on the full path.
            var matchesExtension = preserveConfig.Extensions.Any(extension =>
                filePath.EndsWith(extension, StringComparison.OrdinalIgnoreCase));
            if (!matchesExtension) continue;

            if (discardFiles.Contains(Path.GetFileName(filePath), StringComparer.OrdinalIgnoreCase))
            {
                logger.LogInformation("Downgrade: not carrying over {File}", Path.GetFileName(filePath));
                continue;
            }

            var destinationPath = Path.Combine(destinationDirectory, Path.GetFileName(filePath));
            File.Copy(filePath, destinationPath, overwrite: true);
            logger.LogInformation("Preserved file {File}", Path.GetFileName(filePath));
        }
    }

    /// <summary>
    /// Existing files in the destination are overwritten, at every depth.
    /// </summary>
    internal static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);

        foreach (var filePath in Directory.GetFiles(sourceDirectory))
        {
            File.Copy(filePath, Path.Combine(destinationDirectory, Path.GetFileName(filePath)), overwrite: true);
        }

        foreach (var directoryPath in Directory.GetDirectories(sourceDirectory))
        {
            CopyDirectory(directoryPath, Path.Combine(destinationDirectory, Path.GetFileName(directoryPath)));
        }
    }

    // Swap the staged package into place without deleting anything, so a failed run can be undone:
    // the current install moves into <DeployTarget>.bak, the staging folder moves into its place. The previous
    // backup («.bak») is replaced the same way — moved aside first, deleted only once the swap is
    // confirmed. Folders the package ships in full are kept in place instead — only the package's
    // new files are added to them, nothing of the current copy is removed
    private void SwapIntoPlace(string deployTarget, string stagingDirectory, string backupDirectory, IReadOnlySet<string> keptDirectoryNames)
    {
        // A pending backup left by an interrupted run is discarded so that the moves into it
        // cannot collide.
        var pendingBackupDirectory = backupDirectory + ".pending";
        if (Directory.Exists(pendingBackupDirectory))
            Directory.Delete(pendingBackupDirectory, recursive: true);
        Directory.CreateDirectory(pendingBackupDirectory);

        // On a first install there is nothing to move, but the folder must exist for the staged
        // entries to be moved into it.
        Directory.CreateDirectory(deployTarget);

        try
        {
            MoveEntries(deployTarget, pendingBackupDirectory, keptDirectoryNames);
        }
        catch
        {
            // MoveEntries has already moved its entries back, so the pending backup is empty apart
            // from anything that could not be returned.
            Directory.Delete(pendingBackupDirectory, recursive: true);
            throw;
        }

        try
        {
            // Kept folders are skipped here as well. Their names are still taken in deployTarget,
            // and Directory.Move fails when the destination exists.
            MoveEntries(stagingDirectory, deployTarget, keptDirectoryNames);
        }
        catch
        {
            // Put the entries moved so far back, so the install is left exactly as it was
            MoveEntries(pendingBackupDirectory, deployTarget);
            Directory.Delete(pendingBackupDirectory, recursive: true);
            throw;
        }

        try
        {
            foreach (var directoryName in keptDirectoryNames)
            {
                var stagedChild = Path.Combine(stagingDirectory, directoryName);
                if (!Directory.Exists(stagedChild)) continue;

                // Files the package ships that already exist in the kept folder are not updated;
                // only new ones are added.
                AddMissingFiles(stagedChild, Path.Combine(deployTarget, directoryName));
                logger.LogInformation("Kept folder {Folder} in place; added the package's new files", directoryName);
            }

            // The staged folder now holds nothing but entries that already exist in place (the
            // skipped kept folders) — removing it tidies up the staging directory
            Directory.Delete(stagingDirectory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Every top-level entry of the install is already in place at this point, so a
            // leftover staging directory does not affect it
            logger.LogWarning(ex, "Could not finish merging kept folders from {Staging}", stagingDirectory);
        }

        try
        {
            // The old backup is deleted only after the new install is fully in place.
            if (Directory.Exists(backupDirectory))
                Directory.Delete(backupDirectory, recursive: true);
            Directory.Move(pendingBackupDirectory, backupDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The swap itself is already committed; a missing fresh backup at worst costs a rollback step
            logger.LogWarning(ex, "Could not replace {Backup}; this install's backup is at {PendingBackup}", backupDirectory, pendingBackupDirectory);
        }
    }

    /// <summary>Copies files the destination does not have yet — files already there are left untouched</summary>
    private static void AddMissingFiles(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);

        foreach (var sourcePath in Directory.GetFiles(sourceDirectory))
        {
            var destinationPath = Path.Combine(destinationDirectory, Path.GetFileName(sourcePath));
            if (!File.Exists(destinationPath))
                File.Copy(sourcePath, destinationPath);
        }

        foreach (var sourcePath in Directory.GetDirectories(sourceDirectory))
        {
            AddMissingFiles(sourcePath, Path.Combine(destinationDirectory, Path.GetFileName(sourcePath)));
        }
    }

    /// <summary>Move every top-level entry of a folder, except the skipped ones; if a move fails, the
    /// entries moved so far are moved back before the error is rethrown</summary>
    private static void MoveEntries(string sourceDirectory, string destinationDirectory, IReadOnlySet<string>? skippedEntryNames = null)
    {
        var movedEntryNames = new List<string>();
        try
        {
            foreach (var sourcePath in Directory.GetFileSystemEntries(sourceDirectory))
            {
                // Names are matched through the set's own comparer, and keptDirectoryNames is
                // case-insensitive.
                if (skippedEntryNames is not null && skippedEntryNames.Contains(Path.GetFileName(sourcePath)))
                    continue;

                MoveWithRetry(sourcePath, Path.Combine(destinationDirectory, Path.GetFileName(sourcePath)));
                movedEntryNames.Add(Path.GetFileName(sourcePath));
            }
        }
        catch (IOException)
        {
            // Move entries back the same way, so none lingers on the wrong side
            foreach (var movedName in movedEntryNames)
                MoveEntry(Path.Combine(destinationDirectory, movedName), Path.Combine(sourceDirectory, movedName));
            throw;
        }
    }

    // A file released by another process a moment later (antivirus, for example) would
    // otherwise fail the whole install — retry before giving up
    internal static void MoveWithRetry(string sourcePath, string destinationPath)
    {
        // Attempts 1 to 5 wait 1, 2, 3, 4 and 5 seconds, about 15 s in all. The sixth failure
        // throws an IOException, so callers only ever see IOException from here.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                MoveEntry(sourcePath, destinationPath);
                return;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 6)
            {
                Thread.Sleep(attempt * 1_000);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Name the processes holding the path, when they can be found
                var holders = OpenHandles.Under(sourcePath);
                var holderHint = holders.Count > 0
                    ? $"No se pudo mover {sourcePath}: lo tiene abierto {string.Join("; ", holders)}. Cierra esa ventana o programa y reintenta (si es explorer, reinicia el Explorador de Windows desde el Administrador de tareas)."
                    : $"No se pudo mover {sourcePath}: Windows no lo permitió ({ex.Message}). " +
                      "Suele ser una ventana del Explorador, una consola o un editor abierto en esa carpeta o en alguna de sus subcarpetas, o el antivirus revisando archivos. Ciérralos, espera unos segundos y reintenta.";
                throw new IOException(holderHint, ex);
            }
        }
    }

    private static void MoveEntry(string sourcePath, string destinationPath)
    {
        // Both moves fail when the destination already exists.
        if (Directory.Exists(sourcePath)) Directory.Move(sourcePath, destinationPath);
        else File.Move(sourcePath, destinationPath);
    }

    internal static string GetRootPrefix(ZipArchive zip)
    {
        // The prefix is the first entry's first path segment, kept only if every entry equals it
        // or starts with it. With "app/" and "app/bin/x.dll" the prefix is "app/". If the first
        // entry is "readme.txt", the candidate "readme.txt/" fails and the result is empty.
        if (zip.Entries.Count == 0) return string.Empty;
        var first = EntryName(zip.Entries[0]).Split('/')[0];
        if (string.IsNullOrEmpty(first)) return string.Empty;
        var prefix = first + "/";
        return zip.Entries.All(entry => EntryName(entry) == prefix || EntryName(entry).StartsWith(prefix)) ? prefix : string.Empty;
    }

    /// <summary>ZipFile.Open defaults to UTF-8, so CP437 is selected explicitly for the names stored without the
    /// UTF-8 flag, keeping their raw bytes; EntryName recovers the real names from them</summary>
    internal static ZipArchive OpenZip(string zipFilePath) => ZipFile.Open(zipFilePath, ZipArchiveMode.Read, Encoding.GetEncoding(437));

    // StrictUtf8 — throws on invalid UTF-8, so names that are not UTF-8 stay as CP437 decoded them
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal static string EntryName(ZipArchiveEntry entry)
    {
        var name = entry.FullName;
        var cp437 = Encoding.GetEncoding(437);
        // Re-encoding recovers the raw bytes of a name that was read as CP437. For example, stored
        // bytes C3 A9 read as "├⌐" come back as C3 A9 and decode as UTF-8 "é".
        var bytes = cp437.GetBytes(name);
        // Characters CP437 has no byte for mean the name was stored as UTF-8 and already decoded properly
        if (cp437.GetString(bytes) != name)
            return name.Replace('\\', '/');

        try
        {
            // Pure ASCII names come out the same either way. Backslashes become '/' so that prefix
            // matching and the trailing-'/' directory check work.
            return StrictUtf8.GetString(bytes).Replace('\\', '/');
        }
        catch (DecoderFallbackException)
        {
            return name.Replace('\\', '/');
        }
    }
}
