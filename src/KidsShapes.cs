/*
 * Spawns randomly chosen particle prefabs on a timer, randomises each copy's size, speed, gravity,
 * colour and optional drift, then retires it in two phases. Update adds elapsed time, updates
 * interval from its feedback link and walks the shared prefabsDisplayed list. There, an item whose
 * duration has run out stops emitting, and once destroyingDuration more has passed it is destroyed
 * and removed. When the accumulated time exceeds interval, AddParticleSystem spawns the next copy
 * and registers its KidsShapesItem in that list.
 */
using System.Collections.Generic;
using UnityEngine;

//simply spawning prefabs in a radius

public class KidsShapes : MonoBehaviour
{
    public Camera cameraForRefresh;

    public float interval = 1f;

    /// <summary>
    /// Spawned items still alive, in spawn order; Update removes at most one destroyed item per
    /// frame.
    /// </summary>
    private List<KidsShapesItem> prefabsDisplayed = new List<KidsShapesItem>();

    public float durationMin = 3f;

    public float durationMax = 6f;

    public float sizeMin = 0.2f;

    public float sizeMax = 2.5f;

    public float speedMin = 0.25f;

    public float speedMax = 1.5f;

    public float maxParticleLifetime = 10f;

    public float movePercent = 0.75f;

    public float gravityChangePercent = 0.75f;

    public float zeroGravityPercent = 0.3f;

    public float gravityMin = -0.4f;

    public float gravityMax = 0.4f;

    public float colorChangePercent = 0.75f;

    public Transform[] prefabs;

    private ParticleSystem[] particles;
    
    public GameObject parentObject;

	/// <summary>
	/// With a link set, interval is lerped from IntervalMin toward IntervalMax, so a higher
	/// weighted link value shortens the gap between spawns; 0.5 gives 4.5 seconds.
	/// </summary>
	public float IntervalMin = 8f;
	public float IntervalMax = 1f;

	[Header("Feedback Settings")]

	private float timeSinceLast;

	public Feedback.Links linkToInterval;
	public Feedback.Links linkToPrefabsDisplayed;

	public Feedback.LerpWeighting lerpWeightInterval;
	public Feedback.LerpWeighting lerpWeightPrefabsDisplayed;

	/// <summary>
	/// Count of prefabs currently allowed to spawn, kept between calls so a change in the count can
	/// be detected.
	/// </summary>
	private int prefabsDisplayedMaxIndex = 0;

	private void Start()
	{
		// Starting far above any normal interval makes the first Update spawn at once.
		timeSinceLast = 1000f;
		particles = new ParticleSystem[prefabs.Length];
		for (int i = 0; i < prefabs.Length; i++)
		{
			particles[i] = prefabs[i].GetComponent<ParticleSystem>();
		}
		cameraForRefresh.depth = 0f;
	}

	private void AddParticleSystem()
	{
		bool clampedIndexUpdate = false;

		if (linkToPrefabsDisplayed != Feedback.Links.None)
		{
			// Maps the weighted link value onto 1..prefabs.Length; with 5 prefabs a value of 0.5
			// gives round(3) = 3, so indices 0 to 2 may spawn.
			int tmpPrefabsDisplayedMaxIndex = Mathf.RoundToInt(Mathf.Lerp(1, prefabs.Length, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToPrefabsDisplayed], lerpWeightPrefabsDisplayed)));

			if (tmpPrefabsDisplayedMaxIndex != prefabsDisplayedMaxIndex)
			{
				prefabsDisplayedMaxIndex = tmpPrefabsDisplayedMaxIndex;
				clampedIndexUpdate = true;
			}
		}
		else
		{
			prefabsDisplayedMaxIndex = prefabs.Length;
		}

		int randomIndex = Random.Range(0, prefabsDisplayedMaxIndex);

		// When the allowed count has just changed, the last allowed prefab is forced so the change
		// shows immediately.
		if (clampedIndexUpdate)
		{
			randomIndex = prefabsDisplayedMaxIndex - 1;
		}

		Transform transform = Instantiate(prefabs[randomIndex]);

		// Offsets the copy by up to one unit in a random direction from the prefab's own position.
		transform.localPosition += Random.insideUnitSphere;

		KidsShapesItem tmpKidsShapesItem = transform.gameObject.AddComponent<KidsShapesItem>();
		tmpKidsShapesItem.duration = Random.Range(durationMin, durationMax);
		// After emission stops, the object is kept this much longer so particles already emitted
		// can run out before it is destroyed.
		tmpKidsShapesItem.destroyingDuration = maxParticleLifetime;

		if (Random.value < movePercent)
		{
			TweenMove tweenMove = transform.gameObject.AddComponent<TweenMove>();
			// Drift length is random up to clamp(12 - interval, 4, 12): an interval of 1 allows up
			// to 11 units, and an interval of 8 or more allows 4.
			tweenMove.moveAmount = Random.insideUnitSphere * Random.Range(0f, Mathf.Clamp(12 - interval, 4, 12));
			tweenMove.moveTime = 3;
			tweenMove.easeType = iTween.EaseType.easeInOutSine;
		}
		
		foreach (ParticleSystem particleSystem in transform.gameObject.GetComponentsInChildren<ParticleSystem>())
		{
			particleSystem.startSize *= Random.Range(sizeMin, sizeMax);
			particleSystem.startSpeed *= Random.Range(speedMin, speedMax);

			// Gravity keeps the prefab's value unless this roll succeeds; then zeroGravityPercent
			// of those cases zero it and the rest pick a random value in range.
			if (Random.value < gravityChangePercent)
			{
				if (Random.value < zeroGravityPercent)
					particleSystem.gravityModifier = 0;
				else
					particleSystem.gravityModifier = Random.Range(gravityMin, gravityMax);
			}

			if (Random.value < colorChangePercent)
			{
				// Random hue at full saturation and brightness.
				particleSystem.startColor = HSBColor.ToColor(new HSBColor(Random.value, 1f, 1f));
			}
		}

		// Parenting comes after positioning; assigning Transform.parent keeps the world position.
		if (parentObject != null)
			transform.parent = parentObject.transform;

		prefabsDisplayed.Add(tmpKidsShapesItem);
	}

	private void Update()
    {
	    timeSinceLast += Time.deltaTime;
        
		if (linkToInterval != Feedback.Links.None)
		{
			interval = Mathf.Lerp(IntervalMin, IntervalMax, Feedback.GetWeightedLinkValue(Feedback.linkValues[(int)linkToInterval], lerpWeightInterval));
		}

		if (prefabsDisplayed.Count > 0)
		{
			for (int i = 0; i < prefabsDisplayed.Count; i++)
			{
				// A negative startDestroyingTime marks an item that is still emitting.
				if (prefabsDisplayed[i].startDestroyingTime < 0f)
				{
					if (Time.time - prefabsDisplayed[i].startTime > prefabsDisplayed[i].duration)
					{
						prefabsDisplayed[i].startDestroyingTime = Time.time;

						foreach (ParticleSystem tmpParticleSystem in prefabsDisplayed[i].GetComponentsInChildren<ParticleSystem>())
						{
							tmpParticleSystem.enableEmission = false;
						}
					}
				}
				else
				{
					if (Time.time - prefabsDisplayed[i].startDestroyingTime > prefabsDisplayed[i].destroyingDuration)
					{
						Destroy(prefabsDisplayed[i].gameObject);
						prefabsDisplayed.RemoveAt(i);
						// Leaving the loop after a removal stops the index from skipping the
						// element that shifted into slot i; the rest are checked next frame.
						break;
					}
				}
			}
		}

        if (timeSinceLast > interval)
        {
            timeSinceLast = 0f;
            AddParticleSystem();
        }
    }
}

/// <summary>
/// Per-spawn timing record read and written by KidsShapes.Update; startTime is stamped in Start,
/// and startDestroyingTime stays -1 until fading begins.
/// </summary>
public class KidsShapesItem : MonoBehaviour
{
	public float duration = 0f;
	public float startTime = 0f;

	public float destroyingDuration = 0f;
	public float startDestroyingTime = -1f;

	private void Start()
	{
		startTime = Time.time;
	}
}
