/*
 * Holds the data for a custom skin registry: revision counters, a last-built time and a list of
 * skin entries, each with defaults for every property.
 */
using System;
using System.Collections.Generic;

namespace GarriBex.Core.Models;

public sealed class CustomSkinRegistry
{
    public int Version { get; set; } = 2;
    public long Revision { get; set; }
    /// <summary>
    /// Starts at -1, so a new registry's BuiltRevision differs from its Revision of 0.
    /// </summary>
    public long BuiltRevision { get; set; } = -1;
    public DateTimeOffset? LastBuiltAt { get; set; }
    public List<CustomSkinEntry> Skins { get; set; } = new();
}

public sealed class CustomSkinEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Custom Skin";
    public string Model { get; set; } = "";
    public string PreviewUrl { get; set; } = "";
    public string SourceType { get; set; } = "raw";
    public string Status { get; set; } = "staged";
    public string Notes { get; set; } = "";
    public string PedTemplate { get; set; } = "male";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<string> Files { get; set; } = new();
}
