using System.Linq;
using Nick;
using Xunit;

namespace LanteRel.Tests
{
    /// <summary>The jobs of the online frame loop, each through the loaded plug-in and a match on the game stand-in.</summary>
    public class FrameLoopTests
    {
        [Fact]
        public void RollbackMatchRollsBackMispredictedFrames()
        {
            // The remote's buttons change from 1 to 2 at frame 100. Any displayed frame that ran
            // before its remote input was valid must be run again for the pos.x sum below to hold.
            var runner = Host.Match(100, f => f < 100 ? 1 : 2);

            Host.Play(runner, 300);

            int displayed = runner.SpawnedGame.NextFrameIndex;
            Assert.InRange(runner.DelaySpawnedGame.NextFrameIndex, 250, 300);
            Assert.InRange(displayed, 250, 300);
            // The confirmed game trails the polled frame by one less than the buffer; with a
            // buffer of 9 it is 8 frames behind polledNextFrame.
            Assert.Equal(runner.lastBuffer - 1, runner.polledNextFrame - runner.DelaySpawnedGame.NextFrameIndex);
            // Each stub frame adds the agent's buttons to pos.x. With 280 displayed frames, for
            // example, the expected value is 100 * 1 + 180 * 2 = 460.
            Assert.Equal(Enumerable.Range(0, displayed).Sum(f => f < 100 ? 1 : 2), runner.SpawnedGame.agents[1].pos.x);
        }

        [Fact]
        public void ClockSyncHoldsBackPolledFramesForALatePeer()
        {
            var runner = Host.Match(100);
            // At ping 100 the stub makes frame f's remote input valid on pump f + ceil(50 * 60 /
            // 1000) = f + 3. The 8 late frames push that to f + 11.
            runner.remote.lateFrames = 8;

            Host.Play(runner, 600);

            // The plug-in must poll 6 to 10 fewer frames than the 600 calls, holding back rather
            // than running ahead of the late peer.
            Assert.InRange(600 - runner.polledNextFrame, 6, 10);
            Assert.InRange(runner.polledNextFrame - runner.bfr.LastValidFrame(1), 3, 4);
        }

        [Fact]
        public void LockstepMatchAdvancesOnlyTheConfirmedGame()
        {
            var runner = Host.Match(100);
            runner.enableRollbacks = false;

            Host.Play(runner, 300);

            Assert.InRange(runner.DelaySpawnedGame.NextFrameIndex, 250, 300);
            Assert.Equal(0, runner.SpawnedGame.NextFrameIndex);
            // The buffer follows the ping high-water mark; with bigPing at 100 it is 100 / 16 + 3
            // = 9 frames.
            Assert.Equal(runner.bigPing / 16 + 3, runner.lastBuffer);
            Assert.Equal(runner.lastBuffer - 1, runner.polledNextFrame - runner.DelaySpawnedGame.NextFrameIndex);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MatchEndsWhenTheModeIsDoneOrAPlayerDisconnects(bool rollbacks)
        {
            var done = Host.Match(100);
            done.enableRollbacks = rollbacks;
            // The stub GameMode reports done once the game's NextFrameIndex reaches 200.
            done.mode.matchFrames = 200;
            Host.Play(done, 1000);
            Assert.True(done.gameEndCalled);
            Assert.Equal(GameRunner.EndMode.NormalMode, done.endMode);
            // Exactly 200 means no confirmed frame runs after the mode is done.
            Assert.Equal(200, done.DelaySpawnedGame.NextFrameIndex);

            var dropped = Host.Match(100);
            dropped.enableRollbacks = rollbacks;
            Host.Play(dropped, 100);
            // The error goes in mid-match, after 100 calls; GetErrors hands this same list to the
            // plug-in.
            dropped.remote.errors.Add(new OnlineRemoteInput.PlayerError(1, OnlineRemoteInput.Error.PlayerDisconnected));
            // The disconnect must end the match within 1 to 16 further calls, as a terminate
            // carrying the stub's text for the error.
            Assert.InRange(Host.Play(dropped, 1000), 1, 16);
            Assert.Equal(GameRunner.EndMode.TerminateMode, dropped.endMode);
            Assert.Equal(OnlineGameRunner.InterpretOnlineError(OnlineRemoteInput.Error.PlayerDisconnected), dropped.endReason);
        }

        [Fact]
        public void GameLoopAuditPrintsOnlyWhenItTimedFrames()
        {
            var lockstep = Host.Match(100);
            lockstep.enableRollbacks = false;
            lockstep.mode.matchFrames = 400;
            Assert.DoesNotContain("Average frame time", Host.Output(() => Host.Play(lockstep, 1000)));

            var rollback = Host.Match(100);
            rollback.mode.matchFrames = 400;
            int calls = 0;
            var output = Host.Output(() => calls = Host.Play(rollback, 1000));
            Assert.Contains("Average frame time: ", output);
            Assert.Contains("Projected clock sync error: ", output);
            // Only calls - 300 frames are counted, since FrameWatcher skips its first 300 logged
            // frames. A punctual peer should need no delays or skips.
            Assert.Contains($"Total net clock sync corrections: 0 delays and 0 skips across {calls - 300} frames", output);
        }

        [Fact]
        public void LowLatencyModeWidensTheRollbackWindow()
        {
            var plugin = Host.Load();
            try
            {
                plugin.ExtraRollbackFrames.Value = 5;
                var runner = Host.Match(100);
                Host.Play(runner, 1);
                // With low latency mode on, the extra frames add to the stub's default window: 6 +
                // 5 = 11.
                Assert.Equal(11, runner.rollbackMaxFrames);

                plugin.LowLatencyMode.Value = false;
                runner = Host.Match(100);
                Host.Play(runner, 1);
                // With it off, the window stays at the stub's 6 despite the 5 extra frames.
                Assert.Equal(6, runner.rollbackMaxFrames);
            }
            finally
            {
                plugin.ExtraRollbackFrames.Value = 3;
                plugin.LowLatencyMode.Value = true;
            }
        }

        [Fact]
        public void InputDelayHoldsTheDisplayedGameBehindThePolledOne()
        {
            var plugin = Host.Load();
            var runner = Host.Match(150);
            // The first 250 calls let the input delay settle before the gap is checked on each of
            // the next 100 calls.
            Host.Play(runner, 250);
            for (int i = 0; i < 100; i++)
            {
                Host.Play(runner, 1);
                // A gap of 3 is what FrameDelayDecider gives for 150 in the DeciderTests.
                Assert.Equal(3, runner.polledNextFrame - runner.SpawnedGame.NextFrameIndex);
            }

            try
            {
                plugin.AddInputDelay.Value = false;
                runner = Host.Match(150);
                Host.Play(runner, 350);
                // With AddInputDelay off the decider gives 0, so the displayed game keeps pace
                // with the polled frame.
                Assert.Equal(0, runner.polledNextFrame - runner.SpawnedGame.NextFrameIndex);
            }
            finally
            {
                plugin.AddInputDelay.Value = true;
            }
        }

        [Fact]
        public void NewMatchStartsFromItsOwnInputDelay()
        {
            // A match at 50 is played first, so any delay carried over from it would show in the
            // next match.
            Host.Play(Host.Match(50), 300);
            var runner = Host.Match(200);

            Host.Play(runner, 260);

            // The gap must be 4, the delay this match reaches at 200, not one left over from the
            // earlier match.
            Assert.Equal(4, runner.polledNextFrame - runner.SpawnedGame.NextFrameIndex);
        }

        [Fact]
        public void BufferStatusReportsEachFrameInputDelayFramesBack()
        {
            var runner = Host.Match(150);
            Host.Play(runner, 300);
            int lastRemote = runner.bfr.LastValidFrame(1);

            var status = runner.bfr.GetBufferStatus(lastRemote - 5, 10);

            // With 3 frames of delay, bit k reports frame lastRemote - 8 + k: valid up to k = 8.
            Assert.Equal(0x1FFu, status.playerHasFrames1 & 0x3FFu);

            // This buffer is outside any match: player 0 has valid frames 0 to 9 and player 1 has
            // none, so HighestValidFrame is 9.
            var buffer = new OnlineInputBuffer(2);
            for (int frame = 0; frame < 10; frame++) buffer.ValidInputFrame(0, frame, default);
            // The range is 9 - 2 + 1 = 8, which is above minRange 3.
            Assert.Equal(8, buffer.GetBufferStatus(2, 3).range); // up to the highest valid frame
            // The range would be 9 - 8 + 1 = 2, so minRange 5 wins.
            Assert.Equal(5, buffer.GetBufferStatus(8, 5).range); // but never below minRange
            Assert.Equal(0xFu, buffer.GetBufferStatus(0, 4).playerHasFrames0 & 0xFu); // frames before 0 read frame 0
            Assert.Equal(0u, buffer.GetBufferStatus(0, 4).playerHasFrames1);
        }

        [Fact]
        public void PingHighWaterMarkDecaysEveryThirdFrameAndRisesAtOnce()
        {
            var runner = Host.Match(0);
            // The mark is set above the ping so that only decay moves it. Two calls leave it at
            // 450 and the third takes it to 435.
            runner.bigPing = 450;
            Host.Play(runner, 2);
            Assert.Equal(450, runner.bigPing);
            Host.Play(runner, 1);
            Assert.Equal(435, runner.bigPing);

            runner.bigPing = 150;
            // From 150, one decay step within three calls gives 147.
            Host.Play(runner, 3);
            Assert.Equal(147, runner.bigPing);

            // A ping above the mark lifts it to 300 on the very next call.
            runner.remote.pingMs = 300;
            Host.Play(runner, 1);
            Assert.Equal(300, runner.bigPing);
        }

        [Fact]
        public void AKeyboardThatDroppedOutIsReassigned()
        {
            var runner = Host.Match(100);
            var keyboard = runner.localctrls[0];
            // The stub's ReassignController copies type and held into a newly registered
            // controller, so the 3 held here should survive the swap.
            keyboard.held = 3;
            Controllers.Drop(keyboard);

            Host.Play(runner, 1);

            Assert.NotSame(keyboard, runner.localctrls[0]);
            Assert.True(Controllers.ControllerRegistered(runner.localctrls[0]));
            // The first input sent to the peer carries the copied buttons, so the replacement was
            // polled in the same call.
            Assert.Equal(3, runner.remote.sent[0].state.buttons);

            var gamepad = runner.localctrls[0];
            // The controller is made a gamepad before it drops out, and it must stay in place
            // rather than be replaced.
            gamepad.type = GameController.ctrlType.Gamepad;
            Controllers.Drop(gamepad);
            Host.Play(runner, 1);
            Assert.Same(gamepad, runner.localctrls[0]);
        }
    }
}
