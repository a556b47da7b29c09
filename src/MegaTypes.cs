/*
 * Enums and small data structs used by mesh modifier, deform, hose, morph, paint and scatter code.
 * Unless a value is given explicitly, each member takes its declaration index, so default(T) is
 * the first member listed.
 */
using UnityEngine;

/// <summary>
/// None is declared last, so its value is 7 and default(MegaAffect) is X, not None.
/// </summary>
public enum MegaAffect {
    X,
    Y,
    Z,
    XY,
    XZ,
    YZ,
    XYZ,
    None,
}

public enum MegaAlter {
    Offset,
    Scale,
    Both,
}

public enum MegaAxis {
    X,
    Y,
    Z,
}

public enum MegaBlendAnimMode {
    Replace,
    Additive,
}

public enum MegaChannel {
    Red,
    Green,
    Blue,
    Alpha,
}

public enum MegaDeformType {
    Old,
    RayCast,
    NearPoint,
}

public enum MegaEffectAxis {
    X,
    Y,
    XY,
}

public enum MegaFallOff {
    Gauss,
    Linear,
    Point,
}

public enum MegaHandleType {
    Position,
    Free,
}

public enum MegaHoseSmooth {
    SMOOTHALL,
    SMOOTHNONE,
    SMOOTHSIDES,
    SMOOTHSEGS,
}

public enum MegaHoseType {
    Round,
    Rectangle,
    DSection,
}

public enum MegaIntegrator {
    Euler,
    Verlet,
    VerletTimeCorrected,
    MidPoint,
}

public enum MegaInterpMethod {
    None,
    Linear,
    Bez,
}

public enum MegaJobType {
    Modifier,
    FaceNormalCalc,
    VertexNormalCalc,
    FaceTangentCalc,
    VertexTangentCalc,
}

public enum MegaLinkSrc {
    Position,
    LocalPosition,
    Rotation,
    LocalRotation,
    Scale,
    DotRotation,
    Angle,
    RotationXY,
    RotationXZ,
    RotationYZ,
}

public enum MegaMeltMat {
    Ice,
    Glass,
    Jelly,
    Plastic,
    Custom,
}

/// <summary>
/// The values are distinct powers of two, so channels combine with bitwise OR. For example, Verts |
/// UV = 3, and (mask &amp; Normals) != 0 tests for normals. All is 32767, the low 15 bits, so it
/// covers every listed flag up to Selection (128).
/// </summary>
public enum MegaModChannel {
    None = 0,
    Verts = 1,
    UV = 2,
    UV1 = 4,
    UV2 = 8,
    Normals = 16,
    Tris = 32,
    Col = 64,
    Selection = 128,
    All = 32767,
}

/// <summary>
/// A struct, so assigning it copies the bounds box and the offset. The mod and go fields still
/// point to the same objects.
/// </summary>
public struct MegaModContext {
    public MegaBox3 bbox;
    public Vector3 Offset;
    public MegaModifiers mod;
    public GameObject go;
}

public enum MegaMorphAnimType {
    Bezier,
    Hermite,
}

public enum MegaNormType {
    Normals,
    Vertices,
    Average,
}

public enum MegaNormalMethod {
    Unity,
    Mega,
}

public enum MegaPaintMode {
    Add,
    Subtract,
    Set,
    Multiply,
}

public enum MegaRGB {
    Red,
    Green,
    Blue,
    Alpha,
}

public enum MegaRepeatMode {
    Loop,
    Clamp,
    PingPong,
}

public enum MegaRubberType {
    Custom,
    SoftRubber,
    HardRubber,
    Jelly,
    SoftLatex,
}

public struct MegaScatterInst {
    public Vector3 p;
    public float r;
}

public enum MegaScatterMode {
    Density,
    Count,
}

public enum MegaShapeEase {
    Linear,
    Sine,
}

/// <summary>
/// A default instance has tris set to null until an array is assigned.
/// </summary>
public struct MegaTriList {
    public int[] tris;
}

public enum MegaVolumeType {
    Box,
    Sphere,
}

/// <summary>
/// None is last, with value 4. The colour channels keep 0 to 3, so default(MegaWeightChannel) is
/// Red.
/// </summary>
public enum MegaWeightChannel {
    Red,
    Green,
    Blue,
    Alpha,
    None,
}
