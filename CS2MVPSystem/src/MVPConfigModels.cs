/*
 * Holds the plugin's JSON configuration: a root settings object with feature switches, a nested
 * HUD settings object and a nested object of chat message templates. Each property maps to a
 * snake_case key through JsonPropertyName. Because every property has an initializer and a setter,
 * keys missing from a loaded file keep these defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CounterStrikeSharp.API.Core;

namespace CS2MVPSystem;

public class MVPSystemConfig : BasePluginConfig
{
    /// <summary>
    /// The Web defaults make property-name matching case-insensitive, and the explicit
    /// JsonPropertyName attributes fix the key names. Enums are written as camelCase strings, and
    /// WriteIndented produces multi-line output.
    /// </summary>
    [JsonIgnore]
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        WriteIndented = true
    };

    [JsonPropertyName("plugin_enabled")]
    public bool PluginEnabled { get; set; } = true;

    [JsonPropertyName("chat_prefix")]
    public string ChatPrefix { get; set; } = "[MVP]";

    /// <summary>
    /// Kept as a plain string rather than an enum, so no value is validated here.
    /// </summary>
    [JsonPropertyName("mvp_criteria")]
    public string MvpCriteria { get; set; } = "kills";

    [JsonPropertyName("only_winning_team")]
    public bool OnlyWinningTeam { get; set; } = true;

    [JsonPropertyName("include_bots")]
    public bool IncludeBots { get; set; } = false;

    [JsonPropertyName("count_team_damage")]
    public bool CountTeamDamage { get; set; } = false;

    [JsonPropertyName("show_no_mvp_message")]
    public bool ShowNoMvpMessage { get; set; } = true;

    [JsonPropertyName("show_detailed_stats")]
    public bool ShowDetailedStats { get; set; } = true;

    [JsonPropertyName("show_extra_stats")]
    public bool ShowExtraStats { get; set; } = true;

    [JsonPropertyName("enable_chat_announcement")]
    public bool EnableChatAnnouncement { get; set; } = true;

    [JsonPropertyName("enable_hud_announcement")]
    public bool EnableHudAnnouncement { get; set; } = true;

    [JsonPropertyName("hud_settings")]
    public MVPHudSettings HudSettings { get; set; } = new();

    [JsonPropertyName("show_separator_lines")]
    public bool ShowSeparatorLines { get; set; } = true;

    [JsonPropertyName("messages")]
    public MVPMessages Messages { get; set; } = new();

    /// <summary>
    /// Overrides the base class's version number, set to 2 for this config shape.
    /// </summary>
    public override int Version { get; set; } = 2;

    /// <summary>
    /// Repeats the property initializers value for value. A default changed in one place must also
    /// be changed here, or the two ways of getting a default config will differ. Each call builds
    /// fresh nested objects, so callers never share HudSettings or Messages instances.
    /// </summary>
    public static MVPSystemConfig Default()
    {
        return new MVPSystemConfig
        {
            PluginEnabled = true,
            ChatPrefix = "[MVP]",
            MvpCriteria = "kills",
            OnlyWinningTeam = true,
            IncludeBots = false,
            CountTeamDamage = false,
            ShowNoMvpMessage = true,
            ShowDetailedStats = true,
            ShowExtraStats = true,
            EnableChatAnnouncement = true,
            EnableHudAnnouncement = true,
            HudSettings = new MVPHudSettings(),
            ShowSeparatorLines = true,
            Messages = new MVPMessages()
        };
    }
}

/// <summary>
/// Brace tokens such as {gold}, {round} or {PLAYER} are stored as literal text. Nothing in this
/// class replaces them.
/// </summary>
public class MVPMessages
{
    [JsonPropertyName("separator_line")]
    public string SeparatorLine { get; set; } = "{gold}════════════════════════════════════";

    [JsonPropertyName("mvp_title_line")]
    public string MvpTitleLine { get; set; } = "{gold}★ ROUND {yellow}{round}{gold} {PLAYER} {bluegrey}won {gold}★";

    [JsonPropertyName("mvp_announcement_message")]
    public string MvpAnnouncementMessage { get; set; } = "{gold}★ ROUND MVP {yellow}{PLAYER}{gold} won! ★";

    [JsonPropertyName("mvp_stats_line")]
    public string MvpStatsLine { get; set; } = "{gold}{K} kills, {grey}{H} headshots {bluegrey}{DMG} damage";

    [JsonPropertyName("mvp_extra_stats_line")]
    public string MvpExtraStatsLine { get; set; } = "{blue}{CRITERIA} {bluegrey}{VALUE} {blue}{CRITERIA_TYPE}";

    [JsonPropertyName("no_mvp_message")]
    public string NoMvpMessage { get; set; } = "Round MVP {yellow}none{default}, not enough damage were dealt!";
}

/// <summary>
/// Colors are stored as CSS strings: hex for most fields and an rgba() value for the background.
/// </summary>
public class MVPHudSettings
{
    [JsonPropertyName("display_duration")]
    public float DisplayDuration { get; set; } = 5.0f;

    [JsonPropertyName("title_color")]
    public string TitleColor { get; set; } = "#FFD700";

    [JsonPropertyName("player_name_color")]
    public string PlayerNameColor { get; set; } = "#FFFFFF";

    [JsonPropertyName("stats_color")]
    public string StatsColor { get; set; } = "#C0C0C0";

    [JsonPropertyName("accent_color")]
    public string AccentColor { get; set; } = "#00FF00";

    [JsonPropertyName("background_color")]
    public string BackgroundColor { get; set; } = "rgba(0,0,0,0.7)";

    /// <summary>
    /// Verbatim string in which doubled quotes become the HTML attribute quotes, and the line
    /// breaks are part of the value. Some placeholder names differ from the property names, for
    /// example {bg_color} rather than background_color.
    /// </summary>
    [JsonPropertyName("hud_template")]
    public string HudTemplate { get; set; } = @"<div style=""font-size:24px; color:{title_color}; font-weight:bold; text-align:center; padding:8px; background-color:{bg_color}; border:2px solid {accent_color}; border-radius:6px;"">★ ROUND {round} MVP ★</div>
<div style=""font-size:28px; color:{player_name_color}; font-weight:bold; text-align:center; padding:6px;"">{player_name}</div>
<div style=""font-size:20px; color:{stats_color}; text-align:center; padding:4px;"">
{extra_stats_info}
</div>";
}
