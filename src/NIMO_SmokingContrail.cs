/*
 * Offsets and spins the particles of a smoke contrail, and raises or lowers the emitter along
 * local Y over the system's cycle. OnStart builds fixed 1000-slot buffers and an
 * ExtendedParticleRMFX tracker, and subscribes the two per-particle callbacks to it. Each OnUpdate
 * and OnPostroll copies the live particles out, lets the tracker route each one to
 * ProcessNewParticle or ProcessReturningParticle, and writes the edited particles back. A new
 * particle gets a random spin, a random offset and a size scale, and then takes its first offset
 * and spin step like any returning particle.
 */
using System;
using UnityEngine;

[AddComponentMenu("")]
public class NIMO_SmokingContrail : ParticleSystemRMFX {

	//--------------------------------------
	// Inner Data Structures
	//--------------------------------------

	public struct SmokeEP {
		public float 	rotationRate;
		public Vector3 randOffset;
		public Vector3 oldOffset;
	}

	public AnimationCurve 	offsetCurve 	= new AnimationCurve();
	public AnimationCurve	spinRadius		= new AnimationCurve();
	public AnimationCurve	sizeMult		= new AnimationCurve();
	public float 			posRotationRate_Min;
	public float 			posRotationRate_Max;
	public float			negRotationRate_Min;
	public float			negRotationRate_Max;
	public float 			randomOffsetFactor;

	/// <summary>
	/// Offset weight taken from offsetCurve at the current point of the cycle, and shared by every
	/// particle in ProcessReturningParticle.
	/// </summary>
	float	offset_fadein;

	SmokeEP[]				smokeParticles;
	ParticleSystem.Particle[]	particles;
	ExtendedParticleRMFX	smokeParticleTracker;

	//--------------------------------------
	// Support Stuff
	//--------------------------------------
	   
  	void ProcessNewParticle(uint particleIndex, uint smokeParticleIndex)
	{
		// Parity of the particle's random seed picks the spin direction: an even seed draws from
		// the negative range and an odd seed from the positive one.
		if(particles[particleIndex].randomSeed % 2 == 0) 
			smokeParticles[smokeParticleIndex].rotationRate = UnityEngine.Random.Range(negRotationRate_Min,negRotationRate_Max);
		else
			smokeParticles[smokeParticleIndex].rotationRate = UnityEngine.Random.Range(posRotationRate_Min,posRotationRate_Max);
		smokeParticles[smokeParticleIndex].randOffset.x= UnityEngine.Random.Range(-1f, 1f)*randomOffsetFactor;
		smokeParticles[smokeParticleIndex].randOffset.y = UnityEngine.Random.Range(-1f, 1f)*randomOffsetFactor;
		smokeParticles[smokeParticleIndex].randOffset.z = UnityEngine.Random.Range(-1f, 1f)*randomOffsetFactor;
		// Size is scaled once, at birth, by sizeMult evaluated at the system's current time, so
		// later particles can be born larger or smaller.
		float scaleMult = (sizeMult.Evaluate(GetComponent<ParticleSystem>().time));
		particles[particleIndex].size *= scaleMult;
		ProcessReturningParticle (particleIndex, smokeParticleIndex);
	}
	
	void ProcessReturningParticle(uint particleIndex, uint smokeParticleIndex)
	{		
		// Only the change from last frame's offset is added to the position. With randOffset
		// (0.5,0,0), a weight of 0.2 and then 0.6 moves the particle by 0.1 and then by 0.2, so
		// its total shift is 0.3.
		Vector3 newoffset = smokeParticles[smokeParticleIndex].randOffset * offset_fadein;
		particles[particleIndex].position += newoffset - smokeParticles[smokeParticleIndex].oldOffset;
		smokeParticles[smokeParticleIndex].oldOffset = newoffset;
		particles[particleIndex].rotation += smokeParticles[smokeParticleIndex].rotationRate * Time.deltaTime;
	}

	//--------------------------------------
	// Initialization
	//--------------------------------------

	public override void OnStart()
	{
		base.OnStart();
		
		// All three buffers share the 1000 capacity; GetParticles returns at most that many
		// particles.
		smokeParticles = new SmokeEP[1000];
		particles = new ParticleSystem.Particle[1000];
		smokeParticleTracker = new ExtendedParticleRMFX(1000, GetComponent<ParticleSystem>().duration);
		smokeParticleTracker.ProcessNewParticle += new Action<uint, uint>(ProcessNewParticle);
		smokeParticleTracker.ProcessReturningParticle += new Action<uint, uint>(ProcessReturningParticle);
	}
      
	//--------------------------------------
	// Runtime Loop
	//--------------------------------------
	
   	public override void OnUpdate()
	{
		base.OnUpdate();
		
		float t_progress = GetComponent<ParticleSystem>().time / GetComponent<ParticleSystem>().duration;
		Vector3 offsetMult = new Vector3(0,spinRadius.Evaluate(t_progress),0);
		// The emitter's local position is set outright each frame, so any other local offset on
		// this object is replaced.
		transform.localPosition = offsetMult;
		
		// With zero duration the weight keeps its last value.
		if(GetComponent<ParticleSystem>().duration>0)
		{
			offset_fadein = offsetCurve.Evaluate(GetComponent<ParticleSystem>().time/GetComponent<ParticleSystem>().duration);
		}
		
		int particleCount = GetComponent<ParticleSystem>().GetParticles(particles);
		smokeParticleTracker.UpdateParticles((uint)particleCount, particles, GetComponent<ParticleSystem>().time);
		GetComponent<ParticleSystem>().SetParticles(particles, particleCount);
	}

	/// <summary>
	/// After the effect ends, particles still get offset and spin steps, but the weight and emitter
	/// height stop changing.
	/// </summary>
	public override void OnPostroll()
	{
		base.OnPostroll();
		int particleCount = GetComponent<ParticleSystem>().GetParticles(particles);
		smokeParticleTracker.UpdateParticles((uint)particleCount, particles, GetComponent<ParticleSystem>().time);
		GetComponent<ParticleSystem>().SetParticles(particles, particleCount);
	}
}
