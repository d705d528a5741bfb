/*
 * Builds arena layouts: the one-argument Create takes a definition from ArenaCatalog by id, and
 * the two-argument Create copies it with every length and point multiplied by a clamped scale. The
 * property initializers give a default layout of a 48 by 72 arena with four corner towers, two
 * bases, eight spawns and twelve item points. Any instance whose initializer leaves those
 * properties unset keeps these defaults.
 */
using System.Text.Json.Serialization;

namespace GarriBex.Core.Battle;

public sealed class ArenaDefinition
{
    public static readonly string[] Ids = { "dock", "desert", "neon" };

    public static ArenaDefinition Create(string id)
    {
        return ArenaCatalog.Create(id);
    }

    public static ArenaDefinition Create(string id, double scale)
    {
        var definition = Create(id);
        // Non-finite scales such as NaN or infinity fall back to 1, and other values are held to
        // the range 1 to 1.75. For example, a scale of 2 makes a 48-wide arena 84 wide, while 0.5
        // leaves it at its base size.
        scale = double.IsFinite(scale) ? Math.Clamp(scale, 1, 1.75) : 1;
        // Every collection is rebuilt with new obstacles, towers, turrets and points, so the
        // scaled definition shares no list or array with the catalog's. Ids, names and obstacle
        // kinds are copied unchanged.
        return new ArenaDefinition
        {
            Id = definition.Id,
            Name = definition.Name,
            Width = definition.Width * scale,
            Height = definition.Height * scale,
            Scale = scale,
            Obstacles = definition.Obstacles.Select(o => new BattleObstacle(o.X * scale, o.Y * scale, o.W * scale, o.H * scale, o.Kind)).ToList(),
            Towers = definition.Towers.Select(t => new BattleTower(t.Id, ScalePoint(t.Entry, scale), ScalePoint(t.Top, scale))).ToArray(),
            Turrets = definition.Turrets.Select(t => new BattleTurret(t.Id, ScalePoint(t.Position, scale))).ToArray(),
            Bases = definition.Bases.Select(p => ScalePoint(p, scale)).ToArray(),
            Spawns = definition.Spawns.Select(p => ScalePoint(p, scale)).ToArray(),
            ItemPoints = definition.ItemPoints.Select(p => ScalePoint(p, scale)).ToArray()
        };
    }

    public string Id { get; init; } = "dock";
    public string Name { get; init; } = "Container Dock";
    public double Width { get; init; } = 48.0;
    public double Height { get; init; } = 72.0;
    /// <summary>
    /// Holds the clamped factor applied by the two-argument Create, not a product with the source
    /// definition's own Scale.
    /// </summary>
    public double Scale { get; init; } = 1;
    public List<BattleObstacle> Obstacles { get; init; } = new();
    public BattleTower[] Towers { get; init; } =
    {
        new("nw", new BattlePoint(6, 12), new BattlePoint(6, 6)),
        new("ne", new BattlePoint(42, 12), new BattlePoint(42, 6)),
        new("sw", new BattlePoint(6, 60), new BattlePoint(6, 66)),
        new("se", new BattlePoint(42, 60), new BattlePoint(42, 66))
    };
    public BattlePoint[] Bases { get; init; } = { new(6, 16), new(42, 56) };
    public BattleTurret[] Turrets { get; init; } = Array.Empty<BattleTurret>();
    public BattlePoint[] Spawns { get; init; } =
    {
        new(4, 19), new(4, 36), new(4, 53), new(44, 19), new(44, 36), new(44, 53),
        new(24, 5), new(24, 67)
    };
    public BattlePoint[] ItemPoints { get; init; } =
    {
        new(12, 15), new(36, 15), new(12, 57), new(36, 57), new(24, 36),
        new(12, 36), new(36, 36), new(24, 16), new(24, 56),
        new(18, 45), new(30, 27), new(18, 27)
    };

    private static BattlePoint ScalePoint(BattlePoint point, double scale)
        => new(point.X * scale, point.Y * scale);
}
