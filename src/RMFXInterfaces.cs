/*
 * Four interfaces for effect code: continuing effects, starting containers in a wait state,
 * looking up effect sources, targets and swappable materials, and querying motor suspension or
 * airborne state.
 */
using UnityEngine;

public interface IContinuableRMFX {
    void OnContinue();
    bool DoNotPropagateOnContinue();
}

public interface IEffectContainerRMFX {
    bool StartEffectsInWaitState();
}

public interface IEffectRootRMFX {
    SwappableMaterialImplantRMFX[] GetSwappableMaterials(string actorString, string categoryString);
    GameObject GetEffectTarget();
    GameObject GetEffectSource();
}

public interface IMotorRMFX {
    bool IsSuspended();
    void SetSuspendedState(bool flag);
    bool IsAirborne();
}
