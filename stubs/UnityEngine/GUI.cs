/*
 * Stand-in for the Unity engine's immediate-mode GUI. Nothing is drawn: each Label and DrawTexture
 * call of an OnGUI pass is recorded with its rectangle and the GUI.color in force, and the record of
 * the last finished pass stays readable by a host (GUI.LastPass).
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        private static List<Drawn> current = new List<Drawn>();

        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// For hosts: what the last OnGUI pass drew, in order (Text is null for textures).
        /// </summary>
        public static IReadOnlyList<Drawn> LastPass { get; private set; } = new List<Drawn>();

        public static void Label(Rect position, string text) => Label(position, text, skin.label);

        public static void Label(Rect position, string text, GUIStyle style) => current.Add(new Drawn(position, text, color));

        public static void DrawTexture(Rect position, Texture image) => current.Add(new Drawn(position, null, color));

        internal static void BeginPass()
        {
            current = new List<Drawn>();
            color = Color.white;
        }

        internal static void EndPass()
        {
            LastPass = current;
        }

        public readonly struct Drawn
        {
            public Drawn(Rect position, string text, Color color)
            {
                Position = position;
                Text = text;
                Color = color;
            }

            public Rect Position { get; }

            public string Text { get; }

            public Color Color { get; }
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
        }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }
}
