namespace EtwMonitor.Desktop.Services;

/// <summary>
/// On-demand checks of this machine offered by the AI insights card and page
/// </summary>
public enum DiagnosticActionType
{
    CheckFreeDiskSpace,
    ScanFolderForLargeFiles
}

/// <summary>
/// What a diagnostic found: a one-line summary, the detail lines, and how much attention it needs
/// </summary>
public class DiagnosticResult
{
    /// <summary>False when the check could not run, e.g. the folder to scan does not exist.</summary>
    public bool Success { get; init; }
    public string Summary { get; init; } = string.Empty;
    public string Details { get; init; } = string.Empty;
    public InsightSeverity Severity { get; init; }
}

/// <summary>
/// Runs the diagnostics on this machine: the free space of its fixed drives, and a scan of a
/// folder tree for large files.
/// </summary>
public class DiagnosticsService
{
    /// <summary>Files of at least this size count as large.</summary>
    public const long LargeFileBytes = 100L * 1024 * 1024;
    private const int MaxFilesListed = 20;

    public Task<DiagnosticResult> RunActionAsync(DiagnosticActionType action, string? target = null)
    {
        return Task.Run(() =>
        {
            try
            {
                return action == DiagnosticActionType.CheckFreeDiskSpace
                    ? CheckFreeDiskSpace()
                    : ScanFolderForLargeFiles(target ?? string.Empty);
            }
            catch (Exception ex)
            {
                return new DiagnosticResult { Summary = $"{action} failed", Details = ex.Message };
            }
        });
    }

    private static DiagnosticResult CheckFreeDiskSpace()
    {
        var drives = DriveInfo.GetDrives()
            .Where(d => d.IsReady && d.DriveType == DriveType.Fixed && d.TotalSize > 0)
            .Select(d => (d.Name, Free: d.AvailableFreeSpace, Total: d.TotalSize, Percent: 100.0 * d.AvailableFreeSpace / d.TotalSize))
            .ToList();
        if (drives.Count == 0)
        {
            return new DiagnosticResult { Summary = "No fixed drives found" };
        }

        // The fullest drive decides the rating.
        var lowest = drives.MinBy(d => d.Percent);
        return new DiagnosticResult
        {
            Success = true,
            Summary = $"{FormatSize(lowest.Free)} free on {lowest.Name} ({lowest.Percent:F0}%)",
            Details = string.Join("\n", drives.Select(d => $"{d.Name}: {FormatSize(d.Free)} free of {FormatSize(d.Total)} ({d.Percent:F1}% free)")),
            Severity = lowest.Percent < 10 ? InsightSeverity.High : lowest.Percent < 20 ? InsightSeverity.Medium : InsightSeverity.Low
        };
    }

    private static DiagnosticResult ScanFolderForLargeFiles(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return new DiagnosticResult
            {
                Summary = $"Folder not found: {folder}",
                Details = $"{folder} does not exist on this machine, so nothing was scanned."
            };
        }

        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var scanned = 0;
        var large = new List<FileInfo>();
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", options))
        {
            scanned++;
            if (file.Length >= LargeFileBytes) large.Add(file);
        }

        var listed = large.OrderByDescending(f => f.Length).Take(MaxFilesListed).ToList();
        var details = $"Scanned {scanned:N0} files; {large.Count} of at least {FormatSize(LargeFileBytes)}.";
        details += string.Concat(listed.Select(f => $"\n{FormatSize(f.Length),10}  {f.FullName}"));
        if (large.Count > listed.Count) details += $"\n... and {large.Count - listed.Count} more";
        return new DiagnosticResult
        {
            Success = true,
            Summary = large.Count == 0
                ? $"No large files in {folder}"
                : $"{large.Count} large file{(large.Count == 1 ? "" : "s")} in {folder} ({FormatSize(large.Sum(f => f.Length))})",
            Details = details,
            Severity = large.Count == 0 ? InsightSeverity.Low : InsightSeverity.Medium
        };
    }

    private static string FormatSize(long bytes) =>
        bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):F1} GB" : $"{bytes / (double)(1L << 20):F0} MB";
}
