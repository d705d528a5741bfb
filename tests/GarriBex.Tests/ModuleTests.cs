/*
 * Runs the interactive module service against a fresh database in a unique temp folder. Each test
 * saves rule configs as JSON, selects a scope, posts live events, then polls the service snapshot
 * until the expected player or notice appears. InitializeAsync creates the database before
 * starting the service, so every test begins with a running service. DisposeAsync disposes the
 * service and deletes the folder. Two tests also start an overlay server on a free loopback port
 * to read the same state over HTTP.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using GarriBex.Core.Models;
using GarriBex.Infrastructure.Data;
using GarriBex.Infrastructure.Overlay;
using GarriBex.Infrastructure.Paths;
using GarriBex.Infrastructure.Runtime;

namespace GarriBex.Tests;

public sealed class ModuleTests : IAsyncLifetime
{
    /// <summary>
    /// A new GUID per test instance gives every test its own database, so saved configs never leak
    /// between tests.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "garribex-modules-" + Guid.NewGuid().ToString("N"));
    private AppDatabase _db = null!;
    private InteractiveModuleService _modules = null!;

    public async Task InitializeAsync()
    {
        _db = new AppDatabase(new AppPaths(_root));
        // The database must be initialized before the service starts, because the service reads
        // from it during its own InitializeAsync.
        await _db.InitializeAsync();
        _modules = await StartModulesAsync();
    }

    public async Task DisposeAsync()
    {
        await _modules.DisposeAsync();
        // Any failure to delete the folder is swallowed, so cleanup trouble never turns a passing
        // test into a failure.
        try { Directory.Delete(_root, true); } catch { }
    }

    // Joined as AppServices does, with the delegates of an active licence.
    private async Task<InteractiveModuleService> StartModulesAsync()
    {
        // The limits are delegates, so the service reads the current value each time it needs one;
        // here they return fixed values.
        var modules = new InteractiveModuleService(_db) { Authorized = () => true, TriggerLimit = () => 100, ActionLimit = () => 10 };
        await modules.InitializeAsync();
        return modules;
    }

    /// <summary>
    /// Wraps the arguments as { config: { scope, rules } }, the shape SaveAsync reads.
    /// </summary>
    private Task SaveAsync(string scope, params object[] rules) =>
        _modules.SaveAsync(JsonSerializer.SerializeToElement(new { config = new { scope, rules } }));

    /// <summary>
    /// Only Gift rules get the trigger key "Rose", which matches the gift name built by Event. Each
    /// rule carries one action whose id is the rule id plus "-a".
    /// </summary>
    private static object Rule(string id, string trigger, string action, double value) =>
        new { id, trigger, triggerKey = trigger == "Gift" ? "Rose" : "", actions = new[] { new { id = id + "-a", action, value } } };

    /// <summary>
    /// Id, unique id and nickname all take the given name, so tests can look the player up by that
    /// name. A gift is attached only to Gift events.
    /// </summary>
    private static LiveEvent Event(LiveEventType type, string user) => new()
    {
        Type = type,
        User = new LiveUser { Id = user, UniqueId = user, Nickname = user },
        Gift = type == LiveEventType.Gift ? new LiveGift { Id = "5655", Name = "Rose", Coins = 1, Amount = 1, DeltaAmount = 1 } : null
    };

    private static JsonElement Snapshot(InteractiveModuleService modules, string scope) =>
        JsonSerializer.SerializeToElement(modules.Snapshot(scope));

    /// <summary>
    /// Polls every 50 ms for up to 10 seconds. After the deadline it returns the last value instead
    /// of throwing, so the asserts that follow report what went wrong.
    /// </summary>
    private static async Task<JsonElement> UntilAsync(Func<JsonElement> read, Func<JsonElement, bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            var value = read();
            if (done(value) || DateTime.UtcNow > until) return value;
            await Task.Delay(50);
        }
    }

    private async Task<JsonElement> FetchStateAsync(string channel)
    {
        // Port 0 makes the OS pick a free port. The listener is stopped at once so the overlay
        // server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        // The overlay reads snapshots through the test's own service, so the HTTP response
        // reflects the same state as Snapshot.
        await using var overlay = new OverlayServer(new AppPaths(_root), port) { ModuleSnapshot = _modules.Snapshot };
        await overlay.StartAsync();
        using var http = new HttpClient();
        // Clone detaches the root element from the parsed document before it is returned.
        return JsonDocument.Parse(await http.GetStringAsync(overlay.BaseUrl + "/modules/state/" + channel)).RootElement.Clone();
    }

    /// <summary>
    /// A value that is not an array, such as a missing list, counts as not containing the entry.
    /// </summary>
    private static bool Has(JsonElement list, string property, string value) =>
        list.ValueKind == JsonValueKind.Array && list.EnumerateArray().Any(x => x.GetProperty(property).GetString() == value);

    [Fact]
    public async Task Saved_config_persists_and_is_listed_under_configs()
    {
        await SaveAsync("minigames:cells", Rule("grow", "Gift", "mini.mass", 10));
        // A second service over the same database proves the config was persisted rather than only
        // held in memory.
        await using var reopened = await StartModulesAsync();

        var settings = JsonSerializer.SerializeToElement(reopened.Settings());
        var cells = settings.GetProperty("configs").EnumerateArray().Single(x => x.GetProperty("scope").GetString() == "minigames:cells");
        // Rule ids are stored with the scope as a prefix, so "grow" under "minigames:cells"
        // becomes "minigames:cells/grow".
        Assert.Equal("minigames:cells/grow", cells.GetProperty("rules")[0].GetProperty("id").GetString());
        // The list also holds a scope this test never saved.
        Assert.Contains(settings.GetProperty("configs").EnumerateArray(), x => x.GetProperty("scope").GetString() == "roblox:aura");
    }

    [Fact]
    public async Task Minigame_join_adds_player_and_gift_runs_its_action_in_snapshot_and_overlay()
    {
        await SaveAsync("minigames:snakes", Rule("join", "Join", "mini.spawn", 0), Rule("rose", "Gift", "mini.mass", 60), Rule("coins", "CoinRange", "mini.speed", 1));
        _modules.Select("minigames:snakes", reset: true);
        _modules.Post(Event(LiveEventType.Join, "ana"));
        // Waiting for the join before sending the gift ensures the gift lands on a player who
        // already exists.
        await UntilAsync(() => Snapshot(_modules, "minigames:snakes"), s => Has(s.GetProperty("players"), "name", "ana"));
        _modules.Post(Event(LiveEventType.Gift, "ana"));

        var snapshot = await UntilAsync(() => Snapshot(_modules, "minigames:snakes"), s => Has(s.GetProperty("notices"), "action", "mini.mass"));
        Assert.True(snapshot.GetProperty("running").GetBoolean());
        var ana = Assert.Single(snapshot.GetProperty("players").EnumerateArray());
        // Only a lower bound is checked, because the gift's 60 is applied to whatever mass the
        // player already has.
        Assert.True(ana.GetProperty("mass").GetDouble() >= 85);
        Assert.True(Has(snapshot.GetProperty("notices"), "action", "mini.mass"));

        var served = await FetchStateAsync("minigames:snakes");
        Assert.Equal("minigames:snakes", served.GetProperty("scope").GetString());
        Assert.True(Has(served.GetProperty("players"), "name", "ana"));

        // A coin-range trigger is tested with a gift of its lowest coin value.
        _modules.TestRule("minigames:snakes", "minigames:snakes/coins");
        snapshot = await UntilAsync(() => Snapshot(_modules, "minigames:snakes"), s => Has(s.GetProperty("notices"), "user", "Viewer Teste"));
        Assert.True(Has(snapshot.GetProperty("notices"), "user", "Viewer Teste"));
    }

    [Fact]
    public async Task Battle_join_adds_player_and_gift_runs_its_action_in_snapshot_and_overlay()
    {
        await SaveAsync("minigames:battle", Rule("rose", "Gift", "battle.armor", 40));
        _modules.Select("minigames:battle", reset: true);
        _modules.Post(Event(LiveEventType.Join, "bia"));
        // The battle property is checked for an object first, since it may not be one before the
        // join is processed.
        await UntilAsync(() => Snapshot(_modules, "minigames:battle"), s => s.GetProperty("battle").ValueKind == JsonValueKind.Object && Has(s.GetProperty("battle").GetProperty("players"), "name", "bia"));
        _modules.Post(Event(LiveEventType.Gift, "bia"));

        var snapshot = await UntilAsync(() => Snapshot(_modules, "minigames:battle"), s => Has(s.GetProperty("notices"), "action", "battle.armor"));
        var bia = Assert.Single(snapshot.GetProperty("battle").GetProperty("players").EnumerateArray());
        Assert.Equal(40, bia.GetProperty("armor").GetDouble());
        // A single player leaves the battle in its waiting phase.
        Assert.Equal("WAITING_FOR_PLAYERS", snapshot.GetProperty("battle").GetProperty("phase").GetString());

        var served = await FetchStateAsync("minigames:battle");
        Assert.True(served.GetProperty("running").GetBoolean());
        Assert.True(Has(served.GetProperty("battle").GetProperty("players"), "name", "bia"));
    }

    [Fact]
    public void Roblox_aura_without_key_and_universe_is_refused()
    {
        var error = Assert.Throws<ArgumentException>(() => _modules.Select("roblox:aura"));
        Assert.Equal("Configure Universe ID e chave Open Cloud.", error.Message);
        // The refused Select leaves the active scope at its default.
        Assert.Equal("gta5:koth", _modules.Active);
    }

    [Fact]
    public void Module_not_started_refuses_test_match_and_test_rule()
    {
        // Nothing was selected in this test, so both calls throw.
        Assert.Throws<InvalidOperationException>(() => _modules.TestMatch("minigames:snakes", 5));
        Assert.Throws<InvalidOperationException>(() => _modules.TestRule("minigames:cells", "minigames:cells/any"));
    }
}
