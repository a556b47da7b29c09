using UnityEngine;

/// <summary>
/// The central cube of the scene; it registers itself as SENBDLGlobal.mainCube, and the orbiting
/// cubes read its glow colour.
/// </summary>
public class SENBDLMainCube : MonoBehaviour
{
    public Color glowColor = Color.white;

    void Awake()
    {
        SENBDLGlobal.mainCube = this;
    }
}
