/*
 * Data shapes for the VIP plugin. VipGroupsConfig maps group names to VipGroup perk sets and
 * supplies two default groups when no file is read. VipPlayerData holds one membership, cached per
 * SteamID. PlayerPreferences holds a VIP's own on/off toggles, which gate the group's perks.
 */
namespace CS2VipPlugin;

/// <summary>
/// The groups file, configs/plugins/CS2VipPlugin/VipGroups.json: group name to its perks.
/// </summary>
public class VipGroupsConfig
{
    /// <summary>
    /// Keys are the names stored in vip_players and given to css_addvip. Lookups use the
    /// dictionary's exact key.
    /// </summary>
    public Dictionary<string, VipGroup> Groups { get; set; } = new()
    {
        ["#VIP"] = new VipGroup
        {
            Health = 110,
            Armor = 100,
            Grenades = new() { "weapon_hegrenade", "weapon_flashbang" },
            ChatPrefix = true,
            ChatPrefixText = "{gold}[VIP]",
            DefuseKit = true,
            BonusRoundEndMoney = 200
        },
        ["#VIPPlus"] = new VipGroup
        {
            Health = 125,
            Armor = 100,
            Grenades = new() { "weapon_hegrenade", "weapon_flashbang", "weapon_smokegrenade" },
            GrenadesT = new() { "weapon_hegrenade", "weapon_flashbang", "weapon_smokegrenade", "weapon_molotov" },
            GrenadesCT = new() { "weapon_hegrenade", "weapon_flashbang", "weapon_smokegrenade", "weapon_incgrenade" },
            ColoredSmoke = true,
            ChatPrefix = true,
            ChatPrefixText = "{magenta}[VIP+]",
            ChatMessageColor = "{lightblue}",
            DoubleJump = true,
            KillScreen = true,
            PistolRoundHpArmor = true,
            DefuseKit = true,
            Taser = true,
            BonusRoundEndMoney = 500
        }
    };
}

public class VipGroup
{
    /// <summary>
    /// A value of 0 or less leaves spawn health alone. The HP toggle acts only on the part above
    /// 100, so 125 adds or removes 25.
    /// </summary>
    public int Health { get; set; } = 100;
    /// <summary>
    /// At 0, armor is neither set at spawn nor listed in the spawn message.
    /// </summary>
    public int Armor { get; set; }
    /// <summary>Given to both teams unless the player's team has its own list.</summary>
    public List<string> Grenades { get; set; } = new();
    /// <summary>
    /// A non-empty team list replaces the shared list for that team.
    /// </summary>
    public List<string> GrenadesT { get; set; } = new();
    public List<string> GrenadesCT { get; set; } = new();
    public bool ColoredSmoke { get; set; }
    public bool ChatPrefix { get; set; }
    /// <summary>Colour placeholders such as {gold} are allowed here and in ChatMessageColor.</summary>
    public string ChatPrefixText { get; set; } = "{gold}[VIP]";
    public string ChatMessageColor { get; set; } = "{default}";
    public bool DoubleJump { get; set; }
    public bool KillScreen { get; set; }
    /// <summary>
    /// This governs health and armor on round 1 and on the halftime round.
    /// </summary>
    public bool PistolRoundHpArmor { get; set; }
    /// <summary>
    /// On those pistol rounds this one flag governs grenades, the defuse kit and the taser.
    /// </summary>
    public bool PistolRoundEquipment { get; set; }
    /// <summary>
    /// The kit is given only to counter-terrorists.
    /// </summary>
    public bool DefuseKit { get; set; }
    public bool Taser { get; set; }
    /// <summary>"both", "t" or "ct".</summary>
    public string TaserTeam { get; set; } = "both";
    /// <summary>
    /// Paid at round end to VIPs on T or CT, outside warmup. A value of 0 pays nothing.
    /// </summary>
    public int BonusRoundEndMoney { get; set; }
}

public class VipPlayerData
{
    public ulong SteamId { get; set; }
    public string PlayerName { get; set; } = string.Empty;
    /// <summary>
    /// This must match a Groups key; with no match, spawn perks, the chat prefix and the bonus are
    /// all skipped.
    /// </summary>
    public string GroupName { get; set; } = string.Empty;
    /// <summary>Null means permanent.</summary>
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>A VIP's own toggles; all on, like the vip_settings column defaults.</summary>
public class PlayerPreferences
{
    public bool HealthEnabled { get; set; } = true;
    public bool ArmorEnabled { get; set; } = true;
    public bool GrenadesEnabled { get; set; } = true;
    public bool ColoredSmokeEnabled { get; set; } = true;
    public bool ChatPrefixEnabled { get; set; } = true;
}
