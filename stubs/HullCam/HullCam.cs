// Stand-in for HullCam VDS's hull camera part modules (HullCamVDS.dll); not the real add-on.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HullcamVDS
{
    public class MuMechModuleHullCamera : PartModule
    {
        [KSPField] public string cameraName = "Hull";
        [KSPField] public string cameraTransformName = "";
        [KSPField] public Vector3 cameraPosition = Vector3.zero;
        [KSPField] public Vector3 cameraForward = Vector3.forward;
        [KSPField] public Vector3 cameraUp = Vector3.up;
        public bool camActive;
        public bool camEnabled = true;
        public static List<MuMechModuleHullCamera> sCameras = new List<MuMechModuleHullCamera>();
        internal float fov = 60;
        GameObject view;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStart(StartState state)
        {
            if (HighLogic.LoadedSceneIsEditor) return;
            if (!sCameras.Contains(this)) sCameras.Add(this);
            if (vessel != null) vessel.OnJustAboutToBeDestroyed += CleanUp;
        }

        public void CleanUp()
        {
            if (camActive) Deactivate();
            sCameras.Remove(this);
        }

        void OnDestroy() { CleanUp(); }

        public void ActivateCameraAction(KSPActionParam ap) { if (camEnabled) Activate(); }
        public void DeactivateCameraAction(KSPActionParam ap) { if (camActive) Deactivate(); }
        public void NextCameraAction(KSPActionParam ap) { Cycle(1); }
        public void PreviousCameraAction(KSPActionParam ap) { Cycle(-1); }
        public void EnableCamera() { camEnabled = !camEnabled; if (!camEnabled && camActive) Deactivate(); }

        // One camera at a time looks through its view: cameraPosition and cameraForward/cameraUp in the camera transform's frame.
        void Activate()
        {
            Transform at = string.IsNullOrEmpty(cameraTransformName) ? part.transform : part.FindModelTransform(cameraTransformName);
            if (at == null) { Debug.LogWarning("HullCam " + cameraName + ": no transform " + cameraTransformName); return; }
            foreach (MuMechModuleHullCamera other in sCameras.ToArray()) if (other != this && other != null && other.camActive) other.Deactivate();
            if (view != null) Destroy(view);
            view = new GameObject("HullCam_" + cameraName);
            view.transform.SetParent(at, false);
            view.transform.localPosition = cameraPosition;
            view.transform.localRotation = Quaternion.LookRotation(cameraForward, cameraUp);
            view.AddComponent<Camera>().fieldOfView = fov;
            camActive = true;
        }

        void Deactivate()
        {
            if (view != null) Destroy(view);
            view = null;
            camActive = false;
        }

        void Cycle(int step)
        {
            List<MuMechModuleHullCamera> enabled = sCameras.Where(c => c != null && c.camEnabled).ToList();
            if (enabled.Count == 0) return;
            int i = enabled.IndexOf(sCameras.FirstOrDefault(c => c != null && c.camActive) ?? this);
            enabled[i < 0 ? 0 : (i + step + enabled.Count) % enabled.Count].Activate();
        }
    }

    public class MuMechModuleHullCameraZoom : MuMechModuleHullCamera
    {
        [KSPField] public float cameraFoVMax = 60;
        [KSPField] public float cameraFoVMin = 60;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            // This stub fixes the view at cameraFoVMax and has no zoom. HullCam VDS's zoom camera
            // lets the player change the field of view between cameraFoVMin and cameraFoVMax.
            fov = cameraFoVMax;
        }
    }
}
