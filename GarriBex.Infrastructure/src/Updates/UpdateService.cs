/*
 * Asks a remote endpoint whether a newer stable release exists and hands a valid release to a
 * separate updater process. CheckAsync keeps the last result in memory for five minutes per
 * current version and lets only one network check run at a time. It turns HTTP errors, timeouts
 * and other exceptions into an unavailable UpdateInfo, which is also exposed through Last.
 * LaunchUpdater copies the updater into a fresh runner folder, writes a JSON plan beside it and
 * starts that copy.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GarriBex.Core.Updates;
using GarriBex.Infrastructure.Logging;
using GarriBex.Infrastructure.Paths;

namespace GarriBex.Infrastructure.Updates;

public sealed class UpdateService
{
    /// <summary>
    /// One-slot gate: concurrent callers queue here, then usually hit the cached result in the
    /// second cache check.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HttpClient _http;
    private readonly AppPaths _paths;
    private readonly string _baseUrl;
    private UpdateInfo _last = new();
    /// <summary>
    /// MinValue makes the first call always miss the cache.
    /// </summary>
    private DateTimeOffset _lastChecked = DateTimeOffset.MinValue;

    public UpdateInfo Last => _last;

    public UpdateService(HttpClient http, AppPaths paths, string baseUrl)
    {
        _http = http;
        _paths = paths;
        // Null becomes empty and trailing slashes are removed, so joining with "/api/..." gives a
        // single slash.
        _baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
    }

    public async Task<UpdateInfo> CheckAsync(string currentVersion, bool force = false, CancellationToken ct = default)
    {
        // Lock-free fast path; the same test is repeated after taking the gate because a caller
        // that waited may find the result already refreshed.
        if (!force && DateTimeOffset.UtcNow - _lastChecked < TimeSpan.FromMinutes(5) && _last.CurrentVersion == currentVersion)
            return _last;
        await _gate.WaitAsync(ct);
        try
        {
            if (!force && DateTimeOffset.UtcNow - _lastChecked < TimeSpan.FromMinutes(5) && _last.CurrentVersion == currentVersion)
                return _last;
            var url = $"{_baseUrl}/api/v1/app/update.php?current={Uri.EscapeDataString(currentVersion)}&channel=stable";
            // Linked source fires on the caller's token or after 8 seconds; the filtered catch
            // below tells the two apart by checking ct.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            using var response = await _http.GetAsync(url, timeout.Token);
            if (!response.IsSuccessStatusCode)
            {
                // _lastChecked is not set on failure, so the next call queries the server again.
                _last = new UpdateInfo { CurrentVersion = currentVersion, Available = false, Message = $"Update service HTTP {(int)response.StatusCode}." };
                return _last;
            }
            var info = await response.Content.ReadFromJsonAsync<UpdateInfo>(Json, timeout.Token) ?? new UpdateInfo();
            // Falls back to the caller's version when the response omits it.
            info.CurrentVersion = string.IsNullOrWhiteSpace(info.CurrentVersion) ? currentVersion : info.CurrentVersion;
            if (info.Available)
            {
                // Suffixes are stripped before comparing, so "2.1.0-beta" against "2.1.0" gives
                // equal versions and clears Available; unparsable versions clear it too.
                if (!Version.TryParse(NormalizeVersion(info.Version), out _)
                    || !Version.TryParse(NormalizeVersion(currentVersion), out _)
                    || Version.Parse(NormalizeVersion(info.Version)) <= Version.Parse(NormalizeVersion(currentVersion)))
                    info.Available = false;
            }

            // These exceptions are caught by the general handler below, logged, and returned as an
            // unavailable result carrying the message.
            if (info.Available && (!Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out var downloadUri)
                                   || downloadUri.Scheme != Uri.UriSchemeHttps))
                throw new InvalidOperationException("A atualização publicada não possui uma URL HTTPS válida.");
            // Requires exactly 64 hex characters.
            if (info.Available && (info.Sha256?.Length != 64 || !info.Sha256.All(Uri.IsHexDigit)))
                throw new InvalidOperationException("A atualização publicada não possui SHA-256 válido.");
            _last = info;
            _lastChecked = DateTimeOffset.UtcNow;
            return info;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only on the 8-second timeout; caller cancellation inside the try falls to
            // the general handler instead.
            _last = new UpdateInfo { CurrentVersion = currentVersion, Available = false, Message = "Tempo limite ao verificar atualizações." };
            return _last;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Update", "Falha ao verificar atualização.", ex);
            _last = new UpdateInfo { CurrentVersion = currentVersion, Available = false, Message = ex.Message };
            return _last;
        }
        finally { _gate.Release(); }
    }

    public string LaunchUpdater(UpdateInfo info, string currentVersion)
    {
        // Guard: there must be a release to install.
        if (!info.Available) throw new InvalidOperationException("Nenhuma atualização disponível.");
        var updaterRoot = Path.Combine(AppContext.BaseDirectory, "updater");
        var updaterExe = Path.Combine(updaterRoot, "GarriBex.Updater.exe");
        if (!File.Exists(updaterExe))
            throw new FileNotFoundException("GarriBex Updater não foi encontrado. Repare a instalação do Studio.", updaterExe);
        // A new GUID-named folder per launch, so the updater runs from a copy outside the install
        // directory; every top-level GarriBex.Updater* file is copied, overwriting.
        var runner = Path.Combine(_paths.Updates, "runner-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(runner);
        foreach (var item in Directory.EnumerateFiles(updaterRoot, "GarriBex.Updater*", SearchOption.TopDirectoryOnly))
            File.Copy(item, Path.Combine(runner, Path.GetFileName(item)), true);
        // Includes this process's id and the executable to restart.
        var plan = new UpdatePlan
        {
            CurrentVersion = currentVersion,
            TargetVersion = info.Version,
            DownloadUrl = info.DownloadUrl,
            Sha256 = info.Sha256.ToLowerInvariant(),
            SizeBytes = info.SizeBytes,
            Required = info.Required,
            Title = info.Title,
            Changelog = info.Changelog,
            InstallDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
            RestartExecutable = "GarriBexStudio.exe",
            DesktopProcessId = Environment.ProcessId,
            WorkingDirectory = runner
        };
        var plan_file = Path.Combine(runner, "update-plan.json");
        File.WriteAllText(plan_file, JsonSerializer.Serialize(plan, Json));
        // The plan path is quoted so spaces survive; the process is not awaited and the plan path
        // is returned right away.
        _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(runner, "GarriBex.Updater.exe"), "--plan \"" + plan_file + "\"") { UseShellExecute = true, WorkingDirectory = runner });
        return plan_file;
    }

    /// <summary>
    /// Web defaults give camelCase names; reading also ignores case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Cuts at the first '-' or '+', e.g. "1.2.3+abc" gives "1.2.3"; a leading '-' (index 0) leaves
    /// the string whole.
    /// </summary>
    private static string NormalizeVersion(string value)
    {
        var raw = (value ?? "").Trim();
        var index = raw.IndexOfAny(new[] { '-', '+' });
        return index > 0 ? raw[..index] : raw;
    }
}
