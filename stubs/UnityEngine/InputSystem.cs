// Stand-in for the Unity engine's input system: the keyboard keys that the game reads.
namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        bool _pending;

        /// <summary>True for the one frame after <see cref="Press"/>.</summary>
        public bool wasPressedThisFrame { get; private set; }

        /// <summary>The player's typed key; seen on the next frame.</summary>
        public void Press() => _pending = true;

        internal void BeginFrame()
        {
            wasPressedThisFrame = _pending;
            _pending = false;
        }
    }

    public class Keyboard
    {
        public static Keyboard current { get; internal set; } = new Keyboard();

        public KeyControl escapeKey { get; } = new KeyControl();

        internal void BeginFrame() => escapeKey.BeginFrame();
    }
}
