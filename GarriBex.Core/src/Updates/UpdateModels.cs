/*
 * Plain data holders for updates. UpdateInfo carries the outcome of an update check, including
 * whether a newer version exists, whether it is required, and where to download it. UpdatePlan
 * carries what an install step needs: target version, hash, install and working directories, the
 * executable to restart, and a desktop process id. String properties default to empty rather than
 * null.
 */
namespace GarriBex.Core.Updates;

public sealed class UpdateInfo
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string CurrentVersion { get; set; } = "";
    public bool Available { get; set; }
    public bool Required { get; set; }
    public string Version { get; set; } = "";
    public string Channel { get; set; } = "stable";
    public string Title { get; set; } = "";
    public string Changelog { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
}

public sealed class UpdatePlan
{
    /// <summary>
    /// The product name and restart executable have defaults, but the directories start empty and
    /// DesktopProcessId starts at 0 until set.
    /// </summary>
    public string ProductName { get; set; } = "GarriBex Studio";
    public string CurrentVersion { get; set; } = "";
    public string TargetVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Title { get; set; } = "";
    public string Changelog { get; set; } = "";
    public long SizeBytes { get; set; }
    public bool Required { get; set; }
    public string InstallDirectory { get; set; } = "";
    public string RestartExecutable { get; set; } = "GarriBexStudio.exe";
    public string WorkingDirectory { get; set; } = "";
    public int DesktopProcessId { get; set; }
}
