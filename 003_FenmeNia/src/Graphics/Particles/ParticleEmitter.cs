/*
 * Spawns particles along the path an owner moved between updates and spaces them evenly, so the
 * trail looks the same at any frame rate. Each update interpolates from previousPosition to the
 * new position and carries the unused part of one emission interval in distanceLeftOver to the
 * next call. The two UpdateRegularTimed overloads space particles by elapsed time, while
 * UpdateRegularSpaced spaces them by distance moved. All three share the same carry field and
 * previous position. Each particle goes either to one randomly chosen system or to every system in
 * the array.
 */
using Microsoft.Xna.Framework;

namespace FenmeNia.Graphics.Particles
{
    /// <summary>
    /// Particle emitter that will add particles into it's particle system.
    /// Has unique settings for each emitter.
    /// </summary>
    public class ParticleEmitter
    {
        /// <summary>
        /// Systems that receive the particles. The second constructor keeps the caller's array
        /// itself, and Unload unloads every system in it.
        /// </summary>
        ParticleSystem[] m_particleSystems;

        /// <summary>
        /// Emission interval: seconds per particle in the timed updates, spacing in world units in
        /// UpdateRegularSpaced.
        /// </summary>
        float timeBetweenParticles;
        Vector3 previousPosition;
        /// <summary>
        /// Remainder carried between updates: a time in the timed updates, a distance in the spaced
        /// one.
        /// </summary>
        float distanceLeftOver;

        /// <summary>
        /// Multiplier on the interval in two of the three updates. Changing it through an update
        /// also rescales particle sizes.
        /// </summary>
        float scale;

        /// <summary>
        /// When false, the timed updates emit nothing while the owner moves slower than their speed
        /// threshold.
        /// </summary>
        bool emitWhenStationary;

/*
 * ----------------------------------------
 * CONSTRUCTORS
 * ----------------------------------------
 */

        public ParticleEmitter(ParticleSystem particleSystem, float particlesPerSecond, 
            Vector3 initialPosition, bool emitWhenStationary)
        {
            m_particleSystems = new ParticleSystem[1];
            m_particleSystems[0] = particleSystem;
            // A rate of zero gives an infinite interval under float division, so the emission loop
            // never runs.
            timeBetweenParticles = 1f / particlesPerSecond;
            previousPosition = initialPosition;
            scale = 1f;
            this.emitWhenStationary = emitWhenStationary;
        }

        public ParticleEmitter(ParticleSystem[] particleSystems, float particlesPerSecond, 
            Vector3 initialPosition, bool emitWhenStationary)
        {
            m_particleSystems = particleSystems;
            timeBetweenParticles = 1f / particlesPerSecond;
            previousPosition = initialPosition;
            scale = 1f;
            this.emitWhenStationary = emitWhenStationary;
        }

/*
 * ----------------------------------------
 * UNLOAD
 * ----------------------------------------
 */

        /// <summary>
        /// Unload emitter's content.
        /// </summary>
        public void Unload()
        {
            // Unloads each held system and then drops the array, so no update may run afterwards.
            if (m_particleSystems != null)
            {
                for (int i = 0; i < m_particleSystems.Length; i++)
                {
                    m_particleSystems[i].Unload();
                }
            }
                m_particleSystems = null;
        }
        /*
         * ----------------------------------------
         * UPDATE
         * ----------------------------------------
         */


        /// <summary>
        /// Update the emitter in a fixed rate using elapsed time.
        /// </summary>
        /// <param name="elapsedTime"></param>
        /// <param name="newPosition"></param>
        public void UpdateRegularTimed(float elapsedTime, Vector3 newPosition, 
            bool randomiseParticle)
        {
            // A zero or negative elapsed time skips emission and only records the new position.
            if (elapsedTime > 0)
            {
                Vector3 velocity = (newPosition - previousPosition) / elapsedTime;

                float velocitySquaredLength = velocity.LengthSquared();

                // A squared speed below 0.01, which is 0.1 units per second, emits nothing; the
                // carried remainder is kept for the next call.
                if (!emitWhenStationary && velocitySquaredLength < .01f)
                {
                    previousPosition = newPosition;
                    return;
                }

                // Example: 10 particles per second gives an interval of 0.1 at scale 1. With 0.03
                // carried and elapsedTime 0.25, elapsedTimeLeft is 0.28 and timeSinceStarted
                // starts at -0.03. The loop emits at 0.07 and 0.17 (lerp 0.28 and 0.68) and stops
                // with 0.08 left, which becomes the new carry.
                float elapsedTimeLeft = distanceLeftOver + elapsedTime;

                float timeSinceStarted = -distanceLeftOver;

                while (elapsedTimeLeft > timeBetweenParticles * scale)
                {
                    timeSinceStarted += timeBetweenParticles * scale;
                    elapsedTimeLeft -= timeBetweenParticles * scale;

                    float lerpAmount = timeSinceStarted / elapsedTime;

                    Vector3 newParticlePosition = Vector3.Lerp(previousPosition, 
                        newPosition, lerpAmount);

                    // Each particle moves perpendicular to the path, scaled by a random integer
                    // factor that can be negative, so particles spray to either side.
                    Vector3 newParticleVelocity = Global.CalculatePerpendicularVector(
                        velocity);

                    // When randomised, one randomly chosen system gets the particle; otherwise
                    // every system gets one at the same position.
                    if (randomiseParticle)
                    {
                        this.m_particleSystems[FastRandom.Instance.Next(
                            m_particleSystems.Length)].AddParticle(newParticlePosition,
                                newParticleVelocity * (float)FastRandom.Instance.Next(-10, 10));
                    }
                    else
                    {
                    for (byte j = 0; j < m_particleSystems.Length; j++)
                    {
                            m_particleSystems[j].AddParticle(newParticlePosition,
                                newParticleVelocity * (float)FastRandom.Instance.Next(-10, 10));
                        }
                    }
                }

                distanceLeftOver = elapsedTimeLeft;
            }

            previousPosition = newPosition;
        }

        /// <summary>
        /// Update the emitter in a fixed rate using elapsed time.
        /// This method uses an additional vector to add to the particle vector.
        /// Mainly used for particles that should move with their owner.
        /// </summary>
        /// <param name="elapsedTime"></param>
        /// <param name="newPosition"></param>
        public void UpdateRegularTimed(float elapsedTime, Vector3 newPosition, 
            Vector3 ownerVelocity, bool randomiseParticle,float scale)
        {
            // Sizes are rescaled only when the scale actually changes, so passing the same value
            // again costs nothing.
            if (this.scale != scale)
            {
                this.scale = scale;
                for (byte i = 0; i < m_particleSystems.Length; i++)
                {
                    m_particleSystems[i].ScaleSizes(scale);
                }
            }

            if (elapsedTime > 0)
            {
                Vector3 velocity = (newPosition - previousPosition) / elapsedTime;

                float velocitySquaredLength = velocity.LengthSquared();

                if (!emitWhenStationary && velocitySquaredLength < .01f)
                {
                    previousPosition = newPosition;
                    return;
                }

                float elapsedTimeLeft = distanceLeftOver + elapsedTime;

                float timeSinceStarted = -distanceLeftOver;

                // Unlike in the other two updates, this interval is not multiplied by scale.
                while (elapsedTimeLeft > timeBetweenParticles)
                {
                    timeSinceStarted += timeBetweenParticles;
                    elapsedTimeLeft -= timeBetweenParticles;

                    float lerpAmount = timeSinceStarted / elapsedTime;

                    Vector3 newParticlePosition = Vector3.Lerp(previousPosition,
                        newPosition, lerpAmount);

                    if (randomiseParticle)
                    {
                        // Particles take the owner's velocity unchanged, so they travel along with
                        // it.
                        this.m_particleSystems[FastRandom.Instance.Next(
                            m_particleSystems.Length)].AddParticle(newParticlePosition,
                                ownerVelocity);
                        
                    }
                    else
                    {
                        for (byte j = 0; j < m_particleSystems.Length; j++)
                        {
                            m_particleSystems[j].AddParticle(newParticlePosition,
                                ownerVelocity);
                        }
                    }
                }

                distanceLeftOver = elapsedTimeLeft;
            }

            // Anchored systems follow the emitter only when its position changed. The stationary
            // early return above skips this step.
            if (previousPosition != newPosition)
            {
                previousPosition = newPosition;

                for (byte i = 0; i < m_particleSystems.Length; i++)
                {
                    if (m_particleSystems[i].IsAnchored)
                        m_particleSystems[i].SetAnchorPoint(newPosition);
                }
            }
        }

        /// <summary>
        /// Makes particles in a given space beteen old and new positions, used for
        /// emission of particles that last for long of time withi one game loop.
        /// </summary>
        /// <param name="elapsedTime"></param>
        /// <param name="newPosition"></param>
        /// <param name="randomiseParticle"></param>
        /// <param name="scale"></param>
        public void UpdateRegularSpaced(float elapsedTime, Vector3 newPosition, 
            bool randomiseParticle, float scale)
        {
            if (this.scale != scale)
            {
                this.scale = scale;
                for (byte i = 0; i < m_particleSystems.Length; i++)
                {
                    m_particleSystems[i].ScaleSizes(scale);
                }
            }

            if (elapsedTime > 0)
            {
                // dividedVelocity is the displacement, and velocitySquaredLength holds its plain
                // length, which is used as a distance below.
                Vector3 dividedVelocity = (newPosition - previousPosition);
                Vector3 velocity = dividedVelocity / elapsedTime;

                float velocitySquaredLength = dividedVelocity.Length();

                // A jump of more than 10 units is treated as a teleport: the carry is cleared and
                // no particles are placed across the gap. The scale change above has already been
                // applied.
                if (velocitySquaredLength > 10)
                {
                    ResetPosition(newPosition);
                    return;
                }

                // Example: 2 particles per second gives a spacing of 0.5 at scale 1. A move of 1.2
                // with nothing carried emits at distances 0.5 and 1.0 (lerp about 0.42 and 0.83)
                // and carries 0.2.
                float elapsedTimeLeft = distanceLeftOver + velocitySquaredLength;

                float timeSinceStarted = -distanceLeftOver;

                while (elapsedTimeLeft > timeBetweenParticles * scale)
                {
                    timeSinceStarted += timeBetweenParticles * scale;
                    elapsedTimeLeft -= timeBetweenParticles * scale;

                    float lerpAmount = timeSinceStarted / velocitySquaredLength;

                    Vector3 newParticlePosition = Vector3.Lerp(previousPosition,
                        newPosition, lerpAmount);

                    Vector3 newParticleVelocity = Global.CalculatePerpendicularVector(
                        velocity);

                    if (randomiseParticle)
                    {
                        // The random factor here comes from Next(1, 10), whose lower bound is
                        // positive, unlike the -10 lower bound in the timed update.
                        this.m_particleSystems[FastRandom.Instance.Next(
                            m_particleSystems.Length)].AddParticle(newParticlePosition,
                                newParticleVelocity * (float)FastRandom.Instance.Next(1, 10));
                    }
                    else
                    {
                        for (byte j = 0; j < m_particleSystems.Length; j++)
                        {
                            m_particleSystems[j].AddParticle(newParticlePosition,
                                newParticleVelocity * (float)FastRandom.Instance.Next(1, 10));
                        }
                    }
                }

                distanceLeftOver = elapsedTimeLeft;
            }

            if (previousPosition != newPosition)
            {
                previousPosition = newPosition;

                for (byte i = 0; i < m_particleSystems.Length; i++)
                {
                    if (m_particleSystems[i].IsAnchored)
                        m_particleSystems[i].SetAnchorPoint(newPosition);
                }
            }
        }

/*
 * ----------------------------------------
 * RESETING POSITION
 * ----------------------------------------
 */

        /// <summary>
        /// Used when we need to reset the particle to a new position, used for particles that
        /// display emmision in a magnitude way.
        /// </summary>
        /// <param name="newPosition"></param>
        public void ResetPosition(Vector3 newPosition)
        {
            // Clearing the carry makes the next update start counting from newPosition, so no
            // particles bridge from the old position.
            distanceLeftOver = 0;
            previousPosition = newPosition;
        }   
    }
}
