/*
 * Plugin entry point. On load it prepares and reads the config through State, clears the player,
 * weapon and message data, and registers its game-event handlers. When the framework hands over a
 * parsed config, that config replaces the current one and is pushed into State again.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes;
using CounterStrikeSharp.API.Modules.Cvars;
using CounterStrikeSharp.API.Modules.Utils;
using Microsoft.Extensions.Logging;

namespace CS2MVPSystem
{
    [MinimumApiVersion(188)]
    public sealed partial class MVPSystem : BasePlugin, IPluginConfig<MVPSystemConfig>
    {
        public override string ModuleName => "Multi-MVP System";
        public override string ModuleVersion => "1.0.0";
        public override string ModuleAuthor => "Sample Author - ported by Example Dev";
        public override string ModuleDescription => "MVP system with HUD components for CS2";

        /// <summary>
        /// Initialized up front so Config is never null, even before OnConfigParsed runs.
        /// </summary>
        public MVPSystemConfig Config { get; set; } = new();

        public override void Load(bool hotReload)
        {
            // Any failure is logged and then rethrown, so the load still fails instead of leaving
            // handlers half registered.
            try
            {
                // Initialize plugin state
                State.EnsureDefaultConfigFile(ModuleDirectory);
                // Runs after EnsureDefaultConfigFile, so the config file already exists when it is
                // read.
                State.LoadConfig(ModuleDirectory, Config);
                
                // Reset all round-scoped data
                State.Players.Clear();
                State.UniqueIndexId2Weapon.Clear();
                State.Msg.Reset();

                // Register event handlers
                RegisterEventHandler<EventRoundStart>(OnRoundStart);
                RegisterEventHandler<EventPlayerHurt>(OnPlayerHurt);
                RegisterEventHandler<EventPlayerConnectFull>(OnPlayerConnect);
                RegisterEventHandler<EventPlayerDisconnect>(OnPlayerDisconnect);
                RegisterEventHandler<EventWeaponFire>(OnWeaponFire);
                RegisterEventHandler<EventPlayerDeath>(OnPlayerDeath);
                RegisterEventHandler<EventPlayerTeam>(OnPlayerTeam);
                RegisterEventHandlerSafe<EventRoundMvp>(OnRoundMvp);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error during plugin load: {ex}");
                throw;
            }
        }

        public override void Unload(bool hotReload)
        {
        }

        /// <summary>
        /// Both this method and Load pass the current Config to State.LoadConfig, so State follows
        /// whichever config was assigned last.
        /// </summary>
        public void OnConfigParsed(MVPSystemConfig config)
        {
            Config = config;
            State.LoadConfig(ModuleDirectory, Config);
        }
    }
}
