// Stand-in for BepInEx's KeyboardShortcut: a main key with modifier keys, read from UnityEngine.Input and written like "LeftShift + E".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true))
                .ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "" : string.Join(" + ", Modifiers.Append(MainKey));
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        }

        public override int GetHashCode()
        {
            return Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
        }

        private bool ModifiersHeld()
        {
            // Here, extra held keys don't block the shortcut. BepInEx also requires that no other
            // modifier keys are held.
            return Modifiers.All(Input.GetKey);
        }
    }
}
