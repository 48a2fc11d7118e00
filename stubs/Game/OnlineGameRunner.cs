// Stand-in for the game's match runners, which can't be had here: the state of a two-game online
// match (the displayed game and the confirmed, delayed one), its sync images and its end. The
// online frame itself, OnlineGameFrameSanji, is what the plug-in replaces; its body stays empty.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Nick
{
    public class GameRunner
    {
        public enum EndMode
        {
            NormalMode,
            TerminateMode
        }

        public bool gameEndCalled;
        public EndMode endMode;
        public string endReason;

        /// <summary>Keeps the first call's mode and reason and ignores later calls.</summary>
        public void CallGameEndOnce(EndMode mode = EndMode.NormalMode, string reason = null)
        {
            if (gameEndCalled) return;
            gameEndCalled = true;
            endMode = mode;
            endReason = reason;
        }
    }

    public class GameMode
    {
        /// <summary>The frame at which the match is done, set by the host; 0 never ends.</summary>
        public int matchFrames;

        public bool AllowControl => true;

        public void UpdateMode(GameRunner runner, GameInstance game) { }

        public bool Done(GameRunner runner, GameInstance game) => matchFrames > 0 && game.NextFrameIndex >= matchFrames;
    }

    public class GameUI
    {
        public void UpdateUI() { }
    }

    public class OnlineGameRunner : GameRunner
    {
        public struct GameAgentSyncPrint
        {
            public int state;
            public Vector3 pos;
        }

        public class SyncImage
        {
            public int agentCount;
            public GameAgentSyncPrint[] ga_print;
        }

        public class RSIFrame
        {
            public SyncImage rsi_delay, rsi_predict;

            public bool CanCheck() => rsi_delay != null && rsi_predict != null;
        }

        public static int sequentialBehindFrames, stalledFrames, lastSeenFrame, realtimeFrames;

        public List<GameController> localctrls, ctrls, delayctrls;
        public GameInputState[] localInputState;
        public OnlineRemoteInput remote;
        public GameInstance spawnedGame, delaySpawnedGame;
        public OnlineInputBuffer bfr;
        public GameMode mode, delaySpawnedMode;
        public GameUI ui = new GameUI();
        public Dictionary<int, RSIFrame> rsi_frames = new Dictionary<int, RSIFrame>();
        public int _localplayermask;
        public bool enableRollbacks = true;
        public int rollbackMaxFrames = 6;
        public int polledNextFrame, bigPing, reduceBigPingInterval, lastBuffer, framesWithoutRollback;
        public bool wantRollback, fillWithEmptyInput;
        public uint internal_frames;

        /// <summary>A null entry of localctrls is a remote player.</summary>
        public OnlineGameRunner(List<GameController> localctrls, OnlineRemoteInput remote)
        {
            this.localctrls = localctrls;
            this.remote = remote;
            int players = localctrls.Count;
            localInputState = new GameInputState[players];
            ctrls = localctrls.Select(c => new GameController(GameController.ctrlType.Gamepad)).ToList();
            delayctrls = localctrls.Select(c => new GameController(GameController.ctrlType.Gamepad)).ToList();
            spawnedGame = new GameInstance(ctrls);
            delaySpawnedGame = new GameInstance(delayctrls);
            bfr = new OnlineInputBuffer(players);
            mode = new GameMode();
            delaySpawnedMode = new GameMode();
            for (int i = 0; i < players; i++)
                if (localctrls[i] != null) _localplayermask |= 1 << i;
        }

        public GameInstance SpawnedGame => spawnedGame;

        public GameInstance DelaySpawnedGame => delaySpawnedGame;

        public GameMode SpawnedMode => mode;

        /// <summary>The online frame that the plug-in replaces.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnlineGameFrameSanji(bool paused) { }

        public SyncImage GetSync(GameInstance game) => new SyncImage { agentCount = game.agents.Count, ga_print = game.agents.ToArray() };

        public void SetSyncImage(int frame, SyncImage image, bool fromDelayedGame)
        {
            if (!rsi_frames.TryGetValue(frame, out var rsi)) rsi_frames[frame] = rsi = new RSIFrame();
            if (fromDelayedGame) rsi.rsi_delay = image;
            else rsi.rsi_predict = image;
        }

        public bool DesyncOnFrame(int frame) =>
            rsi_frames.TryGetValue(frame, out var rsi) && rsi.CanCheck() && !rsi.rsi_delay.ga_print.SequenceEqual(rsi.rsi_predict.ga_print);

        public bool NeedsResync() => rsi_frames.Keys.Any(DesyncOnFrame);

        public void ClearRSI() => rsi_frames.Clear();

        public bool PlayerDisconnectIsAllowed(int player) => false;

        public static string InterpretOnlineError(OnlineRemoteInput.Error err) =>
            err == OnlineRemoteInput.Error.PlayerDisconnected ? "A player disconnected" : err.ToString();
    }
}
