/*
 * Keeps a JSON registry of custom ped skins, each with its own folder of copied files, and builds
 * them into one add-on DLC archive for the game. ImportAsync turns loose files or ZIP/OIV archives
 * into staged entries, SaveAsync and SetPreviewFileAsync edit them, and DeleteAsync removes them;
 * every change that alters the pack's contents raises the registry Revision. RebuildDlcAsync packs
 * the buildable skins into peds.rpf plus generated metadata, installs dlc.rpf under the game
 * folder and records BuiltRevision, which GetDlcStatusAsync compares with Revision. Each registry
 * operation holds one semaphore while it loads, normalizes, changes and saves the whole registry.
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
/// Gerencia skins (custom peds) como um pacote DLC próprio, no mesmo formato do GarriBex Vehicles.
///
/// DLC name: GarriBexSkins
/// Device:   dlc_garribexskins
/// Pack:     garribexskins_AUTOGEN
///
/// Todos os .yft/.ydd/.ytd/.ymt entram em peds.rpf, que vai dentro de
/// mods/update/x64/dlcpacks/garribexskins/dlc.rpf junto com um peds.meta gerado a partir do
/// model name e do template (male/female) de cada skin.
/// </summary>
public sealed class SkinManager
{
    /// <summary>
    /// Folder name under dlcpacks and the nameHash in setup2.xml; GetDlcPath builds the install
    /// path from it.
    /// </summary>
    public const string DlcPackName = "garribexskins";
    /// <summary>
    /// Returned in every status so the UI can show the exact line that dlclist.xml must contain.
    /// </summary>
    public const string DlcListEntry = "<Item>dlcpacks:/garribexskins/</Item>";
    /// <summary>
    /// Registry file inside AppPaths.Skins; ModManager reads the same file to write the skin list
    /// into the mod's runtime config.
    /// </summary>
    internal const string RegistryFileName = "skins.json";
    /// <summary>
    /// Device prefix used by every file path in appdata.xml and as deviceName in setup2.xml; the
    /// two must match for the files to resolve.
    /// </summary>
    private const string Device = "dlc_garribexskins";
    private const string ChangeSet = "garribexskins_AUTOGEN";
    /// <summary>
    /// A skin enters the pack only with a model name and at least the four files of a ped
    /// (.yft, .ydd, .ytd, .ymt); the desktop counts "raw" skins with the same rule.
    /// </summary>
    public const int MinimumSkinFiles = 4;
    /// <summary>
    /// Only these extensions are kept from an import and packed; .yld is accepted beyond the four
    /// core ped files.
    /// </summary>
    private static readonly HashSet<string> PedExtensions = new(StringComparer.OrdinalIgnoreCase) { ".yft", ".ydd", ".ytd", ".ymt", ".yld" };
    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase) { ".oiv", ".zip" };
    /// <summary>
    /// Model names are 1 to 80 letters, digits or underscores: a_f_y_beach_01 passes, my-ped or an
    /// empty string fail.
    /// </summary>
    private static readonly Regex ModelPattern = new("^[A-Za-z0-9_]{1,80}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly AppPaths _paths; private readonly int _overlayPort;
    private string RegistryPath => Path.Combine(_paths.Skins, RegistryFileName);
    /// <summary>
    /// Serializes every read-modify-write of the registry; callers of LoadUnsafeAsync and
    /// SaveUnsafeAsync hold it, so two operations never overwrite each other's changes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public SkinManager(AppPaths paths, int overlayPort = 32146) { _paths = paths; _overlayPort = overlayPort; }

    public async Task<IReadOnlyList<CustomSkinEntry>> ListAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        // Sorted by display name, case-insensitive, on a copy, so the stored order is untouched.
        try { var r = await LoadUnsafeAsync(ct); Normalize(r); return r.Skins.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray(); }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<CustomSkinEntry>> ImportAsync(IEnumerable<string> sourceFiles, CancellationToken ct = default)
    {
        // Paths that do not exist are dropped silently and duplicates collapse case-insensitively;
        // only an empty result is rejected.
        var input = sourceFiles.Where(File.Exists).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (input.Length == 0) throw new InvalidOperationException("Selecione os arquivos da skin (.yft/.ydd/.ytd/.ymt) ou um pacote ZIP/OIV.");

        await _gate.WaitAsync(ct);
        try
        {
            var registry = await LoadUnsafeAsync(ct);
            Normalize(registry);
            var packs = new List<SkinImportPack>();
            // Arquivos soltos escolhidos juntos formam uma única skin.
            var raw = input.Where(x => !ArchiveExtensions.Contains(Path.GetExtension(x))).ToArray();
            // Any non-archive file goes here, but BuildPack keeps only ped extensions, so an
            // unrelated file is ignored rather than rejected.
            if (raw.Length > 0) packs.Add(BuildPack(raw, "raw"));
            // Pacotes ZIP/OIV são extraídos num diretório temporário, removido ao final.
            foreach (var archive in input.Where(x => ArchiveExtensions.Contains(Path.GetExtension(x))))
                packs.Add(await ExtractArchiveAsync(archive, ct));

            // Blank models are excluded, so any number of skins without a model can coexist;
            // matching is case-insensitive, so Player and player clash.
            var usedModels = registry.Skins.Select(x => x.Model).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var added = new List<CustomSkinEntry>();
            // Tracks every folder made in this call so a failure on a later pack can undo the
            // earlier ones.
            var createdDirectories = new List<string>();
            try
            {
                foreach (var pack in packs)
                {
                    ValidatePack(pack);
                    // Packs of this same import count too, so two packs with one model fail here.
                    if (pack.Model.Length > 0 && usedModels.Contains(pack.Model)) throw new InvalidOperationException($"A skin '{pack.Model}' já existe no GarriBex Skins.");
                    // The 32-character hex id from format N is the folder name and the value
                    // ValidateId later accepts.
                    var id = Guid.NewGuid().ToString("N");
                    // The folder is new, so the rename below only triggers when one pack holds two
                    // files with the same name, e.g. from different archive subfolders.
                    string dir = Path.Combine(_paths.Skins, id);
                    Directory.CreateDirectory(dir);
                    createdDirectories.Add(dir);
                    var files = new List<string>();
                    foreach (var source in pack.Files)
                    {
                        string name = Path.GetFileName(source);
                        string dest = Path.Combine(dir, name);
                        // Same clash rule as the vehicles: a second head_000_r.ydd becomes
                        // head_000_r_2.ydd instead of overwriting the first.
                        if (File.Exists(dest))
                        {
                            string baseName = Path.GetFileNameWithoutExtension(name); string ext = Path.GetExtension(name);
                            // Counts upward from 2 until a free name is found: head_000_r_2.ydd,
                            // then head_000_r_3.ydd.
                            int n = 2; do { dest = Path.Combine(dir, $"{baseName}_{n++}{ext}"); } while (File.Exists(dest));
                        }
                        File.Copy(source, dest, true); files.Add(dest);
                    }
                    var item = new CustomSkinEntry
                    {
                        Id = id,
                        Name = Humanize(pack.Model.Length > 0 ? pack.Model : Path.GetFileNameWithoutExtension(pack.Files[0])),
                        Model = pack.Model,
                        SourceType = pack.SourceType,
                        Status = "staged",
                        PedTemplate = GuessTemplate(pack.Model),
                        Files = files,
                        Notes = "Skin add-on gerenciada pelo GarriBex; apenas a linha garribexskins do dlclist.xml precisa ser habilitada uma vez pelo OpenIV."
                    };
                    registry.Skins.Add(item); added.Add(item); if (pack.Model.Length > 0) usedModels.Add(pack.Model);
                }
                // The registry is saved once, after every pack succeeded, so an import either adds
                // all its skins or none.
                MarkDirty(registry);
                await SaveUnsafeAsync(registry, ct);
                return added;
            }
            catch
            {
                // Any failure removes all folders created so far; cleanup errors are swallowed so
                // the original exception is the one rethrown.
                foreach (var dir in createdDirectories) { try { Directory.Delete(dir, true); } catch { } }
                throw;
            }
            finally
            {
                // Runs on success and failure alike; only archive packs have a TempDirectory.
                foreach (var pack in packs)
                    if (!string.IsNullOrWhiteSpace(pack.TempDirectory)) { try { Directory.Delete(pack.TempDirectory, true); } catch { } }
            }
        }
        finally { _gate.Release(); }
    }

    public async Task<CustomSkinEntry> SaveAsync(CustomSkinEntry entry, CancellationToken ct = default)
    {
        // The id is checked before taking the lock, so a malformed id never touches the registry.
        ValidateId(entry.Id); await _gate.WaitAsync(ct);
        try
        {
            var r = await LoadUnsafeAsync(ct); Normalize(r);
            var v = r.Skins.FirstOrDefault(x => x.Id == entry.Id) ?? throw new InvalidOperationException("Skin não encontrada.");
            // A blank model is allowed and clears the registration, which also makes the skin
            // unbuildable.
            string model = (entry.Model ?? "").Trim();
            if (model.Length > 0)
            {
                if (!ModelPattern.IsMatch(model)) throw new InvalidOperationException("Model name inválido: " + model);
                if (r.Skins.Any(x => x.Id != v.Id && string.Equals(x.Model, model, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException($"O model '{model}' já está registrado em outra skin.");
                // The GTA streams the ped by the .yft name, so an imported skin must be registered
                // under one of its own .yft files. Skins without files name a model of the game.
                var yft = v.Files.Where(f => Path.GetExtension(f).Equals(".yft", StringComparison.OrdinalIgnoreCase)).Select(Path.GetFileNameWithoutExtension).ToArray();
                if (v.Files.Count > 0 && !yft.Contains(model, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException(yft.Length == 0 ? "Esta skin não tem arquivo .yft; importe novamente o pacote completo do ped." : "O model name precisa ser o nome de um .yft importado: " + string.Join(", ", yft));
            }
            string template = NormalizeTemplate(entry.PedTemplate);
            // Model and template both end up in peds.meta, so changing either makes the pack stale.
            if (!string.Equals(v.Model, model, StringComparison.Ordinal) || v.PedTemplate != template)
            { v.Model = model; v.PedTemplate = template; v.Status = "staged"; MarkDirty(r); }
            // A blank name is regenerated from the model, or from the current name when the model
            // is blank too.
            v.Name = string.IsNullOrWhiteSpace(entry.Name) ? Humanize(model.Length > 0 ? model : v.Name) : entry.Name.Trim();
            // A blank PreviewUrl keeps the old one. Notes, by contrast, are cleared when null.
            v.PreviewUrl = string.IsNullOrWhiteSpace(entry.PreviewUrl) ? v.PreviewUrl : entry.PreviewUrl;
            // Name, preview and notes changes are saved without MarkDirty because they do not go
            // into the pack.
            v.Notes = entry.Notes ?? "";
            v.UpdatedAt = DateTimeOffset.UtcNow;
            await SaveUnsafeAsync(r, ct);
            return v;
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        ValidateId(id); await _gate.WaitAsync(ct);
        try
        {
            var r = await LoadUnsafeAsync(ct); Normalize(r);
            // An unknown id returns quietly, so deleting twice is harmless.
            var item = r.Skins.FirstOrDefault(x => x.Id == id); if (item is null) return;
            // The registry is saved first; errors while removing the skin folder and its preview
            // files are then ignored.
            r.Skins.Remove(item); MarkDirty(r); await SaveUnsafeAsync(r, ct);
            try { Directory.Delete(Path.Combine(_paths.Skins, id), true); } catch { }
            try { foreach (var f in Directory.EnumerateFiles(_paths.OverlayAssets, "skin-" + id + ".*")) File.Delete(f); } catch { }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Copies an image into the overlay assets folder as skin-{id}.{ext} and stores a local URL to
    /// it as the skin's PreviewUrl.
    /// </summary>
    public async Task<string> SetPreviewFileAsync(string id, string source, CancellationToken ct = default)
    {
        ValidateId(id);
        if (!File.Exists(source)) throw new FileNotFoundException("Preview não encontrado.", source);
        string ext = Path.GetExtension(source).ToLowerInvariant();
        // Checked by extension only, before the lock is taken.
        if (ext is not (".png" or ".jpg" or ".jpeg" or ".webp")) throw new InvalidOperationException("Preview deve ser PNG/JPG/WEBP.");
        await _gate.WaitAsync(ct);
        try { var r = await LoadUnsafeAsync(ct); Normalize(r); var v = r.Skins.FirstOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("Skin não encontrada.");
            Directory.CreateDirectory(_paths.OverlayAssets);
            // Removes every earlier preview for this id, so switching from .png to .jpg does not
            // leave two files behind.
            foreach (var oldFile in Directory.EnumerateFiles(_paths.OverlayAssets, "skin-" + id + ".*")) { try { File.Delete(oldFile); } catch { } }
            string dest = Path.Combine(_paths.OverlayAssets, "skin-" + id + ext); File.Copy(source, dest, true);
            // The file name is escaped for the URL; the preview does not change the pack, so the
            // revision stays as it was.
            v.PreviewUrl = $"http://127.0.0.1:{_overlayPort}/assets/{Uri.EscapeDataString(Path.GetFileName(dest))}"; v.UpdatedAt = DateTimeOffset.UtcNow; await SaveUnsafeAsync(r, ct); return v.PreviewUrl; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Reports install state without building anything; RawSkinCount counts only skins IsBuildable
    /// accepts.
    /// </summary>
    public async Task<SkinDlcStatus> GetDlcStatusAsync(string gtaPath, CancellationToken ct = default)
    {
        bool valid = ModManager.ValidateGtaPath(gtaPath); string path = GetDlcPath(gtaPath);
        await _gate.WaitAsync(ct);
        try { var r = await LoadUnsafeAsync(ct); Normalize(r);
            // Up to date means the game path is valid, dlc.rpf exists and the last build used the
            // current Revision; Pending is only set by RebuildDlcAsync.
            return new SkinDlcStatus { ValidGtaPath = valid, Installed = valid && File.Exists(path), UpToDate = valid && File.Exists(path) && r.BuiltRevision == r.Revision,
                Pending = false, DlcPath = path, DlcListEntry = DlcListEntry, RawSkinCount = r.Skins.Count(IsBuildable), Revision = r.Revision, BuiltRevision = r.BuiltRevision,
                Message = valid ? "GarriBex Skins pronto para validação/rebuild." : "Selecione uma pasta GTA V válida." };
        } finally { _gate.Release(); }
    }

    public async Task<SkinDlcStatus> EnsureDlcInstalledAsync(string gtaPath, CancellationToken ct = default)
    {
        var s = await GetDlcStatusAsync(gtaPath, ct);
        // Builds only when the status is stale or the file is missing; otherwise the status is
        // returned unchanged.
        return s.UpToDate ? s : await RebuildDlcAsync(gtaPath, ct);
    }

    public async Task<SkinDlcStatus> RebuildDlcAsync(string gtaPath, CancellationToken ct = default)
    {
        if (!ModManager.ValidateGtaPath(gtaPath)) throw new InvalidOperationException("Pasta do GTA V inválida.");
        // The target folder is created before the running-game check, so it exists even when the
        // build is deferred.
        string target = GetDlcPath(gtaPath); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // While the game is running the build is skipped and a Pending status is returned; the
        // registry stays out of date so the pack is built later.
        if (GameProcessDetector.IsRunning())
        { var p = await GetDlcStatusAsync(gtaPath, ct); p.Pending = true; p.Message = "GTA está aberto. O GarriBex Skins será reconstruído automaticamente quando o jogo fechar."; return p; }

        await _gate.WaitAsync(ct);
        try
        {
            var r = await LoadUnsafeAsync(ct); Normalize(r);
            // Skins without a model or with fewer than MinimumSkinFiles entries are skipped, not
            // reported.
            var skins = r.Skins.Where(IsBuildable).ToArray();
            var modelFiles = new List<string>();
            foreach (var skin in skins)
            {
                // Listed files that are gone from disk are dropped here, but the skin still fails
                // unless its Model.yft survives.
                var files = skin.Files.Where(f => PedExtensions.Contains(Path.GetExtension(f)) && File.Exists(f)).ToArray();
                if (!files.Any(f => Path.GetFileName(f).Equals(skin.Model + ".yft", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"A skin '{skin.Model}' precisa de {skin.Model}.yft na biblioteca. Importe novamente os arquivos da skin.");
                modelFiles.AddRange(files);
            }
            // All files go flat into one peds.rpf, so two skins with the same file name would
            // overwrite each other there; the build stops instead.
            var collision = modelFiles.GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (collision is not null) throw new InvalidOperationException("Colisão de arquivo no DLC: " + collision.Key);
            // A fresh folder per build under the cache, so concurrent or leftover builds never
            // share files.
            string staging = Path.Combine(_paths.Cache, "garribexskins-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
            try
            {
                string pedsRpf = Path.Combine(staging, "peds.rpf");
                await OpenRpf7Builder.BuildAsync(pedsRpf, modelFiles.Select(f => new OpenRpf7Builder.Source(Path.GetFileName(f), f)), ct);
                // Reads the archive back and checks that every expected file name is inside before
                // it is nested.
                await OpenRpf7Builder.VerifyAsync(pedsRpf, modelFiles.Select(Path.GetFileName)!, ct);

                var pedsMeta = Path.Combine(staging, "peds.meta"); var appData = Path.Combine(staging, "appdata.xml"); var setup = Path.Combine(staging, "setup2.xml");
                // Written as UTF-8 without a byte-order mark.
                await File.WriteAllTextAsync(pedsMeta, BuildPedsMeta(skins), new UTF8Encoding(false), ct);
                await File.WriteAllTextAsync(appData, BuildAppData(), new UTF8Encoding(false), ct);
                await File.WriteAllTextAsync(setup, BuildSetup(), new UTF8Encoding(false), ct);
                // Each generated file is parsed back, so malformed XML throws before anything is
                // packed or installed.
                _ = XDocument.Load(pedsMeta); _ = XDocument.Load(appData); _ = XDocument.Load(setup);
                // These names must match what the metadata refers to: appdata.xml is the datFile
                // in setup2.xml, and peds.rpf and peds.meta are the device paths in appdata.xml.
                var rootSources = new List<OpenRpf7Builder.Source>
                {
                    new("appdata.xml", appData), new("setup2.xml", setup), new("peds.rpf", pedsRpf), new("peds.meta", pedsMeta)
                };
                string built = Path.Combine(staging, "dlc.rpf");
                await OpenRpf7Builder.BuildAsync(built, rootSources, ct);
                await OpenRpf7Builder.VerifyAsync(built, rootSources.Select(x => x.Name), ct);
                // Copied next to the target, checked, then moved over it, so the installed dlc.rpf
                // is only ever replaced by a verified file.
                string tmp = target + ".new";
                try { File.Copy(built, tmp, true); await OpenRpf7Builder.VerifyAsync(tmp, rootSources.Select(x => x.Name), ct); File.Move(tmp, target, true); }
                finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
                // The registry is only updated after the move succeeds, so a failed build leaves
                // Revision ahead of BuiltRevision and the next status reports it stale.
                r.BuiltRevision = r.Revision; r.LastBuiltAt = DateTimeOffset.UtcNow; foreach (var item in skins) { item.Status = "installed"; item.UpdatedAt = DateTimeOffset.UtcNow; }
                await SaveUnsafeAsync(r, ct);
                return new SkinDlcStatus { ValidGtaPath = true, Installed = true, UpToDate = true, Pending = false, DlcPath = target, DlcListEntry = DlcListEntry, RawSkinCount = skins.Length, Revision = r.Revision, BuiltRevision = r.BuiltRevision, Message = $"DLC READY · {skins.Length} skin(s) em mods/update/x64/dlcpacks/{DlcPackName}/dlc.rpf." };
            }
            finally { try { Directory.Delete(staging, true); } catch { } }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Creates the folder first so the shell opens an existing path; the path is quoted to survive
    /// spaces, and a given id must pass ValidateId before it is joined.
    /// </summary>
    public void OpenFolder(string? id = null)
    { string path = _paths.Skins; if (!string.IsNullOrWhiteSpace(id)) { ValidateId(id); path = Path.Combine(path, id); } Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo("explorer.exe", '"' + path + '"') { UseShellExecute = true }); }
    /// <summary>
    /// A null game path gives a path relative to the current directory.
    /// </summary>
    public static string GetDlcPath(string gtaPath) => Path.Combine(gtaPath ?? "", "mods", "update", "x64", "dlcpacks", DlcPackName, "dlc.rpf");

    private sealed class SkinImportPack
    {
        public List<string> Files { get; set; } = new();
        public string Model { get; set; } = "";
        public string SourceType { get; set; } = "raw";
        /// <summary>
        /// Set only for packs extracted from an archive; ImportAsync deletes it afterwards.
        /// </summary>
        public string TempDirectory { get; set; } = "";
    }
    private static SkinImportPack BuildPack(IEnumerable<string> input, string source)
    {
        // Non-ped files are dropped and duplicate paths collapse case-insensitively.
        var files = input.Where(File.Exists).Where(f => PedExtensions.Contains(Path.GetExtension(f))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The ped is named after its .yft; _hi files are high-detail copies, not a second ped. With
        // several candidates the model is left blank for the user to register.
        var models = files.Where(f => Path.GetExtension(f).Equals(".yft", StringComparison.OrdinalIgnoreCase))
            .Select(f => Path.GetFileNameWithoutExtension(f)).Where(n => !n.EndsWith("_hi", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Example: player.yft, player_hi.yft, player.ytd and player.ymt give the single candidate
        // player; foo.yft together with bar.yft give a blank model.
        return new SkinImportPack { Files = files, Model = models.Count == 1 ? models[0] : "", SourceType = source };
    }

    private static async Task<SkinImportPack> ExtractArchiveAsync(string path, CancellationToken ct)
    {
        // Every call gets its own temporary folder under the system temp path.
        string tmp = Path.Combine(Path.GetTempPath(), "GarriBexSkin-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(tmp);
        // OIV packages are opened with the ZIP reader just like .zip; cancellation is only checked
        // after extraction ends.
        try { ZipFile.ExtractToDirectory(path, tmp); await Task.Yield(); ct.ThrowIfCancellationRequested();
            var files = Directory.EnumerateFiles(tmp, "*", SearchOption.AllDirectories).ToArray();
            var p = BuildPack(files, Path.GetExtension(path).Equals(".oiv", StringComparison.OrdinalIgnoreCase) ? "oiv-extracted" : "zip-extracted");
            p.TempDirectory = tmp;
            // Detects an archive that holds only an already built dlc.rpf and no loose ped files,
            // and explains instead of reporting a generic empty pack.
            if (p.Files.Count == 0 && files.Any(f => Path.GetFileName(f).Equals("dlc.rpf", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("O pacote contém somente dlc.rpf já empacotado. Extraia a skin pelo OpenIV (arquivos .yft/.ydd/.ytd/.ymt) ou use um ZIP/OIV que contenha esses arquivos soltos.");
            return p;
        }
        catch { try { Directory.Delete(tmp, true); } catch { } throw; }
    }
    private static void ValidatePack(SkinImportPack p)
    {
        if (p.Files.Count == 0) throw new InvalidOperationException("Nenhum arquivo de ped (.yft/.ydd/.ytd/.ymt) foi encontrado. Selecione os arquivos da skin ou o ZIP/OIV completo.");
        // A blank model passes; it is left for the user to set later through SaveAsync.
        if (p.Model.Length > 0 && !ModelPattern.IsMatch(p.Model)) throw new InvalidOperationException("Model name inválido: " + p.Model);
    }

    /// <summary>
    /// Counts entries, not their kinds: a skin with a model and three files stays out of both the
    /// build and RawSkinCount.
    /// </summary>
    private static bool IsBuildable(CustomSkinEntry s) => !string.IsNullOrWhiteSpace(s.Model) && s.Files.Count >= MinimumSkinFiles;

    /// <summary>
    /// One CPedModelInfo entry per skin. The template sets the ped type and the male/female clip
    /// sets, so the ped animates and is treated like an ambient civilian of that sex.
    /// </summary>
    private static string BuildPedsMeta(IEnumerable<CustomSkinEntry> skins)
    {
        // Builds elements whose value sits in a value attribute, such as <HDDist
        // value="3.000000"/>.
        static XElement V(string name, string value) => new(name, new XAttribute("value", value));
        var items = skins.Select(s =>
        {
            bool female = s.PedTemplate == "female";
            // For female: sex F, word female, type CIVFEMALE, so the clip dictionary becomes
            // move_f@generic and the gesture set ANIM_GROUP_GESTURE_F_GENERIC; any other template
            // gives the male values.
            string sex = female ? "F" : "M"; string word = female ? "female" : "male"; string type = female ? "CIVFEMALE" : "CIVMALE";
            return new XElement("Item",
                new XElement("Name", s.Model), new XElement("PropsName", "null"),
                new XElement("ClipDictionaryName", $"move_{sex.ToLowerInvariant()}@generic"), new XElement("BlendShapeFileName", "null"),
                new XElement("ExpressionSetName", $"expr_set_ambient_{word}"), new XElement("ExpressionDictionaryName", "null"), new XElement("ExpressionName", "null"),
                new XElement("Pedtype", type), new XElement("MovementClipSet", $"move_{sex.ToLowerInvariant()}@generic"),
                new XElement("StrafeClipSet", "move_ped_strafing"), new XElement("MovementToStrafeClipSet", "move_ped_to_strafe"),
                new XElement("InjuredStrafeClipSet", "move_strafe_injured"), new XElement("FullBodyDamageClipSet", "dam_ko"), new XElement("AdditiveDamageClipSet", "dam_ad"),
                new XElement("DefaultGestureClipSet", $"ANIM_GROUP_GESTURE_{sex}_GENERIC"), new XElement("FacialClipsetGroupName", $"facial_clipset_group_gen_{word}"),
                new XElement("DefaultVisemeClipSet", $"ANIM_GROUP_VISEMES_{sex}_LO"),
                new XElement("PoseMatcherName", female ? "Female" : "Male"), new XElement("PoseMatcherProneName", female ? "Female_prone" : "Male_prone"),
                new XElement("GetupSetHash", "NMBS_SLOW_GETUPS"), new XElement("CreatureMetadataName", "null"), new XElement("DecisionMakerName", "DEFAULT"),
                new XElement("MotionTaskDataSetName", "STANDARD_PED"), new XElement("DefaultTaskDataSetName", "STANDARD_PED"),
                new XElement("PedCapsuleName", female ? "STANDARD_FEMALE" : "STANDARD_MALE"),
                V("IsStreamedGfx", "false"), V("AmbulanceShouldRespond", "true"), V("CanRideBikeWithNoHelmet", "false"), V("CanSpawnInCar", "true"),
                V("IsHeadBlendPed", "false"), V("bOnlyBulkyItemVariations", "false"),
                new XElement("RelationshipGroup", type), new XElement("NavCapabilitiesName", "STANDARD_PED"), new XElement("PerceptionInfo", "DEFAULT_PERCEPTION"),
                new XElement("DefaultBrawlingStyle", "BS_AI"), new XElement("DefaultUnarmedWeapon", "WEAPON_UNARMED"),
                new XElement("Personality", female ? "Streamed_Female" : "Streamed_Male"), new XElement("CombatInfo", "DEFAULT"),
                new XElement("VfxInfoName", "VFXPEDINFO_HUMAN_GENERIC"), new XElement("AmbientClipsForFlee", "FLEE"),
                V("HDDist", "3.000000"), V("TargetingThreatModifier", "1.000000"), V("KilledPerceptionRangeModifer", "-1.000000"), V("Age", "0"), V("MaxPassengersInCar", "0"),
                new XElement("AbilityType", "SAT_NONE"), new XElement("ThermalBehaviour", "TB_WARM"), new XElement("SuperlodType", "SLOD_HUMAN"),
                new XElement("ScenarioPopStreamingSlot", "SCENARIO_POP_STREAMING_NORMAL"), new XElement("DefaultSpawningPreference", "DSP_NORMAL"),
                V("DefaultRemoveRangeMultiplier", "1.000000"), V("AllowCloseSpawning", "false"));
        });
        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement("CPedModelInfo__InitDataList",
            new XElement("residentTxd", "comp_peds_generic"), new XElement("residentAnims"), new XElement("InitDatas", items),
            new XElement("txdRelationships"), new XElement("multiTxdRelationships")));
        // StringWriter reports UTF-16 by default, which XDocument.Save would write into the
        // declaration; this writer makes the declaration say UTF-8, matching how the text is saved
        // to disk.
        using var writer = new Utf8StringWriter();
        doc.Save(writer);
        return writer.ToString();
    }

    /// <summary>
    /// Overrides only the reported encoding; the text itself stays a .NET string until
    /// File.WriteAllTextAsync encodes it.
    /// </summary>
    private sealed class Utf8StringWriter : StringWriter { public override Encoding Encoding => new UTF8Encoding(false); }

    /// <summary>
    /// Same layout as the vehicles pack: peds.rpf is persistent, peds.meta is not, and both are
    /// listed disabled and enabled through the one change set that setup2.xml puts in the startup
    /// group.
    /// </summary>
    private static string BuildAppData() =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CDataFileMgr__ContentsOfDataFileXml><disabledFiles/><includedXmlFiles/><includedDataFiles/><dataFiles>" +
        $"<Item><filename>{Device}:/peds.rpf</filename><fileType>RPF_FILE</fileType><overlay value=\"false\"/><disabled value=\"true\"/><persistent value=\"true\"/></Item>" +
        $"<Item><filename>{Device}:/peds.meta</filename><fileType>PED_METADATA_FILE</fileType><overlay value=\"false\"/><disabled value=\"true\"/><persistent value=\"false\"/></Item>" +
        $"</dataFiles><contentChangeSets><Item><changeSetName>{ChangeSet}</changeSetName><mapChangeSetData/><filesToEnable><Item>{Device}:/peds.rpf</Item><Item>{Device}:/peds.meta</Item></filesToEnable><filesToDisable/></Item></contentChangeSets><patchFiles/></CDataFileMgr__ContentsOfDataFileXml>";
    /// <summary>
    /// deviceName and the change set must equal the ones in appdata.xml, and datFile must equal the
    /// entry name used when dlc.rpf is built.
    /// </summary>
    private static string BuildSetup() => $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><SSetupData><deviceName>{Device}</deviceName><datFile>appdata.xml</datFile><timeStamp>2026-08-24T00:00:00Z</timeStamp><nameHash>{DlcPackName}</nameHash><contentChangeSetGroups><Item><NameHash>GROUP_STARTUP</NameHash><ContentChangeSets><Item>{ChangeSet}</Item></ContentChangeSets></Item></contentChangeSetGroups><type>EXTRACONTENT_COMPAT_PACK</type><order value=\"1\"/></SSetupData>";
    /// <summary>
    /// A registry that is missing or null is treated as empty. A registry that cannot be read or
    /// parsed raises an error, so the stored list is not replaced by an empty one.
    /// </summary>
    private async Task<CustomSkinRegistry> LoadUnsafeAsync(CancellationToken ct) { if (!File.Exists(RegistryPath)) return new(); try { return JsonSerializer.Deserialize<CustomSkinRegistry>(await File.ReadAllTextAsync(RegistryPath, ct), _json) ?? new(); } catch (Exception ex) when (ex is not OperationCanceledException) { throw new InvalidOperationException("Não foi possível ler o registro de skins: " + ex.Message, ex); } }
    /// <summary>
    /// Rewrites the whole registry in place as indented camelCase JSON without a byte-order mark,
    /// creating the skins folder on first save.
    /// </summary>
    private async Task SaveUnsafeAsync(CustomSkinRegistry r, CancellationToken ct) { Directory.CreateDirectory(_paths.Skins); await File.WriteAllTextAsync(RegistryPath, JsonSerializer.Serialize(r, _json), new UTF8Encoding(false), ct); }
    /// <summary>
    /// Runs after every load so later code can rely on non-null lists, trimmed models and a
    /// template of exactly male or female.
    /// </summary>
    private static void Normalize(CustomSkinRegistry r) { r.Skins ??= new(); foreach (var s in r.Skins) { s.Files ??= new(); s.Model = (s.Model ?? "").Trim(); s.PedTemplate = NormalizeTemplate(s.PedTemplate); } }
    /// <summary>
    /// Anything but female, case-insensitive and trimmed, becomes male: " Female " gives female,
    /// null or "child" gives male.
    /// </summary>
    private static string NormalizeTemplate(string? template) => string.Equals((template ?? "").Trim(), "female", StringComparison.OrdinalIgnoreCase) ? "female" : "male";
    /// <summary>
    /// GTA ped names carry the sex in the second part (a_f_y_beach_01), which picks the starting
    /// template; the user can change it afterwards.
    /// </summary>
    private static string GuessTemplate(string model) => Regex.IsMatch(model ?? "", "^[a-z]+_f_", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ? "female" : "male";
    /// <summary>
    /// Always ends strictly above BuiltRevision: with Revision 5 and BuiltRevision 5 it becomes 6,
    /// and with Revision 3 and BuiltRevision 7 it becomes 8, so the pack reads stale until the next
    /// build.
    /// </summary>
    private static void MarkDirty(CustomSkinRegistry r) => r.Revision = Math.Max(r.Revision, r.BuiltRevision) + 1;
    /// <summary>
    /// Accepts only 32 hex characters, the form ImportAsync generates, before the id is joined into
    /// folder and file paths.
    /// </summary>
    private static void ValidateId(string id) { if (string.IsNullOrWhiteSpace(id) || !Regex.IsMatch(id, "^[a-fA-F0-9]{32}$")) throw new InvalidOperationException("ID de skin inválido."); }
    /// <summary>
    /// Underscores become spaces before title-casing: a_f_y_beach_01 becomes A F Y Beach 01, and
    /// null becomes Skin.
    /// </summary>
    private static string Humanize(string s) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase((s ?? "skin").Replace('_', ' '));
}
