/*
 * Resolves the application's storage layout beneath a single root folder and creates every folder
 * up front, so later code can write into any of them without checking first. The database, bridge
 * token and settings file live in the Data and Config subfolders. Copies of those files left
 * directly in the root are moved into their new places once, and only when the new location is
 * still empty.
 */
namespace GarriBex.Infrastructure.Paths;

public sealed class AppPaths
{
    public string Root { get; }
    public string Data { get; }
    public string DatabasePath => Path.Combine(Data, "garribex.db");
    public string Config { get; }
    public string BridgeTokenPath => Path.Combine(Config, "bridge.token");
    public string SettingsPath => Path.Combine(Config, "local.settings.json");
    public string OverlayAssets => Path.Combine(Data, "overlay-assets");
    public string Backups { get; }
    public string Logs { get; }
    public string Native { get; }
    public string Cache { get; }
    public string Updates { get; }
    public string Skins { get; }
    public string Vehicles { get; }
    public string CatalogImages { get; }

    public AppPaths(string storageRoot = null)
    {
        // With no argument the root is a GarriBexStudio folder under the user's local application
        // data; any given path is made absolute with GetFullPath, so a relative path resolves
        // against the current directory.
        Root = storageRoot == null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarriBexStudio")
            : Path.GetFullPath(storageRoot);
        Data = Path.Combine(Root, "Data");
        Config = Path.Combine(Root, "Config");
        Backups = Path.Combine(Root, "Backups");
        Logs = Path.Combine(Root, "Logs");
        Native = Path.Combine(Root, "Native");
        Cache = Path.Combine(Root, "Cache");
        Updates = Path.Combine(Root, "Updates");
        Skins = Path.Combine(Root, "Skins");
        Vehicles = Path.Combine(Root, "Vehicles");
        CatalogImages = Path.Combine(Cache, "CatalogImages");
        // CreateDirectory does nothing for a folder that already exists, so building another
        // instance over the same root is harmless.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Config);
        Directory.CreateDirectory(Backups);
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(Native);
        Directory.CreateDirectory(Cache);
        Directory.CreateDirectory(Updates);
        Directory.CreateDirectory(Skins);
        Directory.CreateDirectory(Vehicles);
        Directory.CreateDirectory(CatalogImages);
        Directory.CreateDirectory(OverlayAssets);
        // The -wal and -shm companion files are moved along with the database so that they stay
        // next to it.
        MigrateLegacyFile(Path.Combine(Root, "garribex.db"), DatabasePath);
        MigrateLegacyFile(Path.Combine(Root, "garribex.db-wal"), DatabasePath + "-wal");
        MigrateLegacyFile(Path.Combine(Root, "garribex.db-shm"), DatabasePath + "-shm");
        MigrateLegacyFile(Path.Combine(Root, "bridge.token"), BridgeTokenPath);
        MigrateLegacyFile(Path.Combine(Root, "local.settings.json"), SettingsPath);
    }

    private static void MigrateLegacyFile(string oldPath, string newPath)
    {
        try
        {
            // An existing file at the new location wins and the legacy file is left where it is,
            // so a repeated run never overwrites migrated data.
            if (!File.Exists(oldPath) || File.Exists(newPath)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(newPath));
            // If the move fails, the file is copied and the old one is deleted on a best-effort
            // basis; the outer catch swallows every failure, so migration never makes the
            // constructor throw.
            try { File.Move(oldPath, newPath); }
            catch
            {
                File.Copy(oldPath, newPath, overwrite: false);
                try { File.Delete(oldPath); } catch { }
            }
        }
        catch { }
    }
}
