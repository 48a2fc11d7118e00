/*
 * Replaces the runner's per-frame online step with a Harmony prefix. Each call polls local
 * controllers, tracks a decaying ping high-water mark, sends local inputs, and advances a "delay"
 * game only on frames whose inputs are confirmed. The displayed game is then either rolled back to
 * the delay game's state and resimulated, or simply advanced on predicted remote inputs. Static
 * fields carry per-match state and are cleared when polledNextFrame is 0, so a new match must
 * start from frame 0. A second prefix replaces GetBufferStatus so that its frame mask is shifted
 * back by the frame delay decider's suggestion.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Nick;

namespace LanteRel.Patches
{
    /// <summary>
    /// The class-level attribute targets OnlineGameFrame, while the prefix method below carries its
    /// own attribute targeting OnlineGameFrameSanji.
    /// </summary>
    [HarmonyPatch(typeof(OnlineGameRunner), "OnlineGameFrame")]
    class OnlineGameRunner_OnlineGameFrame
    {
        /// <summary>
        /// Sentinel stored in OnlineGameRunner.sequentialBehindFrames. Once it is set, the behind
        /// counter is neither incremented nor reset, so it stays latched until the frame-0 reset.
        /// </summary>
        private const int CATCH_UP_ENABLED = -1;
        /// <summary>
        /// Allowed lead in frames beyond the ping-based expectation. At 100 ms ping,
        /// framesShouldBeAt is 50*60/1000 = 3, so framesAhead 4 gives 1 &gt; 0.6, and one local
        /// frame is held back on a progress call.
        /// </summary>
        private const float FRAME_ADVANTAGE_LIMIT = 0.6f;
        /// <summary>
        /// Number of consecutive polled frames spent clearly behind before the counter latches to
        /// CATCH_UP_ENABLED.
        /// </summary>
        private const int UNCORRECTED_FRAME_LIMIT = 128;
        /// <summary>
        /// Base rollback window used in low latency mode. It also caps stalledFrames.
        /// </summary>
        private const int DEFAULT_ROLLBACK_FRAMES = 6;

        /// <summary>
        /// These helpers are static, so they are shared by every runner and live across matches.
        /// Their reset() calls at frame 0 keep one match from leaking into the next.
        /// </summary>
        static FrameWatcher frameWatcher = new FrameWatcher();
        static BufferDecider bufferDecider = new BufferDecider();

        static FrameDelayDecider frameDelayDecider = new FrameDelayDecider();

        /// <summary>
        /// Both lists are only created in the frame-0 reset. trackFx and removeUntrackedFx expect
        /// that reset to have run first.
        /// </summary>
        static List<GameFX> trackedFx;
        static List<FXHandler.DelayFX> trackedDelayFX;

        /// <summary>
        /// Countdown of local frames to skip polling. Setting it to 1 blocks the polling block
        /// once, and the decrement after that block brings it back to 0 in the same call.
        /// </summary>
        static int delayFrames = 0;

        static int lastSeenSpawnedGameFrame = 0;

        /// <summary>
        /// Returning false makes Harmony skip the original method, so this body is the whole frame
        /// step.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(OnlineGameRunner), "OnlineGameFrameSanji")]
        static bool OnlineGameFrameSanji(OnlineGameRunner __instance, bool paused)
        {
            // polledNextFrame is 0 only before any local input frame has been sent, which is taken
            // as the start of a match.
            if (__instance.polledNextFrame == 0)
            {
                trackedFx = new List<GameFX>();
                trackedDelayFX = new List<FXHandler.DelayFX>();
                frameWatcher.reset();
                bufferDecider.reset();
                frameDelayDecider.reset();
                delayFrames = 0;
                lastSeenSpawnedGameFrame = 0;

                OnlineGameRunner.sequentialBehindFrames = 0;
                OnlineGameRunner.stalledFrames = 0;
                OnlineGameRunner.lastSeenFrame = -1;
                OnlineGameRunner.realtimeFrames = 0;
                if (Plugin.Instance.LowLatencyMode.Value)
                {
                    // Outside low latency mode, rollbackMaxFrames keeps whatever value the runner
                    // already had.
                    __instance.rollbackMaxFrames = DEFAULT_ROLLBACK_FRAMES + Plugin.Instance.ExtraRollbackFrames.Value;
                }
            }
            // Polling into the game state
            int lastLocalControllerIndex = -1;
            // Local slots holding null belong to remote players. Only non-null slots are polled
            // here.
            for (int playerindex = 0; playerindex <= __instance.localctrls.Count - 1; playerindex++)
            {
                GameController gamecontroller = __instance.localctrls[playerindex];
                if (gamecontroller != null)
                {
                    if (gamecontroller.PluggedIn)
                    {
                        if (gamecontroller.type == GameController.ctrlType.PCKeyboard ||
                            gamecontroller.type == GameController.ctrlType.PCKeyboard2 ||
                            gamecontroller.type == GameController.ctrlType.PCKeyboard3)
                        {
                            // Keyboards can unplug themselves randomly
                            if (!Controllers.ControllerRegistered(gamecontroller))
                            {
                                // The replacement controller is written back into localctrls, so
                                // later code in this call and in later calls uses it.
                                gamecontroller = Controllers.ReassignController(gamecontroller);
                                __instance.localctrls[playerindex] = gamecontroller;
                            }
                        }
                    }

                    // The state is read out, reset or polled, and then stored back into the same
                    // slot.
                    var state = __instance.localInputState[playerindex];

                    // While paused, the state is blanked instead of polled, so blank input is what
                    // gets sent.
                    if (paused)
                    {
                        state.reset();
                    }
                    else
                    {
                        gamecontroller.PollIntoState(ref state);
                    }

                    __instance.localInputState[playerindex] = state;

                    // This ends as the highest non-null local slot index, or -1 with no local
                    // players. It staggers the progress-send timing below.
                    if (lastLocalControllerIndex < playerindex)
                    {
                        lastLocalControllerIndex = playerindex;
                    }
                }
            }

            // We calculate the highest ping seen this second
            int currentHighestIncomingPing = __instance.remote.GetHighestPingMS();

            // Slowly drift down the high-water mark
            __instance.reduceBigPingInterval++;
            // Every third call, bigPing decays by tier: it is first clamped to 450, and each
            // threshold it still exceeds subtracts more. For example, 500 becomes 450, then 445,
            // 441, 438, 436 and finally 435.
            if (__instance.reduceBigPingInterval >= 3)
            {
                if (__instance.bigPing > 450)
                {
                    __instance.bigPing = 450;
                }
                if (__instance.bigPing > 400)
                {
                    __instance.bigPing -= 5;
                }
                if (__instance.bigPing > 300)
                {
                    __instance.bigPing -= 4;
                }
                if (__instance.bigPing > 200)
                {
                    __instance.bigPing -= 3;
                }
                if (__instance.bigPing > 100)
                {
                    __instance.bigPing -= 2;
                }
                __instance.bigPing--;
                __instance.reduceBigPingInterval = 0;
            }
            // A higher current ping raises the mark at once, so the mark rises instantly and falls
            // slowly.
            if (currentHighestIncomingPing > __instance.bigPing)
            {
                __instance.bigPing = currentHighestIncomingPing;
            }

            // Without rollbacks the buffer comes from bigPing. For example, bigPing 160 gives
            // 160/16 + 3 = 13 frames.
            int bufferFrames = __instance.enableRollbacks ? bufferDecider.getSuggestedBuffer(currentHighestIncomingPing) : __instance.bigPing / 16 + 3;
            __instance.lastBuffer = bufferFrames;

            if (__instance.enableRollbacks)
            {
                frameWatcher.logFrame();
                // True on one call in 16, offset by three times the last local slot index. During
                // the first 180 polled frames it is also true on one call in 5. Only on these
                // calls can a delay frame be inserted. For example, realtimeFrames 13 with slot 1
                // gives 16 % 16 == 0.
                bool sendALocalFrameForProgress =
                    ((OnlineGameRunner.realtimeFrames + 3 * lastLocalControllerIndex) % 16 == 0) ||
                    ((__instance.polledNextFrame < 180) && ((OnlineGameRunner.realtimeFrames + lastLocalControllerIndex) % 5 == 0));
                // Expected lead equals the one-way latency in 60 Hz frames: half the ping in
                // milliseconds, times 60/1000.
                float framesShouldBeAt = ((float)currentHighestIncomingPing / 2f) * 60f / 1000f;
                OnlineGameRunner.realtimeFrames++;

                // Becomes the lowest LastValidFrame over remote slots. It stays int.MaxValue when
                // every slot is local.
                int lastValidInputFrame = int.MaxValue;

                // Received remote input is pumped into bfr before it is read, so
                // lastValidInputFrame reflects this call's packets.
                __instance.remote.PumpInput(__instance.bfr);
                for (int playerindex = 0; playerindex <= __instance.localctrls.Count - 1; playerindex++)
                {
                    if (__instance.localctrls[playerindex] == null)
                    {
                        int lvf = __instance.bfr.LastValidFrame(playerindex);
                        if (lvf < lastValidInputFrame)
                        {
                            lastValidInputFrame = lvf;
                        }
                    }
                }
                // stalledFrames counts calls in which the remote made no progress, capped at 6. It
                // is subtracted from the lead so that a stalled peer is not read as us running
                // ahead.
                if (lastValidInputFrame > OnlineGameRunner.lastSeenFrame)
                {
                    OnlineGameRunner.lastSeenFrame = lastValidInputFrame;
                    OnlineGameRunner.stalledFrames = 0;
                }
                else
                {
                    OnlineGameRunner.stalledFrames = Math.Min(DEFAULT_ROLLBACK_FRAMES, OnlineGameRunner.stalledFrames + 1);
                }

                // For example, polled 20, remote valid up to 15 and stalled 1 give framesAhead =
                // 4.
                int framesAhead = (__instance.polledNextFrame - lastValidInputFrame) - OnlineGameRunner.stalledFrames;

                if (sendALocalFrameForProgress && framesAhead - framesShouldBeAt > FRAME_ADVANTAGE_LIMIT)
                {
                    Plugin.LogDebug($"Frames ahead: {framesAhead} on a {currentHighestIncomingPing} ping when {framesShouldBeAt} expected, delaying frame {__instance.polledNextFrame}");
                    // Only progress calls may throttle, which spreads the one-frame stalls out
                    // over time.
                    delayFrames = 1;
                }

                // Budget of simulated frames for this call, shared between the delay loop (which
                // stops while 1 remains) and the displayed-game loops.
                int framesOnDisplayedGame = __instance.rollbackMaxFrames;
                int delayNextFrame = __instance.DelaySpawnedGame.NextFrameIndex;
                int spawnedNextFrame = __instance.SpawnedGame.NextFrameIndex;

                // Local input may run at most max(buffer, rollback window) frames past the delay
                // game's next frame.
                if (delayFrames <= 0 && __instance.polledNextFrame < delayNextFrame + Math.Max(bufferFrames, __instance.rollbackMaxFrames))
                {
                    // Delay catch-up if we are behind
                    if (framesAhead - framesShouldBeAt < -1.6f &&
                        OnlineGameRunner.sequentialBehindFrames != CATCH_UP_ENABLED)
                    {
                        // The counter grows only while at least 1.6 frames behind the expected
                        // lead. Otherwise it is cleared, unless it has already latched.
                        OnlineGameRunner.sequentialBehindFrames++;
                    }
                    else if (OnlineGameRunner.sequentialBehindFrames < UNCORRECTED_FRAME_LIMIT &&
                        OnlineGameRunner.sequentialBehindFrames != CATCH_UP_ENABLED)
                    {
                        OnlineGameRunner.sequentialBehindFrames = 0;
                    }

                    // After 128 consecutive behind frames the counter latches, and the branches
                    // above leave it alone from then on.
                    if (OnlineGameRunner.sequentialBehindFrames >= UNCORRECTED_FRAME_LIMIT)
                    {
                        OnlineGameRunner.sequentialBehindFrames = CATCH_UP_ENABLED;
                    }

                    bool doubleOnly = false;

                    // Process inputs
                    for (int playerindex = 0; playerindex <= __instance.localctrls.Count - 1; playerindex++)
                    {
                        if (__instance.localctrls[playerindex] != null)
                        {
                            var state = __instance.localInputState[playerindex];
                            GameInputState.StateP2P framestate = state.GetP2P();
                            // The same input is sent to peers and recorded as valid locally under
                            // the same frame index, so both sides simulate it at that frame.
                            __instance.remote.SendInputToAllPlayers(playerindex, __instance.polledNextFrame, framestate);
                            __instance.bfr.ValidInputFrame(playerindex, __instance.polledNextFrame, framestate);
                            if (!doubleOnly)
                            {
                                state.reset(); // to not mess up double-input-sends
                                __instance.localInputState[playerindex] = state;
                            }
                        }
                    }
                    // Each local frame consumes one polledNextFrame, which is the index the next
                    // input will be sent under.
                    __instance.polledNextFrame++;

                    if (doubleOnly)
                    {
                        Plugin.LogDebug($"Frames ahead: {framesAhead} on a {currentHighestIncomingPing} ping when {framesShouldBeAt} expected, doubling frame {__instance.polledNextFrame}");
                        frameWatcher.logFrameSkip();
                        for (int playerindex = 0; playerindex <= __instance.localctrls.Count - 1; playerindex++)
                        {
                            if (__instance.localctrls[playerindex] != null)
                            {
                                var state = __instance.localInputState[playerindex];
                                GameInputState.StateP2P framestate = state.GetP2P();
                                __instance.remote.SendInputToAllPlayers(playerindex, __instance.polledNextFrame, framestate);
                                __instance.bfr.ValidInputFrame(playerindex, __instance.polledNextFrame, framestate);

                                state.reset();
                                __instance.localInputState[playerindex] = state;
                            }
                        }
                        __instance.polledNextFrame++;
                    }
                }

                // Runs whether or not polling was skipped, so a delay set this call is consumed
                // this call.
                if (delayFrames > 0)
                {
                    frameWatcher.logFrameDelay();
                    delayFrames--;
                }
                // maxValidFrame bounds how far the empty-input fill below may reach.
                int maxValidFrame = __instance.bfr.HighestFrame();
                bool resync = false;
                bool repredict = false;

                // We know this will return empty frames, because we basically never predict empty
                __instance.bfr.PretendValidEmptyFramesOnPredictedOrMissing(__instance.fillWithEmptyInput, maxValidFrame);

                // The loop below advances the delay game one frame at a time. It stops at
                // polledNextFrame minus bufferFrames, while budget remains above 1, and only on
                // frames where every player's input is valid. With polled 30 and buffer 4, it can
                // reach frame 26.
                int resyncFrame = -1;
                // Advance the delay game
                for (; delayNextFrame <= __instance.polledNextFrame - bufferFrames && framesOnDisplayedGame > 1 && __instance.bfr.AllValid(delayNextFrame); delayNextFrame++)
                {
                    // A local desync gets attributed to the frame just before now
                    if (__instance.DesyncOnFrame(delayNextFrame - 1))
                    {
                        // The sound handover runs only on the first desync found in this call.
                        // Later desyncs in the same loop only re-enable delay game sound.
                        if (!repredict)
                        {
                            Plugin.LogDebug($"Delayed game detected a desync on frame {delayNextFrame - 1}, adjusting sound");

                            // Sounds already played by the displayed game are moved to the delay
                            // game, which becomes the audible source from this point.
                            __instance.SpawnedGame.sfxhandler.MovePlayedSounds(__instance.DelaySpawnedGame.sfxhandler);

                            // Stop dups
                            __instance.DelaySpawnedGame.sfxhandler.RemovePlayedSoundsBeforeFrame(delayNextFrame);

                            // We're replacing our sounds with our delayed-game sounds.
                            // We don't want to mix sounds in this case, as it causes massive doubling
                            __instance.DelaySpawnedGame.sfxhandler.blockDuplicateSource = true;
                        }
                        repredict = true;
                        __instance.DelaySpawnedGame.sfxhandler.mute = false;
                        // Keeps the earliest desync frame seen during this call.
                        if (resyncFrame == -1)
                        {
                            resyncFrame = delayNextFrame - 1;
                        }
                        GameSFX.ClearPlaybackBlocking();
                    }

                    // Delay controllers take confirmed input from bfr for the exact frame being
                    // simulated.
                    for (int playerindex = __instance.delayctrls.Count - 1; playerindex > -1; playerindex--)
                    {
                        __instance.delayctrls[playerindex].pollsis.FromP2P(__instance.bfr.GetInputState(playerindex, delayNextFrame));
                    }

                    // The delay game follows the control permission of the spawned mode.
                    __instance.DelaySpawnedGame.allowControl = __instance.SpawnedMode.AllowControl;
                    __instance.DelaySpawnedGame.OnlineDoFrameStoreFXDT(1f);

                    // Each confirmed frame uses one unit of the shared budget.
                    framesOnDisplayedGame--;
                    __instance.SpawnedMode.UpdateMode(__instance, __instance.DelaySpawnedGame);
                    // The match end is decided on the confirmed game. The break skips the loop
                    // increment, so delayNextFrame stays on the final frame.
                    if (__instance.SpawnedMode.Done(__instance, __instance.DelaySpawnedGame))
                    {
                        frameWatcher.debugLogOutput();

                        // The displayed game takes the delay game's FX before the end is called,
                        // so the end shows confirmed effects.
                        __instance.SpawnedGame.TakeSpawnedFXSafelyFrom(__instance.DelaySpawnedGame);
                        __instance.CallGameEndOnce();
                        __instance.DelaySpawnedGame.gameEnded = true;

                        __instance.ui.UpdateUI();
                        break;
                    }
                    __instance.ui.UpdateUI();
                    // The sync image for this frame is recorded from the delay game; the
                    // displayed-game loops record their own frames with false.
                    __instance.SetSyncImage(delayNextFrame, __instance.GetSync(__instance.DelaySpawnedGame), true);
                }

                // Give the resim a pass
                if (framesOnDisplayedGame != __instance.rollbackMaxFrames && __instance.DesyncOnFrame(delayNextFrame - 1))
                {
                    // Reached only when the delay game advanced this call and the last frame it
                    // simulated shows a desync. Setting resync forces the rollback below.
                    Plugin.LogDebug($"Last frame desync on frame {delayNextFrame - 1}");
                    resync = true;
                }

                // Check for a lookahead desync?
                if (!resync && (__instance.NeedsResync()))
                {
                    // Routed through wantRollback, so the flag handling just below turns it into a
                    // resync on this same call.
                    Plugin.LogDebug($"Surprise resync on frame {delayNextFrame - 1}");
                    __instance.wantRollback = true;
                }

                // wantRollback can also carry over from an earlier call, where it is set after 60
                // frames without rollback. It is consumed once here.
                if (__instance.wantRollback)
                {
                    resync = true;
                    __instance.wantRollback = false;
                }

                // Adjust rollback frames
                if (__instance.internal_frames > 300)
                {
                    // After 300 internal frames, reports whether the next delay frame already has
                    // all its inputs. This is the feedback the buffer suggestion is based on.
                    bufferDecider.reportFrameStatus(__instance.bfr.AllValid(delayNextFrame));
                }

                // Stays 0 for the first 240 internal frames, then takes the decider's suggestion.
                // The displayed game is not simulated past polledNextFrame minus this value.
                int inputDelayFrames = 0;
                if (__instance.internal_frames > 240)
                {
                    inputDelayFrames = frameDelayDecider.getSuggestedBuffer(currentHighestIncomingPing);
                }

                if (resync)
                {
                    // The rollback restores the displayed game from the confirmed delay game, then
                    // resimulates forward.
                    __instance.ClearRSI();

                    __instance.framesWithoutRollback = 0;
                    __instance.DelaySpawnedGame.sfxhandler.mute = true;
                    __instance.DelaySpawnedGame.sfxhandler.blockDuplicateSource = false;

                    // Number of frames the displayed game was ahead, clamped at 0. For example,
                    // spawned 40 and delay 35 give 5 input-buffer frames to rewind.
                    int maxRewindCount = spawnedNextFrame - delayNextFrame;
                    maxRewindCount = maxRewindCount < 0 ? 0 : maxRewindCount;

                    __instance.SpawnedGame.boneLerpRollback = 0;
                    __instance.SpawnedGame.CopyState(__instance.DelaySpawnedGame);
                    // The old frame position is kept so that resimulation never runs past where
                    // the displayed game already was.
                    int spawnedLastFrame = spawnedNextFrame;

                    spawnedNextFrame = delayNextFrame;
                    __instance.SpawnedGame.RewindInputBuffers(maxRewindCount);
                    __instance.SpawnedGame.CopyInputBuffers(__instance.DelaySpawnedGame);

                    // Delay game FX replace the displayed game's FX to match the restored state.
                    __instance.SpawnedGame.TakeSpawnedFXFrom(__instance.DelaySpawnedGame);

                    // Sounds move back to the displayed game, which becomes the audible source
                    // again. Blocking duplicate sources stops replayed frames from retriggering
                    // them.
                    __instance.DelaySpawnedGame.sfxhandler.MovePlayedSounds(__instance.SpawnedGame.sfxhandler);

                    // Stop rollback dups
                    __instance.SpawnedGame.sfxhandler.blockDuplicateSource = true;

                    for (int playerindex = 0, playercount = __instance.localctrls.Count; playerindex < playercount; playerindex++)
                    {
                        // For each remote slot, every frame from the rollback point up to the last
                        // polled frame gets a prediction built from that player's latest valid
                        // input.
                        if (__instance.localctrls[playerindex] == null)
                        {
                            GameInputState.StateP2P lastStateSeen = __instance.bfr.GetInputState(playerindex, __instance.bfr.LastValidFrame(playerindex));
                            for (int frame = delayNextFrame; frame < __instance.polledNextFrame; frame++)
                            {
                                __instance.bfr.PredictInputFrame(playerindex, frame, lastStateSeen);
                            }
                        }
                    }

                    // Resimulation is bounded by the remaining budget, the old displayed frame,
                    // polledNextFrame minus input delay, and the delay frame plus the rollback
                    // window. With delay 35 and window 6, it stops before frame 41.
                    for (; framesOnDisplayedGame > 0 && spawnedNextFrame <= spawnedLastFrame && spawnedNextFrame < __instance.polledNextFrame - inputDelayFrames && spawnedNextFrame < delayNextFrame + __instance.rollbackMaxFrames; framesOnDisplayedGame--)
                    {
                        for (int playerindex = __instance.ctrls.Count - 1; playerindex > -1; playerindex--)
                        {
                            __instance.ctrls[playerindex].pollsis.FromP2P(__instance.bfr.GetInputState(playerindex, spawnedNextFrame));
                        }

                        __instance.SpawnedGame.allowControl = __instance.DelaySpawnedGame.allowControl;
                        __instance.SpawnedGame.OnlineDoFrameStoreFXDT(1f);

                        __instance.mode.UpdateMode(__instance, __instance.SpawnedGame);
                        __instance.SetSyncImage(spawnedNextFrame, __instance.GetSync(__instance.SpawnedGame), false);
                        spawnedNextFrame++;
                        // Counts resimulated frames from 0 for RollbackLerpPositions.
                        __instance.SpawnedGame.boneLerpRollback++;
                    }

                    // Duplicate blocking is lifted once resimulation is done, so new frames play
                    // sound normally.
                    __instance.SpawnedGame.sfxhandler.blockDuplicateSource = false;
                    __instance.SpawnedGame.OnlineUpdateStoredDT();
                    __instance.SpawnedGame.RollbackLerpPositions();
                    // For frameskipping, we really don't want to hook into the rendering code
                    __instance.SpawnedGame.OnlineUpdateCamera();
                }
                else
                {
                    // No rollback. Just advance the game now
                    __instance.spawnedGame.TakeSpawnedFXSafelyFrom(__instance.delaySpawnedGame);
                    // Restores the positions before stepping, since no rollback happened this
                    // call.
                    __instance.spawnedGame.RollbackRestorePositions();
                    // Same bounds as the rollback loop, minus the old-frame limit. Before each
                    // frame, remote slots get a prediction for that frame from their latest valid
                    // input.
                    while (framesOnDisplayedGame > 0 && spawnedNextFrame < __instance.polledNextFrame - inputDelayFrames && spawnedNextFrame < delayNextFrame + __instance.rollbackMaxFrames)
                    {
                        for (int playerindex = 0, playercount = __instance.localctrls.Count; playerindex < playercount; playerindex++)
                        {
                            if (__instance.localctrls[playerindex] == null)
                            {
                                var data = __instance.bfr.GetInputState(playerindex, __instance.bfr.LastValidFrame(playerindex));
                                __instance.bfr.PredictInputFrame(playerindex, spawnedNextFrame, data);
                            }
                        }
                        for (int playerindex = __instance.ctrls.Count - 1; playerindex > -1; playerindex--)
                        {
                            __instance.ctrls[playerindex].pollsis.FromP2P(__instance.bfr.GetInputState(playerindex, spawnedNextFrame));
                        }
                        __instance.spawnedGame.allowControl = __instance.delaySpawnedGame.allowControl;
                        __instance.spawnedGame.OnlineDoFrameStoreFXDT(1f);
                        __instance.mode.UpdateMode(__instance, __instance.spawnedGame);
                        framesOnDisplayedGame--;
                        __instance.SetSyncImage(spawnedNextFrame, __instance.GetSync(__instance.spawnedGame), false);
                        spawnedNextFrame++;
                        // Counts frames advanced purely on prediction since the last rollback.
                        __instance.framesWithoutRollback++;
                    }
                    __instance.spawnedGame.OnlineUpdateStoredDT();
                    __instance.spawnedGame.RollbackLerpPositions();
                    // For frameskipping, we really don't want to hook into the rendering code
                    __instance.spawnedGame.OnlineUpdateCamera();
                    // After more than 60 predicted frames in a row, the next call performs a
                    // rollback to the confirmed state.
                    if (__instance.framesWithoutRollback > 60)
                    {
                        __instance.wantRollback = true;
                    }
                }

                // Errors are checked every 16 internal frames. The first one that is not an
                // allowed disconnect ends the match in terminate mode, and the break stops the
                // scan there.
                if ((__instance.internal_frames % 16) == 0)
                {
                    foreach (OnlineRemoteInput.PlayerError pe in __instance.remote.GetErrors())
                    {
                        if (pe.err != OnlineRemoteInput.Error.NoError)
                        {
                            if (pe.err != OnlineRemoteInput.Error.PlayerDisconnected || !__instance.PlayerDisconnectIsAllowed(pe.playerIndex))
                            {
                                frameWatcher.debugLogOutput();
                                __instance.CallGameEndOnce(GameRunner.EndMode.TerminateMode, OnlineGameRunner.InterpretOnlineError(pe.err));
                                break;
                            }
                        }
                    }
                }

                if (__instance.delaySpawnedMode != null && framesOnDisplayedGame != __instance.rollbackMaxFrames && __instance._localplayermask > 0)
                {
                    var allowControlDelayed = __instance.delaySpawnedMode.AllowControl;
                }
            }
            else
            {
                // No rollback at all

                int framesOnDisplayedGame = __instance.rollbackMaxFrames;
                // In this branch only the delay game is stepped and displayed, with input held
                // back by bufferFrames.
                int delayNextFrame = __instance.DelaySpawnedGame.NextFrameIndex;

                // Local input may run at most bufferFrames past the delay game's next frame.
                if (__instance.polledNextFrame < delayNextFrame + bufferFrames)
                {
                    // Process inputs
                    for (int playerindex = 0; playerindex <= __instance.localctrls.Count - 1; playerindex++)
                    {
                        if (__instance.localctrls[playerindex] != null)
                        {
                            var state = __instance.localInputState[playerindex];
                            GameInputState.StateP2P framestate = state.GetP2P();
                            __instance.remote.SendInputToAllPlayers(playerindex, __instance.polledNextFrame, framestate);
                            __instance.bfr.ValidInputFrame(playerindex, __instance.polledNextFrame, framestate);
                            state.reset();

                            __instance.localInputState[playerindex] = state;
                        }
                    }
                    __instance.polledNextFrame++;
                }
                // This branch pumps remote input after sending local input, while the rollback
                // branch pumps before.
                __instance.remote.PumpInput(__instance.bfr);

                int maxValidFrame = __instance.bfr.HighestFrame();

                // We know this will return empty frames, because we basically never predict empty
                __instance.bfr.PretendValidEmptyFramesOnPredictedOrMissing(__instance.fillWithEmptyInput, maxValidFrame);
                // NB: DELAYED GAME IS THE TRUE GAME
                for (; framesOnDisplayedGame > 0 && delayNextFrame <= __instance.polledNextFrame - bufferFrames && __instance.bfr.AllValid(delayNextFrame); framesOnDisplayedGame--, delayNextFrame++)
                {
                    // Each iteration of the enclosing loop consumes a budget unit and advances
                    // delayNextFrame. It runs only while every player's input for that frame is
                    // valid.
                    for (int playerindex = __instance.delayctrls.Count - 1; playerindex > -1; playerindex--)
                    {
                        __instance.delayctrls[playerindex].pollsis.FromP2P(__instance.bfr.GetInputState(playerindex, delayNextFrame));
                    }
                    __instance.DelaySpawnedGame.allowControl = __instance.SpawnedMode.AllowControl;
                    // Each step is simulated and the camera is updated at once, since there is no
                    // separate displayed game.
                    __instance.DelaySpawnedGame.OnlineDoFrame(1f);
                    __instance.DelaySpawnedGame.OnlineUpdateCamera();
                    __instance.SpawnedMode.UpdateMode(__instance, __instance.DelaySpawnedGame);
                    if (__instance.SpawnedMode.Done(__instance, __instance.DelaySpawnedGame))
                    {
                        frameWatcher.debugLogOutput();
                        __instance.CallGameEndOnce();

                        __instance.ui.UpdateUI();
                        break;
                    }
                    __instance.ui.UpdateUI();
                }

                // Same periodic error scan as in the rollback branch.
                if ((__instance.internal_frames % 16) == 0)
                {
                    foreach (OnlineRemoteInput.PlayerError pe in __instance.remote.GetErrors())
                    {
                        if (pe.err != OnlineRemoteInput.Error.NoError)
                        {
                            if (pe.err != OnlineRemoteInput.Error.PlayerDisconnected || !__instance.PlayerDisconnectIsAllowed(pe.playerIndex))
                            {
                                __instance.CallGameEndOnce(GameRunner.EndMode.TerminateMode, OnlineGameRunner.InterpretOnlineError(pe.err));
                                __instance.ui.UpdateUI();
                                break;
                            }
                        }
                    }
                }

                if (framesOnDisplayedGame != __instance.rollbackMaxFrames && __instance._localplayermask > 0)
                {
                    var allowControlDelayed = __instance.delaySpawnedMode.AllowControl;
                }
            }

            // Incremented on every call in both branches. The 240, 300 and modulo-16 gates above
            // read it.
            __instance.internal_frames++;
            // false makes Harmony skip the original frame method.
            return false;
        }

        /// <summary>
        /// Reads rsi_frames and returns based on the first entry only. It returns true if that
        /// entry cannot be checked, or if every agent has the same state and lies within a squared
        /// distance of 0.5. It returns false on a differing agent count or any mismatch, and false
        /// when there are no entries.
        /// </summary>
        private static bool shouldResyncReplacement(OnlineGameRunner instance)
        {
            foreach (var rsi_frame in instance.rsi_frames.Values)
            {
                if (!rsi_frame.CanCheck())
                {
                    return true;
                }
                int agentCount = rsi_frame.rsi_delay.agentCount;
                if (agentCount != rsi_frame.rsi_predict.agentCount)
                {
                    return false;
                }
                for (int i = 0; i < agentCount; i++)
                {
                    OnlineGameRunner.GameAgentSyncPrint delayAgent = rsi_frame.rsi_delay.ga_print[i];
                    OnlineGameRunner.GameAgentSyncPrint predictAgent = rsi_frame.rsi_predict.ga_print[i];
                    if (delayAgent.state != predictAgent.state)
                    {
                        return false;
                    }
                    if ((delayAgent.pos - predictAgent.pos).sqrMagnitude > 0.5f)
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// First drops tracked GameFX whose context is null, walking backward so RemoveAt does not
        /// skip entries. Then it appends every FX and delayed FX the delay game currently holds.
        /// </summary>
        private static void trackFx(GameInstance spawned, GameInstance delayed)
        {
            for (int i = trackedFx.Count - 1; i >= 0; i--)
            {
                if (trackedFx[i].context == null)
                {
                    trackedFx.RemoveAt(i);
                }
            }

            // It will receive new GameFX and DelayFX, we accumulate them as their delayed instances go off
            foreach (var newFx in delayed.fx.spawnedFX)
            {
                trackedFx.Add(newFx);
            }

            foreach (var newDelayFx in delayed.fx.delayedFX)
            {
                trackedDelayFX.Add(newDelayFx);
            }
        }

        /// <summary>
        /// Removes from the displayed game every spawned FX that is not in trackedFx, walking
        /// backward so removals do not shift unvisited indices. It then drops tracked delayed FX
        /// whose delay has reached 0 or below.
        /// </summary>
        private static void removeUntrackedFx(GameInstance spawned)
        {
            for (int spawnedFxIndex = spawned.fx.spawnedFX.Count - 1; spawnedFxIndex >= 0; spawnedFxIndex--)
            {
                var spawnedFx = spawned.fx.spawnedFX[spawnedFxIndex];
                if (trackedFx.Contains(spawnedFx))
                {
                    continue;
                }

                foreach (var delayedFx in trackedDelayFX)
                {
                    int spawnme = delayedFx.spawnme;
                    var spawnedFxHashcode = spawned.fx.fxList[spawnme].GetHashCode();
                    var delayedFxHashcode = spawnedFx.fromHashCode;
                }

                spawned.fx.spawnedFX.RemoveAt(spawnedFxIndex);
            }

            for (int delayedFxIndex = trackedDelayFX.Count - 1; delayedFxIndex >= 0; delayedFxIndex--)
            {
                if (trackedDelayFX[delayedFxIndex].delay <= 0)
                {
                    trackedDelayFX.RemoveAt(delayedFxIndex);
                }
            }
        }

        /// <summary>
        /// Prefix replacing GetBufferStatus. range is HighestValidFrame - fromFrame + 1, raised to
        /// minRange. For example, highest 50 and fromFrame 45 give 6, and minRange 8 lifts that to
        /// 8.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(OnlineInputBuffer), nameof(OnlineInputBuffer.GetBufferStatus))]
        static bool GetBufferStatus(OnlineInputBuffer __instance, ref OnlineInputBuffer.BufferStatus __result, int fromFrame, int minRange)
        {
            int range = __instance.HighestValidFrame() - fromFrame + 1;
            if (range < minRange)
            {
                range = minRange;
            }
            // Four player slots are reported. Slots without a buffer keep a mask of 0.
            uint[] playerHasFrames = new uint[4];

            for (int i = 0; i < 4; i++)
            {
                if (__instance.TryGetBuffer(i, out OnlineInputBuffer.PlayerBuffer playerBuffer))
                {
                    uint hasFramesMask = 0;
                    for (int k = 0; k < range; k++)
                    {
                        // Bit k reports the frame shifted back by the suggested delay, clamped at
                        // 0. With delay 2 and fromFrame 45, bit 0 checks frame 43.
                        var delayedFrames = frameDelayDecider.getSuggestedBuffer();
                        int frameIndex = Math.Max(0, fromFrame + k - delayedFrames);
                        if (playerBuffer.HasValidFrame(frameIndex))
                        {
                            hasFramesMask |= (uint)(1 << k);
                        }
                    }
                    playerHasFrames[i] = hasFramesMask;
                }
            }
            __result = new OnlineInputBuffer.BufferStatus
            {
                range = range,
                playerHasFrames0 = playerHasFrames[0],
                playerHasFrames1 = playerHasFrames[1],
                playerHasFrames2 = playerHasFrames[2],
                playerHasFrames3 = playerHasFrames[3]
            };
            // The status is built entirely here, and false skips the original method.
            return false;
        }
    }
}
