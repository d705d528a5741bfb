/*
 * Records sent to start an external sign-in and then poll it, each carrying device and app
 * version.
 */
using System.Text.Json.Serialization;

namespace GarriBex.Core.Models;

public sealed record ExternalAuthStartRequest(string Provider, string DeviceId, string AppVersion, string DeviceName = "Windows PC");
public sealed record ExternalAuthPollRequest(string RequestId, string PollSecret, string DeviceId, string AppVersion);
