/*
 * Immutable request records for login, token refresh and registration, plus a mutable registration
 * result whose message starts empty and whose plan starts as "free".
 */
namespace GarriBex.Core.Models;

public sealed record LoginRequest(
    string Email,
    string Password,
    string DeviceId,
    string AppVersion,
    string DeviceName = "Windows PC");

public sealed record RefreshRequest(string RefreshToken, string DeviceId);

public sealed record RegisterRequest(string Name, string Email, string Password);

public sealed class RegisterResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string Plan { get; set; } = "free";
}
