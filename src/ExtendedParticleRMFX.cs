/*
 * Keeps extra per-particle data for a Unity ParticleSystem across updates by giving each live
 * particle a slot in a fixed table, keyed by its randomSeed. Each UpdateParticles call sorts every
 * particle into new or returning, finds or claims its slot by linear probing from seed %
 * maxParticles, and passes the particle index and slot index to ProcessNewParticle or
 * ProcessReturningParticle. This lets callers keep parallel arrays indexed by slot. A slot not
 * touched in the previous update is treated as expired and can be reused. Both callbacks must be
 * assigned and maxParticles must be nonzero before the first update.
 */
using System;
using UnityEngine;

/// <summary>
/// Manages a list instance data during particle system update.
/// PSSM particle structrue does not contain these data, and can't be easily squeezed in.
/// </summary>
public class ExtendedParticleRMFX
{
	/// <summary>
	/// A seedKey of zero marks a slot that has never been used, since particles with seed zero
	/// never claim a slot.
	/// </summary>
	public struct ExtendedParticleIndexing
	{
		public uint seedKey;
		public uint updateCount;
	};
	
	/// <summary>
	/// Called with (particle index, slot index) when a particle claims a slot; the second callback
	/// is called when a particle is found in its slot again.
	/// </summary>
	public Action<uint, uint> ProcessNewParticle;
	public Action<uint, uint> ProcessReturningParticle;

	protected float psDuration;
	
	protected float psLastTime;
	protected uint psLoopCount;
	
	protected uint updateCount;
	protected float clockLastTime;
	
	/// <summary>
	/// The constructor always overwrites this default and sizes the table from it.
	/// </summary>
	protected uint maxParticles = 1000;
	
	ExtendedParticleIndexing[] xParticles;

	public ExtendedParticleRMFX(uint maxParticles_, float psDuration_)
	{
		this.maxParticles = maxParticles_;
		this.psDuration = psDuration_;
		
		xParticles = new ExtendedParticleIndexing[ maxParticles ];
	}
	
	public void UpdateParticles(uint particleCount, ParticleSystem.Particle[] particles, float psTime)
	{
		// Time going backwards means the system looped, so the previous time is shifted back by
		// one duration to keep delta forward: duration 5, last 4.9, now 0.1 gives psLastTime -0.1
		// and delta 0.2.
		if (psTime < psLastTime)
		{
			psLastTime -= psDuration;
			++psLoopCount;
		}
		float delta = psTime - psLastTime;

		// A slot last touched before the previous update counts as expired and may be reused. On
		// the first update this stays at zero.
		uint seedTimeout = updateCount > 0 ? updateCount - 1 : 0;

		for( uint i = 0; i < particleCount; ++i ) {

			uint seedKey = particles[i].randomSeed;
			
			// handle dead particle
			if( seedKey == 0 ) {
				particles[i].remainingLifetime = -1.0f;
				particles[i].color = Color.clear;
				Debug.LogWarning("ExtendedParticleRMFX: Encountered RandomSeed==ZERO");
				continue;
			}

			uint hashedIndex = seedKey % maxParticles; //hash up into an array index

			// check start of life to precent false age identification.
			if( particles[i].startLifetime <= particles[i].remainingLifetime ) {
				particles[i].remainingLifetime = particles[i].startLifetime - 0.000001f;
			}
			var elapsed = particles[i].startLifetime - particles[i].remainingLifetime; // time into life

			bool handled = false;

			// A particle younger than the time since the last update was born since then. For
			// example, with delta 0.016, a particle aged 0.01 is new.
			if( elapsed <= delta || updateCount == 0 ) {
				// Allows maxParticles + 1 probes, enough to visit every slot once.
				for( int numChecks = 0; numChecks <= maxParticles; ++numChecks ) {
					
					if( xParticles[ hashedIndex ].seedKey == 0 ) {
						xParticles[ hashedIndex ].seedKey = seedKey;
						xParticles[ hashedIndex ].updateCount = updateCount;

						ProcessNewParticle(i, hashedIndex);
						handled = true;
						break;
					}
					
					// With updateCount 10, seedTimeout is 9. A slot stamped 8 is stale and is
					// taken over, while a slot stamped 9 still belongs to a live particle.
					if (xParticles[ hashedIndex ].updateCount < seedTimeout) {
						xParticles[ hashedIndex ].seedKey = seedKey;
						xParticles[ hashedIndex ].updateCount = updateCount;

						ProcessNewParticle(i, hashedIndex);
						handled = true;
						break;
					}
					else if( xParticles[ hashedIndex ].seedKey == seedKey ) {
						Debug.LogWarning( "ExtendedParticleRMFX: Conflict, possible duplicate seedKey." +
							"\ni=" + i +
							" hashedIndex=" + hashedIndex + 
							" seedKey=" + xParticles[ hashedIndex ].seedKey + 
							" randomSeed=" + seedKey + 
							" elapsed=" + elapsed +
							" delta=" + delta +
							" elapsed2=" + (particles[i].startLifetime - particles[i].remainingLifetime) +
							" startLifetime=" + particles[i].startLifetime +
							" lifetime=" + particles[i].remainingLifetime
							);

						particles[i].remainingLifetime = -1.0f;
						particles[i].color = Color.clear;

						handled = true;
						break;
					}
					else {
						hashedIndex = (hashedIndex + 1) % maxParticles;
					}
				}

				if( !handled ) {
					Debug.LogWarning( "ExtendedParticleRMFX: New Particle -- too many checks." );
				}
			}
			else {
				// For a returning particle, a slot with a matching seed but a stale stamp is
				// skipped, and probing goes on.
				for( int numChecks = 0; numChecks <= maxParticles; ++numChecks ) {

					if( xParticles[ hashedIndex ].seedKey == particles[i].randomSeed ) {
						
						if (xParticles[ hashedIndex ].updateCount >= seedTimeout) {
							xParticles[ hashedIndex ].updateCount = updateCount;

							ProcessReturningParticle(i, hashedIndex);
							handled = true;
							break;
						}
					}

					hashedIndex = (hashedIndex + 1) % maxParticles;
				}

				if( !handled ) {
					Debug.LogWarning( "ExtendedParticleRMFX: Returning Particle -- too many checks." );
				}
			}
		}
		
		// Later calls compare slot stamps against this counter and this time.
		psLastTime = psTime;
		++updateCount;
	}
}
