// Stand-in for the FreeIVA add-on's hatch modules (FreeIva.dll); not the real add-on. Opening a hatch does nothing here.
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

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnAwake()
        {
            airlockTransform = part == null || string.IsNullOrEmpty(airlockName) ? null : part.FindModelTransform(airlockName);
            CanEVA = airlockTransform != null && string.IsNullOrEmpty(attachNodeId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDesiredOpen(bool open) { }
    }

    public class HatchConfig : InternalModule { }
}
