// Stand-in for the Unity engine's input manager (Input of UnityEngine.dll), fed by GUIRecorder; not the real engine.
namespace UnityEngine
{
    public static class Input
    {
        internal static Vector2 gui;
        internal static readonly bool[] buttons = new bool[3];
        public static Vector3 mousePosition => new Vector3(gui.x, Screen.height - gui.y, 0);
        public static bool GetMouseButton(int button) => button >= 0 && button < buttons.Length && buttons[button];
    }
}
