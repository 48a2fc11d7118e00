// Stand-in for the game's network peer, which can't be had here: it plays one remote player whose
// inputs arrive half a ping (in 60 Hz frames) plus lateFrames after the frame they are for.
using System;
using System.Collections.Generic;

namespace Nick
{
    public class OnlineRemoteInput
    {
        public enum Error
        {
            NoError,
            PlayerDisconnected
        }

        public struct PlayerError
        {
            public int playerIndex;
            public Error err;

            public PlayerError(int playerIndex, Error err)
            {
                this.playerIndex = playerIndex;
                this.err = err;
            }
        }

        public int pingMs;
        /// <summary>How many frames after us the peer started.</summary>
        public int lateFrames;
        public readonly List<(int player, int frame, GameInputState.StateP2P state)> sent = new List<(int, int, GameInputState.StateP2P)>();
        /// <summary>The errors that the host puts in.</summary>
        public readonly List<PlayerError> errors = new List<PlayerError>();

        private readonly int remotePlayer;
        private readonly Func<int, int> remoteButtons;
        private int pumps;
        private int nextFrame;

        public OnlineRemoteInput(int remotePlayer, int pingMs, Func<int, int> remoteButtons)
        {
            this.remotePlayer = remotePlayer;
            this.pingMs = pingMs;
            this.remoteButtons = remoteButtons;
        }

        public int GetHighestPingMS() => pingMs;

        /// <summary>One frame of time: the peer's input for frame f becomes valid on the call whose count reaches f + half the ping + lateFrames.</summary>
        public void PumpInput(OnlineInputBuffer bfr)
        {
            pumps++;
            int transit = (int)Math.Ceiling(pingMs / 2.0 * 60 / 1000) + lateFrames;
            for (; nextFrame + transit <= pumps; nextFrame++)
                bfr.ValidInputFrame(remotePlayer, nextFrame, new GameInputState.StateP2P { buttons = remoteButtons(nextFrame) });
        }

        public void SendInputToAllPlayers(int player, int frame, GameInputState.StateP2P state) => sent.Add((player, frame, state));

        public List<PlayerError> GetErrors() => errors;
    }
}
