/*
 * Holds the data for a custom vehicle registry with the same revision counters as the skin
 * registry, plus entries that carry both a single Model and a Models list.
 */
using System;
using System.Collections.Generic;

namespace GarriBex.Core.Models;

public sealed class CustomVehicleRegistry
{
    public int Version { get; set; } = 1;
    public long Revision { get; set; }
    /// <summary>
    /// The -1 default differs from a new registry's Revision of 0.
    /// </summary>
    public long BuiltRevision { get; set; } = -1;
    public DateTimeOffset? LastBuiltAt { get; set; }
    public List<CustomVehicleEntry> Vehicles { get; set; } = new();
}

public sealed class CustomVehicleEntry
{
    /// <summary>
    /// Each new entry gets a fresh Guid in "N" format: 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Custom Vehicle";
    public string Model { get; set; } = "";
    public List<string> Models { get; set; } = new();
    public string PreviewUrl { get; set; } = "";
    public string SourceType { get; set; } = "raw";
    public string Status { get; set; } = "staged";
    public string Notes { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<string> Files { get; set; } = new();
}
