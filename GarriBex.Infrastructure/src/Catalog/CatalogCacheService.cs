using System.Text.Json;
using GarriBex.Core.Configuration;
using GarriBex.Core.Models;
using GarriBex.Infrastructure.Logging;
using GarriBex.Infrastructure.Paths;

namespace GarriBex.Infrastructure.Catalog;

/// <summary>
/// Keeps the game catalog (built-in GameCatalog merged with the API catalog) and the local image
/// cache. The API snapshot is saved under AppPaths.Cache so the catalog works offline, and images
/// are stored as CatalogImages/&lt;kind&gt;/&lt;model&gt;.&lt;ext&gt;, the layout the WebView maps to
/// https://catalog.garribex.local/ and the overlay serves under /catalog-cache/.
/// </summary>
public sealed class CatalogCacheService
{
    public const string LocalImageOrigin = "https://catalog.garribex.local";
    private const string CatalogPath = "/api/v1/catalog.php";

    // Same order the desktop bridge checks, so a thumbnail it wrote is found here too.
    private static readonly string[] ImageExtensions = [".webp", ".png", ".jpg", ".jpeg"];
    // A snapshot younger than this is not fetched again unless forced.
    private static readonly TimeSpan FreshFor = TimeSpan.FromHours(6);
    // A snapshot older than this is reported as stale.
    private static readonly TimeSpan StaleAfter = TimeSpan.FromHours(24);
    // After a failed fetch, unforced refreshes wait this long before trying again.
    private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly AppPaths _paths;
    private readonly AppSettings _settings;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<CatalogSourceItem> _builtin;
    // Only the API part is kept here and on disk; the built-in entries are merged in on publish
    // so a new app version's GameCatalog always applies.
    private CatalogSnapshot? _remote;
    private CatalogSnapshot _snapshot;
    private DateTimeOffset _lastAttempt = DateTimeOffset.MinValue;

    private string SnapshotPath => Path.Combine(_paths.Cache, "catalog-snapshot.json");

    public CatalogCacheService(AppPaths paths, AppSettings settings, HttpClient http)
    {
        _paths = paths;
        _settings = settings;
        _http = http;
        _builtin = BuiltinItems();
        _snapshot = Compose(null, "fallback", stale: false);
    }

    /// <summary>
    /// Loads the snapshot saved by the last successful refresh (the built-in catalog alone when
    /// there is none or it is unreadable), then refreshes from the API in the background so
    /// startup never waits on the network.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        Directory.CreateDirectory(_paths.CatalogImages);
        var cached = await ReadCachedSnapshotAsync(ct);
        if (cached is not null)
        {
            _remote = cached;
            Volatile.Write(ref _snapshot, Compose(cached, "cached", DateTimeOffset.UtcNow - cached.UpdatedAt > StaleAfter));
            AppLogger.Info("Catalog", $"Catálogo carregado do cache local ({cached.Items.Count} itens).");
        }
        _ = Task.Run(() => RefreshAsync(false, CancellationToken.None), CancellationToken.None);
    }

    /// <summary>
    /// Fetches the catalog from the API and saves it. Without force, a recent snapshot or a recent
    /// failed attempt skips the request. A failure keeps the current catalog and marks it stale;
    /// only cancellation by the caller is thrown.
    /// </summary>
    public async Task RefreshAsync(bool force, CancellationToken ct = default)
    {
        if (!force && !IsRefreshDue()) return;
        await _gate.WaitAsync(ct);
        try
        {
            // Checked again inside the gate: a refresh that finished while this one waited counts.
            if (!force && !IsRefreshDue()) return;
            _lastAttempt = DateTimeOffset.UtcNow;
            var endpoint = (_settings.ApiBaseUrl ?? "").Trim().TrimEnd('/') + CatalogPath;
            var remote = await FetchAsync(endpoint, ct);
            await SaveCachedSnapshotAsync(remote, ct);
            _remote = remote;
            Volatile.Write(ref _snapshot, Compose(remote, "online", stale: false));
            AppLogger.Info("Catalog", $"Catálogo atualizado pela API ({remote.Items.Count} itens).");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Catalog", "Falha ao atualizar o catálogo; mantendo a versão local.", ex);
            var current = Volatile.Read(ref _snapshot);
            Volatile.Write(ref _snapshot, Compose(_remote, current.Status, stale: true));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The published snapshot is replaced, never changed, so callers can read it without locking.
    /// </summary>
    public CatalogSnapshot GetSnapshot() => Volatile.Read(ref _snapshot);

    /// <summary>
    /// The cached local image first, when there is one, then the item's own image URLs.
    /// </summary>
    public IReadOnlyList<string> ImageCandidates(CatalogSourceItem item)
    {
        if (item is null) return [];
        var local = ResolveCachedImageUrl(item.Kind, item.Model);
        return new[] { local }
            .Concat(item.ImageCandidates ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Local URLs of the gift images already cached under the gift's id or name; empty when none
    /// is cached yet.
    /// </summary>
    public IReadOnlyList<string> GiftCandidates(string? id, string? name) =>
        GiftKeys(id, name)
            .Select(key => CachedImageUrl("gift", key))
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The cached local copy when there is one, otherwise the gift's original URL (or "").
    /// </summary>
    public string ResolveGiftImageUrl(ObservedGift gift)
    {
        if (gift is null) return "";
        return GiftCandidates(gift.Id, gift.Name).FirstOrDefault() ?? (gift.ImageUrl ?? "").Trim();
    }

    /// <summary>
    /// https://catalog.garribex.local/&lt;kind&gt;/&lt;model&gt;.&lt;ext&gt; when the image is on
    /// disk, otherwise "". Animal and "a_c_" player models share images, so each falls back to the
    /// other's folder.
    /// </summary>
    public string ResolveCachedImageUrl(string? category, string? item)
    {
        var kind = Segment(category);
        var model = Segment(item);
        if (kind.Length == 0 || model.Length == 0) return "";
        var url = CachedImageUrl(kind, model);
        if (url.Length > 0) return url;
        if (kind == "animal") return CachedImageUrl("model", model);
        if (kind == "model" && model.StartsWith("a_c_", StringComparison.Ordinal)) return CachedImageUrl("animal", model);
        return "";
    }

    /// <summary>
    /// Downloads the gift's image into CatalogImages/gift/&lt;id&gt;.&lt;ext&gt; unless it is already
    /// cached. Failures are logged and swallowed so one bad image does not stop a batch; only
    /// cancellation is thrown.
    /// </summary>
    public async Task CacheGiftImageAsync(ObservedGift gift, CancellationToken ct)
    {
        if (gift is null) return;
        var key = GiftKeys(gift.Id, gift.Name).FirstOrDefault();
        var url = (gift.ImageUrl ?? "").Trim();
        if (key is null || !IsWebUrl(url)) return;
        if (CachedImageUrl("gift", key).Length > 0) return;
        try
        {
            await DownloadImageAsync("gift", key, url, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            AppLogger.Info("Catalog.Gifts", $"Miniatura do presente {key} indisponível: {ex.GetType().Name}.");
        }
    }

    private bool IsRefreshDue()
    {
        var now = DateTimeOffset.UtcNow;
        if (now - _lastAttempt < RetryAfter) return false;
        var current = Volatile.Read(ref _snapshot);
        return current.Status == "fallback" || now - current.UpdatedAt >= FreshFor;
    }

    private async Task<CatalogSnapshot> FetchAsync(string endpoint, CancellationToken ct)
    {
        if (!IsWebUrl(endpoint)) throw new InvalidOperationException("Endereço da API do catálogo inválido.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await _http.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Catálogo HTTP {(int)response.StatusCode}.");
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        var payload = await JsonSerializer.DeserializeAsync<CatalogSnapshot>(stream, Json, timeout.Token)
            ?? throw new InvalidDataException("Catálogo remoto vazio.");
        var remote = Sanitize(payload, DateTimeOffset.UtcNow);
        // An empty answer would wipe a good cache, so it counts as a failure.
        if (remote.Items.Count == 0) throw new InvalidDataException("Catálogo remoto sem itens válidos.");
        remote.Sources.TryAdd("api", endpoint);
        return remote;
    }

    /// <summary>
    /// Cleans an API or disk snapshot: one entry per kind and model through CatalogSnapshotTools,
    /// only http(s) links and images, and "api" as the source of entries that name none.
    /// </summary>
    private static CatalogSnapshot Sanitize(CatalogSnapshot source, DateTimeOffset updatedAt)
    {
        var items = (source.Items ?? [])
            .Where(x => x is not null)
            .Select(x => new CatalogSourceItem
            {
                Kind = x.Kind ?? "",
                Model = x.Model ?? "",
                Name = x.Name ?? "",
                Category = x.Category ?? "",
                Description = x.Description ?? "",
                ExternalUrl = IsWebUrl(x.ExternalUrl) ? x.ExternalUrl.Trim() : "",
                ImageCandidates = (x.ImageCandidates ?? []).Where(IsWebUrl).ToList(),
                // A missing "source" deserializes as the class default "builtin".
                Source = string.IsNullOrWhiteSpace(x.Source) || x.Source.Equals("builtin", StringComparison.OrdinalIgnoreCase) ? "api" : x.Source
            });
        return new CatalogSnapshot
        {
            UpdatedAt = updatedAt,
            Status = "online",
            // Rebuilt so the comparer ignores case again, which deserialization drops.
            Sources = (source.Sources ?? new Dictionary<string, string>())
                .Where(x => !string.IsNullOrWhiteSpace(x.Key) && x.Value is not null)
                .GroupBy(x => x.Key.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.Last().Value, StringComparer.OrdinalIgnoreCase),
            Items = CatalogSnapshotTools.MergeAll(items)
        };
    }

    private CatalogSnapshot Compose(CatalogSnapshot? remote, string status, bool stale) => new()
    {
        UpdatedAt = remote?.UpdatedAt ?? default,
        Status = remote is null ? "fallback" : status,
        Stale = stale,
        Sources = new Dictionary<string, string>(remote?.Sources ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
        // API entries come after the built-in ones, so their names and texts win.
        Items = CatalogSnapshotTools.MergeAll(_builtin, remote?.Items ?? [])
    };

    private async Task<CatalogSnapshot?> ReadCachedSnapshotAsync(CancellationToken ct)
    {
        try
        {
            if (!File.Exists(SnapshotPath)) return null;
            await using var stream = File.OpenRead(SnapshotPath);
            var stored = await JsonSerializer.DeserializeAsync<CatalogSnapshot>(stream, Json, ct);
            if (stored is null) return null;
            var snapshot = Sanitize(stored, stored.UpdatedAt);
            return snapshot.Items.Count > 0 ? snapshot : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            AppLogger.Warning("Catalog", "Cache do catálogo ilegível; usando o catálogo embutido.");
            return null;
        }
    }

    private async Task SaveCachedSnapshotAsync(CatalogSnapshot snapshot, CancellationToken ct)
    {
        Directory.CreateDirectory(_paths.Cache);
        // Written beside the target and moved over it, so a crash never leaves half a file.
        var temp = SnapshotPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                await JsonSerializer.SerializeAsync(output, snapshot, Json, ct);
            File.Move(temp, SnapshotPath, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// Stores one image as CatalogImages/&lt;kind&gt;/&lt;key&gt;.&lt;ext&gt;, the extension taken from
    /// the content type as the desktop bridge does for its thumbnails.
    /// </summary>
    private async Task DownloadImageAsync(string kind, string key, string url, CancellationToken ct)
    {
        var folder = Path.Combine(_paths.CatalogImages, kind);
        Directory.CreateDirectory(folder);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await _http.GetAsync(url, timeout.Token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Imagem HTTP {(int)response.StatusCode}.");
        var extension = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() switch
        {
            "image/webp" => ".webp",
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            _ => throw new InvalidDataException("Formato de imagem não suportado.")
        };
        var bytes = await response.Content.ReadAsByteArrayAsync(timeout.Token);

        var temp = Path.Combine(folder, "." + key + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await File.WriteAllBytesAsync(temp, bytes, timeout.Token);
            File.Move(temp, Path.Combine(folder, key + extension), overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    private string CachedImageUrl(string kind, string key)
    {
        foreach (var extension in ImageExtensions)
        {
            if (File.Exists(Path.Combine(_paths.CatalogImages, kind, key + extension)))
                return $"{LocalImageOrigin}/{kind}/{Uri.EscapeDataString(key + extension)}";
        }
        return "";
    }

    /// <summary>
    /// The id first, then the name, as file-safe keys; blank ones are left out.
    /// </summary>
    private static IEnumerable<string> GiftKeys(string? id, string? name) =>
        new[] { Segment(id), Segment(name) }.Where(x => x.Length > 0).Distinct(StringComparer.Ordinal);

    /// <summary>
    /// Lower case, keeping only letters, digits, '-' and '_' (the rule the desktop bridge uses for
    /// its thumbnails), so a value can never leave its folder.
    /// </summary>
    private static string Segment(string? value) =>
        new((value ?? "").Trim().ToLowerInvariant().Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());

    private static bool IsWebUrl(string? value) =>
        Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    private static List<CatalogSourceItem> BuiltinItems()
    {
        static IEnumerable<CatalogSourceItem> Map(string kind, IEnumerable<CatalogItem> items) => items.Select(x => new CatalogSourceItem
        {
            Kind = kind,
            Model = x.Model,
            Name = x.Name,
            Category = x.Category,
            Description = x.Description,
            Source = "builtin"
        });
        return CatalogSnapshotTools.MergeAll(
            Map("vehicle", GameCatalog.Vehicles),
            Map("animal", GameCatalog.Animals),
            Map("model", GameCatalog.PlayerModels),
            Map("prop", GameCatalog.Props),
            Map("weapon", GameCatalog.Weapons));
    }
}
