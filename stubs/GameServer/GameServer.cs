// Stand-in for the CS2 dedicated server (a game's server is not rebuilt): it loads every plugin under
// <root>/plugins as the framework does and turns typed lines into what players and the game do.
// No game simulation beyond what a line sets. Start: GameServer [root] [--no-menu-api]
using System.Collections.Concurrent;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Capabilities;
using CounterStrikeSharp.API.Modules.Utils;
using MenuManager;

namespace GameServer;

public sealed class StandInServer
{
    private readonly CCSGameRules _rules = new();
    private uint _nextEntity = 1000;
    private int _nextUserId = 1;

    public PluginHost Host { get; }

    public StandInServer(string root, bool menuApi = true)
    {
        Host = new PluginHost(root);
        if (menuApi) Capabilities.RegisterPluginCapability(new PluginCapability<IMenuApi>("menu:nfcore"), () => new MenuApi());
        Host.Entities.Add(new CCSGameRulesProxy { DesignerName = "cs_gamerules", GameRules = _rules });
        foreach (var dir in Directory.GetDirectories(Path.Combine(Host.Root, "plugins")).Order()) Host.LoadPlugin(Path.GetFileName(dir));
        Host.AllPluginsLoaded(false);
    }

    public static void Main(string[] args)
    {
        var server = new StandInServer(args.FirstOrDefault(a => !a.StartsWith("--")) ?? "server", !args.Contains("--no-menu-api"));
        var lines = new BlockingCollection<string?>();
        new Thread(() => { string? l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.Add(null); }) { IsBackground = true }.Start();
        while (true)
        {
            // Game time moves one tick per loop pass rather than by the clock: lines typed without
            // pause run frames faster than a 64-tick server, and a wait line advances time with no
            // real delay.
            if (lines.TryTake(out var line, 15))
            {
                if (line == null || line.Trim() == "quit") return;
                server.Execute(line);
            }
            server.Host.Frame();
        }
    }

    private CCSPlayerController PlayerNamed(string name) => Host.Players.First(p => p.IsValid && p.PlayerName == name);

    private CCSPlayerController? PlayerOrWorld(string name) => name == "world" ? null : PlayerNamed(name);

    private static CsTeam ParseTeam(string team) => team.ToLower() switch
    {
        "t" => CsTeam.Terrorist, "ct" => CsTeam.CounterTerrorist, "spec" => CsTeam.Spectator, _ => CsTeam.None
    };

    public void Execute(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        try
        {
            var rest = (int from) => string.Join(' ', words.Skip(from));
            switch (words[0])
            {
                case "connect": Connect(words[1], ulong.Parse(words[2]), false); break;
                case "bot": Connect(words[1], 0, true); break;
                case "team": Team(PlayerNamed(words[1]), ParseTeam(words[2])); break;
                case "spawn": Spawn(PlayerNamed(words[1])); break;
                case "say": Host.Say(PlayerNamed(words[1]), rest(2), false); break;
                case "say_team": Host.Say(PlayerNamed(words[1]), rest(2), true); break;
                case "cmd": Host.ExecuteCommand(PlayerNamed(words[1]), rest(2)); break;
                case "choose": Host.Choose(PlayerNamed(words[1]), int.Parse(words[2])); break;
                case "hurt": Hurt(PlayerNamed(words[1]), PlayerOrWorld(words[2]), int.Parse(words[3]), words.ElementAtOrDefault(4) ?? ""); break;
                case "fire": Host.Fire(new EventWeaponFire { Userid = PlayerNamed(words[1]), Weapon = words[2] }); break;
                case "kill": Kill(PlayerOrWorld(words[1]), PlayerNamed(words[2]), words[3], words.Skip(4).ToArray()); break;
                case "smoke": Smoke(PlayerNamed(words[1])); break;
                case "jump": Jump(PlayerNamed(words[1])); break;
                case "land": Land(PlayerNamed(words[1])); break;
                case "disconnect": Disconnect(PlayerNamed(words[1])); break;
                case "round_start": Host.Fire(new EventRoundStart()); PluginHost.Print($"[game] Round {_rules.TotalRoundsPlayed + 1} started"); break;
                case "round_end": RoundEnd(ParseTeam(words[1])); break;
                case "warmup": _rules.WarmupPeriod = words[1] == "on"; PluginHost.Print($"[game] Warmup {words[1]}"); break;
                case "mvp": Host.Fire(new EventRoundMvp { Userid = PlayerNamed(words[1]) }); break;
                case "admin": Admin(PlayerNamed(words[1]), words[2]); break;
                case "reload": Host.Reload(words[1]); break;
                case "wait": Host.Advance(float.Parse(words[1])); break;
                case "sleep": Sleep(float.Parse(words[1])); break;
                case "status": foreach (var p in Utilities.GetPlayers()) PluginHost.Print(Status(p)); break;
                default:
                    if (words[0].StartsWith("css_")) Host.ExecuteCommand(null, line);
                    else PluginHost.Print($"[server] Unknown line: {line}");
                    break;
            }
        }
        catch (Exception ex)
        {
            PluginHost.Print($"[server] Cannot run '{line}': {ex.Message}");
        }
    }

    private void Connect(string name, ulong steamId, bool bot)
    {
        var slot = Enumerable.Range(0, 64).First(s => Utilities.GetPlayerFromSlot(s) == null);
        Host.Players.RemoveAll(p => !p.IsValid);
        var player = new CCSPlayerController { Slot = slot, Index = (uint)slot + 1, UserId = _nextUserId++, SteamID = steamId, PlayerName = name, IsBot = bot };
        player.PlayerPawn = new(new CCSPlayerPawn(player) { Index = (uint)slot + 101, Flags = (uint)PlayerFlags.FL_ONGROUND });
        player.InGameMoneyServices.Money = 800;
        Host.Players.Add(player);
        PluginHost.Print($"[game] {name} connected ({(bot ? "bot" : steamId)}, slot {slot})");
        Host.Fire(new EventPlayerConnectFull { Userid = player });
    }

    private void Admin(CCSPlayerController player, string permission)
    {
        if (!Host.Permissions.TryGetValue(player.SteamID, out var held)) Host.Permissions[player.SteamID] = held = new();
        held.Add(permission);
        PluginHost.Print($"[game] {player.PlayerName} has {permission}");
    }

    private void Team(CCSPlayerController player, CsTeam team)
    {
        var old = player.Team;
        // The pawn stays alive and keeps its state here; in the game a living player who changes
        // team dies.
        player.Team = team;
        PluginHost.Print($"[game] {player.PlayerName} joined {team}");
        Host.Fire(new EventPlayerTeam { Userid = player, Team = (int)team, Oldteam = (int)old });
    }

    private void Spawn(CCSPlayerController player)
    {
        var pawn = player.PlayerPawn.Value!;
        pawn.HealthValue = 100;
        pawn.Armor = 0;
        // Items and armor start empty on every spawn here; in the game a spawning player gets a
        // knife and pistol and a round's survivor keeps their gear.
        pawn.Items.Clear();
        pawn.Flags = (uint)PlayerFlags.FL_ONGROUND;
        pawn.AbsVelocity.Z = 0;
        player.PawnIsAlive = true;
        PluginHost.Print($"[game] {player.PlayerName} spawned ({player.Team})");
        Host.Fire(new EventPlayerSpawn { Userid = player });
    }

    private void Hurt(CCSPlayerController victim, CCSPlayerController? attacker, int damage, string weapon)
    {
        var pawn = victim.PlayerPawn.Value!;
        // Damage comes off health alone and reaching 0 neither kills nor fires a death event; the
        // game splits damage with armor and kills a pawn at 0, which here takes a separate kill
        // line.
        pawn.HealthValue = Math.Max(0, pawn.HealthValue - damage);
        PluginHost.Print($"[game] {victim.PlayerName} took {damage} from {attacker?.PlayerName ?? "world"} ({pawn.HealthValue} HP left)");
        Host.Fire(new EventPlayerHurt { Userid = victim, Attacker = attacker, DmgHealth = damage, Weapon = weapon });
    }

    /// <summary>Options: hs, wallbang, noscope, assist=NAME, flash=NAME (a flash assist).</summary>
    private void Kill(CCSPlayerController? attacker, CCSPlayerController victim, string weapon, string[] options)
    {
        string? Opt(string key) => options.FirstOrDefault(o => o.StartsWith(key + "="))?[(key.Length + 1)..];
        var assister = Opt("assist") ?? Opt("flash");
        // No kill reward is paid to the attacker; in the game a kill adds money to the killer's
        // account.
        victim.PawnIsAlive = false;
        victim.PlayerPawn.Value!.HealthValue = 0;
        PluginHost.Print($"[game] {attacker?.PlayerName ?? "world"} killed {victim.PlayerName} with {weapon} {string.Join(' ', options)}".TrimEnd());
        Host.Fire(new EventPlayerDeath
        {
            Userid = victim, Attacker = attacker, Weapon = weapon,
            Assister = assister == null ? null : PlayerNamed(assister), Assistedflash = Opt("flash") != null,
            Headshot = options.Contains("hs"), Penetrated = options.Contains("wallbang") ? 1 : 0, Noscope = options.Contains("noscope")
        });
    }

    private void Smoke(CCSPlayerController player)
    {
        var smoke = new CSmokeGrenadeProjectile { Index = _nextEntity++, DesignerName = "smokegrenade_projectile" };
        Host.Entities.Add(smoke);
        Host.Fire(new EventSmokegrenadeDetonate { Userid = player, Entityid = (int)smoke.Index });
        var c = smoke.SmokeColor;
        PluginHost.Print($"[game] {player.PlayerName}'s smoke detonated, colour ({c.X}, {c.Y}, {c.Z})");
    }

    /// <summary>
    /// A frame as the pawn stands, then jump held for one frame and let go the next; from the ground the
    /// game sends the pawn up at 290.
    /// </summary>
    private void Jump(CCSPlayerController player)
    {
        var pawn = player.PlayerPawn.Value!;
        Host.Frame();
        if ((pawn.Flags & (uint)PlayerFlags.FL_ONGROUND) != 0)
        {
            pawn.Flags &= ~(uint)PlayerFlags.FL_ONGROUND;
            pawn.AbsVelocity.Z = 290;
        }
        player.Buttons |= PlayerButtons.Jump;
        Host.Frame();
        player.Buttons &= ~PlayerButtons.Jump;
        Host.Frame();
        // Nothing applies gravity, so the upward speed stays at 290 and the pawn stays airborne
        // until a land line; in the game the speed falls each tick and the pawn lands on its own.
        PluginHost.Print($"[game] {player.PlayerName} jumped: in the air, vertical velocity {pawn.AbsVelocity.Z}");
    }

    private void Land(CCSPlayerController player)
    {
        var pawn = player.PlayerPawn.Value!;
        pawn.Flags |= (uint)PlayerFlags.FL_ONGROUND;
        pawn.AbsVelocity.Z = 0;
        Host.Frame();
        PluginHost.Print($"[game] {player.PlayerName} landed");
    }

    private void Disconnect(CCSPlayerController player)
    {
        Host.Fire(new EventPlayerDisconnect { Userid = player });
        player.IsValid = false;
        Host.ActiveMenus.Remove(player);
        PluginHost.Print($"[game] {player.PlayerName} disconnected");
    }

    private void RoundEnd(CsTeam winner)
    {
        PluginHost.Print($"[game] Round {_rules.TotalRoundsPlayed + 1} ended, {winner} won");
        Host.Fire(new EventRoundEnd { Winner = (int)winner });
        if (!_rules.WarmupPeriod) _rules.TotalRoundsPlayed++;
    }

    private void Sleep(float seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            Thread.Sleep(15);
            Host.Frame();
        }
    }

    private string Status(CCSPlayerController p)
    {
        var pawn = p.PlayerPawn.Value!;
        var effects = pawn.HealthShotBoostExpirationTime > Server.CurrentTime ? "kill screen" : "none";
        return $"[status] {p.PlayerName}: team {p.Team}, {(p.PawnIsAlive ? "alive" : "dead")}, HP {pawn.HealthValue}, armor {pawn.Armor}, " +
               $"money {p.InGameMoneyServices.Money}, items [{string.Join(", ", pawn.Items)}], defuser {(pawn.Items.Contains("item_defuser") ? "yes" : "no")}, " +
               $"velocity z {pawn.AbsVelocity.Z}, effects {effects}, centre '{p.CenterHtml}'";
    }
}
