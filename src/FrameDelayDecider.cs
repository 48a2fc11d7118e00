/*
 * Chooses an input delay in frames and changes it slowly. recommendNow maps ping to 1 through 4,
 * but the stored delay moves by only one step after the recommendation has stayed above it, or
 * below it, for 240 consecutive calls. A value of -1 means unset, and the next call adopts the
 * recommendation outright. A ping drop of more than 16 ms paired with a lower recommendation also
 * resets the value to -1, so the delay falls at once. The parameterless overload reads the value
 * without updating it, clamping -1 to 0.
 */
using System;

namespace LanteRel {
    class FrameDelayDecider {
        private const int THRESHOLD = 240;
        private const int MAXIMUM_FRAME_DELAY = 4;
        private int suggestedDelayFrames;
        private int agreeingFrames;
        private int lastPingMs;

        public FrameDelayDecider() {
            this.reset();
        }

        /// <summary>
        /// Returns the current frame delay without updating it.
        /// </summary>
        /// <returns></returns>
        public int getSuggestedBuffer() {
            return Math.Max(0, this.suggestedDelayFrames);
        }

        public int getSuggestedBuffer(int pingMs) {
            if (!Plugin.Instance.AddInputDelay.Value) {
                return 0;
            }
            int suggestedNow = this.recommendNow(pingMs);

            if (suggestedNow < this.suggestedDelayFrames
                    && pingMs < this.lastPingMs - 16) {
                this.suggestedDelayFrames = -1;
            }

            this.lastPingMs = pingMs;

            if (this.suggestedDelayFrames == -1) {
                Plugin.LogDebug($"Setting the frame delay to {suggestedNow} due to {pingMs}");
                this.suggestedDelayFrames = suggestedNow;
                this.agreeingFrames = 0;

                return this.suggestedDelayFrames;
            }

            // agreeingFrames holds upward streaks as positive counts and downward streaks as
            // negative ones. A change of direction, or a recommendation equal to the current
            // value, resets it to 0.
            if (suggestedNow > this.suggestedDelayFrames && this.agreeingFrames >= 0) {
                this.agreeingFrames++;
            } else if(suggestedNow < this.suggestedDelayFrames && this.agreeingFrames <= 0) {
                this.agreeingFrames--;
            } else {
                this.agreeingFrames = 0;
            }

            if (this.agreeingFrames >= THRESHOLD) {
                Plugin.LogDebug($"Delay frames is now {suggestedNow}");
                this.suggestedDelayFrames++;
                this.agreeingFrames = 0;
            } else if (this.agreeingFrames <= -THRESHOLD) {
                Plugin.LogDebug($"Delay frames is now {suggestedNow}");
                this.suggestedDelayFrames = Math.Max(0 , this.suggestedDelayFrames - 1);
                this.agreeingFrames = 0;
            }
            return this.suggestedDelayFrames;
        }

        private int recommendNow(int pingMs) {
            // Example: ping 150 gives ceil(50/33)=2, plus 1 = 3. Any ping up to 100 ms gives 1,
            // and the result is capped at 4.
            return Math.Min(MAXIMUM_FRAME_DELAY, 1 + Math.Max(0, (int) Math.Ceiling((pingMs - 100d)/ 33d)));
        }

        public void reset() {
            this.suggestedDelayFrames = -1;
            this.agreeingFrames = 0;
        }
    }
}
