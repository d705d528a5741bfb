/*
 * Records for each player's battle statistics and each supporter's likes and gift totals.
 */
namespace GarriBex.Core.Battle;
public sealed record BattleResult(string Id,string Name,string Avatar,string Color,int Team,int Kills,int Deaths,int Assists,int Score);
public sealed record BattleSupport(string Id,string Name,string Avatar,long Likes,long GiftCoins,long Gifts);
