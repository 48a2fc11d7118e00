using System;
using Xunit;

namespace LanteRel.Tests
{
    /// <summary>The rules under the buffer, the input delay and the game loop audit.</summary>
    public class DeciderTests
    {
        static void Report(BufferDecider decider, int count, Func<int, bool> hasFrame)
        {
            for (int i = 0; i < count; i++) decider.reportFrameStatus(hasFrame(i));
        }

        [Fact]
        public void BufferDeciderLearnsFromFullWindows()
        {
            var decider = new BufferDecider();
            Assert.Equal(4, decider.getSuggestedBuffer(64)); // 2 learned + ceil(64 / 32)

            Report(decider, 179, i => false);
            Assert.Equal(4, decider.getSuggestedBuffer(64));
            Report(decider, 1, i => false);
            Assert.Equal(5, decider.getSuggestedBuffer(64)); // under 5% spare frames: grows

            Report(decider, 180, i => i % 2 == 0);
            Assert.Equal(5, decider.getSuggestedBuffer(64)); // in between: stays

            Report(decider, 180, i => true);
            Assert.Equal(4, decider.getSuggestedBuffer(64)); // all spare: shrinks
            Report(decider, 180, i => true);
            Assert.Equal(4, decider.getSuggestedBuffer(64)); // not below 2

            Report(decider, 179, i => false);
            decider.getSuggestedBuffer(81); // a move of 17 ms drops the window
            Report(decider, 1, i => false);
            Assert.Equal(5, decider.getSuggestedBuffer(81));

            Report(decider, 179, i => false);
            decider.getSuggestedBuffer(97); // a move of 16 ms keeps it
            Report(decider, 1, i => false);
            Assert.Equal(7, decider.getSuggestedBuffer(97));

            Assert.Equal(4, decider.getSuggestedBuffer(16)); // capped at 16 / 16 + 3
        }

        [Fact]
        public void FrameDelayDeciderMovesOnlyAfter240AgreeingCalls()
        {
            var plugin = Host.Load();
            var decider = new FrameDelayDecider();
            Assert.Equal(3, decider.getSuggestedBuffer(150)); // the first call applies at once

            for (int i = 0; i < 239; i++) Assert.Equal(3, decider.getSuggestedBuffer(250));
            Assert.Equal(3, decider.getSuggestedBuffer(150)); // a tie restarts the count
            for (int i = 0; i < 239; i++) Assert.Equal(3, decider.getSuggestedBuffer(250));
            Assert.Equal(4, decider.getSuggestedBuffer(250));

            Assert.Equal(1, decider.getSuggestedBuffer(100)); // a drop of more than 16 ms applies at once
            Assert.Equal(4, new FrameDelayDecider().getSuggestedBuffer(400)); // capped at 4

            try
            {
                plugin.AddInputDelay.Value = false;
                Assert.Equal(0, new FrameDelayDecider().getSuggestedBuffer(400));
            }
            finally
            {
                plugin.AddInputDelay.Value = true;
            }
        }

        [Fact]
        public void FrameWatcherCountsDelaysAndSkipsOnlyPastFrame300()
        {
            Host.Load();
            var watcher = new FrameWatcher();
            for (int i = 0; i < 300; i++) watcher.logFrame();
            watcher.logFrameDelay();
            watcher.logFrameSkip();
            watcher.logFrame();
            watcher.logFrameDelay();
            watcher.logFrameSkip();

            var output = Host.Output(watcher.debugLogOutput);

            Assert.Contains("Total net clock sync corrections: 1 delays and 1 skips across 1 frames", output);
        }
    }
}
