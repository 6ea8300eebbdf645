/*
 * Collects the per-round stats that the MVP pick reads. Round start clears both maps and creates a
 * fresh entry for every connected player, and connects and team changes add entries. Damage, kills
 * and assists are credited only through Stats, so an event from a player with no entry is ignored.
 * Weapon fire records each player's last weapon, which is used when a death event names none.
 */
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Utils;
using Microsoft.Extensions.Logging;

namespace CS2MVPSystem;

public sealed partial class MVPSystem
{
    /// <summary>
    /// These are compared exactly, after the "weapon_" prefix has been removed from the weapon
    /// name.
    /// </summary>
    private static readonly string[] GrenadeWeapons = { "hegrenade", "inferno", "molotov", "incgrenade", "flashbang", "smokegrenade", "decoy" };

    private readonly MVPState State = new();

    /// <summary>A handler whose failure is logged and lets the event go on.</summary>
    private void RegisterEventHandlerSafe<T>(GameEventHandler<T> handler) where T : GameEvent
    {
        RegisterEventHandler<T>((@event, info) =>
        {
            try
            {
                return handler(@event, info);
            }
            catch (Exception ex)
            {
                // The exception is logged with the event type, and Continue lets the event proceed
                // as if the handler had not failed.
                Logger.LogError($"Error in {typeof(T).Name} handler: {ex}");
                return HookResult.Continue;
            }
        });
    }

    /// <summary>
    /// Returns null for a null or invalid controller, or for one with no entry this round.
    /// </summary>
    private PlayerRoundStats? Stats(CCSPlayerController? player)
        => player != null && player.IsValid && State.Players.TryGetValue(player.Index, out var stats) ? stats : null;

    /// <summary>
    /// This always writes a fresh entry with zero stats, so it replaces any stats already counted
    /// for that index. The name and team are taken at this moment.
    /// </summary>
    private PlayerRoundStats Track(CCSPlayerController player)
        => State.Players[player.Index] = new PlayerRoundStats { PlayerName = player.PlayerName, Team = player.Team };

    private HookResult OnRoundStart(EventRoundStart @event, GameEventInfo info)
    {
        State.Players.Clear();
        State.UniqueIndexId2Weapon.Clear();
        foreach (var player in Utilities.GetPlayers()) Track(player);

        var gameRules = Utilities.FindAllEntitiesByDesignerName<CCSGameRulesProxy>("cs_gamerules").FirstOrDefault()?.GameRules;
        // TotalRoundsPlayed counts finished rounds, so 14 gives round 15. Without the game rules
        // the previous number is simply incremented.
        State.Msg.Round = gameRules != null ? gameRules.TotalRoundsPlayed + 1 : State.Msg.Round + 1;
        return HookResult.Continue;
    }

    private HookResult OnPlayerConnect(EventPlayerConnectFull @event, GameEventInfo info)
    {
        if (@event.Userid is { IsValid: true } player) Track(player);
        return HookResult.Continue;
    }

    private HookResult OnPlayerDisconnect(EventPlayerDisconnect @event, GameEventInfo info)
    {
        // Removal is by controller index only, with no validity check.
        if (@event.Userid is not { } player) return HookResult.Continue;
        State.Players.Remove(player.Index);
        State.UniqueIndexId2Weapon.Remove(player.Index);
        return HookResult.Continue;
    }

    private HookResult OnPlayerTeam(EventPlayerTeam @event, GameEventInfo info)
    {
        // Updates the team in an existing entry, or creates a fresh one if the player has none.
        if (@event.Userid is { IsValid: true } player) (Stats(player) ?? Track(player)).Team = (CsTeam)@event.Team;
        return HookResult.Continue;
    }

    private HookResult OnWeaponFire(EventWeaponFire @event, GameEventInfo info)
    {
        if (@event.Userid is { IsValid: true } player) State.UniqueIndexId2Weapon[player.Index] = @event.Weapon;
        return HookResult.Continue;
    }

    private HookResult OnPlayerHurt(EventPlayerHurt @event, GameEventInfo info)
    {
        var attacker = @event.Attacker;
        var victim = @event.Userid;
        var stats = Stats(attacker);
        // Self-damage and damage from untracked attackers are skipped.
        if (stats == null || victim == null || attacker == victim) return HookResult.Continue;
        if (attacker!.Team == victim.Team && !State.Config.CountTeamDamage) return HookResult.Continue;

        // Only health lost is added.
        stats.DamageDealt += @event.DmgHealth;
        return HookResult.Continue;
    }

    private HookResult OnPlayerDeath(EventPlayerDeath @event, GameEventInfo info)
    {
        var victim = @event.Userid;
        var attacker = @event.Attacker;
        // A death counts for the victim even with no tracked attacker.
        if (Stats(victim) is { } victimStats) victimStats.Deaths++;

        if (Stats(attacker) is { } stats && attacker != victim)
        {
            // A teammate kill goes only to TeamKills and adds none of the other kill stats.
            if (attacker!.Team == victim?.Team)
            {
                stats.TeamKills++;
            }
            else
            {
                stats.Kills++;
                if (@event.Headshot) stats.Headshots++;
                if (@event.Penetrated > 0) stats.WallbangKills++;
                if (@event.Noscope) stats.NoscopeKills++;

                // The event's weapon, else the one the attacker fired last.
                var weapon = (string.IsNullOrEmpty(@event.Weapon)
                    ? State.UniqueIndexId2Weapon.GetValueOrDefault(attacker.Index, "")
                    : @event.Weapon).Replace("weapon_", "");
                // Knife matching is by substring, so knife variants count. Grenade matching needs
                // an exact list entry.
                if (weapon.Contains("knife") || weapon.Contains("bayonet")) stats.KnifeKills++;
                else if (GrenadeWeapons.Contains(weapon)) stats.GrenadeKills++;
            }
        }

        // The attacker cannot also be credited as assister. A flash assist counts instead of a
        // normal assist, not as well as one.
        if (Stats(@event.Assister) is { } assister && @event.Assister != attacker)
        {
            if (@event.Assistedflash) assister.FlashAssists++;
            else assister.Assists++;
        }
        return HookResult.Continue;
    }
}
