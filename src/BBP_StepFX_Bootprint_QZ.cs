/*
 * Shows a bootprint as a flat quad laid on the ground, as an option to the projector print. For a
 * left foot it mirrors the quad's texture at start. At launch it takes its scale and ground pose
 * from the parent step group.
 */
using UnityEngine;

[AddComponentMenu("")]
public class BBP_StepFX_Bootprint_QZ : ZodiacQuadRMFX
{
	protected BBP_StepFX owner;

	public override void OnAwake()
	{
		owner = base.transform.parent.GetComponent<BBP_StepFX>();
	}

	/// <summary>
	/// For the left foot, mirrors the texture by swapping u between 0 and 1. Reading
	/// MeshFilter.mesh gives this renderer its own mesh, so other quads stay as they are.
	/// </summary>
	public override void OnStart()
	{
		if (owner != null && !owner.rightFoot)
		{
			Mesh mesh = GetComponent<MeshFilter>().mesh;
			Vector2[] uv = mesh.uv;
			for (int i = 0; i < uv.Length; i++)
			{
				// Any u that isn't exactly 0 becomes 0, so this mirrors only quads whose u values
				// are 0 or 1.
				uv[i].x = ((uv[i].x == 0f) ? 1 : 0);
			}
			mesh.uv = uv;
		}
	}

	protected override bool PreLaunchCheck()
	{
		if (owner != null && owner.planarZodiacs)
		{
			return base.PreLaunchCheck();
		}
		return false;
	}

	protected override void InitParameters()
	{
		// A size of 0.36 is twice the projector print's 0.18 orthographic half-size, so both kinds
		// of print cover the same area at any stepScale.
		base.transform.localScale = Vector3.one * (0.36f * owner.stepScale);
		// Uses the sampled ground so the quad lies on the surface the foot landed on.
		grounding.groundNormal = owner.groundNormal;
		grounding.groundPosition = owner.groundPosition;
	}
}
