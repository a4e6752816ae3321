// Stand-in for the Unity engine's immediate-mode GUI (IMGUI of UnityEngine.dll): records controls instead of drawing; not the real engine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum KeyCode { Escape = 27 }
    public enum FocusType { Passive = 2 }
    public enum ScaleMode { StretchToFill = 0, ScaleToFit = 2 }
    public enum TextAnchor { MiddleCenter = 4 }
    public enum FontStyle { Bold = 1 }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public sealed class GUIContent
    {
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public string text { get; set; }
        public string tooltip { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); onNormal = Copy(other.onNormal); fontSize = other.fontSize;
            wordWrap = other.wordWrap; alignment = other.alignment; fontStyle = other.fontStyle;
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        /// <summary>
        /// An unknown name gives null in this stub, unlike Unity, which logs a warning and returns
        /// GUIStyle.none.
        /// </summary>
        public static implicit operator GUIStyle(string styleName) => GUI.skin.Find(styleName);
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle textArea { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle window { get; set; } = new GUIStyle();
        /// <summary>
        /// Only these seven names resolve here, ignoring case; Unity's FindStyle also resolves the
        /// skin's other built-in styles and its custom styles.
        /// </summary>
        internal GUIStyle Find(string name)
        {
            switch ((name ?? "").ToLowerInvariant()) {
                case "box": return box; case "label": return label; case "button": return button; case "toggle": return toggle;
                case "textfield": return textField; case "textarea": return textArea; case "window": return window; default: return null;
            }
        }
        protected internal override Object CloneForInstantiate()
        {
            var s = (GUISkin)base.CloneForInstantiate();
            s.box = new GUIStyle(box); s.label = new GUIStyle(label); s.button = new GUIStyle(button); s.toggle = new GUIStyle(toggle);
            s.textField = new GUIStyle(textField); s.textArea = new GUIStyle(textArea); s.window = new GUIStyle(window);
            return s;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin current, fallback;
        public static GUISkin skin { get { return current ? current : fallback ? fallback : (fallback = new GUISkin()); } set { current = value; } }
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";
        public static void SetNextControlName(string name) { GUIRecorder.nextName = name; }
        /// <summary>
        /// The window function runs at once, inside the caller's OnGUI, with the rect's position as
        /// its origin; Unity calls window functions later, after the OnGUI code that declared them.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => GUIRecorder.Window(id, clientRect, func, text);
        public static void DragWindow(Rect position) { GUIRecorder.DragWindow(position); }
        public static void BeginClip(Rect position) { GUIRecorder.PushClip(position.position, position); }
        public static void EndClip() { GUIRecorder.PopClip(); }
        public static bool Button(Rect position, string text) => GUIRecorder.Button(position, text, "");
        public static bool Button(Rect position, GUIContent content) => GUIRecorder.Button(position, content.text, content.tooltip);
        public static void Label(Rect position, string text) { GUIRecorder.Record("Label", position, text, "", ""); }
        public static void Label(Rect position, GUIContent content) { GUIRecorder.Record("Label", position, content.text, content.tooltip, ""); }
        /// <summary>
        /// The style argument is ignored here; Unity draws the label with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { GUIRecorder.Record("Label", position, text, "", ""); }
        public static void Box(Rect position, string text) { GUIRecorder.Record("Box", position, text, "", ""); }
        public static void DrawTexture(Rect position, Texture image) { GUIRecorder.Record("DrawTexture", position, image ? image.name : "", "", ""); }
        /// <summary>
        /// scaleMode and alphaBlend are ignored here; Unity fits the image to the rect by scaleMode
        /// and blends it when alphaBlend is true.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { DrawTexture(position, image); }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        /// <summary>
        /// Kept only in memory here; Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
        /// <summary>
        /// hint and focus are ignored: ids simply count up from one in each pass, since GUIRecorder
        /// resets ids at the start of every pass; Unity uses hint and focus to pick ids and to
        /// decide keyboard focus.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus) => ++GUIRecorder.ids;
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = pivotPoint + GUIRecorder.origin;
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public static class GUIRecorder
    {
        public sealed class Control
        {
            public string Kind, Text = "", Tooltip = "", Name = "", Value = "";
            public bool Enabled; public Rect Rect; public int Window;
            internal string[] Entries;
        }
        sealed class Pending { public EventType Type; public Vector2 Pos, Delta; public int Button; public KeyCode Key; public bool Moves; public string[] Kinds; public string Match, Text; public char Mode; public int Ordinal; }
        sealed class Group { public Group Parent; public bool Horizontal; public float X, Y, W, FixW = -1, FixH = -1, Cx, Cy, MaxW, MaxH, ViewX, ViewY; public int Scroll; public Vector2 ScrollPos; public Control View; }
        const float Gap = 4;
        static readonly string[] clickable = { "Button", "Toggle", "Toolbar", "SelectionGrid" }, typeable = { "TextField", "TextArea", "HorizontalSlider" };
        static readonly Queue<Pending> queue = new Queue<Pending>();
        static readonly Stack<KeyValuePair<Vector2, Rect>> clips = new Stack<KeyValuePair<Vector2, Rect>>();
        static readonly Rect all = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        static Rect visible = all;
        static readonly Dictionary<int, Vector2> wheel = new Dictionary<int, Vector2>();
        static readonly Dictionary<int, float> scrollMax = new Dictionary<int, float>();
        static List<Control> rec = new List<Control>();
        static Pending input; static Group group; static Vector2 queuedPos, moveBy;
        static int seen, pressed, dragWindow = -1;
        internal static int ids, window = -1;
        internal static Vector2 origin;
        internal static string nextName;
        public static List<Control> Controls { get; private set; } = new List<Control>();

        internal static void Frame(Action invokeAllOnGUI)
        {
            try {
                Pass(EventType.Layout, null, invokeAllOnGUI);
                if (queue.Count > 0) Pass(queue.Peek().Type, queue.Peek(), invokeAllOnGUI);
                Pass(EventType.Repaint, null, invokeAllOnGUI);
                Controls = rec;
            } finally { if (queue.Count > 0) { queue.Dequeue(); if (queue.Count > 0) Apply(queue.Peek()); } }
        }
        static void Pass(EventType type, Pending p, Action run)
        {
            rec = new List<Control>(); input = p; seen = 0; ids = 0; window = -1; origin = Vector2.zero; nextName = null; clips.Clear(); visible = all;
            GUI.enabled = true; GUI.color = Color.white; GUI.matrix = Matrix4x4.identity; GUI.skin = null; GUI.tooltip = "";
            group = new Group { W = Screen.width };
            Event.current = new Event { type = type, mousePosition = p?.Pos ?? Input.gui, delta = p?.Delta ?? Vector2.zero, button = p?.Button ?? 0, keyCode = p?.Key ?? 0 };
            try { run(); }
            finally {
                Event.current = null;
                if (type == EventType.MouseUp) { if (pressed != 0 && GUIUtility.hotControl == pressed) GUIUtility.hotControl = 0; pressed = 0; dragWindow = -1; }
            }
        }
        static void Apply(Pending p)
        {
            if (!p.Moves) return;
            Input.gui = p.Pos;
            if ((p.Type == EventType.MouseDown || p.Type == EventType.MouseUp) && p.Button >= 0 && p.Button < Input.buttons.Length) Input.buttons[p.Button] = p.Type == EventType.MouseDown;
        }
        static void Enqueue(Pending p) { queue.Enqueue(p); if (queue.Count == 1) Apply(p); }

        public static void Mouse(Vector2 guiPos, EventType type, int button)
        {
            Enqueue(new Pending { Type = type, Pos = guiPos, Delta = guiPos - queuedPos, Button = button, Moves = true });
            queuedPos = guiPos;
        }
        public static void Scroll(float dy) { Enqueue(new Pending { Type = EventType.ScrollWheel, Pos = queuedPos, Delta = new Vector2(0, dy) }); }
        public static void Key(KeyCode key) { Enqueue(new Pending { Type = EventType.KeyDown, Pos = queuedPos, Key = key }); }
        public static bool Click(string textTooltipOrName) => Find(clickable, textTooltipOrName, "ec", null);
        public static bool Type(string controlName, string text) => Find(typeable, controlName, "nvc", text ?? "");
        static bool Find(string[] kinds, string key, string modes, string text)
        {
            foreach (char mode in modes) {
                int ordinal = 0;
                foreach (Control c in Controls) {
                    if (Array.IndexOf(kinds, c.Kind) < 0 || !Hit(c, key, mode, out _)) continue;
                    if (c.Enabled) {
                        Enqueue(new Pending { Type = text == null ? EventType.MouseUp : EventType.KeyDown, Pos = text == null ? c.Rect.center : queuedPos,
                            Kinds = kinds, Match = key, Mode = mode, Ordinal = ordinal, Text = text });
                        return true;
                    }
                    ordinal++;
                }
            }
            return false;
        }
        static bool Hit(Control c, string key, char mode, out int entry)
        {
            entry = c.Entries == null ? -1 : Array.FindIndex(c.Entries, s => mode == 'e' ? s == key : mode == 'c' && key != "" && s.Contains(key));
            switch (mode) {
                case 'n': return key != "" && c.Name == key;
                case 'v': return c.Value == key;
                case 'e': return entry >= 0 || c.Text == key || c.Tooltip == key || c.Tooltip.Split('\n')[0] == key || c.Name == key;
                default: return key != "" && (entry >= 0 || c.Text.Contains(key) || c.Tooltip.Contains(key) || c.Name.Contains(key));
            }
        }
        // True on the input pass for the control a queued Click/Type aims at.
        static bool Target(Control c, out int entry)
        {
            entry = -1; Pending p = input; Event e = Event.current;
            if (p?.Kinds == null || e.type != p.Type || Array.IndexOf(p.Kinds, c.Kind) < 0 || !Hit(c, p.Match, p.Mode, out entry)) return false;
            if (seen++ != p.Ordinal || !c.Enabled) return false;
            e.Use(); return true;
        }
        static bool Over(Rect r, Vector2 m) => r.Contains(m) && visible.Contains(m + origin);
        static bool Pressed(int id, Rect r, bool enabled)
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && enabled && GUIUtility.hotControl == 0 && Over(r, e.mousePosition)) {
                GUIUtility.hotControl = pressed = id; e.Use();
            } else if (e.type == EventType.MouseUp && id == pressed && GUIUtility.hotControl == id) {
                GUIUtility.hotControl = 0; e.Use(); return Over(r, e.mousePosition);
            }
            return false;
        }

        internal static Control Record(string kind, Rect local, string text, string tip, string value, string[] entries = null)
        {
            var c = new Control { Kind = kind, Text = text ?? "", Tooltip = tip ?? "", Name = nextName ?? "", Value = value ?? "",
                Enabled = GUI.enabled, Rect = ToScreen(local), Window = window, Entries = entries };
            nextName = null; rec.Add(c);
            if (c.Tooltip != "" && c.Rect.Contains(Input.gui)) GUI.tooltip = c.Tooltip;
            return c;
        }
        static Rect ToScreen(Rect r)
        {
            Matrix4x4 m = GUI.matrix; float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var p in new[] { new Vector3(r.x, r.y, 0), new Vector3(r.x + r.width, r.y, 0), new Vector3(r.x, r.y + r.height, 0), new Vector3(r.x + r.width, r.y + r.height, 0) }) {
                Vector3 q = m.MultiplyPoint3x4(new Vector3(p.x + origin.x, p.y + origin.y, 0));
                x0 = Math.Min(x0, q.x); y0 = Math.Min(y0, q.y); x1 = Math.Max(x1, q.x); y1 = Math.Max(y1, q.y);
            }
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }
        internal static void PushClip(Vector2 offset, Rect shown)
        {
            clips.Push(new KeyValuePair<Vector2, Rect>(origin, visible));
            float x0 = Math.Max(visible.x, shown.x + origin.x), y0 = Math.Max(visible.y, shown.y + origin.y);
            visible = new Rect(x0, y0, Math.Max(0, Math.Min(visible.x + visible.width, shown.x + origin.x + shown.width) - x0),
                Math.Max(0, Math.Min(visible.y + visible.height, shown.y + origin.y + shown.height) - y0));
            origin += offset;
            if (Event.current != null) Event.current.mousePosition -= offset;
        }
        internal static void PopClip()
        {
            if (clips.Count == 0) return;
            var prev = clips.Pop();
            if (Event.current != null) Event.current.mousePosition += origin - prev.Key;
            origin = prev.Key; visible = prev.Value;
        }

        internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title)
        {
            Record("Window", rect, title, "", "").Window = id;
            Group saved = group; int savedWindow = window, depth = clips.Count;
            window = id; group = new Group { X = 6, Y = 20, W = Math.Max(0, rect.width - 12) };
            PushClip(rect.position, rect);
            try { func(id); }
            finally { while (clips.Count > depth) PopClip(); group = saved; window = savedWindow; }
            if (dragWindow == id) { rect.x += moveBy.x; rect.y += moveBy.y; moveBy = Vector2.zero; }
            return rect;
        }
        internal static void DragWindow(Rect r)
        {
            Event e = Event.current;
            if (window < 0) return;
            if (e.type == EventType.MouseDown && e.button == 0 && GUIUtility.hotControl == 0 && Over(r, e.mousePosition)) { dragWindow = window; moveBy = Vector2.zero; e.Use(); }
            else if (e.type == EventType.MouseDrag && dragWindow == window) { moveBy += e.delta; e.Use(); }
            else if (e.type == EventType.MouseUp && dragWindow == window) { dragWindow = -1; e.Use(); }
        }

        internal static bool Button(Rect r, string text, string tip)
        {
            int id = ++ids; Control c = Record("Button", r, text, tip, "");
            return Target(c, out _) | Pressed(id, r, c.Enabled);
        }
        internal static bool Toggle(Rect r, bool value, string text)
        {
            int id = ++ids; Control c = Record("Toggle", r, text, "", value ? "on" : "off");
            return Target(c, out _) | Pressed(id, r, c.Enabled) ? !value : value;
        }
        internal static int Grid(string kind, Rect r, int selected, string[] texts, int xCount)
        {
            int first = ids + 1, rows = (texts.Length + xCount - 1) / Math.Max(1, xCount); ids += texts.Length;
            Control c = Record(kind, r, string.Join("|", texts), "", selected.ToString(CultureInfo.InvariantCulture), texts);
            if (Target(c, out int entry) && entry >= 0) return entry;
            float w = r.width / Math.Max(1, xCount), h = r.height / Math.Max(1, rows);
            for (int i = 0; i < texts.Length; i++)
                if (Pressed(first + i, new Rect(r.x + i % xCount * w, r.y + i / xCount * h, w, h), c.Enabled)) return i;
            return selected;
        }
        internal static string Text(string kind, Rect r, string text)
        {
            ++ids; Control c = Record(kind, r, "", "", text);
            return Target(c, out _) ? input.Text : text;
        }
        internal static float Slider(Rect r, float value, float left, float right)
        {
            int id = ++ids; Control c = Record("HorizontalSlider", r, "", "", value.ToString("0.###", CultureInfo.InvariantCulture));
            Event e = Event.current;
            if (Target(c, out _)) return float.TryParse(input.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                ? Mathf.Clamp(v, Math.Min(left, right), Math.Max(left, right)) : value;
            if (c.Enabled && (e.type == EventType.MouseDown && e.button == 0 && GUIUtility.hotControl == 0 && Over(r, e.mousePosition)
                || e.type == EventType.MouseDrag && GUIUtility.hotControl == id)) {
                GUIUtility.hotControl = pressed = id; e.Use();
                return left + (right - left) * Mathf.Clamp01((e.mousePosition.x - r.x) / Math.Max(1, r.width));
            }
            if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            return value;
        }

        internal static float TextWidth(string s) => 7 * (s ?? "").Split('\n').Max(l => l.Length) + 12;
        internal static Rect Place(float w, float h, bool expand, GUILayoutOption[] options, string wrap = null)
        {
            Group g = group; bool fixW = false, fixH = false; float min = 0;
            foreach (GUILayoutOption o in options ?? new GUILayoutOption[0])
                switch (o.kind) {
                    case 'w': w = o.value; fixW = true; break; case 'h': h = o.value; fixH = true; break;
                    case 'm': min = o.value; break; case 'e': expand = o.value != 0; break;
                }
            if (!fixW && !g.Horizontal) w = expand ? g.W : Math.Min(w, g.W);
            w = Math.Max(w, min);
            if (wrap != null && !fixH) h = 4 + 16 * wrap.Split('\n').Sum(l => Math.Max(1, (int)Math.Ceiling((7f * l.Length) / Math.Max(7, w - 12))));
            var r = g.Horizontal ? new Rect(g.X + g.Cx, g.Y, w, h) : new Rect(g.X, g.Y + g.Cy, w, h);
            Advance(g, w, h);
            return r;
        }
        static void Advance(Group g, float w, float h)
        {
            if (g.Horizontal) { g.Cx += w + Gap; g.MaxH = Math.Max(g.MaxH, h); }
            else { g.Cy += h + Gap; g.MaxW = Math.Max(g.MaxW, w); }
        }
        internal static void Space(float pixels) { if (group.Horizontal) group.Cx += pixels; else group.Cy += pixels; }
        internal static void Begin(bool horizontal, GUILayoutOption[] options)
        {
            Group p = group; var g = new Group { Parent = p, Horizontal = horizontal, X = p.Horizontal ? p.X + p.Cx : p.X, Y = p.Horizontal ? p.Y : p.Y + p.Cy };
            foreach (GUILayoutOption o in options ?? new GUILayoutOption[0])
                if (o.kind == 'w') g.FixW = o.value; else if (o.kind == 'h') g.FixH = o.value;
            g.W = g.FixW >= 0 ? g.FixW : Math.Max(0, p.Horizontal ? p.W - p.Cx : p.W);
            group = g;
        }
        internal static void End()
        {
            Group g = group; if (g.Parent == null) return;
            if (g.Scroll != 0) {
                PopClip(); scrollMax[g.Scroll] = Math.Max(0, g.Cy - Gap - (g.FixH >= 0 ? g.FixH : g.Cy));
                g.X = g.ViewX; g.Y = g.ViewY;
            }
            group = g.Parent;
            float w = g.FixW >= 0 ? g.FixW : g.Parent.Horizontal ? (g.Horizontal ? g.Cx - Gap : g.MaxW) : g.W;
            float h = g.FixH >= 0 ? g.FixH : g.Horizontal ? g.MaxH : g.Cy - Gap;
            w = Math.Max(0, w); h = Math.Max(0, h);
            Advance(group, w, h);
            if (g.Scroll == 0) return;
            var view = new Rect(g.X, g.Y, w, h); g.View.Rect = ToScreen(view);
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && Over(view, e.mousePosition)) {
                wheel[g.Scroll] = new Vector2(g.ScrollPos.x, Mathf.Clamp(g.ScrollPos.y + e.delta.y * 20, 0, scrollMax[g.Scroll])); e.Use();
            }
        }
        internal static Vector2 BeginScroll(Vector2 pos, GUILayoutOption[] options)
        {
            int id = ++ids;
            if (wheel.TryGetValue(id, out Vector2 w)) { pos = w; wheel.Remove(id); }
            if (scrollMax.TryGetValue(id, out float max)) pos.y = Mathf.Clamp(pos.y, 0, max);
            Begin(false, options); Group g = group;
            g.Scroll = id; g.ScrollPos = pos; g.ViewX = g.X; g.ViewY = g.Y; g.X = 0; g.Y = 0;
            g.View = Record("ScrollView", new Rect(g.ViewX, g.ViewY, g.W, 0), "", "", pos.x.ToString(CultureInfo.InvariantCulture) + "," + pos.y.ToString(CultureInfo.InvariantCulture));
            PushClip(new Vector2(g.ViewX - pos.x, g.ViewY - pos.y), new Rect(g.ViewX, g.ViewY, g.W, g.FixH >= 0 ? g.FixH : 1e6f));
            return pos;
        }

        public static string Dump()
        {
            var lines = new List<string>(); string prev = null; int same = 0;
            foreach (Control c in Controls) {
                string head = (c.Window >= 0 && c.Kind != "Window" ? "  [" : "[") + c.Kind + "]" + Part(" ", c.Text) + Part(" tip=", c.Tooltip) + Part(" name=", c.Name) + Part(" value=", c.Value);
                if (c.Kind == "DrawTexture" && head == prev) { same++; continue; }
                if (same > 0) { lines[lines.Count - 1] += " (+" + same + " more)"; same = 0; }
                prev = head;
                lines.Add(head + " rect=(" + string.Join(",", new[] { c.Rect.x, c.Rect.y, c.Rect.width, c.Rect.height }.Select(v => v.ToString("0.#", CultureInfo.InvariantCulture))) + ")" + (c.Enabled ? "" : " (disabled)"));
            }
            if (same > 0) lines[lines.Count - 1] += " (+" + same + " more)";
            return string.Join("\n", lines);
        }
        static string Part(string label, string s) => s == "" ? "" : label + "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
    }
}
