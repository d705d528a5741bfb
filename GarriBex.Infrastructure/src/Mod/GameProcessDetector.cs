/*
 * Reports whether the game is running by querying processes under each known name in turn. The
 * first name with a match yields that process's name; if no name matches, the result is null.
 */
using System.Diagnostics;

namespace GarriBex.Infrastructure.Mod;

public static class GameProcessDetector
{
    private static readonly string[] Names = new[] { "GTA5", "GTA5_Enhanced" };

    public static bool IsRunning()
    {
        return TryGetRunningName() is not null;
    }

    public static string? TryGetRunningName()
    {
        foreach (var name in Names)
        {
            // Any lookup error is swallowed, so that name counts as not running and the next name
            // is tried.
            try
            {
                var list = Process.GetProcessesByName(name);
                try
                {
                    if (list.Length > 0)
                        return list[0].ProcessName;
                }
                finally
                {
                    // Every returned Process is disposed, including when the method returns early.
                    foreach (var p in list)
                        p.Dispose();
                }
            }
            catch
            {
            }
        }

        return null;
    }
}
