// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the keyboard's keys and
// which were pressed this frame, set by the host.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space,
        Enter,
        Escape,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12
    }

    public sealed class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; set; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out KeyControl control))
                    _keys[key] = control = new KeyControl();
                return control;
            }
        }

        /// <summary>The host presses a key for the coming frame.</summary>
        public void Press(Key key)
        {
            this[key].wasPressedThisFrame = true;
        }

        /// <summary>The host releases every key at the end of a frame.</summary>
        public void EndFrame()
        {
            foreach (KeyControl control in _keys.Values) control.wasPressedThisFrame = false;
        }
    }
}
