// Part of the stand-in for the TikTokLiveSharp library (see TikTokLiveClient.cs): reads the local feed's JSON lines.
using System.Globalization;
using System.Text.Json;
using TikTokLiveSharp.Events;

namespace TikTokLiveSharp.Client;

/// <summary>
/// Reads the fields of one feed line. Property names are matched ignoring case; ids and numbers
/// may be written either as JSON numbers or as strings.
/// </summary>
internal static class FeedJson
{
    /// <summary>Parses a line into its root object; false when it is not a JSON object with a string "type".</summary>
    public static bool TryParse(string line, out JsonDocument? document, out string type)
    {
        document = null;
        type = "";
        try
        {
            var parsed = JsonDocument.Parse(line);
            if (parsed.RootElement.ValueKind == JsonValueKind.Object &&
                Str(parsed.RootElement, "type") is { Length: > 0 } found)
            {
                document = parsed;
                type = found;
                return true;
            }
            parsed.Dispose();
        }
        catch (JsonException)
        {
        }
        return false;
    }

    public static JsonElement? Prop(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        foreach (var property in obj.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                return property.Value.ValueKind == JsonValueKind.Null ? null : property.Value;
        return null;
    }

    public static string? Str(JsonElement obj, string name) => Prop(obj, name) switch
    {
        { ValueKind: JsonValueKind.String } v => v.GetString(),
        { ValueKind: JsonValueKind.Number } v => v.GetRawText(),
        { ValueKind: JsonValueKind.True } => "true",
        { ValueKind: JsonValueKind.False } => "false",
        _ => null,
    };

    public static long Long(JsonElement obj, string name, long fallback)
    {
        var value = Prop(obj, name);
        if (value is null) return fallback;
        if (value.Value.ValueKind == JsonValueKind.Number)
        {
            if (value.Value.TryGetInt64(out var whole)) return whole;
            if (value.Value.TryGetDouble(out var real) && !double.IsNaN(real))
                return (long)Math.Clamp(real, long.MinValue, long.MaxValue);
        }
        if (value.Value.ValueKind == JsonValueKind.String &&
            long.TryParse(value.Value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            return parsed;
        return fallback;
    }

    public static int Int(JsonElement obj, string name, int fallback) =>
        (int)Math.Clamp(Long(obj, name, fallback), int.MinValue, int.MaxValue);

    public static bool Bool(JsonElement obj, string name, bool fallback) => Prop(obj, name) switch
    {
        { ValueKind: JsonValueKind.True } => true,
        { ValueKind: JsonValueKind.False } => false,
        { ValueKind: JsonValueKind.String } v when bool.TryParse(v.GetString(), out var parsed) => parsed,
        _ => fallback,
    };

    /// <summary>The "user" object of a line, or null when the line carries none.</summary>
    public static User? ReadUser(JsonElement line)
    {
        if (Prop(line, "user") is not { ValueKind: JsonValueKind.Object } user) return null;
        return new User
        {
            UserId = Str(user, "userId"),
            UniqueId = Str(user, "uniqueId"),
            Nickname = Str(user, "nickname"),
            ProfilePictureUrl = Str(user, "profilePictureUrl"),
            IsFollower = Bool(user, "isFollower", false),
            IsFriend = Bool(user, "isFriend", false),
            IsSubscriber = Bool(user, "isSubscriber", false),
        };
    }

    /// <summary>A gift object (the "gift" of a gift line, or an entry of a "gifts" line).</summary>
    public static Gift? ReadGift(JsonElement? gift)
    {
        if (gift is not { ValueKind: JsonValueKind.Object } value) return null;
        return new Gift
        {
            Id = Str(value, "id"),
            Name = Str(value, "name"),
            DiamondCount = Int(value, "diamondCount", 0),
            ImageUrl = Str(value, "imageUrl"),
        };
    }
}
