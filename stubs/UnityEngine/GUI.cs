// Stand-in for the Unity engine's immediate-mode GUI and rendering types, which cannot be had here.
// Nothing is drawn on a screen: each GUILayout control records one line of what it would draw, and
// the host can queue a button click, typed text and a slider value for the next OnGUI.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        internal string Hex => $"{(int)Math.Round(r * 255):X2}{(int)Math.Round(g * 255):X2}{(int)Math.Round(b * 255):X2}";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}) size {2}x{3}", x, y, width, height);
    }

    public struct Matrix4x4
    {
        internal Vector3 scale;
        public static Matrix4x4 Scale(Vector3 vector) => new Matrix4x4 { scale = vector };
        public static Matrix4x4 identity => Scale(new Vector3(1f, 1f, 1f));
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920x1080 in this stub; Unity reports the real screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { }
        /// <summary>
        /// The texture stores no pixels in this stub, unlike Unity's.
        /// </summary>
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
    }

    public class Material : Object
    {
        /// <summary>
        /// The source is ignored in this stub; Unity copies the given material's properties.
        /// </summary>
        public Material(Material source = null) { }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public enum FontStyle { Normal, Bold }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(), hover = new GUIStyleState(),
            active = new GUIStyleState(), focused = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            onNormal = other.onNormal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
        }
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(),
            textField = new GUIStyle(), box = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin();
        public static Matrix4x4 matrix = Matrix4x4.identity;

        /// <summary>Records the window and calls its function at once.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            GUILayout.Drawn.Add(string.Format(CultureInfo.InvariantCulture, "window \"{0}\" at {1}, GUI scale {2}", text, clientRect, matrix.scale.x));
            func(id);
            return clientRect;
        }

        public static void DragWindow() { }
    }

    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        /// <summary>Host: one line a control of what the last frame's OnGUI drew.</summary>
        public static readonly List<string> Drawn = new List<string>();
        private static string _click, _typed;
        private static float? _slid;

        /// <summary>Host: the button with this label is clicked in the next OnGUI.</summary>
        public static void QueueClick(string label) => _click = label;
        /// <summary>Host: the text field holds this text in the next OnGUI.</summary>
        public static void QueueText(string text) => _typed = text;
        /// <summary>Host: the slider is moved to this value in the next OnGUI.</summary>
        public static void QueueSlider(float value) => _slid = value;

        internal static void EndFrame()
        {
            _click = _typed = null;
            _slid = null;
        }

        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        /// <summary>
        /// The position comes back unchanged, since nothing can scroll in this stub; Unity returns
        /// it as moved by the user.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Drawn.Add("  label: " + text);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            if (_slid.HasValue) value = Mathf.Clamp(_slid.Value, leftValue, rightValue);
            _slid = null;
            Drawn.Add(string.Format(CultureInfo.InvariantCulture, "  slider: {0} ({1}-{2})", value, leftValue, rightValue));
            return value;
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            text = _typed ?? text;
            _typed = null;
            Drawn.Add("  text field: " + text);
            return text;
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Drawn.Add($"  button: {text} [text {style.normal.textColor.Hex}]");
            // A click counts only in the frame it was queued, and only for the first button whose
            // label matches exactly.
            if (_click != text) return false;
            _click = null;
            return true;
        }
    }
}
