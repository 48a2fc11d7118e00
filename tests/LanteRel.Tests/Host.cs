using System;
using System.Collections.Generic;
using System.IO;
using Nick;
using UnityEngine;
using Xunit;

// The patch keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanteRel.Tests
{
    /// <summary>Plays the host: loads the plug-in once, as the loader does, and makes matches on the game stand-in.</summary>
    static class Host
    {
        internal static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "zalnora.lanterel.cfg");

        internal static Plugin Load()
        {
            if (Plugin.Instance == null)
            {
                if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
                new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            }
            return Plugin.Instance;
        }

        /// <summary>Player 0 a registered local keyboard, player 1 remote at the given ping.</summary>
        internal static OnlineGameRunner Match(int pingMs, Func<int, int> remoteButtons = null)
        {
            Load();
            var keyboard = new GameController(GameController.ctrlType.PCKeyboard);
            Controllers.Register(keyboard);
            var remote = new OnlineRemoteInput(1, pingMs, remoteButtons ?? (f => 1));
            return new OnlineGameRunner(new List<GameController> { keyboard, null }, remote);
        }

        /// <summary>Calls the online frame the given number of times, or until the game end is called.</summary>
        internal static int Play(OnlineGameRunner runner, int frames)
        {
            int calls = 0;
            for (; calls < frames && !runner.gameEndCalled; calls++) runner.OnlineGameFrameSanji(false);
            return calls;
        }

        internal static string Output(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }
    }
}
