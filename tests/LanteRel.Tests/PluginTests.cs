/*
 * Checks the plug-in's start-up against the one instance Host.Load creates. It covers the defaults
 * it binds and writes to the config file, and that a second component and a second patch are
 * refused. It also covers that a setting changed at run time is saved and logs a reload, and that
 * LogDebug follows the debug setting. The tests share that one plug-in, so each test that changes
 * a setting puts it back in a finally block.
 */
using System.IO;
using HarmonyLib;
using Nick;
using UnityEngine;
using Xunit;

namespace LanteRel.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadingBindsTheSettingsAndPatchesOnce()
        {
            var plugin = Host.Load();

            Assert.False(plugin.LogDuringClockSyncFrames.Value);
            Assert.True(plugin.LogGameLoopTimer.Value);
            Assert.True(plugin.LowLatencyMode.Value);
            Assert.Equal(3, plugin.ExtraRollbackFrames.Value);
            Assert.True(plugin.AddInputDelay.Value);
            var file = File.ReadAllText(Host.ConfigPath);
            Assert.Contains("[Options]", file);
            Assert.Contains("Enable debug logging = false", file);
            Assert.Contains("Audit the game loop timer = true", file);
            Assert.Contains("Prioritize lower input delay over fewer rollbacks when pings exceeds 64ms = true", file);
            Assert.Contains("When lower input delay mode is on, how many extra frames to rollback? = 3", file);
            Assert.Contains("Add dynamic amounts of delay frames = true", file);

            // The second Plugin component tests false under Unity's object check, and Instance
            // still points at the first one.
            var second = new GameObject("again").AddComponent<Plugin>();
            Assert.False(second);
            Assert.Same(plugin, Plugin.Instance);
            // Exactly one prefix on each patched method shows the patches were applied only once,
            // even after the second component.
            Assert.Single(Harmony.GetPatchInfo(typeof(OnlineGameRunner).GetMethod("OnlineGameFrameSanji")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(typeof(OnlineInputBuffer).GetMethod("GetBufferStatus")).Prefixes);
        }

        [Fact]
        public void ASettingChangedAtRunTimeReloadsTheSettings()
        {
            var plugin = Host.Load();
            try
            {
                plugin.LogDuringClockSyncFrames.Value = true;
                // Only this assignment is captured, so the log line shows that changing the
                // setting is what triggered the reload.
                var output = Host.Output(() => plugin.ExtraRollbackFrames.Value = 7);

                Assert.Contains("[Info: LanteRelMod] LanteRelMod OnConfigSettingChanged", output);
                var file = File.ReadAllText(Host.ConfigPath);
                Assert.Equal(7, plugin.ExtraRollbackFrames.Value);
                Assert.Contains("When lower input delay mode is on, how many extra frames to rollback? = 7", file);
                Assert.Contains("Enable debug logging = true", file);
                Assert.Contains("Audit the game loop timer = true", file);
            }
            finally
            {
                // Put the defaults back, since later tests reuse this plug-in and expect them.
                plugin.ExtraRollbackFrames.Value = 3;
                plugin.LogDuringClockSyncFrames.Value = false;
            }
        }

        [Fact]
        public void LogDebugPrintsOnlyWhileDebugLoggingIsOn()
        {
            var plugin = Host.Load();
            Assert.Equal("", Host.Output(() => Plugin.LogDebug("quiet")));
            try
            {
                plugin.LogDuringClockSyncFrames.Value = true;
                Assert.Equal("[Info: LanteRelMod] loud", Host.Output(() => Plugin.LogDebug("loud")).Trim());
            }
            finally
            {
                plugin.LogDuringClockSyncFrames.Value = false;
            }
        }
    }
}
