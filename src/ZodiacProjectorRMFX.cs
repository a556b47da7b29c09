/*
 * Drives a Projector aimed straight down, fading its material colour and optionally spinning it.
 * At wake it fills in default ignore layers, wraps the projector's material in a colour fader that
 * supplies its own material, and clears the colour. Updates fade the colour and recompute the spin
 * angle. Deactivation clears the colour before destroying the object, and OnDestroy releases the
 * fader's materials.
 */
using UnityEngine;


[AddComponentMenu("ReadyMade FX/Tech Effects/Zodiac Projector")]
public class ZodiacProjectorRMFX : TechEffectRMFX
{
	protected MaterialColorFaderRMFX colorFader;
	protected Projector projector;

	public string fadableColor = "_Color";
	public bool fadeFullColor = true;

	public float startAngle = 0.0f;
	public float rotationRate = 0.0f;
	public int renderQueueOffset = 0;

	public override void OnAwake()
	{
		base.OnAwake();

		projector = GetComponent<Projector>();

		if (projector != null)
		{
			// A zero mask counts as unset and is replaced by the core's non-projectable layers.
			if (projector.ignoreLayers == 0)
				projector.ignoreLayers = (int)RMFXCore.GetNonProjectableLayerMask();

			// The render queue is 2501 plus the offset; for example, an offset of 10 gives 2511.
			colorFader = MaterialColorFaderRMFX.Create(fadableColor, projector.material, fadeFullColor, 2501 + renderQueueOffset);
			if (colorFader != null)
			{
				projector.material = colorFader.GetUniqueMaterial();
				colorFader.ClearColor();
			}
		}
	}


	protected override bool PreLaunchCheck()
	{
		return projector != null;
	}

	public override void OnActivate()
	{
		if (transform.parent != null)
		{
			// The parent's heading is flattened onto the horizontal plane before being used as
			// facing.
			Vector3 direction = transform.parent.forward;
			direction.y = 0.0f;
			transform.forward = direction.normalized;  // ground agnostic projection from above
		}

		// A pitch of 90 degrees points the projector down, and startAngle sets its yaw.
		transform.localEulerAngles = new Vector3(90.0f, startAngle, 0.0f); // ground agnostic projection from above
	}

	public override void OnUpdate()
	{
		if (timing.fadeChanged && colorFader != null)
			colorFader.FadeColor(timing.fadeLevel);
		
		if (rotationRate != 0.0f)
		{
			// The angle wraps into 0 to 360. For example, start 30 with rate 90 per second at 4 s
			// elapsed gives 390, which wraps to 30.
			float angle = startAngle + timing.elapsedTime * rotationRate;
			angle = Mathf.Repeat(angle, 360.0f);
			transform.localEulerAngles = new Vector3(90.0f, angle, 0.0f);
		}
	}

	public override void OnDeactivate()
	{
		if (colorFader != null)
			colorFader.ClearColor();

		Destroy(gameObject);
	}

	void OnDestroy()
	{
		if (colorFader != null)
			colorFader.ReleaseMaterials();
	}    
}
