/*
 * Keeps a JSON registry of imported add-on vehicles and packs all of them into one DLC archive
 * under the game's mods folder. Import collects model and metadata files from loose files and
 * their neighbouring folders, or from extracted ZIP/OIV archives. It validates each pack, copies
 * it into its own GUID-named folder and bumps the registry revision. Rebuild packs every
 * registered .yft/.ytd into an inner vehicles.rpf, gives each metadata file a unique name, and
 * generates appdata.xml and setup2.xml before wrapping everything into dlc.rpf and recording the
 * built revision. Every public method that touches the registry holds one semaphore so that load,
 * change and save happen as one step, and the private load and save helpers assume the caller
 * already holds it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using GarriBex.Core.Models;
using GarriBex.Infrastructure.Mod;
using GarriBex.Infrastructure.Paths;

namespace GarriBex.Infrastructure.Skins;

/// <summary>
/// Gerencia add-on cars como um pacote DLC próprio.
///
/// DLC name: GarriBexVehicles
/// Device:   dlc_garribexvehicles
/// Pack:     garribexvehicles_AUTOGEN
///
/// Todos os .yft/.ytd entram em vehicles.rpf, que vai dentro de
/// mods/update/x64/dlcpacks/garribexvehicles/dlc.rpf, e cada veículo recebe seus
/// arquivos de metadata separados para que o model name seja registrado pelo GTA V.
/// </summary>
public sealed class VehicleManager
{
    /// <summary>
    /// Folder name under dlcpacks; it is used both in the output path and in the dlclist entry that
    /// must match it.
    /// </summary>
    public const string DlcPackName = "garribexvehicles";
    public const string DlcListEntry = "<Item>dlcpacks:/garribexvehicles/</Item>";
    /// <summary>
    /// Prefix for every path written into appdata.xml; BuildSetup writes the same string as a
    /// literal, so the two must change together.
    /// </summary>
    private const string Device = "dlc_garribexvehicles";
    /// <summary>
    /// Change set name referenced from appdata.xml; BuildSetup repeats it literally in its startup
    /// group.
    /// </summary>
    private const string ChangeSet = "garribexvehicles_AUTOGEN";
    /// <summary>
    /// Only files with these extensions go into the inner vehicles.rpf; they also count as vehicle
    /// source files during discovery.
    /// </summary>
    private static readonly HashSet<string> ModelExtensions = new(StringComparer.OrdinalIgnoreCase) { ".yft", ".ytd" };
    /// <summary>
    /// Both extensions are opened with the ZIP reader; anything else is treated as a loose file.
    /// </summary>
    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase) { ".oiv", ".zip" };
    /// <summary>
    /// Canonical metadata names; a file with one of these exact names is accepted without reading
    /// its content.
    /// </summary>
    private static readonly HashSet<string> MetaNames = new(StringComparer.OrdinalIgnoreCase)
    { "vehicles.meta", "handling.meta", "carvariations.meta", "carcols.meta", "vehiclelayouts.meta" };
    /// <summary>
    /// Allows letters, digits and underscore, from 1 to 80 characters: "my_car2" passes, while
    /// "my-car" or a 90-character name is rejected.
    /// </summary>
    private static readonly Regex ModelPattern = new("^[A-Za-z0-9_]{1,80}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The overlay port is only used to build preview URLs.
    /// </summary>
    private readonly AppPaths _paths; private readonly int _overlayPort;
    private string RegistryPath => Path.Combine(_paths.Vehicles, "vehicles.json");
    /// <summary>
    /// Single-permit gate that serializes every load-modify-save cycle on vehicles.json.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading of the registry
    /// JSON.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public VehicleManager(AppPaths paths, int overlayPort = 32146) { _paths = paths; _overlayPort = overlayPort; }

    public async Task<IReadOnlyList<CustomVehicleEntry>> ListAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        // Normalize fills null lists before sorting; the result is an array sorted by display
        // name, case-insensitively, so callers get a snapshot rather than the live list.
        try { var r = await LoadUnsafeAsync(ct); Normalize(r); return r.Vehicles.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray(); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns only the entries added by this call; if any pack fails, nothing is saved and every
    /// folder created in this call is removed.
    /// </summary>
    public async Task<IReadOnlyList<CustomVehicleEntry>> ImportAsync(IEnumerable<string> sourceFiles, CancellationToken ct = default)
    {
        // Paths that are not existing files are dropped silently, and duplicates are removed
        // case-insensitively after making them absolute.
        var input = sourceFiles.Where(File.Exists).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (input.Length == 0) throw new InvalidOperationException("Selecione um ZIP/OIV do veículo, uma pasta extraída, ou .yft/.ytd. O GarriBex procura vehicles.meta automaticamente nas pastas vizinhas.");

        await _gate.WaitAsync(ct);
        try
        {
            var registry = await LoadUnsafeAsync(ct);
            Normalize(registry);
            var packs = new List<VehicleImportPack>();

            // Importação direta de arquivos extraídos/raw. Além dos arquivos
            // escolhidos, o GarriBex procura automaticamente os irmãos nas pastas
            // data/dlc/content do mesmo packer, porque vários add-ons modernos não
            // carregam o handling.meta dentro da mesma pasta do .yft/.ytd.
            var raw = input.Where(x => !ArchiveExtensions.Contains(Path.GetExtension(x))).ToArray();
            // All loose inputs become one pack, so picking two cars' loose files yields a single
            // entry with two models.
            if (raw.Length > 0) packs.Add(BuildPack(DiscoverCompanionFiles(raw), "raw-discovered"));

            // Pacotes ZIP/OIV são extraídos num diretório temporário, removido ao final.
            foreach (var archive in input.Where(x => ArchiveExtensions.Contains(Path.GetExtension(x))))
                packs.Add(await ExtractArchiveAsync(archive, ct));

            // Model names already in use, with a fallback to Model for entries whose Models list
            // is empty; the case-insensitive comparison makes "Adder" and "adder" collide.
            var usedModels = registry.Vehicles.SelectMany(x => x.Models is { Count: > 0 } ? x.Models : (IEnumerable<string>)new[] { x.Model })
                .Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var added = new List<CustomVehicleEntry>();
            var createdDirectories = new List<string>();
            try
            {
                foreach (var pack in packs)
                {
                    // Validation throws on the first bad pack, which reaches the catch below
                    // before anything is saved.
                    ValidatePack(pack);
                    // One already-registered model rejects the whole import, not just that pack.
                    var already = pack.Models.FirstOrDefault(usedModels.Contains);
                    if (already is not null) throw new InvalidOperationException($"O veículo '{already}' já existe no GarriBex Vehicles.");
                    // The "N" format gives 32 hex digits, which is exactly what ValidateId accepts
                    // later.
                    var id = Guid.NewGuid().ToString("N");
                    string dir = Path.Combine(_paths.Vehicles, id);
                    Directory.CreateDirectory(dir);
                    createdDirectories.Add(dir);
                    var files = new List<string>();
                    foreach (var source in pack.Files)
                    {
                        // Metadata detected by content is stored under its canonical name, so
                        // "__vehicles.meta" is copied as "vehicles.meta".
                        string name = CanonicalMetaName(source) ?? Path.GetFileName(source);
                        string dest = Path.Combine(dir, name);
                        // A second file with the same name in one pack gets a suffix: the second
                        // vehicles.meta becomes vehicles_2.meta, then vehicles_3.meta. Once
                        // renamed, such a copy is only recognized later through its XML content,
                        // because its name no longer matches MetaNames.
                        if (File.Exists(dest) && !string.Equals(Path.GetFullPath(source), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                        {
                            string baseName = Path.GetFileNameWithoutExtension(name); string ext = Path.GetExtension(name);
                            int n = 2; do { dest = Path.Combine(dir, $"{baseName}_{n++}{ext}"); } while (File.Exists(dest));
                        }
                        // Files holds destination paths, so the registry refers only to the copies
                        // inside the vehicle folder.
                        File.Copy(source, dest, true); if (!files.Contains(dest, StringComparer.OrdinalIgnoreCase)) files.Add(dest);
                    }
                    // The primary model is the first non-_hi .yft in discovery order; it drives
                    // Name and Model.
                    var primary = pack.Models[0];
                    var item = new CustomVehicleEntry
                    {
                        Id = id,
                        Name = Humanize(primary),
                        Model = primary,
                        Models = pack.Models,
                        SourceType = pack.SourceType,
                        Status = "staged",
                        Files = files,
                        Notes = "Veículo add-on gerenciado pelo GarriBex; apenas a linha garribexvehicles do dlclist.xml precisa ser habilitada uma vez pelo OpenIV."
                    };
                    // Models are added to usedModels right away, so a later pack in the same call
                    // cannot reuse them.
                    registry.Vehicles.Add(item); added.Add(item); foreach (var model in pack.Models) usedModels.Add(model);
                }
                // One revision bump per import, however many packs were added; this makes the DLC
                // status report not up to date.
                MarkDirty(registry);
                await SaveUnsafeAsync(registry, ct);
                return added;
            }
            catch
            {
                // Removes only folders made in this call; deletion errors are ignored so the
                // original exception is the one rethrown.
                foreach (var dir in createdDirectories) { try { Directory.Delete(dir, true); } catch { } }
                throw;
            }
            finally
            {
                // Extraction folders are removed on both success and failure; raw packs have an
                // empty TempDirectory and are skipped.
                foreach (var pack in packs)
                    if (!string.IsNullOrWhiteSpace(pack.TempDirectory)) { try { Directory.Delete(pack.TempDirectory, true); } catch { } }
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Only Name, PreviewUrl, Notes and UpdatedAt are taken from the caller; models and files stay
    /// as stored, and the revision is not bumped because DLC content does not change.
    /// </summary>
    public async Task<CustomVehicleEntry> SaveAsync(CustomVehicleEntry entry, CancellationToken ct = default)
    {
        ValidateId(entry.Id); await _gate.WaitAsync(ct);
        try
        {
            var r = await LoadUnsafeAsync(ct); Normalize(r);
            var v = r.Vehicles.FirstOrDefault(x => x.Id == entry.Id) ?? throw new InvalidOperationException("Veículo não encontrado.");
            // A blank name falls back to the humanized model name, for example "sultan_rs" becomes
            // "Sultan Rs".
            v.Name = string.IsNullOrWhiteSpace(entry.Name) ? Humanize(v.Model) : entry.Name.Trim();
            // A null PreviewUrl keeps the current one, while a null Notes clears it to an empty
            // string.
            v.PreviewUrl = entry.PreviewUrl ?? v.PreviewUrl;
            v.Notes = entry.Notes ?? "";
            v.UpdatedAt = DateTimeOffset.UtcNow;
            await SaveUnsafeAsync(r, ct);
            return v;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// An unknown id returns without error and without saving.
    /// </summary>
    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        ValidateId(id); await _gate.WaitAsync(ct);
        try
        {
            var r = await LoadUnsafeAsync(ct); Normalize(r);
            var item = r.Vehicles.FirstOrDefault(x => x.Id == id); if (item is null) return;
            // The registry is saved and marked dirty before files are removed, so failures while
            // deleting the folder or previews are ignored and leave the registry consistent.
            r.Vehicles.Remove(item); MarkDirty(r); await SaveUnsafeAsync(r, ct);
            try { Directory.Delete(Path.Combine(_paths.Vehicles, id), true); } catch { }
            // Preview files are named vehicle-{id}.{ext}, matching what SetPreviewFileAsync
            // writes.
            try { foreach (var f in Directory.EnumerateFiles(_paths.OverlayAssets, "vehicle-" + id + ".*")) File.Delete(f); } catch { }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The id and the file are checked before taking the gate; the returned URL points at the local
    /// overlay server's assets path.
    /// </summary>
    public async Task<string> SetPreviewFileAsync(string id, string source, CancellationToken ct = default)
    {
        ValidateId(id);
        if (!File.Exists(source)) throw new FileNotFoundException("Preview não encontrado.", source);
        string ext = Path.GetExtension(source).ToLowerInvariant();
        if (ext is not (".png" or ".jpg" or ".jpeg" or ".webp")) throw new InvalidOperationException("Preview deve ser PNG/JPG/WEBP.");
        await _gate.WaitAsync(ct);
        try { var r = await LoadUnsafeAsync(ct); var v = r.Vehicles.FirstOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("Veículo não encontrado.");
            Directory.CreateDirectory(_paths.OverlayAssets);
            // Removes previews of any extension first, so switching from .png to .jpg leaves a
            // single file.
            foreach (var oldFile in Directory.EnumerateFiles(_paths.OverlayAssets, "vehicle-" + id + ".*")) { try { File.Delete(oldFile); } catch { } }
            string dest = Path.Combine(_paths.OverlayAssets, "vehicle-" + id + ext); File.Copy(source, dest, true);
            // The file name is escaped before going into the URL, and the registry is saved with
            // the new URL.
            v.PreviewUrl = $"http://127.0.0.1:{_overlayPort}/assets/{Uri.EscapeDataString(Path.GetFileName(dest))}"; v.UpdatedAt = DateTimeOffset.UtcNow; await SaveUnsafeAsync(r, ct); return v.PreviewUrl; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Installed requires the dlc.rpf to exist; UpToDate also requires BuiltRevision to equal
    /// Revision. Pending is always false here.
    /// </summary>
    public async Task<VehicleDlcStatus> GetDlcStatusAsync(string gtaPath, CancellationToken ct = default)
    {
        bool valid = ModManager.ValidateGtaPath(gtaPath); string path = GetDlcPath(gtaPath);
        await _gate.WaitAsync(ct);
        try { var r = await LoadUnsafeAsync(ct); Normalize(r);
            // VehicleCount counts models, with at least 1 per entry: entries with 2 and 0 models
            // give 3.
            return new VehicleDlcStatus { ValidGtaPath = valid, Installed = valid && File.Exists(path), UpToDate = valid && File.Exists(path) && r.BuiltRevision == r.Revision,
                Pending = false, DlcPath = path, DlcListEntry = DlcListEntry,
                VehicleCount = r.Vehicles.Sum(x => Math.Max(1, x.Models.Count)), Revision = r.Revision, BuiltRevision = r.BuiltRevision, Message = valid ? "GarriBex Vehicles pronto para validação/rebuild." : "Selecione uma pasta GTA V válida." };
        } finally { _gate.Release(); }
    }

    /// <summary>
    /// Rebuilds only when the status is not up to date; the status check and the rebuild each take
    /// the gate separately.
    /// </summary>
    public async Task<VehicleDlcStatus> EnsureDlcInstalledAsync(string gtaPath, CancellationToken ct = default)
    {
        var s = await GetDlcStatusAsync(gtaPath, ct);
        return s.UpToDate ? s : await RebuildDlcAsync(gtaPath, ct);
    }

    public async Task<VehicleDlcStatus> RebuildDlcAsync(string gtaPath, CancellationToken ct = default)
    {
        // The target folder is created before the running-game check, so it exists even when the
        // build is deferred.
        if (!ModManager.ValidateGtaPath(gtaPath)) throw new InvalidOperationException("Pasta do GTA V inválida.");
        string target = GetDlcPath(gtaPath); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // While the game is running, nothing is built; the current status is returned with Pending
        // set and the deferral message.
        if (GameProcessDetector.IsRunning())
        { var p = await GetDlcStatusAsync(gtaPath, ct); p.Pending = true; p.Message = "GTA está aberto. O GarriBex Vehicles será reconstruído automaticamente quando o jogo fechar."; return p; }

        await _gate.WaitAsync(ct);
        try
        {
            var r = await LoadUnsafeAsync(ct); Normalize(r);
            // Only model files that still exist on disk are packed; missing ones are skipped
            // without error.
            var entries = r.Vehicles.ToArray(); var modelFiles = entries.SelectMany(x => x.Files).Where(f => ModelExtensions.Contains(Path.GetExtension(f)) && File.Exists(f)).ToArray();
            // An empty registry passes this check and produces a DLC whose vehicles.rpf is empty
            // and whose appdata.xml has no metadata items.
            if (modelFiles.Length == 0 && entries.Length > 0) throw new InvalidOperationException("Nenhum recurso .yft/.ytd válido está registrado.");
            // vehicles.rpf is flat, so two vehicles that both carry, for example, wheels.ytd would
            // overwrite each other; the build stops instead.
            var collision = modelFiles.GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (collision is not null) throw new InvalidOperationException("Colisão de arquivo no DLC: " + collision.Key);
            // A unique staging folder under the cache, removed in the finally below whatever the
            // outcome.
            string staging = Path.Combine(_paths.Cache, "garribexvehicles-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
            try
            {
                string vehiclesRpf = Path.Combine(staging, "vehicles.rpf");
                await OpenRpf7Builder.BuildAsync(vehiclesRpf, modelFiles.Select(f => new OpenRpf7Builder.Source(Path.GetFileName(f), f)), ct);
                // Reads the archive back and checks that every expected name is listed before it
                // is used.
                await OpenRpf7Builder.VerifyAsync(vehiclesRpf, modelFiles.Select(Path.GetFileName)!, ct);

                var metadata = new List<(string FileName, string SourcePath, string Type)>();
                // vehicleIndex is 1-based and rises for every entry, even one without metadata, so
                // numbers follow registry order.
                int vehicleIndex = 0;
                foreach (var item in entries)
                {
                    vehicleIndex++;
                    foreach (var source in item.Files.Where(f => File.Exists(f) && CanonicalMetaName(f) is not null))
                    {
                        var canonicalName = CanonicalMetaName(source)!;
                        // Parsed only to fail early on malformed XML before anything is written to
                        // the game folder.
                        _ = XDocument.Load(source);
                        string type = canonicalName switch
                        {
                            "vehicles.meta" => "VEHICLE_METADATA_FILE",
                            "handling.meta" => "HANDLING_FILE",
                            "carvariations.meta" => "VEHICLE_VARIATION_FILE",
                            "carcols.meta" => "CARCOLS_FILE",
                            "vehiclelayouts.meta" => "VEHICLE_LAYOUTS_FILE",
                            _ => ""
                        };
                        if (type.Length == 0) continue;
                        // typeIndex counts files of the same type across all vehicles, not per
                        // vehicle.
                        int typeIndex = metadata.Count(x => x.Type == type) + 1;
                        // Worked example: vehicle 1's handling.meta becomes handling_1_1.meta, and
                        // vehicle 2's becomes handling_2_2.meta. If vehicle 1 also had
                        // vehicles.meta and vehicles_2.meta, they become vehicles_1_1.meta and
                        // vehicles_1_2.meta. Names stay unique because typeIndex never repeats
                        // within a type.
                        string fileName = $"{Path.GetFileNameWithoutExtension(canonicalName)}_{vehicleIndex}_{typeIndex}.meta";
                        var dest = Path.Combine(staging, fileName);
                        File.Copy(source, dest, true);
                        metadata.Add((fileName, dest, type));
                    }
                }
                // Passes as soon as any entry contributed a vehicles.meta.
                if (entries.Length > 0 && !metadata.Any(x => x.Type == "VEHICLE_METADATA_FILE"))
                    throw new InvalidOperationException("Cada pacote de veículo precisa disponibilizar vehicles.meta para o GTA registrar o model name.");

                var appData = Path.Combine(staging, "appdata.xml"); var setup = Path.Combine(staging, "setup2.xml");
                // Written without a BOM, then parsed back on the following line to confirm both
                // documents are well-formed.
                await File.WriteAllTextAsync(appData, BuildAppData(metadata), new UTF8Encoding(false), ct);
                await File.WriteAllTextAsync(setup, BuildSetup(), new UTF8Encoding(false), ct);
                _ = XDocument.Load(appData); _ = XDocument.Load(setup);
                // The outer archive holds the two descriptors, the inner vehicles.rpf and every
                // renamed metadata file at its root.
                var rootSources = new List<OpenRpf7Builder.Source>
                {
                    new("appdata.xml", appData), new("setup2.xml", setup), new("vehicles.rpf", vehiclesRpf)
                };
                rootSources.AddRange(metadata.Select(x => new OpenRpf7Builder.Source(x.FileName, x.SourcePath)));
                string built = Path.Combine(staging, "dlc.rpf");
                await OpenRpf7Builder.BuildAsync(built, rootSources, ct);
                await OpenRpf7Builder.VerifyAsync(built, rootSources.Select(x => x.Name), ct);
                // The built file is copied next to the target as .new, verified again, then moved
                // over dlc.rpf, so an existing DLC is replaced only by a verified file; the .new
                // file is deleted if any step fails.
                string tmp = target + ".new";
                try { File.Copy(built, tmp, true); await OpenRpf7Builder.VerifyAsync(tmp, rootSources.Select(x => x.Name), ct); File.Move(tmp, target, true); }
                finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
                // Matching BuiltRevision to Revision is what makes later status checks report up
                // to date; every entry is flagged installed.
                r.BuiltRevision = r.Revision; r.LastBuiltAt = DateTimeOffset.UtcNow; foreach (var item in r.Vehicles) { item.Status = "installed"; item.UpdatedAt = DateTimeOffset.UtcNow; }
                await SaveUnsafeAsync(r, ct);
                // VehicleCount uses the same formula as GetDlcStatusAsync.
                return new VehicleDlcStatus { ValidGtaPath = true, Installed = true, UpToDate = true, Pending = false, DlcPath = target, DlcListEntry = DlcListEntry, VehicleCount = entries.Sum(x => Math.Max(1, x.Models.Count)), Revision = r.Revision, BuiltRevision = r.BuiltRevision, Message = $"DLC READY · {entries.Sum(x => Math.Max(1, x.Models.Count))} veículo(s) em mods/update/x64/dlcpacks/{DlcPackName}/dlc.rpf." };
            }
            finally { try { Directory.Delete(staging, true); } catch { } }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Opens the vehicles root, or one vehicle's folder, creating it first; a validated 32-hex id
    /// can only name a direct child folder.
    /// </summary>
    public void OpenFolder(string? id = null)
    { string path = _paths.Vehicles; if (!string.IsNullOrWhiteSpace(id)) { ValidateId(id); path = Path.Combine(path, id); } Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo("explorer.exe", '"' + path + '"') { UseShellExecute = true }); }
    public static string GetDlcPath(string gtaPath) => Path.Combine(gtaPath ?? "", "mods", "update", "x64", "dlcpacks", DlcPackName, "dlc.rpf");

    /// <summary>
    /// Import-time grouping of files and model names; TempDirectory is empty for raw packs and
    /// owned by the caller otherwise.
    /// </summary>
    private sealed class VehicleImportPack
    {
        public List<string> Files { get; set; } = new();
        public List<string> Models { get; set; } = new();
        public string SourceType { get; set; } = "raw";
        public string TempDirectory { get; set; } = "";
    }
    private static VehicleImportPack BuildPack(IEnumerable<string> input, string source)
    {
        // Keeps only existing model files and recognized metadata files, dropping readmes, images
        // and the like.
        var files = input.Where(File.Exists).Where(IsVehicleSourceFile).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Models come from .yft names minus the _hi and +hi variants, so adder.yft plus
        // adder_hi.yft yields the single model "adder".
        var models = files.Where(f => Path.GetExtension(f).Equals(".yft", StringComparison.OrdinalIgnoreCase))
            .Select(f => Path.GetFileNameWithoutExtension(f)).Where(n => !n.EndsWith("_hi", StringComparison.OrdinalIgnoreCase) && !n.EndsWith("+hi", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return new VehicleImportPack { Files = files, Models = models, SourceType = source };
    }
    // Alguns empacotadores usam nomes próprios para os arquivos de metadata
    // (por exemplo __vehicles.meta). Detectamos também pelo conteúdo XML do
    // metadata para não obrigar o usuário a renomear arquivos manualmente.
    private static bool IsVehicleSourceFile(string path)
    {
        // Recognition may open and parse the file when the extension is .meta, so this is not a
        // cheap check.
        return ModelExtensions.Contains(Path.GetExtension(path)) || CanonicalMetaName(path) is not null;
    }

    /// <summary>
    /// Returns a lowercased name from MetaNames, or null for non-.meta files, unreadable files,
    /// invalid XML or unknown roots.
    /// </summary>
    private static string? CanonicalMetaName(string path)
    {
        string name = Path.GetFileName(path);
        if (MetaNames.Contains(name)) return name.ToLowerInvariant();
        if (!Path.GetExtension(path).Equals(".meta", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            return null;
        try
        {
            using var stream = File.OpenRead(path);
            var doc = XDocument.Load(stream, LoadOptions.None);
            string root = doc.Root?.Name.LocalName ?? "";
            // Known root elements map to canonical names, compared case-insensitively.
            if (root.Equals("CVehicleModelInfo__InitDataList", StringComparison.OrdinalIgnoreCase)) return "vehicles.meta";
            if (root.Equals("CHandlingDataMgr", StringComparison.OrdinalIgnoreCase)) return "handling.meta";
            if (root.Equals("CVehicleModelInfoVariation", StringComparison.OrdinalIgnoreCase)) return "carvariations.meta";
            if (root.Equals("CVehicleModelInfoVarGlobal", StringComparison.OrdinalIgnoreCase)) return "carcols.meta";
            if (root.Equals("CVehicleMetadataMgr", StringComparison.OrdinalIgnoreCase)) return "vehiclelayouts.meta";
            // Alguns pacotes antigos usam nomes completamente próprios para o metadata
            // do modelo, mas preservam a estrutura de registro do veículo (modelName/txdName).
            if (doc.Descendants().Any(x => x.Name.LocalName.Equals("modelName", StringComparison.OrdinalIgnoreCase))
                && doc.Descendants().Any(x => x.Name.LocalName.Equals("txdName", StringComparison.OrdinalIgnoreCase)))
                return "vehicles.meta";
        }
        catch { }
        return null;
    }


    /// <summary>
    /// Starting from each chosen file's folder, this scans that folder tree (up to 6000 entries)
    /// and then walks up to five ancestor levels. At each level it checks .meta files and the
    /// data/common/content/dlc/meta subfolders (up to 1200 each). Because the tree scan also
    /// accepts .yft/.ytd, picking one .yft pulls in every model below its folder.
    /// </summary>
    private static IEnumerable<string> DiscoverCompanionFiles(IEnumerable<string> selected)
    {
        var initial = selected.Where(File.Exists)
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var result = new HashSet<string>(initial, StringComparer.OrdinalIgnoreCase);

        foreach (var file in initial)
        {
            string? startDir = Path.GetDirectoryName(file);
            if (string.IsNullOrWhiteSpace(startDir)) continue;

            try
            {
                // Errors such as denied access are swallowed so that one unreadable folder does
                // not stop discovery.
                foreach (var candidate in Directory.EnumerateFiles(startDir, "*", SearchOption.AllDirectories).Take(6000))
                    if (IsVehicleSourceFile(candidate)) result.Add(Path.GetFullPath(candidate));
            }
            catch { }

            var dir = new DirectoryInfo(startDir);
            // Level 0 is the file's own folder; Parent becomes null at a drive root, which also
            // ends the loop.
            for (int level = 0; level < 5 && dir is not null; level++, dir = dir.Parent!)
            {
                try
                {
                    foreach (var candidate in dir.EnumerateFiles("*.meta", SearchOption.TopDirectoryOnly))
                        if (IsVehicleSourceFile(candidate.FullName)) result.Add(candidate.FullName);
                    foreach (var common in new[] { "data", "common", "content", "dlc", "meta" })
                    {
                        string path = Path.Combine(dir.FullName, common);
                        if (!Directory.Exists(path)) continue;
                        foreach (var candidate in Directory.EnumerateFiles(path, "*.meta", SearchOption.AllDirectories).Take(1200))
                            if (IsVehicleSourceFile(candidate)) result.Add(Path.GetFullPath(candidate));
                    }
                }
                catch { }

                // Não procurar além de Downloads/Desktop; essas pastas podem conter
                // milhares de jogos e arquivos irrelevantes.
                if (dir.Name.Equals("Downloads", StringComparison.OrdinalIgnoreCase) ||
                    dir.Name.Equals("Desktop", StringComparison.OrdinalIgnoreCase)) break;
            }
        }
        return result;
    }

    /// <summary>
    /// OIV files are read as ZIP. On success, the caller owns the extraction folder through
    /// TempDirectory; on failure, this method deletes it before rethrowing.
    /// </summary>
    private static async Task<VehicleImportPack> ExtractArchiveAsync(string path, CancellationToken ct)
    {
        string tmp = Path.Combine(Path.GetTempPath(), "GarriBexVehicle-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(tmp);
        // Extraction is synchronous, so cancellation is only observed after it completes.
        try { ZipFile.ExtractToDirectory(path, tmp); await Task.Yield(); ct.ThrowIfCancellationRequested();
            var files = Directory.EnumerateFiles(tmp, "*", SearchOption.AllDirectories).ToArray();
            var p = BuildPack(files, Path.GetExtension(path).Equals(".oiv", StringComparison.OrdinalIgnoreCase) ? "oiv-extracted" : "zip-extracted");
            p.TempDirectory = tmp;
            // A pack with no models and no dlc.rpf is returned as is, and ValidatePack rejects it
            // with its generic message.
            if (p.Models.Count == 0)
            {
                if (files.Any(f => Path.GetFileName(f).Equals("dlc.rpf", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("O pacote contém somente dlc.rpf já empacotado. Extraia o conteúdo do veículo pelo OpenIV (arquivos .yft/.ytd e pasta data com vehicles.meta) ou use um ZIP/OIV que contenha esses arquivos soltos.");
            }
            return p;
        }
        catch { try { Directory.Delete(tmp, true); } catch { } throw; }
    }
    /// <summary>
    /// Rules: at least one model, at least one file recognized as vehicles.meta, each model name
    /// matching ModelPattern, and each model having a matching .ytd.
    /// </summary>
    private static void ValidatePack(VehicleImportPack p)
    {
        if (p.Models.Count == 0) throw new InvalidOperationException("Nenhum .yft principal foi encontrado no pacote. Selecione o ZIP/OIV completo ou a pasta extraída do add-on.");
        if (!p.Files.Any(f => string.Equals(CanonicalMetaName(f), "vehicles.meta", StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Não foi encontrado metadata de registro do veículo. Agora o GarriBex reconhece vehicles.meta mesmo renomeado e procura automaticamente em data/common/content. Selecione o ZIP/OIV completo ou use “Importar pasta” na raiz extraída do add-on (onde existam os .yft/.ytd e a pasta de dados). Pacotes que contêm somente dlc.rpf continuam precisando ser extraídos, porque um RPF já compilado não pode ser reconstruído com segurança sem os arquivos-fonte.");
        foreach (var model in p.Models)
        {
            if (!ModelPattern.IsMatch(model)) throw new InvalidOperationException("Model name inválido: " + model);
            // adder.yft needs adder.ytd somewhere in the pack; the match is by file name only.
            if (!p.Files.Any(f => Path.GetFileName(f).Equals(model + ".ytd", StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException($"O veículo '{model}' precisa de {model}.ytd junto com o .yft.");
        }
        // Every .meta must parse, including ones not recognized as a known type.
        foreach (var meta in p.Files.Where(f => Path.GetExtension(f).Equals(".meta", StringComparison.OrdinalIgnoreCase)))
        { try { _ = XDocument.Load(meta); } catch (Exception ex) { throw new InvalidOperationException("Metadata XML inválida: " + Path.GetFileName(meta) + " · " + ex.Message); } }
    }

    /// <summary>
    /// vehicles.rpf is registered as a persistent RPF_FILE; each metadata file is registered
    /// disabled and also listed in the change set's filesToEnable, in the same order.
    /// </summary>
    private static string BuildAppData(IEnumerable<(string FileName, string SourcePath, string Type)> metadata)
    {
        var data = new StringBuilder();
        data.Append($"<Item><filename>{Device}:/vehicles.rpf</filename><fileType>RPF_FILE</fileType><overlay value=\"false\"/><disabled value=\"true\"/><persistent value=\"true\"/></Item>");
        var filesToEnable = new StringBuilder($"<Item>{Device}:/vehicles.rpf</Item>");
        foreach (var item in metadata)
        {
            data.Append($"<Item><filename>{Device}:/{item.FileName}</filename><fileType>{item.Type}</fileType><overlay value=\"false\"/><disabled value=\"true\"/><persistent value=\"false\"/></Item>");
            filesToEnable.Append($"<Item>{Device}:/{item.FileName}</Item>");
        }
        return $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><CDataFileMgr__ContentsOfDataFileXml><disabledFiles/><includedXmlFiles/>" +
               $"<includedDataFiles/><dataFiles>{data}</dataFiles><contentChangeSets>" +
               $"<Item><changeSetName>{ChangeSet}</changeSetName><mapChangeSetData/><filesToEnable>{filesToEnable}</filesToEnable><filesToDisable/></Item></contentChangeSets><patchFiles/></CDataFileMgr__ContentsOfDataFileXml>";
    }
    /// <summary>
    /// The device name and change set name here are literals that must match Device and ChangeSet;
    /// the change set sits in the GROUP_STARTUP group.
    /// </summary>
    private static string BuildSetup() => "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SSetupData><deviceName>dlc_garribexvehicles</deviceName><datFile>appdata.xml</datFile><timeStamp>2026-08-24T00:00:00Z</timeStamp><nameHash>garribexvehicles</nameHash><contentChangeSetGroups><Item><NameHash>GROUP_STARTUP</NameHash><ContentChangeSets><Item>garribexvehicles_AUTOGEN</Item></ContentChangeSets></Item></contentChangeSetGroups><type>EXTRACONTENT_COMPAT_PACK</type><order value=\"1\"/></SSetupData>";
    /// <summary>
    /// A registry that is missing or null is treated as empty. A registry that cannot be read or
    /// parsed raises an error, so the stored list is not replaced by an empty one.
    /// </summary>
    private async Task<CustomVehicleRegistry> LoadUnsafeAsync(CancellationToken ct) { if (!File.Exists(RegistryPath)) return new(); try { return JsonSerializer.Deserialize<CustomVehicleRegistry>(await File.ReadAllTextAsync(RegistryPath, ct), _json) ?? new(); } catch (Exception ex) when (ex is not OperationCanceledException) { throw new InvalidOperationException("Não foi possível ler o registro de veículos: " + ex.Message, ex); } }
    /// <summary>
    /// Overwrites the whole registry in one write, without a BOM, creating the vehicles folder if
    /// it is missing.
    /// </summary>
    private async Task SaveUnsafeAsync(CustomVehicleRegistry r, CancellationToken ct) { Directory.CreateDirectory(_paths.Vehicles); await File.WriteAllTextAsync(RegistryPath, JsonSerializer.Serialize(r, _json), new UTF8Encoding(false), ct); }
    /// <summary>
    /// Entries that only have Model get Models = [Model]; Model is then reset to the first entry of
    /// Models. For example, Model "x" with Models ["y","z"] becomes "y".
    /// </summary>
    private static void Normalize(CustomVehicleRegistry r) { r.Vehicles ??= new(); foreach (var v in r.Vehicles) { v.Models ??= new(); v.Files ??= new(); if (v.Models.Count == 0 && !string.IsNullOrWhiteSpace(v.Model)) v.Models.Add(v.Model); v.Model = v.Models.FirstOrDefault() ?? v.Model ?? ""; } }
    /// <summary>
    /// The new revision always exceeds BuiltRevision: 3/3 becomes 4, and 2/5 becomes 6.
    /// </summary>
    private static void MarkDirty(CustomVehicleRegistry r) => r.Revision = Math.Max(r.Revision, r.BuiltRevision) + 1;
    /// <summary>
    /// Accepts exactly the 32-hex-digit "N" GUID format that ImportAsync uses for folder names.
    /// </summary>
    private static void ValidateId(string id) { if (string.IsNullOrWhiteSpace(id) || !Regex.IsMatch(id, "^[a-fA-F0-9]{32}$")) throw new InvalidOperationException("ID de veículo inválido."); }
    /// <summary>
    /// Underscores become spaces before title-casing: "sultan_rs" gives "Sultan Rs", while an
    /// all-caps "ADDER" stays "ADDER" because ToTitleCase leaves all-uppercase words unchanged.
    /// </summary>
    private static string Humanize(string s) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase((s ?? "vehicle").Replace('_', ' '));
}
