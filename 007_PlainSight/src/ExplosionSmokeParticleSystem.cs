/*
 * Sets up the look of a smoke-cloud particle system. Each puff drifts out at a random speed of up
 * to 4 on each axis and spins slowly. Over eight seconds it grows from 5–10 to 40–50 in size, and
 * it is drawn faintly with alpha blending.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using FenmeNia.Graphics.Particles;

namespace PlainSight
{
    /// <summary>
    /// Custom particle system for creating the smoke cloud effect.
    /// </summary>
    public class ExplosionSmokeParticleSystem : ParticleSystem
    {
        public ExplosionSmokeParticleSystem(ContentManager content)
            : base(content)
        { }


        /// <summary>
        /// Set up the constants that will control the look of this emitter.
        /// </summary>
        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "particle_dust01";
            settings.TechniqueName = "RotatingEmittedParticles";

            // With an eight-second lifetime, 200 slots allow a steady rate of about 25 new puffs
            // per second (200 / 8).
            settings.MaxParticles = 200;

            settings.Duration = TimeSpan.FromSeconds(8);

            settings.MinHorizontalVelocity = -4.0f;
            settings.MaxHorizontalVelocity = 4.0f;

            settings.MinVerticalVelocity = -4.0f;
            settings.MaxVerticalVelocity = 4.0f;

            settings.EndVelocity = 0f;

            // Only the alpha of the colour range is set here, which keeps each puff between 10%
            // and 20% opaque.
            settings.MinColor.W = 0.1f;
            settings.MaxColor.W = 0.2f;

            settings.MinRotateSpeed = -0.2f;
            settings.MaxRotateSpeed = 0.2f;

            settings.MinStartSize = 5;
            settings.MaxStartSize = 10;

            settings.MinEndSize = 40;
            settings.MaxEndSize = 50;

            // These are standard alpha-blend factors: the source is weighted by its alpha and the
            // background by one minus that alpha.
            settings.SourceBlend = Blend.SourceAlpha;
            settings.DestinationBlend = Blend.InverseSourceAlpha;
        }
    }
}
