/*
 * Builds one merged, de-duplicated catalog from any number of item sequences. Each item's kind is
 * checked against a fixed set and its model is reduced to a lowercase token, and the pair forms
 * the merge key, so items that differ only in case, spacing or punctuation collapse into one.
 * Later items overwrite earlier text fields when they supply a non-blank value. Image candidate
 * lists are unioned, and the result is sorted so its order does not depend on input order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GarriBex.Core.Models;

public static class CatalogSnapshotTools
{
    /// <summary>
    /// Accepted kinds. NormalizeKind lowercases before the lookup, so the case-insensitive comparer
    /// only repeats that rule.
    /// </summary>
    private static readonly HashSet<string> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "vehicle", "animal", "model", "weapon", "prop"
    };

    /// <summary>
    /// Returns the trimmed lowercase kind, or an empty string for null or any value outside Kinds,
    /// which MergeAll treats as a reason to skip the item.
    /// </summary>
    public static string NormalizeKind(string value)
    {
        var kind = (value ?? string.Empty).Trim().ToLowerInvariant();
        return Kinds.Contains(kind) ? kind : string.Empty;
    }

    public static string NormalizeModel(string value)
    {
        // Lowercases first, then drops every character that is not a letter, digit or underscore,
        // so " Weapon-Pistol " becomes "weaponpistol"; null gives an empty string.
        return new string((value ?? string.Empty).Trim().ToLowerInvariant()
            .Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
    }

    public static string PrettyModel(string model)
    {
        var text = (model ?? string.Empty).Trim().Replace('_', ' ');
        // A leading "weapon " prefix, seven characters after underscores become spaces, is cut
        // before title-casing, so "weapon_pistol" turns into "Pistol" and "adder_v2" into "Adder
        // V2".
        if (text.StartsWith("weapon ", StringComparison.OrdinalIgnoreCase))
        {
            text = text[7..];
        }
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text.ToLowerInvariant());
    }

    public static List<CatalogSourceItem> MergeAll(params IEnumerable<CatalogSourceItem>[] sources)
    {
        var bucket = new Dictionary<string, CatalogSourceItem>(StringComparer.OrdinalIgnoreCase);

        foreach (var sourceGroup in sources)
        {
            if (sourceGroup is null) continue;

            foreach (var source in sourceGroup)
            {
                if (source is null) continue;
                var kind = NormalizeKind(source.Kind);
                var model = NormalizeModel(source.Model);
                if (kind.Length == 0 || model.Length == 0) continue;

                // Both parts are already normalized, so "Vehicle"/"ADDER" and "vehicle"/"adder"
                // share the key "vehicle:adder".
                var key = $"{kind}:{model}";
                if (!bucket.TryGetValue(key, out var item))
                {
                    // The first item for a key supplies the normalized kind and model, a display
                    // name generated from the model, and fixed default category and description
                    // strings; the assignments below may replace any of them.
                    item = new CatalogSourceItem
                    {
                        Kind = kind,
                        Model = model,
                        Name = PrettyModel(model),
                        Category = "GTA V",
                        Description = "GTA V / GTA Online"
                    };
                    bucket[key] = item;
                }

                // Each later item with a non-blank value overwrites the field, so the last such
                // value in argument order wins; blank values leave the earlier value in place.
                if (!string.IsNullOrWhiteSpace(source.Name)) item.Name = source.Name.Trim();
                if (!string.IsNullOrWhiteSpace(source.Category)) item.Category = source.Category.Trim();
                if (!string.IsNullOrWhiteSpace(source.Description)) item.Description = source.Description.Trim();
                if (!string.IsNullOrWhiteSpace(source.ExternalUrl)) item.ExternalUrl = source.ExternalUrl.Trim();
                if (!string.IsNullOrWhiteSpace(source.Source)) item.Source = source.Source.Trim();

                // Candidates accumulate across all items for the key: blanks are dropped, entries
                // trimmed, and case-insensitive duplicates removed, keeping the first-seen
                // spelling and order.
                item.ImageCandidates = item.ImageCandidates
                    .Concat(source.ImageCandidates ?? new List<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        // Sorted by kind, then display name, then model, all case-insensitively.
        return bucket.Values
            .OrderBy(x => x.Kind, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Model, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
