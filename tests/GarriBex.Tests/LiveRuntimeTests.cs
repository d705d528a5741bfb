/*
 * Tests the live feed end to end over a loopback socket. StartFeedAsync opens a listener, points
 * the process-wide feed variable at it, and plays scripted JSON lines to the client that connects.
 * One test checks that gift lines become Gift events with per-streak deltas. The other wires the
 * live service, database, bridge, overlay and telemetry into GarriBexRuntime, then uses FakeMod as
 * the game side to see whether a matching gift becomes an ACTION message.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using GarriBex.Core.Models;
using GarriBex.Core.Services;
using GarriBex.Infrastructure.Auth;
using GarriBex.Infrastructure.Bridge;
using GarriBex.Infrastructure.Data;
using GarriBex.Infrastructure.Live;
using GarriBex.Infrastructure.Overlay;
using GarriBex.Infrastructure.Runtime;

namespace GarriBex.Tests;

/// <summary>
/// Both tests feed the TikTokLiveSharp stand-in through TIKTOKLIVE_FEED, a process-wide setting, so
/// they share this one class and run one after the other.
/// </summary>
public class LiveRuntimeTests
{
    /// <summary>
    /// This JSON fragment for the viewer is spliced into each fed line. Its uniqueId "ana" is what
    /// the tests later expect as UniqueId and sourceUser.
    /// </summary>
    private const string Ana = "\"user\":{\"uniqueId\":\"ana\",\"nickname\":\"Ana\",\"userId\":\"1\"}";

    /// <summary>Serves one live connection: answers "live", then writes the lines and keeps the feed open.</summary>
    private static async Task<TcpListener> StartFeedAsync(params string[] lines)
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for the
        // variable.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("TIKTOKLIVE_FEED", "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // The first line the client sends is read and discarded, and the "live" reply only
            // goes out after it.
            await new StreamReader(stream).ReadLineAsync();
            // No byte order mark is written, since one would precede the first JSON line.
            // AutoFlush pushes each line out at once.
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            await writer.WriteLineAsync("{\"type\":\"live\"}");
            foreach (var line in lines) await writer.WriteLineAsync(line);
            // The socket stays open for 20 seconds so the feed does not end while the test is
            // still reading.
            await Task.Delay(TimeSpan.FromSeconds(20));
        });
        return listener;
    }

    [Fact]
    public async Task Live_service_turns_a_gift_streak_into_events_with_their_deltas()
    {
        // The five gift lines carry running totals of 1, 3, 3 (streak end), then two singles of 1.
        // The expected deltas [1, 2, 1, 1] show the second line counting 3 − 1 = 2, the streak end
        // at the unchanged total adding no gift event, and each single counting 1.
        var listener = await StartFeedAsync(
            "{\"type\":\"gift\"," + Ana + ",\"gift\":{\"id\":\"5655\",\"name\":\"Rose\",\"diamondCount\":1},\"amount\":1,\"repeatEnd\":false}",
            "{\"type\":\"gift\"," + Ana + ",\"gift\":{\"id\":\"5655\",\"name\":\"Rose\",\"diamondCount\":1},\"amount\":3,\"repeatEnd\":false}",
            "{\"type\":\"gift\"," + Ana + ",\"gift\":{\"id\":\"5655\",\"name\":\"Rose\",\"diamondCount\":1},\"amount\":3,\"repeatEnd\":true}",
            // Two single roses after the streak: each counts, though both carry the same total.
            "{\"type\":\"gift\"," + Ana + ",\"gift\":{\"id\":\"5655\",\"name\":\"Rose\",\"diamondCount\":1},\"amount\":1,\"repeatEnd\":true}",
            "{\"type\":\"gift\"," + Ana + ",\"gift\":{\"id\":\"5655\",\"name\":\"Rose\",\"diamondCount\":1},\"amount\":1,\"repeatEnd\":true}",
            "{\"type\":\"chat\"," + Ana + ",\"comment\":\"oi\"}");
        await using var live = new TikTokLiveService();
        var events = new List<LiveEvent>();
        var done = new TaskCompletionSource();
        // The handler may run on another thread, so the list is locked. The chat line is fed last,
        // so its Comment event signals that the gifts have already arrived.
        live.EventReceived += evt => { lock (events) { events.Add(evt); if (evt.Type == LiveEventType.Comment) done.TrySetResult(); } return Task.CompletedTask; };

        await live.ConnectAsync("ana");
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        listener.Stop();

        var gifts = events.Where(e => e.Type == LiveEventType.Gift).ToList();
        Assert.Equal([1, 2, 1, 1], gifts.Select(g => g.Gift!.DeltaAmount));
        Assert.All(gifts, g => Assert.Equal("ana", g.User.UniqueId));
        Assert.Equal("oi", events.Last().Comment);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Runtime_sends_a_fed_gift_that_matches_a_saved_rule_to_the_mod_only_under_a_licence(bool licensed)
    {
        using var scratch = new Scratch();
        var db = new AppDatabase(scratch.Paths);
        await db.InitializeAsync();
        // SortOrder -1 ranks this rule ahead of rules with sort order 0 or above, so it falls
        // inside the free trigger limit checked below.
        await db.SaveRuleAsync(new EventRule { Name = "Rosa", SortOrder = -1, Trigger = RuleTriggerType.Gift, TriggerKey = "Rose", Actions = [new RuleActionDefinition { Action = "vehicle.spawn", Item = "panto" }] });
        var identity = new BridgeIdentity(scratch.Paths);
        var bridgePort = Scratch.FreePort();
        using var http = new HttpClient();
        var auth = new AuthApiClient(http, new WindowsCredentialVault("GarriBexTests"), "http://127.0.0.1:9");
        await using var live = new TikTokLiveService();
        await using var bridge = new GameBridgeServer("127.0.0.1", bridgePort, identity);
        await using var overlay = new OverlayServer(scratch.Paths, Scratch.FreePort());
        await using var telemetry = new RemoteTelemetryService(http, auth, "test-device");
        await using var runtime = new GarriBexRuntime(db, live, bridge, overlay, new RuleEngine(), telemetry);
        // As AppServices sets them: an active licence lets the plan's triggers and actions through;
        // without one, the real sign-in state refuses them.
        runtime.RuleAllowed = licensed
            ? r => EntitlementPolicy.IsTriggerAllowed(runtime.Rules, r.Id, EntitlementPolicy.FreeTriggerLimit)
            : r => auth.AuthorizationLeaseValid && auth.HasFeature("rules") && EntitlementPolicy.IsTriggerAllowed(runtime.Rules, r.Id, EntitlementPolicy.FreeTriggerLimit);
        // Unlicensed runs refuse every action. Licensed runs need the action to belong to an
        // allowed trigger.
        runtime.ActionAllowed = a => licensed && EntitlementPolicy.IsActionInAllowedTrigger(runtime.Rules, a.Id, EntitlementPolicy.FreeTriggerLimit);
        await runtime.StartAsync();
        using var mod = await FakeMod.ConnectAsync(bridgePort, identity.Token);
        // The first message after the mod connects must be READY.
        Assert.Equal("READY", (await mod.ReadAsync()).GetProperty("type").GetString());
        // KOTH rules fire while the mod reports KOTH running.
        await mod.SendAsync(new { type = "STATUS", status = new { activeMode = "koth" } });
        while (bridge.Status.ActiveMode != "koth") await Task.Delay(20);
        var listener = await StartFeedAsync("{\"type\":\"gift\"," + Ana + ",\"gift\":{\"id\":\"5655\",\"name\":\"Rose\",\"diamondCount\":1},\"amount\":1,\"repeatEnd\":true}");

        await runtime.ConnectLiveAsync("ana");
        System.Text.Json.JsonElement? action = null;
        // Messages other than ACTION are skipped. The unlicensed run waits a shorter time, and
        // only there is the TimeoutException expected and swallowed.
        try { while (action is null) { var message = await mod.ReadAsync(licensed ? 10 : 3); if (message.GetProperty("type").GetString() == "ACTION") action = message; } }
        catch (TimeoutException) when (!licensed) { }
        listener.Stop();

        Assert.Equal(licensed, action is not null);
        if (!licensed) return;
        Assert.Equal("vehicle.spawn", action.Value.GetProperty("action").GetString());
        // sourceUser is the viewer's uniqueId and sourceGift is the gift name, both taken from the
        // fed line.
        Assert.Equal("ana", action.Value.GetProperty("sourceUser").GetString());
        Assert.Equal("Rose", action.Value.GetProperty("sourceGift").GetString());
    }
}
