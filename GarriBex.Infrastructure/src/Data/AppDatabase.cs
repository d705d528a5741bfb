/*
 * Stores the app's data in a single SQLite file: settings, event rules, gifts seen on the stream,
 * a per-session live event log with session summaries, an action history and the overlay layout.
 * Each method opens its own short-lived connection. Writes made after startup go through
 * ExecuteWriteAsync, which admits one writer at a time; reads are not gated. InitializeAsync has
 * to run first: it creates or upgrades the schema, trims old data, seeds default rules when there
 * are none and rewrites the overlay layout if normalizing it changes it. Rules, overlay widgets
 * and ramp settings are kept as JSON text serialized with the shared JsonOptions.
 */
using Microsoft.Data.Sqlite;
using GarriBex.Core.Models;
using GarriBex.Infrastructure.Paths;
using System.Text.Json;

namespace GarriBex.Infrastructure.Data;

/// <summary>
/// The only dependency is the path source, used once to build the connection string; no connection
/// is held between calls.
/// </summary>
public sealed class AppDatabase(AppPaths paths)
{
    /// <summary>
    /// ReadWriteCreate creates the database file if it does not exist. "Default Timeout=5" is
    /// appended as raw text after the builder's output.
    /// </summary>
    private readonly string _connectionString = new SqliteConnectionStringBuilder { DataSource = paths.DatabasePath, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared }.ToString() + ";Default Timeout=5";
    /// <summary>
    /// A count of one makes this a mutex for writers in this process, so two of them never compete
    /// for SQLite's write lock and fail with a busy error.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    /// <summary>
    /// Runs a write on a fresh connection while holding the gate. The connection is declared inside
    /// the try, so it is disposed before the gate is released.
    /// </summary>
    private async Task ExecuteWriteAsync(Func<SqliteConnection, Task> action)
    {
        await _writeGate.WaitAsync();
        try
        {
            await using var db = new SqliteConnection(_connectionString);
            await db.OpenAsync();
            await using var pragma = db.CreateCommand();
            pragma.CommandText = "PRAGMA busy_timeout=5000; PRAGMA synchronous=NORMAL;";
            await pragma.ExecuteNonQueryAsync();
            await action(db);
        }
        finally { _writeGate.Release(); }
    }
    /// <summary>
    /// WAL mode is a persistent property of the database file. CREATE TABLE IF NOT EXISTS does
    /// nothing to a table that already exists, so columns added to the schema later still need the
    /// EnsureColumnAsync calls that follow.
    /// </summary>
    public async Task InitializeAsync() { await using var db = new SqliteConnection(_connectionString); await db.OpenAsync(); await using var cmd = db.CreateCommand(); cmd.CommandText = """
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS rules(id TEXT PRIMARY KEY, json TEXT NOT NULL, updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS observed_gifts(id TEXT PRIMARY KEY, name TEXT NOT NULL, image_url TEXT NULL, coins INTEGER NOT NULL DEFAULT 0, source TEXT NOT NULL DEFAULT 'live_event', available INTEGER NOT NULL DEFAULT 1, first_seen_at TEXT NOT NULL DEFAULT '', last_seen_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS event_history(id INTEGER PRIMARY KEY AUTOINCREMENT, event_id TEXT, type TEXT, username TEXT, gift_name TEXT, amount INTEGER, action TEXT, success INTEGER, created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS live_sessions(id TEXT PRIMARY KEY, streamer TEXT NOT NULL, started_at TEXT NOT NULL, ended_at TEXT NULL, total_likes INTEGER NOT NULL DEFAULT 0, peak_viewers INTEGER NOT NULL DEFAULT 0, gift_events INTEGER NOT NULL DEFAULT 0, gift_items INTEGER NOT NULL DEFAULT 0, gift_coins INTEGER NOT NULL DEFAULT 0, unique_users INTEGER NOT NULL DEFAULT 0, total_events INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS live_event_log(id INTEGER PRIMARY KEY AUTOINCREMENT, session_id TEXT NULL, event_id TEXT UNIQUE, type TEXT, username TEXT, nickname TEXT, avatar_url TEXT, gift_id TEXT, gift_name TEXT, gift_image_url TEXT, gift_coins INTEGER NOT NULL DEFAULT 0, amount INTEGER, likes INTEGER, viewers INTEGER NOT NULL DEFAULT 0, comment TEXT, received_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS overlay_layouts(id TEXT PRIMARY KEY, json TEXT NOT NULL, updated_at TEXT NOT NULL);
""";
        await cmd.ExecuteNonQueryAsync();
        // Brings an observed_gifts table created by an older schema up to date; on a new database
        // each call finds the column and returns.
        await EnsureColumnAsync(db,"observed_gifts","coins","INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnAsync(db,"observed_gifts","source","TEXT NOT NULL DEFAULT 'live_event'");
        await EnsureColumnAsync(db,"observed_gifts","available","INTEGER NOT NULL DEFAULT 1");
        await EnsureColumnAsync(db,"observed_gifts","first_seen_at","TEXT NOT NULL DEFAULT ''");
        // Rows that received the '' default when first_seen_at was added take their last_seen_at,
        // so later upserts can compare real timestamps.
        var startupCommand=db.CreateCommand();
        startupCommand.CommandText="UPDATE observed_gifts SET first_seen_at=last_seen_at WHERE first_seen_at='' OR first_seen_at IS NULL";
        await startupCommand.ExecuteNonQueryAsync();
        await startupCommand.DisposeAsync();
        // session_id must exist before the index below is created on it; creating an index on a
        // missing column fails.
        await EnsureColumnAsync(db,"live_event_log","session_id","TEXT NULL");
        await EnsureColumnAsync(db,"live_event_log","gift_coins","INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnAsync(db,"live_event_log","viewers","INTEGER NOT NULL DEFAULT 0");
        startupCommand=db.CreateCommand();
        // The first index serves the per-session queries ordered by id; the second serves the
        // per-session grouping by username.
        startupCommand.CommandText="CREATE INDEX IF NOT EXISTS idx_live_event_session ON live_event_log(session_id, id); CREATE INDEX IF NOT EXISTS idx_live_event_user ON live_event_log(session_id, username);";
        await startupCommand.ExecuteNonQueryAsync();
        await startupCommand.DisposeAsync();
        startupCommand=db.CreateCommand();
        // LIMIT -1 OFFSET 5 selects every session after the five with the latest started_at. With
        // 7 sessions, the two oldest and their logged events are removed. Events go first because
        // their subquery reads live_sessions, and events with a null session_id are never touched.
        // event_history keeps its 50,000 highest ids.
        startupCommand.CommandText="""
DELETE FROM live_event_log WHERE session_id IN (SELECT id FROM live_sessions ORDER BY started_at DESC LIMIT -1 OFFSET 5);
DELETE FROM live_sessions WHERE id IN (SELECT id FROM live_sessions ORDER BY started_at DESC LIMIT -1 OFFSET 5);
DELETE FROM event_history WHERE id NOT IN (SELECT id FROM event_history ORDER BY id DESC LIMIT 50000);
""";
        await startupCommand.ExecuteNonQueryAsync();
        await startupCommand.DisposeAsync();
        // Seeding happens only when the rules table is empty, so a user who deletes some rules
        // does not get the defaults back.
        if((await GetRulesAsync()).Count==0) await SeedRulesAsync();
        var savedOverlayWidgets=await GetOverlayWidgetsAsync();
        // Comparing the serialized forms ordinally means the row, and its updated_at, is rewritten
        // only when there was no saved layout or normalization changed something.
        var normalizedOverlayWidgets=Core.Services.OverlayDefaults.Normalize(savedOverlayWidgets);
        var savedJson=JsonSerializer.Serialize(savedOverlayWidgets,JsonOptions);
        var normalizedJson=JsonSerializer.Serialize(normalizedOverlayWidgets,JsonOptions);
        if(savedOverlayWidgets is null || !string.Equals(savedJson,normalizedJson,StringComparison.Ordinal)) await SaveOverlayWidgetsAsync(normalizedOverlayWidgets);
    }
    private static async Task EnsureColumnAsync(SqliteConnection db,string table,string column,string definition)
    {
        await using var cmd=db.CreateCommand();
        cmd.CommandText=$"PRAGMA table_info({table})";
        await using var r=await cmd.ExecuteReaderAsync();
        while(await r.ReadAsync()) if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase)) return;
        // The reader is disposed before the ALTER, so no reader is still open on this connection
        // when the table is changed.
        await r.DisposeAsync();
        await using var add=db.CreateCommand();
        add.CommandText=$"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        await add.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Returns null when the key has no row, because a missing scalar cast with "as string" gives
    /// null.
    /// </summary>
    public async Task<string?> GetSettingAsync(string key) { await using var db=new SqliteConnection(_connectionString); await db.OpenAsync(); await using var cmd=db.CreateCommand(); cmd.CommandText="SELECT value FROM settings WHERE key=$k"; cmd.Parameters.AddWithValue("$k",key); return await cmd.ExecuteScalarAsync() as string; }
    /// <summary>
    /// Upsert: inserts a new key or overwrites the value of an existing one.
    /// </summary>
    public Task SetSettingAsync(string key,string value) => ExecuteWriteAsync(async db=>{ await using var cmd=db.CreateCommand(); cmd.CommandText="INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v"; cmd.Parameters.AddWithValue("$k",key); cmd.Parameters.AddWithValue("$v",value); await cmd.ExecuteNonQueryAsync(); });
    /// <summary>
    /// Rules whose JSON deserializes to null are skipped. A stored rule without a "modeScope" key
    /// gets one inferred from its actions: any action starting "mode.orbit." gives "orbit",
    /// otherwise any starting "mode.syndicate." gives "syndicate", otherwise "koth". The inferred
    /// value is not written back. The final sort by SortOrder is stable, so ties keep updated_at
    /// order.
    /// </summary>
    public async Task<List<EventRule>> GetRulesAsync() { var result=new List<EventRule>(); await using var db=new SqliteConnection(_connectionString); await db.OpenAsync(); await using var cmd=db.CreateCommand(); cmd.CommandText="SELECT json FROM rules ORDER BY updated_at"; await using var reader=await cmd.ExecuteReaderAsync(); while(await reader.ReadAsync()){ var json=reader.GetString(0); var rule=JsonSerializer.Deserialize<EventRule>(json,JsonOptions); if(rule is not null){ if(!json.Contains("\"modeScope\"",StringComparison.OrdinalIgnoreCase)){ var actions=(rule.Actions??[]).Select(a=>a.Action??"").ToArray(); rule.ModeScope=actions.Any(a=>a.StartsWith("mode.orbit.",StringComparison.OrdinalIgnoreCase))?"orbit":actions.Any(a=>a.StartsWith("mode.syndicate.",StringComparison.OrdinalIgnoreCase))?"syndicate":"koth"; } result.Add(rule);} } return result.OrderBy(r=>r.SortOrder).ToList(); }
    /// <summary>
    /// The rule is serialized before the gate is taken. Each save stamps updated_at with the
    /// current time, which moves the rule to the end of any SortOrder tie.
    /// </summary>
    public Task SaveRuleAsync(EventRule rule){ var json=JsonSerializer.Serialize(rule,JsonOptions); return ExecuteWriteAsync(async db=>{ await using var cmd=db.CreateCommand(); cmd.CommandText="INSERT INTO rules(id,json,updated_at) VALUES($id,$json,$at) ON CONFLICT(id) DO UPDATE SET json=$json,updated_at=$at"; cmd.Parameters.AddWithValue("$id",rule.Id); cmd.Parameters.AddWithValue("$json",json); cmd.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O")); await cmd.ExecuteNonQueryAsync(); }); }
    public Task DeleteRuleAsync(string id) => ExecuteWriteAsync(async db=>{ await using var cmd=db.CreateCommand(); cmd.CommandText="DELETE FROM rules WHERE id=$id"; cmd.Parameters.AddWithValue("$id",id); await cmd.ExecuteNonQueryAsync(); });
    public Task UpsertGiftAsync(ObservedGift gift)=>ExecuteWriteAsync(async db=>{ await UpsertGiftCoreAsync(db,gift); });
    /// <summary>
    /// Entries with a blank id or name are dropped. Duplicate ids, compared case-insensitively,
    /// keep the last entry. An empty result returns without changing anything, so an empty catalog
    /// does not mark every gift unavailable.
    /// </summary>
    public Task ReplaceAvailableGiftCatalogAsync(IEnumerable<ObservedGift> gifts)=>ExecuteWriteAsync(async db=>{
        var normalized=gifts.Where(x=>!string.IsNullOrWhiteSpace(x.Id)&&!string.IsNullOrWhiteSpace(x.Name))
            .GroupBy(x=>x.Id,StringComparer.OrdinalIgnoreCase).Select(x=>x.Last()).ToArray();
        if(normalized.Length==0) return;
        // Clearing availability and then upserting inside one transaction means live_catalog gifts
        // missing from the new list end up unavailable. Disposing the transaction without a
        // commit, for example after an exception, rolls back both steps.
        using var tx=db.BeginTransaction();
        await using(var mark=db.CreateCommand()){ mark.Transaction=tx; mark.CommandText="UPDATE observed_gifts SET available=0 WHERE source='live_catalog'"; await mark.ExecuteNonQueryAsync(); }
        foreach(var gift in normalized) await UpsertGiftCoreAsync(db,gift,tx);
        tx.Commit();
    });
    /// <summary>
    /// Shared by single upserts and catalog replacement; tx is set only when called inside
    /// ReplaceAvailableGiftCatalogAsync's transaction.
    /// </summary>
    private static async Task UpsertGiftCoreAsync(SqliteConnection db,ObservedGift gift,SqliteTransaction? tx=null)
    {
        if(string.IsNullOrWhiteSpace(gift.Id)||string.IsNullOrWhiteSpace(gift.Name)) return;
        // A missing first-seen time falls back to the gift's last-seen time, and a missing
        // last-seen time falls back to now.
        var first=gift.FirstSeenAt==default?gift.LastSeenAt:gift.FirstSeenAt;
        var last=gift.LastSeenAt==default?DateTimeOffset.UtcNow:gift.LastSeenAt;
        await using var cmd=db.CreateCommand();
        cmd.Transaction=tx;
        // On conflict a blank name, source or image and zero coins keep the stored values.
        // available takes the larger value, so an upsert never lowers it; only the catalog's mark
        // step does. first_seen_at keeps the earlier and last_seen_at the later timestamp, both
        // compared as text.
        cmd.CommandText="""
INSERT INTO observed_gifts(id,name,image_url,coins,source,available,first_seen_at,last_seen_at)
VALUES($id,$n,$i,$coins,$source,$available,$first,$last)
ON CONFLICT(id) DO UPDATE SET
 name=CASE WHEN excluded.name<>'' THEN excluded.name ELSE observed_gifts.name END,
 image_url=CASE WHEN excluded.image_url IS NOT NULL AND excluded.image_url<>'' THEN excluded.image_url ELSE observed_gifts.image_url END,
 coins=CASE WHEN excluded.coins>0 THEN excluded.coins ELSE observed_gifts.coins END,
 source=CASE WHEN excluded.source<>'' THEN excluded.source ELSE observed_gifts.source END,
 available=MAX(observed_gifts.available,excluded.available),
 first_seen_at=CASE WHEN observed_gifts.first_seen_at='' OR excluded.first_seen_at<observed_gifts.first_seen_at THEN excluded.first_seen_at ELSE observed_gifts.first_seen_at END,
 last_seen_at=CASE WHEN excluded.last_seen_at>observed_gifts.last_seen_at THEN excluded.last_seen_at ELSE observed_gifts.last_seen_at END
""";
        cmd.Parameters.AddWithValue("$id",gift.Id.Trim()); cmd.Parameters.AddWithValue("$n",gift.Name.Trim());
        cmd.Parameters.AddWithValue("$i",string.IsNullOrWhiteSpace(gift.ImageUrl)?DBNull.Value:gift.ImageUrl);
        cmd.Parameters.AddWithValue("$coins",Math.Max(0,gift.Coins));
        cmd.Parameters.AddWithValue("$source",string.IsNullOrWhiteSpace(gift.Source)?"live_event":gift.Source.Trim());
        // Only an explicit false stores 0; any other value stores 1.
        cmd.Parameters.AddWithValue("$available",gift.Available==false?0:1);
        cmd.Parameters.AddWithValue("$first",first.ToString("O"));
        cmd.Parameters.AddWithValue("$last",last.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Gifts are ordered by name. A null available counts as available, and a null source reads as
    /// "live_event".
    /// </summary>
    public async Task<List<ObservedGift>> GetObservedGiftsAsync(){ var list=new List<ObservedGift>(); await using var db=new SqliteConnection(_connectionString); await db.OpenAsync(); await using var cmd=db.CreateCommand(); cmd.CommandText="SELECT id,name,image_url,coins,source,available,first_seen_at,last_seen_at FROM observed_gifts ORDER BY name"; await using var r=await cmd.ExecuteReaderAsync(); while(await r.ReadAsync()) list.Add(new ObservedGift { Id=r.GetString(0), Name=r.GetString(1), ImageUrl=r.IsDBNull(2)?null:r.GetString(2), Coins=r.IsDBNull(3)?0:r.GetInt32(3), Source=r.IsDBNull(4)?"live_event":r.GetString(4), Available=r.IsDBNull(5)||r.GetInt32(5)!=0, FirstSeenAt=ParseDate(r.IsDBNull(6)?null:r.GetString(6)), LastSeenAt=ParseDate(r.IsDBNull(7)?null:r.GetString(7)) }); return list; }
    /// <summary>
    /// Null or unparsable text becomes the current UTC time, not a default value.
    /// </summary>
    private static DateTimeOffset ParseDate(string? value)=>DateTimeOffset.TryParse(value,out var d)?d:DateTimeOffset.UtcNow;
    /// <summary>
    /// event_id is UNIQUE and the insert uses OR IGNORE, so a repeated event is dropped silently.
    /// The amount stored is DeltaAmount when above zero, otherwise Amount; 0 for an event without a gift.
    /// </summary>
    public Task AddLiveEventAsync(LiveEvent evt,string? sessionId=null)=>ExecuteWriteAsync(async db=>{ await using var cmd=db.CreateCommand(); cmd.CommandText="""
INSERT OR IGNORE INTO live_event_log(session_id,event_id,type,username,nickname,avatar_url,gift_id,gift_name,gift_image_url,gift_coins,amount,likes,viewers,comment,received_at) VALUES($sid,$id,$t,$u,$n,$av,$gid,$gn,$gi,$gc,$a,$l,$v,$c,$at)
"""; cmd.Parameters.AddWithValue("$sid",(object?)sessionId??DBNull.Value); cmd.Parameters.AddWithValue("$id",evt.Id); cmd.Parameters.AddWithValue("$t",evt.Type.ToString()); cmd.Parameters.AddWithValue("$u",evt.User.UniqueId??""); cmd.Parameters.AddWithValue("$n",evt.User.Nickname??""); cmd.Parameters.AddWithValue("$av",(object?)evt.User.AvatarUrl??DBNull.Value); cmd.Parameters.AddWithValue("$gid",(object?)evt.Gift?.Id??DBNull.Value); cmd.Parameters.AddWithValue("$gn",(object?)evt.Gift?.Name??DBNull.Value); cmd.Parameters.AddWithValue("$gi",(object?)evt.Gift?.ImageUrl??DBNull.Value); cmd.Parameters.AddWithValue("$gc",evt.Gift?.Coins??0); cmd.Parameters.AddWithValue("$a",evt.Gift is null?0:evt.Gift.DeltaAmount>0?evt.Gift.DeltaAmount:evt.Gift.Amount); cmd.Parameters.AddWithValue("$l",evt.Likes); cmd.Parameters.AddWithValue("$v",evt.ViewerCount); cmd.Parameters.AddWithValue("$c",(object?)evt.Comment??DBNull.Value); cmd.Parameters.AddWithValue("$at",evt.Timestamp.ToString("O")); await cmd.ExecuteNonQueryAsync(); });
    /// <summary>
    /// INSERT OR REPLACE means reusing a session id resets ended_at and every counter to a fresh
    /// start.
    /// </summary>
    public Task StartLiveSessionAsync(string id,string streamer,DateTimeOffset startedAt)=>ExecuteWriteAsync(async db=>{await using var cmd=db.CreateCommand();cmd.CommandText="INSERT OR REPLACE INTO live_sessions(id,streamer,started_at,ended_at,total_likes,peak_viewers,gift_events,gift_items,gift_coins,unique_users,total_events) VALUES($id,$s,$at,NULL,0,0,0,0,0,0,0)";cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$s",streamer);cmd.Parameters.AddWithValue("$at",startedAt.ToString("O"));await cmd.ExecuteNonQueryAsync();});
    /// <summary>
    /// Closes a session by recomputing its counters from live_event_log instead of trusting running
    /// totals; only likes and peak viewers come from the caller.
    /// </summary>
    public Task EndLiveSessionAsync(string id,long likes,int peakViewers,DateTimeOffset endedAt)=>ExecuteWriteAsync(async db=>{
        await using var cmd=db.CreateCommand();
        // peak_viewers keeps the larger of the stored and passed values. gift_coins multiplies
        // coins by amount, counting 0 as 1: 5 coins × amount 3 adds 15, 5 coins × amount 0 adds 5.
        // gift_items sums raw amounts, and unique_users ignores blank usernames.
        cmd.CommandText="UPDATE live_sessions SET ended_at=$end,total_likes=$likes,peak_viewers=MAX(peak_viewers,$peak),\n            gift_events=(SELECT COUNT(*) FROM live_event_log WHERE session_id=$id AND type='Gift'),\n            gift_items=COALESCE((SELECT SUM(amount) FROM live_event_log WHERE session_id=$id AND type='Gift'),0),\n            gift_coins=COALESCE((SELECT SUM(gift_coins*MAX(amount,1)) FROM live_event_log WHERE session_id=$id AND type='Gift'),0),\n            unique_users=(SELECT COUNT(DISTINCT username) FROM live_event_log WHERE session_id=$id AND username<>''),\n            total_events=(SELECT COUNT(*) FROM live_event_log WHERE session_id=$id) WHERE id=$id";
        cmd.Parameters.AddWithValue("$id",id);
        cmd.Parameters.AddWithValue("$end",endedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$likes",likes);
        cmd.Parameters.AddWithValue("$peak",peakViewers);
        await cmd.ExecuteNonQueryAsync();
        await using var retention=db.CreateCommand();
        // The same five-session retention as at startup, applied after the summary is saved.
        retention.CommandText="DELETE FROM live_event_log WHERE session_id IN (SELECT id FROM live_sessions ORDER BY started_at DESC LIMIT -1 OFFSET 5);\nDELETE FROM live_sessions WHERE id IN (SELECT id FROM live_sessions ORDER BY started_at DESC LIMIT -1 OFFSET 5);";
        await retention.ExecuteNonQueryAsync();
        await using var maintenance=db.CreateCommand();
        // A passive checkpoint copies WAL pages into the main file without waiting on readers;
        // optimize lets SQLite refresh its query statistics.
        maintenance.CommandText="PRAGMA wal_checkpoint(PASSIVE); PRAGMA optimize;";
        await maintenance.ExecuteNonQueryAsync();
    });
    /// <summary>
    /// Newest sessions first, with the limit clamped to 1–200. Dates use DateTimeOffset.Parse,
    /// which throws on bad text, unlike ParseDate. Counts are read as 64-bit, and Convert.ToInt32
    /// throws if one is outside the int range.
    /// </summary>
    public async Task<List<LiveSessionSummary>> GetLiveSessionsAsync(int limit=5){var r=new List<LiveSessionSummary>();await using var db=new SqliteConnection(_connectionString);await db.OpenAsync();await using var cmd=db.CreateCommand();cmd.CommandText="SELECT id,streamer,started_at,ended_at,total_likes,peak_viewers,gift_events,gift_items,gift_coins,unique_users,total_events FROM live_sessions ORDER BY started_at DESC LIMIT $lim";cmd.Parameters.AddWithValue("$lim",Math.Clamp(limit,1,200));await using var rd=await cmd.ExecuteReaderAsync();while(await rd.ReadAsync())r.Add(new LiveSessionSummary{Id=rd.GetString(0),Streamer=rd.GetString(1),StartedAt=DateTimeOffset.Parse(rd.GetString(2)),EndedAt=rd.IsDBNull(3)?null:DateTimeOffset.Parse(rd.GetString(3)),TotalLikes=rd.GetInt64(4),PeakViewers=Convert.ToInt32(rd.GetInt64(5)),GiftEvents=Convert.ToInt32(rd.GetInt64(6)),GiftItems=Convert.ToInt32(rd.GetInt64(7)),GiftCoins=rd.GetInt64(8),UniqueUsers=Convert.ToInt32(rd.GetInt64(9)),TotalEvents=Convert.ToInt32(rd.GetInt64(10))});return r;}
    /// <summary>
    /// The session is looked up among the five newest only, the default of GetLiveSessionsAsync,
    /// and anything else returns null. User stats are grouped by username and ordered by gift coins
    /// (column 6), then likes (column 4), and gifts count an amount of 0 as 1. Events come newest
    /// first, capped at 1–10000. A gift is rebuilt when gift_id or gift_name is present, with
    /// Amount and DeltaAmount both set from the stored amount, or 1 when that is null.
    /// </summary>
    public async Task<LiveSessionDetails?> GetLiveSessionDetailsAsync(string sessionId,int eventLimit=2500){var s=(await GetLiveSessionsAsync()).FirstOrDefault(x=>x.Id==sessionId);if(s is null)return null;var d=new LiveSessionDetails{Session=s};await using var db=new SqliteConnection(_connectionString);await db.OpenAsync();await using(var cmd=db.CreateCommand()){cmd.CommandText="SELECT username,MAX(nickname),MAX(avatar_url),SUM(likes),SUM(CASE WHEN type='Gift' THEN MAX(amount,1) ELSE 0 END),SUM(CASE WHEN type='Gift' THEN gift_coins*MAX(amount,1) ELSE 0 END),COUNT(*) FROM live_event_log WHERE session_id=$id AND username<>'' GROUP BY username ORDER BY 6 DESC,4 DESC";cmd.Parameters.AddWithValue("$id",sessionId);await using var r=await cmd.ExecuteReaderAsync();while(await r.ReadAsync())d.Users.Add(new LiveSessionUserStat{Username=r.GetString(0),Nickname=r.IsDBNull(1)?"":r.GetString(1),AvatarUrl=r.IsDBNull(2)?null:r.GetString(2),Likes=r.IsDBNull(3)?0:r.GetInt64(3),Gifts=r.IsDBNull(4)?0:Convert.ToInt32(r.GetInt64(4)),GiftCoins=r.IsDBNull(5)?0:r.GetInt64(5),Events=Convert.ToInt32(r.GetInt64(6))});}await using(var cmd=db.CreateCommand()){cmd.CommandText="SELECT event_id,type,username,nickname,avatar_url,gift_id,gift_name,gift_image_url,gift_coins,amount,likes,viewers,comment,received_at FROM live_event_log WHERE session_id=$id ORDER BY id DESC LIMIT $lim";cmd.Parameters.AddWithValue("$id",sessionId);cmd.Parameters.AddWithValue("$lim",Math.Clamp(eventLimit,1,10000));await using var r=await cmd.ExecuteReaderAsync();while(await r.ReadAsync()){var e=new LiveEvent{Id=r.GetString(0),Type=Enum.TryParse<LiveEventType>(r.GetString(1),out var t)?t:LiveEventType.Unknown,User=new LiveUser{UniqueId=r.IsDBNull(2)?"":r.GetString(2),Nickname=r.IsDBNull(3)?"":r.GetString(3),AvatarUrl=r.IsDBNull(4)?null:r.GetString(4)},Likes=r.IsDBNull(10)?0:r.GetInt32(10),ViewerCount=r.IsDBNull(11)?0:r.GetInt32(11),Comment=r.IsDBNull(12)?null:r.GetString(12),Timestamp=DateTimeOffset.Parse(r.GetString(13))};if(!r.IsDBNull(5)||!r.IsDBNull(6))e.Gift=new LiveGift{Id=r.IsDBNull(5)?"":r.GetString(5),Name=r.IsDBNull(6)?"":r.GetString(6),ImageUrl=r.IsDBNull(7)?null:r.GetString(7),Coins=r.IsDBNull(8)?0:r.GetInt32(8),Amount=r.IsDBNull(9)?1:r.GetInt32(9),DeltaAmount=r.IsDBNull(9)?1:r.GetInt32(9)};d.Events.Add(e);}}return d;}
    /// <summary>
    /// The amount is the gift's DeltaAmount, or the like count when there is no gift. created_at is
    /// the time of the write, not the event's timestamp.
    /// </summary>
    public Task AddHistoryAsync(LiveEvent evt,string action,bool success) => ExecuteWriteAsync(async db=>{ await using var cmd=db.CreateCommand(); cmd.CommandText="INSERT INTO event_history(event_id,type,username,gift_name,amount,action,success,created_at) VALUES($e,$t,$u,$g,$a,$ac,$s,$at)"; cmd.Parameters.AddWithValue("$e",evt.Id); cmd.Parameters.AddWithValue("$t",evt.Type.ToString()); cmd.Parameters.AddWithValue("$u",evt.User.UniqueId??""); cmd.Parameters.AddWithValue("$g",(object?)evt.Gift?.Name??DBNull.Value); cmd.Parameters.AddWithValue("$a",evt.Gift?.DeltaAmount??evt.Likes); cmd.Parameters.AddWithValue("$ac",action); cmd.Parameters.AddWithValue("$s",success?1:0); cmd.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O")); await cmd.ExecuteNonQueryAsync(); });
    /// <summary>
    /// Reads the single 'main' layout row. Null means no layout has been saved, which
    /// InitializeAsync relies on.
    /// </summary>
    public async Task<List<OverlayWidgetConfig>?> GetOverlayWidgetsAsync(){ await using var db=new SqliteConnection(_connectionString); await db.OpenAsync(); await using var cmd=db.CreateCommand(); cmd.CommandText="SELECT json FROM overlay_layouts WHERE id='main'"; var json=await cmd.ExecuteScalarAsync() as string; return json is null ? null : JsonSerializer.Deserialize<List<OverlayWidgetConfig>>(json,JsonOptions); }
    /// <summary>
    /// Always writes the 'main' row, the only layout id used.
    /// </summary>
    public Task SaveOverlayWidgetsAsync(List<OverlayWidgetConfig> widgets) { var json=JsonSerializer.Serialize(widgets,JsonOptions); return ExecuteWriteAsync(async db=>{ await using var cmd=db.CreateCommand(); cmd.CommandText="INSERT INTO overlay_layouts(id,json,updated_at) VALUES('main',$json,$at) ON CONFLICT(id) DO UPDATE SET json=$json,updated_at=$at"; cmd.Parameters.AddWithValue("$json",json); cmd.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O")); await cmd.ExecuteNonQueryAsync(); }); }
    /// <summary>
    /// Saves the editor JSON, the CSS and the widget layout in one transaction, so either all three
    /// change or none do. A blank editor value is stored as "{}", null CSS as "" and null widgets
    /// as an empty list; widgets are not normalized here.
    /// </summary>
    public Task SaveOverlayConfigurationAsync(string? editorJson,string? css,List<OverlayWidgetConfig> widgets) {
        var widgetJson=JsonSerializer.Serialize(widgets??[],JsonOptions);
        return ExecuteWriteAsync(async db=>{
            using var tx=db.BeginTransaction();
            await using(var settings=db.CreateCommand()){settings.Transaction=tx;settings.CommandText="INSERT INTO settings(key,value) VALUES('overlay_editor',$editor),('overlay_css',$css) ON CONFLICT(key) DO UPDATE SET value=excluded.value";settings.Parameters.AddWithValue("$editor",string.IsNullOrWhiteSpace(editorJson)?"{}":editorJson);settings.Parameters.AddWithValue("$css",css??"");await settings.ExecuteNonQueryAsync();}
            await using(var layout=db.CreateCommand()){layout.Transaction=tx;layout.CommandText="INSERT INTO overlay_layouts(id,json,updated_at) VALUES('main',$json,$at) ON CONFLICT(id) DO UPDATE SET json=$json,updated_at=$at";layout.Parameters.AddWithValue("$json",widgetJson);layout.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O"));await layout.ExecuteNonQueryAsync();}
            await tx.CommitAsync();
        });
    }
    public async Task<CloudProfileData> ExportCloudProfileAsync()
    {
        // Missing or unparsable ramp settings fall back to defaults without an error.
        var ramp=new RampSettings(); var persistedRamp=await GetSettingAsync("ramp_settings"); if(!string.IsNullOrWhiteSpace(persistedRamp)) try{ramp=JsonSerializer.Deserialize<RampSettings>(persistedRamp,JsonOptions)??new RampSettings();}catch{}
        // Each profile gets a Settings object if it lacks one, and it is then normalized.
        var rampProfiles=new List<RampProfile>(); var persistedRampProfiles=await GetSettingAsync("ramp_profiles"); if(!string.IsNullOrWhiteSpace(persistedRampProfiles)) try{rampProfiles=JsonSerializer.Deserialize<List<RampProfile>>(persistedRampProfiles,JsonOptions)??[];}catch{} foreach(var profile in rampProfiles){profile.Settings??=new RampSettings();profile.Settings.Normalize();}
        return new CloudProfileData{ Rules=await GetRulesAsync(), OverlayWidgets=Core.Services.OverlayDefaults.Normalize(await GetOverlayWidgetsAsync()), OverlayEditorJson=await GetSettingAsync("overlay_editor")??"", Ramp=ramp, RampProfiles=rampProfiles, TikTokUsername=await GetSettingAsync("tiktok_username")??"", SavedAt=DateTimeOffset.UtcNow };
    }
    /// <summary>
    /// Each step is its own gated write, not one transaction. If a save fails after the delete, the
    /// rules table holds only the rules saved up to that point.
    /// </summary>
    public async Task ImportCloudProfileAsync(CloudProfileData data)
    {
        await ExecuteWriteAsync(async db=>{await using var clear=db.CreateCommand();clear.CommandText="DELETE FROM rules";await clear.ExecuteNonQueryAsync();});
        // Rules are saved in import order, so their new updated_at stamps keep that order among
        // equal SortOrder values.
        foreach(var r in data.Rules??[]) await SaveRuleAsync(r);
        // The overlay layout is replaced only when the import has widgets, and the editor JSON
        // only when it is non-blank; otherwise the local values remain.
        if(data.OverlayWidgets is {Count:>0}) await SaveOverlayWidgetsAsync(Core.Services.OverlayDefaults.Normalize(data.OverlayWidgets)); if(!string.IsNullOrWhiteSpace(data.OverlayEditorJson)) await SetSettingAsync("overlay_editor",data.OverlayEditorJson);
        data.Ramp??=new RampSettings();data.Ramp.Normalize();data.RampProfiles??=[];foreach(var profile in data.RampProfiles){profile.Settings??=new RampSettings();profile.Settings.Normalize();}
        // Ramp settings, ramp profiles and the username are always overwritten, and a missing
        // username is stored as "".
        await SetSettingAsync("ramp_settings",JsonSerializer.Serialize(data.Ramp,JsonOptions));await SetSettingAsync("ramp_profiles",JsonSerializer.Serialize(data.RampProfiles,JsonOptions));await SetSettingAsync("tiktok_username",data.TikTokUsername??"");
    }
    /// <summary>
    /// Four default rules are saved through SaveRuleAsync. The gift example is disabled and uses a
    /// placeholder trigger key.
    /// </summary>
    private async Task SeedRulesAsync() { foreach(var r in new[]{new EventRule{Name="500 curtidas → 1 Panto",Trigger=RuleTriggerType.Likes,Threshold=500,Actions=[new RuleActionDefinition{Action="vehicle.spawn",Item="panto",Quantity=1,Zone="random"}]},new EventRule{Name="Follow → reparar veículo",Trigger=RuleTriggerType.Follow,Threshold=1,CooldownMs=3000,PerUser=true,Actions=[new RuleActionDefinition{Action="vehicle.player.repair",Item=""}]},new EventRule{Name="Share → boost",Trigger=RuleTriggerType.Share,Threshold=1,CooldownMs=3000,PerUser=true,Actions=[new RuleActionDefinition{Action="vehicle.player.boost",Item="",DurationMs=3000,Value=1.6}]},new EventRule{Name="EXEMPLO Rosa → Panto",Enabled=false,Trigger=RuleTriggerType.Gift,TriggerKey="CONFIGURE_GIFT_ID",TriggerLabel="Rosa",Threshold=1,Actions=[new RuleActionDefinition{Action="vehicle.spawn",Item="panto",Quantity=1,Zone="left"}]}}) await SaveRuleAsync(r); }
    /// <summary>
    /// Web defaults use camelCase property names, which is why GetRulesAsync searches the stored
    /// JSON for "modeScope".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web){WriteIndented=false};
}
