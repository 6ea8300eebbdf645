/*
 * Tests the VIP plugin end to end. Each test empties the VIP tables in the shared database, starts
 * a TestServer and drives it with console, player and game-event commands, then waits for printed
 * results or changed rows. The plugin's database work finishes in the background, so checks go
 * through WaitFor and Until, which run frames until the text or condition appears, instead of
 * reading Recent at once. WithVip writes Alice's row before she connects, so her VIP state comes
 * from what the plugin loads when she connects. Setting reads her saved preference flags back from
 * the table.
 */
namespace CS2Plugins.Tests;

/// <summary>What the VIP plugin does, through the stand-in server, against MariaDB.</summary>
public class VipTests
{
    /// <summary>
    /// These are SteamID64 values. Each goes both into connect commands and into the steamid
    /// column.
    /// </summary>
    private const string Alice = "76561198000000001", Bob = "76561198000000002";
    /// <summary>
    /// Tests edit this file between loads, and the plugin reads it again on a reload or on
    /// css_reloadvip.
    /// </summary>
    private const string Groups = "CS2VipPlugin/VipGroups.json";

    /// <summary>Empty database; the plugin creates its tables when it loads.</summary>
    private static TestServer Start(bool menuApi = true)
    {
        // Dropping both tables gives every test an empty database whatever earlier tests left,
        // since all tests share one database.
        TestServer.Sql("DROP TABLE IF EXISTS vip_settings, vip_players");
        // An earlier server's plugin may still print its own line late, so the tables are checked too.
        return new TestServer(menuApi).WaitFor("Database initialized successfully!").Until(() => TestServer.Sql(
            "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name IN ('vip_players', 'vip_settings')") == 2, "the VIP tables");
    }

    /// <summary>Alice, a VIP of the group for 30 days, connected on CT.</summary>
    private static TestServer WithVip(string group = "#VIPPlus", bool menuApi = true)
    {
        var server = Start(menuApi);
        // The row expires 30 days after the database's UTC now. It is written before Alice
        // connects so that her connect loads it. Info menus later show 29 days because a little of
        // that time has passed.
        TestServer.Sql("INSERT INTO vip_players (steamid, player_name, vip_group, expires_at) VALUES (@id, 'Alice', @group, UTC_TIMESTAMP() + INTERVAL 30 DAY)",
            ("@id", Alice), ("@group", group));
        // Waiting for the welcome line makes sure her row has been loaded before the test goes on.
        return server.Run($"connect Alice {Alice}", "team Alice ct").WaitFor("Welcome back, VIP!");
    }

    /// <summary>
    /// MAX gives NULL when Alice has no settings row, and COALESCE turns that into -1. The result
    /// therefore tells a missing row apart from a stored 0 or 1.
    /// </summary>
    private static long Setting(string column) => TestServer.Sql($"SELECT COALESCE(MAX({column}), -1) FROM vip_settings WHERE steamid = @id", ("@id", Alice));

    [Fact]
    public void Load_WritesDefaultGroups_CreatesTables_AndHotReloadLoadsEveryVip()
    {
        using var server = Start();
        var json = server.ReadJson(Groups);
        // The default file holds exactly these two groups, in this order.
        Assert.Equal(new[] { "#VIP", "#VIPPlus" }, json["Groups"]!.AsObject().Select(g => g.Key));
        Assert.Contains("VIP System Pro v2.1.0 loaded!", server.Output);
        Assert.Equal(0, TestServer.Sql("SELECT COUNT(*) FROM vip_players"));

        // With #VIP removed from the file, the reload below reports one group, which shows that it
        // reads the edited file.
        json["Groups"]!.AsObject().Remove("#VIP");
        server.WriteJson(Groups, json);
        server.Run($"css_addvip {Alice} #VIPPlus 0").WaitFor("Added");
        // Alice is online when the plugin reloads and her permanent row is found. Her group
        // #VIPPlus is the one with double jump.
        server.Run($"connect Alice {Alice}", "reload CS2VipPlugin").WaitFor("Loaded 1 VIP players from database (1 with double jump).");
        Assert.Contains("Loaded 1 VIP groups", server.Recent);
        server.Run("cmd Alice css_vipinfo").WaitFor("Group: #VIPPlus");
    }

    [Fact]
    public void AddVip_AddsExtendsAndChangesGroup_TellingThePlayer_AndResetsPreferencesOnAChange()
    {
        using var server = Start();
        server.Run($"connect Alice {Alice}").Settle();
        // The second WaitFor is Alice's own chat line, since she is online.
        server.Run($"css_addvip {Alice} #VIP 30").WaitFor($"Added {Alice} to group #VIP (30 days)").WaitFor("You have been granted VIP! Group: #VIP");
        Assert.Equal(1, TestServer.Sql("SELECT COUNT(*) FROM vip_players WHERE steamid = @id AND vip_group = '#VIP'", ("@id", Alice)));

        // Adding the same group again extends the row, and 0 days makes it permanent.
        server.Run($"css_addvip {Alice} #VIP 0").WaitFor($"Extended {Alice} to group #VIP (permanent)").WaitFor("Your VIP has been extended!");
        // A stored 0 for HP lets the reset below show as the value going back to 1.
        TestServer.Sql("INSERT INTO vip_settings (steamid, health_enabled) VALUES (@id, 0)", ("@id", Alice));
        server.Run($"css_addvip {Alice} #VIPPlus 5").WaitFor($"Changed from #VIP to {Alice} to group #VIPPlus (5 days)")
            .WaitFor("Your VIP group has been changed! #VIP → #VIPPlus").WaitFor("Your VIP preferences have been reset.");
        server.Until(() => Setting("health_enabled") == 1, "the reset preferences");
    }

    [Fact]
    public void AddVip_RefusesNoPermission_Usage_BadSteamId_UnknownGroup_AndNegativeDays()
    {
        using var server = Start();
        // Without admin flags Bob is refused, and none of these refusals writes a row.
        server.Run($"connect Bob {Bob}", $"cmd Bob css_addvip {Alice} #VIP 1").WaitFor("You don't have permission to use this command.");
        server.Run($"css_addvip {Alice} #VIP").WaitFor("Usage: css_addvip <steamid64> <group> <days (0=permanent)>");
        server.Run("css_addvip 12345 #VIP 1").WaitFor("Invalid SteamID64!");
        // An unknown group is refused along with the list of groups from the file.
        server.Run($"css_addvip {Alice} #Gold 1").WaitFor("Group '#Gold' not found!").WaitFor("Available groups: #VIP, #VIPPlus");
        server.Run($"css_addvip {Alice} #VIP -1").WaitFor("Invalid days! Must be 0 (permanent) or positive number.");
        Assert.Equal(0, TestServer.Sql("SELECT COUNT(*) FROM vip_players"));

        // Granting @css/root lets the same command from Bob through, and the reply goes to him.
        server.Run("admin Bob @css/root", $"cmd Bob css_addvip {Alice} #VIP 1").WaitFor($"[reply] Bob:  [VIP] Added {Alice}");
    }

    [Fact]
    public void RemoveVip_RemovesTheRowAndTellsThePlayer_AndReportsAnUnknownOne()
    {
        using var server = WithVip();
        // Alice is online, so the removal also tells her in chat.
        server.Run($"css_removevip {Alice}").WaitFor($"Removed VIP from {Alice}").WaitFor("[chat] Alice:  Your VIP status has been removed.");
        Assert.Equal(0, TestServer.Sql("SELECT COUNT(*) FROM vip_players"));
        // Her VIP status is gone from the plugin's memory as well as from the table.
        server.Run("cmd Alice css_vip").WaitFor("You don't have VIP status!");
        // A second removal finds no row.
        server.Run($"css_removevip {Alice}").WaitFor("Player not found in VIP database.");
    }

    [Fact]
    public void ListVip_ListsEveryRowWithOnlineMarkAndExpiry()
    {
        using var server = WithVip();
        // Bob is offline and added by id only, so his row has no name.
        server.Run($"css_addvip {Bob} #VIP 0").WaitFor("Added");
        // ○ marks an offline player and Unknown stands in for the missing name. A grant of 0 days
        // is listed as Permanent.
        server.Run("css_listvip").WaitFor("VIP Players (2 total in database):").WaitFor($"○ {Bob} (Unknown) | #VIP | Permanent");
        // ● marks Alice, who is online, and her expiry date is the UTC date 30 days ahead.
        Assert.Contains($"● {Alice} (Alice) | #VIPPlus | {DateTime.UtcNow.AddDays(30):yyyy-MM-dd}", server.Recent);
    }

    [Fact]
    public void ReloadVip_ReadsGroupsFileAndDatabaseAgain()
    {
        using var server = Start();
        // Bob connects before he has any row, so he starts without VIP.
        server.Run($"connect Bob {Bob}").Settle();
        var json = server.ReadJson(Groups);
        // #Gold copies the settings of #VIP, giving three groups in the file.
        json["Groups"]!["#Gold"] = json["Groups"]!["#VIP"]!.DeepClone();
        server.WriteJson(Groups, json);
        // The row goes straight into the table, so only a reload can show it to the plugin.
        TestServer.Sql("INSERT INTO vip_players (steamid, vip_group) VALUES (@id, '#Gold')", ("@id", Bob));

        server.Run("css_reloadvip").WaitFor("Reloaded 1 VIP players and 3 groups.");
        // Bob is already online and gets the new group without reconnecting.
        server.Run("cmd Bob css_vipinfo").WaitFor("Group: #Gold");
    }

    [Fact]
    public void Connect_LoadsTheVipAndSettings_Welcomes_AndArmsDoubleJump()
    {
        using var server = Start();
        TestServer.Sql("INSERT INTO vip_players (steamid, vip_group) VALUES (@id, '#VIPPlus')", ("@id", Alice));
        // Only health_enabled is stored, and the other options show as ON.
        TestServer.Sql("INSERT INTO vip_settings (steamid, health_enabled) VALUES (@id, 0)", ("@id", Alice));
        server.Run($"connect Alice {Alice}").WaitFor("[chat] Alice:  ★ Welcome back, VIP! Type !vip to open your menu.");
        server.Run("cmd Alice css_vip").WaitFor("1. HP [OFF] | 2. Armor [ON]");
        // The second jump, made in the air, gives vertical velocity 300.
        server.Run("team Alice ct", "spawn Alice", "jump Alice", "jump Alice").WaitFor("vertical velocity 300");
    }

    [Fact]
    public void MenuWithMenuApi_TogglesActOnThePawn_AndSavedSettingsComeBackAtReconnect()
    {
        using var server = WithVip();
        // Waiting 1.5 seconds after spawn lets the delayed perks raise HP to 125 before the menu
        // opens.
        server.Run("spawn Alice", "wait 1.5", "cmd Alice css_vip")
            .WaitFor("[menu api] Alice: ★ VIP: #VIPPlus | 1. HP [ON] | 2. Armor [ON] | 3. Grenades [ON] | 4. Chat Prefix [ON] | 5. Colored Smoke [ON] | 6. Info | 7. Save Settings");
        // Turning HP off drops the pawn to 100 at once, and the menu then shows OFF.
        server.Run("choose Alice 1").WaitFor("[hp] Alice: 125 -> 100").WaitFor("1. HP [OFF]");
        server.Run("choose Alice 2").WaitFor("[armor] Alice: 100 -> 0");
        // Options 3 to 5 are turned off and HP back on, so HP rises to 125 again.
        server.Run("choose Alice 3", "choose Alice 4", "choose Alice 5", "choose Alice 1").WaitFor("[hp] Alice: 100 -> 125");
        server.Run("choose Alice 7").WaitFor("Settings saved!");
        // Option 4 is Chat Prefix, so a chat_enabled of 0 shows that the save reached the table.
        server.Until(() => Setting("chat_enabled") == 0, "the saved settings");

        server.Run("disconnect Alice", $"connect Alice {Alice}").WaitFor("Welcome back, VIP!");
        // After she reconnects, the menu shows the saved states rather than the all-ON defaults.
        server.Run("cmd Alice css_vip").WaitFor("1. HP [ON] | 2. Armor [OFF] | 3. Grenades [OFF] | 4. Chat Prefix [OFF] | 5. Colored Smoke [OFF]");
    }

    [Fact]
    public void MenuWithoutMenuApi_UsesTheCenterHtmlMenu_WithHpArmorGrenadesAndSave()
    {
        // This server is built without the menu API.
        using var server = WithVip(menuApi: false);
        Assert.Contains("MenuManager API not found, using default menus.", server.Output);
        // The center HTML menu has four options and marks their states with ✓ and ✗.
        server.Run("spawn Alice", "wait 1.5", "cmd Alice css_vip").WaitFor("[html menu] Alice: ★ VIP: #VIPPlus | 1. HP [✓] | 2. Armor [✓] | 3. Grenades [✓] | 4. Save");
        server.Run("choose Alice 2").WaitFor("[armor] Alice: 100 -> 0").WaitFor("2. Armor [✗]");
        server.Run("choose Alice 4").WaitFor("Settings saved!");
        server.Until(() => Setting("armor_enabled") == 0, "the saved settings");
    }

    [Fact]
    public void VipInfo_ShowsTheGroupInBothMenus_WithOnlyBackSelectable()
    {
        using (var server = WithVip())
        {
            // Every line but Back is disabled. The 29 days show that the remaining time, just
            // under 30 days, is rounded down.
            server.Run("cmd Alice css_vipinfo").WaitFor("[menu api] Alice: 📋 VIP Info | 1. Group: #VIPPlus (disabled) | 2. HP: 125 (disabled) | 3. Armor: 100 (disabled) | " +
                "4. Grenades: 3 (disabled) | 5. Colored Smoke: Yes (disabled) | 6. Chat Prefix: Yes (disabled) | 7. Expires: 29 days (disabled) | 8. « Back");
            // Choosing a disabled option is reported as disabled.
            server.Run("choose Alice 1").WaitFor("option 1 is disabled");
            // Back returns to the main VIP menu.
            server.Run("choose Alice 8").WaitFor("[menu api] Alice: ★ VIP: #VIPPlus");
        }
        using (var server = WithVip("#VIP", menuApi: false))
        {
            // For #VIP the HTML info menu puts HP and Armor in one option and lists no smoke or
            // prefix lines.
            server.Run("cmd Alice css_vipinfo").WaitFor("[html menu] Alice: 📋 VIP Info | 1. Group: #VIP (disabled) | 2. HP: 110 | Armor: 100 (disabled) | 3. Grenades: 2 (disabled) | 4. Expires: 29 days (disabled) | 5. « Back");
        }
    }

    [Fact]
    public void Spawn_GivesPerksAfterTheDelay_OnceARound()
    {
        using var server = WithVip();
        // The round ends once and starts again, so this spawn falls in round 2.
        server.Run("round_start", "round_end ct", "round_start", "spawn Alice");
        // Nothing is given at the moment of spawning.
        Assert.DoesNotContain("[hp]", server.Recent);
        server.Run("wait 1.5").WaitFor("[VIP] ★ Perks: 125 HP | 100 Armor | 4 Grenades | Colored Smoke | Chat Prefix | Double Jump | Kill Screen");
        Assert.Contains("[hp] Alice: 100 -> 125", server.Recent);
        // As a CT, Alice gets the incendiary, defuser and taser, while the molotov is the T-side
        // item.
        foreach (var item in new[] { "weapon_hegrenade", "weapon_flashbang", "weapon_smokegrenade", "weapon_incgrenade", "item_defuser", "weapon_taser" })
            Assert.Contains($"[item] Alice: {item}", server.Recent);
        Assert.DoesNotContain("weapon_molotov", server.Recent);

        // A second spawn in the same round gets no items.
        server.Run("spawn Alice", "wait 1.5");
        Assert.DoesNotContain("[item]", server.Recent);
    }

    [Fact]
    public void Spawn_PistolRoundsAndTeamListsDecideWhatIsGiven()
    {
        using var server = WithVip();
        var json = server.ReadJson(Groups);
        // This limits the taser to CT for #VIPPlus, and css_reloadvip applies the edit.
        json["Groups"]!["#VIPPlus"]!["TaserTeam"] = "ct";
        server.WriteJson(Groups, json);
        server.Run("css_reloadvip").WaitFor("Reloaded");

        // Round 1 is a pistol round. The HP perk still applies, but no item is given.
        server.Run("round_start", "spawn Alice", "wait 1.5").WaitFor("[VIP] ★ Perks");
        Assert.Contains("[hp] Alice: 100 -> 125", server.Recent);
        Assert.DoesNotContain("[item]", server.Recent);

        // In round 2 as a T, Alice gets the molotov instead of the incendiary, no defuser, and no
        // taser because TaserTeam is ct.
        server.Run("round_end ct", "team Alice t", "round_start", "spawn Alice", "wait 1.5").WaitFor("[VIP] ★ Perks");
        Assert.Contains("[item] Alice: weapon_molotov", server.Recent);
        Assert.DoesNotContain("weapon_incgrenade", server.Recent);
        Assert.DoesNotContain("item_defuser", server.Recent);
        Assert.DoesNotContain("weapon_taser", server.Recent);

        // Eleven more round ends make twelve in all, so the next round is 13. Like round 1, it
        // gives no items.
        for (var round = 2; round < 13; round++) server.Run("round_end t");
        server.Run("round_start", "spawn Alice", "wait 1.5").WaitFor("[VIP] ★ Perks");
        Assert.DoesNotContain("[item]", server.Recent);
    }

    [Fact]
    public void Spawn_RemovesAVipFoundExpired()
    {
        using var server = WithVip();
        // The expiry is set one second ahead. The reload loads this time into the plugin while
        // Alice is still a VIP.
        TestServer.Sql("UPDATE vip_players SET expires_at = UTC_TIMESTAMP() + INTERVAL 1 SECOND");
        server.Run("css_reloadvip").WaitFor("Reloaded 1 VIP players");
        // Sleeping in real time lets the clock pass the one-second expiry before the spawn check.
        Thread.Sleep(1500);
        server.Run("spawn Alice").WaitFor("[chat] Alice:  Your VIP has expired!").WaitFor($"Successfully removed player {Alice}");
        Assert.Equal(0, TestServer.Sql("SELECT COUNT(*) FROM vip_players"));
    }

    [Fact]
    public void RoundEnd_PaysTheBonusOutsideWarmup()
    {
        using var server = WithVip();
        // Alice's CT side wins and she goes from 800 to 1300. Bob has no VIP, so his money does
        // not change.
        server.Run($"connect Bob {Bob}", "team Bob t", "round_end ct").WaitFor("[money] Alice: 800 -> 1300").WaitFor("+$500 round bonus!");
        Assert.DoesNotContain("[money] Bob", server.Recent);
        // During warmup the round end pays no one.
        server.Run("warmup on", "round_end ct");
        Assert.DoesNotContain("[money]", server.Recent);
    }

    [Fact]
    public void Chat_PrefixesVipLines_TeamChatToTheTeamOnly_AndLeavesCommandsAlone()
    {
        using var server = WithVip();
        // Alice's plain line is replaced by one that carries her group's [VIP+] prefix.
        server.Run($"connect Bob {Bob}", "team Bob t", "spawn Alice", "say Alice hello all");
        Assert.Contains("[chat all] [VIP+] Alice: hello all", server.Recent);
        Assert.DoesNotContain("[chat all] Alice: hello all", server.Recent);

        // Team chat goes only to her CT team, where she is alone, so Bob on T sees nothing.
        server.Run("say_team Alice plan B");
        Assert.Contains("[chat] Alice: [TEAM] [VIP+] Alice: plan B", server.Recent);
        Assert.DoesNotContain("Bob", server.Recent);

        // A chat command passes through without the prefix.
        server.Run("say Alice !vipinfo");
        Assert.Contains("[chat all] Alice: !vipinfo", server.Recent);
    }

    [Fact]
    public void ExpiryCheck_RemovesExpiredRowsEveryFiveMinutes_AndTellsOnlinePlayers()
    {
        using var server = WithVip();
        // The row expired a day ago.
        TestServer.Sql("UPDATE vip_players SET expires_at = UTC_TIMESTAMP() - INTERVAL 1 DAY");
        // Waiting 300 seconds of game time runs the periodic check, which removes the row and
        // tells Alice, who is online.
        server.Run("wait 300").WaitFor("Auto-removed 1 expired VIP players.").WaitFor("[chat] Alice:  ★ Your VIP status has expired!");
        Assert.Equal(0, TestServer.Sql("SELECT COUNT(*) FROM vip_players"));
    }

    [Fact]
    public void KillScreen_ForAVipKillerWhoseGroupHasIt()
    {
        using var server = WithVip();
        // VIP Alice killing Bob gets the health-shot effect.
        server.Run($"connect Bob {Bob}", "team Bob t", "spawn Alice", "spawn Bob", "kill Alice Bob ak47");
        Assert.Contains("[effect] Alice: health-shot screen", server.Recent);
        // Bob has no VIP, so his kill of Alice shows no effect.
        server.Run("spawn Bob", "kill Bob Alice ak47");
        Assert.DoesNotContain("[effect]", server.Recent);
    }

    [Fact]
    public void ColoredSmoke_ForAVipWhoHasItOn()
    {
        using var server = WithVip();
        server.Run("smoke Alice");
        // While colored smoke is on by default, the smoke is not given colour (0, 0, 0).
        Assert.DoesNotContain("colour (0, 0, 0)", server.Recent);
        // Option 5 turns colored smoke off, and the next smoke then shows colour (0, 0, 0).
        server.Run("cmd Alice css_vip", "choose Alice 5", "smoke Alice");
        Assert.Contains("colour (0, 0, 0)", server.Recent);
    }

    [Fact]
    public void DoubleJump_PushesUpOnceInTheAir_OnlyForGroupsThatHaveIt()
    {
        using (var server = WithVip())
        {
            // The first jump, from the ground, gives 290, and the second, in the air, gives 300.
            server.Run("spawn Alice", "jump Alice").WaitFor("vertical velocity 290");
            server.Run("jump Alice").WaitFor("vertical velocity 300");
        }
        using (var server = WithVip("#VIP"))
        {
            // #VIP has no double jump, so no jump reaches 300.
            server.Run("spawn Alice", "jump Alice", "jump Alice").WaitFor("vertical velocity 290");
            Assert.DoesNotContain("300", server.Recent);
        }
    }
}
