using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Entities.Constants;

namespace CS2VipPlugin;

public sealed partial class VipPlugin
{
    // Upward speed that a double jump gives the pawn.
    private const float DoubleJumpVelocity = 300f;

    private VipGroup? GetVipGroup(CCSPlayerController? player)
        => player != null && player.IsValid && _vipPlayers.TryGetValue(player.SteamID, out var vipData)
           && _groupsConfig.Groups.TryGetValue(vipData.GroupName, out var group) ? group : null;

    private static CCSPlayerPawn? GetLivePawn(CCSPlayerController player)
        => player.IsValid && player.PawnIsAlive ? player.PlayerPawn.Value : null;

    private static void SetHealth(CCSPlayerPawn pawn, int health)
    {
        pawn.Health = health;
        Utilities.SetStateChanged(pawn, "CBaseEntity", "m_iHealth");
    }

    private static void SetArmor(CCSPlayerPawn pawn, int armor)
    {
        pawn.ArmorValue = armor;
        Utilities.SetStateChanged(pawn, "CCSPlayerPawn", "m_ArmorValue");
    }

    private void ApplyHealthAndArmor(CCSPlayerController player, VipGroup group, PlayerPreferences prefs)
    {
        var pawn = GetLivePawn(player);
        if (pawn == null) return;
        if (prefs.HealthEnabled && group.Health > 0) SetHealth(pawn, group.Health);
        if (prefs.ArmorEnabled && group.Armor > 0) SetArmor(pawn, group.Armor);
    }

    /// <summary>
    /// Acts on the live pawn as it now stands: on adds the group's HP over the default 100, off takes
    /// it back (never below 1 HP).
    /// </summary>
    private void ApplyHealthToggle(CCSPlayerController player, PlayerPreferences prefs, VipGroup group)
    {
        var pawn = GetLivePawn(player);
        var bonus = group.Health - 100;
        if (pawn == null || bonus <= 0) return;
        SetHealth(pawn, prefs.HealthEnabled ? pawn.Health + bonus : Math.Max(1, pawn.Health - bonus));
    }

    /// <summary>On raises the live pawn's armor to the group's value, off takes that much back.</summary>
    private void ApplyArmorToggle(CCSPlayerController player, PlayerPreferences prefs, VipGroup group)
    {
        var pawn = GetLivePawn(player);
        if (pawn == null || group.Armor <= 0) return;
        SetArmor(pawn, prefs.ArmorEnabled ? Math.Max(pawn.ArmorValue, group.Armor) : Math.Max(0, pawn.ArmorValue - group.Armor));
    }

    private void GiveDefuseKit(CCSPlayerController player)
    {
        if (player == null || !player.IsValid || !player.PawnIsAlive) return;
        try
        {
            player.GiveNamedItem(CsItem.DefuseKit);
        }
        catch { }
    }

    private void GivePlayerMoney(CCSPlayerController player, int amount)
    {
        player.InGameMoneyServices.Account += amount;
        Utilities.SetStateChanged(player, "CCSPlayerController", "m_pInGameMoneyServices");
    }

    // Kill screen: the health-shot screen effect for one second on a VIP killer whose group has it.
    private HookResult OnPlayerDeath(EventPlayerDeath @event, GameEventInfo info)
    {
        var attacker = @event.Attacker;
        if (attacker == null || attacker == @event.Userid || !(GetVipGroup(attacker)?.KillScreen ?? false)) return HookResult.Continue;

        var pawn = GetLivePawn(attacker);
        if (pawn == null) return HookResult.Continue;
        pawn.HealthShotBoostExpirationTime = Server.CurrentTime + 1.0f;
        Utilities.SetStateChanged(pawn, "CCSPlayerPawn", "m_flHealthShotBoostExpirationTime");
        return HookResult.Continue;
    }

    // Colored smoke: a random colour for a VIP whose group has it and who has it on.
    private HookResult OnSmokeDetonate(EventSmokegrenadeDetonate @event, GameEventInfo info)
    {
        var player = @event.Userid;
        if (!(GetVipGroup(player)?.ColoredSmoke ?? false)) return HookResult.Continue;
        var prefs = _playerPrefs.GetValueOrDefault(player!.SteamID) ?? new PlayerPreferences();
        if (!prefs.ColoredSmokeEnabled) return HookResult.Continue;

        var smoke = Utilities.GetEntityFromIndex<CSmokeGrenadeProjectile>(@event.Entityid);
        if (smoke == null || !smoke.IsValid) return HookResult.Continue;
        smoke.SmokeColor.X = _rng.Next(256);
        smoke.SmokeColor.Y = _rng.Next(256);
        smoke.SmokeColor.Z = _rng.Next(256);
        return HookResult.Continue;
    }

    // Double jump: leaving the ground is the first jump; a fresh jump press in the air then pushes the
    // pawn up while a second jump is left, and landing resets the count.
    private void OnTick()
    {
        foreach (var steamId in _doubleJumpEnabledPlayers.ToArray())
        {
            var player = GetPlayerBySteamId(steamId);
            var pawn = player == null ? null : GetLivePawn(player);
            if (pawn == null) continue;

            var flags = (PlayerFlags)pawn.Flags;
            var buttons = player!.Buttons;
            var (jumpsUsed, oldButtons, oldFlags) = _doubleJumpState.GetValueOrDefault(steamId);
            var freshPress = buttons.HasFlag(PlayerButtons.Jump) && !oldButtons.HasFlag(PlayerButtons.Jump);

            if (flags.HasFlag(PlayerFlags.FL_ONGROUND))
            {
                jumpsUsed = 0;
            }
            else if (oldFlags.HasFlag(PlayerFlags.FL_ONGROUND))
            {
                jumpsUsed = 1;
            }
            else if (freshPress && jumpsUsed < 2)
            {
                pawn.AbsVelocity.Z = DoubleJumpVelocity;
                jumpsUsed++;
            }

            _doubleJumpState[steamId] = (jumpsUsed, buttons, flags);
        }
    }
}
