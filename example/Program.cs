// The host's part: loads the plug-in as the loader does, then plays one online match on the
// stand-ins, calling the game's online frame 60 times a second until the game end is called.
// dotnet run --project example -- [ping ms] [match frames] [--late N] [--lockstep] [--disconnect-at N]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using LanteRel;
using Nick;
using UnityEngine;

int pingMs = 100, matchFrames = 600, late = 0, disconnectAt = -1;
bool lockstep = false;
var numbers = new List<int>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--late": late = int.Parse(args[++i]); break;
        case "--lockstep": lockstep = true; break;
        case "--disconnect-at": disconnectAt = int.Parse(args[++i]); break;
        default: numbers.Add(int.Parse(args[i])); break;
    }
}
if (numbers.Count > 0) pingMs = numbers[0];
if (numbers.Count > 1) matchFrames = numbers[1];

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var keyboard = new GameController(GameController.ctrlType.PCKeyboard);
Controllers.Register(keyboard);
var remote = new OnlineRemoteInput(1, pingMs, f => f / 20 % 4) { lateFrames = late };
var runner = new OnlineGameRunner(new List<GameController> { keyboard, null }, remote) { enableRollbacks = !lockstep };
runner.mode.matchFrames = matchFrames;

var clock = Stopwatch.StartNew();
for (int frame = 0; !runner.gameEndCalled; frame++)
{
    runner.localctrls[0].held = frame / 30 % 2;
    if (frame == disconnectAt)
    {
        remote.errors.Add(new OnlineRemoteInput.PlayerError(1, OnlineRemoteInput.Error.PlayerDisconnected));
    }
    runner.OnlineGameFrameSanji(false);
    if (frame % 60 == 0)
    {
        Console.WriteLine($"frame {frame}: polled {runner.polledNextFrame}, confirmed {runner.DelaySpawnedGame.NextFrameIndex}, displayed {runner.SpawnedGame.NextFrameIndex}, buffer {runner.lastBuffer}, rollback window {runner.rollbackMaxFrames}");
    }
    var wait = TimeSpan.FromSeconds((frame + 1) / 60.0) - clock.Elapsed;
    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
}

Console.WriteLine($"Game end: {runner.endMode} {runner.endReason}");
Console.WriteLine($"Confirmed game: pos.x {runner.DelaySpawnedGame.agents[0].pos.x} and {runner.DelaySpawnedGame.agents[1].pos.x}");
Console.WriteLine($"Displayed game: pos.x {runner.SpawnedGame.agents[0].pos.x} and {runner.SpawnedGame.agents[1].pos.x}");
