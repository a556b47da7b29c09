/*
 * Adds a distance-attenuated shake to a shake component on the main camera while the effect runs.
 * Each update adds its amplitude to that component's total and increments its shake count, and the
 * component is looked up again whenever the main camera changes.
 */
using UnityEngine;

[AddComponentMenu("ReadyMade FX/Tech Effects/Camera Shake")]
public class CameraShakeRMFX : TechEffectRMFX
{
	public float amplitude = 0.05f;
	public float range = 10.0f;
	public AnimationCurve distanceFalloff;

	private Camera currentCam;

	private float camDistance, liveAmplitude;

	private PerlinCameraShakeImplantRMFX oneShaker = null;

	public override void OnActivate()
	{
		this.liveAmplitude = amplitude;

        checkForCameraChange();
    }

	public override void OnUpdate()
	{
        checkForCameraChange();

        if (this.oneShaker == null || this.currentCam == null)
        {
			return;
        }
		
		this.camDistance = Vector3.Distance(
			this.transform.position, this.currentCam.transform.position);

        if (this.camDistance >= this.range)
        {
			return;
        }

		// Distance is normalized to 0..1 before sampling; e.g. 4 units away with range 10 samples
		// the falloff curve at 0.4.
		float falloff = this.distanceFalloff.Evaluate( this.camDistance / this.range );
		float applyReverb = timing.fadeLevel;

		this.liveAmplitude = this.amplitude * applyReverb * falloff;

		this.oneShaker.amplitude += this.liveAmplitude;
		++this.oneShaker.shakeCount;
	}

	public override void OnDeactivate()
	{
		checkForCameraChange();

		Destroy(this.gameObject);
	}

    void checkForCameraChange()
    {
		// The main camera can change between frames, so a mismatch refreshes the cached camera and
		// shaker; no main camera clears the shaker.
		if (this.currentCam != Camera.main)
		{
			this.currentCam = Camera.main;
			if (this.currentCam != null)
			{
				this.oneShaker = this.currentCam.GetComponent<PerlinCameraShakeImplantRMFX>();
			}
			else
			{
				this.oneShaker = null;
			}
		}
	}
}
