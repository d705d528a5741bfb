/*
 * Runs a one-shot update of an installed application from a JSON plan file and shows its progress
 * in a window built in code. Once the window loads, RunAsync runs a fixed sequence: wait for the
 * running desktop process, download the package, check its SHA-256, extract it to a staging
 * folder, back up the installed files the payload will overwrite, copy the payload over the
 * install directory, then apply an optional delete manifest. The plan is read into _plan, and each
 * later step takes its paths from it. A failure while copying or deleting restores the backup and
 * removes files the update added, and any failure ends in an error view and a log line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarriBex.Updater;

public sealed class UpdaterWindow : Window
{
    private readonly string _planPath;
    private readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 100, Height = 8, BorderThickness = new Thickness(0), Margin = new Thickness(0, 18, 0, 8) };
    private readonly TextBlock _percent = new() { FontSize = 34, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly TextBlock _status = new() { FontSize = 14, Opacity = .78, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _versions = new() { FontSize = 13, Opacity = .7 };
    private readonly TextBlock _detail = new() { FontSize = 12, Opacity = .55, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    /// <summary>
    /// Starts as an empty plan so the error handler in RunAsync can read WorkingDirectory even when
    /// the plan file fails to load; that empty string then sends the log to the temp folder.
    /// </summary>
    private UpdatePlan _plan = new();

    public UpdaterWindow(string planPath)
    {
        _planPath = planPath;
        Title = "GarriBex Studio Updater";
        Width = 680; Height = 430; WindowStartupLocation = WindowStartupLocation.CenterScreen; ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(6, 10, 17));
        Foreground = Brushes.White;
        Content = BuildUi();
        // The update starts only after the window has loaded, so progress text has controls to
        // land in; exceptions are handled inside RunAsync.
        Loaded += async (_, __) => await RunAsync();
    }

    /// <summary>
    /// Lays out a logo row and a card whose inner grid stacks the title with versions and percent,
    /// then status, progress bar and detail text, with the footer pinned to the bottom of the last
    /// row.
    /// </summary>
    private UIElement BuildUi()
    {
        var root = new Grid { Margin = new Thickness(34) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        var logo = new StackPanel { Orientation = Orientation.Horizontal };
        logo.Children.Add(new TextBlock { Text = "RAMP", FontSize = 25, FontWeight = FontWeights.ExtraBold });
        logo.Children.Add(new TextBlock { Text = "LIVE", FontSize = 25, FontWeight = FontWeights.ExtraBold, Foreground = new SolidColorBrush(Color.FromRgb(40, 224, 184)), Margin = new Thickness(-2, 0, 0, 0) });
        logo.Children.Add(new TextBlock { Text = "  UPDATE", FontSize = 12, Opacity = .55, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 2, 0, 0) });
        Grid.SetRow(logo, 0); root.Children.Add(logo);

        var card = new Border { Background = new SolidColorBrush(Color.FromRgb(14, 22, 34)), BorderBrush = new SolidColorBrush(Color.FromRgb(38, 55, 75)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(22), Padding = new Thickness(28), Margin = new Thickness(0, 26, 0, 0) };
        Grid.SetRow(card, 1); root.Children.Add(card);
        var inner = new Grid();
        inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        inner.RowDefinitions.Add(new RowDefinition());
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel(); left.Children.Add(new TextBlock { Text = "Updating GarriBex Studio", FontSize = 24, FontWeight = FontWeights.SemiBold }); left.Children.Add(_versions);
        header.Children.Add(left); Grid.SetColumn(_percent, 1); header.Children.Add(_percent);
        inner.Children.Add(header);
        Grid.SetRow(_status, 1); _status.Margin = new Thickness(0, 18, 0, 0); inner.Children.Add(_status);
        Grid.SetRow(_progress, 2); inner.Children.Add(_progress);
        Grid.SetRow(_detail, 3); inner.Children.Add(_detail);
        var footer = new TextBlock { Text = "Do not close this window while files are being replaced. Your GarriBex data stays in LocalAppData and is not overwritten.", FontSize = 12, Opacity = .5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetRow(footer, 4); inner.Children.Add(footer);
        card.Child = inner;
        return root;
    }

    private async Task RunAsync()
    {
        try
        {
            // Property names match case-insensitively, and a JSON null becomes an exception, so
            // later steps never see a null plan.
            _plan = JsonSerializer.Deserialize<UpdatePlan>(await File.ReadAllTextAsync(_planPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException("Plano inválido.");
            _versions.Text = $"v{_plan.CurrentVersion}  →  v{_plan.TargetVersion}";
            await WaitForDesktopAsync();
            string package = await DownloadAsync();
            SetProgress(55, "Verifying package integrity…");
            string hash = await ComputeSha256Async(package);
            // The hash is compared before anything is extracted, so a mismatched package stops the
            // update with the install directory untouched; the comparison ignores case, so an
            // uppercase hash in the plan also matches the lowercase hex computed here.
            if (!hash.Equals(_plan.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SHA-256 do pacote não confere. A atualização foi cancelada sem alterar o Studio.");
            SetProgress(62, "Preparing update files…");
            // Staging is wiped first so leftovers from an earlier run cannot end up in the
            // payload.
            string staging = Path.Combine(_plan.WorkingDirectory, "staging");
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            await Task.Run(() => ExtractSafe(package, staging));
            string payload = await Task.Run(() => FindPayloadRoot(staging));
            SetProgress(72, "Creating recovery backup…");
            // The backup must exist before ApplyPayload runs, because both its rollback and the
            // one below copy files back from it.
            string backup = await Task.Run(() => CreateBackup(payload));
            SetProgress(82, "Replacing application files…");
            // Holds only the files that did not exist before the copy, which is what the rollback
            // below deletes.
            var addedFiles = await Task.Run(() => ApplyPayload(payload, backup));
            try
            {
                await Task.Run(() => ApplyDeleteManifest(payload, backup));
            }
            catch
            {
                // ApplyDeleteManifest has already put its own deletions back; this restores
                // overwritten files from the backup, skipping the __deleted__ folder, and removes
                // newly added files before rethrowing to the outer handler.
                await Task.Run(() => RestorePayloadBackup(backup));
                foreach (var added in addedFiles)
                    try { File.Delete(added); } catch { }
                throw;
            }
            SetProgress(100, "GarriBex Studio is updated. Restarting…");
            await Task.Delay(850);
            string exe = Path.Combine(_plan.InstallDirectory, _plan.RestartExecutable);
            // If the restart executable is missing from the install directory, the window still
            // closes without starting anything.
            if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = _plan.InstallDirectory });
            Close();
        }
        catch (Exception ex)
        {
            _status.Text = "Update could not be completed.";
            _detail.Text = ex.Message;
            _progress.Value = 0; _percent.Text = "!";
            // On failure the window stays open with the message; the log goes into the plan's
            // working folder, or the temp folder when the plan had none.
            await File.AppendAllTextAsync(Path.Combine(_plan.WorkingDirectory.Length > 0 ? _plan.WorkingDirectory : Path.GetTempPath(), "updater-error.log"), $"{DateTimeOffset.Now} {ex}{Environment.NewLine}");
        }
    }

    /// <summary>
    /// A process id of zero or below skips the wait, and GetProcessById throws ArgumentException
    /// for a process that is no longer running. If the process is still running after 40 seconds,
    /// WaitAsync throws TimeoutException, which is not caught here and ends the update in
    /// RunAsync's error handler.
    /// </summary>
    private async Task WaitForDesktopAsync()
    {
        SetProgress(4, "Waiting for GarriBex Studio to close…");
        if (_plan.DesktopProcessId <= 0) return;
        try
        {
            using var p = Process.GetProcessById(_plan.DesktopProcessId);
            await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(40));
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Streams the package to package.zip in the working folder, moving progress from 8 to 52
    /// percent; only headers are awaited first so the size limits apply before the body is read.
    /// </summary>
    private async Task<string> DownloadAsync()
    {
        SetProgress(8, "Downloading update…");
        string path = Path.Combine(_plan.WorkingDirectory, "package.zip");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
        using var res = await http.GetAsync(_plan.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        res.EnsureSuccessStatusCode();
        // Without a Content-Length header the plan's SizeBytes is the expected total; if both are
        // missing, total is 0 and progress text is not updated during the download.
        long total = res.Content.Headers.ContentLength ?? _plan.SizeBytes;
        const long maxDownloadBytes = 1536L * 1024 * 1024;
        if (total > maxDownloadBytes) throw new InvalidDataException("Pacote de atualização excede 1,5 GB e foi bloqueado por segurança.");
        // The received size may differ from the plan by 1% of SizeBytes but at least 1 MiB: for
        // SizeBytes 200,000,000 the tolerance is 2,000,000 bytes, for 50,000,000 it is 1,048,576.
        // The check is skipped when either size is zero.
        if (_plan.SizeBytes > 0 && total > 0 && Math.Abs(total - _plan.SizeBytes) > Math.Max(1024 * 1024, _plan.SizeBytes / 100)) throw new InvalidDataException("O tamanho publicado da atualização não corresponde ao arquivo recebido.");
        await using var src = await res.Content.ReadAsStreamAsync();
        await using var dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true);
        var buf = new byte[131072];
        long read = 0;
        int n;
        while ((n = await src.ReadAsync(buf)) > 0)
        {
            read += n;
            // The running count also stops a body longer than its header claimed, since the check
            // above only sees the declared length.
            if (read > maxDownloadBytes) throw new InvalidDataException("Download excedeu o limite de segurança de 1,5 GB.");
            await dst.WriteAsync(buf.AsMemory(0, n));
            // Maps the downloaded fraction onto 44 points: half the file gives 8 + 22 = 30
            // percent, and Math.Min caps it at 52 if more bytes arrive than announced.
            if (total > 0) SetProgress(8 + Math.Min(44, 44.0 * read / total), $"Downloading update… {read / 1048576.0:N1} / {total / 1048576.0:N1} MB");
        }
        return path;
    }

    private static async Task<string> ComputeSha256Async(string path)
    {
        await using var fs = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(fs);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Extracts entry by entry so each entry is checked: at most 30,000 entries, at most 2 GiB of
    /// declared uncompressed size in total, and every destination must resolve inside the target
    /// folder.
    /// </summary>
    private static void ExtractSafe(string zipPath, string target)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        long total = 0;
        if (zip.Entries.Count > 30_000) throw new InvalidDataException("Pacote contém arquivos demais.");
        // The trailing separator makes the prefix test reject a sibling folder such as staging2.
        string fullTarget = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
        foreach (var entry in zip.Entries)
        {
            total += entry.Length;
            if (total > 2L * 1024 * 1024 * 1024) throw new InvalidDataException("Pacote expandido excede o limite de segurança.");
            string destination = Path.GetFullPath(Path.Combine(target, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            if (!destination.StartsWith(fullTarget, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Caminho inválido dentro do ZIP.");
            // An entry with an empty Name is a directory entry in the ZIP format, so only the
            // folder is created.
            if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(destination); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, true);
        }
    }

    /// <summary>
    /// Uses the staging root if the executable sits there, otherwise the folder of the shallowest
    /// copy found by counting separators, so a package with a wrapper folder still works.
    /// </summary>
    private static string FindPayloadRoot(string staging)
    {
        if (File.Exists(Path.Combine(staging, "GarriBexStudio.exe"))) return staging;
        string? exe = Directory.EnumerateFiles(staging, "GarriBexStudio.exe", SearchOption.AllDirectories)
            .OrderBy(x => x.Count(c => c == Path.DirectorySeparatorChar)).FirstOrDefault();
        if (exe is not null) return Path.GetDirectoryName(exe)!;
        throw new InvalidDataException("O ZIP não contém GarriBexStudio.exe.");
    }

    /// <summary>
    /// Backs up only installed files that the payload will overwrite, keeping their relative
    /// layout, under a LocalAppData folder named from both versions and a local timestamp to the
    /// second. Files new in the payload have nothing to back up and are tracked by ApplyPayload
    /// instead.
    /// </summary>
    private string CreateBackup(string payload)
    {
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarriBexStudio", "Backups", "Updates", $"{_plan.CurrentVersion}-to-{_plan.TargetVersion}-{stamp}");
        Directory.CreateDirectory(root);
        foreach (var source in Directory.EnumerateFiles(payload, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(payload, source);
            if (IsManifest(rel)) continue;
            string installed = Path.Combine(_plan.InstallDirectory, rel);
            if (File.Exists(installed))
            {
                string backupPath = Path.Combine(root, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                File.Copy(installed, backupPath, true);
            }
        }
        return root;
    }

    /// <summary>
    /// Copies every payload file except the manifest over the install directory, each target
    /// checked by SafeTarget. On any failure it copies all backed-up files back, deletes files this
    /// run created and rethrows; the per-file try blocks let restoration continue past a file that
    /// cannot be written.
    /// </summary>
    private List<string> ApplyPayload(string payload, string backup)
    {
        var added = new List<string>();
        try
        {
            foreach (var source in Directory.EnumerateFiles(payload, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(payload, source);
                if (IsManifest(rel)) continue;
                string target = SafeTarget(rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                bool existed = File.Exists(target);
                CopyWithRetry(source, target);
                // Only files absent before the copy are recorded, so a rollback never deletes a
                // file that belonged to the old install.
                if (!existed) added.Add(target);
            }
        }
        catch
        {
            foreach (var file in Directory.EnumerateFiles(backup, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(backup, file);
                string target = SafeTarget(rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                try { File.Copy(file, target, true); } catch { }
            }
            foreach (var file in added)
                try { File.Delete(file); } catch { }
            throw;
        }
        return added;
    }

    /// <summary>
    /// Skips the __deleted__ subfolder, whose files ApplyDeleteManifest puts back itself, and
    /// copies with retries so a briefly locked file does not stop the restore.
    /// </summary>
    private void RestorePayloadBackup(string backup)
    {
        foreach (var file in Directory.EnumerateFiles(backup, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(backup, file);
            if (rel.StartsWith("__deleted__" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            string target = SafeTarget(rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            CopyWithRetry(file, target);
        }
    }

    /// <summary>
    /// Reads update-manifest.json from the payload root, if present, and deletes each listed
    /// install-relative file after copying it into the backup's __deleted__ folder. Blank entries
    /// and files already gone are skipped. If a deletion fails, the files deleted so far are copied
    /// back in reverse order before rethrowing.
    /// </summary>
    private void ApplyDeleteManifest(string payload, string backup)
    {
        string manifestPath = Path.Combine(payload, "update-manifest.json");
        if (!File.Exists(manifestPath)) return;
        var m = JsonSerializer.Deserialize<DeleteManifest>(File.ReadAllText(manifestPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        var deleted = new List<(string Target, string BackupPath)>();
        try
        {
            // A manifest that deserializes to null, or whose Delete list is null, deletes nothing.
            foreach (var rel in m?.Delete ?? [])
            {
                if (string.IsNullOrWhiteSpace(rel)) continue;
                string target = SafeTarget(rel);
                if (!File.Exists(target)) continue;
                // Recomputed from the resolved target, so an entry such as sub/../file.dll is
                // backed up under its normalised path.
                string relative = Path.GetRelativePath(_plan.InstallDirectory, target);
                string backupPath = Path.Combine(backup, "__deleted__", relative);
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                File.Copy(target, backupPath, true);
                File.Delete(target);
                deleted.Add((target, backupPath));
            }
        }
        catch
        {
            foreach (var d in deleted.AsEnumerable().Reverse())
                try { Directory.CreateDirectory(Path.GetDirectoryName(d.Target)!); File.Copy(d.BackupPath, d.Target, true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Resolves a relative path against the install directory and rejects any result outside it,
    /// for example ..\other.exe; the trailing separator also rejects a sibling folder sharing the
    /// install folder's name as a prefix.
    /// </summary>
    private string SafeTarget(string rel)
    {
        string root = Path.GetFullPath(_plan.InstallDirectory) + Path.DirectorySeparatorChar;
        string target = Path.GetFullPath(Path.Combine(_plan.InstallDirectory, rel));
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Manifesto tentou sair da pasta do GarriBex Studio.");
        return target;
    }

    private static bool IsManifest(string rel) => rel.Equals("update-manifest.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tries up to 12 times with 250 ms pauses, about three seconds, so a file still held open
    /// briefly can be replaced; only IO and access errors are retried, and the last one becomes the
    /// inner exception.
    /// </summary>
    private static void CopyWithRetry(string source, string target)
    {
        Exception? last = null;
        for (int i = 0; i < 12; i++)
        {
            try { File.Copy(source, target, true); return; }
            catch (IOException ex) { last = ex; Thread.Sleep(250); }
            catch (UnauthorizedAccessException ex) { last = ex; Thread.Sleep(250); }
        }
        throw new IOException("Não foi possível substituir " + Path.GetFileName(target) + ".", last);
    }

    /// <summary>
    /// Marshals to the window's dispatcher so it can be called from any thread; the value is
    /// clamped to 0–100 and the label shows it rounded, so 29.6 appears as 30%.
    /// </summary>
    private void SetProgress(double value, string text)
    {
        Dispatcher.Invoke(() =>
        {
            _progress.Value = Math.Clamp(value, 0, 100);
            _percent.Text = $"{Math.Round(_progress.Value):0}%";
            _status.Text = text;
        });
    }

    /// <summary>
    /// Shape of the plan JSON; strings default to empty and RestartExecutable to the studio
    /// executable name, so a plan missing a field still deserializes.
    /// </summary>
    private sealed class UpdatePlan
    {
        public string ProductName { get; set; } = "GarriBex Studio";
        public string CurrentVersion { get; set; } = "";
        public string TargetVersion { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long SizeBytes { get; set; }
        public string Title { get; set; } = "";
        public string Changelog { get; set; } = "";
        public bool Required { get; set; }
        public string InstallDirectory { get; set; } = "";
        public int DesktopProcessId { get; set; }
        public string RestartExecutable { get; set; } = "GarriBexStudio.exe";
        public string WorkingDirectory { get; set; } = "";
    }

    private sealed class DeleteManifest { public string[] Delete { get; set; } = []; }
}
