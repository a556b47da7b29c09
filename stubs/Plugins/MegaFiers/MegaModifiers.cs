// Stand-in for the Mega-Fiers plug-in: the modifier stack component and the box type that the deform context (src/MegaTypes.cs) names.
using UnityEngine;

/// <summary>
/// The stack of mesh modifiers on an object.
/// </summary>
public class MegaModifiers : MonoBehaviour
{
}

/// <summary>
/// An axis-aligned box.
/// </summary>
public class MegaBox3
{
}
