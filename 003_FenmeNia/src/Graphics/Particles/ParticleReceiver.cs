/*
 * Works the opposite way to an emitter: particles start on or inside a sphere around a point and
 * move in towards it. They move faster as the amount, for example a charge, grows. Emission uses
 * the same timed remainder as the bar emitter. An anchored particle system has its anchor moved to
 * the current position on every call. ResetPosition clears the carried time and the remembered
 * position, for example after a teleport.
 */
using Microsoft.Xna.Framework;

namespace FenmeNia.Graphics.Particles
{
    /// <summary>
    /// The opposite of an emitter: particles start on a sphere around a point and move in towards
    /// it, faster as the amount (for example a charge) grows.
    /// </summary>
    public class ParticleReceiver
    {
        ParticleSystem m_particleSystem;
        float m_timeBetweenParticles;
        float m_radius;
        float m_timeLeftOver;
        float m_scale = 1f;
        Vector3 m_previousPosition;
        bool m_emitWhenStationary;

        public ParticleReceiver(ParticleSystem particleSystem, int particlesPerSecond, Vector3 initialPosition, float radius, bool emitWhenStationary)
        {
            m_particleSystem = particleSystem;
            // A particlesPerSecond of 0 gives an infinite interval, so no particle is emitted.
            m_timeBetweenParticles = 1f / particlesPerSecond;
            m_previousPosition = initialPosition;
            m_radius = radius;
            m_emitWhenStationary = emitWhenStationary;
        }

        public void Unload()
        {
            if (m_particleSystem != null)
                m_particleSystem.Unload();
            m_particleSystem = null;
        }

        public void ResetPosition(Vector3 newPosition)
        {
            // Clears carried time so nothing emitted before the jump adds to the first update
            // after it.
            m_timeLeftOver = 0;
            m_previousPosition = newPosition;
        }

        /// <summary>
        /// randomiseRadius starts each particle anywhere inside the sphere instead of on it.
        /// </summary>
        public void UpdateRegularTimed(float elapsedTime, Vector3 position, Vector3 ownerVelocity, bool randomiseRadius, float amount, float scale)
        {
            if (m_scale != scale)
            {
                m_scale = scale;
                m_particleSystem.ScaleSizes(scale);
            }
            // Exact equality, so any movement at all counts as moving.
            bool stationary = position == m_previousPosition;
            m_previousPosition = position;
            // The anchor follows the position even on calls that emit nothing.
            if (m_particleSystem.IsAnchored)
                m_particleSystem.SetAnchorPoint(position);
            if (elapsedTime <= 0 || (stationary && !m_emitWhenStationary))
                return;

            m_timeLeftOver += elapsedTime;
            while (m_timeLeftOver > m_timeBetweenParticles)
            {
                m_timeLeftOver -= m_timeBetweenParticles;
                Vector3 direction = FastRandom.Instance.NextUniformVector3();
                float distance = m_radius * scale * (randomiseRadius ? FastRandom.Instance.NextFloat() : 1f);
                // The velocity points back at the centre with speed distance × (1 + amount), added
                // to the owner's velocity. A distance of 2 with amount 0.5 gives an inward speed
                // of 3.
                m_particleSystem.AddParticle(position + direction * distance, ownerVelocity - direction * distance * (1f + amount));
            }
        }
    }
}
