namespace GarriBex.Core.Models;

/// <summary>
/// One panel of the OBS overlay (likes, viewers, rankings, feeds, custom text...). Only the overlay
/// page reads these fields, as camelCase JSON.
/// </summary>
public sealed class OverlayWidgetConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"builtin" for the studio's panels; "customText" shows Text.</summary>
    public string Kind { get; set; } = "builtin";
    public bool Enabled { get; set; } = true;
    public double X { get; set; }
    public double Y { get; set; }
    public double Scale { get; set; } = 1;
    public int Width { get; set; } = 420;
    public int Height { get; set; } = 220;
    public double Opacity { get; set; } = 1;
    public string BackgroundColor { get; set; } = "#0b1221";
    public string TextColor { get; set; } = "#ffffff";
    public string AccentColor { get; set; } = "#26e0b8";
    public string FontFamily { get; set; } = "Inter";
    public int FontSize { get; set; } = 22;
    public int BorderRadius { get; set; } = 18;
    public int MaxItems { get; set; } = 5;
    public string ImageUrl { get; set; } = "";
    public double ImageX { get; set; }
    public double ImageY { get; set; }
    public double ImageScale { get; set; } = 1;
    public string Text { get; set; } = "";
    public double TextX { get; set; }
    public double TextY { get; set; }
    public string TriggerSvg { get; set; } = "";
}
