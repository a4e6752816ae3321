// Stand-in for KSP's toolbar, the application launcher (Assembly-CSharp, KSP.UI.Screens); not the real game.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { VAB = 8, SPH = 16 }

        public static ApplicationLauncher Instance { get; private set; }
        public static bool Ready { get; private set; }
        public readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        public static void Create()
        {
            Instance = new ApplicationLauncher(); Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        /// <summary>
        /// This stub keeps only onTrue and onFalse and ignores the other callbacks, scenes and
        /// texture, which KSP uses to draw, show and hover the button.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var button = new ApplicationLauncherButton(onTrue, onFalse);
            buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) => buttons.Remove(button);
    }

    public class ApplicationLauncherButton
    {
        readonly Callback onTrue, onFalse;
        bool isOn;

        internal ApplicationLauncherButton(Callback onTrue, Callback onFalse) { this.onTrue = onTrue; this.onFalse = onFalse; }

        public void Toggle()
        {
            isOn = !isOn;
            (isOn ? onTrue : onFalse)?.Invoke();
        }

        public void SetFalse(bool makeCall)
        {
            if (!isOn) return;
            isOn = false;
            if (makeCall) onFalse?.Invoke();
        }
    }
}
