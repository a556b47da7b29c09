/*
 * Drives a two-phase particle effect from the Feedback session progress. While the progress ratio
 * is below switchScenarioTime, Update fires staged additional explosions and raises particle
 * scale, the strength of manipulator 0 and godray intensity. Past that point it makes manipulator
 * 0 a repellent, instantiates the main explosion once, shows the supernova object and moves it
 * along z while the godrays fade. LateUpdate resets the additional explosions whenever session
 * time reads exactly zero, so the sequence can replay. Every handler writes to the same
 * PlaygroundC manipulator at index 0.
 */
using UnityEngine;
using ParticlePlayground;
using Aubergine;

// Supernova effect controller
public class Supernova : MonoBehaviour
{
	// Public values
	public GameObject supernovaPrefab;
	public GameObject explosionPrefab;
	public PlaygroundParticlesC[] particles;
	public AdditionalExplosion[] additionalExplosions;
	public float minParticleScale;
	public float minAttractorStrength;
	public float minGodraysIntensity;
	public PP_Godrays godrays;

	// Links
	public Feedback.Links linkToParticleSize = Feedback.Links.SessionProgress;
	public Feedback.Links linkToAttractorStrength = Feedback.Links.SessionProgress;
	public Feedback.Links linkToGodrays = Feedback.Links.SessionProgress;
	public Feedback.Links linkToSupernovaZPos = Feedback.Links.SessionProgress;

	// Limits
	public float maxParticleScale = 1.0f;
	public float maxAttractorStrength = 1.0f;
	public float maxGodraysIntensity = 1.0f;
	public float minSupernovaZPos = 41.0f;
	public float maxSupernovaZPos = 1.8f;

	// Session time after scenario is switched
	public float switchScenarioTime = 0.90f;

	// Private values
	MANIPULATORTYPEC[] types = new MANIPULATORTYPEC[] { MANIPULATORTYPEC.Attractor, MANIPULATORTYPEC.Repellent };
	float sessionTimeFactor = 1.0f;
	bool needExplode = true;
	int curTypeIndex = 0;
	int lastAdditionalExplosionIndex = -1;

	// Use this for initialization
	void Start()
	{
		switchScenarioTime = Mathf.Clamp01(switchScenarioTime);
		// sessionTimeFactor stretches the first phase to span 0..1 for Lerp: with
		// switchScenarioTime 0.9, a link value of 0.45 becomes 0.5.
		sessionTimeFactor = 1.0f / switchScenarioTime;

		// Clamp additional explosion activeTime not bigger than switchScenarioTime
		for (int i = 0; i < additionalExplosions.Length; ++i)
		{
			// Any activateTime beyond the switch point is pulled back to it, e.g. 1.2 becomes 0.9
			// with the default switch time.
			additionalExplosions[i].activateTime = Mathf.Clamp(additionalExplosions[i].activateTime, 0.0f, switchScenarioTime);
		}
	}
		
	// Update is called once per frame
	void Update()
	{
		// Cancel if feedback is not ready
		if (Feedback.instance == null)
			return;

		// Get timer current position
		if (Feedback.instance.GetRatioSessionTimeToDuration() < switchScenarioTime)
		{
			HandleAdditionalExplosions();
			HandleFirstScenario();
		}
		else
		{
			HandleSecondScenario();
		}
	}

	void LateUpdate()
	{
		// Reset all explosions
		if (Feedback.instance != null && Feedback.instance.GetSessionTime() == 0.0f)
		{
			ResetAllAditionlExplosions();
		}
	}

	void HandleAdditionalExplosions()
	{
		if (additionalExplosions.Length == 0)
		{
			// With no explosions configured, the manipulator stays an attractor for the whole
			// first phase.
			PlaygroundC.GetManipulator(0).type = types[0];
			return;
		}

		else if (lastAdditionalExplosionIndex >= 0 && !additionalExplosions[lastAdditionalExplosionIndex].CanActivateNextExplosion())
		{
			// Until the last fired explosion's explosionDuration has passed, nothing changes, so
			// the repellent set when it fired stays in force.
			return;
		}

		// Set initial manipulator type 
		PlaygroundC.GetManipulator(0).type = types[0];

		// Entries are scanned from index 0, and only the first one that is due and not yet fired
		// goes off in a given frame. Fired entries return false from ActivateExplosion, so a later
		// due entry fires on a later frame once the duration gap has passed.
		for (int i = 0; i < additionalExplosions.Length; ++i)
		{
			if (Feedback.instance.GetRatioSessionTimeToDuration() >= additionalExplosions[i].activateTime)
			{
				// Hit on current explosion
				if (additionalExplosions[i].ActivateExplosion())
				{
					lastAdditionalExplosionIndex = i;

					// Switch manipulator type to repellent
					PlaygroundC.GetManipulator(0).type = types[1];

					break;
				}
			}
		}
	}

	void HandleFirstScenario()
	{
		// Set particle size
		for (int i = 0; i < particles.Length; ++i)
		{
			// Set values
			if (linkToParticleSize != Feedback.Links.None)
				particles[i].scale = Mathf.Lerp(minParticleScale, maxParticleScale, Feedback.linkValues[(int)linkToParticleSize] * sessionTimeFactor);
		}
		// Singleton manipulator: index 0
		if (linkToAttractorStrength != Feedback.Links.None)
			PlaygroundC.GetManipulator(0).strength = Mathf.Lerp(minAttractorStrength, maxAttractorStrength, Feedback.linkValues[(int)linkToAttractorStrength] * sessionTimeFactor);
		// Set godrays
		if (linkToGodrays != Feedback.Links.None && godrays != null)
		{
			// Set value
			godrays.intensity = Mathf.Lerp(minGodraysIntensity, maxGodraysIntensity, Feedback.linkValues[(int)linkToGodrays] * sessionTimeFactor);
		}

		// Rearms the main explosion, so a return to the first phase lets the second phase explode
		// again.
		needExplode = true;

		// Disable supernova
		if (supernovaPrefab != null && supernovaPrefab.activeSelf)
			supernovaPrefab.SetActive(false);
	}

	void HandleSecondScenario()
	{
		// Set repellent
		PlaygroundC.GetManipulator(0).type = types[1];

		// Explode
		if (explosionPrefab != null && needExplode)
		{
			GameObject explosion = Instantiate(explosionPrefab);
			explosion.SetActive(true);
			needExplode = false;

			// Clears every fired flag and sets lastAdditionalExplosionIndex back to -1.
			ResetAllAditionlExplosions();
		}

		// Set supernova's pos 
		if (supernovaPrefab != null)
		{
			if (!supernovaPrefab.activeSelf)
				supernovaPrefab.SetActive(true);

			if (linkToSupernovaZPos != Feedback.Links.None)
			{
				Vector3 pos = supernovaPrefab.transform.position;
				// Maps progress from switchScenarioTime..1 onto 0..1. With a switch time of 0.9
				// and a value of 0.95 the factor is 0.5, which gives z = 21.4 between the defaults
				// 41 and 1.8.
				pos.z = Mathf.Lerp(minSupernovaZPos, maxSupernovaZPos, (Feedback.linkValues[(int)linkToSupernovaZPos] - switchScenarioTime) / (1.0f - switchScenarioTime));
				supernovaPrefab.transform.position = pos;
			}
		}

		// Set godrays
		if (linkToGodrays != Feedback.Links.None && godrays != null)
		{
			// Set value
			godrays.intensity = Mathf.Lerp(maxGodraysIntensity, minGodraysIntensity, (Feedback.linkValues[(int)linkToGodrays] - switchScenarioTime) / (1.0f - switchScenarioTime));
		}
	}

	void ResetAllAditionlExplosions()
	{
		for (int i = 0; i < additionalExplosions.Length; ++i)
		{
			additionalExplosions[i].ResetExplosion();
		}

		lastAdditionalExplosionIndex = -1;
	}

	/// <summary>
	/// Serializable lets Unity show and edit the additionalExplosions array in the Inspector.
	/// </summary>
	[System.Serializable]
	public class AdditionalExplosion
	{
		public GameObject explosionPrefab;
		public float explosionZPos = 1.0f;
		public float activateTime;

		public bool needExplode = true;
		public float explosionDuration = 2.0f;

		/// <summary>
		/// Holds Time.time at firing. It is zero after a reset, so CanActivateNextExplosion becomes
		/// true once Time.time reaches explosionDuration.
		/// </summary>
		float activationTime;

		public AdditionalExplosion()
		{
			explosionPrefab = null;
			explosionZPos = 1.0f;
			needExplode = true;
			explosionDuration = 2.0f;

			activateTime = 0.0f;
		}

		public void ResetExplosion()
		{
			activationTime = 0.0f;

			needExplode = true;
		}

		public bool ActivateExplosion()
		{
			bool result = false;

			if (explosionPrefab != null && needExplode)
			{
				GameObject explosion = Instantiate(explosionPrefab);
				// Only z is overwritten; x and y keep the instantiated prefab's own position.
				Vector3 newExplosionPos = explosion.transform.position;
				newExplosionPos.z = explosionZPos;
				explosion.transform.position = newExplosionPos;
				explosion.SetActive(true);

				activationTime = Time.time;

				needExplode = false;

				result = true;
			}

			return result;
		}

		public bool CanActivateNextExplosion()
		{
			// Example: an explosion fired at 10.0 with a duration of 2.0 returns true from 12.0
			// onward.
			return Time.time - activationTime >= explosionDuration;
		}
	}
}
