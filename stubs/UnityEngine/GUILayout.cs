// Stand-in for the Unity engine's automatic IMGUI layout (GUILayout of UnityEngine.dll); not the real engine.
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal readonly char kind; internal readonly float value;
        internal GUILayoutOption(char kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUIRecorder.Place(width, height, false, options);
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption('w', width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption('h', height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption('m', minWidth);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption('e', expand ? 1 : 0);
        public static void BeginHorizontal(params GUILayoutOption[] options) { GUIRecorder.Begin(true, options); }
        public static void EndHorizontal() { GUIRecorder.End(); }
        public static void BeginVertical(params GUILayoutOption[] options) { GUIRecorder.Begin(false, options); }
        public static void EndVertical() { GUIRecorder.End(); }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => GUIRecorder.BeginScroll(scrollPosition, options);
        public static void EndScrollView() { GUIRecorder.End(); }
        public static void Space(float pixels) { GUIRecorder.Space(pixels); }
        /// <summary>
        /// FlexibleSpace does nothing in this stub, unlike Unity, where it adds an element that
        /// takes up the layout's spare space.
        /// </summary>
        public static void FlexibleSpace() { }
        public static void Label(string text, params GUILayoutOption[] options) { Label(new GUIContent(text, ""), options); }
        public static void Label(GUIContent content, params GUILayoutOption[] options)
        {
            GUIRecorder.Record("Label", GUIRecorder.Place(GUIRecorder.TextWidth(content.text), 20, true, options, GUI.skin.label.wordWrap ? content.text ?? "" : null), content.text, content.tooltip, "");
        }
        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text, ""), options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) =>
            GUIRecorder.Button(GUIRecorder.Place(GUIRecorder.TextWidth(content.text), 20, true, options), content.text, content.tooltip);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) =>
            GUIRecorder.Toggle(GUIRecorder.Place(GUIRecorder.TextWidth(text) + 16, 20, true, options), value, text);
        /// <summary>
        /// The style argument is ignored in this stub, unlike Unity, which draws the toggle with
        /// the given GUIStyle.
        /// </summary>
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUIRecorder.Toggle(GUIRecorder.Place(GUIRecorder.TextWidth(text), 20, true, options), value, text);
        public static string TextField(string text, params GUILayoutOption[] options) =>
            GUIRecorder.Text("TextField", GUIRecorder.Place(GUIRecorder.TextWidth(text), 20, true, options), text);
        public static string TextArea(string text, params GUILayoutOption[] options) =>
            GUIRecorder.Text("TextArea", GUIRecorder.Place(GUIRecorder.TextWidth(text), 20, true, options, text ?? ""), text);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) =>
            GUIRecorder.Grid("Toolbar", GUIRecorder.Place(texts.Length * 80, 20, true, options), selected, texts, texts.Length);
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) =>
            GUIRecorder.Grid("SelectionGrid", GUIRecorder.Place(xCount * 120, (texts.Length + xCount - 1) / xCount * 22, true, options), selected, texts, xCount);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUIRecorder.Slider(GUIRecorder.Place(100, 20, true, options), value, leftValue, rightValue);
    }
}
