// Stand-in for Unity's input system (UnityEngine.InputSystem): a keyboard whose keys the example and the
// tests press and release, and input actions bound to a key.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        A,
        B,
        C,
        D,
        S,
        W,
        LeftCtrl
    }

    public class KeyControl
    {
        public bool isPressed { get; internal set; }

        /// <summary>True for the one frame in which the key went down.</summary>
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; internal set; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out KeyControl control)) _keys[key] = control = new KeyControl();
                return control;
            }
        }

        public void Press(Key key)
        {
            this[key].wasPressedThisFrame = !this[key].isPressed;
            this[key].isPressed = true;
        }

        public void Release(Key key) => this[key].isPressed = false;

        internal void EndFrame()
        {
            foreach (var control in _keys.Values) control.wasPressedThisFrame = false;
        }
    }

    public class InputAction
    {
        public readonly string name;
        private readonly Key _binding;

        public InputAction(string name, Key binding)
        {
            this.name = name;
            _binding = binding;
        }

        public bool IsPressed() => Keyboard.current[_binding].isPressed;
    }

    public class InputActionAsset
    {
        internal readonly List<InputAction> actions = new List<InputAction>();

        /// <summary>
        /// Matches only the exact name in this stub, unlike Unity, whose lookup ignores case and
        /// also takes a map-qualified name or an action id.
        /// </summary>
        public InputAction FindAction(string actionNameOrId) => actions.Find(a => a.name == actionNameOrId);
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions = new InputActionAsset();
    }
}
