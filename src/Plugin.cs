/*
 * BepInEx plugin entry point. On Awake it registers a single static Instance, binds five config
 * options under "Options", and applies every Harmony patch in the assembly. Other classes read the
 * config entries through Plugin.Instance and log through the static helpers, which forward to this
 * plugin's BepInEx logger.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanteRel
{
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]

    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake. The static log helpers and the decider classes dereference it, so they
        /// need Awake to have run first.
        /// </summary>
        internal static Plugin Instance;

        internal ConfigEntry<bool> LogGameLoopTimer;
        internal ConfigEntry<bool> LogDuringClockSyncFrames;
        internal ConfigEntry<bool> LowLatencyMode;
        internal ConfigEntry<int> ExtraRollbackFrames;

        /// <summary>
        /// Delays character inputs by N frames, to help ensure
        /// that everyone has a chance to recieve those inputs before the rollback window closes.
        /// </summary>
        internal ConfigEntry<bool> AddInputDelay;

        private void Awake()
        {
            this.Logger.LogDebug($"Plugin {PluginInfo.PLUGIN_NAME} is loaded!");
            // A second instance destroys itself immediately and returns before patching, so
            // Instance keeps pointing at the first one and patches are applied only once.
            if (Instance) { DestroyImmediate(this); return; }
            Instance = this;

            // Any setting change triggers a reload of the whole config file through the handler
            // below.
            this.Config.SettingChanged += OnConfigSettingChanged;

            //Config option/entry creation
            this.LogDuringClockSyncFrames = this.Config.Bind(
                    "Options",
                    "Enable debug logging",
                    false);

            this.LogGameLoopTimer = this.Config.Bind(
                    "Options",
                    "Audit the game loop timer",
                    true);

            this.LowLatencyMode = this.Config.Bind(
                    "Options",
                    "Prioritize lower input delay over fewer rollbacks when pings exceeds 64ms",
                    true);

            this.ExtraRollbackFrames = this.Config.Bind(
                    "Options",
                    "When lower input delay mode is on, how many extra frames to rollback?",
                    3);

            this.AddInputDelay = this.Config.Bind(
                    "Options",
                    "Add dynamic amounts of delay frames",
                    true);

            //Patch all the things!
            new Harmony(PluginInfo.PLUGIN_GUID).PatchAll(Assembly.GetExecutingAssembly());
        }

        static void OnConfigSettingChanged(object sender, System.EventArgs args)
        {
            LogDebug($"LanteRelMod OnConfigSettingChanged");
            Instance?.Config?.Reload();
        }

        internal static void LogDebug(string message)
        {
            // Debug messages go out at Info level, but only while the "Enable debug logging"
            // option is on.
            if (Instance.LogDuringClockSyncFrames.Value) {
                Plugin.Instance.Log(message, LogLevel.Info);
            }
        }

        internal static void LogInfo(string message) {
            Plugin.Instance.Log(message, LogLevel.Info);
        }

        internal static void LogWarning(string message) {
            Plugin.Instance.Log(message, LogLevel.Warning);
        }

        internal static void LogError(string message) {
            Plugin.Instance.Log(message, LogLevel.Error);
        }

        private void Log(string message, LogLevel logLevel) {
            this.Logger.Log(logLevel, message);
        }
    }
}
