/*
 * Reply shapes for remote sign-in, session, streamer profile and cloud profile calls, plus two
 * catalog records. The start reply supplies the request id and poll secret that a poll request
 * sends back. Each poll reply extends the login reply with a status. Cloud profile loads and saves
 * share CloudProfileData, held in a record with an id and version.
 */
using System.Text.Json;
using GarriBex.Protocol;

namespace GarriBex.Core.Models;

public sealed class ExternalAuthStartResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string PollSecret { get; set; } = "";
    public string VerificationUrl { get; set; } = "";
    /// <summary>
    /// Starting values of 600 and 3 stay in place when a reply leaves these out.
    /// </summary>
    public int ExpiresIn { get; set; } = 600;
    public int Interval { get; set; } = 3;
}

public sealed class ExternalAuthPollResponse : LoginResponse
{
    /// <summary>
    /// Token, user and license fields come from LoginResponse, and Status reads "pending" until a
    /// reply sets it.
    /// </summary>
    public string Status { get; set; } = "pending";
}
public sealed class AuthUser
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Role { get; set; } = "user";
    public string Plan { get; set; } = "standard";
    public string? AvatarUrl { get; set; }
}

public sealed class LicenseInfo
{
    /// <summary>
    /// A default LicenseInfo is active on the standard plan with one device, not empty.
    /// </summary>
    public bool Active { get; set; } = true;
    public string Plan { get; set; } = "standard";
    public string[] Features { get; set; } = [];
    public DateTimeOffset? ExpiresAt { get; set; }
    public int MaxDevices { get; set; } = 1;
    public int ActionLimit { get; set; }
    public int PolicyVersion { get; set; }
    /// <summary>
    /// Unlike ActionLimit, this is nullable, so a missing trigger limit can be told apart from
    /// zero.
    /// </summary>
    public int? TriggerLimit { get; set; }
}

public class LoginResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public AuthUser User { get; set; } = new();
    public LicenseInfo License { get; set; } = new();
}

public sealed class SessionInfo
{
    public AuthUser User { get; set; } = new();
    public LicenseInfo License { get; set; } = new();
    public DateTimeOffset ExpiresAt { get; set; }
}

public sealed class RemoteStreamerProfile
{
    public bool Success { get; set; }
    public string TikTokUsername { get; set; } = "";
    /// <summary>
    /// Settings is kept as a raw JsonElement, and a default JsonElement has ValueKind Undefined.
    /// </summary>
    public JsonElement Settings { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}
public sealed class CloudProfileData
{
    public List<EventRule> Rules { get; set; } = [];
    public List<OverlayWidgetConfig> OverlayWidgets { get; set; } = [];
    public string OverlayEditorJson { get; set; } = "";
    public RampSettings Ramp { get; set; } = new();
    public List<RampProfile> RampProfiles { get; set; } = [];
    public string TikTokUsername { get; set; } = "";
    public DateTimeOffset SavedAt { get; set; } = DateTimeOffset.UtcNow;
}
public sealed class CloudProfileEnvelope
{
    public bool Success { get; set; }
    public bool Exists { get; set; }
    /// <summary>
    /// Profile is nullable, so it is read together with Exists.
    /// </summary>
    public CloudProfileRecord? Profile { get; set; }
}
public sealed class CloudProfileRecord
{
    public long Id { get; set; }
    public string Name { get; set; } = "Perfil principal";
    public CloudProfileData Data { get; set; } = new();
    public int Version { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}
public sealed class CloudSaveResponse
{
    public bool Success { get; set; }
    public long Id { get; set; }
    public int Version { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public string Message { get; set; } = "";
}
public sealed record CatalogItem(string Name, string Model, string Category, string Description, string Icon = "◆")
{
    public string PreviewImageUri => "pack://application:,,,/Assets/Catalog/" + Model.ToLowerInvariant() + ".png";
}

public sealed record ActionCatalogItem(string Id, string Name, string Category, string Icon, string Description);
