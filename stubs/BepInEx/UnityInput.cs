// Stand-in for BepInEx.UnityInput / IInputSystem: keyboard state driven by the test host instead of Unity.
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
        bool GetKeyUp(KeyCode key);
    }

    /// <summary>
    /// Host-driven input. Press: down for the current frame only. Hold: stays down until Release.
    /// Release: up for the current frame. EndFrame: ends the frame, clearing one-frame presses and releases.
    /// </summary>
    public sealed class SimulatedInput : IInputSystem
    {
        private readonly object _lock = new object();
        private readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>();
        private readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private readonly HashSet<KeyCode> _released = new HashSet<KeyCode>();

        public void Press(KeyCode key)
        {
            lock (_lock)
            {
                _pressed.Add(key);
                _released.Remove(key);
            }
        }

        public void Hold(KeyCode key)
        {
            lock (_lock)
            {
                _held.Add(key);
                _released.Remove(key);
            }
        }

        public void Release(KeyCode key)
        {
            lock (_lock)
            {
                bool wasDown = _held.Remove(key) | _pressed.Remove(key);
                if (wasDown) _released.Add(key);
            }
        }

        public void EndFrame()
        {
            lock (_lock)
            {
                _pressed.Clear();
                _released.Clear();
            }
        }

        /// <summary>Forgets every pressed, held and released key.</summary>
        public void Reset()
        {
            lock (_lock)
            {
                _pressed.Clear();
                _held.Clear();
                _released.Clear();
            }
        }

        public bool GetKey(KeyCode key)
        {
            lock (_lock) return _pressed.Contains(key) || _held.Contains(key);
        }

        public bool GetKeyDown(KeyCode key)
        {
            lock (_lock) return _pressed.Contains(key);
        }

        public bool GetKeyUp(KeyCode key)
        {
            lock (_lock) return _released.Contains(key);
        }
    }

    public static class UnityInput
    {
        public static SimulatedInput Simulated { get; } = new SimulatedInput();

        /// <summary>
        /// This always returns the host-driven SimulatedInput. BepInEx's UnityInput.Current reads
        /// Unity's own input system instead.
        /// </summary>
        public static IInputSystem Current => Simulated;
    }
}
