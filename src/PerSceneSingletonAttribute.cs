using System;
using UnityEngine;

/// <summary>
/// This will cause the tagged singleton to be destroyed with each scene.
/// </summary>

[AttributeUsage( AttributeTargets.Class, Inherited = false )]
public class PerSceneSingletonAttribute : Attribute
{
	/// <summary>
	/// Not inherited, so a subclass of a tagged singleton is not per scene unless tagged itself.
	/// </summary>
	public PerSceneSingletonAttribute()
	{

	}
}
