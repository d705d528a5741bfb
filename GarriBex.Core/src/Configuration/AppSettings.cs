using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarriBex.Core.Configuration;

/// <summary>
/// The studio's settings: appsettings.json beside the executable, then the local override that the
/// bridge settings save under the user's GarriBexStudio/Config/local.settings.json.
/// </summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string ApiBaseUrl { get; set; } = "http://127.0.0.1:8080";
    public string ApiFallbackBaseUrl { get; set; } = "";
    public string OfficialWebsiteUrl { get; set; } = "http://127.0.0.1:8080";
    public string FutureOfficialWebsiteUrl { get; set; } = "http://127.0.0.1:8080";
    public string AppVersion { get; set; } = "1.0.0";
    public string GameBridgeHost { get; set; } = "127.0.0.1";
    public int GameBridgePort { get; set; } = 32145;
    public int OverlayLocalPort { get; set; } = 32146;

    public static string LocalSettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarriBexStudio", "Config", "local.settings.json");

    /// <summary>A missing or unreadable file leaves the defaults; the local override wins over both.</summary>
    public static AppSettings Load(string path)
    {
        var settings = ReadFile<AppSettings>(path) ?? new AppSettings();
        var local = ReadFile<JsonObject>(LocalSettingsPath);
        if (local?["gameBridgeHost"]?.GetValue<string>() is { Length: > 0 } host) settings.GameBridgeHost = host;
        if (local?["gameBridgePort"]?.GetValue<int>() is int port and >= 1025 and <= 65535) settings.GameBridgePort = port;
        return settings;
    }

    /// <summary>Saves the bridge endpoint into the local override, keeping its other keys.</summary>
    public static void SaveBridgeOverride(string host, int port)
    {
        var local = ReadFile<JsonObject>(LocalSettingsPath) ?? new JsonObject();
        local["gameBridgeHost"] = host;
        local["gameBridgePort"] = port;
        Directory.CreateDirectory(Path.GetDirectoryName(LocalSettingsPath)!);
        File.WriteAllText(LocalSettingsPath, local.ToJsonString(Json));
    }

    private static T? ReadFile<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { return null; }
    }
}
