// Stand-in for the CounterStrikeSharp framework's host: loads plugins from a server folder, parses their
// configs, dispatches events, commands, chat listeners, ticks, timers and next-frame work, and reloads.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using CounterStrikeSharp.API.Core.Attributes.Registration;
using CounterStrikeSharp.API.Modules.Commands;
using CounterStrikeSharp.API.Modules.Menu;

namespace CounterStrikeSharp.API.Core;

public sealed class PluginHost
{
    public const float TickInterval = 1f / 64;
    private static readonly JsonSerializerOptions ConfigOptions = new() { WriteIndented = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    public static PluginHost Current { get; private set; } = new(".");

    public string Root { get; }
    public float Time { get; private set; }
    public List<CCSPlayerController> Players { get; } = new();
    public List<CEntityInstance> Entities { get; } = new();
    public Dictionary<ulong, HashSet<string>> Permissions { get; } = new();
    public List<BasePlugin> Plugins { get; } = new();
    public Dictionary<CCSPlayerController, IMenu> ActiveMenus { get; } = new();
    internal readonly ConcurrentQueue<Action> NextFrameQueue = new();

    public PluginHost(string root)
    {
        Root = Path.GetFullPath(root);
        Current = this;
        Capabilities.Capabilities.Providers.Clear();
    }

    /// <summary>One plain output line; chat colour codes and line breaks are dropped.</summary>
    public static void Print(string line)
        => Console.WriteLine(new string(line.Replace('\n', ' ').Where(c => !char.IsControl(c)).ToArray()));

    /// <summary>Loads plugins/&lt;name&gt;/&lt;name&gt;.dll, parses its config and calls Load.</summary>
    public BasePlugin LoadPlugin(string name, bool hotReload = false)
    {
        var directory = Path.Combine(Root, "plugins", name);
        // An assembly already in the process is reused, so a reload builds a new instance of the
        // same code; the framework loads each plugin in its own load context, so a reload picks up
        // a rebuilt file.
        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
            ?? Assembly.LoadFrom(Path.Combine(directory, name + ".dll"));
        var type = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(BasePlugin)) && !t.IsAbstract);
        var plugin = (BasePlugin)Activator.CreateInstance(type)!;
        plugin.ModuleDirectory = directory;

        var configType = type.GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IPluginConfig<>))?.GetGenericArguments()[0];
        if (configType != null)
        {
            var path = Path.Combine(Root, "configs", "plugins", name, name + ".json");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(Activator.CreateInstance(configType), configType, ConfigOptions));
            }
            var config = JsonSerializer.Deserialize(File.ReadAllText(path), configType, ConfigOptions);
            type.GetMethod("OnConfigParsed", new[] { configType })!.Invoke(plugin, new[] { config });
        }

        plugin.Load(hotReload);
        Plugins.Add(plugin);
        Print($"[host] Loaded {plugin.ModuleName} v{plugin.ModuleVersion} from {directory}");
        return plugin;
    }

    public void AllPluginsLoaded(bool hotReload)
    {
        foreach (var plugin in Plugins.ToList()) plugin.OnAllPluginsLoaded(hotReload);
    }

    /// <summary>As "css_plugins reload": Unload(true), a new instance, Load(true).</summary>
    public void Reload(string name)
    {
        var old = Plugins.First(p => p.GetType().Assembly.GetName().Name == name);
        old.Unload(true);
        Plugins.Remove(old);
        LoadPlugin(name, true).OnAllPluginsLoaded(true);
    }

    public void Fire<T>(T @event) where T : GameEvent
    {
        foreach (var plugin in Plugins.ToList())
            foreach (var (type, handler) in plugin.EventHandlers.ToList())
                if (type == typeof(T)) Safe(() => ((BasePlugin.GameEventHandler<T>)handler)(@event, new GameEventInfo()));
    }

    /// <summary>One server frame: next-frame work, OnTick listeners, then due timers.</summary>
    public void Frame()
    {
        Time += TickInterval;
        for (var n = NextFrameQueue.Count; n > 0 && NextFrameQueue.TryDequeue(out var task); n--) Safe(task);
        foreach (var plugin in Plugins.ToList())
        {
            foreach (var tick in plugin.ListenerHandlers.OfType<Listeners.OnTick>().ToList()) Safe(() => tick());
            foreach (var timer in plugin.Timers.ToList())
            {
                if (timer.Killed || timer.Due > Time) continue;
                if (timer.Flags.HasFlag(Modules.Timers.TimerFlags.REPEAT)) timer.Due += timer.Interval;
                else timer.Killed = true;
                Safe(timer.Callback);
            }
            plugin.Timers.RemoveAll(t => t.Killed);
        }
    }

    public void Advance(float seconds)
    {
        for (var i = 0; i < seconds / TickInterval; i++) Frame();
    }

    /// <summary>Runs a [ConsoleCommand] method, from the console (player null) or by a player.</summary>
    public void ExecuteCommand(CCSPlayerController? player, string line)
    {
        var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var info = new CommandInfo(player, args);
        foreach (var plugin in Plugins.ToList())
            foreach (var method in plugin.GetType().GetMethods())
            {
                if (!method.GetCustomAttributes<ConsoleCommandAttribute>().Any(a => a.Command == args[0])) continue;
                if (player == null && method.GetCustomAttribute<CommandHelper>()?.WhoCanExecute == CommandUsage.CLIENT_ONLY)
                {
                    info.ReplyToCommand("This command can only be run by a player.");
                    return;
                }
                Safe(() => method.Invoke(plugin, new object?[] { player, info }));
                return;
            }
        Print($"[host] Unknown command: {args[0]}");
    }

    /// <summary>"say" or "say_team": Pre listeners may stop the line; "!cmd" and "/cmd" then run css_cmd.</summary>
    public void Say(CCSPlayerController player, string text, bool teamOnly)
    {
        var command = teamOnly ? "say_team" : "say";
        var info = new CommandInfo(player, new[] { command, text });
        var stopped = false;
        foreach (var plugin in Plugins.ToList())
            foreach (var (name, callback) in plugin.CommandListeners.ToList())
                if (name == command && callback(player, info) >= HookResult.Handled) stopped = true;
        // A line starting with '/' is printed like any other unless a listener stops it; with the
        // framework's default chat triggers, '/' commands are silent and kept out of chat.
        if (!stopped) Print(teamOnly ? $"[chat team {player.Team}] {player.PlayerName}: {text}" : $"[chat all] {player.PlayerName}: {text}");
        if (text.Length > 1 && (text[0] == '!' || text[0] == '/')) ExecuteCommand(player, "css_" + text[1..]);
    }

    public void Choose(CCSPlayerController player, int number)
    {
        if (!ActiveMenus.TryGetValue(player, out var menu) || number < 1 || number > menu.MenuOptions.Count)
        {
            Print($"[menu] {player.PlayerName}: no option {number}");
            return;
        }
        var option = menu.MenuOptions[number - 1];
        if (option.Disabled)
        {
            Print($"[menu] {player.PlayerName}: option {number} is disabled");
            return;
        }
        ActiveMenus.Remove(player);
        Safe(() => option.OnSelect(player, option));
    }

    private static void Safe(Action action)
    {
        try { action(); }
        catch (Exception ex)
        {
            Print($"[host] Error: {(ex is TargetInvocationException { InnerException: { } inner } ? inner : ex)}");
        }
    }
}
