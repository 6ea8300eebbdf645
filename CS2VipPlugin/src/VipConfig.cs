using CounterStrikeSharp.API.Core;

namespace CS2VipPlugin;

/// <summary>
/// The plugin's framework config, read from configs/plugins/CS2VipPlugin/CS2VipPlugin.json.
/// </summary>
public class VipConfig : BasePluginConfig
{
    public DatabaseConfig Database { get; set; } = new();

    /// <summary>Permission needed for css_addvip, css_removevip, css_listvip and css_reloadvip.</summary>
    public string AdminPermission { get; set; } = "@css/root";

    /// <summary>The second pistol round; 0 leaves only round 1.</summary>
    public int HalfTimeRound { get; set; } = 13;

    public bool ShowWelcomeMessage { get; set; } = true;

    /// <summary>Seconds between a spawn and the perks.</summary>
    public float SpawnDelay { get; set; } = 1.0f;

    public bool ShowSpawnMessage { get; set; } = true;

    public bool ShowBonusMoneyMessages { get; set; } = true;

    public static VipConfig Default() => new();
}

public class DatabaseConfig
{
    /// <summary>This machine's MariaDB, with the database and user that the README sets up.</summary>
    public string ConnectionString { get; set; } = "Server=localhost;Port=3306;Database=cs2_vip;User ID=cs2vip;Password=cs2vip;";
}
