/*
 * Measures game-loop timing. logFrame is called once per frame and ignores the first 299 calls as
 * warm-up. It starts a Stopwatch on call 300; after that, each call adds the time since the
 * previous call to a running total and updates the min and max. logFrameDelay and logFrameSkip
 * count corrections only after warm-up. debugLogOutput reports the average, min, max and
 * correction counts when LogGameLoopTimer is on. reset clears every counter and stops and resets
 * the stopwatch.
 */
using System.Diagnostics;

namespace LanteRel {
    class FrameWatcher {

        private const int OUTPUT_INTERVAL = 300;

        private const int START_FRAME = 300;
        private const double EXPECTED_FRAME_TIME = 1.0 / 60;
        private double frames;

        Stopwatch frameTimer = new Stopwatch();
        double max = double.MinValue;
        double min = double.MaxValue;
        double timeElapsedSeconds;
        int frameDelays;
        int frameSkips;

        public FrameWatcher() {
        }

        public void reset() {
            this.frames = 0;
            this.timeElapsedSeconds = 0;
            this.frameDelays = 0;
            this.frameSkips = 0;
            this.max = double.MinValue;
            this.min = double.MaxValue;
            this.frameTimer.Stop();
            this.frameTimer.Reset();
        }

        public void logFrame() {
            this.frames++;

            if (this.frames < START_FRAME) {
                return;
            }

            // On the start frame only the timer starts; no interval is recorded because there is
            // no earlier start to measure from.
            if (this.frames == START_FRAME) {
                this.frameTimer.Reset();
                this.frameTimer.Start();
                return;
            }

            // The timer is stopped, read, then reset and restarted, so each recorded value is the
            // time between two consecutive logFrame calls.
            this.frameTimer.Stop();
            double frameTimeSeconds = this.frameTimer.Elapsed.TotalSeconds;
            this.timeElapsedSeconds += frameTimeSeconds;

            if (this.min > frameTimeSeconds) {
                this.min = frameTimeSeconds;
            }
            
            if (this.max < frameTimeSeconds) {
                this.max = frameTimeSeconds;
            }
                
            this.frameTimer.Reset();
            this.frameTimer.Start();
        }

        public void logFrameDelay() {
            if (this.frames > START_FRAME) {
                this.frameDelays++;
            }
        }

        public void logFrameSkip() {
            if (this.frames > START_FRAME) {
                this.frameSkips++;
            }
        }

        public void debugLogOutput() {
            if (Plugin.Instance.LogGameLoopTimer.Value && this.frames > START_FRAME) {
                // framesPassed counts calls after the start frame; for example, frames 360 gives
                // 60 recorded intervals.
                var framesPassed = this.frames - START_FRAME;
                var averageTimePerFrame = timeElapsedSeconds / framesPassed;
                Plugin.LogInfo($"Average frame time: {timeElapsedSeconds / framesPassed * 1000}ms, max: {this.max * 1000}ms, min: {this.min * 1000}ms");

                var differenceFound = averageTimePerFrame - EXPECTED_FRAME_TIME;
                Plugin.LogInfo($"Projected clock sync error: {differenceFound * 60 * 60 / EXPECTED_FRAME_TIME} frames per minute");
                Plugin.LogInfo($"Total net clock sync corrections: {this.frameDelays} delays and {this.frameSkips} skips across {framesPassed} frames");
            }
        }
    }
}
