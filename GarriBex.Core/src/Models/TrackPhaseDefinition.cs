/*
 * Holds one track phase's settings and repairs them in place with Normalize, which fills blank ids
 * and names, clamps length to 180–1200 metres, forces the profile to one of three values and keeps
 * 1–16 sections sorted by start.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarriBex.Core.Models;

public sealed class TrackPhaseDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Fase";
    public float LengthMeters { get; set; } = 600f;
    public string Profile { get; set; } = "wave";
    public bool Enabled { get; set; } = true;
    public List<TrackSectionDefinition> Sections { get; set; } = new()
    {
        new TrackSectionDefinition()
    };

    /// <summary>
    /// The index is zero-based, so a blank name at index 2 becomes "Fase 3".
    /// </summary>
    public void Normalize(int index)
    {
        Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N") : Id;
        Name = string.IsNullOrWhiteSpace(Name) ? $"Fase {index + 1}" : Name.Trim();
        LengthMeters = Math.Clamp(LengthMeters, 180f, 1200f);
        Profile = (Profile ?? "wave").Trim().ToLowerInvariant();
        if (Profile is not ("wave" or "speed" or "technical"))
        {
            Profile = "wave";
        }

        Sections ??= new List<TrackSectionDefinition>();
        if (Sections.Count == 0)
        {
            Sections.Add(new TrackSectionDefinition());
        }

        if (Sections.Count > 16)
        {
            // This trim runs before sorting, so it keeps the first 16 in list order, not the 16
            // earliest starts.
            Sections = Sections.Take(16).ToList();
        }

        foreach (var section in Sections)
        {
            section.Normalize();
        }

        // The sort runs after each section's Normalize, so it orders by the values that call
        // leaves.
        Sections = Sections.OrderBy(x => x.StartPercent).ToList();
    }
}
