/*
 * A per-player record for one round: a display name, a team and integer counters. The counters all
 * start at zero, and the name falls back to Unknown until set.
 */
using CounterStrikeSharp.API.Modules.Utils;

namespace CS2MVPSystem
{
    public class PlayerRoundStats
    {
        public string PlayerName { get; set; } = "Unknown";
        /// <summary>
        /// If left unset, this holds the enum's zero value.
        /// </summary>
        public CsTeam Team { get; set; }
        public int Kills { get; set; }
        public int Deaths { get; set; }
        public int Headshots { get; set; }
        public int DamageDealt { get; set; }
        public int Assists { get; set; }
        public int FlashAssists { get; set; }
        public int KnifeKills { get; set; }
        public int WallbangKills { get; set; }
        public int NoscopeKills { get; set; }
        public int GrenadeKills { get; set; }
        public int TeamKills { get; set; }
    }
}
