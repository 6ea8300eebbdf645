/*
 * Holds the plugin's settings as a JSON-mapped config object. Each property has an explicit key
 * and an initializer, so a key missing from the file keeps that default when deserialized. The
 * nested HUD and message sections are created up front, so they are non-null on a fresh instance.
 * A shared serializer options object and a factory for an all-defaults instance sit beside the
 * settings.
 */
using CounterStrikeSharp.API.Core;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CS2MVPSystem
{
    public class MVPSystemConfig : BasePluginConfig
    {
        [JsonPropertyName("plugin_enabled")]
        public bool PluginEnabled { get; set; } = true;

        [JsonPropertyName("chat_prefix")]
        public string ChatPrefix { get; set; } = "";

        [JsonPropertyName("mvp_criteria")]
        public string MvpCriteria { get; set; } = "kills";

        [JsonPropertyName("only_winning_team")]
        public bool OnlyWinningTeam { get; set; } = false;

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

        [JsonPropertyName("include_bots")]
        public bool IncludeBots { get; set; } = false;

        [JsonPropertyName("count_team_damage")]
        public bool CountTeamDamage { get; set; } = false;

        /// <summary>
        /// Created eagerly so reading HudSettings on a default config never yields null; an
        /// explicit JSON null would still overwrite it.
        /// </summary>
        [JsonPropertyName("hud_settings")]
        public MVPHudSettings HudSettings { get; set; } = new MVPHudSettings();

        [JsonPropertyName("show_separator_lines")]
        public bool ShowSeparatorLines { get; set; } = true;

        [JsonPropertyName("messages")]
        public MVPMessages Messages { get; set; } = new MVPMessages();

        /// <summary>
        /// Static, so it is never part of the serialized settings. Output is indented. Keys without
        /// JsonPropertyName become snake_case. Non-ASCII and HTML-sensitive characters are left
        /// unescaped, so text stays readable in the file.
        /// </summary>
        [JsonIgnore]
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public override int Version { get; set; } = 1;

        /// <summary>
        /// Builds a new instance on each call, so a caller can change the result without affecting
        /// any other copy.
        /// </summary>
        public static MVPSystemConfig Default() => new MVPSystemConfig();
    }
}
