/*
 * Builds the object lists the web page receives for event rules, gifts and live events, and edits
 * the catalog-override list kept as one JSON setting. Rules and gifts both read that list through
 * LoadCatalogOverridesAsync. Rules use it to choose preview images by a "kind:model" key; gifts
 * use it to hide, rename or add entries on top of the gifts seen in history and in the live
 * session. Saving or deleting an override rewrites the whole setting, pushes the image change into
 * rules, then rebuilds catalog, gifts and rules so one reply carries fresh lists.
 * QueueCatalogCacheWarm filters image URLs sent by the page and starts at most one background
 * download pass at a time, guarded by the _catalogWarmRunning flag.
 */
using System.Linq;
using System.Text.Json;
using GarriBex.Core.Models;
using GarriBex.Core.Services;
using GarriBex.Infrastructure;
using GarriBex.Protocol;

namespace GarriBex.Desktop.Web;

public sealed partial class WebAppBridge : IDisposable
{
    /// <summary>
    /// Fills the preview map in layers, where a later write to the same key wins: catalog images
    /// first, then visible overrides. For example, a catalog entry of kind "model" and model
    /// "a_c_deer" with image X fills "model:a_c_deer" and "animal:a_c_deer" with X; a visible
    /// override of kind "animal" for that model with image Y then replaces only the second key.
    /// </summary>
    private async Task<object[]> BuildRulesAsync()
    {
        var overrides = await LoadCatalogOverridesAsync();
        // Keys compare ignoring case, so "Vehicle:Adder" and "vehicle:adder" share one entry.
        var previewMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _services.Catalog.GetSnapshot().Items.Where(x => !string.IsNullOrWhiteSpace(x.Model)))
        {
            // Only the first non-blank candidate is kept; catalog items without one add no key at
            // all.
            var image = _services.Catalog.ImageCandidates(item).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            if (string.IsNullOrWhiteSpace(image)) continue;
            previewMap[$"{item.Kind}:{item.Model}"] = image;
            // Models named with the "a_c_" prefix also get an "animal:" alias key, so actions that
            // name the same model under the animal kind find the same image.
            if (item.Kind.Equals("model", StringComparison.OrdinalIgnoreCase) && item.Model.StartsWith("a_c_", StringComparison.OrdinalIgnoreCase))
                previewMap[$"animal:{item.Model}"] = image;
        }
        // Hidden overrides, and overrides with a blank model or image, leave the catalog image in
        // place instead of clearing it.
        foreach (var item in overrides.Where(x => !x.Hidden && !string.IsNullOrWhiteSpace(x.Model) && !string.IsNullOrWhiteSpace(x.ImageUrl)))
            previewMap[$"{item.Kind}:{item.Model}"] = item.ImageUrl;
        var rules = await _services.Database.GetRulesAsync();
        // Rules scoped to "orbit" or "syndicate", in any letter case, are left out; a null
        // ModeScope matches neither string and is kept.
        var desktopRules = rules.Where(r => !string.Equals(r.ModeScope, "orbit", StringComparison.OrdinalIgnoreCase) && !string.Equals(r.ModeScope, "syndicate", StringComparison.OrdinalIgnoreCase));
        return BuildRuleDtos(desktopRules, previewMap);
    }

    /// <summary>
    /// Sorts by SortOrder and then Id, and the position in that order decides editorLocked. With
    /// RuleTriggerLimit 3 and five rules, positions 0 to 2 are editable and 3 and 4 are locked;
    /// every rule is locked when the "rules" feature is missing. triggerAllowed also needs the rule
    /// enabled and a valid lease. The policy calls receive the whole source again for every rule
    /// and every action, so source must be re-enumerable. Null Actions become an empty array.
    /// soundVolume is AudioVolume scaled to a percentage, so 0.8 becomes 80. previewMap may be null
    /// and is passed unchanged to ActionPreview.
    /// </summary>
    private object[] BuildRuleDtos(IEnumerable<EventRule> source, IReadOnlyDictionary<string, string>? previewMap = null) =>
        source.OrderBy(r => r.SortOrder).ThenBy(r => r.Id, StringComparer.OrdinalIgnoreCase).Select((r, index) => new
        {
            editorLocked = index >= _services.RuleTriggerLimit || !_services.Auth.HasFeature("rules"),
            triggerAllowed = r.Enabled && _services.Auth.AuthorizationLeaseValid && _services.Auth.HasFeature("rules") && EntitlementPolicy.IsTriggerAllowed(source, r.Id, _services.RuleTriggerLimit),
            id = r.Id,
            name = r.Name,
            platformId = r.PlatformId,
            gameId = r.GameId,
            modeKey = $"{r.GameId}:{r.ModeScope}",
            modeScope = r.ModeScope,
            enabled = r.Enabled,
            trigger = r.Trigger.ToString(),
            triggerKey = r.TriggerKey,
            triggerLabel = r.TriggerLabel,
            triggerImageUrl = r.TriggerImageUrl,
            triggerCoinValue = r.TriggerCoinValue,
            threshold = r.Threshold,
            coinMin = r.CoinMin,
            coinMax = r.CoinMax,
            audienceFilter = r.AudienceFilter.ToString(),
            audienceUsername = r.AudienceUsername,
            cooldownMs = r.CooldownMs,
            perUser = r.PerUser,
            oncePerStream = r.OncePerStream,
            sortOrder = r.SortOrder,
            overlayPreset = r.OverlayPreset,
            overlayAnimation = r.OverlayAnimation,
            overlayLayout = r.OverlayLayout,
            overlayWidth = r.OverlayWidth,
            overlayHeight = r.OverlayHeight,
            overlayOpacity = r.OverlayOpacity,
            overlayRadius = r.OverlayRadius,
            overlayTriggerScale = r.OverlayTriggerScale,
            overlayActionScale = r.OverlayActionScale,
            overlayQuantityScale = r.OverlayQuantityScale,
            overlayFontSize = r.OverlayFontSize,
            overlayFontFamily = r.OverlayFontFamily,
            overlayImageX = r.OverlayImageX,
            overlayImageY = r.OverlayImageY,
            overlayTextX = r.OverlayTextX,
            overlayTextY = r.OverlayTextY,
            overlayTriggerX = r.OverlayTriggerX,
            overlayTriggerY = r.OverlayTriggerY,
            overlayQuantityX = r.OverlayQuantityX,
            overlayQuantityY = r.OverlayQuantityY,
            overlayImageFit = r.OverlayImageFit,
            overlayBackgroundMode = r.OverlayBackgroundMode,
            overlayBackgroundImageUrl = r.OverlayBackgroundImageUrl,
            overlayBackgroundX = r.OverlayBackgroundX,
            overlayBackgroundY = r.OverlayBackgroundY,
            overlayBackgroundScale = r.OverlayBackgroundScale,
            overlayDecorImageUrl = r.OverlayDecorImageUrl,
            overlayDecorX = r.OverlayDecorX,
            overlayDecorY = r.OverlayDecorY,
            overlayDecorScale = r.OverlayDecorScale,
            overlayBackgroundColor = r.OverlayBackgroundColor,
            overlayTextColor = r.OverlayTextColor,
            overlayAccentColor = r.OverlayAccentColor,
            overlayShade = r.OverlayShade,
            overlayBlur = r.OverlayBlur,
            overlayShowName = r.OverlayShowName,
            triggerTypeLabel = TriggerTypeLabel(r.Trigger),
            triggerValueLabel = TriggerValueLabel(r),
            audienceLabel = AudienceLabel(r),
            triggerBadgeText = TriggerBadgeText(r),
            actions = (r.Actions ?? []).Select(a => new
            {
                editorLocked = (EntitlementPolicy.IsPremiumAction(a.Action) && !_services.HasPremiumActions) || !EntitlementPolicy.IsActionInAllowedTrigger(source, a.Id, _services.RuleTriggerLimit),
                id = a.Id,
                name = a.Name,
                action = a.Action,
                item = a.Item,
                quantity = a.Quantity,
                repeatCount = a.RepeatCount,
                intervalMs = a.IntervalMs,
                zone = a.Zone,
                delayMs = a.DelayMs,
                durationMs = a.DurationMs,
                chance = a.Chance,
                value = a.Value,
                parallel = a.Parallel,
                giftMultiplier = a.GiftMultiplier,
                repeatMultiplier = a.RepeatMultiplier,
                option = a.Option,
                team = a.Team,
                targetMode = a.TargetMode,
                placement = a.Placement,
                spinPower = a.SpinPower,
                radius = a.Radius,
                waveAmplitude = a.WaveAmplitude,
                waveSpeed = a.WaveSpeed,
                waveCount = a.WaveCount,
                persistent = a.Persistent,
                spawnAnchor = a.SpawnAnchor,
                spawnDistanceMeters = a.SpawnDistanceMeters,
                effectStyle = a.EffectStyle,
                effectScale = a.EffectScale,
                despawnEffect = a.DespawnEffect,
                obstacleStatic = a.ObstacleStatic,
                waveCenterMode = a.WaveCenterMode,
                waveWidthMeters = a.WaveWidthMeters,
                waveShape = a.WaveShape,
                waveDirection = a.WaveDirection,
                projectileSpreadMeters = a.ProjectileSpreadMeters,
                projectileIntervalMs = a.ProjectileIntervalMs,
                projectileHomingStrength = a.ProjectileHomingStrength,
                previewImageUrl = a.PreviewImageUrl,
                audioUrl = a.AudioUrl,
                audioVolume = a.AudioVolume,
                audioFadeInMs = a.AudioFadeInMs,
                audioFadeOutMs = a.AudioFadeOutMs,
                audioLoop = a.AudioLoop,
                audioDuck = a.AudioDuck,
                soundVolume = (int)Math.Round(a.AudioVolume * 100),
                mediaUrl = a.MediaUrl,
                mediaDurationMs = a.MediaDurationMs,
                mediaEnabled = a.MediaEnabled,
                spawnAheadPercent = a.SpawnAheadPercent,
                spawnHeightMeters = a.SpawnHeightMeters,
                spawnLateralOffsetMeters = a.SpawnLateralOffsetMeters,
                spawnSpeed = a.SpawnSpeed,
                spawnIntervalMs = a.SpawnIntervalMs,
                spawnDirection = a.SpawnDirection,
                spawnFollowPlayer = a.SpawnFollowPlayer,
                spawnRatePerSecond = a.SpawnRatePerSecond,
                spawnSpeedVariance = a.SpawnSpeedVariance,
                spawnBurstSize = a.SpawnBurstSize,
                spawnLateralVelocityVariance = a.SpawnLateralVelocityVariance,
                spawnVerticalVelocityVariance = a.SpawnVerticalVelocityVariance,
                spawnOrientation = a.SpawnOrientation,
                spawnYawDegrees = a.SpawnYawDegrees,
                spawnPitchDegrees = a.SpawnPitchDegrees,
                spawnAngleVarianceDegrees = a.SpawnAngleVarianceDegrees,
                spawnLongitudinalJitterMeters = a.SpawnLongitudinalJitterMeters,
                spawnLateralJitterMeters = a.SpawnLateralJitterMeters,
                actionKindLabel = ActionKindLabel(a.Action),
                actionPreview = ActionPreview(a, previewMap)
            }).ToArray()
        }).Cast<object>().ToArray();

    /// <summary>
    /// Merges three sources into one map keyed by gift identity: history, then the gifts of the
    /// live session, then visible gift overrides. A later write replaces the entry for the same
    /// identity, so live data replaces history and overrides replace both. The result lists
    /// current-live gifts first, then available ones, then the rest by name in the current culture,
    /// ignoring case.
    /// </summary>
    private async Task<object[]> BuildGiftsAsync()
    {
        var observed = await _services.Database.GetObservedGiftsAsync();
        var live = _services.Live.AvailableGifts;
        var overrides = await LoadCatalogOverridesAsync();
        // Identities of hidden gift overrides; blank identities are dropped so they cannot hide
        // anything.
        var hiddenIds = overrides.Where(x => x.Kind.Equals("gift", StringComparison.OrdinalIgnoreCase) && x.Hidden).Select(x => GiftIdentity(x.Model, x.Name)).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var map = new Dictionary<string, GiftCatalogDto>(StringComparer.OrdinalIgnoreCase);
        var state = new GiftCatalogState(hiddenIds, map);
        // The merged entry keeps the first FirstSeenAt already stored under the key and the later
        // of the two LastSeenAt values, while Coins and Name come from the gift merged last. For
        // example, a history entry seen last at T2 followed by a live entry with LastSeenAt T1 <
        // T2 keeps T2. Image candidates put the gift's own URL variants before catalog candidates,
        // drop blanks and case-insensitive duplicates, and the first one becomes ImageUrl, or ""
        // when there is none. A live gift is marked Available and CurrentLive and not Observed; a
        // history gift is the reverse.
        void MergeObservedGift(ObservedGift gift, bool isCurrentLive)
        {
            // Identity is the trimmed id, or the trimmed name when the id is blank; blank or
            // hidden identities are skipped.
            var key = GiftIdentity(gift.Id, gift.Name);
            if (key.Length == 0 || hiddenIds.Contains(key)) return;
            var candidates = DesktopCatalogResolver.GiftImages(gift.ImageUrl).Concat(_services.Catalog.GiftCandidates(gift.Id, gift.Name)).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            map[key] = new GiftCatalogDto
            {
                Id = key,
                Name = gift.Name,
                ImageUrl = candidates.FirstOrDefault() ?? "",
                ImageCandidates = candidates,
                Coins = gift.Coins,
                FirstSeenAt = map.TryGetValue(key, out var existing) ? existing.FirstSeenAt : gift.FirstSeenAt,
                LastSeenAt = map.TryGetValue(key, out existing) && existing.LastSeenAt > gift.LastSeenAt ? existing.LastSeenAt : gift.LastSeenAt,
                Source = isCurrentLive ? "tikfinity" : "history",
                Available = isCurrentLive,
                Observed = !isCurrentLive,
                CurrentLive = isCurrentLive
            };
        }
        // History goes oldest-first, so the most recent sighting of a gift is written last.
        foreach (var gift in observed.OrderBy(x => x.LastSeenAt)) this.MergeObservedGift(gift, false, ref state);
        // Live gifts come after history, so a gift present in both ends up flagged as current
        // live.
        foreach (var gift in live) this.MergeObservedGift(gift, true, ref state);
        // Only visible gift overrides are applied; each one replaces whatever entry is stored
        // under its identity and is marked Custom.
        foreach (var item in overrides.Where(x => x.Kind.Equals("gift", StringComparison.OrdinalIgnoreCase) && !x.Hidden))
        {
            var id = GiftIdentity(item.Model, item.Name);
            if (id.Length == 0) continue;
            map.TryGetValue(id, out var existing);
            // Candidate order is the override image, then the existing primary image, then the
            // fixed fallback, then the remaining existing candidates, with blanks and
            // case-insensitive duplicates removed; an override without its own image therefore
            // keeps the previous primary image.
            var images = new[] { item.ImageUrl, existing?.ImageUrl ?? "", "https://catalog.garribex.local/fallback/gift.svg" }.Concat(existing?.ImageCandidates ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // The name falls back from the trimmed override name to the existing name to the
            // identity, and Coins falls back from a positive override value to the existing value
            // to 0. With no existing entry, the lifted comparison of null against UpdatedAt is
            // false, so LastSeenAt takes UpdatedAt, and a custom-only gift is listed as available
            // but neither observed nor live.
            map[id] = new GiftCatalogDto
            {
                Id = id,
                Name = !string.IsNullOrWhiteSpace(item.Name) ? item.Name.Trim() : existing?.Name ?? id,
                ImageUrl = images.FirstOrDefault() ?? "",
                ImageCandidates = images,
                Coins = item.Coins > 0 ? item.Coins : existing?.Coins ?? 0,
                FirstSeenAt = existing?.FirstSeenAt ?? item.UpdatedAt,
                LastSeenAt = existing?.LastSeenAt > item.UpdatedAt ? existing.LastSeenAt : item.UpdatedAt,
                Source = "custom",
                Available = existing?.Available ?? true,
                Observed = existing?.Observed ?? false,
                CurrentLive = existing?.CurrentLive ?? false,
                Custom = true
            };
        }
        // Sorting on descending booleans puts true first: live gifts, then available ones, then
        // the rest.
        return map.Values.OrderByDescending(x => x.CurrentLive).ThenByDescending(x => x.Available).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).Cast<object>().ToArray();
    }

    /// <summary>
    /// The live gift list is refreshed before BuildGiftsAsync reads AvailableGifts, so the rebuilt
    /// list and the watching count both reflect the refresh.
    /// </summary>
    private async Task<object> RefreshGiftsAsync()
    {
        EnsureAuthorized();
        await _services.Live.RefreshGiftCatalogAsync();
        return new { gifts = await BuildGiftsAsync(), available = _services.Live.IsConnected, watching = _services.Live.AvailableGifts.Count };
    }

    /// <summary>
    /// Examples: (" 5655 ", "Rose") gives "5655"; (null, " Rose ") gives "Rose"; a blank id and a
    /// null name give "", which callers treat as no identity.
    /// </summary>
    private static string GiftIdentity(string? id, string? name) => string.IsNullOrWhiteSpace(id) ? (name ?? "").Trim() : id.Trim();

    /// <summary>
    /// Flattens each event into the shape the page reads; the enum Type goes out as its name, and
    /// gift is null for events that carry none. e.User is dereferenced directly, so every event
    /// needs a user.
    /// </summary>
    private object[] BuildLiveEventDtos(IEnumerable<LiveEvent> events) =>
        events.Select(e => new
        {
            id = e.Id,
            type = e.Type.ToString(),
            timestamp = e.Timestamp,
            user = new
            {
                uniqueId = e.User.UniqueId,
                nickname = e.User.Nickname,
                avatarUrl = e.User.AvatarUrl
            },
            gift = e.Gift == null ? null : new
            {
                id = e.Gift.Id,
                name = e.Gift.Name,
                imageUrl = e.Gift.ImageUrl,
                coins = e.Gift.Coins,
                amount = e.Gift.Amount,
                deltaAmount = e.Gift.DeltaAmount
            },
            likes = e.Likes,
            totalLikes = e.TotalLikes,
            interactionCount = e.InteractionCount,
            viewerCount = e.ViewerCount,
            comment = e.Comment
        }).Cast<object>().ToArray();

    /// <summary>
    /// A missing, blank, malformed or JSON-null setting yields an empty list, and any parse
    /// exception is swallowed. Callers receive their own list, change it and write it back whole.
    /// </summary>
    private async Task<List<EditableCatalogItem>> LoadCatalogOverridesAsync()
    {
        var json = await _services.Database.GetSettingAsync("catalog_overrides");
        try { return string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<EditableCatalogItem>>(json, _json) ?? []; }
        catch { return []; }
    }

    /// <summary>
    /// Normalises the item before checking it: Kind defaults to "vehicle" and is lowercased,
    /// Category defaults to "Personalizado", text fields are trimmed, and UpdatedAt is stamped in
    /// UTC. Every stored entry with the same kind and model, compared ignoring case, is removed and
    /// the new one is appended, so at most one entry per pair remains. Rule previews are updated
    /// before the lists are rebuilt, so the returned rules already show the new image.
    /// </summary>
    private async Task<object> SaveCatalogItemAsync(JsonElement payload)
    {
        EnsureAuthorized();
        // Throws InvalidOperationException when the payload has no "item" property or it
        // deserialises to null.
        if (!payload.TryGetProperty("item", out var raw)) throw new InvalidOperationException("Item inválido.");
        var item = JsonSerializer.Deserialize<EditableCatalogItem>(raw, _json) ?? throw new InvalidOperationException("Item inválido.");
        item.Kind = (item.Kind ?? "vehicle").Trim().ToLowerInvariant();
        // Kind must be one of six values; any other value throws before anything is stored.
        if (item.Kind is not ("vehicle" or "animal" or "prop" or "weapon" or "model" or "gift")) throw new InvalidOperationException("Tipo de biblioteca inválido.");
        item.Model = (item.Model ?? "").Trim();
        item.Name = (item.Name ?? "").Trim();
        item.Category = string.IsNullOrWhiteSpace(item.Category) ? "Personalizado" : item.Category.Trim();
        item.ImageUrl = (item.ImageUrl ?? "").Trim();
        item.UpdatedAt = DateTimeOffset.UtcNow;
        // Checked after trimming, so a whitespace-only name or model is rejected.
        if (string.IsNullOrWhiteSpace(item.Name) || string.IsNullOrWhiteSpace(item.Model)) throw new InvalidOperationException("Informe nome e ID/modelo.");
        var all = await LoadCatalogOverridesAsync();
        // The previous entry is captured before removal so its old image can be passed on;
        // LastOrDefault picks the newest of any duplicates.
        var previous = all.LastOrDefault(x => string.Equals(x.Kind, item.Kind, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Model, item.Model, StringComparison.OrdinalIgnoreCase));
        all.RemoveAll(x => string.Equals(x.Kind, item.Kind, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Model, item.Model, StringComparison.OrdinalIgnoreCase));
        all.Add(item);
        await _services.Database.SetSettingAsync("catalog_overrides", JsonSerializer.Serialize(all, _json));
        await PropagateCatalogImageToRulesAsync(item.Kind, item.Model, item.Name, item.ImageUrl, previous?.ImageUrl ?? "");
        return new { message = "Item salvo na biblioteca e previews sincronizados.", catalog = await BuildCatalogAsync(), gifts = await BuildGiftsAsync(), rules = await BuildRulesAsync() };
    }

    /// <summary>
    /// Removes every entry for the kind and model, ignoring case. When nothing matches, the setting
    /// is still rewritten unchanged and rules are left untouched; otherwise rules receive an empty
    /// new image along with the removed entry's old image.
    /// </summary>
    private async Task<object> DeleteCatalogItemAsync(string? kind, string? model)
    {
        var all = await LoadCatalogOverridesAsync();
        var previous = all.LastOrDefault(x => string.Equals(x.Kind, kind, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Model, model, StringComparison.OrdinalIgnoreCase));
        all.RemoveAll(x => string.Equals(x.Kind, kind, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Model, model, StringComparison.OrdinalIgnoreCase));
        await _services.Database.SetSettingAsync("catalog_overrides", JsonSerializer.Serialize(all, _json));
        if (previous != null) await PropagateCatalogImageToRulesAsync(kind, model, previous.Name, "", previous.ImageUrl ?? "");
        return new { message = "Personalização removida.", catalog = await BuildCatalogAsync(), gifts = await BuildGiftsAsync(), rules = await BuildRulesAsync() };
    }

    /// <summary>
    /// Reads at most 6000 entries. Each one needs a non-blank kind and model after
    /// SafeCatalogSegment and a "urls" array; from that array it keeps string URLs that pass
    /// IsTrustedCatalogImageUrl, removes case-insensitive duplicates and takes the first 4. Entries
    /// left with no URL are dropped. The method returns at once and the downloads run in the
    /// background.
    /// </summary>
    private object QueueCatalogCacheWarm(JsonElement payload)
    {
        var items = new List<CatalogCacheItem>();
        if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("items", out var raw) && raw.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in raw.EnumerateArray().Take(6000))
            {
                var kind = SafeCatalogSegment(GetString(entry, "kind"));
                var model = SafeCatalogSegment(GetString(entry, "model"));
                if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(model)) continue;
                if (!entry.TryGetProperty("urls", out var urls) || urls.ValueKind != JsonValueKind.Array) continue;
                var candidateUrls = urls.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString() ?? "")
                    .Where(IsTrustedCatalogImageUrl)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(4)
                    .ToArray();
                if (candidateUrls.Length > 0) items.Add(new CatalogCacheItem(kind, model, candidateUrls));
            }
        }
        // With nothing to queue it only reports whether a pass is already running, and starts
        // none.
        if (items.Count == 0) return new { queued = 0, running = Volatile.Read(ref _catalogWarmRunning) != 0 };
        // The 0-to-1 exchange lets exactly one pass start; a call made while a pass runs returns
        // queued 0, and its items are discarded rather than added to the running pass.
        if (Interlocked.CompareExchange(ref _catalogWarmRunning, 1, 0) != 0) return new { queued = 0, running = true };
        // Not awaited; the finally below clears the flag even when the pass throws, so a later
        // call can start a new one.
        _ = Task.Run(async () =>
        {
            try
            {
                var paths = new CatalogFilePathProvider(new CurrentProcessFileLocator());
                // One client serves the whole pass, with a 7-second limit on each request.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(7) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("Ramp/5.0 (+https://garribex.cc)");
                // At most 8 items are processed at the same time.
                using var gate = new SemaphoreSlim(8);
                async Task WarmPreviewFolderAsync(CatalogCacheItem item)
                {
                    await gate.WaitAsync();
                    try
                    {
                        var dir = paths.GetPreviewCacheDirectory(item.Kind, item.Model);
                        Directory.CreateDirectory(dir);
                        // A folder that already holds any file larger than 250 bytes counts as
                        // cached and is skipped.
                        var existing = Directory.EnumerateFiles(dir).Any(path => new FileInfo(path).Length > 250);
                        if (existing) return;
                        for (var index = 0; index < item.Urls.Length; index++)
                        {
                            try
                            {
                                using var response = await http.GetAsync(item.Urls[index]);
                                if (!response.IsSuccessStatusCode) continue;
                                var mediaType = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "";
                                // Only image media types are accepted, and SVG is rejected even
                                // though it is an image type.
                                if (!mediaType.StartsWith("image/") || mediaType.Contains("svg")) continue;
                                var bytes = await response.Content.ReadAsByteArrayAsync();
                                // Bodies of 250 bytes or fewer, or above 3,000,000 bytes, are
                                // skipped and the next URL is tried.
                                if (bytes.Length <= 250 || bytes.Length > 3_000_000) continue;
                                // JPEG, GIF, WebP and AVIF keep their own extension and any other
                                // image type is saved as .png. For example, a JPEG from URL index
                                // 1 is written as "external-01.jpg", and an existing file of that
                                // name is never overwritten.
                                var ext = mediaType switch { "image/jpeg" or "image/jpg" => ".jpg", "image/gif" => ".gif", "image/webp" => ".webp", "image/avif" => ".avif", _ => ".png" };
                                var file = Path.Combine(dir, $"external-{index:00}{ext}");
                                if (!File.Exists(file)) await File.WriteAllBytesAsync(file, bytes);
                            }
                            catch { }
                        }
                    }
                    finally { gate.Release(); }
                }
                // Downloads go through CacheCatalogImageAsync, the fuller copy, into the CatalogImages folder the
                // page reads through catalog.garribex.local; WarmPreviewFolderAsync above is the older copy, unused.
                var tasks = items.Select(async item => { await gate.WaitAsync(); try { await CacheCatalogImageAsync(item, CancellationToken.None); } finally { gate.Release(); } });
                // The pass ends, and the flag is cleared, only after every queued item has
                // finished.
                await Task.WhenAll(tasks);
            }
            finally { Interlocked.Exchange(ref _catalogWarmRunning, 0); }
        });
        // The reply counts the items handed to the new pass, not the images actually downloaded.
        return new { queued = items.Count, running = true };
    }
}
