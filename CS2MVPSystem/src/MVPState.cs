using System.Text.Json;

namespace CS2MVPSystem;

/// <summary>
/// The plugin's state: the config the handlers read, each player's stats for the round, the weapon
/// lookup and the announcement state.
/// </summary>
public class MVPState
{
    public MVPSystemConfig Config { get; private set; } = MVPSystemConfig.Default();

    /// <summary>Round stats by the player controller's index.</summary>
    public Dictionary<uint, PlayerRoundStats> Players { get; } = new();

    /// <summary>The weapon each player (by controller index) fired last.</summary>
    public Dictionary<uint, string> UniqueIndexId2Weapon { get; } = new();

    public MVPMessageState Msg { get; } = new();

    /// <summary>
    /// configs/plugins/CS2MVPSystem/CS2MVPSystem.json beside the plugins folder, the file that the
    /// framework parses too.
    /// </summary>
    public static string ConfigPath(string moduleDirectory)
        => Path.GetFullPath(Path.Combine(moduleDirectory, "..", "..", "configs", "plugins", "CS2MVPSystem", "CS2MVPSystem.json"));

    public void EnsureDefaultConfigFile(string moduleDirectory)
    {
        var path = ConfigPath(moduleDirectory);
        if (File.Exists(path)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(MVPSystemConfig.Default(), MVPSystemConfig.JsonOptions));
    }

    /// <summary>Reads the config file back; without a file the given config stands.</summary>
    public void LoadConfig(string moduleDirectory, MVPSystemConfig config)
    {
        var path = ConfigPath(moduleDirectory);
        Config = File.Exists(path)
            ? JsonSerializer.Deserialize<MVPSystemConfig>(File.ReadAllText(path), MVPSystemConfig.JsonOptions) ?? config
            : config;
    }
}

public class MVPMessageState
{
    /// <summary>The round being played, taken at round start.</summary>
    public int Round { get; set; }

    /// <summary>Clears the HUD announcement when display_duration ends.</summary>
    public CounterStrikeSharp.API.Modules.Timers.Timer? HudTimer { get; set; }

    public void Reset()
    {
        HudTimer?.Kill();
        HudTimer = null;
        Round = 0;
    }
}
