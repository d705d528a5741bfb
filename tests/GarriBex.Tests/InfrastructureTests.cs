/*
 * Exercises the studio's infrastructure end to end against a real loopback HTTP overlay server, a
 * Node process and the database, with each test working inside its own Scratch folder that is
 * removed on dispose. Scratch supplies the temporary data root and a free loopback port, and
 * FakeMod can stand in for the game mod on the bridge's TCP channel. The overlay test feeds events
 * into OverlayServer and reads them back over HTTP. It then pulls the page's inline script out and
 * runs it under Node through RunPageAsync to check what the page draws. The database test checks
 * that the rule listing follows SortOrder across saves and deletes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarriBex.Core.Models;
using GarriBex.Core.Services;
using GarriBex.Infrastructure.Auth;
using GarriBex.Infrastructure.Bridge;
using GarriBex.Infrastructure.Data;
using GarriBex.Infrastructure.Live;
using GarriBex.Infrastructure.Overlay;
using GarriBex.Infrastructure.Paths;
using GarriBex.Infrastructure.Runtime;
using GarriBex.Protocol;

namespace GarriBex.Tests;

/// <summary>A temporary studio data folder and a free loopback port.</summary>
internal sealed class Scratch : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh folder name from a new Guid, so tests running in parallel do not
    /// share a data root.
    /// </summary>
    public AppPaths Paths { get; } = new(Path.Combine(Path.GetTempPath(), "garribex-test-" + Guid.NewGuid().ToString("N")));
    /// <summary>
    /// Binding to port 0 lets the operating system choose an unused port, and the listener is
    /// stopped so the server under test can bind that port.
    /// </summary>
    public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
    /// <summary>
    /// Only IOException is swallowed, so a folder still held open is left behind rather than
    /// failing the test, while other errors still surface.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Paths.Root, true); } catch (IOException) { } }
}

/// <summary>A TCP client in the mod's place: line-delimited JSON in both directions.</summary>
internal sealed class FakeMod : IDisposable
{
    private readonly TcpClient _client = new();
    private StreamReader _reader = null!;
    private StreamWriter _writer = null!;

    public static async Task<FakeMod> ConnectAsync(int port, string token)
    {
        var mod = new FakeMod();
        await mod._client.ConnectAsync(IPAddress.Loopback, port);
        var stream = mod._client.GetStream();
        mod._reader = new StreamReader(stream, Encoding.UTF8);
        mod._writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        // The HELLO handshake is sent right after connecting and carries the token passed in.
        await mod.SendAsync(new { type = "HELLO", token, protocolVersion = "8", modVersion = "test" });
        return mod;
    }

    public Task SendAsync(object message) => _writer.WriteLineAsync(JsonSerializer.Serialize(message));

    public async Task<JsonElement> ReadAsync(double seconds = 10)
    {
        // A null line means the peer closed the stream and is reported as EndOfStreamException; a
        // silent peer makes WaitAsync throw a TimeoutException after the given number of seconds.
        var line = await _reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(seconds)) ?? throw new EndOfStreamException();
        // Clone detaches the element from the parsed document, so it stays usable after ReadAsync
        // returns.
        return JsonDocument.Parse(line).RootElement.Clone();
    }

    public void Dispose() => _client.Dispose();
}

public class InfrastructureTests
{
    [Fact]
    public async Task Overlay_serves_its_page_and_a_state_with_events_and_rule_executions()
    {
        using var scratch = new Scratch();
        var port = Scratch.FreePort();
        await using var overlay = new OverlayServer(scratch.Paths, port);
        await overlay.StartAsync();
        var gift = new LiveEvent { Type = LiveEventType.Gift, User = new LiveUser { Id = "1", UniqueId = "ana", Nickname = "Ana" }, Gift = new LiveGift { Id = "5655", Name = "Rose", Coins = 5 } };
        overlay.AddLiveEvent(gift);
        // The action name on this execution is what the first actionFeed entry is checked against
        // below.
        overlay.ShowRuleExecution(new RuleExecution { Rule = new EventRule { Name = "Rosa", Actions = [new RuleActionDefinition { Name = "Panto" }] }, SourceEvent = gift });

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        Assert.Contains("<!doctype html>", await http.GetStringAsync("/"));
        using var state = JsonDocument.Parse(await http.GetStringAsync("/api/state"));
        var root = state.RootElement.GetProperty("state");
        Assert.Equal("Gift", root.GetProperty("lastEvent").GetProperty("type").GetString());
        Assert.Equal(5, root.GetProperty("giftCoins").GetInt64());
        Assert.Equal("Panto", root.GetProperty("actionFeed")[0].GetProperty("action").GetString());

        // The viewer count survives a subscribe; a room update of 0 viewers still sets 0.
        overlay.AddLiveEvent(new LiveEvent { Type = LiveEventType.ViewerCount, ViewerCount = 42 });
        overlay.AddLiveEvent(new LiveEvent { Type = LiveEventType.Subscribe, User = gift.User });
        Assert.Equal(42, overlay.State.Viewers);
        overlay.AddLiveEvent(new LiveEvent { Type = LiveEventType.ViewerCount });
        Assert.Equal(0, overlay.State.Viewers);

        // The page itself, in Node: a single panel that the editor leaves out comes from the state's
        // panel list, and the LIVE time keeps counting with no new state.
        var widgets = OverlayDefaults.Normalize(null);
        // Normalize(null) returns every default panel disabled except eventRules, so sessionTimer
        // must be switched on here. Its default X and Y of 50 are what the left:50%;top:50% check
        // below expects.
        widgets.Single(w => w.Id == "sessionTimer").Enabled = true;
        overlay.SetWidgets(widgets);
        overlay.SetStreamer("ana");
        // The page's inline script is pulled out of the HTML so that Node can run it without a
        // browser.
        var script = Regex.Match(await http.GetStringAsync("/"), "<script>(.*)</script>", RegexOptions.Singleline).Groups[1].Value;
        var shown = await RunPageAsync(scratch, script, await http.GetStringAsync("/api/state"), "?widget=sessionTimer");
        Assert.Contains("left:50%;top:50%", shown[0]);
        Assert.Contains("Tempo de LIVE", shown[0]);
        // The first render counts from the start of the session. The second is taken after
        // Date.now is moved an hour forward and must show one hour more with no fresh state fetch.
        Assert.Contains("00:00:0", shown[0]);
        Assert.Contains("01:00:0", shown[1]);
    }

    /// <summary>
    /// Runs the overlay page's script in Node with the given state and query, and gives what it drew,
    /// then what it drew on the next redraw an hour later.
    /// </summary>
    private static async Task<string[]> RunPageAsync(Scratch scratch, string script, string state, string query)
    {
        var dir = Directory.CreateDirectory(Path.Combine(scratch.Paths.Root, "page")).FullName;
        await File.WriteAllTextAsync(Path.Combine(dir, "page.js"), script);
        await File.WriteAllTextAsync(Path.Combine(dir, "state.json"), state);
        // run.js stubs only the DOM and timer globals the page touches: setInterval stores the
        // redraw callback, fetch returns the saved state, and Date.now is offset by shift. After
        // the first render settles, it shifts the clock an hour, redraws and prints both root
        // innerHTML snapshots as a JSON array.
        await File.WriteAllTextAsync(Path.Combine(dir, "run.js"), """
            const fs=require('fs'),script=fs.readFileSync('page.js','utf8'),state=fs.readFileSync('state.json','utf8'),search=process.argv[2];
            let shift=0,redraw;const now=Date.now;Date.now=()=>now()+shift;
            const el=()=>({innerHTML:'',style:{setProperty(){}},dataset:{}}),els={root:el(),stage:el(),'custom-css':el()};
            Object.assign(globalThis,{window:globalThis,document:{documentElement:{dataset:{}},getElementById:id=>els[id]},location:{search},innerWidth:1920,innerHeight:1080,addEventListener(){},setTimeout(){},setInterval:f=>redraw=f,fetch:async()=>({ok:true,json:async()=>JSON.parse(state)})});
            new Function(script)();
            setImmediate(()=>{const first=els.root.innerHTML;shift=3600e3;redraw();console.log(JSON.stringify([first,els.root.innerHTML]))});
            """);
        // Node must be on PATH, and the working directory is the page folder so that run.js finds
        // page.js and state.json by relative name.
        var start = new ProcessStartInfo("node") { RedirectStandardOutput = true, WorkingDirectory = dir, ArgumentList = { "run.js", query } };
        using var node = Process.Start(start)!;
        // Standard output is read to the end before waiting for exit, so a full pipe cannot block
        // the child process.
        var output = await node.StandardOutput.ReadToEndAsync();
        await node.WaitForExitAsync();
        return JsonSerializer.Deserialize<string[]>(output)!;
    }

    [Fact]
    public async Task Database_saves_lists_reorders_and_deletes_rules()
    {
        using var scratch = new Scratch();
        var db = new AppDatabase(scratch.Paths);
        await db.InitializeAsync();
        // Any rules seeded during initialization are removed first, so the listings below hold
        // only the two rules saved here.
        foreach (var seeded in await db.GetRulesAsync()) await db.DeleteRuleAsync(seeded.Id);
        var first = new EventRule { Name = "A", SortOrder = 0, Trigger = RuleTriggerType.Likes, AudienceFilter = AudienceFilterType.Follower };
        var second = new EventRule { Name = "B", SortOrder = 1 };
        await db.SaveRuleAsync(first);
        await db.SaveRuleAsync(second);

        var listed = await db.GetRulesAsync();
        Assert.Equal(["A", "B"], listed.Select(r => r.Name));
        Assert.Equal(RuleTriggerType.Likes, listed[0].Trigger);
        Assert.Equal(AudienceFilterType.Follower, listed[0].AudienceFilter);

        // Saving the same rule again with SortOrder 2 moves it after B, which shows that a repeat
        // save updates the rule and that the listing orders by SortOrder.
        first.SortOrder = 2;
        await db.SaveRuleAsync(first);
        Assert.Equal(["B", "A"], (await db.GetRulesAsync()).Select(r => r.Name));

        await db.DeleteRuleAsync(second.Id);
        Assert.Equal("A", Assert.Single(await db.GetRulesAsync()).Name);
    }
}
