// Stand-in for the Input System: a keyboard whose keys the typed commands press and release.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backspace, Escape, LeftShift, LeftCtrl, LeftAlt,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        public static Keyboard current { get; internal set; } = new();

        internal readonly HashSet<Key> down = new(), wasDown = new();
        /// <summary>Key changes waiting for a coming frame: frames from now, key, down.</summary>
        internal readonly List<(int frames, Key key, bool down)> pending = new();

        public KeyControl this[Key key] => new(this, key);

        /// <summary>Called at the start of each frame: edges are measured against the last frame.</summary>
        internal void BeginFrame()
        {
            wasDown.Clear();
            wasDown.UnionWith(down);
            for (int i = 0; i < pending.Count; i++)
            {
                var (frames, key, isDown) = pending[i];
                if (frames > 0) { pending[i] = (frames - 1, key, isDown); continue; }
                if (isDown) down.Add(key); else down.Remove(key);
                pending.RemoveAt(i--);
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public readonly struct KeyControl
    {
        private readonly Keyboard _kb;
        private readonly Key _key;
        internal KeyControl(Keyboard kb, Key key) { _kb = kb; _key = key; }
        public bool isPressed => _kb.down.Contains(_key);
        public bool wasPressedThisFrame => isPressed && !_kb.wasDown.Contains(_key);
        public bool wasReleasedThisFrame => !isPressed && _kb.wasDown.Contains(_key);
    }
}
