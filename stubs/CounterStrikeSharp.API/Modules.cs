// Stand-in for the CounterStrikeSharp framework: commands, admin permissions, timers and menus.
using CounterStrikeSharp.API.Core;

namespace CounterStrikeSharp.API.Modules.Commands
{
    public enum HookMode { Pre, Post }

    public enum CommandUsage { CLIENT_AND_SERVER, CLIENT_ONLY, SERVER_ONLY }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandHelper : Attribute
    {
        /// <summary>
        /// Only whoCanExecute is kept, and the host checks just CLIENT_ONLY; the framework also
        /// replies with the usage text and skips the method when fewer than minArgs arguments
        /// follow, and refuses SERVER_ONLY commands from players.
        /// </summary>
        public CommandHelper(int minArgs = 0, string usage = "", CommandUsage whoCanExecute = CommandUsage.CLIENT_AND_SERVER) => WhoCanExecute = whoCanExecute;

        public CommandUsage WhoCanExecute { get; }
    }

    public class CommandInfo(CCSPlayerController? player, string[] args)
    {
        public delegate HookResult CommandListenerCallback(CCSPlayerController? player, CommandInfo commandInfo);

        public CCSPlayerController? CallingPlayer => player;
        public int ArgCount => args.Length;
        public string GetArg(int index) => index < args.Length ? args[index] : "";

        public void ReplyToCommand(string message) => PluginHost.Print($"[reply] {player?.PlayerName ?? "console"}: {message}");
    }
}

namespace CounterStrikeSharp.API.Modules.Admin
{
    public static class AdminManager
    {
        /// <summary>True when the player holds every flag, or "@css/root".</summary>
        public static bool PlayerHasPermissions(CCSPlayerController? player, params string[] flags)
        {
            if (player == null) return true;
            var held = PluginHost.Current.Permissions.GetValueOrDefault(player.SteamID) ?? new HashSet<string>();
            return held.Contains("@css/root") || flags.All(held.Contains);
        }
    }
}

namespace CounterStrikeSharp.API.Modules.Timers
{
    [Flags]
    public enum TimerFlags { REPEAT = 1 << 0, STOP_ON_MAPCHANGE = 1 << 1 }

    public class Timer(float interval, Action callback, TimerFlags flags, float due)
    {
        internal float Interval => interval;
        internal TimerFlags Flags => flags;
        internal Action Callback => callback;
        internal float Due = due;
        internal bool Killed;

        public void Kill() => Killed = true;
    }
}

namespace CounterStrikeSharp.API.Modules.Menu
{
    public class ChatMenuOption(string text, bool disabled, Action<CCSPlayerController, ChatMenuOption> onSelect)
    {
        public string Text => text;
        public bool Disabled => disabled;
        public Action<CCSPlayerController, ChatMenuOption> OnSelect => onSelect;
    }

    public interface IMenu
    {
        string Title { get; }
        List<ChatMenuOption> MenuOptions { get; }
        ChatMenuOption AddMenuOption(string display, Action<CCSPlayerController, ChatMenuOption> onSelect, bool disabled = false);
        void Open(CCSPlayerController player);
    }

    /// <summary>Options kept in order; opening one shows it and makes it the player's menu to choose from.</summary>
    public abstract class BaseMenu(string title) : IMenu
    {
        public string Title => title;
        public List<ChatMenuOption> MenuOptions { get; } = new();

        public ChatMenuOption AddMenuOption(string display, Action<CCSPlayerController, ChatMenuOption> onSelect, bool disabled = false)
        {
            var option = new ChatMenuOption(display, disabled, onSelect);
            MenuOptions.Add(option);
            return option;
        }

        public abstract void Open(CCSPlayerController player);

        protected void Show(CCSPlayerController player, string kind)
        {
            PluginHost.Current.ActiveMenus[player] = this;
            var options = MenuOptions.Select((o, i) => $"{i + 1}. {o.Text}{(o.Disabled ? " (disabled)" : "")}");
            PluginHost.Print($"[{kind}] {player.PlayerName}: {Title} | {string.Join(" | ", options)}");
        }
    }

    public class CenterHtmlMenu(string title, BasePlugin plugin) : BaseMenu(title)
    {
        public override void Open(CCSPlayerController player) => MenuManager.OpenCenterHtmlMenu(plugin, player, this);

        internal void Display(CCSPlayerController player) => Show(player, "html menu");
    }

    public static class MenuManager
    {
        public static void OpenCenterHtmlMenu(BasePlugin plugin, CCSPlayerController player, CenterHtmlMenu menu) => menu.Display(player);
    }
}

namespace CounterStrikeSharp.API.Modules.Cvars
{
    /// <summary>The MVP plugin imports this namespace but reads no console variable.</summary>
    public class ConVar { }
}
