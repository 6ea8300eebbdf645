/*
 * Holds one player's per-round counters and identity, all starting at zero, empty or CsTeam.None.
 */
using CounterStrikeSharp.API.Modules.Utils;

namespace CS2MVPSystem;

public class PlayerRoundStats
{
    public string PlayerName { get; set; } = string.Empty;
    /// <summary>
    /// Stays CsTeam.None until a team is assigned.
    /// </summary>
    public CsTeam Team { get; set; } = CsTeam.None;
    public int Kills { get; set; } = 0;
    public int Deaths { get; set; } = 0;
    public int Headshots { get; set; } = 0;
    public int DamageDealt { get; set; } = 0;
    public int Assists { get; set; } = 0;
    public int FlashAssists { get; set; } = 0;
    public int KnifeKills { get; set; } = 0;
    public int WallbangKills { get; set; } = 0;
    public int NoscopeKills { get; set; } = 0;
    public int GrenadeKills { get; set; } = 0;
    public int TeamKills { get; set; } = 0;
}
