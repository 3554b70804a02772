/*
 * Finds which other processes have files or folders open under a given path. It reads the
 * system-wide handle table, duplicates each candidate handle into this process and asks for its
 * final path. ReadHandleTable snapshots the table, and FileTypeIndex learns which object-type
 * index means "file" from a handle this process opened itself. Under then filters, resolves and
 * matches entries, closing every duplicated and process handle it opened. Results are readable
 * "name (PID n): path" strings.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Bootstrapper.Infrastructure;

public static class OpenHandles
{
    private const int SystemExtendedHandleInformation = 64;
    private const int StatusInfoLengthMismatch = -1073741820;
    private const uint ProcessDuplicateHandle = 0x0040;
    private const uint DuplicateSameAccess = 0x0000_0002;
    private const uint FileTypeDisk = 0x0000_0001;

    [DllImport("ntdll.dll")] private static extern int NtQuerySystemInformation(int informationClass, nint buffer, int bufferLength, out int returnLength);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint desiredAccess, bool inheritHandle, int processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DuplicateHandle(nint sourceProcess, nint sourceHandle, nint targetProcess, out nint targetHandle, uint desiredAccess, bool inheritHandle, uint options);
    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll")] private static extern uint GetFileType(nint fileHandle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(nint fileHandle, StringBuilder filePath, uint filePathLength, uint flags);

    /// <summary>
    /// This is the layout of one entry in the returned table. Field order and sizes must match the
    /// buffer, because entries are read at a fixed stride.
    /// </summary>
    private struct HandleEntry
    {
        public nint Object;
        public nint ProcessId;
        public nint HandleValue;
        public uint GrantedAccess;
        public ushort CreatorBackTraceIndex;
        public ushort ObjectTypeIndex;
        public uint HandleAttributes;
        public uint Reserved;
    }

    /// <summary>Processes (other than this installer) holding a handle to a file or folder inside folderPath.</summary>
    public static List<string> Under(string folderPath)
    {
        // The path is normalised to a full path without a trailing separator, so the prefix test
        // below compares like with like.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
        // The process image itself, opened with the same shared access as Environment.ProcessPath: its (process, handle) pair is
        // in the system handle table, and its file-type index identifies the "File" objects to filter on.
        using var ownImage = File.OpenHandle(Environment.ProcessPath!, FileMode.Open, FileAccess.Read, FileShare.Read,
                                             FileOptions.None, 0);
        var handleEntries = ReadHandleTable();
        // This is null when this process's own entry isn't found, for example in an empty table.
        // In that case no type filtering is done, and every entry is duplicated and checked by
        // GetFileType.
        var fileTypeIndex = FileTypeIndex(handleEntries, ownImage.DangerousGetHandle());
        var ownId = Environment.ProcessId;

        // Holds one process handle per PID, including failed zero opens, so each process is opened
        // at most once.
        var processHandles = new Dictionary<int, nint>();
        var found = new List<string>();
        try
        {
            foreach (var entry in handleEntries)
            {
                // Skip our own handles, and PID 0/0x4 ("Idle"/"System"), whose handles can't be opened on the machine.
                var processId = (int)entry.ProcessId;
                if (processId == ownId || processId <= 4)
                    continue;
                if (fileTypeIndex is { } fileType && entry.ObjectTypeIndex != fileType)
                    continue;

                if (!processHandles.TryGetValue(processId, out var processHandle))
                    processHandles[processId] = processHandle = OpenProcess(ProcessDuplicateHandle, false, processId);
                // Processes that refuse the open or the duplication are skipped silently.
                if (processHandle == nint.Zero || !DuplicateHandle(processHandle, entry.HandleValue, GetCurrentProcess(), out var localHandle, 0, false, DuplicateSameAccess))
                    continue;
                try
                {
                    if (GetFileType(localHandle) != FileTypeDisk)
                        continue; // a pipe/socket/device whose name query could hang
                    var path = new StringBuilder(1024);
                    if (GetFinalPathNameByHandle(localHandle, path, (uint)path.Capacity, 0) == 0)
                        continue;
                    // Removes the \\?\ prefix that GetFinalPathNameByHandle returns, so the path
                    // compares with the normalised folder.
                    var openPath = path.ToString().Replace(@"\\?\", string.Empty);
                    // Matching the folder itself or the folder plus a separator keeps C:\App from
                    // matching C:\AppData\x.
                    if (openPath.Equals(folder, StringComparison.OrdinalIgnoreCase)
                        || openPath.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add($"{ProcessName(processId)} (PID {processId}): {openPath}");
                    }
                }
                finally
                {
                    CloseHandle(localHandle);
                }
            }
        }
        finally
        {
            foreach (var processHandle in processHandles.Values.Where(processHandle => processHandle != nint.Zero))
                CloseHandle(processHandle);
        }
        // Distinct collapses several handles that one process holds on the same path.
        return found.Distinct().ToList();
    }

    private static List<HandleEntry> ReadHandleTable()
    {
        // The buffer starts at 16 MB (1 << 24). On a length mismatch it is reallocated to the
        // reported size plus 1 MB, and the query repeats because the table can grow between calls.
        var bufferLength = 1 << 24;
        var buffer = Marshal.AllocHGlobal(bufferLength);
        try
        {
            int result;
            while ((result = NtQuerySystemInformation(SystemExtendedHandleInformation, buffer, bufferLength, out var returnLength)) == StatusInfoLengthMismatch)
            {
                Marshal.FreeHGlobal(buffer);
                bufferLength = returnLength + (1 << 20);
                buffer = Marshal.AllocHGlobal(bufferLength);
            }
            // Any other failure yields an empty list, so Under then reports nothing.
            if (result != 0) // no privilege (the installer normally runs as Administrator)
                return [];

            // The buffer starts with a two-pointer-size header whose first field is the entry
            // count, and entries follow at a fixed stride.
            var count = (long)Marshal.ReadIntPtr(buffer);
            var entrySize = Marshal.SizeOf<HandleEntry>();
            var entries = new List<HandleEntry>((int)count);
            for (var i = 0L; i < count; i++)
                entries.Add(Marshal.PtrToStructure<HandleEntry>(buffer + nint.Size * 2 + (nint)(i * entrySize)));
            return entries;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>The OS's type index of the "File" object type (taken from this process's own handle list).</summary>
    private static ushort? FileTypeIndex(List<HandleEntry> handleEntries, nint ownHandleValue)
    {
        foreach (var entry in handleEntries)
            if ((int)entry.ProcessId == Environment.ProcessId && entry.HandleValue == ownHandleValue)
                return entry.ObjectTypeIndex;
        return null;
    }

    private static string ProcessName(int processId)
    {
        // A process that has exited or can't be queried is shown as "?".
        try { return Process.GetProcessById(processId).ProcessName; }
        catch { return "?"; }
    }
}
