// Stand-in for the FreeIVA add-on's hatch modules (FreeIva.dll), with the game's EVA spawn it triggers; not the real add-on.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FreeIva
{
    public class FreeIvaHatch : InternalModule
    {
        [KSPField] public string airlockName = string.Empty;
        [KSPField] public string attachNodeId = string.Empty;
        public Transform airlockTransform;
        public bool CanEVA { get; private set; }
        public static Vector3 LastEVAPosition;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnAwake()
        {
            airlockTransform = part == null || string.IsNullOrEmpty(airlockName) ? null : part.FindModelTransform(airlockName);
            CanEVA = airlockTransform != null && string.IsNullOrEmpty(attachNodeId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDesiredOpen(bool open)
        {
            if (open && CanEVA && airlockTransform != null)
                LastEVAPosition = airlockTransform.position - airlockTransform.forward * 0.18f;
        }
    }

    public class HatchConfig : InternalModule { }
}
