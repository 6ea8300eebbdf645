// Stand-in for the CounterStrikeSharp framework: players, pawns, entities, server and utilities.
// A change the plugins make to HP, armor, money, items or centre text prints one line naming the player.
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Entities.Constants;
using CounterStrikeSharp.API.Modules.Utils;

namespace CounterStrikeSharp.API
{
    [Flags]
    public enum PlayerButtons : ulong { Jump = 1 << 1 }

    [Flags]
    public enum PlayerFlags : uint { FL_ONGROUND = 1 << 0 }

    public static class Server
    {
        public static float CurrentTime => PluginHost.Current.Time;

        /// <summary>Callable from any thread; the action runs on the game thread at the next frame.</summary>
        public static void NextFrame(Action task) => PluginHost.Current.NextFrameQueue.Enqueue(task);

        public static void PrintToChatAll(string message) => PluginHost.Print($"[chat all] {message}");
    }

    public static class Utilities
    {
        public static List<CCSPlayerController> GetPlayers() => PluginHost.Current.Players.Where(p => p.IsValid).ToList();

        public static CCSPlayerController? GetPlayerFromSlot(int slot)
            => PluginHost.Current.Players.FirstOrDefault(p => p.IsValid && p.Slot == slot);

        public static IEnumerable<T> FindAllEntitiesByDesignerName<T>(string designerName) where T : CEntityInstance
            => PluginHost.Current.Entities.OfType<T>().Where(e => e.DesignerName == designerName).ToList();

        public static T? GetEntityFromIndex<T>(int index) where T : CEntityInstance
            => PluginHost.Current.Entities.OfType<T>().FirstOrDefault(e => e.Index == index);

        /// <summary>The stand-in has no clients to send the field to; the setters print the change instead.</summary>
        public static void SetStateChanged(CEntityInstance entity, string className, string fieldName) { }
    }
}

namespace CounterStrikeSharp.API.Modules.Entities.Constants
{
    public enum CsItem { DefuseKit }
}

namespace CounterStrikeSharp.API.Modules.Utils
{
    public enum CsTeam { None = 0, Spectator = 1, Terrorist = 2, CounterTerrorist = 3 }

    public class Vector
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    /// <summary>Chat colour codes; the stand-in's output drops them, so their values are its own.</summary>
    public static class ChatColors
    {
        public const char Default = '\x01', White = '\x01', DarkRed = '\x02', LightPurple = '\x03', Green = '\x04',
            Olive = '\x05', Lime = '\x06', Red = '\x07', Grey = '\x08', Yellow = '\x09', LightYellow = '\x09',
            Silver = '\x11', BlueGrey = '\x11', Blue = '\x0B', LightBlue = '\x0B', DarkBlue = '\x0C',
            Purple = '\x0E', Magenta = '\x0E', LightRed = '\x0F', Orange = '\x10', Gold = '\x10';
    }
}

namespace CounterStrikeSharp.API.Core
{
    public class CEntityInstance
    {
        public uint Index { get; set; }
        public string DesignerName { get; set; } = "";
        public bool IsValid { get; set; } = true;
    }

    public class CHandle<T>(T? value) where T : class
    {
        public T? Value => value;
        /// <summary>
        /// Valid here just means a non-null value was given; the framework looks its handle up in
        /// the live entity list, so it can turn invalid once that entity is removed, which never
        /// happens here.
        /// </summary>
        public bool IsValid => value != null;
    }

    public class CCSGameRules
    {
        public int TotalRoundsPlayed { get; set; }
        public bool WarmupPeriod { get; set; }
    }

    public class CCSGameRulesProxy : CEntityInstance
    {
        public CCSGameRules? GameRules { get; set; }
    }

    public class CSmokeGrenadeProjectile : CEntityInstance
    {
        public Vector SmokeColor { get; } = new();
    }

    public class CCSPlayerController_InGameMoneyServices(CCSPlayerController owner)
    {
        internal int Money;
        public int Account
        {
            get => Money;
            set { PluginHost.Print($"[money] {owner.PlayerName}: {Money} -> {value}"); Money = value; }
        }
    }

    public class CCSPlayerPawn(CCSPlayerController owner) : CEntityInstance
    {
        internal int HealthValue, Armor;
        internal readonly List<string> Items = new();
        public uint Flags { get; set; }
        public Vector AbsVelocity { get; } = new();
        private float _boostUntil;

        public float HealthShotBoostExpirationTime
        {
            get => _boostUntil;
            set { PluginHost.Print($"[effect] {owner.PlayerName}: health-shot screen until {value:0.00}s"); _boostUntil = value; }
        }

        public int Health
        {
            get => HealthValue;
            set { PluginHost.Print($"[hp] {owner.PlayerName}: {HealthValue} -> {value}"); HealthValue = value; }
        }

        public int ArmorValue
        {
            get => Armor;
            set { PluginHost.Print($"[armor] {owner.PlayerName}: {Armor} -> {value}"); Armor = value; }
        }
    }

    public class CCSPlayerController : CEntityInstance
    {
        public CCSPlayerController() => InGameMoneyServices = new(this);

        public int Slot { get; set; }
        public int? UserId { get; set; }
        public ulong SteamID { get; set; }
        public string PlayerName { get; set; } = "";
        public bool IsBot { get; set; }
        public bool PawnIsAlive { get; set; }
        public CsTeam Team { get; set; }
        public PlayerButtons Buttons { get; set; }
        public CHandle<CCSPlayerPawn> PlayerPawn { get; set; } = new(null);
        public CCSPlayerController_InGameMoneyServices InGameMoneyServices { get; }
        internal string CenterHtml { get; private set; } = "";

        public void PrintToChat(string message) => PluginHost.Print($"[chat] {PlayerName}: {message}");

        public void PrintToCenterHtml(string message)
        {
            CenterHtml = message;
            PluginHost.Print($"[center] {PlayerName}: {(message.Length == 0 ? "(cleared)" : message)}");
        }

        public void GiveNamedItem(string item)
        {
            PlayerPawn.Value?.Items.Add(item);
            PluginHost.Print($"[item] {PlayerName}: {item}");
        }

        public void GiveNamedItem(CsItem item) => GiveNamedItem(item switch { CsItem.DefuseKit => "item_defuser", _ => item.ToString() });
    }
}
