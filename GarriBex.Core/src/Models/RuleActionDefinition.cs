/*
 * Holds the settings of one rule action as a mutable object that a UI can bind to. Each setter
 * first normalizes its input: it clamps numbers to fixed ranges, turns null strings into empty
 * ones, or trims, lowercases and defaults the mode strings. It then goes through Set, which raises
 * PropertyChanged only when the stored value really changes. The read-only properties marked
 * JsonIgnore build label text, a glyph, an image path and audio text from Action, Item and the
 * audio fields. They stay out of System.Text.Json output and raise no change events of their own.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace GarriBex.Core.Models;

/// <summary>
/// Implements INotifyPropertyChanged so that bound views see each normalized edit. All notifying
/// properties share the single Set helper at the end of the class.
/// </summary>
public sealed class RuleActionDefinition : INotifyPropertyChanged
{
    /// <summary>
    /// Defaults to a new GUID in "N" format, which is 32 hex digits with no hyphens, so each new
    /// instance starts with its own id. The public setter lets a deserializer or caller replace it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    private string _name = "Ação GTA";
    /// <summary>
    /// A null name becomes "", so Name never holds null. Empty or whitespace text is kept as it is.
    /// </summary>
    public string Name { get => _name; set => Set(ref _name, value ?? ""); }

    private string _action = "vehicle.spawn";
    /// <summary>
    /// Stored as given. The dotted prefix of this value decides ActionKindLabel, ActionGlyph and
    /// whether PreviewImageSource builds a catalog path.
    /// </summary>
    public string Action { get => _action; set => Set(ref _action, value); }

    private string _item = "panto";
    public string Item { get => _item; set => Set(ref _item, value); }

    private int _quantity = 1;
    /// <summary>
    /// Only a lower bound applies: 0 or -5 become 1, and large values pass through.
    /// </summary>
    public int Quantity { get => _quantity; set => Set(ref _quantity, Math.Max(1, value)); }
    private int _repeatCount = 1;
    /// <summary>
    /// Clamped to 1..500, so 0 becomes 1 and 1000 becomes 500.
    /// </summary>
    public int RepeatCount { get => _repeatCount; set => Set(ref _repeatCount, Math.Clamp(value, 1, 500)); }
    private int _intervalMs;
    /// <summary>
    /// Clamped to 0..60000 ms, so a negative interval becomes 0.
    /// </summary>
    public int IntervalMs { get => _intervalMs; set => Set(ref _intervalMs, Math.Clamp(value, 0, 60000)); }
    private string _zone = "random";
    public string Zone { get => _zone; set => Set(ref _zone, value); }
    private int _delayMs;
    /// <summary>
    /// DelayMs and DurationMs below have only a floor of 0 and no upper limit.
    /// </summary>
    public int DelayMs { get => _delayMs; set => Set(ref _delayMs, Math.Max(0, value)); }
    private int _durationMs;
    public int DurationMs { get => _durationMs; set => Set(ref _durationMs, Math.Max(0, value)); }
    private double _chance = 1.0;
    /// <summary>
    /// A probability kept in 0..1, so 1.5 is stored as 1.0 and -0.2 as 0.
    /// </summary>
    public double Chance { get => _chance; set => Set(ref _chance, Math.Clamp(value, 0, 1)); }
    private double _value;
    public double Value { get => _value; set => Set(ref _value, value); }
    private bool _parallel;
    public bool Parallel { get => _parallel; set => Set(ref _parallel, value); }
    private bool _giftMultiplier;
    public bool GiftMultiplier { get => _giftMultiplier; set => Set(ref _giftMultiplier, value); }
    private bool _repeatMultiplier;
    public bool RepeatMultiplier { get => _repeatMultiplier; set => Set(ref _repeatMultiplier, value); }
    private string _option = "";
    public string Option { get => _option; set => Set(ref _option, value ?? ""); }
    private int _team;
    /// <summary>
    /// Only the values 0, 1 and 2 can be stored; 5 becomes 2.
    /// </summary>
    public int Team { get => _team; set => Set(ref _team, Math.Clamp(value, 0, 2)); }

    private string _targetMode = "auto";
    /// <summary>
    /// Null or whitespace falls back to "auto". Any other text is trimmed and lowercased with
    /// invariant culture, so " Nearest " is stored as "nearest" and later string matches can use
    /// exact lowercase values.
    /// </summary>
    public string TargetMode { get => _targetMode; set => Set(ref _targetMode, string.IsNullOrWhiteSpace(value) ? "auto" : value.Trim().ToLowerInvariant()); }
    private string _placement = "front";
    /// <summary>
    /// Same rule as TargetMode, with "front" as the fallback.
    /// </summary>
    public string Placement { get => _placement; set => Set(ref _placement, string.IsNullOrWhiteSpace(value) ? "front" : value.Trim().ToLowerInvariant()); }
    private double _spinPower;
    /// <summary>
    /// SpinPower and the radius and wave fields that follow each clamp to their own fixed range.
    /// For example, Radius 0.1 becomes 0.5 and WaveCount 20 becomes 12.
    /// </summary>
    public double SpinPower { get => _spinPower; set => Set(ref _spinPower, Math.Clamp(value, -50, 50)); }
    private double _radius = 4;
    public double Radius { get => _radius; set => Set(ref _radius, Math.Clamp(value, 0.5, 100)); }
    private double _waveAmplitude = 2.4;
    public double WaveAmplitude { get => _waveAmplitude; set => Set(ref _waveAmplitude, Math.Clamp(value, 0, 8)); }
    private double _waveSpeed = 1.2;
    public double WaveSpeed { get => _waveSpeed; set => Set(ref _waveSpeed, Math.Clamp(value, 0.1, 8)); }
    private int _waveCount = 2;
    public int WaveCount { get => _waveCount; set => Set(ref _waveCount, Math.Clamp(value, 1, 12)); }
    private bool _persistent;
    public bool Persistent { get => _persistent; set => Set(ref _persistent, value); }
    private string _previewImageUrl = "";
    public string PreviewImageUrl { get => _previewImageUrl; set => Set(ref _previewImageUrl, value ?? ""); }
    private string _audioUrl = "";
    public string AudioUrl { get => _audioUrl; set => Set(ref _audioUrl, value ?? ""); }
    private double _audioVolume = .85;
    public double AudioVolume { get => _audioVolume; set => Set(ref _audioVolume, Math.Clamp(value, 0, 1)); }
    private int _audioFadeInMs;
    public int AudioFadeInMs { get => _audioFadeInMs; set => Set(ref _audioFadeInMs, Math.Clamp(value, 0, 10000)); }
    private int _audioFadeOutMs = 250;
    public int AudioFadeOutMs { get => _audioFadeOutMs; set => Set(ref _audioFadeOutMs, Math.Clamp(value, 0, 10000)); }
    private bool _audioLoop;
    public bool AudioLoop { get => _audioLoop; set => Set(ref _audioLoop, value); }
    private bool _audioDuck = true;
    public bool AudioDuck { get => _audioDuck; set => Set(ref _audioDuck, value); }
    private string _mediaUrl = "";
    public string MediaUrl { get => _mediaUrl; set => Set(ref _mediaUrl, value ?? ""); }
    private int _mediaDurationMs = 3500;
    /// <summary>
    /// Clamped to 500..60000, so 0 is stored as 500 and no media display is shorter than half a
    /// second.
    /// </summary>
    public int MediaDurationMs { get => _mediaDurationMs; set => Set(ref _mediaDurationMs, Math.Clamp(value, 500, 60000)); }
    private bool _mediaEnabled = true;
    public bool MediaEnabled { get => _mediaEnabled; set => Set(ref _mediaEnabled, value); }

    /// <summary>Onde o veículo nasce na pista, em percentual do trajeto até o jogador (negativo = atrás do jogador).</summary>
    private double? _spawnAheadPercent;
    /// <summary>
    /// Null passes through unchanged and means "not set". A number is clamped to -15..45, so 60 is
    /// stored as 45. The other nullable spawn fields below follow the same pattern, each with its
    /// own range.
    /// </summary>
    public double? SpawnAheadPercent { get => _spawnAheadPercent; set => Set(ref _spawnAheadPercent, value is null ? null : Math.Clamp(value.Value, -15, 45)); }
    /// <summary>Altura da queda em metros.</summary>
    private double? _spawnHeightMeters;
    public double? SpawnHeightMeters { get => _spawnHeightMeters; set => Set(ref _spawnHeightMeters, value is null ? null : Math.Clamp(value.Value, 1, 35)); }
    /// <summary>Faixa lateral em metros em relação ao eixo da pista. Positivo = direita.</summary>
    private double? _spawnLateralOffsetMeters;
    public double? SpawnLateralOffsetMeters { get => _spawnLateralOffsetMeters; set => Set(ref _spawnLateralOffsetMeters, value is null ? null : Math.Clamp(value.Value, -30, 30)); }
    /// <summary>Velocidade de entrada do veículo em km/h. Vazio mantém comportamento antigo.</summary>
    private double? _spawnSpeed;
    public double? SpawnSpeed { get => _spawnSpeed; set => Set(ref _spawnSpeed, value is null ? null : Math.Clamp(value.Value, 0, 180)); }
    /// <summary>Intervalo do lote contínuo. -1 usa o padrão do modo.</summary>
    private int _spawnIntervalMs = -1;
    /// <summary>
    /// The -1 sentinel is the lower bound of the clamp, so it survives, while -2 or lower is turned
    /// into -1.
    /// </summary>
    public int SpawnIntervalMs { get => _spawnIntervalMs; set => Set(ref _spawnIntervalMs, Math.Clamp(value, -1, 5000)); }
    /// <summary>Direção/preset simples do nascimento: invertida, cross_left, cross_right ou descendo.</summary>
    private string _spawnDirection = "";
    public string SpawnDirection { get => _spawnDirection; set => Set(ref _spawnDirection, value ?? ""); }
    /// <summary>Quando falso, veículos constantes seguem posição/curso de nascimento. Null usa padrão por ação.</summary>
    private bool? _spawnFollowPlayer;
    /// <summary>
    /// Stored without change, so all three states, true, false and null, are kept.
    /// </summary>
    public bool? SpawnFollowPlayer { get => _spawnFollowPlayer; set => Set(ref _spawnFollowPlayer, value); }
    /// <summary>Ritmo contínuo por segundo. Null usa padrão do modo.</summary>
    private double? _spawnRatePerSecond;
    public double? SpawnRatePerSecond { get => _spawnRatePerSecond; set => Set(ref _spawnRatePerSecond, value is null ? null : Math.Clamp(value.Value, 0.1, 120)); }
    /// <summary>Quantidade por spawn durante o modo contínuo. Null usa padrão do modo.</summary>
    private int? _spawnBurstSize;
    public int? SpawnBurstSize { get => _spawnBurstSize; set => Set(ref _spawnBurstSize, value is null ? null : Math.Clamp(value.Value, 1, 100)); }
    /// <summary>Variação randômica de velocidade em km/h ao redor do valor base.</summary>
    private double? _spawnSpeedVariance;
    public double? SpawnSpeedVariance { get => _spawnSpeedVariance; set => Set(ref _spawnSpeedVariance, value is null ? null : Math.Clamp(value.Value, 0, 80)); }
    /// <summary>Variação lateral da velocidade inicial.</summary>
    private double? _spawnLateralVelocityVariance;
    public double? SpawnLateralVelocityVariance { get => _spawnLateralVelocityVariance; set => Set(ref _spawnLateralVelocityVariance, value is null ? null : Math.Clamp(value.Value, 0, 40)); }
    /// <summary>Variação vertical da velocidade inicial.</summary>
    private double? _spawnVerticalVelocityVariance;
    public double? SpawnVerticalVelocityVariance { get => _spawnVerticalVelocityVariance; set => Set(ref _spawnVerticalVelocityVariance, value is null ? null : Math.Clamp(value.Value, 0, 40)); }
    /// <summary>Direção inicial do veículo: follow, same, reverse ou custom.</summary>
    private string _spawnOrientation = "";
    public string SpawnOrientation { get => _spawnOrientation; set => Set(ref _spawnOrientation, value ?? ""); }
    /// <summary>Guinada inicial quando SpawnOrientation = custom.</summary>
    private double? _spawnYawDegrees;
    public double? SpawnYawDegrees { get => _spawnYawDegrees; set => Set(ref _spawnYawDegrees, value is null ? null : Math.Clamp(value.Value, -180, 180)); }
    /// <summary>Inclinação inicial do veículo. Positivo aponta o nariz para cima.</summary>
    private double? _spawnPitchDegrees;
    public double? SpawnPitchDegrees { get => _spawnPitchDegrees; set => Set(ref _spawnPitchDegrees, value is null ? null : Math.Clamp(value.Value, -180, 180)); }
    /// <summary>Variação aleatória na atitude inicial do veículo.</summary>
    private double? _spawnAngleVarianceDegrees;
    public double? SpawnAngleVarianceDegrees { get => _spawnAngleVarianceDegrees; set => Set(ref _spawnAngleVarianceDegrees, value is null ? null : Math.Clamp(value.Value, 0, 180)); }
    /// <summary>Deslocamento longitudinal aleatório ao redor do ponto de entrada.</summary>
    private double? _spawnLongitudinalJitterMeters;
    public double? SpawnLongitudinalJitterMeters { get => _spawnLongitudinalJitterMeters; set => Set(ref _spawnLongitudinalJitterMeters, value is null ? null : Math.Clamp(value.Value, 0, 30)); }
    /// <summary>Deslocamento lateral aleatório ao redor do ponto de entrada.</summary>
    private double? _spawnLateralJitterMeters;
    public double? SpawnLateralJitterMeters { get => _spawnLateralJitterMeters; set => Set(ref _spawnLateralJitterMeters, value is null ? null : Math.Clamp(value.Value, 0, 30)); }
    /// <summary>
    /// These auto-properties from here on do not go through Set. Assigning them neither clamps the
    /// value nor raises PropertyChanged.
    /// </summary>
    public string SpawnAnchor { get; set; } = "auto";
    public int BattleCooldownMs { get; set; } = 3000;
    public double SpawnDistanceMeters { get; set; } = 10.0;
    public string EffectStyle { get; set; } = "auto";
    public double EffectScale { get; set; } = 1.0;
    public bool DespawnEffect { get; set; } = true;
    public bool ObstacleStatic { get; set; } = true;
    public string WaveCenterMode { get; set; } = "player";
    public double WaveWidthMeters { get; set; } = 120.0;
    public string WaveShape { get; set; } = "sine";
    public string WaveDirection { get; set; } = "downhill";
    public double ProjectileSpreadMeters { get; set; } = 1.3;
    public int ProjectileIntervalMs { get; set; } = 180;
    public double ProjectileHomingStrength { get; set; } = 4.0;

    /// <summary>
    /// Arms are tested in order with case-insensitive prefixes, and the first match wins.
    /// "Player.Speed" gives "BOOST / PLAYER", and any unknown prefix falls to "AÇÃO".
    /// </summary>
    [JsonIgnore] public string ActionKindLabel => Action switch {
        var a when a.StartsWith("vehicle.spawn", StringComparison.OrdinalIgnoreCase) => "VEÍCULO",
        var a when a.StartsWith("animal.spawn", StringComparison.OrdinalIgnoreCase) => "ANIMAL",
        var a when a.StartsWith("prop.spawn", StringComparison.OrdinalIgnoreCase) => "PROP",
        var a when a.StartsWith("npc.spawn", StringComparison.OrdinalIgnoreCase) => "NPC",
        var a when a.StartsWith("projectile.", StringComparison.OrdinalIgnoreCase) => "PROJÉTIL",
        var a when a.StartsWith("player.", StringComparison.OrdinalIgnoreCase) => "BOOST / PLAYER",
        var a when a.StartsWith("world.", StringComparison.OrdinalIgnoreCase) => "MUNDO",
        var a when a.StartsWith("ramp.", StringComparison.OrdinalIgnoreCase) => "RAMPA",
        var a when a.StartsWith("game.", StringComparison.OrdinalIgnoreCase) => "CONTROLE",
        var a when a.StartsWith("overlay.", StringComparison.OrdinalIgnoreCase) => "OVERLAY",
        _ => "AÇÃO"
    };

    /// <summary>
    /// Order matters here. The entity prefixes are checked before the Contains tests, so
    /// "vehicle.boost" gets the car glyph, not the bolt. "superJump" is checked before "speed", and
    /// a "ramp." action containing "speed" gets the bolt before the ramp arm is reached.
    /// </summary>
    [JsonIgnore] public string ActionGlyph => Action switch {
        var a when a.StartsWith("vehicle", StringComparison.OrdinalIgnoreCase) => "🚗",
        var a when a.StartsWith("animal", StringComparison.OrdinalIgnoreCase) => "🐾",
        var a when a.StartsWith("npc", StringComparison.OrdinalIgnoreCase) => "🧍",
        var a when a.StartsWith("projectile", StringComparison.OrdinalIgnoreCase) => "🚀",
        var a when a.StartsWith("prop", StringComparison.OrdinalIgnoreCase) => "📦",
        var a when a.Contains("superJump", StringComparison.OrdinalIgnoreCase) => "⬆",
        var a when a.Contains("speed", StringComparison.OrdinalIgnoreCase) || a.Contains("boost", StringComparison.OrdinalIgnoreCase) => "⚡",
        var a when a.Contains("invincible", StringComparison.OrdinalIgnoreCase) => "🛡",
        var a when a.StartsWith("ramp", StringComparison.OrdinalIgnoreCase) => "▲",
        var a when a.StartsWith("world", StringComparison.OrdinalIgnoreCase) => "◉",
        _ => "◆"
    };

    /// <summary>
    /// Resolves the image path through a fixed chain: an explicit PreviewImageUrl wins, then an
    /// empty Item gives "", and only after that is a catalog path considered.
    /// </summary>
    [JsonIgnore] public string PreviewImageSource {
        get {
            if (!string.IsNullOrWhiteSpace(PreviewImageUrl)) return PreviewImageUrl;
            if (string.IsNullOrWhiteSpace(Item)) return "";
            // The prefix tests ignore case, but the two ramp names are compared exactly. This list
            // checks "npc." while ActionKindLabel checks "npc.spawn".
            bool usesEntityImage = Action.StartsWith("vehicle.spawn", StringComparison.OrdinalIgnoreCase) ||
                Action.StartsWith("animal.spawn", StringComparison.OrdinalIgnoreCase) ||
                Action.StartsWith("prop.spawn", StringComparison.OrdinalIgnoreCase) ||
                Action.StartsWith("npc.", StringComparison.OrdinalIgnoreCase) || Action is "ramp.spawnTemporary" or "ramp.obstacle.spawn";
            return usesEntityImage || Action == "player.model.set" || Action == "player.weapon.give"
                ? $"pack://application:,,,/Assets/Catalog/{Item.ToLowerInvariant()}.png"
                : "";
        }
    }

    /// <summary>
    /// Only GiftMultiplier is shown as the multiplier flag. RepeatMultiplier does not appear in
    /// this text.
    /// </summary>
    [JsonIgnore] public string MetaSummary => $"REPETIR: {RepeatCount}   INTERVALO: {IntervalMs}ms   ATRASO: {DelayMs}ms   MULTIPLICADOR: {(GiftMultiplier ? "SIM" : "NÃO")}";
    /// <summary>
    /// Gives a placeholder prompt when no audio is set, otherwise a readable file name.
    /// </summary>
    [JsonIgnore] public string AudioDisplayName {
        get {
            if (string.IsNullOrWhiteSpace(AudioUrl)) return "ADICIONAR ÁUDIO";
            try {
                // RelativeOrAbsolute accepts both full URIs and plain relative paths, so only text
                // that cannot be parsed at all reaches the catch.
                var uri = new Uri(AudioUrl, UriKind.RelativeOrAbsolute);
                // An absolute URI takes its file name from LocalPath, while a relative one uses
                // the raw string.
                var name = uri.IsAbsoluteUri ? Path.GetFileName(uri.LocalPath) : Path.GetFileName(AudioUrl);
                // Turns percent escapes into characters: "audio/alerta%20forte.mp3" shows as
                // "alerta forte.mp3". A path ending in a slash yields an empty name and the
                // generic label.
                return string.IsNullOrWhiteSpace(name) ? "ÁUDIO CONFIGURADO" : Uri.UnescapeDataString(name);
            } catch { return "ÁUDIO CONFIGURADO"; }
        }
    }
    /// <summary>
    /// Math.Round uses round-half-to-even by default, so 0.85 gives 85 and 0.125 gives 12, not 13.
    /// </summary>
    [JsonIgnore] public int AudioPercent => (int)Math.Round(AudioVolume * 100);

    /// <summary>
    /// Raised only from Set, so the JsonIgnore properties and the plain auto-properties never
    /// announce changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Compares with the default equality comparer before assigning. Because every setter clamps
    /// before calling Set, a value clamped back to the current one, such as setting 600 when
    /// RepeatCount is already 500, raises no event. CallerMemberName fills in the calling
    /// property's name.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null) { if (EqualityComparer<T>.Default.Equals(field, value)) return; field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
}
