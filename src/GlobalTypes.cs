/*
 * Shared enums, one event-receiver interface and one static holder of global values. The enums
 * take implicit values counting up from 0 in declaration order, except WaterQuality, whose values
 * are given explicitly.
 */
using UnityEngine;

public enum FadeInOutStatus {
    In,
    Out,
    InOut,
    In_OutAfterCollision,
    InAfterCollision,
    OutAfterCollision,
    InOutAfterCollision,
}

public enum FallThroughColliders {
    InThisObject,
    InThisObjectAndChildren,
    NoneOrManual,
}

public interface ICustomEventReceiver {
    void CheckForIllegalCustomEvents();
    void ReceiveEvent(string customEventName);
    bool SubscribesToEvent(string customEventName);
    void RegisterReceiver();
    void UnregisterReceiver();
}

public enum IMGFormat {
    Tga,
    Jpg,
}

public enum MeshShapeType {
    Fill,
    Tube,
    Box,
    Ribbon,
}

public enum RandomMoveCoordinates {
    None,
    XY,
    XZ,
    YZ,
    XYZ,
}

/// <summary>
/// These static fields have no initializers, so until code assigns them, mainCube is null,
/// timeScale is 0 and the rotation is all zeros. Every user shares the same values.
/// </summary>
public static class SENBDLGlobal {
    public static Quaternion sphereOfCubesRotation;
    public static SENBDLMainCube mainCube;
    public static float timeScale;
}

public enum VoiceOption {
    Male,
    Female,
}

/// <summary>
/// With these explicit values, casting to int orders the levels Low 0 &lt; Medium 1 &lt; High 2,
/// whatever the declaration order. default(WaterQuality) is Low.
/// </summary>
public enum WaterQuality {
    High = 2,
    Medium = 1,
    Low = 0,
}
