/*
 * Tests studio background jobs against fakes. An in-memory HttpMessageHandler answers every API
 * call, and all files go into a unique temp folder. The tests cover a refused login,
 * update-manifest checks and the plan written for the updater, and catalog caching that survives
 * an offline restart. They also cover mod install and uninstall with its runtime ini, and vehicle
 * and skin imports rebuilt into DLC packs. Those packs are checked by an internal RPF verifier
 * reached through reflection. Parallel runs are disabled because an environment variable and the
 * test assembly's folder are shared by the whole process.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using GarriBex.Core.Configuration;
using GarriBex.Core.Models;
using GarriBex.Core.Services;
using GarriBex.Core.Updates;
using GarriBex.Infrastructure.Auth;
using GarriBex.Infrastructure.Bridge;
using GarriBex.Infrastructure.Catalog;
using GarriBex.Infrastructure.Mod;
using GarriBex.Infrastructure.Paths;
using GarriBex.Infrastructure.Skins;
using GarriBex.Infrastructure.Updates;

namespace GarriBex.Tests;

/// <summary>
/// Serial and alone: the mod test points LocalApplicationData (XDG_DATA_HOME) at its temp folder,
/// and the mod and updater tests put files beside the test assembly.
/// </summary>
[CollectionDefinition(nameof(StudioJobsTests), DisableParallelization = true)]
public class StudioJobsCollection;

/// <summary>
/// This attribute places the class in the serial collection defined above.
/// </summary>
[Collection(nameof(StudioJobsTests))]
public sealed class StudioJobsTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "garribex-jobs-" + Guid.NewGuid().ToString("N"));
    private readonly AppPaths _paths;
    /// <summary>
    /// The app's paths live in a "studio" subfolder, so helper folders such as game, Downloads and
    /// localappdata sit beside it under the root, and Dispose removes them all.
    /// </summary>
    public StudioJobsTests() => _paths = new AppPaths(Path.Combine(_root, "studio"));
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>The API in the test: every request is answered by the given function.</summary>
    private sealed class Api(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public static HttpClient Client(Func<HttpRequestMessage, HttpResponseMessage> answer) => new(new Api(answer));
        public static HttpResponseMessage Json(object body, HttpStatusCode status = HttpStatusCode.OK) =>
            new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        /// <summary>
        /// The answer runs synchronously, so any exception it throws propagates out of the
        /// HttpClient call; the offline catalog case depends on this.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(answer(request));
    }

    /// <summary>
    /// The parts are appended to the root path. CreateDirectory also succeeds when the folder
    /// already exists, and the full path is returned.
    /// </summary>
    private string Folder(params string[] parts) => Directory.CreateDirectory(Path.Combine([_root, .. parts])).FullName;

    private string GameFolder()
    {
        var game = Folder("game");
        // An empty executable file with this name is what separates this folder from the
        // "not-a-game" folder in the mod test.
        File.WriteAllText(Path.Combine(game, "GTA5.exe"), "");
        return game;
    }

    /// <summary>
    /// The builder is looked up by name and its static VerifyAsync is invoked with the pack path
    /// and the entry names expected inside it. The returned Task is awaited by the caller.
    /// </summary>
    private static Task VerifyRpf(string path, params string[] names) =>
        (Task)typeof(VehicleManager).Assembly.GetType("GarriBex.Infrastructure.Skins.OpenRpf7Builder")!
            .GetMethod("VerifyAsync")!.Invoke(null, [path, names, CancellationToken.None])!;

    [Fact]
    public async Task Refused_login_opens_no_session_and_keeps_rules_closed()
    {
        // The refusal body still contains an accessToken, which checks that a failed login never
        // turns it into a session.
        using var http = Api.Client(r => r.RequestUri!.AbsolutePath == "/api/v1/auth/login.php"
            ? Api.Json(new { success = false, message = "Senha incorreta.", accessToken = "not-a-session" }, HttpStatusCode.Unauthorized)
            : new HttpResponseMessage(HttpStatusCode.NotFound));
        // The handler answers every request, so nothing is ever sent to the base URL.
        var auth = new AuthApiClient(http, new WindowsCredentialVault("GarriBexStudio/Test"), "http://127.0.0.1:9");

        var result = await auth.LoginAsync(new LoginRequest("ana@example.com", "errada", "device", "1.0.0"));

        Assert.False(result.Ok);
        Assert.Equal("Senha incorreta.", result.Error);
        Assert.Null(auth.Session);
        Assert.False(auth.IsAuthenticated);
        Assert.False(auth.AuthorizationLeaseValid);
        Assert.False(auth.HasFeature("rules"));
    }

    [Fact]
    public async Task Update_check_refuses_unsafe_manifests_and_the_updater_reads_the_plan_it_writes()
    {
        var sha = new string('A', 64);
        // Each CheckAsync call dequeues the next manifest, so the order matters. The first
        // manifest uses an http URL, the second has a short hash, and only the third is
        // acceptable.
        var manifests = new Queue<object>([
            new { success = true, available = true, version = "1.2.0", downloadUrl = "http://cdn.example.com/studio.zip", sha256 = sha },
            new { success = true, available = true, version = "1.2.0", downloadUrl = "https://cdn.example.com/studio.zip", sha256 = "abc" },
            new { success = true, available = true, version = "1.2.0", downloadUrl = "https://cdn.example.com/studio.zip", sha256 = sha, sizeBytes = 42, title = "Nova" }]);
        using var http = Api.Client(r => r.RequestUri!.AbsolutePath == "/api/v1/app/update.php" ? Api.Json(manifests.Dequeue()) : new HttpResponseMessage(HttpStatusCode.NotFound));
        var updates = new UpdateService(http, _paths, "http://127.0.0.1:9");

        UpdateInfo[] refused = [await updates.CheckAsync("1.0.0", force: true), await updates.CheckAsync("1.0.0", force: true)];
        Assert.All(refused, x => Assert.False(x.Available));
        Assert.Contains("HTTPS", refused[0].Message);
        Assert.Contains("SHA-256", refused[1].Message);
        var info = await updates.CheckAsync("1.0.0", force: true);
        Assert.True(info.Available);

        var updater = Path.Combine(AppContext.BaseDirectory, "updater");
        if (Directory.Exists(updater)) Directory.Delete(updater, true);
        // Without an updater folder the launch throws and leaves nothing behind under Updates.
        Assert.Throws<FileNotFoundException>(() => updates.LaunchUpdater(info, "1.0.0"));
        Assert.Empty(Directory.GetDirectories(_paths.Updates));
        try
        {
            // A stand-in updater that exits at once, so the launch itself succeeds.
            var exe = Path.Combine(Directory.CreateDirectory(updater).FullName, "GarriBex.Updater.exe");
            File.WriteAllText(exe, "#!/bin/sh\nexit 0\n");
            // A shell script can only be started on Unix once its execute bit is set.
            // SetUnixFileMode is not supported on Windows, so this test needs a Unix host.
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var planFile = updates.LaunchUpdater(info, "1.0.0");

            var plan = JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(planFile), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            // The plan stores the hash in lower case, so 64 'A' characters become 64 'a'
            // characters. The size of 42 comes from the manifest.
            Assert.Equal(("1.0.0", "1.2.0", "https://cdn.example.com/studio.zip", sha.ToLowerInvariant(), 42L), (plan.CurrentVersion, plan.TargetVersion, plan.DownloadUrl, plan.Sha256, plan.SizeBytes));
            // The plan's working directory is the folder that holds the plan file, and the updater
            // executable is copied into it.
            Assert.Equal(Path.GetDirectoryName(planFile), plan.WorkingDirectory);
            Assert.True(File.Exists(Path.Combine(plan.WorkingDirectory, "GarriBex.Updater.exe")));
            // The install directory is recorded without a trailing separator.
            Assert.Equal(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), plan.InstallDirectory);
            Assert.Equal("GarriBexStudio.exe", plan.RestartExecutable);
            Assert.Equal(Environment.ProcessId, plan.DesktopProcessId);
        }
        finally { Directory.Delete(updater, true); }
    }

    [Fact]
    public async Task Catalog_gets_the_api_items_keeps_them_offline_and_resolves_cached_images()
    {
        var settings = new AppSettings { ApiBaseUrl = "http://127.0.0.1:9" };
        using var http = Api.Client(r => r.RequestUri!.AbsolutePath == "/api/v1/catalog.php"
            ? Api.Json(new { items = new[] { new { kind = "vehicle", model = "garribex_test", name = "GarriBex Test" } } })
            : new HttpResponseMessage(HttpStatusCode.NotFound));
        var catalog = new CatalogCacheService(_paths, settings, http);
        await catalog.InitializeAsync();
        await catalog.RefreshAsync(force: true);
        Assert.Equal("online", catalog.GetSnapshot().Status);
        Assert.Contains(catalog.GetSnapshot().Items, x => x.Kind == "vehicle" && x.Model == "garribex_test" && x.Name == "GarriBex Test");

        // Every request throws, which simulates an offline machine. The restarted service must
        // load the cached items from disk and report them as "cached".
        using var offline = Api.Client(_ => throw new HttpRequestException("offline"));
        var restarted = new CatalogCacheService(_paths, settings, offline);
        await restarted.InitializeAsync();
        Assert.Equal("cached", restarted.GetSnapshot().Status);
        Assert.Contains(restarted.GetSnapshot().Items, x => x.Model == "garribex_test");

        // An empty string is returned while no image file exists for the item.
        Assert.Equal("", restarted.ResolveCachedImageUrl("vehicle", "garribex_test"));
        var image = Path.Combine(Directory.CreateDirectory(Path.Combine(_paths.CatalogImages, "vehicle")).FullName, "garribex_test.png");
        File.WriteAllBytes(image, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        // Once the file exists, the URL is built from the kind and the model's file name.
        Assert.Equal("https://catalog.garribex.local/vehicle/garribex_test.png", restarted.ResolveCachedImageUrl("vehicle", "garribex_test"));
    }

    [Fact]
    public async Task Mod_installs_into_the_game_folder_writes_the_runtime_ini_and_uninstalls()
    {
        var shipped = Path.Combine(AppContext.BaseDirectory, "mod");
        // The old value is saved so the finally block can restore it. On Unix,
        // LocalApplicationData follows this variable, so the runtime ini lands under the test's
        // own folder.
        var oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder("localappdata"));
        try
        {
            Directory.CreateDirectory(shipped);
            File.WriteAllText(Path.Combine(shipped, "GarriBex.dll"), "mod build");
            var game = GameFolder();
            var identity = new BridgeIdentity(_paths);
            var mods = new ModManager(identity, "127.0.0.1", 40123, _paths);

            // A folder without the game executable is rejected before anything is installed.
            await Assert.ThrowsAsync<InvalidOperationException>(() => mods.InstallAsync(Folder("not-a-game"), new RampSettings()));
            await mods.InstallAsync(game, new RampSettings());
            var status = mods.Detect(game);
            Assert.True(status.GarriBexInstalled && status.CurrentModVersion && status.ConfigSynchronized);
            Assert.Equal("mod build", File.ReadAllText(Path.Combine(game, "scripts", "GarriBex.dll")));

            await mods.WriteRuntimeConfigAsync(new RampSettings());
            var ini = File.ReadAllLines(Path.Combine(_root, "localappdata", "GarriBexStudio", "GtaMod", "GarriBex.runtime.ini"));
            Assert.Contains("BridgeHost=127.0.0.1", ini);
            Assert.Contains("BridgePort=40123", ini);
            Assert.Contains("Token=" + identity.Token, ini);

            await mods.UninstallAsync(game);
            Assert.False(mods.Detect(game).GarriBexInstalled);
            // Uninstall removes the mod's files, but the scripts folder itself stays, empty.
            Assert.Empty(Directory.GetFiles(Path.Combine(game, "scripts")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            // The shipped mod folder sits beside the test assembly, so it is removed even when the
            // test fails.
            Directory.Delete(shipped, true);
        }
    }

    [Fact]
    public async Task Vehicle_and_skin_imports_rebuild_into_dlc_packs_the_rpf_checks_accept()
    {
        var game = GameFolder();
        // Under a "Downloads" folder, where the search for companion metadata stops climbing.
        var car = Folder("Downloads", "garribexcar");
        File.WriteAllBytes(Path.Combine(car, "garribexcar.yft"), [.. "RSC7"u8, .. new byte[60]]);
        File.WriteAllBytes(Path.Combine(car, "garribexcar.ytd"), new byte[40]);
        // The meta names the model and the texture dictionary after the imported files, so the
        // import reports the model "garribexcar".
        File.WriteAllText(Path.Combine(car, "vehicles.meta"), "<CVehicleModelInfo__InitDataList><InitDatas><Item><modelName>garribexcar</modelName><txdName>garribexcar</txdName></Item></InitDatas></CVehicleModelInfo__InitDataList>");
        var vehicles = new VehicleManager(_paths);
        Assert.Equal("garribexcar", Assert.Single(await vehicles.ImportAsync([Path.Combine(car, "garribexcar.yft")])).Model);
        Assert.True((await vehicles.RebuildDlcAsync(game)).UpToDate);
        await VerifyRpf(VehicleManager.GetDlcPath(game), "appdata.xml", "setup2.xml", "vehicles.rpf", "vehicles_1_1.meta");
        // A registry that can't be parsed stops the next import instead of being written over without its vehicles.
        var registry = Path.Combine(_paths.Vehicles, "vehicles.json");
        // The appended brace leaves the registry as JSON that cannot be parsed.
        File.AppendAllText(registry, "}");
        var damaged = File.ReadAllText(registry);
        await Assert.ThrowsAsync<InvalidOperationException>(() => vehicles.ImportAsync([Path.Combine(car, "garribexcar.yft")]));
        // The failed import must leave the damaged registry unchanged, byte for byte.
        Assert.Equal(damaged, File.ReadAllText(registry));

        var ped = Folder("Downloads", "a_f_y_garribex_01");
        // Builds four files that share the ped's base name, one for each extension.
        var pedFiles = new[] { ".yft", ".ydd", ".ytd", ".ymt" }.Select(ext => Path.Combine(ped, "a_f_y_garribex_01" + ext)).ToArray();
        foreach (var file in pedFiles) File.WriteAllBytes(file, new byte[24]);
        var skins = new SkinManager(_paths);
        Assert.Equal("female", Assert.Single(await skins.ImportAsync(pedFiles)).PedTemplate);
        Assert.True((await skins.RebuildDlcAsync(game)).UpToDate);
        // The skin pack is checked for its own entry names, peds.rpf and peds.meta, alongside the
        // shared XML files.
        await VerifyRpf(SkinManager.GetDlcPath(game), "appdata.xml", "setup2.xml", "peds.rpf", "peds.meta");
    }
}
