/*
 * Emits particles point by point along a Lissajous curve whose frequencies, phase, depth and
 * emission rate follow feedback link values and session progress. Start picks a direction, a
 * random starting point among 360/step samples, and pre-creates inactive copies of particleObj.
 * Each Update recomputes the curve parameters and emits a whole number of points through
 * EmitParticles. It then points the godrays centre at the last emitted point and activates copies
 * as the session advances. LateUpdate can resize the particle pool to match the per-frame point
 * count.
 */
using UnityEngine;
using Aubergine;
using ParticlePlayground;

public class Lissajous : MonoBehaviour
{
    public float zPosition = 2;

	public int particleCount = 1000;

	public float xRaduis = 1f;
	public float yRaduis = 1f;
	public float zRaduis;

	public float a = 1f;
	public float b = 1f;

	public float delta = Mathf.PI * 0.5f;
    public float deltaSpeed;

	public int pointsPerFrame = 3;
	public float step = 1f;

	public bool setParticlesCount;

	public bool showGUI = false;

	public bool randomDirection = false;
	public bool inverseDirection = false;
	private int curPointIndex;
	private int pointsAmount;

	public PP_Godrays godrays;

	public Camera camera;

	private PlaygroundParticlesC particles;

	private float defaultZRaduis;

	[Header("Feedback Settings")]

	public Feedback.Links linkToZRadius = Feedback.Links.Reward;
	public Feedback.Links linkToPointsPerFrame = Feedback.Links.Reward;

	public Feedback.Links linkToA = Feedback.Links.SessionProgress;
	public Feedback.Links linkToB = Feedback.Links.SessionProgress;
	public float minA = 1f;
	public float maxA = 8f;
	public float minB = 2f;
	public float maxB = 9f;

    public int particlesToCreate;
    public GameObject particleObj;
	private GameObject[] createdParticles;

	void Start()
    {
        particles = GetComponent<PlaygroundParticlesC>();

        if (randomDirection)
			inverseDirection = Random.Range(0, 2) > 0 ? true : false;

		// The curve is sampled every step degrees, so a step of 1 gives 360 points; the start
		// index is random in 0..pointsAmount-1.
		curPointIndex = Random.Range(0, (int)(360f / step + 0.5f));
		pointsAmount = (int)(360f / step + 0.5f);
		defaultZRaduis = zRaduis;

        if (particlesToCreate > 0 && particleObj != null)
        {
            createdParticles = new GameObject[particlesToCreate];
            for (int i = 0; i < particlesToCreate; i++)
            {
                createdParticles[i] = Instantiate(particleObj);
                // Copies get no godrays, so only this instance moves the godrays centre.
                var lis = createdParticles[i].GetComponent<Lissajous>();
                if (lis != null)
                    lis.godrays = null;                
                createdParticles[i].SetActive(false);
            }
        }
	}

	private float tmpX;
	private float tmpY;
	private float tmpZ;
	private float tmpPointsPerFrame;

	void Update()
    {
		if (linkToA != Feedback.Links.None)
			a = Mathf.Lerp(minA, maxA, Feedback.linkValues[(int)linkToA]);

		if (linkToB != Feedback.Links.None)
			b = Mathf.Lerp(minB, maxB, Feedback.linkValues[(int)linkToB]);

        if (Feedback.instance != null)
            delta = 0.5f * Mathf.PI + Feedback.instance.GetRatioSessionTimeToDuration() * Mathf.PI;

        if (Feedback.instance != null && linkToZRadius != Feedback.Links.None)
			zRaduis = defaultZRaduis * (Feedback.linkValues[(int)linkToZRadius] - 1f);

		if (Feedback.instance != null && linkToPointsPerFrame != Feedback.Links.None)
		{
			// Fractional points build up across frames. At a link value of 0 only 0.1 is added per
			// frame, so a point comes out about every tenth frame. With pointsPerFrame 3 and a
			// value of 0.5 the total reaches 1.6 and one point is emitted.
			tmpPointsPerFrame += pointsPerFrame * Feedback.linkValues[(int)linkToPointsPerFrame] + 0.1f;
		}
		else
		{
			tmpPointsPerFrame = pointsPerFrame;
		}

		EmitParticles();

		// Resetting after any emission drops the fractional remainder; 1.6 emits one point and the
		// 0.6 is lost.
		if (tmpPointsPerFrame >= 1f)
		{
			tmpPointsPerFrame = 0f;
		}
        ApplyGodrays();
        SetActiveCreatedParticles();
    }

	void LateUpdate()
	{
		if (setParticlesCount)
		{
			// Pool size is round(pointsPerFrame / step), so 3 / 1 gives 3.
			particleCount = (int)(pointsPerFrame / step + 0.5f);

			if (particles.particleCount != particleCount)
				PlaygroundC.SetParticleCount(particles, particleCount);
		}
	}

	private void EmitParticles()
	{
		// Phase offset in degrees, added to the sample index so deltaSpeed slides the sampled
		// points along the curve.
		float tmpDelta = delta * deltaSpeed * Mathf.Rad2Deg;

		if (inverseDirection)
		{
			for (int i = 0; i < (int)tmpPointsPerFrame; i++)
			{
				// Backward travel wraps from 0 to pointsAmount, so indices run from pointsAmount
				// down to 1.
				if (curPointIndex == 0)
					curPointIndex = pointsAmount;

				tmpX = xRaduis * Mathf.Sin(a * (curPointIndex + tmpDelta) * step * Mathf.Deg2Rad + delta);
				tmpY = yRaduis * Mathf.Sin(b * (curPointIndex + tmpDelta) * step * Mathf.Deg2Rad);
				// Depth uses the unshifted angles; with deltaSpeed 0 it reduces to zPosition minus
				// zRaduis times (sin²(aθ + delta) + sin²(bθ)).
				tmpZ = zPosition - zRaduis * (tmpX / xRaduis) * Mathf.Sin(a * curPointIndex * step * Mathf.Deg2Rad + delta) - zRaduis * (tmpY / yRaduis) * Mathf.Sin(b * curPointIndex * step * Mathf.Deg2Rad);

				// The last computed point stays in tmpX, tmpY and tmpZ for ApplyGodrays.
				particles.Emit(1, new Vector3(tmpX, tmpY, tmpZ), new Vector3(0, 0, 0), new Vector3(0, 0, 0), Color.black);
				curPointIndex--;
			}
		}
		else
		{
			for (int i = 0; i < (int)tmpPointsPerFrame; i++)
			{
				// Forward travel wraps from pointsAmount back to 0.
				if (curPointIndex == pointsAmount)
					curPointIndex = 0;

				tmpX = xRaduis * Mathf.Sin(a * (curPointIndex + tmpDelta) * step * Mathf.Deg2Rad + delta);
				tmpY = yRaduis * Mathf.Sin(b * (curPointIndex + tmpDelta) * step * Mathf.Deg2Rad);
				tmpZ = zPosition - zRaduis * (tmpX / xRaduis) * Mathf.Sin(a * curPointIndex * step * Mathf.Deg2Rad + delta) - zRaduis * (tmpY / yRaduis) * Mathf.Sin(b * curPointIndex * step * Mathf.Deg2Rad);
				
				particles.Emit(1, new Vector3(tmpX, tmpY, tmpZ), new Vector3(0, 0, 0), new Vector3(0, 0, 0), Color.black);
				curPointIndex++;
			}
		}
    }

    void ApplyGodrays()
    {
        if (godrays != null && camera != null)
        {
            // Uses the last emitted point; if nothing was emitted this frame, the previous point
            // is used again.
            var point = camera.WorldToViewportPoint(new Vector3(tmpX, tmpY, tmpZ));
            godrays.centerX = point.x;
            godrays.centerY = point.y;
        }
    }

    void SetActiveCreatedParticles()
    {
        if (createdParticles != null && createdParticles.Length > 0 && Feedback.instance != null)
        {
            // Copy i turns on once session progress reaches (i + 1) / (count + 1), so 3 copies
            // start at 0.25, 0.5 and 0.75; a copy turns off again if progress drops below its
            // threshold.
            float fraction = 1f / (particlesToCreate + 1);
            var sessionTime = Feedback.instance.GetRatioSessionTimeToDuration();

            for (int i = 0; i < createdParticles.Length; i++)
            {
                float activationTime = (i + 1) * fraction;
                if (sessionTime >= activationTime)
                {
                    if (!createdParticles[i].activeSelf)
                    {
                        createdParticles[i].SetActive(true);
                    }
                }
                else
                {
                    if (createdParticles[i].activeSelf)
                    {
                        createdParticles[i].SetActive(false);
                    }
                }
            }
        }
    }
}
