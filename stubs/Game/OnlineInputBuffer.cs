// Stand-in for the game's online input buffer, which can't be had here: per player, the valid and
// the predicted inputs by frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Nick
{
    public class OnlineInputBuffer
    {
        public class PlayerBuffer
        {
            internal readonly Dictionary<int, GameInputState.StateP2P> valid = new Dictionary<int, GameInputState.StateP2P>();
            internal readonly Dictionary<int, GameInputState.StateP2P> predicted = new Dictionary<int, GameInputState.StateP2P>();

            public bool HasValidFrame(int frame) => valid.ContainsKey(frame);
        }

        public struct BufferStatus
        {
            public int range;
            public uint playerHasFrames0, playerHasFrames1, playerHasFrames2, playerHasFrames3;
        }

        private readonly PlayerBuffer[] players;

        public OnlineInputBuffer(int players)
        {
            this.players = new PlayerBuffer[players];
            for (int i = 0; i < players; i++) this.players[i] = new PlayerBuffer();
        }

        public void ValidInputFrame(int player, int frame, GameInputState.StateP2P state)
        {
            players[player].valid[frame] = state;
        }

        /// <summary>Stores a prediction where no valid input is.</summary>
        public void PredictInputFrame(int player, int frame, GameInputState.StateP2P state)
        {
            if (!players[player].HasValidFrame(frame)) players[player].predicted[frame] = state;
        }

        /// <summary>The frame up to which all of the player's inputs are valid, -1 for none.</summary>
        public int LastValidFrame(int player)
        {
            int frame = -1;
            while (players[player].HasValidFrame(frame + 1)) frame++;
            return frame;
        }

        public bool AllValid(int frame) => players.All(p => p.HasValidFrame(frame));

        public int HighestFrame() => players.SelectMany(p => p.valid.Keys.Concat(p.predicted.Keys)).DefaultIfEmpty(-1).Max();

        public int HighestValidFrame() => players.SelectMany(p => p.valid.Keys).DefaultIfEmpty(-1).Max();

        public GameInputState.StateP2P GetInputState(int player, int frame)
        {
            var buffer = players[player];
            if (buffer.valid.TryGetValue(frame, out var state) || buffer.predicted.TryGetValue(frame, out state)) return state;
            return default;
        }

        public void PretendValidEmptyFramesOnPredictedOrMissing(bool fill, int maxFrame)
        {
            if (!fill) return;
            for (int player = 0; player < players.Length; player++)
                for (int frame = 0; frame <= maxFrame; frame++)
                    if (!players[player].HasValidFrame(frame)) ValidInputFrame(player, frame, default);
        }

        public bool TryGetBuffer(int index, out PlayerBuffer buffer)
        {
            buffer = index < players.Length ? players[index] : null;
            return buffer != null;
        }

        /// <summary>The game's own: bit k of a player's mask is set when frame fromFrame + k is valid.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BufferStatus GetBufferStatus(int fromFrame, int minRange)
        {
            int range = Math.Max(HighestValidFrame() - fromFrame + 1, minRange);
            var masks = new uint[4];
            for (int i = 0; i < players.Length && i < 4; i++)
                for (int k = 0; k < range; k++)
                    if (players[i].HasValidFrame(fromFrame + k)) masks[i] |= 1u << k;
            return new BufferStatus { range = range, playerHasFrames0 = masks[0], playerHasFrames1 = masks[1], playerHasFrames2 = masks[2], playerHasFrames3 = masks[3] };
        }
    }
}
