// Stand-in for the Particle Playground plug-in: particle system settings, emitted particles and manipulators, held for the effects that drive them.
using System.Collections.Generic;
using UnityEngine;

namespace ParticlePlayground
{
    /// <summary>
    /// One particle system. It holds the settings the effects change and a ring of particleCount
    /// particles that Emit fills; there is no renderer behind it.
    /// </summary>
    public class PlaygroundParticlesC : MonoBehaviour
    {
        public int particleCount = 1000;
        public float emissionRate = 1f;
        public float scale = 1f;
        public float sizeMin = 1f;
        public float sizeMax = 1f;
        public float damping;
        public float lifetimeOffset;
        public float lifetimeVelocityScale = 1f;
        public float turbulenceStrength;
        public Vector3 initialLocalVelocityMin;
        public Vector3 initialLocalVelocityMax;
        public Vector3 overflowOffset;
        public Vector3 sourceScatterMin;
        public Vector3 sourceScatterMax;
        public Gradient lifetimeColor = new Gradient();
        public LifetimePositioningC lifetimePositioning = new LifetimePositioningC();
        public float lifetimePositioningScale = 1f;
        public List<ManipulatorObjectC> manipulators = new List<ManipulatorObjectC>();

        private Vector3[] positions = new Vector3[0];
        private Vector3[] velocities = new Vector3[0];
        private Vector3[] scatter = new Vector3[0];
        private Color[] colors = new Color[0];
        private int nextParticle;

        /// <summary>
        /// Places quantity particles at position, each with a velocity between the two given and
        /// the given colour, reusing the oldest particles first.
        /// </summary>
        public void Emit(int quantity, Vector3 position, Vector3 randomVelocityMin, Vector3 randomVelocityMax, Color color)
        {
            Resize();
            if (positions.Length == 0)
            {
                return;
            }
            for (int i = 0; i < quantity; i++)
            {
                nextParticle %= positions.Length;
                positions[nextParticle] = position + scatter[nextParticle];
                velocities[nextParticle] = new Vector3(
                    Random.Range(randomVelocityMin.x, randomVelocityMax.x),
                    Random.Range(randomVelocityMin.y, randomVelocityMax.y),
                    Random.Range(randomVelocityMin.z, randomVelocityMax.z));
                colors[nextParticle] = color;
                nextParticle++;
            }
        }

        /// <summary>
        /// Draws a new scatter offset for each particle between sourceScatterMin and sourceScatterMax.
        /// </summary>
        public void RefreshScatter()
        {
            Resize();
            for (int i = 0; i < scatter.Length; i++)
            {
                scatter[i] = new Vector3(
                    Random.Range(sourceScatterMin.x, sourceScatterMax.x),
                    Random.Range(sourceScatterMin.y, sourceScatterMax.y),
                    Random.Range(sourceScatterMin.z, sourceScatterMax.z));
            }
        }

        /// <summary>
        /// Makes the particle calculation pick up changed targets. Here the settings are read
        /// directly, so there is nothing to restart.
        /// </summary>
        public void RefreshThread()
        {
        }

        internal void Resize()
        {
            int count = Mathf.Max(0, particleCount);
            if (positions.Length == count)
            {
                return;
            }
            System.Array.Resize(ref positions, count);
            System.Array.Resize(ref velocities, count);
            System.Array.Resize(ref scatter, count);
            System.Array.Resize(ref colors, count);
            if (nextParticle >= count)
            {
                nextParticle = 0;
            }
        }
    }

    /// <summary>
    /// How often the lifetime positioning repeats along each axis.
    /// </summary>
    [System.Serializable]
    public class LifetimePositioningC
    {
        public float xRepeat = 1f;
        public float yRepeat = 1f;
        public float zRepeat = 1f;
    }

    /// <summary>
    /// A manipulator: attracts, repels or changes a property of the particles within its size.
    /// </summary>
    [System.Serializable]
    public class ManipulatorObjectC
    {
        public MANIPULATORTYPEC type = MANIPULATORTYPEC.Attractor;
        public float strength = 1f;
        public float size = 1f;
        public float strengthSmoothing = 1f;
        public float strengthDistanceEffect = 1f;
        public ManipulatorPropertyC property = new ManipulatorPropertyC();
    }

    /// <summary>
    /// The property a property manipulator works with.
    /// </summary>
    [System.Serializable]
    public class ManipulatorPropertyC
    {
        public WorldObject meshTarget;
    }

    /// <summary>
    /// A scene object used as a particle source or target.
    /// </summary>
    [System.Serializable]
    public class WorldObject
    {
        public Transform transform;
        public GameObject gameObject;
    }

    /// <summary>
    /// A particle as handed to event listeners.
    /// </summary>
    public class PlaygroundEventParticle
    {
    }

    /// <summary>
    /// The scene's Playground manager. It holds the global manipulators.
    /// </summary>
    public class PlaygroundC : MonoBehaviour
    {
        private static PlaygroundC reference;

        public List<ManipulatorObjectC> manipulators = new List<ManipulatorObjectC>();

        private void Awake()
        {
            reference = this;
        }

        /// <summary>
        /// Returns the global manipulator at index, or null when there is none.
        /// </summary>
        public static ManipulatorObjectC GetManipulator(int index)
        {
            if (reference == null || index < 0 || index >= reference.manipulators.Count)
            {
                return null;
            }
            return reference.manipulators[index];
        }

        /// <summary>
        /// Sets the number of particles of a particle system.
        /// </summary>
        public static void SetParticleCount(PlaygroundParticlesC playgroundParticles, int amount)
        {
            playgroundParticles.particleCount = Mathf.Max(0, amount);
            playgroundParticles.Resize();
        }

        /// <summary>
        /// Wraps a transform as a world object.
        /// </summary>
        public static WorldObject WorldObject(Transform transform)
        {
            return new WorldObject { transform = transform, gameObject = transform.gameObject };
        }
    }
}
