/*
 * On Windows x64, finds the packaged SQLite native library, copies it into a cache folder under
 * paths.Native named after its SHA-256 fingerprint, loads it, and points the SQLitePCLRaw
 * provider's e_sqlite3 imports at that loaded handle. Initialize must run before the provider
 * first calls into SQLite. Under a lock, it returns at once if a handle is already set, so the
 * load and resolver registration happen only once per process. On other platforms it returns
 * without doing anything.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using GarriBex.Infrastructure.Logging;
using GarriBex.Infrastructure.Paths;

namespace GarriBex.Infrastructure.Data;

public static class SqliteNativeBootstrap
{
    private const string NativeFileName = "e_sqlite3.dll";
    private static readonly object Gate = new();
    /// <summary>
    /// A nonzero handle marks setup as done. The resolver reads it without taking the lock.
    /// </summary>
    private static nint _nativeHandle;
    private static string? _loadedPath;

    public static string? LoadedPath => _loadedPath;

    public static void Initialize(AppPaths paths)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }

        lock (Gate)
        {
            if (_nativeHandle != 0)
            {
                return;
            }

            if (!Environment.Is64BitProcess)
            {
                throw new PlatformNotSupportedException("GarriBex Studio e SQLite exigem processo Windows x64.");
            }

            var source = FindPackagedNative();
            if (source is null)
            {
                throw new DllNotFoundException("O componente nativo e_sqlite3.dll não foi encontrado. Repare ou extraia novamente o pacote completo do GarriBex Studio.");
            }

            var fingerprint = Fingerprint(source);
            // The fingerprint in the folder name gives each distinct DLL its own folder, so a
            // changed package never overwrites a copy another running process may hold loaded.
            var cacheDirectory = Path.Combine(paths.Native, "sqlite-" + fingerprint);
            var destination = Path.Combine(cacheDirectory, NativeFileName);
            Directory.CreateDirectory(cacheDirectory);
            CopyAtomicallyIfNeeded(source, destination, fingerprint);

            _nativeHandle = NativeLibrary.Load(destination);
            NativeLibrary.SetDllImportResolver(Assembly.Load("SQLitePCLRaw.provider.e_sqlite3"), ResolveSqliteImport);
            _loadedPath = destination;
            AppLogger.Info("SQLite", "Biblioteca nativa preparada em caminho curto: " + destination);
        }
    }

    private static string? FindPackagedNative()
    {
        var baseDirectory = AppContext.BaseDirectory;
        // Checked in this order, and the first path that exists wins.
        var native = new[]
        {
            Path.Combine(baseDirectory, "native", NativeFileName),
            Path.Combine([baseDirectory, "runtimes", "win-x64", "native", NativeFileName]),
            Path.Combine(baseDirectory, NativeFileName)
        };
        return native.FirstOrDefault(File.Exists);
    }

    private static string Fingerprint(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Keeps the first 12 hex characters (48 bits) of the lowercase hash.
        return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant()[..12];
    }

    private static void CopyAtomicallyIfNeeded(string source, string destination, string expectedFingerprint)
    {
        // A cached copy whose hash already matches is reused without copying.
        if (File.Exists(destination) && Fingerprint(destination) == expectedFingerprint)
        {
            return;
        }

        // The process ID keeps processes that copy at the same time from writing one temp file.
        var temporary = destination + "." + Environment.ProcessId + ".tmp";
        try
        {
            File.Copy(source, temporary, overwrite: true);
            if (Fingerprint(temporary) != expectedFingerprint)
            {
                throw new CryptographicException("A cópia curta de e_sqlite3.dll falhou na verificação SHA-256.");
            }

            try
            {
                // An IOException is tolerated only if the destination now exists, and the check
                // below still verifies its hash.
                File.Move(temporary, destination, overwrite: true);
            }
            catch (IOException) when (File.Exists(destination))
            {
                // Outro processo do mesmo pacote já concluiu a mesma cópia versionada.
            }

            if (!File.Exists(destination) || Fingerprint(destination) != expectedFingerprint)
            {
                throw new CryptographicException("A DLL e_sqlite3.dll do cache curto não corresponde ao pacote instalado.");
            }
        }
        finally
        {
            try
            {
                // Runs on success and failure. After a successful move, the temp file is normally
                // already gone.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            catch
            {
                // Arquivo temporário versionado por PID não é usado após falha.
            }
        }
    }

    private static nint ResolveSqliteImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Matches both "e_sqlite3" and "e_sqlite3.dll". Returning 0 for other names leaves them to
        // the runtime's default lookup.
        if (!string.Equals(Path.GetFileNameWithoutExtension(libraryName), "e_sqlite3", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        return _nativeHandle;
    }
}
