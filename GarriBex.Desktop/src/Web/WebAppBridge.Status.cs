/*
 * Builds the status snapshot for the web front end by reading the current values of the auth, live
 * chat, bridge, runtime, storage and overlay services into one nested anonymous object. The values
 * worked out here are the estimated gift value, computed from session coins and a rate read once
 * from the database and then cached, and the active mode, reduced to koth or none.
 */
using System.Globalization;
using GarriBex.Infrastructure.Mod;

namespace GarriBex.Desktop.Web;

public sealed partial class WebAppBridge : IDisposable
{
    /// <summary>
    /// The rate is read once and kept in _giftBrlRateCache, so later changes to the stored setting
    /// are not seen while a cached value exists. Parsing uses the invariant culture, so "0.05"
    /// parses and "0,05" does not. The value is clamped to 0..100, and a missing or unparseable
    /// setting gives 0, which is also cached.
    /// </summary>
    private async Task<double> GetGiftBrlRateAsync()
    {
        if(_giftBrlRateCache is not null)return _giftBrlRateCache.Value;
        var raw=await _services.Database.GetSettingAsync("gift_brl_per_coin_estimate");
        var rate=double.TryParse(raw,NumberStyles.Float,CultureInfo.InvariantCulture,out var parsed)?Math.Clamp(parsed,0d,100d):0d;
        _giftBrlRateCache=rate;
        return rate;
    }

    /// <summary>
    /// The gift estimate is session coins times the rate, rounded to 2 decimals: 1,234 coins at
    /// 0.05 gives 61.7. activeMode is koth only when the bridge mode equals koth ignoring case, and
    /// none for anything else, including null. heartbeat and monitor are fixed strings, not
    /// measured values.
    /// </summary>
    private async Task<object> BuildStatusAsync()
    {
        // Status is read once into a local variable, so every game and ramp field comes from the
        // same object.
        var bridge=_services.Bridge.Status;
        var rate=await GetGiftBrlRateAsync();
        var sessionCoins=_services.Runtime.SessionGiftCoins;
        return new{online=_services.Auth.IsAuthenticated,security=new{systemOnline=_services.Auth.SystemOnline,degraded=_services.Auth.IsDegraded,localGrace=_services.Auth.AuthorizationLeaseValid,lastVerifiedAt=_services.Auth.LastVerifiedAt,heartbeat="15m",monitor="45m"},chat=new{stage=_services.Live.ConnectionStage,error=_services.Live.LastConnectionError,attempts=_services.Live.ConnectionAttempts,connected=_services.Live.IsConnected,username=_services.Live.Username,sessionLikes=_services.Runtime.SessionLikes,sessionViewers=_services.Runtime.SessionViewers,sessionId=_services.Runtime.CurrentSessionId,sessionPeakViewers=_services.Runtime.SessionPeakViewers,sessionGiftEvents=_services.Runtime.SessionGiftEvents,sessionGiftItems=_services.Runtime.SessionGiftItems,sessionGiftCoins=sessionCoins,sessionGiftBrlEstimate=Math.Round(sessionCoins*rate,2),giftBrlRate=rate,eventCounts=_services.Runtime.SessionEventCounts,ruleHits=_services.Runtime.RuleHitCounts,receivedEvents=_services.Live.ReceivedEvents,dispatchedEvents=_services.Live.DispatchedEvents,droppedEvents=_services.Live.DroppedEvents,pendingEvents=_services.Live.PendingEvents},vivo=new{connected=_services.Bridge.IsConnected,listening=_services.Bridge.IsListening,paused=_services.Bridge.IsPaused,endpoint=_services.Bridge.Endpoint,version=_services.Bridge.ConnectedModVersion,handshakeError=_services.Bridge.LastHandshakeError},game=new{running=GameProcessDetector.IsRunning(),state=bridge.State,progress=bridge.Progress,vehicles=bridge.Vehicles,animals=bridge.Animals,props=bridge.Props,menuOpen=bridge.MenuOpen,difficulty=bridge.Difficulty,lastInteraction=bridge.LastInteraction,wins=bridge.Wins,losses=bridge.Losses,winTarget=bridge.WinTarget,pendingSpawns=bridge.PendingSpawns,commandQueue=bridge.CommandQueue,saveQueue=bridge.SaveQueue,activeEffects=bridge.ActiveEffects,droppedSpawnRequests=bridge.DroppedSpawnRequests,emergencyEntityPrunes=bridge.EmergencyEntityPrunes,entityCleanupIntervalMs=bridge.EntityCleanupIntervalMs,entitySafetyGuard=bridge.EntitySafetyGuard,bridgeState=bridge.BridgeState,bridgeError=bridge.BridgeError,lastSaveError=bridge.LastSaveError,skinCount=bridge.SkinCount,selectedSkin=bridge.SelectedSkin,currentSkinModel=bridge.CurrentSkinModel,activeMode=string.Equals(bridge.ActiveMode,"koth",StringComparison.OrdinalIgnoreCase)?"koth":"none",modePendingSpawns=bridge.ModePendingSpawns,premiumSkins=bridge.PremiumSkins,licensePlan=bridge.LicensePlan},ramp=new{segments=bridge.RampSegments,length=bridge.RampLength,angle=bridge.RampAngle,width=bridge.RampWidth,floorColumns=bridge.FloorColumns,sideWallRows=bridge.SideWallRows,containerLength=bridge.ContainerLength,containerWidth=bridge.ContainerWidth,containerHeight=bridge.ContainerHeight,rowSpacing=bridge.RowSpacing,seamOverlap=bridge.SeamOverlap},storage=new{sync=_services.CloudSync.Status,telemetry=_services.Telemetry.Status,telemetryPending=_services.Telemetry.PendingCount,telemetryDropped=_services.Telemetry.DroppedCount},overlay=new{running=_services.Overlay.IsRunning,error=_services.Overlay.StartError},queue=new{pending=_services.Runtime.Rules.Count}};
    }
}
