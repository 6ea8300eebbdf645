/*
 * Tests the MVP plugin's round announcement end to end by driving a TestServer with text commands
 * and checking what it prints. Match edits the plugin's JSON config, reloads the plugin, then
 * seats four players and starts round 1. Each test then runs a round of kills and hurts, a
 * round_end and an mvp event, and reads Recent, which holds only the output of the last Run.
 * Announced pulls the chosen player's name out of that output. In the commands, kill names the
 * killer first, while hurt names the victim first and then the attacker.
 */
using System.Text.Json.Nodes;

namespace CS2Plugins.Tests;

/// <summary>What the MVP plugin does, through the stand-in server.</summary>
public class MvpTests
{
    /// <summary>
    /// The path is relative to the server's configs/plugins folder. The plugin writes this file
    /// with defaults when it loads, so ReadJson can open it before any edit.
    /// </summary>
    private const string Config = "CS2MVPSystem/CS2MVPSystem.json";

    /// <summary>Ann and Ben on CT, Cid and the bot Dot on T, after the config is changed; round 1 has started.</summary>
    private static TestServer Match(Action<JsonNode>? configure = null)
    {
        var server = new TestServer();
        // The reload makes the plugin read the edited file before any player joins.
        if (configure != null)
        {
            var json = server.ReadJson(Config);
            configure(json);
            server.WriteJson(Config, json);
            server.Run("reload CS2MVPSystem");
        }
        // Returning Run's result leaves Recent holding only these setup lines, so each test's own
        // Run starts a fresh window.
        return server.Run("connect Ann 76561198000000011", "connect Ben 76561198000000012", "connect Cid 76561198000000013", "bot Dot",
            "team Ann ct", "team Ben ct", "team Cid t", "team Dot t", "round_start");
    }

    /// <summary>The name the chat announcement gives, or null.</summary>
    private static string? Announced(TestServer server)
        => server.Recent.Split('\n').FirstOrDefault(l => l.Contains("★ ROUND MVP "))?.Split("★ ROUND MVP ")[1].Split(' ')[0];

    [Fact]
    public void Load_WritesTheConfigFile_ItsValuesTakeEffect_AndAFailingMvpHandlerIsLogged()
    {
        // A fresh server with no edits shows the defaults the plugin wrote into the file at load.
        using (var server = new TestServer())
        {
            var json = server.ReadJson(Config);
            Assert.Equal("kills", (string?)json["mvp_criteria"]);
            Assert.Equal("[MVP]", (string?)json["chat_prefix"]);
        }
        // The colour tag in the prefix does not appear as text in the chat line.
        using (var server = Match(json => json["chat_prefix"] = "{red}[Best]"))
        {
            server.Run("kill Ann Cid ak47", "round_end ct", "mvp Ann");
            Assert.Contains("[chat all]  [Best] ★ ROUND MVP Ann won! ★", server.Recent);
        }
        // A null messages section makes the plugin's MVP handler throw. The error is logged under
        // the handler's name and no host error line shows, so the exception does not reach the
        // host.
        using (var server = Match(json => json["messages"] = null))
        {
            server.Run("kill Ann Cid ak47", "round_end ct", "mvp Ann");
            Assert.Contains("Error: Error in EventRoundMvp handler: System.NullReferenceException", server.Recent);
            Assert.DoesNotContain("[host] Error", server.Recent);
        }
    }

    [Fact]
    public void RoundStats_CountEveryKindOfKillDamageAndAssist_AndFillThePlaceholdersOfBothCopies()
    {
        // The round goes like this: Ann deals Cid 100 and kills him with an AWP headshot through a
        // wall without scoping, with Ben assisting. Ben deals Dot 60 and kills him with a grenade
        // after Ann's flash. Eve joins T and Ann knifes her. Ann deals 30 to her teammate Ben and
        // then kills him.
        using var server = Match(json =>
        {
            json["messages"]!["mvp_stats_line"] = "{player} K{kills} H{headshots} HS{hspercent}% D{damage} A{assists} KN{knifekills} WB{wallbangkills} NS{noscopekills} KD{kd}";
            json["messages"]!["mvp_extra_stats_line"] = "{CRITERIA} {VALUE} {CRITERIA_TYPE} {K} {H} {DMG}";
            json["hud_settings"]!["hud_template"] = "{hud_title_color} {hud_player_color} {hud_stats_color} {hud_accent_color} {hud_bg_color} {player} " +
                "{round} {title_color} {bg_color} {accent_color} {player_name_color} {player_name} {stats_color} {extra_stats_info}";
        });
        server.Run("spawn Ann", "spawn Ben", "spawn Cid", "spawn Dot",
            "fire Ann weapon_awp", "hurt Cid Ann 100", "kill Ann Cid awp hs wallbang noscope assist=Ben",
            "hurt Dot Ben 60", "kill Ben Dot hegrenade flash=Ann",
            "connect Eve 76561198000000014", "team Eve t", "kill Ann Eve knife",
            "hurt Ben Ann 30", "kill Ann Ben ak47",
            "round_end ct", "mvp Ann");

        // Cid and Eve count as Ann's kills but the team kill of Ben does not, giving K2. One of
        // the two was a headshot, giving 50%. The 30 team damage is left out of D100. The flash
        // gives A0. Two kills with no deaths give KD2.00. Eve joined mid-round, and her death
        // still counts.
        Assert.Contains("[chat all]  [MVP] Ann K2 H1 HS50% D100 A0 KN1 WB1 NS1 KD2.00", server.Recent);
        // CRITERIA comes out capitalised and CRITERIA_TYPE in lower case, and VALUE holds Ann's 2
        // kills.
        Assert.Contains("[chat all]  [MVP] Kills 2 kills 2 1 100", server.Recent);
        // Each colour comes out the same whether it is named with or without the hud_ prefix, and
        // extra_stats_info joins kills, headshots, damage and assists.
        Assert.Contains("[center] Ann: #FFD700 #FFFFFF #C0C0C0 #00FF00 rgba(0,0,0,0.7) Ann 1 #FFD700 rgba(0,0,0,0.7) #00FF00 #FFFFFF Ann #C0C0C0 " +
            "2 kills • 1 headshots • 100 damage • 0 assists", server.Recent);
        // No placeholder is left unfilled anywhere in the output.
        Assert.DoesNotContain("{", server.Recent);
    }

    [Fact]
    public void RoundMvp_TheWinningTeamsBest_InChatAndOnTheHudForTheDisplayDuration()
    {
        using var server = Match();
        // Cid has the most kills, but T lost, so Ann is chosen. The game's own MVP event names
        // Ben, and the plugin does not follow it. Kills add no damage, which gives the 0 damage in
        // the stats line.
        server.Run("kill Ann Dot ak47 hs", "kill Cid Ann ak47", "kill Cid Ben ak47", "round_end ct", "mvp Ben");
        var chat = server.Recent.Split('\n').Where(l => l.StartsWith("[chat all]")).ToArray();
        Assert.Equal(new[]
        {
            "[chat all]  [MVP] ════════════════════════════════════",
            "[chat all]  [MVP] ★ ROUND 1 Ann won ★",
            "[chat all]  [MVP] ★ ROUND MVP Ann won! ★",
            "[chat all]  [MVP] 1 kills, 1 headshots 0 damage",
            "[chat all]  [MVP] Kills 1 kills",
            "[chat all]  [MVP] ════════════════════════════════════"
        }, chat);
        // The HUD goes to each human player but not to the bot Dot.
        foreach (var player in new[] { "Ann", "Ben", "Cid" }) Assert.Contains($"[center] {player}: <div style=", server.Recent);
        Assert.DoesNotContain("[center] Dot", server.Recent);
        Assert.Contains("★ ROUND 1 MVP ★</div>", server.Recent);

        // The HUD is cleared between 4.9 and 5.1 seconds after the announcement.
        server.Run("wait 4.9");
        Assert.DoesNotContain("(cleared)", server.Recent);
        server.Run("wait 0.2");
        Assert.Contains("[center] Ann: (cleared)", server.Recent);
    }

    [Fact]
    public void Criteria_PicksByTheNamedStat_AndAnUnknownNameCountsKills()
    {
        // Ann deals 20 and kills Cid, and Ben deals 90. The damage criterion picks Ben, while the
        // unknown name style falls back to kills and picks Ann.
        var round = new[] { "hurt Cid Ann 20", "kill Ann Cid ak47", "hurt Dot Ben 90", "round_end ct", "mvp Ann" };
        using (var server = Match(json => json["mvp_criteria"] = "damage"))
            Assert.Equal("Ben", Announced(server.Run(round)));
        using (var server = Match(json => json["mvp_criteria"] = "style"))
            Assert.Equal("Ann", Announced(server.Run(round)));
    }

    [Fact]
    public void Choice_HonoursWinningTeamOnly_AndBots()
    {
        // T wins. Ann's kill of her teammate Ben does not count and the bot Dot is left out by
        // default, so Cid wins on one kill. With bots included, an extra kill puts Dot ahead on
        // two. With the winning-team rule off, Ann's extra kill of Dot gives her two, which beats
        // Cid although CT lost.
        var round = new[] { "kill Ann Ben ak47", "kill Ann Cid ak47", "kill Dot Ann ak47", "kill Cid Ben ak47", "round_end t", "mvp Cid" };
        using (var server = Match())
            Assert.Equal("Cid", Announced(server.Run(round)));
        using (var server = Match(json => json["include_bots"] = true))
            Assert.Equal("Dot", Announced(server.Run(round.Prepend("kill Dot Ben ak47").ToArray())));
        using (var server = Match(json => json["only_winning_team"] = false))
            Assert.Equal("Ann", Announced(server.Run(round.Prepend("kill Ann Dot ak47").ToArray())));
    }

    [Fact]
    public void TeamDamage_CountsOnlyWhenConfigured()
    {
        // Ann's 50 is dealt to her teammate Ben and Ben's 30 to Cid. By default only Ben's 30
        // counts. With team damage on, Ann's 50 wins.
        var round = new[] { "hurt Ben Ann 50", "hurt Cid Ben 30", "round_end ct", "mvp Ben" };
        using (var server = Match(json => json["mvp_criteria"] = "damage"))
            Assert.Equal("Ben", Announced(server.Run(round)));
        using (var server = Match(json => { json["mvp_criteria"] = "damage"; json["count_team_damage"] = true; }))
            Assert.Equal("Ann", Announced(server.Run(round)));
    }

    [Fact]
    public void NoMvp_ShowsTheNoMvpMessage_UnlessSwitchedOff_AndADisabledPluginSaysNothing()
    {
        // A round with no kill or damage leaves no one to choose.
        using (var server = Match())
            Assert.Contains("[chat all]  [MVP] Round MVP none, not enough damage were dealt!", server.Run("round_end ct", "mvp Ann").Recent);
        using (var server = Match(json => json["show_no_mvp_message"] = false))
            Assert.DoesNotContain("[chat all]", server.Run("round_end ct", "mvp Ann").Recent);
        // MVP appears in no line at all, neither in chat nor on the HUD.
        using (var server = Match(json => json["plugin_enabled"] = false))
            Assert.DoesNotContain("MVP", server.Run("kill Ann Cid ak47", "round_end ct", "mvp Ann").Recent);
    }

    [Fact]
    public void AnnouncementSwitches_LeaveOutTheirLines()
    {
        using (var server = Match(json =>
               {
                   json["show_separator_lines"] = false;
                   json["show_detailed_stats"] = false;
                   json["show_extra_stats"] = false;
                   json["enable_hud_announcement"] = false;
               }))
        {
            server.Run("kill Ann Cid ak47", "round_end ct", "mvp Ann");
            // With all four switches off, only the round-winner line and the MVP line remain, two
            // of the six lines a full announcement prints.
            Assert.Equal(2, server.Recent.Split('\n').Count(l => l.StartsWith("[chat all]")));
            Assert.DoesNotContain("[center]", server.Recent);
        }
        // Turning chat off still leaves the HUD announcement.
        using (var server = Match(json => json["enable_chat_announcement"] = false))
        {
            server.Run("kill Ann Cid ak47", "round_end ct", "mvp Ann");
            Assert.DoesNotContain("[chat all]", server.Recent);
            Assert.Contains("[center] Ann:", server.Recent);
        }
    }
}
