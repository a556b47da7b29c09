using UnityEngine;

/// <summary>
/// Sits on the ProjectManifest prefab in Resources and names the edition this build is for.
/// TeldeTix.Project.Config parses Version as a TeldeTix.Project.Version member name.
/// </summary>
public class ProjectManifest : MonoBehaviour
{
	public string Version;
}
