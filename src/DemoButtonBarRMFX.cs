/*
 * Gathers the DemoActionRMFX components on this object and its children during Awake, then sorts
 * them by object name in Start, so readers after Start see actions in name order.
 */
using System;
using UnityEngine;

/// <summary>
/// Demo buttons bar
/// </summary>
[AddComponentMenu("")]
public class DemoButtonBarRMFX : MonoBehaviour
{
    public string barName;
    public TextAsset description;
    public Color backgroundColor = Color.white;
    public Color contentColor = Color.white;
    [NonSerialized]
    public DemoActionRMFX[] actions;

    void Awake()
    {
        actions = GetComponentsInChildren<DemoActionRMFX>();  
    }
    void Start()
    {
        Array.Sort(actions, CompareObjectsByName);
    }
 
    /// <summary>
    /// Uses culture-sensitive string.Compare, so "Blur" sorts before "Glow".
    /// </summary>
    static int CompareObjectsByName(UnityEngine.Object a, UnityEngine.Object b)
    {
        return string.Compare(a.name, b.name);
    }
}
