// Stand-in for the game's input types, which can't be had here: a controller holds the buttons
// that the host sets, and the registry is the one that keyboards can drop out of.
using System.Collections.Generic;

namespace Nick
{
    public struct GameInputState
    {
        public int buttons;

        public struct StateP2P
        {
            public int buttons;
        }

        public void reset() => buttons = 0;

        public StateP2P GetP2P() => new StateP2P { buttons = buttons };

        public void FromP2P(StateP2P state) => buttons = state.buttons;
    }

    public class GameController
    {
        public enum ctrlType
        {
            PCKeyboard,
            PCKeyboard2,
            PCKeyboard3,
            Gamepad
        }

        public ctrlType type;
        public bool PluggedIn = true;
        /// <summary>The buttons that the device holds, set by the host.</summary>
        public int held;
        public GameInputState pollsis;

        public GameController(ctrlType type) => this.type = type;

        public void PollIntoState(ref GameInputState state) => state.buttons |= held;
    }

    public static class Controllers
    {
        private static readonly List<GameController> registered = new List<GameController>();

        public static void Register(GameController controller) => registered.Add(controller);

        public static void Drop(GameController controller) => registered.Remove(controller);

        public static bool ControllerRegistered(GameController controller) => registered.Contains(controller);

        /// <summary>Registers and returns a new controller of the same type holding the same buttons.</summary>
        public static GameController ReassignController(GameController controller)
        {
            var replacement = new GameController(controller.type) { held = controller.held };
            Register(replacement);
            return replacement;
        }
    }
}
