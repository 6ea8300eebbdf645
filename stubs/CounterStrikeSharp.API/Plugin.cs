// Stand-in for the CounterStrikeSharp framework: plugin base, config interface, attributes, capabilities.
using System.Text.Json.Serialization;
using CounterStrikeSharp.API.Modules.Commands;
using CounterStrikeSharp.API.Modules.Timers;
using Microsoft.Extensions.Logging;

namespace CounterStrikeSharp.API.Core
{
    public enum HookResult { Continue, Changed, Handled, Stop }

    public class GameEventInfo { }

    public abstract class BasePluginConfig
    {
        [JsonPropertyName("ConfigVersion")]
        public virtual int Version { get; set; } = 1;
    }

    public interface IPluginConfig<T> where T : BasePluginConfig, new()
    {
        T Config { get; set; }
        void OnConfigParsed(T config);
    }

    public static class Listeners
    {
        public delegate void OnTick();
    }

    public abstract class BasePlugin
    {
        public delegate HookResult GameEventHandler<T>(T @event, GameEventInfo info) where T : GameEvent;

        public abstract string ModuleName { get; }
        public abstract string ModuleVersion { get; }
        public virtual string ModuleAuthor => "";
        public virtual string ModuleDescription => "";
        public string ModuleDirectory { get; internal set; } = "";
        public ILogger Logger { get; }

        internal readonly List<(Type Type, Delegate Handler)> EventHandlers = new();
        internal readonly List<Delegate> ListenerHandlers = new();
        internal readonly List<(string Name, CommandInfo.CommandListenerCallback Callback)> CommandListeners = new();
        internal readonly List<Modules.Timers.Timer> Timers = new();

        protected BasePlugin() => Logger = new ConsoleLogger(GetType().Name);

        public virtual void Load(bool hotReload) { }
        public virtual void Unload(bool hotReload) { }
        public virtual void OnAllPluginsLoaded(bool hotReload) { }

        public void RegisterEventHandler<T>(GameEventHandler<T> handler) where T : GameEvent
            => EventHandlers.Add((typeof(T), handler));

        public void RegisterListener<T>(T handler) where T : Delegate => ListenerHandlers.Add(handler);

        // The stand-in runs every listener before the line is printed, so the hook mode is not kept.
        public void AddCommandListener(string name, CommandInfo.CommandListenerCallback handler, HookMode mode = HookMode.Pre)
            => CommandListeners.Add((name, handler));

        public Modules.Timers.Timer AddTimer(float interval, Action callback, TimerFlags? flags = null)
        {
            var timer = new Modules.Timers.Timer(interval, callback, flags ?? 0, Server.CurrentTime + interval);
            Timers.Add(timer);
            return timer;
        }

        private sealed class ConsoleLogger(string name) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
                => PluginHost.Print($"[{name}] {logLevel}: {formatter(state, exception)}");
        }
    }
}

namespace CounterStrikeSharp.API.Core.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MinimumApiVersion : Attribute
    {
        /// <summary>
        /// The version is ignored here; the framework refuses to load a plugin that asks for a
        /// newer API than it provides.
        /// </summary>
        public MinimumApiVersion(int version) { }
    }
}

namespace CounterStrikeSharp.API.Core.Attributes.Registration
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConsoleCommandAttribute : Attribute
    {
        public ConsoleCommandAttribute(string command, string description = "") => Command = command;

        public string Command { get; }
    }
}

namespace CounterStrikeSharp.API.Core.Capabilities
{
    public class PluginCapability<T>(string name)
    {
        public string Name => name;

        /// <summary>Throws when no plugin provides the capability.</summary>
        public T? Get() => Capabilities.Providers.TryGetValue(name, out var supplier)
            ? (T?)supplier()
            : throw new KeyNotFoundException($"No plugin provides the capability '{name}'.");
    }

    public static class Capabilities
    {
        internal static readonly Dictionary<string, Func<object?>> Providers = new();

        public static void RegisterPluginCapability<T>(PluginCapability<T> capability, Func<T> supplier)
            => Providers[capability.Name] = () => supplier();
    }
}
