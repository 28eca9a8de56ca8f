#region Using Statements


using Microsoft.Xna.Framework;

#endregion

namespace FenmeNia.Graphics.Particles
{
    /// <summary>
    /// Emits particles from a ring.
    /// </summary>
	public class ParticleEmitterRing
    {
        #region Declarations

        // Basic particle system and emission rate of particles.
        private ParticleSystem m_particle;
        /// <summary>
        /// This is the reciprocal of particlesPerSecond, so a rate of 0 makes it infinite and
        /// nothing is ever emitted.
        /// </summary>
        private float m_timeBetweenParticles;

        // Radius fromthe middle.
        private float m_radius;

        // Time that is left over from last frame.
        private float m_timeLeftOver;

        // The position of the emitter's centre and direction.
        private Vector3 m_centre;
        /// <summary>
        /// The direction is also passed to the particle system as its gravity.
        /// </summary>
        private Vector3 m_direction;

        // Whether particles are emitted evenly around the circle.
        private bool m_emitEvenly;

        // Current angle around the ring for even emission.
        private float m_angle;
        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance of ParticleEmitterRing.
        /// </summary>
        /// <param name="particle">The particle system to use.</param>
        /// <param name="radius">The radius of the ring.</param>
        /// <param name="particlesPerSecond">The amount of particles to spew out every second.</param>
        /// <param name="position">The position from which to spew out particles.</param>
        /// <param name="direction">The direction from which to spew out particles.</param>
        /// <param name="emitEvenly">If set to true, particles are emitted evenly around the circle.
        /// False, particles are emitted randomly.</param>
		public ParticleEmitterRing(ParticleSystem particle, float radius, float particlesPerSecond,
            Vector3 position, Vector3 direction, bool emitEvenly)
        {
            // The particle system is owned here and is unloaded by Unload.
            m_particle = particle;
            
            m_centre = position;
            m_direction = direction;
            // Gravity follows the emit direction, so particles drift along it after spawning.
            m_particle.SetGravity(m_direction);
            m_emitEvenly = emitEvenly;
            m_radius = radius;

            // Calculate time between each particle.
            m_timeBetweenParticles = 1.0f / particlesPerSecond;
        }

        #endregion

        #region Additional Functions

        /// <summary>
        /// Resets the particle emitter.
        /// </summary>
        /// <param name="position">The position from which to spew out particles.</param>
        /// <param name="direction">The direction from which to spew out particles.</param>
		public void Reset(Vector3 position, Vector3 direction)
        {
            // Reset keeps m_timeLeftOver, so emission timing carries on across a reset.
            m_centre = position;
            m_direction = direction;
            m_particle.SetGravity(m_direction);
        }

        /// <summary>
        /// Unloads the particle emitter.
        /// </summary>
		public void Unload()
        {
            // After Unload, m_particle is null, and Update and Reset must not be called again.
            if (m_particle != null)
                m_particle.Unload();
            m_particle = null;
        }

        /// <summary>
        /// Updates the emitter.
        /// </summary>
        /// <param name="elapsedTime">The elapsed time since previous frame.</param>
		public void Update(float elapsedTime)
        {
            // Check the elapsed time is positive.
            if (elapsedTime > 0.0f)
            {
                // How many particles should we launch? Well, first the elapsed time
                // + the time left over from last frame are added together...
                float newTime = m_timeLeftOver + elapsedTime;

                // This is the amount of time we can afford to sacrifice from the 
                // current particle's "lifespan".
                float currentTime = -m_timeLeftOver;

                // Until we are out of the difference between the new time and 
                // the particle systems.
                while (newTime > m_timeBetweenParticles)
                {
                    // Know how much time has passed, which we can then use
                    // to simulate the current particle.
                    currentTime += m_timeBetweenParticles;
                    // The strict > leaves an exact multiple of the interval as leftover for the
                    // next frame.
                    newTime -= m_timeBetweenParticles;

                    // Get the perpendicular vector to the particle emit direction.
                    // Then use the vector to figure out our position along the circle.
                    Vector3 perpendicularVector = Global.CalculatePerpendicularVector(m_direction);
                    // The offset is turned about the direction, stepping evenly or at random.
                    float angle;
                    if (m_emitEvenly)
                    {
                        m_angle = (m_angle + MathHelper.TwoPi * m_timeBetweenParticles) % MathHelper.TwoPi;
                        angle = m_angle;
                    }
                    else
                        angle = FastRandom.Instance.NextFloat() * MathHelper.TwoPi;
                    perpendicularVector = Vector3.Transform(perpendicularVector,
                        Matrix.CreateFromAxisAngle(Vector3.Normalize(m_direction), angle));
                    Vector3 position = m_centre + m_radius * perpendicularVector;

                    // The particles are spawned with zero velocity, so only gravity moves them.
                    m_particle.AddParticle(position, Vector3.Zero);
                }

                // We have run out of particles to launch in this time frame,
                // so we can't launch any more particles. In fact if we did, it would be cheating.
                // Just leave this time in the next time frame to run the new particles
                // with.
                m_timeLeftOver = newTime;
            }
        }
        #endregion
    }
}
