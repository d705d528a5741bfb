namespace GarriBex.Infrastructure.Skins;

/// <summary>
/// Mutable status snapshot of the skin pack; string members start empty or at a fixed default,
/// never null.
/// </summary>
public sealed class SkinDlcStatus
{
    public bool ValidGtaPath { get; set; }
    public bool Installed { get; set; }
    public bool UpToDate { get; set; }
    public bool Pending { get; set; }
    public int RawSkinCount { get; set; }
    public long Revision { get; set; }
    public long BuiltRevision { get; set; }
    public string DlcPath { get; set; } = "";
    /// <summary>
    /// Defaults to the list entry pointing at the garribexskins pack folder.
    /// </summary>
    public string DlcListEntry { get; set; } = "<Item>dlcpacks:/garribexskins/</Item>";
    public string Message { get; set; } = "";
}
