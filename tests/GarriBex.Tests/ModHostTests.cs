/*
 * Runs the real mod inside a separate script host launched under Mono and talks to it through a
 * real GameBridgeServer, as the studio would. For each host, WriteRuntimeIni first has ModManager
 * write the runtime ini into a fresh data folder. Host then starts the process with that folder as
 * its LocalApplicationData, captures its "[host]" output and sends keys on standard input. Until
 * polls a condition and fails with the host's output attached. GrantLease sends the entitlements
 * action the mod needs before it accepts gameplay actions or F5.
 */
using System.Diagnostics;
using System.Reflection;
using GarriBex.Core.Models;
using GarriBex.Infrastructure.Bridge;
using GarriBex.Infrastructure.Mod;
using GarriBex.Protocol;

namespace GarriBex.Tests;

/// <summary>
/// Serial and alone: writing the runtime ini points this process's LocalApplicationData (XDG_DATA_HOME)
/// at a test folder for a moment.
/// </summary>
[CollectionDefinition(nameof(ModHostTests), DisableParallelization = true)]
public class ModHostCollection;

/// <summary>
/// The real mod (GarriBex.dll) under Mono in the stand-in script host (stubs/GtaHost), each host with its
/// own LocalApplicationData, and the real GameBridgeServer in the studio's place.
/// </summary>
[Collection(nameof(ModHostTests))]
public sealed class ModHostTests : IDisposable
{
    /// <summary>
    /// _studio holds the studio-side folders. _root holds one data folder per host and is deleted
    /// recursively on Dispose.
    /// </summary>
    private readonly Scratch _studio = new();
    private readonly string _root = Directory.CreateTempSubdirectory("garribex-host-").FullName;
    public void Dispose() { _studio.Dispose(); Directory.Delete(_root, true); }

    /// <summary>The mod running in the host: keys in on standard input, "[host]" lines out.</summary>
    private sealed class Host : IDisposable
    {
        /// <summary>
        /// The host executable path comes from the test assembly's AssemblyMetadata entry keyed
        /// "GtaHost". Single throws if that entry is missing or repeated.
        /// </summary>
        private static readonly string Exe = typeof(ModHostTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "GtaHost").Value!;
        private readonly Process _process;
        private readonly List<string> _lines = [];
        public string DataHome { get; }

        public Host(string dataHome)
        {
            DataHome = dataHome;
            // Standard input and output are redirected so keys can be written in and output lines
            // captured.
            var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dataHome, ArgumentList = { Exe } };
            // Both variables point at the host's own folder: XDG_DATA_HOME serves Unix resolution
            // of LocalApplicationData, and LOCALAPPDATA serves Windows.
            start.Environment["XDG_DATA_HOME"] = dataHome;
            start.Environment["LOCALAPPDATA"] = dataHome;
            _process = new Process { StartInfo = start };
            // Output arrives on a reader thread, hence the lock. A null line marks the end of the
            // stream and is dropped.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.Start();
            // Asynchronous line reading can only begin after Start.
            _process.BeginOutputReadLine();
        }

        public string Output { get { lock (_lines) return string.Join("\n", _lines); } }
        public bool Printed(string text) { lock (_lines) return _lines.Any(l => l.Contains(text)); }
        /// <summary>
        /// Flushing hands the key name to the host at once.
        /// </summary>
        public void Key(string name) { _process.StandardInput.WriteLine(name); _process.StandardInput.Flush(); }
        /// <summary>
        /// The file is read fresh on each access, so polling sees tokens the mod writes later.
        /// </summary>
        public string Ini => File.ReadAllText(Path.Combine(DataHome, "GarriBexStudio", "GtaMod", "GarriBex.runtime.ini"));

        public void Dispose()
        {
            // Kill(true) takes down the whole process tree, and the wait is capped at 5 seconds.
            // InvalidOperationException is swallowed so the process object is still disposed.
            try { if (!_process.HasExited) _process.Kill(true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }

    private static async Task Until(Func<bool> done, string what, Host host, double seconds = 20)
    {
        // Polls every 100 ms. Past the deadline it fails with the host's output so far, which
        // shows what the mod did.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) Assert.Fail($"Timed out waiting until {what}. Host output:\n{host.Output}");
            await Task.Delay(100);
        }
    }

    /// <summary>As the studio does: ModManager writes the runtime ini into the host's LocalApplicationData.</summary>
    private async Task<string> WriteRuntimeIni(string name, BridgeIdentity identity, int port)
    {
        var dataHome = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // ModManager resolves LocalApplicationData through this variable, so for this call the ini
        // lands in the test folder. The finally block restores the old value even if writing
        // fails.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        try { await new ModManager(identity, "127.0.0.1", port, _studio.Paths).WriteRuntimeConfigAsync(new RampSettings()); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
        return dataHome;
    }

    private async Task<(GameBridgeServer Bridge, Host Host)> ConnectedMod()
    {
        var identity = new BridgeIdentity(_studio.Paths); var port = Scratch.FreePort();
        var host = new Host(await WriteRuntimeIni("mod", identity, port));
        var bridge = new GameBridgeServer("127.0.0.1", port, identity);
        await bridge.StartAsync();
        // Waits for both the socket and a STATUS reporting Connected, so callers can send actions
        // right away.
        await Until(() => bridge.IsConnected && bridge.Status.Connected, "the mod is connected and reports STATUS", host);
        return (bridge, host);
    }

    /// <summary>
    /// Each action gets 10 seconds, and missing parameters become an empty dictionary.
    /// </summary>
    private static Task<GameActionResult> Act(GameBridgeServer bridge, string action, Dictionary<string, object?>? parameters = null) =>
        bridge.SendActionAsync(new GameActionMessage { Action = action, Params = parameters ?? [] }, TimeSpan.FromSeconds(10));

    /// <summary>The params WebAppBridge.SyncEntitlementsToGtaAsync sends once a licence with gta_mod and koth is active.</summary>
    private static Task<GameActionResult> GrantLease(GameBridgeServer bridge) => Act(bridge, "license.entitlements", new()
    {
        ["premiumModes"] = false, ["authorized"] = true, ["koth"] = true, ["policyVersion"] = 2, ["gameplay"] = true,
        ["premiumActions"] = false, ["leaseSeconds"] = 300, ["premiumSkins"] = false, ["plan"] = "standard", ["premiumVehicles"] = false,
    });

    [Fact]
    public async Task Mod_reads_the_runtime_ini_waits_for_the_studio_connects_takes_the_first_lease_and_is_rekeyed_from_a_stale_token()
    {
        var identity = new BridgeIdentity(_studio.Paths);

        // Started before any studio listens: the mod keeps retrying until the bridge opens.
        var port = Scratch.FreePort();
        using (var host = new Host(await WriteRuntimeIni("fresh", identity, port)))
        {
            await Until(() => host.Printed("[host] script GarriBex started"), "the mod is loaded", host);
            // The pause gives the mod time to try and fail before the bridge opens, so the later
            // connection comes from its retrying.
            await Task.Delay(2500);
            await using var bridge = new GameBridgeServer("127.0.0.1", port, identity);
            // As WebAppBridge does: the lease goes out the moment the mod connects, and the mod takes it.
            Task<GameActionResult>? lease = null;
            // The lease task is captured when ConnectionChanged reports true. It is awaited only
            // after the ping, and its success shows the mod accepted the first lease.
            bridge.ConnectionChanged += connected => { if (connected) lease = GrantLease(bridge); };
            await bridge.StartAsync();
            await Until(() => bridge.IsConnected, "the mod is connected", host);
            Assert.True((await Act(bridge, "system.ping")).Success);
            var leased = await lease!;
            Assert.True(leased.Success, leased.Error);
        }

        // A runtime ini with another studio's token: REKEY, the mod saves the new token and says HELLO again.
        using var stale = new Scratch();
        port = Scratch.FreePort();
        // The ini is written with a token from a separate Scratch's identity, while the bridge
        // below uses the studio identity.
        using (var host = new Host(await WriteRuntimeIni("stale", new BridgeIdentity(stale.Paths), port)))
        {
            // Confirms the host starts with a different token, so the later match can only come
            // from the mod saving the re-keyed one.
            Assert.DoesNotContain("Token=" + identity.Token, host.Ini);
            await using var bridge = new GameBridgeServer("127.0.0.1", port, identity);
            await bridge.StartAsync();
            await Until(() => bridge.IsConnected, "the re-keyed mod is connected", host);
            await Until(() => host.Ini.Contains("Token=" + identity.Token), "the mod saved the new token", host);
        }
    }

    [Fact]
    public async Task Actions_are_refused_before_a_lease_and_koth_builds_the_ramp_and_spawns_with_one()
    {
        var (bridge, host) = await ConnectedMod();
        await using var _ = bridge; using var __ = host;

        var refused = await Act(bridge, "vehicle.spawn", new() { ["model"] = "sultan" });
        Assert.False(refused.Success);
        // The mod refuses with its expired online authorization message, and no vehicle is
        // created.
        Assert.Equal("Autorização online do Studio expirada.", refused.Error);
        Assert.False(host.Printed("[host] created vehicle"));

        Assert.True((await GrantLease(bridge)).Success);
        Assert.True((await Act(bridge, "mode.start", new() { ["mode"] = "koth" })).Success);
        await Until(() => host.Printed("[host] created prop"), "the ramp's props are created", host);
        // Built one piece a frame, then the run starts on it.
        await Until(() => bridge.Status is { ActiveMode: "koth", State: "RUNNING", RampSegments: > 0 }, "STATUS reports KOTH running on its ramp", host, 60);

        // This is the same call as the refused one, now expected to succeed. The error and host
        // output are shown if it does not.
        var spawned = await Act(bridge, "vehicle.spawn", new() { ["model"] = "sultan" });
        Assert.True(spawned.Success, spawned.Error + "\n" + host.Output);
        await Until(() => host.Printed("[host] created vehicle sultan"), "the vehicle is spawned", host);
        await Until(() => bridge.Status.Vehicles > 0, "STATUS counts the vehicle", host);
    }

    [Fact]
    public async Task F5_is_refused_without_a_lease_and_toggles_koth_with_one()
    {
        var (bridge, host) = await ConnectedMod();
        await using var _ = bridge; using var __ = host;
        var events = new List<string>();
        // Mod events may arrive on another thread, so the list is locked.
        bridge.ModEvent += m => { lock (events) events.Add(m); };

        host.Key("F5");
        await Until(() => { lock (events) return events.Contains("Conecte o Studio a uma conta online para iniciar o KOTH."); }, "F5 is refused", host);
        // Waiting for a different Status object means the activeMode checked next comes from a
        // report sent after the refusal.
        var seen = bridge.Status;
        await Until(() => !ReferenceEquals(bridge.Status, seen), "a STATUS after the refusal", host);
        Assert.Equal("none", bridge.Status.ActiveMode);

        Assert.True((await GrantLease(bridge)).Success);
        await Task.Delay(300); // the lease reaches the mod on its next tick
        // With the lease in place, the first F5 starts KOTH and builds props. The second F5 stops
        // it and deletes them.
        host.Key("F5");
        await Until(() => bridge.Status.ActiveMode == "koth", "F5 starts KOTH", host);
        await Until(() => host.Printed("[host] created prop"), "the ramp's props are created", host);
        host.Key("F5");
        await Until(() => bridge.Status.ActiveMode == "none", "F5 stops KOTH", host);
        await Until(() => host.Printed("[host] deleted prop"), "the ramp is taken down", host);
    }
}
