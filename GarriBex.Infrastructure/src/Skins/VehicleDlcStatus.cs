/*
 * Plain data holder for the state of an add-on vehicle pack: game path validity, install and
 * update flags, vehicle count, current and built revisions, folder path, list entry and a message.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GarriBex.Infrastructure.Data;
using GarriBex.Infrastructure.Logging;

namespace GarriBex.Infrastructure.Skins;

public sealed class VehicleDlcStatus
{
    public bool ValidGtaPath { get; set; }
    public bool Installed { get; set; }
    public bool UpToDate { get; set; }
    public bool Pending { get; set; }
    public int VehicleCount { get; set; }
    public long Revision { get; set; }
    public string DlcPath { get; set; } = "";
    public string DlcListEntry { get; set; } = "<Item>dlcpacks:/garribexvehicles/</Item>";
    /// <summary>
    /// Starts at -1, which differs from any non-negative Revision value.
    /// </summary>
    public long BuiltRevision { get; set; } = -1;
    public string Message { get; set; } = "";
}
