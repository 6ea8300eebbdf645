/*
 * Picks a round MVP from the tracked round stats and announces it in chat and on the HUD.
 * OnRoundMvp reads State.Config, filters and ranks players through Stats, then builds one
 * placeholder map with Placeholders. It fills each chat line and the HUD template from that map
 * with Fill. PrintChat adds the chat prefix and then swaps colour tags for ChatColors values.
 * ShowHud prints to the human players and keeps a single clearing timer in State.Msg.HudTimer.
 */
using System.Globalization;
using System.Reflection;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Utils;

namespace CS2MVPSystem;

public sealed partial class MVPSystem
{
    /// <summary>The stats that mvp_criteria can name; anything else counts kills.</summary>
    private static readonly Dictionary<string, Func<PlayerRoundStats, int>> Criteria = new(StringComparer.OrdinalIgnoreCase)
    {
        ["kills"] = s => s.Kills,
        ["headshots"] = s => s.Headshots,
        ["damage"] = s => s.DamageDealt,
        ["assists"] = s => s.Assists,
        ["flash_assists"] = s => s.FlashAssists,
        ["knife_kills"] = s => s.KnifeKills,
        ["wallbang_kills"] = s => s.WallbangKills,
        ["noscope_kills"] = s => s.NoscopeKills,
        ["grenade_kills"] = s => s.GrenadeKills
    };

    /// <summary>{gold}, {red} and the rest: one tag for each chat colour.</summary>
    private static readonly Dictionary<string, string> ColorTags = typeof(ChatColors)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .ToDictionary(f => "{" + f.Name.ToLowerInvariant() + "}", f => f.GetValue(null)!.ToString()!);

    /// <summary>
    /// The game names its round MVP, whose team won; this plugin picks its own by mvp_criteria and
    /// announces it in chat and on the HUD.
    /// </summary>
    private HookResult OnRoundMvp(EventRoundMvp @event, GameEventInfo info)
    {
        var config = State.Config;
        if (!config.PluginEnabled) return HookResult.Continue;

        // Matching is case-insensitive, so "Damage" selects damage, while an unknown name ranks by
        // kills. The name keeps its configured case here and is lowercased only for the
        // placeholders.
        var criteria = Criteria.ContainsKey(config.MvpCriteria) ? config.MvpCriteria : "kills";
        var value = Criteria[criteria];
        // The team of the player the game named. With no named player this is null, and then the
        // OnlyWinningTeam filter passes nobody.
        var winner = @event.Userid?.Team;
        // Players without a stats entry or with a value of 0 drop out. Ties on the criterion go to
        // higher damage: with 3 kills each, 310 damage beats 250. Equal on both keeps the earlier
        // player in GetPlayers order, because the ordering is stable.
        var mvp = Utilities.GetPlayers()
            .Where(p => config.IncludeBots || !p.IsBot)
            .Select(Stats)
            .Where(s => s != null && (!config.OnlyWinningTeam || s.Team == winner) && value(s) > 0)
            .OrderByDescending(s => value(s!))
            .ThenByDescending(s => s!.DamageDealt)
            .FirstOrDefault();

        // Reached when nobody has a positive value for the criterion.
        if (mvp == null)
        {
            if (config.ShowNoMvpMessage) PrintChat(config.Messages.NoMvpMessage);
            return HookResult.Continue;
        }

        var values = Placeholders(mvp, criteria, value(mvp));
        if (config.EnableChatAnnouncement)
        {
            var m = config.Messages;
            var lines = new List<string> { m.MvpTitleLine, m.MvpAnnouncementMessage };
            if (config.ShowDetailedStats) lines.Add(m.MvpStatsLine);
            if (config.ShowExtraStats) lines.Add(m.MvpExtraStatsLine);
            // The separator goes both first and last, so it frames the whole block, including any
            // stats lines.
            if (config.ShowSeparatorLines)
            {
                lines.Insert(0, m.SeparatorLine);
                lines.Add(m.SeparatorLine);
            }
            // Placeholders are filled first, and PrintChat turns colour tags into colour
            // characters afterwards.
            foreach (var line in lines) PrintChat(Fill(line, values));
        }
        if (config.EnableHudAnnouncement) ShowHud(Fill(config.HudSettings.HudTemplate, values));
        return HookResult.Continue;
    }

    private void PrintChat(string text)
    {
        var prefix = State.Config.ChatPrefix;
        // Colour tags are replaced in the joined prefix and text, so tags work in both. The
        // leading space comes before the first character of each line.
        Server.PrintToChatAll(Fill(string.IsNullOrEmpty(prefix) ? $" {text}" : $" {prefix} {text}", ColorTags));
    }

    /// <summary>Shows the HUD to every player until display_duration ends.</summary>
    private void ShowHud(string html)
    {
        // Killing the old timer stops an earlier announcement's timer from clearing this newer HUD
        // too soon.
        State.Msg.HudTimer?.Kill();
        // The recipient list is fixed now, so the timer clears only these players. The IsValid
        // check at clearing skips anyone who has left since.
        var players = Utilities.GetPlayers().Where(p => !p.IsBot).ToList();
        foreach (var player in players) player.PrintToCenterHtml(html);
        State.Msg.HudTimer = AddTimer(State.Config.HudSettings.DisplayDuration, () =>
        {
            foreach (var player in players.Where(p => p.IsValid)) player.PrintToCenterHtml("");
            State.Msg.HudTimer = null;
        });
    }

    /// <summary>
    /// Plain substring replacement, run once per key. The keys are case-sensitive, so a placeholder
    /// not in the map stays in the text as written.
    /// </summary>
    private static string Fill(string template, Dictionary<string, string> values)
        => values.Aggregate(template, (text, pair) => text.Replace(pair.Key, pair.Value));

    /// <summary>The placeholders of both copies' templates (src/ and ConfigVersion1/).</summary>
    private Dictionary<string, string> Placeholders(PlayerRoundStats s, string criteria, int value)
    {
        var hud = State.Config.HudSettings;
        var inv = CultureInfo.InvariantCulture;
        // With no deaths the ratio is just the kill count: 4 kills and 0 deaths gives "4.00", 5
        // kills and 2 deaths gives "2.50".
        var kd = s.Deaths > 0 ? (double)s.Kills / s.Deaths : s.Kills;
        // hspercent uses integer division, so 3 headshots from 7 kills gives 300 / 7 = 42.
        // {CRITERIA} turns "knife_kills" into "Knife Kills". Upper- and lower-case aliases both
        // exist because Fill matches exactly.
        return new Dictionary<string, string>
        {
            ["{round}"] = State.Msg.Round.ToString(inv),
            ["{PLAYER}"] = s.PlayerName,
            ["{player}"] = s.PlayerName,
            ["{player_name}"] = s.PlayerName,
            ["{K}"] = s.Kills.ToString(inv),
            ["{kills}"] = s.Kills.ToString(inv),
            ["{H}"] = s.Headshots.ToString(inv),
            ["{headshots}"] = s.Headshots.ToString(inv),
            ["{hspercent}"] = (s.Kills > 0 ? s.Headshots * 100 / s.Kills : 0).ToString(inv),
            ["{DMG}"] = s.DamageDealt.ToString(inv),
            ["{damage}"] = s.DamageDealt.ToString(inv),
            ["{assists}"] = s.Assists.ToString(inv),
            ["{knifekills}"] = s.KnifeKills.ToString(inv),
            ["{wallbangkills}"] = s.WallbangKills.ToString(inv),
            ["{noscopekills}"] = s.NoscopeKills.ToString(inv),
            ["{kd}"] = kd.ToString("0.00", inv),
            ["{CRITERIA}"] = inv.TextInfo.ToTitleCase(criteria.ToLowerInvariant().Replace('_', ' ')),
            ["{VALUE}"] = value.ToString(inv),
            ["{CRITERIA_TYPE}"] = criteria.ToLowerInvariant(),
            ["{extra_stats_info}"] = $"{s.Kills} kills • {s.Headshots} headshots • {s.DamageDealt} damage • {s.Assists} assists",
            ["{title_color}"] = hud.TitleColor,
            ["{hud_title_color}"] = hud.TitleColor,
            ["{player_name_color}"] = hud.PlayerNameColor,
            ["{hud_player_color}"] = hud.PlayerNameColor,
            ["{stats_color}"] = hud.StatsColor,
            ["{hud_stats_color}"] = hud.StatsColor,
            ["{accent_color}"] = hud.AccentColor,
            ["{hud_accent_color}"] = hud.AccentColor,
            ["{bg_color}"] = hud.BackgroundColor,
            ["{hud_bg_color}"] = hud.BackgroundColor
        };
    }
}
