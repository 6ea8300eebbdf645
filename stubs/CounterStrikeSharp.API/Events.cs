// Stand-in for the CounterStrikeSharp framework: the game events the plugins handle, with the fields they read.
namespace CounterStrikeSharp.API.Core;

/// <summary>
/// Fields here are plain properties that hold whatever was assigned, unlike CounterStrikeSharp,
/// whose event properties read and write the native game event's keys.
/// </summary>
public abstract class GameEvent { }

public class EventRoundStart : GameEvent { }

public class EventRoundEnd : GameEvent
{
    public int Winner { get; set; }
}

public class EventRoundMvp : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
    public int Reason { get; set; }
}

public class EventPlayerConnectFull : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
}

public class EventPlayerDisconnect : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
}

public class EventPlayerSpawn : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
}

public class EventPlayerTeam : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
    public int Team { get; set; }
    public int Oldteam { get; set; }
}

public class EventPlayerHurt : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
    public CCSPlayerController? Attacker { get; set; }
    public int DmgHealth { get; set; }
    public string Weapon { get; set; } = "";
}

public class EventPlayerDeath : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
    public CCSPlayerController? Attacker { get; set; }
    public CCSPlayerController? Assister { get; set; }
    public bool Assistedflash { get; set; }
    public string Weapon { get; set; } = "";
    public bool Headshot { get; set; }
    public int Penetrated { get; set; }
    public bool Noscope { get; set; }
}

public class EventWeaponFire : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
    public string Weapon { get; set; } = "";
}

public class EventSmokegrenadeDetonate : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
    public int Entityid { get; set; }
}
