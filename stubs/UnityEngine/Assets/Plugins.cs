// Stand-in for Unity's Input System key enum and for MagicaCloth2 (not the real packages): names and settings only.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Keys end at Delete here; the Input System's Key enum goes on, with CapsLock, numpad keys and
    /// F1 to F12 among others.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
    }
}

namespace MagicaCloth2
{
    public class ClothProcess
    {
        public enum ClothType { MeshCloth, BoneCloth, BoneSpring }
    }

    [System.Serializable]
    public class ClothSerializeData
    {
        public ClothProcess.ClothType clothType;
        public List<Renderer> sourceRenderers = new List<Renderer>();
    }

    public class MagicaCloth : MonoBehaviour
    {
        public ClothSerializeData serializeData = new ClothSerializeData();
        public ClothSerializeData SerializeData => serializeData;
    }
}
