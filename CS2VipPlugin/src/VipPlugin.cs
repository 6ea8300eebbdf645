/*
 * Runs a VIP membership system as a CounterStrikeSharp plugin: memberships and per-player perk
 * toggles live in two MySQL tables, group definitions live in a JSON file, and in-memory caches
 * keyed by SteamID64 serve the game events. Database work runs on background tasks, which write
 * the concurrent dictionaries directly and hand chat replies and HashSet changes back to the game
 * thread through Server.NextFrame. Admin console commands add, remove, list and reload members,
 * while players open a menu to toggle perks and save them. Spawn grants group perks once per round
 * after a delay, round end pays bonus money, and VIP chat is rewritten with a colored prefix. A
 * repeating timer and the spawn handler purge expired memberships.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes;
using CounterStrikeSharp.API.Core.Attributes.Registration;
using CounterStrikeSharp.API.Core.Capabilities;
using CounterStrikeSharp.API.Modules.Admin;
using CounterStrikeSharp.API.Modules.Commands;
using CounterStrikeSharp.API.Modules.Entities.Constants;
using CounterStrikeSharp.API.Modules.Menu;
using CounterStrikeSharp.API.Modules.Timers;
using CounterStrikeSharp.API.Modules.Utils;
using MenuManager;
using MySqlConnector;

namespace CS2VipPlugin;

[MinimumApiVersion(188)]
public sealed partial class VipPlugin : BasePlugin, IPluginConfig<VipConfig>
{
    public override string ModuleName => "VIP System Pro";
    public override string ModuleVersion => "2.1.0";
    public override string ModuleAuthor => "Example Dev";
    public override string ModuleDescription => "Professional VIP system with MySQL, groups, expiration and player menu.";

    // MenuManager API
    private static IMenuApi? _menuApi;
    /// <summary>
    /// Resolved in OnAllPluginsLoaded. When no provider answers, _menuApi stays null, and both menu
    /// builders below then fall back to a CenterHtmlMenu. The field is static, so it is shared by
    /// every instance of the plugin type.
    /// </summary>
    private static readonly PluginCapability<IMenuApi> MenuCapability = new("menu:nfcore");

    // Color placeholder to char mapping
    internal static readonly Dictionary<string, char> ColorMap = new()
    {
        { "{default}", ChatColors.Default },
        { "{white}", ChatColors.White },
        { "{darkred}", ChatColors.DarkRed },
        { "{green}", ChatColors.Green },
        { "{lightyellow}", ChatColors.LightYellow },
        { "{lightblue}", ChatColors.LightBlue },
        { "{olive}", ChatColors.Olive },
        { "{lime}", ChatColors.Lime },
        { "{red}", ChatColors.Red },
        { "{lightpurple}", ChatColors.LightPurple },
        { "{purple}", ChatColors.Purple },
        { "{grey}", ChatColors.Grey },
        { "{yellow}", ChatColors.Yellow },
        { "{gold}", ChatColors.Gold },
        { "{silver}", ChatColors.Silver },
        { "{blue}", ChatColors.Blue },
        { "{darkblue}", ChatColors.DarkBlue },
        { "{bluegrey}", ChatColors.BlueGrey },
        { "{magenta}", ChatColors.Magenta },
        { "{lightred}", ChatColors.LightRed },
        { "{orange}", ChatColors.Orange }
    };

    // Convert color placeholders to actual color characters
    private static string ReplaceColorPlaceholders(string message)
    {
        // A null message returns an empty string and an empty one returns itself, so callers can
        // pass unset group text without checking it first.
        if (string.IsNullOrEmpty(message)) return message ?? string.Empty;
        foreach (var colorPair in ColorMap)
        {
            // string.Replace here is ordinal and case-sensitive, so only exact lowercase keys are
            // swapped. For example, "{green}[VIP]{default}" becomes the Green color char, then
            // "[VIP]", then the Default char, while "{Green}" would stay as typed.
            message = message.Replace(colorPair.Key, colorPair.Value.ToString());
        }
        return message;
    }

    /// <summary>
    /// Starts as a plain default and is replaced in OnConfigParsed. Background tasks read
    /// Config.Database.ConnectionString each time they open a connection, so they use whichever
    /// config is current at that moment.
    /// </summary>
    public VipConfig Config { get; set; } = new();
    /// <summary>
    /// Replaced as a whole by LoadGroupsConfig, at load and on css_reloadvip, rather than edited in
    /// place. Every handler looks up a member's perks here by the group name stored in the member's
    /// row.
    /// </summary>
    private VipGroupsConfig _groupsConfig = new();

    /// <summary>
    /// Cache of membership rows, keyed by SteamID64. It is concurrent because Task.Run bodies (add,
    /// remove, load, the expiry timer) write it while game-thread handlers read it. Entries are not
    /// removed on disconnect, so a member stays cached until they are removed, expire or are
    /// reloaded.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, VipPlayerData> _vipPlayers = new();
    /// <summary>
    /// Per-player perk toggles. An entry is created at connect for VIPs or on first menu open, and
    /// dropped on disconnect, removal or expiry. Readers that find no entry use a fresh
    /// PlayerPreferences instead.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, PlayerPreferences> _playerPrefs = new();
    /// <summary>
    /// SteamIDs that already got spawn perks this round. OnRoundStart clears it, and it is touched
    /// only from game-thread handlers and timer callbacks, which is why a plain HashSet is enough
    /// here.
    /// </summary>
    private readonly HashSet<ulong> _playersReceivedPerks = new();

    /// <summary>
    /// Set in OnRoundStart from the game rules. IsPistolRound compares it with _halfTimeRound.
    /// </summary>
    private int _currentRound = 0;
    private int _halfTimeRound = 0;

    private readonly Random _rng = new();

    // Double Jump state: tracks jumps used and button state per player
    private readonly ConcurrentDictionary<ulong, (int JumpsUsed, PlayerButtons OldButtons, PlayerFlags Flags)> _doubleJumpState = new();
    /// <summary>
    /// SteamIDs whose VIP group has DoubleJump set. It is rebuilt on a full load, updated on
    /// connect and on css_addvip, and cleared per player on disconnect, removal or expiry. Every
    /// change is made on the game thread.
    /// </summary>
    private readonly HashSet<ulong> _doubleJumpEnabledPlayers = new();

    // ==================== LIFECYCLE ====================

    public override void Load(bool hotReload)
    {
        // Groups are read synchronously before anything else, so the log line below and the first
        // events already see the group definitions.
        LoadGroupsConfig();

        RegisterEventHandler<EventRoundStart>(OnRoundStart);
        RegisterEventHandler<EventRoundEnd>(OnRoundEnd);
        RegisterEventHandler<EventPlayerSpawn>(OnPlayerSpawn);
        RegisterEventHandler<EventPlayerDeath>(OnPlayerDeath);
        RegisterEventHandler<EventSmokegrenadeDetonate>(OnSmokeDetonate);
        RegisterEventHandler<EventPlayerConnectFull>(OnPlayerConnect);
        RegisterListener<Listeners.OnTick>(OnTick);
        RegisterEventHandler<EventPlayerDisconnect>(OnPlayerDisconnect);

        // Chat message prefix handling
        AddCommandListener("say", OnPlayerChat, HookMode.Pre);
        // Registered as Pre hooks, so HandleChatMessage can return Stop and keep the engine from
        // printing the original, unprefixed line.
        AddCommandListener("say_team", OnPlayerChatTeam, HookMode.Pre);

        // Initialize database and load data in background
        Task.Run(async () => 
        {
            // Fire-and-forget: Load returns without waiting for the tables, and any failure is
            // only logged inside InitializeDatabaseAsync.
            await InitializeDatabaseAsync();
        });

        // On a hot reload, players already on the server will not fire the connect event again, so
        // the whole cache is filled from the database at once. On a normal start, it is filled
        // player by player as they connect. This task runs separately from table creation and does
        // not wait for it.
        if (hotReload)
        {
            Task.Run(async () =>
            {
                await LoadAllVipPlayersAsync();
            });
        }

        // Check for expired VIPs every 5 minutes
        AddTimer(300.0f, CheckExpiredVipsTimer, TimerFlags.REPEAT);

        Console.WriteLine($"[VIP] ========================================");
        Console.WriteLine($"[VIP] VIP System Pro v{ModuleVersion} loaded!");
        Console.WriteLine($"[VIP] Author: {ModuleAuthor}");
        Console.WriteLine($"[VIP] Loaded {_groupsConfig.Groups.Count} VIP groups");
        Console.WriteLine($"[VIP] Expiration check runs every 5 minutes");
        Console.WriteLine($"[VIP] ========================================");
    }

    public void OnConfigParsed(VipConfig config)
    {
        // A null config falls back to VipConfig.Default().
        Config = config ?? VipConfig.Default();
    }

    public override void OnAllPluginsLoaded(bool hotReload)
    {
        try
        {
            // Get() can throw when the capability is not registered. The catch maps that to null,
            // which selects the fallback menus.
            _menuApi = MenuCapability.Get();
            if (_menuApi != null)
            {
                Console.WriteLine("[VIP] MenuManager API loaded successfully!");
            }
        }
        catch (Exception)
        {
            _menuApi = null;
            Console.WriteLine("[VIP] MenuManager API not found, using default menus.");
        }
    }

    // ==================== GROUPS CONFIG ====================

    private string ConfigDirectory => Path.GetFullPath(Path.Combine(ModuleDirectory, "..", "..", "configs", "plugins", "CS2VipPlugin"));
    /// <summary>
    /// ConfigDirectory climbs two levels above ModuleDirectory. For example, a module in
    /// &lt;root&gt;/plugins/CS2VipPlugin reads
    /// &lt;root&gt;/configs/plugins/CS2VipPlugin/VipGroups.json.
    /// </summary>
    private string GroupsConfigPath => Path.Combine(ConfigDirectory, "VipGroups.json");

    private void LoadGroupsConfig()
    {
        try
        {
            // The folder is created first so that the default file written on first run has
            // somewhere to go.
            var dir = Path.GetDirectoryName(GroupsConfigPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            if (File.Exists(GroupsConfigPath))
            {
                var json = File.ReadAllText(GroupsConfigPath);
                // A file holding only the JSON literal null deserializes to null and is replaced
                // by defaults. A read or parse error lands in the catch below, which keeps the
                // defaults in memory but leaves the file untouched.
                _groupsConfig = JsonSerializer.Deserialize<VipGroupsConfig>(json) ?? new VipGroupsConfig();
                Console.WriteLine($"[VIP] Loaded groups config from {GroupsConfigPath}");
            }
            else
            {
                // Create default groups file
                _groupsConfig = new VipGroupsConfig();
                // The default file is written only when none exists, so loading never overwrites a
                // file an admin has edited.
                SaveGroupsConfig();
                Console.WriteLine($"[VIP] Created default groups config at {GroupsConfigPath}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VIP] Error loading groups config: {ex.Message}");
            _groupsConfig = new VipGroupsConfig();
        }
    }

    private void SaveGroupsConfig()
    {
        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            var json = JsonSerializer.Serialize(_groupsConfig, options);
            File.WriteAllText(GroupsConfigPath, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VIP] Error saving groups config: {ex.Message}");
        }
    }

    // ==================== DATABASE ====================

    private async Task InitializeDatabaseAsync()
    {
        // Creates both tables when absent, and each CREATE IF NOT EXISTS leaves existing tables
        // untouched. The UNIQUE steamid in vip_players and the steamid primary key in vip_settings
        // are what let the later ON DUPLICATE KEY UPDATE statements act as upserts. Every setting
        // column defaults to 1, so a settings row without explicit values means all perks are on.
        try
        {
            await using var connection = new MySqlConnection(Config.Database.ConnectionString);
            await connection.OpenAsync();

            // Create vip_players table
            var createPlayersTable = @"
                CREATE TABLE IF NOT EXISTS `vip_players` (
                    `id` INT AUTO_INCREMENT PRIMARY KEY,
                    `steamid` BIGINT UNSIGNED NOT NULL UNIQUE,
                    `player_name` VARCHAR(64) NOT NULL DEFAULT '',
                    `vip_group` VARCHAR(32) NOT NULL,
                    `created_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    `expires_at` DATETIME NULL,
                    `added_by` VARCHAR(64) NOT NULL DEFAULT 'Console',
                    INDEX `idx_steamid` (`steamid`),
                    INDEX `idx_expires` (`expires_at`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";

            await using (var cmd = new MySqlCommand(createPlayersTable, connection))
            {
                await cmd.ExecuteNonQueryAsync();
            }

            // Create vip_settings table
            var createSettingsTable = @"
                CREATE TABLE IF NOT EXISTS `vip_settings` (
                    `steamid` BIGINT UNSIGNED NOT NULL PRIMARY KEY,
                    `health_enabled` TINYINT(1) NOT NULL DEFAULT 1,
                    `armor_enabled` TINYINT(1) NOT NULL DEFAULT 1,
                    `grenades_enabled` TINYINT(1) NOT NULL DEFAULT 1,
                    `smoke_enabled` TINYINT(1) NOT NULL DEFAULT 1,
                    `chat_enabled` TINYINT(1) NOT NULL DEFAULT 1,
                    `updated_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";

            await using (var cmd = new MySqlCommand(createSettingsTable, connection))
            {
                await cmd.ExecuteNonQueryAsync();
            }

            Console.WriteLine("[VIP] Database initialized successfully!");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VIP] Database error: {ex.Message}");
        }
    }

    // Timer callback for checking expired VIPs
    private void CheckExpiredVipsTimer()
    {
        // The timer fires on the game thread, so the query work is moved to a task to keep
        // database latency off the tick. The flow is to collect the expired IDs, delete their
        // membership and settings rows, drop their cache entries, then notify any online player on
        // the next frame.
        Task.Run(async () =>
        {
            try
            {
                await using var connection = new MySqlConnection(Config.Database.ConnectionString);
                await connection.OpenAsync();

                // First, get list of expired SteamIDs
                var selectQuery = "SELECT `steamid` FROM `vip_players` WHERE `expires_at` IS NOT NULL AND `expires_at` < UTC_TIMESTAMP()";
                await using var selectCmd = new MySqlCommand(selectQuery, connection);
                await using var reader = await selectCmd.ExecuteReaderAsync();

                var expiredSteamIds = new List<ulong>();
                while (await reader.ReadAsync())
                {
                    expiredSteamIds.Add(reader.GetUInt64("steamid"));
                }
                // The reader must be closed before the next command runs on this connection,
                // because MySqlConnector allows only one open reader per connection.
                await reader.CloseAsync();

                // With nothing expired, the method stops here: no deletes, no log line and no chat
                // messages.
                if (expiredSteamIds.Count == 0) return;

                // Delete from vip_players
                var deletePlayersQuery = "DELETE FROM `vip_players` WHERE `expires_at` IS NOT NULL AND `expires_at` < UTC_TIMESTAMP()";
                await using var deletePlayersCmd = new MySqlCommand(deletePlayersQuery, connection);
                // The DELETE uses the same predicate as the SELECT but runs as a separate
                // statement, so the logged count comes from the database, not from the list size.
                var deleted = await deletePlayersCmd.ExecuteNonQueryAsync();

                // Also delete settings for expired players
                if (expiredSteamIds.Count > 0)
                {
                    // The IN list is built from numeric ulong values. For example, the IDs 11 and
                    // 22 give "IN (11,22)".
                    var steamIdList = string.Join(",", expiredSteamIds);
                    var deleteSettingsQuery = $"DELETE FROM `vip_settings` WHERE `steamid` IN ({steamIdList})";
                    await using var deleteSettingsCmd = new MySqlCommand(deleteSettingsQuery, connection);
                    await deleteSettingsCmd.ExecuteNonQueryAsync();

                    // Remove from memory cache
                    foreach (var steamId in expiredSteamIds)
                    {
                        // These are concurrent dictionaries, so they are cleared here on the
                        // background thread. The HashSet and the chat messages wait for NextFrame
                        // below.
                        _vipPlayers.TryRemove(steamId, out _);
                        _playerPrefs.TryRemove(steamId, out _);
                    }
                }

                Console.WriteLine($"[VIP] Auto-removed {deleted} expired VIP players.");

                // Notify players if they're online
                Server.NextFrame(() =>
                {
                    // Runs on the game thread. The double-jump set is cleared even for offline
                    // players, and only players still connected and valid get the chat notice.
                    foreach (var steamId in expiredSteamIds)
                    {
                        _doubleJumpEnabledPlayers.Remove(steamId);
                        var player = GetPlayerBySteamId(steamId);
                        if (player != null && player.IsValid)
                        {
                            player.PrintToChat($" {ChatColors.Red}★ Your VIP status has expired!");
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VIP] Error checking expired VIPs: {ex.Message}");
            }
        });
    }

    private async Task LoadAllVipPlayersAsync()
    {
        try
        {
            await using var connection = new MySqlConnection(Config.Database.ConnectionString);
            await connection.OpenAsync();

            // First, delete expired players
            var deleteExpiredQuery = "DELETE FROM `vip_players` WHERE `expires_at` IS NOT NULL AND `expires_at` < UTC_TIMESTAMP()";
            // Expired rows are deleted first, so the SELECT below loads only live memberships.
            // Unlike the timer, this path leaves those players' vip_settings rows in place.
            await using (var deleteCmd = new MySqlCommand(deleteExpiredQuery, connection))
            {
                var deleted = await deleteCmd.ExecuteNonQueryAsync();
                if (deleted > 0) Console.WriteLine($"[VIP] Removed {deleted} expired VIP players.");
            }

            // Now load current VIP players
            var query = "SELECT `steamid`, `player_name`, `vip_group`, `expires_at` FROM `vip_players`";

            await using var cmd = new MySqlCommand(query, connection);
            await using var reader = await cmd.ExecuteReaderAsync();

            // The map is emptied before refilling, so any game-thread lookup made while the loop
            // runs sees only the rows read so far.
            _vipPlayers.Clear();
            while (await reader.ReadAsync())
            {
                var steamId = reader.GetUInt64("steamid");
                var playerName = reader.GetString("player_name");
                var group = reader.GetString("vip_group");
                // A NULL expires_at is read as a permanent membership (null ExpiresAt), which
                // every expiry check treats as never expiring.
                var expiresAt = reader.IsDBNull(reader.GetOrdinal("expires_at")) ? null : (DateTime?)reader.GetDateTime("expires_at");

                _vipPlayers[steamId] = new VipPlayerData
                {
                    SteamId = steamId,
                    PlayerName = playerName,
                    GroupName = group,
                    ExpiresAt = expiresAt
                };
            }

            // Initialize double jump for loaded VIP players on the game thread, where OnTick,
            // connects and disconnects use the same set.
            Server.NextFrame(() =>
            {
                // The set is rebuilt from scratch for every cached member, online or not. Members
                // whose group name is missing from the groups file are skipped.
                _doubleJumpEnabledPlayers.Clear();
                foreach (var kvp in _vipPlayers)
                {
                    if (_groupsConfig.Groups.TryGetValue(kvp.Value.GroupName, out var grp) && grp.DoubleJump)
                    {
                        _doubleJumpEnabledPlayers.Add(kvp.Key);
                    }
                }

                Console.WriteLine($"[VIP] Loaded {_vipPlayers.Count} VIP players from database ({_doubleJumpEnabledPlayers.Count} with double jump).");
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VIP] Error loading VIP players: {ex.Message}");
        }
    }

    private async Task<bool> AddVipPlayerAsync(ulong steamId, string playerName, string groupName, int days, string addedBy)
    {
        try
        {
            await using var connection = new MySqlConnection(Config.Database.ConnectionString);
            await connection.OpenAsync();

            // For example, days = 30 at 10:00 UTC gives an expiry 30 days later at 10:00 UTC, and
            // days = 0 gives NULL, meaning permanent. Because the upsert overwrites expires_at,
            // re-adding a member resets the clock rather than adding time: a member with 10 days
            // left who is given 30 ends up with 30.
            DateTime? expiresAt = days > 0 ? DateTime.UtcNow.AddDays(days) : null;

            var query = @"
                INSERT INTO `vip_players` (`steamid`, `player_name`, `vip_group`, `expires_at`, `added_by`)
                VALUES (@steamid, @name, @group, @expires, @addedBy)
                ON DUPLICATE KEY UPDATE 
                    `player_name` = @name,
                    `vip_group` = @group,
                    `expires_at` = @expires,
                    `added_by` = @addedBy";

            await using var cmd = new MySqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@steamid", steamId);
            cmd.Parameters.AddWithValue("@name", playerName);
            cmd.Parameters.AddWithValue("@group", groupName);
            // A null expiry is sent as DBNull.Value so the column gets SQL NULL.
            cmd.Parameters.AddWithValue("@expires", expiresAt.HasValue ? expiresAt.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@addedBy", addedBy);

            await cmd.ExecuteNonQueryAsync();

            // The cache is updated only after the write succeeds. If any step throws, control
            // jumps to the catch, the cache keeps its old entry, and the method returns false.
            _vipPlayers[steamId] = new VipPlayerData
            {
                SteamId = steamId,
                PlayerName = playerName,
                GroupName = groupName,
                ExpiresAt = expiresAt
            };

            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VIP] Error adding VIP player: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns true only when a vip_players row was deleted. The settings delete and both cache
    /// removals still run when that count is 0, so a stale cache entry is cleared as well. Any
    /// exception returns false, which callers cannot tell apart from "not found".
    /// </summary>
    private async Task<bool> RemoveVipPlayerAsync(ulong steamId)
    {
        try
        {
            Console.WriteLine($"[VIP] Attempting to remove player {steamId}...");
            await using var connection = new MySqlConnection(Config.Database.ConnectionString);
            await connection.OpenAsync();

            // Remove from VIP players
            var query = "DELETE FROM `vip_players` WHERE `steamid` = @steamid";
            await using var cmd = new MySqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@steamid", steamId);
            var rowsDeleted = await cmd.ExecuteNonQueryAsync();
            Console.WriteLine($"[VIP] Deleted {rowsDeleted} rows from vip_players");

            // Also remove from settings table
            var deleteSettingsQuery = "DELETE FROM `vip_settings` WHERE `steamid` = @steamid";
            await using var deleteSettingsCmd = new MySqlCommand(deleteSettingsQuery, connection);
            deleteSettingsCmd.Parameters.AddWithValue("@steamid", steamId);
            var settingsDeleted = await deleteSettingsCmd.ExecuteNonQueryAsync();
            Console.WriteLine($"[VIP] Deleted {settingsDeleted} rows from vip_settings");

            // Remove from cache
            _vipPlayers.TryRemove(steamId, out _);
            _playerPrefs.TryRemove(steamId, out _);

            Console.WriteLine($"[VIP] Successfully removed player {steamId} from VIP");
            return rowsDeleted > 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VIP] Error removing VIP player {steamId}: {ex.Message}");
            Console.WriteLine($"[VIP] Stack trace: {ex.StackTrace}");
            return false;
        }
    }

    /// <summary>
    /// Refreshes one member from the database. Expired rows are filtered out by the WHERE clause,
    /// so an expired or missing member is removed from the cache. On an error, the cache is left as
    /// it was.
    /// </summary>
    private async Task LoadVipPlayerAsync(ulong steamId)
    {
        try
        {
            await using var connection = new MySqlConnection(Config.Database.ConnectionString);
            await connection.OpenAsync();

            var query = @"
                SELECT `steamid`, `player_name`, `vip_group`, `expires_at` 
                FROM `vip_players` 
                WHERE `steamid` = @steamid 
                AND (`expires_at` IS NULL OR `expires_at` > UTC_TIMESTAMP())";

            await using var cmd = new MySqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@steamid", steamId);

            await using var reader = await cmd.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                var playerName = reader.GetString("player_name");
                var group = reader.GetString("vip_group");
                var expiresAt = reader.IsDBNull(reader.GetOrdinal("expires_at")) ? null : (DateTime?)reader.GetDateTime("expires_at");

                _vipPlayers[steamId] = new VipPlayerData
                {
                    SteamId = steamId,
                    PlayerName = playerName,
                    GroupName = group,
                    ExpiresAt = expiresAt
                };
            }
            else
            {
                _vipPlayers.TryRemove(steamId, out _);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VIP] Error loading VIP player: {ex.Message}");
        }
    }

    // Combined method that queries both tables in one connection
    // Optimized for OnPlayerConnect - reduces database load
    private async Task LoadVipPlayerWithSettingsAsync(ulong steamId)
    {
        // Keeps one connection for both lookups. Membership is checked first, and settings are
        // read only for live members, so non-members get no _playerPrefs entry on the success
        // path.
        try
        {
            await using var connection = new MySqlConnection(Config.Database.ConnectionString);
            await connection.OpenAsync();

            // First, query VIP status
            var vipQuery = @"
                SELECT `steamid`, `player_name`, `vip_group`, `expires_at` 
                FROM `vip_players` 
                WHERE `steamid` = @steamid 
                AND (`expires_at` IS NULL OR `expires_at` > UTC_TIMESTAMP())";

            await using var vipCmd = new MySqlCommand(vipQuery, connection);
            vipCmd.Parameters.AddWithValue("@steamid", steamId);

            await using var vipReader = await vipCmd.ExecuteReaderAsync();

            bool isVip = false;
            if (await vipReader.ReadAsync())
            {
                isVip = true;
                var playerName = vipReader.GetString("player_name");
                var group = vipReader.GetString("vip_group");
                var expiresAt = vipReader.IsDBNull(vipReader.GetOrdinal("expires_at")) ? null : (DateTime?)vipReader.GetDateTime("expires_at");

                _vipPlayers[steamId] = new VipPlayerData
                {
                    SteamId = steamId,
                    PlayerName = playerName,
                    GroupName = group,
                    ExpiresAt = expiresAt
                };
            }
            else
            {
                _vipPlayers.TryRemove(steamId, out _);
            }

            // Closes the membership reader before the settings command runs, because the shared
            // connection allows only one open reader at a time.
            await vipReader.CloseAsync();

            // Only load settings if player is VIP
            if (isVip)
            {
                var settingsQuery = "SELECT * FROM `vip_settings` WHERE `steamid` = @steamid";
                await using var settingsCmd = new MySqlCommand(settingsQuery, connection);
                settingsCmd.Parameters.AddWithValue("@steamid", steamId);

                await using var settingsReader = await settingsCmd.ExecuteReaderAsync();

                if (await settingsReader.ReadAsync())
                {
                    _playerPrefs[steamId] = new PlayerPreferences
                    {
                        HealthEnabled = settingsReader.GetBoolean("health_enabled"),
                        ArmorEnabled = settingsReader.GetBoolean("armor_enabled"),
                        GrenadesEnabled = settingsReader.GetBoolean("grenades_enabled"),
                        ColoredSmokeEnabled = settingsReader.GetBoolean("smoke_enabled"),
                        ChatPrefixEnabled = settingsReader.GetBoolean("chat_enabled")
                    };
                }
                else
                {
                    // A VIP with no saved settings row gets a fresh PlayerPreferences object.
                    _playerPrefs[steamId] = new PlayerPreferences();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VIP] Error loading VIP player with settings: {ex.Message}");
            // Any failure, including a connection that cannot be opened, still stores default
            // preferences, even for players who are not VIPs. The membership cache keeps whatever
            // state it had reached before the exception.
            _playerPrefs[steamId] = new PlayerPreferences();
        }
    }

    private async Task SavePlayerSettingsAsync(ulong steamId, PlayerPreferences prefs)
    {
        try
        {
            await using var connection = new MySqlConnection(Config.Database.ConnectionString);
            await connection.OpenAsync();

            var query = @"
                INSERT INTO `vip_settings` (`steamid`, `health_enabled`, `armor_enabled`, `grenades_enabled`, `smoke_enabled`, `chat_enabled`)
                VALUES (@steamid, @health, @armor, @grenades, @smoke, @chat)
                ON DUPLICATE KEY UPDATE 
                    `health_enabled` = @health,
                    `armor_enabled` = @armor,
                    `grenades_enabled` = @grenades,
                    `smoke_enabled` = @smoke,
                    `chat_enabled` = @chat";

            await using var cmd = new MySqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@steamid", steamId);
            // The TINYINT(1) columns receive 1 or 0 from each bool.
            cmd.Parameters.AddWithValue("@health", prefs.HealthEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@armor", prefs.ArmorEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@grenades", prefs.GrenadesEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@smoke", prefs.ColoredSmokeEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@chat", prefs.ChatPrefixEnabled ? 1 : 0);

            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VIP] Error saving settings: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads one player's settings row into the cache, using defaults when there is no row or the
    /// query fails. The membership table is not checked.
    /// </summary>
    private async Task LoadPlayerSettingsAsync(ulong steamId)
    {
        try
        {
            await using var connection = new MySqlConnection(Config.Database.ConnectionString);
            await connection.OpenAsync();

            var query = "SELECT * FROM `vip_settings` WHERE `steamid` = @steamid";
            await using var cmd = new MySqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@steamid", steamId);

            await using var reader = await cmd.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                _playerPrefs[steamId] = new PlayerPreferences
                {
                    HealthEnabled = reader.GetBoolean("health_enabled"),
                    ArmorEnabled = reader.GetBoolean("armor_enabled"),
                    GrenadesEnabled = reader.GetBoolean("grenades_enabled"),
                    ColoredSmokeEnabled = reader.GetBoolean("smoke_enabled"),
                    ChatPrefixEnabled = reader.GetBoolean("chat_enabled")
                };
            }
            else
            {
                _playerPrefs[steamId] = new PlayerPreferences();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VIP] Error loading settings: {ex.Message}");
            _playerPrefs[steamId] = new PlayerPreferences();
        }
    }

    // ==================== ADMIN COMMANDS ====================

    private bool HasAdminPermission(CCSPlayerController? player)
    {
        // A null caller is the server console, which is always allowed. Players need the flag
        // named in Config.AdminPermission.
        if (player == null) return true;
        return AdminManager.PlayerHasPermissions(player, Config.AdminPermission);
    }

    /// <summary>
    /// The command validates its arguments on the game thread, writes the membership in a
    /// background task, and then returns to the game thread to reply, reset preferences on a group
    /// change and update the online player.
    /// </summary>
    [ConsoleCommand("css_addvip", "Add a player to VIP")]
    public void OnAddVipCommand(CCSPlayerController? caller, CommandInfo command)
    {
        if (!HasAdminPermission(caller))
        {
            command.ReplyToCommand($" {ChatColors.Red}You don't have permission to use this command.");
            return;
        }

        // Usage: css_addvip <steamid64> <group> <days>
        if (command.ArgCount < 4)
        {
            command.ReplyToCommand($" {ChatColors.Red}Usage: {ChatColors.White}css_addvip <steamid64> <group> <days (0=permanent)>");
            command.ReplyToCommand($" {ChatColors.Grey}Example: css_addvip 76561198000000000 #VIPPlus 30");
            return;
        }

        // ArgCount includes the command name itself, so the check above (fewer than 4) means fewer
        // than three real arguments.
        var steamIdStr = command.GetArg(1);
        var groupName = command.GetArg(2);
        var daysStr = command.GetArg(3);

        // Rejects anything that is not a ulong, and any value below this lower bound.
        if (!ulong.TryParse(steamIdStr, out var steamId) || steamId < 76561197960265728UL)
        {
            command.ReplyToCommand($" {ChatColors.Red}Invalid SteamID64!");
            return;
        }

        if (!_groupsConfig.Groups.ContainsKey(groupName))
        {
            command.ReplyToCommand($" {ChatColors.Red}Group '{groupName}' not found!");
            command.ReplyToCommand($" {ChatColors.Grey}Available groups: {string.Join(", ", _groupsConfig.Groups.Keys)}");
            return;
        }

        // Negative values and non-numbers are refused. 0 is stored as a permanent membership.
        if (!int.TryParse(daysStr, out var days) || days < 0)
        {
            command.ReplyToCommand($" {ChatColors.Red}Invalid days! Must be 0 (permanent) or positive number.");
            return;
        }

        var addedBy = caller?.PlayerName ?? "Console";
        // The name comes only from a connected player. An offline target is stored as "Unknown",
        // and because the upsert also updates player_name, an existing row's stored name is
        // replaced.
        var playerName = GetPlayerNameBySteamId(steamId) ?? "Unknown";

        // Check for existing VIP and prepare messaging before database operation
        var hasExistingVip = _vipPlayers.TryGetValue(steamId, out var existingVip);
        // Read before the background write, so the messages compare the new group against the
        // group the member had before this command.
        var oldGroup = hasExistingVip ? existingVip?.GroupName : null;

        Task.Run(async () =>
        {
            var success = await AddVipPlayerAsync(steamId, playerName, groupName, days, addedBy);

            // Use NextFrame to safely update state and send messages on game thread
            Server.NextFrame(() =>
            {
                if (success)
                {
                    var daysText = days == 0 ? "permanent" : $"{days} days";
                    // Examples: a player with no cached membership gives "Added"; an existing
                    // member in the same group gives "Extended"; a member moving from #VIP to
                    // #VIPPlus gives "Changed from #VIP to".
                    var actionText = !hasExistingVip || oldGroup == null
                        ? "Added"
                        : (oldGroup == groupName ? "Extended" : $"Changed from {oldGroup} to");

                    // Reply to admin first
                    command.ReplyToCommand($" {ChatColors.Green}[VIP] {ChatColors.White}{actionText} {ChatColors.Gold}{steamId} {ChatColors.White}to group {ChatColors.Magenta}{groupName} {ChatColors.White}({daysText})");

                    // Reset player preferences if group changed
                    if (hasExistingVip && oldGroup != groupName)
                    {
                        // Preferences are reset only on a group change, so an extension keeps the
                        // member's toggles. The cached object is replaced and defaults are written
                        // to vip_settings in the background.
                        _playerPrefs[steamId] = new PlayerPreferences();

                        // Save default prefs in background thread
                        Task.Run(async () => await SavePlayerSettingsAsync(steamId, new PlayerPreferences()));
                    }

                    // Notify player if online
                    var targetPlayer = GetPlayerBySteamId(steamId);
                    // Everything below runs only when the target is online. An offline target
                    // picks up the double-jump setting when they next connect.
                    if (targetPlayer != null)
                    {
                        if (!hasExistingVip || oldGroup == null)
                        {
                            // New VIP
                            targetPlayer.PrintToChat($" {ChatColors.Green}★ {ChatColors.Gold}You have been granted VIP! {ChatColors.White}Group: {ChatColors.Magenta}{groupName}");
                        }
                        else if (oldGroup == groupName)
                        {
                            // Extended same group
                            targetPlayer.PrintToChat($" {ChatColors.Green}★ {ChatColors.Gold}Your VIP has been extended! {ChatColors.White}({daysText})");
                        }
                        else
                        {
                            // Changed group
                            targetPlayer.PrintToChat($" {ChatColors.Green}★ {ChatColors.Gold}Your VIP group has been changed! {ChatColors.White}{oldGroup} → {ChatColors.Magenta}{groupName}");
                            targetPlayer.PrintToChat($" {ChatColors.Grey}Your VIP preferences have been reset. Use {ChatColors.Lime}!vip {ChatColors.Grey}to configure them.");
                        }

                        // Double jump follows the new group at once, as it does at connect
                        if (_groupsConfig.Groups.TryGetValue(groupName, out var vipGroup) && vipGroup.DoubleJump)
                            _doubleJumpEnabledPlayers.Add(steamId);
                        else
                            _doubleJumpEnabledPlayers.Remove(steamId);
                    }
                }
                else
                {
                    command.ReplyToCommand($" {ChatColors.Red}Failed to add VIP player. Check console for errors.");
                }
            });
        });
    }

    [ConsoleCommand("css_removevip", "Remove a player from VIP")]
    public void OnRemoveVipCommand(CCSPlayerController? caller, CommandInfo command)
    {
        if (!HasAdminPermission(caller))
        {
            command.ReplyToCommand($" {ChatColors.Red}You don't have permission to use this command.");
            return;
        }

        // Needs the command name plus one SteamID64 argument.
        if (command.ArgCount < 2)
        {
            command.ReplyToCommand($" {ChatColors.Red}Usage: {ChatColors.White}css_removevip <steamid64>");
            return;
        }

        var steamIdStr = command.GetArg(1);
        if (!ulong.TryParse(steamIdStr, out var steamId) || steamId < 76561197960265728UL)
        {
            command.ReplyToCommand($" {ChatColors.Red}Invalid SteamID64!");
            return;
        }

        Task.Run(async () =>
        {
            // A false result means either that no membership row existed or that the database call
            // failed, and both produce the "not found" reply below.
            var success = await RemoveVipPlayerAsync(steamId);

            // Use NextFrame to safely send message on game thread
            Server.NextFrame(() =>
            {
                if (success)
                {
                    command.ReplyToCommand($" {ChatColors.Green}[VIP] {ChatColors.White}Removed VIP from {ChatColors.Gold}{steamId}");

                    // Notify player if online
                    var targetPlayer = GetPlayerBySteamId(steamId);
                    if (targetPlayer != null)
                    {
                        targetPlayer.PrintToChat($" {ChatColors.Red}Your VIP status has been removed.");
                        // The double-jump entry is removed only for an online target, because
                        // disconnect already removes it for players who have left.
                        _doubleJumpEnabledPlayers.Remove(steamId);
                    }
                }
                else
                {
                    command.ReplyToCommand($" {ChatColors.Red}Player not found in VIP database.");
                }
            });
        });
    }

    [ConsoleCommand("css_listvip", "List all VIP players")]
    public void OnListVipCommand(CCSPlayerController? caller, CommandInfo command)
    {
        if (!HasAdminPermission(caller))
        {
            command.ReplyToCommand($" {ChatColors.Red}You don't have permission to use this command.");
            return;
        }

        // Load VIPs from database in background thread
        Task.Run(async () =>
        {
            try
            {
                await using var connection = new MySqlConnection(Config.Database.ConnectionString);
                await connection.OpenAsync();

                // Reads the table as it is, so rows that have expired but are not yet purged by
                // the timer still appear, with their past date.
                var query = "SELECT `steamid`, `player_name`, `vip_group`, `expires_at` FROM `vip_players` ORDER BY `steamid`";
                await using var cmd = new MySqlCommand(query, connection);
                await using var reader = await cmd.ExecuteReaderAsync();

                var vipList = new List<(ulong SteamId, string Name, string Group, DateTime? Expires)>();
                while (await reader.ReadAsync())
                {
                    var steamId = reader.GetUInt64("steamid");
                    var name = reader.GetString("player_name");
                    var group = reader.GetString("vip_group");
                    var expires = reader.IsDBNull(reader.GetOrdinal("expires_at")) ? null : (DateTime?)reader.GetDateTime("expires_at");
                    vipList.Add((steamId, name, group, expires));
                }

                // Use NextFrame to safely send messages on game thread
                Server.NextFrame(() =>
                {
                    command.ReplyToCommand($" {ChatColors.Green}[VIP] {ChatColors.White}VIP Players ({vipList.Count} total in database):");

                    // Replies are capped at the first 20 rows, in steamid order. The count line
                    // above still reports the full total.
                    foreach (var v in vipList.Take(20)) // Show first 20
                    {
                        // Shows the UTC date portion of the stored expiry.
                        var expires = v.Expires.HasValue ? v.Expires.Value.ToString("yyyy-MM-dd") : "Permanent";
                        var onlineMark = GetPlayerBySteamId(v.SteamId) != null ? $"{ChatColors.Green}●" : $"{ChatColors.Grey}○";
                        command.ReplyToCommand($" {onlineMark} {ChatColors.Gold}{v.SteamId} {ChatColors.White}({v.Name}) | {ChatColors.Magenta}{v.Group} {ChatColors.White}| {expires}");
                    }

                    if (vipList.Count > 20)
                    {
                        command.ReplyToCommand($" {ChatColors.Grey}... and {vipList.Count - 20} more.");
                    }
                });
            }
            catch (Exception ex)
            {
                // The exception is captured by the lambda, so its message is printed on the next
                // frame.
                Server.NextFrame(() =>
                {
                    command.ReplyToCommand($" {ChatColors.Red}Error loading VIP list: {ex.Message}");
                });
            }
        });
    }

    [ConsoleCommand("css_reloadvip", "Reload VIP database and groups")]
    public void OnReloadVipCommand(CCSPlayerController? caller, CommandInfo command)
    {
        if (!HasAdminPermission(caller))
        {
            command.ReplyToCommand($" {ChatColors.Red}You don't have permission to use this command.");
            return;
        }

        // Reload groups synchronously (file operation)
        LoadGroupsConfig();

        // Reload VIP players from database in background
        Task.Run(async () =>
        {
            // Groups are reloaded before this call, so the double-jump rebuild inside
            // LoadAllVipPlayersAsync reads the new group flags.
            await LoadAllVipPlayersAsync();
            Server.NextFrame(() =>
            {
                command.ReplyToCommand($" {ChatColors.Green}[VIP] {ChatColors.White}Reloaded {_vipPlayers.Count} VIP players and {_groupsConfig.Groups.Count} groups.");
            });
        });
    }

    // ==================== PLAYER COMMANDS ====================

    [ConsoleCommand("css_vip", "Open VIP menu")]
    [CommandHelper(0, "", CommandUsage.CLIENT_ONLY)]
    public void OnVipMenuCommand(CCSPlayerController? player, CommandInfo command)
    {
        // Access depends only on the cache. Expiry is not rechecked here; it is handled by the
        // timer and by spawn.
        if (player == null || !player.IsValid) return;

        var steamId = player.SteamID;
        if (!_vipPlayers.TryGetValue(steamId, out var vipData))
        {
            player.PrintToChat($" {ChatColors.Red}You don't have VIP status!");
            return;
        }

        if (!_groupsConfig.Groups.TryGetValue(vipData.GroupName, out var group))
        {
            player.PrintToChat($" {ChatColors.Red}Your VIP group is not configured!");
            return;
        }

        ShowVipMenu(player, vipData, group);
    }

    [ConsoleCommand("css_vipinfo", "Show your VIP info")]
    [CommandHelper(0, "", CommandUsage.CLIENT_ONLY)]
    public void OnVipInfoCommand(CCSPlayerController? player, CommandInfo command)
    {
        if (player == null || !player.IsValid) return;

        var steamId = player.SteamID;
        if (!_vipPlayers.TryGetValue(steamId, out var vipData))
        {
            player.PrintToChat($" {ChatColors.Red}You don't have VIP status!");
            return;
        }

        if (!_groupsConfig.Groups.TryGetValue(vipData.GroupName, out var group))
        {
            player.PrintToChat($" {ChatColors.Red}Your VIP group is not configured!");
            return;
        }

        // Show VIP info menu
        ShowVipInfoMenu(player, vipData, group);
    }

    private void ShowVipInfoMenu(CCSPlayerController player, VipPlayerData vipData, VipGroup group)
    {
        // TimeSpan.Days truncates, so 2 days 23 hours shows as "2 days" and 5 hours shows as "0
        // days". An expiry already past but not yet purged gives 0 or a negative number.
        var expiresText = vipData.ExpiresAt.HasValue 
            ? $"{( vipData.ExpiresAt.Value - DateTime.UtcNow ).Days} days" 
            : "Permanent";

        if (_menuApi != null)
        {
            // Each information row is added with the disabled flag set. Their callbacks only
            // reopen this same menu, and only "Back" leads elsewhere.
            var menu = _menuApi.GetMenu("📋 VIP Info");

            // Group info
            menu.AddMenuOption("Group: " + vipData.GroupName, (CCSPlayerController p, ChatMenuOption opt) =>
            {
                ShowVipInfoMenu(p, vipData, group);
            }, true);

            // Show HP setting
            menu.AddMenuOption($"HP: {group.Health}", (CCSPlayerController p, ChatMenuOption opt) =>
            {
                ShowVipInfoMenu(p, vipData, group);
            }, true);

            // Armor
            menu.AddMenuOption($"Armor: {group.Armor}", (CCSPlayerController p, ChatMenuOption opt) =>
            {
                ShowVipInfoMenu(p, vipData, group);
            }, true);

            // Grenades
            menu.AddMenuOption($"Grenades: {group.Grenades.Count}", (CCSPlayerController p, ChatMenuOption opt) =>
            {
                ShowVipInfoMenu(p, vipData, group);
            }, true);

            // Colored Smoke
            menu.AddMenuOption("Colored Smoke: " + (group.ColoredSmoke ? "Yes" : "No"), (CCSPlayerController p, ChatMenuOption opt) =>
            {
                ShowVipInfoMenu(p, vipData, group);
            }, true);

            // Chat Prefix
            menu.AddMenuOption("Chat Prefix: " + (group.ChatPrefix ? "Yes" : "No"), (CCSPlayerController p, ChatMenuOption opt) =>
            {
                ShowVipInfoMenu(p, vipData, group);
            }, true);

            // Expires
            menu.AddMenuOption("Expires: " + expiresText, (CCSPlayerController p, ChatMenuOption opt) =>
            {
                ShowVipInfoMenu(p, vipData, group);
            }, true);

            // Back button
            menu.AddMenuOption("« Back", (CCSPlayerController p, ChatMenuOption opt) =>
            {
                ShowVipMenu(p, vipData, group);
            });

            menu.Open(player);
        }
        else
        {
            // Fallback to CenterHtmlMenu
            var menu = new CenterHtmlMenu("📋 VIP Info", this);

            // The fallback shows fewer rows: HP and armor are merged into one line, and smoke and
            // chat prefix are left out.
            menu.AddMenuOption("Group: " + vipData.GroupName, (CCSPlayerController p, ChatMenuOption option) => { }, true);
            menu.AddMenuOption($"HP: {group.Health} | Armor: {group.Armor}", (CCSPlayerController p, ChatMenuOption option) => { }, true);
            menu.AddMenuOption($"Grenades: {group.Grenades.Count}", (CCSPlayerController p, ChatMenuOption option) => { }, true);
            menu.AddMenuOption("Expires: " + expiresText, (CCSPlayerController p, ChatMenuOption option) => { }, true);
            menu.AddMenuOption("« Back", (CCSPlayerController p, ChatMenuOption option) => ShowVipMenu(p, vipData, group));

            CounterStrikeSharp.API.Modules.Menu.MenuManager.OpenCenterHtmlMenu(this, player, menu);
        }
    }

    private void ShowVipMenu(CCSPlayerController player, VipPlayerData vipData, VipGroup group)
    {
        // Initialize player prefs if not exists
        var steamId = player.SteamID;
        // Creates a default entry on first open, so the toggles below always have a cached object
        // to change.
        if (!_playerPrefs.ContainsKey(steamId))
        {
            _playerPrefs[steamId] = new PlayerPreferences();
        }
        // prefs is the cached instance, and the callbacks flip its fields directly. Spawn and chat
        // handlers see a change at once, but it reaches the database only through Save.
        var prefs = _playerPrefs[steamId];

        if (_menuApi != null)
        {
            var menu = _menuApi.GetMenu($"★ VIP: {vipData.GroupName}");

            // Add toggle options
            string healthStatus = prefs.HealthEnabled ? "[ON]" : "[OFF]";
            menu.AddMenuOption($"HP {healthStatus}", (CCSPlayerController p, ChatMenuOption opt) =>
            {
                prefs.HealthEnabled = !prefs.HealthEnabled;
                ApplyHealthToggle(p, prefs, group);
                p.PrintToChat($" {ChatColors.Green}[VIP] {ChatColors.White}HP: {(prefs.HealthEnabled ? $"{ChatColors.Green}ON" : $"{ChatColors.Red}OFF")}");
                // The menu is rebuilt after every toggle so the [ON]/[OFF] labels show the new
                // state.
                ShowVipMenu(p, vipData, group);
            });

            string armorStatus = prefs.ArmorEnabled ? "[ON]" : "[OFF]";
            menu.AddMenuOption($"Armor {armorStatus}", (CCSPlayerController p, ChatMenuOption opt) =>
            {
                prefs.ArmorEnabled = !prefs.ArmorEnabled;
                ApplyArmorToggle(p, prefs, group);
                p.PrintToChat($" {ChatColors.Green}[VIP] {ChatColors.White}Armor: {(prefs.ArmorEnabled ? $"{ChatColors.Green}ON" : $"{ChatColors.Red}OFF")}");
                ShowVipMenu(p, vipData, group);
            });

            // The grenades toggle appears only when the shared Grenades list is non-empty. A group
            // with only GrenadesT or GrenadesCT gets no toggle here, although spawn still gives
            // those grenades when the preference is on.
            if (group.Grenades.Count > 0)
            {
                string grenadesStatus = prefs.GrenadesEnabled ? "[ON]" : "[OFF]";
                menu.AddMenuOption($"Grenades {grenadesStatus}", (CCSPlayerController p, ChatMenuOption opt) =>
                {
                    prefs.GrenadesEnabled = !prefs.GrenadesEnabled;
                    p.PrintToChat($" {ChatColors.Green}[VIP] {ChatColors.White}Grenades: {(prefs.GrenadesEnabled ? $"{ChatColors.Green}ON" : $"{ChatColors.Red}OFF")}");
                    ShowVipMenu(p, vipData, group);
                });
            }
            if (group.ChatPrefix)
            {
                string chatStatus = prefs.ChatPrefixEnabled ? "[ON]" : "[OFF]";
                menu.AddMenuOption($"Chat Prefix {chatStatus}", (CCSPlayerController p, ChatMenuOption opt) =>
                {
                    prefs.ChatPrefixEnabled = !prefs.ChatPrefixEnabled;
                    p.PrintToChat($" {ChatColors.Green}[VIP] {ChatColors.White}Chat: {(prefs.ChatPrefixEnabled ? $"{ChatColors.Green}ON" : $"{ChatColors.Red}OFF")}");
                    ShowVipMenu(p, vipData, group);
                });
            }
            if (group.ColoredSmoke)
            {
                string smokeStatus = prefs.ColoredSmokeEnabled ? "[ON]" : "[OFF]";
                menu.AddMenuOption($"Colored Smoke {smokeStatus}", (CCSPlayerController p, ChatMenuOption opt) =>
                {
                    prefs.ColoredSmokeEnabled = !prefs.ColoredSmokeEnabled;
                    p.PrintToChat($" {ChatColors.Green}[VIP] {ChatColors.White}Smoke: {(prefs.ColoredSmokeEnabled ? $"{ChatColors.Green}ON" : $"{ChatColors.Red}OFF")}");
                    ShowVipMenu(p, vipData, group);
                });
            }

            menu.AddMenuOption("Info", (CCSPlayerController p, ChatMenuOption opt) =>
            {
                ShowVipInfoMenu(p, vipData, group);
            });

            menu.AddMenuOption("Save Settings", (CCSPlayerController p, ChatMenuOption opt) =>
            {
                // The SteamID is read here, on the game thread, not inside the background task.
                var saveSteamId = p.SteamID;
                if (_playerPrefs.TryGetValue(saveSteamId, out var playerPrefs))
                {
                    // The save is fire-and-forget, so the confirmation prints before the write
                    // finishes. A failed write is only logged to the console.
                    Task.Run(async () => await SavePlayerSettingsAsync(saveSteamId, playerPrefs));
                    p.PrintToChat($" {ChatColors.Green}[VIP] {ChatColors.White}Settings {ChatColors.Lime}saved{ChatColors.White}!");
                }
                ShowVipMenu(p, vipData, group);
            });

            menu.Open(player);
        }
        else
        {
            // Fallback to CenterHtmlMenu
            var menu = new CenterHtmlMenu($"★ VIP: {vipData.GroupName}", this);

            // The fallback menu offers HP, armor, grenades and Save only. Its Save does not reopen
            // the menu.
            string healthOption = prefs.HealthEnabled ? "✓" : "✗";
            menu.AddMenuOption($"HP [{healthOption}]", (CCSPlayerController p, ChatMenuOption option) =>
            {
                prefs.HealthEnabled = !prefs.HealthEnabled;
                ApplyHealthToggle(p, prefs, group);
                p.PrintToChat($" {ChatColors.Green}[VIP] {ChatColors.White}HP: {(prefs.HealthEnabled ? $"{ChatColors.Green}ON" : $"{ChatColors.Red}OFF")}");
                ShowVipMenu(p, vipData, group);
            });

            string armorOption = prefs.ArmorEnabled ? "✓" : "✗";
            menu.AddMenuOption($"Armor [{armorOption}]", (CCSPlayerController p, ChatMenuOption option) =>
            {
                prefs.ArmorEnabled = !prefs.ArmorEnabled;
                ApplyArmorToggle(p, prefs, group);
                p.PrintToChat($" {ChatColors.Green}[VIP] {ChatColors.White}Armor: {(prefs.ArmorEnabled ? $"{ChatColors.Green}ON" : $"{ChatColors.Red}OFF")}");
                ShowVipMenu(p, vipData, group);
            });

            if (group.Grenades.Count > 0)
            {
                string grenadesOption = prefs.GrenadesEnabled ? "✓" : "✗";
                menu.AddMenuOption($"Grenades [{grenadesOption}]", (CCSPlayerController p, ChatMenuOption option) =>
                {
                    prefs.GrenadesEnabled = !prefs.GrenadesEnabled;
                    p.PrintToChat($" {ChatColors.Green}[VIP] {ChatColors.White}Grenades: {(prefs.GrenadesEnabled ? $"{ChatColors.Green}ON" : $"{ChatColors.Red}OFF")}");
                    ShowVipMenu(p, vipData, group);
                });
            }

            menu.AddMenuOption("Save", (CCSPlayerController p, ChatMenuOption option) =>
            {
                var saveSteamId = p.SteamID;
                if (_playerPrefs.TryGetValue(saveSteamId, out var playerPrefs))
                {
                    Task.Run(async () => await SavePlayerSettingsAsync(saveSteamId, playerPrefs));
                    p.PrintToChat($" {ChatColors.Green}[VIP] {ChatColors.White}Settings saved!");
                }
            });

            CounterStrikeSharp.API.Modules.Menu.MenuManager.OpenCenterHtmlMenu(this, player, menu);
        }
    }

    // ==================== EVENT HANDLERS ====================

    private HookResult OnRoundStart(EventRoundStart @event, GameEventInfo info)
    {
        // Emptying the set lets each VIP receive spawn perks once in the new round.
        _playersReceivedPerks.Clear();

        var gameRules = Utilities.FindAllEntitiesByDesignerName<CCSGameRulesProxy>("cs_gamerules").FirstOrDefault()?.GameRules;
        if (gameRules != null)
        {
            // TotalRoundsPlayed counts finished rounds, so after 12 rounds this gives round 13.
            // The half-time round is refreshed from config on every round start.
            _currentRound = gameRules.TotalRoundsPlayed + 1;
            _halfTimeRound = Config.HalfTimeRound;
        }

        return HookResult.Continue;
    }

    private HookResult OnPlayerConnect(EventPlayerConnectFull @event, GameEventInfo info)
    {
        var player = @event.Userid;
        // Bots and invalid controllers are ignored, and no database lookup is made for them.
        if (player == null || !player.IsValid || player.IsBot) return HookResult.Continue;

        // Read on the game thread before the task starts, because the controller must not be
        // touched from the background thread.
        var steamId = player.SteamID;
        var playerName = player.PlayerName;

        // Load VIP status and settings in single background thread
        Task.Run(async () =>
        {
            await LoadVipPlayerWithSettingsAsync(steamId);

            Server.NextFrame(() =>
            {
                if (_vipPlayers.TryGetValue(steamId, out var vipData))
                {
                    // Refreshes the display name in the cache only. The database keeps the name
                    // written by css_addvip.
                    vipData.PlayerName = playerName;

                    // Initialize double jump for this player if their group has it enabled
                    if (_groupsConfig.Groups.TryGetValue(vipData.GroupName, out var vipGroup) && vipGroup.DoubleJump)
                    {
                        _doubleJumpEnabledPlayers.Add(steamId);
                    }
                    else
                    {
                        _doubleJumpEnabledPlayers.Remove(steamId);
                    }

                    if (Config.ShowWelcomeMessage)
                    {
                        // Fetches the controller again, since the player may have left while the
                        // query ran. In that case nothing is printed.
                        var playerController = GetPlayerBySteamId(steamId);
                        playerController?.PrintToChat($" {ChatColors.Green}★ {ChatColors.Gold}Welcome back, VIP! {ChatColors.White}Type {ChatColors.Lime}!vip {ChatColors.White}to open your menu.");
                    }
                }
            });
        });

        return HookResult.Continue;
    }

    private HookResult OnPlayerDisconnect(EventPlayerDisconnect @event, GameEventInfo info)
    {
        var player = @event.Userid;
        if (player == null || !player.IsValid) return HookResult.Continue;

        ulong steamId = player.SteamID;
        // The membership stays in _vipPlayers. Only the per-session state (toggles and double-jump
        // data) is dropped, and a reconnect reloads both.
        _playerPrefs.TryRemove(steamId, out _);
        _doubleJumpState.TryRemove(steamId, out _);
        _doubleJumpEnabledPlayers.Remove(steamId);

        return HookResult.Continue;
    }

    private HookResult OnPlayerSpawn(EventPlayerSpawn @event, GameEventInfo info)
    {
        var player = @event.Userid;
        if (player == null || !player.IsValid) return HookResult.Continue;

        var steamId = player.SteamID;

        // Check if player is VIP
        if (!_vipPlayers.TryGetValue(steamId, out var vipData)) return HookResult.Continue;

        // Check if VIP is expired
        if (vipData.ExpiresAt.HasValue && vipData.ExpiresAt.Value < DateTime.UtcNow)
        {
            // The database delete and the cache removal happen later, in the background. The
            // double-jump entry is cleared now, and no perks are given for this spawn.
            _ = Task.Run(async () => await RemoveVipPlayerAsync(steamId));
            _doubleJumpEnabledPlayers.Remove(steamId);
            player.PrintToChat($" {ChatColors.Red}Your VIP has expired!");
            return HookResult.Continue;
        }

        // Get VIP group
        if (!_groupsConfig.Groups.TryGetValue(vipData.GroupName, out var group)) return HookResult.Continue;

        // Only the slot and SteamID are captured. The timer looks the controller up again by slot
        // and checks it is still valid and alive before giving anything.
        var playerSlot = player.Slot;

        // Apply VIP items with delay
        AddTimer(Config.SpawnDelay, () =>
        {
            try
            {
                var p = Utilities.GetPlayerFromSlot(playerSlot);
                if (p == null || !p.IsValid || !p.PawnIsAlive) return;
                // The first qualifying spawn in a round wins, so a second respawn in the same
                // round gets nothing more.
                if (_playersReceivedPerks.Contains(steamId)) return;

                // The player is marked before any item is given, so an exception partway through
                // still counts as having received perks this round.
                _playersReceivedPerks.Add(steamId);
                var prefs = _playerPrefs.GetValueOrDefault(steamId) ?? new PlayerPreferences();

                bool isPistolRound = IsPistolRound();

                // On pistol rounds, HP and armor depend on PistolRoundHpArmor, while grenades, the
                // defuse kit and the taser depend on PistolRoundEquipment. Outside pistol rounds,
                // both gates are open and only the player's toggles apply.
                if (!isPistolRound || group.PistolRoundHpArmor)
                {
                    if (prefs.HealthEnabled || prefs.ArmorEnabled)
                    {
                        ApplyHealthAndArmor(p, group, prefs);
                    }
                }

                bool doPistolUtils = !isPistolRound || group.PistolRoundEquipment;

                if (doPistolUtils && prefs.GrenadesEnabled && (group.Grenades.Count > 0 || group.GrenadesT.Count > 0 || group.GrenadesCT.Count > 0))
                {
                    GiveGrenades(p, group);
                }

                // Defuse Kit (CT only)
                if (doPistolUtils && group.DefuseKit && p.Team == CsTeam.CounterTerrorist)
                {
                    GiveDefuseKit(p);
                }

                // Taser
                if (doPistolUtils && group.Taser)
                {
                    var team = p.Team;
                    // The comparison is case-insensitive and null counts as "both". For example,
                    // "CT" becomes "ct" and matches only counter-terrorists, while any other value
                    // gives no taser at all.
                    var taserTeam = (group.TaserTeam ?? "both").ToLower();
                    bool giveTaser = (taserTeam == "both") ||
                                     (taserTeam == "t" && team == CsTeam.Terrorist) ||
                                     (taserTeam == "ct" && team == CsTeam.CounterTerrorist);
                    if (giveTaser)
                    {
                        GiveTaser(p);
                    }
                }

                if (Config.ShowSpawnMessage)
                {
                    // The message lists perks from the group and the player's toggles. It is not a
                    // record of what was actually given this spawn.
                    var message = GenerateSpawnMessage(group, prefs);
                    p.PrintToChat($" {ChatColors.Green}[VIP]{ChatColors.Default} {message}");
                }
            }
            catch { }
        });

        return HookResult.Continue;
    }

    private HookResult OnRoundEnd(EventRoundEnd @event, GameEventInfo info)
    {
        try
        {
            var gameRules = Utilities.FindAllEntitiesByDesignerName<CCSGameRulesProxy>("cs_gamerules").FirstOrDefault()?.GameRules;
            // No round-end bonus is paid during warmup.
            if (gameRules != null && gameRules.WarmupPeriod)
            {
                return HookResult.Continue;
            }

            foreach (var player in Utilities.GetPlayers())
            {
                try
                {
                    if (player == null || !player.IsValid || player.IsBot) continue;
                    // Spectators and unassigned players are skipped, so only players on one of the
                    // two teams are paid.
                    if (player.Team != CsTeam.Terrorist && player.Team != CsTeam.CounterTerrorist) continue;

                    var steamId = player.SteamID;
                    if (!_vipPlayers.TryGetValue(steamId, out var vipData)) continue;
                    if (!_groupsConfig.Groups.TryGetValue(vipData.GroupName, out var group)) continue;

                    // Bonus money for round
                    if (group.BonusRoundEndMoney > 0)
                    {
                        // Paid at every round end outside warmup, whether or not the round was a
                        // pistol round.
                        GivePlayerMoney(player, group.BonusRoundEndMoney);
                        if (Config.ShowBonusMoneyMessages)
                        {
                            player.PrintToChat($" {ChatColors.Green}[VIP] {ChatColors.Gold}+${group.BonusRoundEndMoney} {ChatColors.White}round bonus!");
                        }
                    }
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VIP] Error in OnRoundEnd: {ex.Message}");
        }
        return HookResult.Continue;
    }

    // ==================== CHAT PREFIX ====================

    private HookResult OnPlayerChat(CCSPlayerController? player, CommandInfo info)
    {
        return HandleChatMessage(player, info, false);
    }

    private HookResult OnPlayerChatTeam(CCSPlayerController? player, CommandInfo info)
    {
        return HandleChatMessage(player, info, true);
    }

    private HookResult HandleChatMessage(CCSPlayerController? player, CommandInfo info, bool isTeamChat)
    {
        // Each check that fails returns Continue, which lets the engine print the line normally.
        // Only a valid VIP whose group has ChatPrefix and whose own toggle is on gets a rewritten
        // message.
        if (player == null || !player.IsValid) return HookResult.Continue;
        var steamId = player.SteamID;
        if (!_vipPlayers.TryGetValue(steamId, out var vipData)) return HookResult.Continue;
        if (!_groupsConfig.Groups.TryGetValue(vipData.GroupName, out var group)) return HookResult.Continue;
        if (!group.ChatPrefix) return HookResult.Continue;

        var prefs = _playerPrefs.GetValueOrDefault(steamId) ?? new PlayerPreferences();
        if (!prefs.ChatPrefixEnabled) return HookResult.Continue;

        // Get the message text from the command args
        var messageText = info.GetArg(1);
        if (string.IsNullOrWhiteSpace(messageText)) return HookResult.Continue;

        // Strip surrounding quotes if present (e.g. "message" → message)
        messageText = messageText.Trim('"', ' ');
        // Checked again after trimming, so a message made only of quotes and spaces passes through
        // untouched.
        if (string.IsNullOrWhiteSpace(messageText)) return HookResult.Continue;

        // Skip commands
        if (messageText.StartsWith("/") || messageText.StartsWith("!")) return HookResult.Continue;

        // Merge prefix and message color placeholders into colored text
        var formattedPrefix = ReplaceColorPlaceholders(group.ChatPrefixText);
        // For example, with a prefix of "{red}[VIP]" and a message color of "{lime}", a living
        // player in all-chat ends up as the red char, then "[VIP]", then the gold name, a
        // default-colored colon, and the lime-colored text.
        var formattedMsgColor = ReplaceColorPlaceholders(group.ChatMessageColor);
        var playerName = player.PlayerName;

        // Check if team chat
        var teamText = isTeamChat ? $"{ChatColors.Green}[TEAM] " : "";
        // Mirrors the engine's dead-chat tag, based on whether the pawn is alive.
        var deadText = !player.PawnIsAlive ? $"{ChatColors.Grey}*DEAD* " : "";

        var broadcastFormat = $"{deadText}{teamText}{formattedPrefix} {ChatColors.Gold}{playerName}{ChatColors.Default}: {formattedMsgColor}{messageText}";

        // Team chat goes to every valid controller with the same Team value, so a spectator's team
        // message reaches spectators. In both branches the handler returns Stop, so the original
        // line is not printed alongside the rewritten one.
        if (isTeamChat)
        {
            // Send only to the player's team
            var teamPlayers = Utilities.GetPlayers().Where(p => p.IsValid && p.Team == player.Team);
            foreach (var tp in teamPlayers)
            {
                tp.PrintToChat(broadcastFormat);
            }
        }
        else
        {
            // Send to all
            Server.PrintToChatAll(broadcastFormat);
        }

        // Suppress the original message
        return HookResult.Stop;
    }

    // ==================== HELPER METHODS ====================

    private string GenerateSpawnMessage(VipGroup group, PlayerPreferences prefs)
    {
        var perks = new List<string>();

        // HP is listed only above 100, and armor only above 0, so default values are not
        // advertised as perks.
        if (prefs.HealthEnabled && group.Health > 100)
            perks.Add($"{ChatColors.Green}{group.Health} HP{ChatColors.Default}");
        if (prefs.ArmorEnabled && group.Armor > 0)
            perks.Add($"{ChatColors.Blue}{group.Armor} Armor{ChatColors.Default}");

        // Reports the largest of the three lists, not the list actually given. For example, with
        // Grenades of 2, GrenadesT of 3 and GrenadesCT of 1, every player's message says "3
        // Grenades".
        int grenadeCount = Math.Max(group.Grenades.Count, Math.Max(group.GrenadesT.Count, group.GrenadesCT.Count));
        if (prefs.GrenadesEnabled && grenadeCount > 0)
            perks.Add($"{ChatColors.Yellow}{grenadeCount} Grenade{(grenadeCount > 1 ? "s" : "")}{ChatColors.Default}");
        if (prefs.ColoredSmokeEnabled && group.ColoredSmoke)
            perks.Add($"{ChatColors.Magenta}Colored Smoke{ChatColors.Default}");
        if (prefs.ChatPrefixEnabled && group.ChatPrefix)
            perks.Add($"{ChatColors.Lime}Chat Prefix{ChatColors.Default}");
        // Double jump and kill screen are listed by the group flag alone, since no player toggle
        // exists for them.
        if (group.DoubleJump)
            perks.Add($"{ChatColors.LightPurple}Double Jump{ChatColors.Default}");
        if (group.KillScreen)
            perks.Add($"{ChatColors.BlueGrey}Kill Screen{ChatColors.Default}");

        // A VIP with every toggle off and no flag-only perks is told how to re-enable them.
        if (perks.Count == 0)
            return $"{ChatColors.Grey}No perks enabled. Use {ChatColors.Lime}!vip{ChatColors.Grey} to enable them.";

        return $"{ChatColors.Gold}★ Perks: {ChatColors.Default}" + string.Join($" {ChatColors.Grey}|{ChatColors.Default} ", perks);
    }

    private void GiveGrenades(CCSPlayerController player, VipGroup group)
    {
        if (player == null || !player.IsValid || !player.PawnIsAlive) return;

        var team = player.Team;
        List<string>? grenadesToGive = null;

        // A team-specific list wins when it is non-empty, and otherwise the shared list is used.
        // For example, a CT whose group has an empty GrenadesCT but a filled Grenades list gets
        // the shared list.
        if (team == CsTeam.Terrorist && group.GrenadesT.Count > 0)
        {
            grenadesToGive = group.GrenadesT;
        }
        else if (team == CsTeam.CounterTerrorist && group.GrenadesCT.Count > 0)
        {
            grenadesToGive = group.GrenadesCT;
        }
        else if (group.Grenades.Count > 0)
        {
            grenadesToGive = group.Grenades;
        }

        if (grenadesToGive == null) return;

        foreach (var grenade in grenadesToGive)
        {
            if (!string.IsNullOrEmpty(grenade))
            {
                // Each item is given inside its own try, so one bad item name does not stop the
                // rest of the list.
                try { player.GiveNamedItem(grenade); }
                catch { }
            }
        }
    }

    private void GiveTaser(CCSPlayerController player)
    {
        if (player == null || !player.IsValid || !player.PawnIsAlive) return;
        try
        {
            player.GiveNamedItem("weapon_taser");
        }
        catch { }
    }

    private bool IsPistolRound()
    {
        // Round 1 is always a pistol round. With HalfTimeRound = 13, round 13 is one as well, and
        // a value of 0 turns off the second-half check.
        if (_currentRound == 1)
            return true;
        if (_halfTimeRound > 0 && _currentRound == _halfTimeRound)
            return true;
        return false;
    }

    private string? GetPlayerNameBySteamId(ulong steamId)
    {
        // A linear scan over connected controllers. It returns null for players who are offline.
        foreach (var player in Utilities.GetPlayers())
        {
            if (player.IsValid && player.SteamID == steamId)
                return player.PlayerName;
        }
        return null;
    }

    private CCSPlayerController? GetPlayerBySteamId(ulong steamId)
    {
        // Same scan as above, returning the controller itself. Callers use a null result to mean
        // the player is not online.
        foreach (var player in Utilities.GetPlayers())
        {
            if (player.IsValid && player.SteamID == steamId)
                return player;
        }
        return null;
    }
}
