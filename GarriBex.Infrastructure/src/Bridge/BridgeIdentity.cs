using System.Security.Cryptography;
using GarriBex.Infrastructure.Paths;

namespace GarriBex.Infrastructure.Bridge;

/// <summary>
/// The shared secret of the local game bridge: 64 lowercase hex characters, kept in AppPaths'
/// bridge token file so the studio and the mod's runtime config agree across starts.
/// </summary>
public sealed class BridgeIdentity
{
    public string Token { get; }

    public BridgeIdentity(AppPaths paths)
    {
        var saved = File.Exists(paths.BridgeTokenPath) ? File.ReadAllText(paths.BridgeTokenPath).Trim().ToLowerInvariant() : "";
        if (saved.Length == 64 && saved.All(Uri.IsHexDigit))
        {
            Token = saved;
            return;
        }
        // A missing or malformed token is replaced by a fresh random one.
        Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        File.WriteAllText(paths.BridgeTokenPath, Token);
    }
}
