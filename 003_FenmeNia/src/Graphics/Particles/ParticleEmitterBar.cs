/*
 * Spawns particles at a fixed rate from random points along a bar, for example a blade. Each call
 * to UpdateRegularTimed adds the elapsed time to a carried remainder and emits one particle per
 * whole interval. Each particle gets a share of the owner's velocity. Particles go to one random
 * system or to all of them, and emission is skipped while the bar stays still unless stationary
 * emission is allowed.
 */
using Microsoft.Xna.Framework;

namespace FenmeNia.Graphics.Particles
{
    /// <summary>
    /// Emits particles at a fixed rate from random points along a bar (for example a blade),
    /// giving them a share of the owner's velocity.
    /// </summary>
    public class ParticleEmitterBar
    {
        ParticleSystem[] m_particleSystems;
        float m_timeBetweenParticles;
        float m_velocityShare;
        float m_barLength;
        /// <summary>
        /// Time left over from earlier updates, so rates that don't divide the frame time evenly
        /// still average out.
        /// </summary>
        float m_timeLeftOver;
        float m_scale = 1f;
        Vector3 m_previousPosition;
        bool m_emitWhenStationary;
        bool m_randomiseParticle;

        public ParticleEmitterBar(ParticleSystem[] particleSystems, int particlesPerSecond, float velocityShare,
            Vector3 initialPosition, Vector3 initialBar, bool emitWhenStationary, bool randomiseParticle)
        {
            m_particleSystems = particleSystems;
            // A particlesPerSecond of 0 gives an infinite interval, so no particle is ever
            // emitted.
            m_timeBetweenParticles = 1f / particlesPerSecond;
            m_velocityShare = velocityShare;
            m_previousPosition = initialPosition;
            // Only the bar's length is kept; its direction comes with each update.
            m_barLength = initialBar.Length();
            m_emitWhenStationary = emitWhenStationary;
            m_randomiseParticle = randomiseParticle;
        }

        public void Unload()
        {
            if (m_particleSystems != null)
                for (int i = 0; i < m_particleSystems.Length; i++)
                    m_particleSystems[i].Unload();
            m_particleSystems = null;
        }

        /// <summary>
        /// The bar runs from position along direction (a unit vector) for its length times scale.
        /// </summary>
        public void UpdateRegularTimed(float elapsedTime, Vector3 position, Vector3 direction, Vector3 ownerVelocity, float scale)
        {
            // Particle sizes are rescaled only when the scale changes, not on every call.
            if (m_scale != scale)
            {
                m_scale = scale;
                for (int i = 0; i < m_particleSystems.Length; i++)
                    m_particleSystems[i].ScaleSizes(scale);
            }
            // The bar counts as stationary when it moved less than 0.001 units, the square root of
            // the 1e-6 threshold, since the last call.
            bool stationary = (position - m_previousPosition).LengthSquared() < 1e-6f;
            // The position is stored before the early return, so the next call compares against
            // this one even when nothing was emitted.
            m_previousPosition = position;
            if (elapsedTime <= 0 || (stationary && !m_emitWhenStationary))
                return;

            m_timeLeftOver += elapsedTime;
            // At 20 per second the interval is 0.05 s; 0.12 s of time emits two particles and
            // carries 0.02 s over.
            while (m_timeLeftOver > m_timeBetweenParticles)
            {
                m_timeLeftOver -= m_timeBetweenParticles;
                Vector3 particlePosition = position + direction * (m_barLength * scale * FastRandom.Instance.NextFloat());
                Vector3 particleVelocity = ownerVelocity * m_velocityShare;
                // When randomising, each particle goes to one system; otherwise every system gets
                // a particle at the same point.
                if (m_randomiseParticle)
                    m_particleSystems[FastRandom.Instance.Next(m_particleSystems.Length)].AddParticle(particlePosition, particleVelocity);
                else
                    for (int j = 0; j < m_particleSystems.Length; j++)
                        m_particleSystems[j].AddParticle(particlePosition, particleVelocity);
            }
        }
    }
}
