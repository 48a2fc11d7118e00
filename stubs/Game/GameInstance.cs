// Stand-in for the game's simulation, which can't be had here: one agent per controller, whose
// state is the buttons it was given and whose x position grows by them each frame. Drawing,
// animation and effects are left out.
using System.Collections.Generic;
using System.Linq;

namespace Nick
{
    public class GameInstance
    {
        public List<OnlineGameRunner.GameAgentSyncPrint> agents;
        public int NextFrameIndex;
        public GameSFX sfxhandler = new GameSFX();
        public FXHandler fx = new FXHandler();
        public bool allowControl;
        public bool gameEnded;
        public int boneLerpRollback;

        private readonly List<GameController> ctrls;

        public GameInstance(List<GameController> ctrls)
        {
            this.ctrls = ctrls;
            agents = ctrls.Select(c => new OnlineGameRunner.GameAgentSyncPrint()).ToList();
        }

        public void OnlineDoFrame(float dt)
        {
            for (int i = 0; i < agents.Count; i++)
            {
                var agent = agents[i];
                agent.state = ctrls[i].pollsis.buttons;
                agent.pos.x += agent.state;
                agents[i] = agent;
            }
            if (!sfxhandler.mute && agents.Any(a => a.state != 0)) sfxhandler.played.Add(NextFrameIndex);
            NextFrameIndex++;
        }

        public void OnlineDoFrameStoreFXDT(float dt) => OnlineDoFrame(dt);

        public void CopyState(GameInstance other)
        {
            agents = new List<OnlineGameRunner.GameAgentSyncPrint>(other.agents);
            NextFrameIndex = other.NextFrameIndex;
        }

        public void TakeSpawnedFXFrom(GameInstance other) => fx.spawnedFX = new List<GameFX>(other.fx.spawnedFX);

        public void TakeSpawnedFXSafelyFrom(GameInstance other) => TakeSpawnedFXFrom(other);

        public void OnlineUpdateCamera() { }

        public void OnlineUpdateStoredDT() { }

        public void RollbackLerpPositions() { }

        public void RollbackRestorePositions() { }

        public void RewindInputBuffers(int frames) { }

        public void CopyInputBuffers(GameInstance other) { }
    }

    public class GameSFX
    {
        /// <summary>The frames whose sounds were played.</summary>
        public List<int> played = new List<int>();
        public bool mute;
        public bool blockDuplicateSource;

        public static void ClearPlaybackBlocking() { }

        public void MovePlayedSounds(GameSFX to)
        {
            to.played.AddRange(played);
            played.Clear();
        }

        public void RemovePlayedSoundsBeforeFrame(int frame) => played.RemoveAll(f => f < frame);
    }

    public class GameFX
    {
        public object context;
        public int fromHashCode;
    }

    public class FXHandler
    {
        public class DelayFX
        {
            public int spawnme;
            public int delay;
        }

        public List<GameFX> spawnedFX = new List<GameFX>();
        public List<GameFX> fxList = new List<GameFX>();
        public List<DelayFX> delayedFX = new List<DelayFX>();
    }
}
