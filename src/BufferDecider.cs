/*
 * Sizes a buffer in frames from the ping plus a learned extra amount. reportFrameStatus records,
 * once per frame, whether an extra frame was present, keeping a window of up to 180 entries. Once
 * the window is full, a success rate under 5% grows suggestedBufferSize by one, and a rate of
 * exactly 100% shrinks it by one (never below 2); either outcome empties the window.
 * getSuggestedBuffer combines that learned size with the ping, and empties the window whenever the
 * ping jumps by more than 16 ms since the last call.
 */
using System;
using System.Collections.Generic;

namespace LanteRel {
    class BufferDecider {
        private const int RING_SIZE = 180;
        private const int MIN_BUFFER_SIZE = 2;
        private Queue<bool> hadExtraFrames;
        private int suggestedBufferSize;
        private int successFrames;
        private int lastSeenPing;

        public BufferDecider() {
            this.hadExtraFrames = new Queue<bool>();
            this.reset();
        }

        public int getSuggestedBuffer(int pingMs) {

            // if ping moved by more than 16ms, something bad likely happened, invalidate our existing data
            if (pingMs > this.lastSeenPing + 16 || pingMs < this.lastSeenPing - 16) {
                this.clearFrames();
            }
            int pingFactor = pingMs / 16 + 3;
            this.lastSeenPing = pingMs;
            // Example: ping 100 gives ceil(100/32)=4 and pingFactor 100/16+3=9; with
            // suggestedBufferSize 2 the inner Min is min(9, 6)=6, so the result is 6. The result
            // is never below 2 or ceil(ping/32), and the learned part is capped at pingMs/16+3.
            return (int) Math.Max(Math.Max(MIN_BUFFER_SIZE, Math.Ceiling(pingMs / 32.0)), Math.Min(pingFactor, this.suggestedBufferSize + Math.Ceiling(pingMs / 32.0)));
        }

        public void reportFrameStatus(bool hasFrame) {
            // The oldest entry leaves before the new one is added, so the window never exceeds
            // RING_SIZE and successFrames always equals the number of true entries.
            if (this.hadExtraFrames.Count >= RING_SIZE) {
                bool wasFrame = this.hadExtraFrames.Dequeue();
                this.successFrames -= wasFrame ? 1 : 0;
            }

            this.successFrames += hasFrame ? 1 : 0;
            this.hadExtraFrames.Enqueue(hasFrame);

            if (this.hadExtraFrames.Count >= RING_SIZE) {
                var successRate = (float)this.successFrames / this.hadExtraFrames.Count;

                if (successRate < .05f) {
                    this.suggestedBufferSize++;
                    this.clearFrames();
                } else if (successRate == 1f) {
                    this.suggestedBufferSize = Math.Max(MIN_BUFFER_SIZE, this.suggestedBufferSize - 1);
                    this.clearFrames();
                }
            }
        }

        private void clearFrames() {
            this.hadExtraFrames.Clear();
            this.successFrames = 0;
        }

        public void reset() {
            this.suggestedBufferSize = MIN_BUFFER_SIZE;
            this.successFrames = 0;
            this.lastSeenPing = 0;
            this.hadExtraFrames.Clear();
        }
    }
}
