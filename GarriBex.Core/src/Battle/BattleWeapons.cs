/*
 * Keeps each weapon's stats in one table, ordered by Rank from pistol to sniper, along with a
 * subset that leaves out the sniper and a lookup by id.
 */
namespace GarriBex.Core.Battle;

public sealed record WeaponDefinition(
    string Id,
    double Damage,
    double Range,
    double Interval,
    int Magazine,
    double Reload,
    double Accuracy,
    int Rank);

public static class BattleWeapons
{
    public static readonly WeaponDefinition[] All =
    {
        new("pistol", 15, 8.0, 0.38, 12, 1.2, 0.80, 1),
        new("shotgun", 90, 7.0, 1.10, 6, 2.2, 0.92, 2),
        new("smg", 23, 15.0, 0.13, 30, 1.8, 0.75, 3),
        new("assault", 14, 25.0, 0.14, 30, 2.1, 0.88, 4),
        new("sniper", 120, 60.0, 2.2, 5, 3.0, 0.97, 5)
    };

    public static readonly WeaponDefinition[] Ground = All.Where(w => w.Id != "sniper").ToArray();

    /// <summary>
    /// An unknown or null id matches no entry and falls back to All[0], the pistol.
    /// </summary>
    public static WeaponDefinition Get(string id)
        => All.FirstOrDefault(w => w.Id == id) ?? All[0];
}
