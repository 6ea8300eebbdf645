/*
 * Defines the JSON-mapped settings for round-MVP output, with chat message lines in one class and
 * HUD appearance in the other. Each property's JsonPropertyName gives its snake_case key. Its
 * initializer is the default that stays when System.Text.Json finds no such key. The default
 * strings carry brace tokens as literal text, both color names like {gold} and stat fields like
 * {player} or {kills}.
 */
using System.Text.Json.Serialization;

namespace CS2MVPSystem;

// Configuration for MVP Announcements
public class MVPMessages
{
    [JsonPropertyName("separator_line")]
    public string SeparatorLine { get; set; } =
        "{gold}━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━";

    [JsonPropertyName("mvp_title_line")]
    public string MvpTitleLine { get; set; } =
        "{yellow}★ {gold}ROUND MVP {yellow}★";

    [JsonPropertyName("mvp_announcement_message")]
    public string MvpAnnouncementMessage { get; set; } =
        "{lime}🏆 {gold}{player} {white}is the {yellow}MVP {white}of this round!";

    /// <summary>
    /// {hspercent} is followed by a literal percent sign, so the value that replaces it should be
    /// the bare number.
    /// </summary>
    [JsonPropertyName("mvp_stats_line")]
    public string MvpStatsLine { get; set; } =
        "{grey}» {green}{kills} Kills {white}| {red}{headshots} Headshots ({hspercent}%) {white}| {blue}{damage} Damage {white}| {purple}{assists} Assists";

    [JsonPropertyName("mvp_extra_stats_line")]
    public string MvpExtraStatsLine { get; set; } =
        "{grey}» {orange}Special: {lightred}🔪 {knifekills} Knife {white}| {magenta}⊛ {wallbangkills} Wallbang {white}| {lightblue}⌖ {noscopekills} Noscope";

    /// <summary>
    /// Unlike the other lines, this default has only a color token and no stat tokens.
    /// </summary>
    [JsonPropertyName("no_mvp_message")]
    public string NoMvpMessage { get; set; } =
        "{grey}No MVP this round - no kills recorded.";
}

// Configuration for the HUD display
public class MVPHudSettings
{
    /// <summary>
    /// Stored as a float, so fractional values such as 2.5 are kept.
    /// </summary>
    [JsonPropertyName("display_duration")]
    public float DisplayDuration { get; set; } = 5.0f;

    [JsonPropertyName("title_color")]
    public string TitleColor { get; set; } = "#FFD700";

    [JsonPropertyName("player_name_color")]
    public string PlayerNameColor { get; set; } = "#00FF00";

    [JsonPropertyName("stats_color")]
    public string StatsColor { get; set; } = "#FFFFFF";

    [JsonPropertyName("accent_color")]
    public string AccentColor { get; set; } = "#FF4444";

    /// <summary>
    /// Given in rgba form with 0.8 alpha instead of hex like the colors above, so the string is not
    /// limited to hex notation.
    /// </summary>
    [JsonPropertyName("background_color")]
    public string BackgroundColor { get; set; } = "rgba(0, 0, 0, 0.8)";

    /// <summary>
    /// HTML markup joined from pieces with \r\n breaks. It includes {kd}, which none of the chat
    /// lines have. Some colors are written straight into the markup instead of as tokens: #00FF00
    /// for kills, #4488FF for damage, #888888 for the footer and the gold box-shadow glow.
    /// </summary>
    [JsonPropertyName("hud_template")]
    public string HudTemplate { get; set; } =
        "\r\n<div style='background: linear-gradient(135deg, {hud_bg_color}, rgba(30, 30, 30, 0.95)); border: 2px solid {hud_title_color}; border-radius: 15px; padding: 20px 40px; text-align: center; box-shadow: 0 0 30px rgba(255, 215, 0, 0.5);'>\r\n" +
        "    <div style='font-size: 24px; color: {hud_title_color}; font-weight: bold; text-shadow: 0 0 10px {hud_title_color}; margin-bottom: 10px;'>\r\n" +
        "        ★ ROUND MVP ★\r\n" +
        "    </div>\r\n" +
        "    <div style='font-size: 32px; color: {hud_player_color}; font-weight: bold; text-shadow: 0 0 15px {hud_player_color}; margin-bottom: 15px;'>\r\n" +
        "        🏆 {player}\r\n" +
        "    </div>\r\n" +
        "    <div style='font-size: 18px; color: {hud_stats_color}; margin-bottom: 8px;'>\r\n" +
        "        <span style='color: #00FF00;'>{kills}</span> Kills • \r\n" +
        "        <span style='color: {hud_accent_color};'>{headshots}</span> Headshots ({hspercent}%) • \r\n" +
        "        <span style='color: #4488FF;'>{damage}</span> Damage\r\n" +
        "    </div>\r\n" +
        "    <div style='font-size: 14px; color: #888888;'>\r\n" +
        "        K/D: {kd} • Assists: {assists}\r\n" +
        "    </div>\r\n" +
        "</div>";
}
